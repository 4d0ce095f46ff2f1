// Part of the ServiceStack.OrmLite stand-in: the expression that CreateExpression<T>() starts and
// the services chain Select/Where/GroupBy on before rendering it with ToSelectStatement().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ServiceStack.OrmLite
{
    public class SqlExpression<T>
    {
        private readonly SqlWriter writer = new SqlWriter(null, false);
        private string selectList = "*";
        private bool distinct;
        private readonly List<string> where = new List<string>();
        private string groupBy;
        private string orderBy;

        public SqlExpression<T> Select()
        {
            selectList = "*";
            return this;
        }

        public SqlExpression<T> Select<TKey>(Expression<Func<T, TKey>> fields)
        {
            selectList = string.Join(", ", writer.SelectList(fields));
            return this;
        }

        public SqlExpression<T> SelectDistinct<TKey>(Expression<Func<T, TKey>> fields)
        {
            distinct = true;
            return Select(fields);
        }

        public SqlExpression<T> Where(Expression<Func<T, bool>> predicate)
        {
            where.Add(writer.Condition(predicate));
            return this;
        }

        public SqlExpression<T> And(Expression<Func<T, bool>> predicate) => Where(predicate);

        public SqlExpression<T> GroupBy<TKey>(Expression<Func<T, TKey>> keys)
        {
            groupBy = string.Join(", ", writer.ColumnList(keys));
            return this;
        }

        public SqlExpression<T> OrderBy<TKey>(Expression<Func<T, TKey>> keys)
        {
            orderBy = string.Join(", ", writer.ColumnList(keys));
            return this;
        }

        public SqlExpression<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keys)
        {
            orderBy = string.Join(" DESC, ", writer.ColumnList(keys)) + " DESC";
            return this;
        }

        public string ToSelectStatement()
        {
            // Values are inlined as literals, since the writer has no parameter bag, and the table
            // name is unquoted; OrmLite writes placeholders, keeps the values in Params and quotes
            // names.
            var sql = "SELECT " + (distinct ? "DISTINCT " : "") + selectList + " FROM " + ModelDefinition.For(typeof(T)).Table;
            if (where.Any()) sql += " WHERE " + string.Join(" AND ", where);
            if (groupBy != null) sql += " GROUP BY " + groupBy;
            if (orderBy != null) sql += " ORDER BY " + orderBy;
            return sql;
        }

        public override string ToString() => ToSelectStatement();
    }
}
