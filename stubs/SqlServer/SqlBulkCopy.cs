// Part of the System.Data.SqlClient stand-in: SqlBulkCopy writes the rows of a DataTable to the
// destination table, one parameterised INSERT per row, through the given connection and inside the
// given transaction, so a rollback of that transaction undoes them.
using System.Collections.Generic;
using System.Linq;

namespace System.Data.SqlClient
{
    [Flags]
    public enum SqlBulkCopyOptions
    {
        Default = 0
    }

    public class SqlBulkCopyColumnMapping
    {
        public string SourceColumn { get; set; }
        public string DestinationColumn { get; set; }
    }

    public class SqlBulkCopyColumnMappingCollection : List<SqlBulkCopyColumnMapping>
    {
        public SqlBulkCopyColumnMapping Add(string sourceColumn, string destinationColumn)
        {
            var mapping = new SqlBulkCopyColumnMapping { SourceColumn = sourceColumn, DestinationColumn = destinationColumn };
            Add(mapping);
            return mapping;
        }
    }

    public class SqlBulkCopy : IDisposable
    {
        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        /// <summary>
        /// copyOptions is ignored, and only Default exists, whereas SqlBulkCopyOptions offers flags
        /// such as KeepIdentity, CheckConstraints and TableLock.
        /// </summary>
        public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions copyOptions, SqlTransaction externalTransaction)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            transaction = externalTransaction;
        }

        public string DestinationTableName { get; set; }
        public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new SqlBulkCopyColumnMappingCollection();
        public int BulkCopyTimeout { get; set; } = 30;

        public void WriteToServer(DataTable table)
        {
            // With no mappings, columns pair up by name here, while SqlBulkCopy pairs them by
            // ordinal position.
            var mappings = ColumnMappings.Count > 0 ? ColumnMappings.ToList()
                : table.Columns.Cast<DataColumn>().Select(c => new SqlBulkCopyColumnMapping { SourceColumn = c.ColumnName, DestinationColumn = c.ColumnName }).ToList();
            var sql = "INSERT INTO " + DestinationTableName + " (" + string.Join(", ", mappings.Select(m => m.DestinationColumn)) + ") VALUES ("
                + string.Join(", ", mappings.Select((m, i) => "@p" + i)) + ")";
            foreach (DataRow row in table.Rows)
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.Transaction = transaction;
                    cmd.CommandTimeout = BulkCopyTimeout;
                    for (int i = 0; i < mappings.Count; i++)
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = "p" + i;
                        p.Value = row[mappings[i].SourceColumn] ?? DBNull.Value;
                        cmd.Parameters.Add(p);
                    }
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void Dispose() { }
    }
}
