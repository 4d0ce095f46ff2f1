using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarMais.Core.Shared;
using InovarServices.GLOBAL_;
using static InovarDal.IdentDataConnection;

namespace InovarServices.API.Turmas
{
    public static class TurmaRegularService
    {
        /// <summary>The class's name after its school year, e.g. "5 A", or "" when there is no such class.</summary>
        public static string TryGetNomeTurma(AppItem app, int idTurma)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.ExecuteScalar<string>("SELECT a.NomeAbreviadoParaTurma || ' ' || t.Nome FROM Turma t JOIN AnoEscolar a ON a.IdAno = t.IdAno WHERE t.Id = @idTurma", new { idTurma }) ?? "";
        }
    }

    /// <summary>A student of a class, with the number in the class and the year's enrolment.</summary>
    public class AlunoTurmaNovoLayout
    {
        public int PK_Aluno { get; set; }
        public string NomeAluno { get; set; }
        public int Ordem { get; set; }
        public int Processo { get; set; }
        public int FK_Matricula { get; set; }
    }

    public class TurmaServiceNovoLayout
    {
        /// <summary>The students placed in the class in one of the given situations (AlunoTurma.Situacao).</summary>
        public List<AlunoTurmaNovoLayout> DaListaAlunosTurma(int idTurma, List<int> situacoes)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<AlunoTurmaNovoLayout>(
                    "SELECT a.Id AS PK_Aluno, a.Nome AS NomeAluno, at.Ordem, a.Processo, COALESCE(m.PK_Matricula, 0) AS FK_Matricula " +
                    "FROM AlunoTurma at JOIN Aluno a ON a.Id = at.IdAluno JOIN Turma t ON t.Id = at.IdTurma " +
                    "LEFT JOIN Matricula m ON m.IdAluno = a.Id AND m.AnoLetivo = t.AnoLetivo " +
                    "WHERE at.IdTurma = @idTurma AND at.Situacao IN @situacoes", new { idTurma, situacoes }).ToList();
        }
    }
}
