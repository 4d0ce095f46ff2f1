// Part of the ServiceStack.OrmLite stand-in: the connection that a connection factory hands out,
// wrapping the provider's own connection (reachable through IHasDbConnection).
using System.Data;
using ServiceStack.DataAccess;

namespace ServiceStack.DataAccess
{
    public interface IHasDbConnection
    {
        IDbConnection DbConnection { get; }
    }
}

namespace ServiceStack.OrmLite
{
    public class OrmLiteConnection : IDbConnection, IHasDbConnection
    {
        public IDbConnection DbConnection { get; }

        public OrmLiteConnection(IDbConnection connection) { DbConnection = connection; }

        public string ConnectionString { get => DbConnection.ConnectionString; set => DbConnection.ConnectionString = value; }
        public int ConnectionTimeout => DbConnection.ConnectionTimeout;
        public string Database => DbConnection.Database;
        public ConnectionState State => DbConnection.State;
        public IDbTransaction BeginTransaction() => DbConnection.BeginTransaction();
        public IDbTransaction BeginTransaction(IsolationLevel il) => DbConnection.BeginTransaction(il);
        public void ChangeDatabase(string databaseName) => DbConnection.ChangeDatabase(databaseName);
        public void Close() => DbConnection.Close();
        public IDbCommand CreateCommand() => DbConnection.CreateCommand();
        public void Open() => DbConnection.Open();
        public void Dispose() => DbConnection.Dispose();
    }
}
