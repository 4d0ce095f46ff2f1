// Stand-in for System.Data.SqlClient (SQL Server can't be had here): SqlConnection, SqlCommand and
// SqlTransaction wrap a PostgreSQL (Npgsql) connection. The T-SQL row-lock hint the services write,
// "WITH (UPDLOCK, ROWLOCK)", is turned into PostgreSQL's "FOR UPDATE" when a command runs.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.SqlClient
{
    public class SqlConnection : DbConnection
    {
        internal readonly NpgsqlConnection Inner;

        public SqlConnection(string connectionString) { Inner = new NpgsqlConnection(connectionString); }

        public override string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Close() => Inner.Close();
        public override void Open() => Inner.Open();

        public new SqlTransaction BeginTransaction() => (SqlTransaction)BeginDbTransaction(IsolationLevel.ReadCommitted);
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlTransaction(this, Inner.BeginTransaction(isolationLevel));
        public new SqlCommand CreateCommand() => new SqlCommand(null, this);
        protected override DbCommand CreateDbCommand() => CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class SqlTransaction : DbTransaction
    {
        private readonly SqlConnection connection;
        internal readonly NpgsqlTransaction Inner;

        internal SqlTransaction(SqlConnection connection, NpgsqlTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        /// <summary>
        /// This keeps returning the connection after Commit or Rollback, whereas
        /// SqlTransaction.Connection gives null once the transaction has ended.
        /// </summary>
        protected override DbConnection DbConnection => connection;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class SqlCommand : DbCommand
    {
        private static readonly Regex LockHint = new Regex(@"\s+WITH\s*\(\s*UPDLOCK\s*,\s*ROWLOCK\s*\)", RegexOptions.IgnoreCase);
        internal readonly NpgsqlCommand Inner = new NpgsqlCommand();
        private SqlConnection connection;
        private SqlTransaction transaction;

        public SqlCommand() { }

        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            DbConnection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get => Inner.CommandTimeout; set => Inner.CommandTimeout = value; }
        public override CommandType CommandType { get => Inner.CommandType; set => Inner.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => Inner.UpdatedRowSource; set => Inner.UpdatedRowSource = value; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set { connection = (SqlConnection)value; Inner.Connection = connection?.Inner; }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set { transaction = (SqlTransaction)value; Inner.Transaction = transaction?.Inner; }
        }

        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;
        protected override DbParameter CreateDbParameter() => Inner.CreateParameter();
        public override void Cancel() => Inner.Cancel();
        /// <summary>
        /// Prepare does nothing, unlike SqlCommand, which prepares the statement on the server.
        /// </summary>
        public override void Prepare() { }

        /// <summary>
        /// "SELECT ... FROM t WITH (UPDLOCK, ROWLOCK) WHERE ..." becomes "SELECT ... FROM t WHERE ... FOR UPDATE".
        /// </summary>
        internal static string ToPostgres(string sql)
        {
            if (sql == null || !LockHint.IsMatch(sql)) return sql;
            // FOR UPDATE goes at the end of the whole statement, so PostgreSQL locks rows of every
            // table in its FROM list, not only the hinted table as UPDLOCK would.
            return LockHint.Replace(sql, "").TrimEnd().TrimEnd(';') + " FOR UPDATE";
        }

        private NpgsqlCommand Ready()
        {
            Inner.CommandText = ToPostgres(CommandText);
            return Inner;
        }

        public override int ExecuteNonQuery() => Ready().ExecuteNonQuery();
        public override object ExecuteScalar() => Ready().ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Ready().ExecuteReader(behavior);

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
