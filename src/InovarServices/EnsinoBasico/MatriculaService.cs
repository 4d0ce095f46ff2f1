using Dapper;
using static InovarDal.IdentDataConnection;

namespace InovarServices.EnsinoBasico
{
    public class MatriculaService
    {
        /// <summary>The key of the student's enrolment (table Matricula) in the year, or 0.</summary>
        public int GetPKMatricula(int idAluno, int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.ExecuteScalar<int?>("SELECT PK_Matricula FROM Matricula WHERE IdAluno = @idAluno AND AnoLetivo = @anoLetivo LIMIT 1", new { idAluno, anoLetivo }) ?? 0;
        }
    
        /// <summary>
        /// The school year (IdAno) of the enrolment's student: that of the student's class in the year,
        /// or 0.
        /// </summary>
        public int DaNivelDaMatriculaPonderandoAIdade(int pkMatricula, int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.ExecuteScalar<int?>("SELECT t.IdAno FROM Matricula m JOIN AlunoTurma at ON at.IdAluno = m.IdAluno JOIN Turma t ON t.Id = at.IdTurma AND t.AnoLetivo = @anoLetivo WHERE m.PK_Matricula = @pkMatricula LIMIT 1", new { pkMatricula, anoLetivo }) ?? 0;
        }
    }
}
