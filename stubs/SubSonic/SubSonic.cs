// Stand-in for SubSonic (not served): the query builder that the services and the SubSonic-made
// DAL classes call, DB.Select(...).From(table).Where(column).IsEqualTo(value)..., turned into
// parameterised SQL run through Dapper on the connection the DAL's DB class opens.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace SubSonic
{
    public class TableSchema
    {
        public class Table
        {
            public string Name { get; }
            public Table(string name) { Name = name; }
        }
    }

    public class SqlQuery
    {
        private readonly Func<IDbConnection> open;
        private readonly string[] columns;
        private readonly List<string> where = new List<string>();
        private readonly List<string> order = new List<string>();
        private readonly DynamicParameters parameters = new DynamicParameters();
        private TableSchema.Table table;

        public SqlQuery(Func<IDbConnection> open, params string[] columns)
        {
            this.open = open;
            this.columns = columns;
        }

        public SqlQuery From(TableSchema.Table table) { this.table = table; return this; }
        public Constraint Where(string column) => new Constraint(this, column);
        public Constraint And(string column) => new Constraint(this, column);
        public SqlQuery OrderAsc(params string[] columns) { order.AddRange(columns); return this; }

        internal SqlQuery Add(string column, string op, object value)
        {
            var name = "p" + where.Count;
            where.Add(column + " " + op + " @" + name);
            parameters.Add(name, value);
            return this;
        }

        public string BuildSqlStatement()
            => "SELECT " + (columns.Length == 0 ? "*" : string.Join(", ", columns)) + " FROM " + table.Name
               + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
               + (order.Count > 0 ? " ORDER BY " + string.Join(", ", order) : "");

        /// <summary>The rows in a DataSet of one table.</summary>
        public DataSet ExecuteDataSet()
        {
            var set = new DataSet();
            using (var db = open())
            using (var reader = db.ExecuteReader(BuildSqlStatement(), parameters))
            {
                var table = new DataTable();
                table.Load(reader);
                set.Tables.Add(table);
            }
            return set;
        }

        public T ExecuteAsCollection<T>() where T : AbstractList, new()
        {
            var list = new T();
            using (var db = open())
                list.Load(db.Query(list.ItemType, BuildSqlStatement(), parameters));
            return list;
        }
    }

    public class Constraint
    {
        private readonly SqlQuery query;
        private readonly string column;

        internal Constraint(SqlQuery query, string column) { this.query = query; this.column = column; }

        public SqlQuery IsEqualTo(object value) => query.Add(column, "=", value);
        /// <summary>
        /// The whole value list travels as one parameter, which Dapper expands into a parenthesised
        /// list of parameters when the statement runs.
        /// </summary>
        public SqlQuery In(System.Collections.IEnumerable values) => query.Add(column, "IN", values.Cast<object>().ToList());
    }

    /// <summary>A list of the rows of one DAL class.</summary>
    public abstract class AbstractList
    {
        internal abstract Type ItemType { get; }
        internal abstract void Load(IEnumerable<object> rows);
    }

    public class ActiveList<T> : AbstractList
    {
        private readonly List<T> items = new List<T>();
        internal override Type ItemType => typeof(T);
        internal override void Load(IEnumerable<object> rows) => items.AddRange(rows.Cast<T>());
        public List<T> GetList() => items;
    }
}
