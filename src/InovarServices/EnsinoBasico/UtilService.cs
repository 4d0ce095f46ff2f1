using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using static InovarDal.IdentDataConnection;

namespace InovarServices.EnsinoBasico
{
    public static class UtilService
    {
        /// <summary>
        /// The audit value written with each change: "user (ip)", cut to maxLength characters.
        /// </summary>
        public static string BuildBySubSonic(string user, string ip, int maxLength)
        {
            var value = string.IsNullOrWhiteSpace(ip) ? (user ?? "") : $"{user} ({ip})";
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        /// <summary>Student id to (process number, name), for the ids found in table Aluno.</summary>
        public static Dictionary<int, Tuple<int, string>> HashProcessosENomesAlunos(IEnumerable<int> idsAlunos)
        {
            var ids = idsAlunos.Distinct().ToArray();
            if (ids.Length == 0) return new Dictionary<int, Tuple<int, string>>();
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<(int Id, int Processo, string Nome)>("SELECT Id, Processo, Nome FROM Aluno WHERE Id IN @ids", new { ids })
                    .ToDictionary(x => x.Id, x => Tuple.Create(x.Processo, x.Nome));
        }
    }
}
