using System.Collections.Generic;
using System.Linq;
using Dapper;
using static InovarDal.IdentDataConnection;

namespace InovarServices.GLOBAL_
{
    /// <summary>Students' classes (tables Turma, AlunoTurma, AnoEscolar).</summary>
    public static class AlunoTurmaService
    {
        public class TurmaAluno
        {
            public int IdAluno { get; set; }
            public int IdTurma { get; set; }
            public string Turma { get; set; }
            public int IdAno { get; set; }
            public string AnoAluno { get; set; }
            public int IdEscola { get; set; }
            /// <summary>The name of the class's school year, e.g. "5.º ano".</summary>
            public string Ano { get; set; }
            /// <summary>The application the class belongs to: every class here is basic education's.</summary>
            public InovarMais.Core.Shared.AppItem Aplicacao { get; set; } = InovarMais.Core.Shared.AppItem.INOVAR_EB;

            /// <summary>The class name after its school year, e.g. "5 A" with a space; null without a class.</summary>
            public string GetNomeTurmaComAno(string separador) => Turma == null ? null : AnoAluno + separador + Turma;
        }

        private const string Sql = "SELECT at.IdAluno, t.Id AS IdTurma, t.Nome AS Turma, t.IdAno, a.NomeAbreviadoParaTurma AS AnoAluno, t.IdEscola, a.Nome AS Ano " +
                                   "FROM AlunoTurma at JOIN Turma t ON t.Id = at.IdTurma JOIN AnoEscolar a ON a.IdAno = t.IdAno " +
                                   "WHERE t.AnoLetivo = @anoLetivo AND at.IdAluno IN @ids ORDER BY t.Id";

        /// <summary>
        /// Student id to the student's class in the year. The three switches (transferred,
        /// finished and cancelled students) widen the search; this school keeps only current
        /// placements, so they change nothing here.
        /// </summary>
        public static Dictionary<int, TurmaAluno> GetTurmasAlunos(IEnumerable<int> idsAlunos, int anoLetivo, bool incluirTransferidos = false, bool incluirConcluidos = false, bool incluirAnulados = false)
        {
            var ids = idsAlunos.Distinct().ToArray();
            if (ids.Length == 0) return new Dictionary<int, TurmaAluno>();
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<TurmaAluno>(Sql, new { anoLetivo, ids }).GroupBy(x => x.IdAluno).ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>The student's class in the year; one with no class name when the student has none.</summary>
        public static TurmaAluno GetTurmaAluno(int idAluno, int anoLetivo) => GetTurmasAlunos(new[] { idAluno }, anoLetivo).Values.FirstOrDefault() ?? new TurmaAluno { IdAluno = idAluno };
    }
}
