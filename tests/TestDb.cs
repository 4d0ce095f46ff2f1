using System.IO;
using Dapper;
using Xunit;
using static InovarDal.IdentDataConnection;

namespace galnevex.Services.AtividadesExtra.Tests
{
    [CollectionDefinition("db", DisableParallelization = true)]
    public class DbCollection { }

    /// <summary>Base of the database tests: each test starts on a freshly created schema.</summary>
    [Collection("db")]
    public abstract class DbTest
    {
        protected DbTest()
        {
            using (var db = DBFactory.OpenDbConnection())
            using (var stream = typeof(InovarDal.IdentDataConnection).Assembly.GetManifestResourceStream("InovarDal.schema.sql"))
            using (var reader = new StreamReader(stream))
                db.Execute("DROP SCHEMA IF EXISTS dbo CASCADE;" + reader.ReadToEnd());
        }
    }
}
