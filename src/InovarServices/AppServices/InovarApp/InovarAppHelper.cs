/*
 * Loads an application's outgoing mail settings from table ConfigEmail, one row per App number,
 * mapped by Dapper by column name. With no matching row, callers get an empty ConfigEmail whose
 * strings are null.
 */
using System.Linq;
using Dapper;
using InovarMais.Core.Shared;
using static InovarDal.IdentDataConnection;

namespace InovarServices.AppServices.InovarApp
{
    /// <summary>An application's outgoing mail server, from table ConfigEmail.</summary>
    public class ConfigEmail
    {
        public int App { get; set; }
        public string SMTP { get; set; }
        public string LoginSMTP { get; set; }
        public string PasswSMTP { get; set; }
        public bool EnableSSL { get; set; }
        public int PortaSMTP { get; set; }
        public string NomeAmigavel { get; set; }
        public string EmailRespondPara { get; set; }
        public string EmailEscola { get; set; }
    }

    public static class InovarAppHelper
    {
        public static ConfigEmail GetConfigEmail(AppItem app)
        {
            // AppItem is cast to its number, e.g. INOVAR_EB gives 4; with several matching rows,
            // only the first returned is used.
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<ConfigEmail>("SELECT * FROM ConfigEmail WHERE App = @app", new { app = (int)app }).FirstOrDefault() ?? new ConfigEmail();
        }

        /// <summary>The school's sender address.</summary>
        public static string GetEmailEscola() => GetConfigEmail(AppItem.INOVAR_EB).EmailEscola;
    }
}
