using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarDal.DALIDENT;
using InovarServices.DALDTOs;
using static InovarDal.IdentDataConnection;

namespace InovarServices.EnsinoBasico
{
    public static class FiltrarDocenteService
    {
        /// <summary>The school years that have a class (table Turma) in the given year, by level and year.</summary>
        public static List<DTOAnoNivel> GetAnosComNivelEmUso(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<DTOAnoNivel>(
                    "SELECT DISTINCT a.IdAno, a.Nome AS Ano, a.IdNivel FROM AnoEscolar a JOIN Turma t ON t.IdAno = a.IdAno WHERE t.AnoLetivo = @anoLetivo ORDER BY a.IdNivel, a.IdAno",
                    new { anoLetivo }).ToList();
        }
    }

    public static class NomeAnoEscolarService
    {
        /// <summary>The short name of a school year as classes show it.</summary>
        public static string GetNomeAnoAbreviadoTurma(int idAno, int anoLetivo, NomeAnoEscolar nome)
            => string.IsNullOrEmpty(nome?.NomeAbreviadoParaTurma) ? nome?.Nome ?? "" : nome.NomeAbreviadoParaTurma;
    }
}
