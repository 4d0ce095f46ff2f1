/*
 * Opens the database connections the services use and wraps ORM calls, each on a connection opened
 * and disposed within the call. The connection string is read from the environment on every
 * access, so changing the variable affects later connections. On the first open in a process,
 * EnsureSchema checks under a lock for table dbo.atividadeextra and, if it is absent, runs the
 * embedded schema script; after that a static flag skips the check.
 */
using System;
using System.Data;
using System.IO;
using System.Linq.Expressions;
using System.Collections.Generic;
using ServiceStack.OrmLite;

namespace InovarDal
{
    /// <summary>
    /// The school's database. The connection string is the setting ATIVIDADESEXTRA_DB (environment
    /// variable), by default the PostgreSQL of this machine; an empty database gets the schema
    /// (schema.sql, shipped in this assembly) the first time a connection opens.
    /// </summary>
    public class IdentDataConnection
    {
        public const string Setting = "ATIVIDADESEXTRA_DB";
        private const string Default = "Host=127.0.0.1;Username=postgres;Password=postgres;Database=atividadesextra";
        /// <summary>
        /// Serialises the check, so two first connections cannot both run the schema script.
        /// </summary>
        private static readonly object SchemaLock = new object();
        /// <summary>
        /// Set only after a check completes, so a check that throws is retried on the next open.
        /// </summary>
        private static bool schemaChecked;

        public static string ConnectionString
        {
            get
            {
                var cs = Environment.GetEnvironmentVariable(Setting);
                // A blank or whitespace-only variable falls back to the default, and Search
                // Path=dbo is appended in both cases.
                return (string.IsNullOrWhiteSpace(cs) ? Default : cs) + ";Search Path=dbo";
            }
        }

        public static class DBFactory
        {
            public static IDbConnection OpenDbConnection()
            {
                var conn = new System.Data.SqlClient.SqlConnection(ConnectionString);
                conn.Open();
                // Runs before the connection is wrapped, so the first caller in the process waits
                // for the check and any script run.
                EnsureSchema(conn);
                return new OrmLiteConnection(conn);
            }

            public static List<T> Select<T>()
            {
                // The list is fully built before the using ends and disposes the connection.
                using (var db = OpenDbConnection()) return db.Select<T>();
            }

            public static List<T> SelectParam<T>(Expression<Func<T, bool>> predicate)
            {
                using (var db = OpenDbConnection()) return db.SelectParam(predicate);
            }
        }

        public static List<T> Select<T>(Expression<Func<T, bool>> predicate) => DBFactory.SelectParam(predicate);

        public static List<T> SqlList<T>(string sql)
        {
            using (var db = DBFactory.OpenDbConnection()) return db.SqlList<T>(sql);
        }

        /// <summary>One value of the first row of T that matches the predicate.</summary>
        public static TResult GetScalar<T, TResult>(Expression<Func<T, object>> field, Expression<Func<T, bool>> predicate)
        {
            using (var db = DBFactory.OpenDbConnection()) return db.GetScalar<T, TResult>(field, predicate);
        }

        private static void EnsureSchema(IDbConnection conn)
        {
            lock (SchemaLock)
            {
                if (schemaChecked) return;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT to_regclass('dbo.atividadeextra') IS NULL";
                    // The query yields true when the table does not exist, and that absence is
                    // taken as an empty database.
                    if ((bool)cmd.ExecuteScalar())
                    {
                        // A missing embedded resource gives a null stream, which makes the
                        // StreamReader constructor throw; the whole script then runs as one
                        // command on the same connection.
                        using (var stream = typeof(IdentDataConnection).Assembly.GetManifestResourceStream("InovarDal.schema.sql"))
                        using (var reader = new StreamReader(stream))
                            cmd.CommandText = reader.ReadToEnd();
                        cmd.ExecuteNonQuery();
                    }
                }
                schemaChecked = true;
            }
        }
    }
}
