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
    }
}
