/*
 * Database fixture for the tests. A collection with parallelization disabled runs the tests that
 * share one database one at a time. A base class constructor drops and recreates the schema before
 * each test, and a helper seeds a small school.
 */
using System.IO;
using Dapper;
using Xunit;
using static InovarDal.IdentDataConnection;

namespace galnevex.Services.AtividadesExtra.Tests
{
    /// <summary>
    /// Tests in this collection run serially because each one recreates the same schema.
    /// </summary>
    [CollectionDefinition("db", DisableParallelization = true)]
    public class DbCollection { }

    /// <summary>Base of the database tests: each test starts on a freshly created schema.</summary>
    [Collection("db")]
    public abstract class DbTest
    {
        /// <summary>
        /// The school year used by the seed and by the report tests.
        /// </summary>
        protected const int Ano = 2025;

        protected DbTest()
        {
            // The embedded schema script runs right after dbo is dropped with CASCADE, so each
            // test instance starts from empty tables.
            using (var db = DBFactory.OpenDbConnection())
            using (var stream = typeof(InovarDal.IdentDataConnection).Assembly.GetManifestResourceStream("InovarDal.schema.sql"))
            using (var reader = new StreamReader(stream))
                db.Execute("DROP SCHEMA IF EXISTS dbo CASCADE;" + reader.ReadToEnd());
        }

        /// <summary>Three students in class 5.º A of <see cref="Ano"/>, two teachers, two school years.</summary>
        protected static void SeedEscola()
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // The fixed ids 1 to 3 and process numbers 1001 to 1003 are what the report
                // assertions look for.
                db.Execute("INSERT INTO Aluno (Id, Processo, Nome) VALUES (1, 1001, 'Ana'), (2, 1002, 'Bruno'), (3, 1003, 'Carla');" +
                           "INSERT INTO Professor (PK_Professor, Nome, NomeReduzido) VALUES (1, 'Rui Sousa', 'Rui'), (2, 'Marta Reis', 'Marta');" +
                           "INSERT INTO AnoEscolar VALUES (5, '5.º ano', '5', 1), (10, '10.º ano', '10', 46)");
                // RETURNING yields the generated class id, reused for all three student-class
                // rows.
                var t = db.ExecuteScalar<int>("INSERT INTO Turma (AnoLetivo, IdAno, Nome) VALUES (@Ano, 5, 'A') RETURNING Id", new { Ano });
                db.Execute("INSERT INTO AlunoTurma (IdAluno, IdTurma) VALUES (1, @t), (2, @t), (3, @t)", new { t });
            }
        }
    }
}
