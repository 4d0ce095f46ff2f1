using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarDal.DALIDENT;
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

        /// <summary>School id to the school (table Escola), for the ids found.</summary>
        public static Dictionary<int, InovarServices.DALDTOs.DTOEscola> HashEscolaAgrupamento(IEnumerable<int> idsEscolas)
        {
            var ids = idsEscolas.Distinct().ToArray();
            if (ids.Length == 0) return new Dictionary<int, InovarServices.DALDTOs.DTOEscola>();
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<InovarServices.DALDTOs.DTOEscola>("SELECT Id, Nome AS NomeEscola FROM Escola WHERE Id IN @ids", new { ids }).ToDictionary(x => x.Id);
        }

        /// <summary>Student id to name, for the ids found in table Aluno.</summary>
        public static Dictionary<int, string> HashNomesAlunos(IEnumerable<int> idsAlunos)
            => HashProcessosENomesAlunos(idsAlunos).ToDictionary(x => x.Key, x => x.Value.Item2);

        /// <summary>
        /// Teacher id to name: the short name, or with comCarreira the full name (nome de carreira).
        /// </summary>
        public static Dictionary<int, string> HashNomesProfessores(IEnumerable<int> idsProfessores, bool comCarreira = false)
        {
            var ids = idsProfessores.Distinct().ToArray();
            if (ids.Length == 0) return new Dictionary<int, string>();
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<(int Id, string Nome, string NomeReduzido)>("SELECT PK_Professor, Nome, NomeReduzido FROM Professor WHERE PK_Professor IN @ids", new { ids })
                    .ToDictionary(x => x.Id, x => comCarreira ? x.Nome : x.NomeReduzido);
        }

        /// <summary>School year id to its names, from table AnoEscolar.</summary>
        public static Dictionary<int, NomeAnoEscolar> HashNomeAnoEscolar(IEnumerable<int> idsAnos)
        {
            var ids = idsAnos.Distinct().ToArray();
            if (ids.Length == 0) return new Dictionary<int, NomeAnoEscolar>();
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<NomeAnoEscolar>("SELECT IdAno, Nome, NomeAbreviadoParaTurma FROM AnoEscolar WHERE IdAno IN @ids", new { ids })
                    .ToDictionary(x => x.IdAno);
        }
    }
}
