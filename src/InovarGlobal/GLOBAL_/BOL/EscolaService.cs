/*
 * Looks up a school's name by its key in table Escola, giving an empty string when no row or a
 * null name comes back.
 */
using Dapper;
using static InovarDal.IdentDataConnection;

namespace InovarGlobal.GLOBAL_.BOL
{
    public class EscolaService
    {
        /// <summary>The school's name (table Escola), or "".</summary>
        public string GetNomeEscolaPeloPK(int pkEscola)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.ExecuteScalar<string>("SELECT Nome FROM Escola WHERE Id = @pkEscola", new { pkEscola }) ?? "";
        }
    }
}
