// Part of the ServiceStack.OrmLite stand-in: builds a SELECT over joined tables. The FROM table is
// TBasePoco; each join adds the table of the pair that is not yet in the query. Join<T> with one
// type joins T to the table joined last (or the base), and the builder it returns types its second
// lambda after T, so a chain of joins reads left to right.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ServiceStack.OrmLite
{
    internal class JoinState
    {
        public readonly SqlWriter Writer = new SqlWriter(null, true);
        public readonly List<string> Tables = new List<string>();
        public readonly List<string> Joins = new List<string>();
        public readonly List<string> Columns = new List<string>();
        public readonly List<string> Where = new List<string>();
        public bool Distinct;
    }

    public class JoinSqlBuilder<TNewPoco, TBasePoco>
    {
        private readonly JoinState state;

        public JoinSqlBuilder()
        {
            state = new JoinState();
            state.Tables.Add(ModelDefinition.For(typeof(TBasePoco)).Table);
        }

        private JoinSqlBuilder(JoinState state) { this.state = state; }

        private JoinSqlBuilder<TNewPoco, TBasePoco> AddJoin(string kind, Type source, Type destination, LambdaExpression sourceColumn, LambdaExpression destinationColumn)
        {
            var src = ModelDefinition.For(source).Table;
            var dst = ModelDefinition.For(destination).Table;
            var table = state.Tables.Contains(dst) && !state.Tables.Contains(src) ? src : dst;
            state.Tables.Add(table);
            state.Joins.Add(kind + " JOIN " + table + " ON " + state.Writer.ColumnList(sourceColumn)[0] + " = " + state.Writer.ColumnList(destinationColumn)[0]);
            return this;
        }

        public JoinSqlBuilder<TNewPoco, TBasePoco> Join<TSourceTable, TDestinationTable>(Expression<Func<TSourceTable, object>> sourceColumn, Expression<Func<TDestinationTable, object>> destinationColumn)
            => AddJoin("INNER", typeof(TSourceTable), typeof(TDestinationTable), sourceColumn, destinationColumn);

        public JoinSqlBuilder<TNewPoco, TBasePoco> LeftJoin<TSourceTable, TDestinationTable>(Expression<Func<TSourceTable, object>> sourceColumn, Expression<Func<TDestinationTable, object>> destinationColumn)
            => AddJoin("LEFT", typeof(TSourceTable), typeof(TDestinationTable), sourceColumn, destinationColumn);

        public JoinSqlBuilder<TNewPoco, TJoin> Join<TJoin>(Expression<Func<TJoin, object>> joinColumn, Expression<Func<TBasePoco, object>> previousColumn)
        {
            AddJoin("INNER", typeof(TBasePoco), typeof(TJoin), previousColumn, joinColumn);
            return new JoinSqlBuilder<TNewPoco, TJoin>(state);
        }

        public JoinSqlBuilder<TNewPoco, TBasePoco> SelectAll<T>()
        {
            state.Columns.Add(ModelDefinition.For(typeof(T)).Table + ".*");
            return this;
        }

        public JoinSqlBuilder<TNewPoco, TBasePoco> Select<T>(Expression<Func<T, object>> columns)
        {
            state.Columns.AddRange(state.Writer.SelectList(columns));
            return this;
        }

        public JoinSqlBuilder<TNewPoco, TBasePoco> Select(Expression<Func<TNewPoco, object>> columns) => Select<TNewPoco>(columns);

        public JoinSqlBuilder<TNewPoco, TBasePoco> SelectCount(Expression<Func<TNewPoco, object>> column)
        {
            state.Columns.Add("COUNT(" + state.Writer.ColumnList(column)[0] + ")");
            return this;
        }

        public JoinSqlBuilder<TNewPoco, TBasePoco> SelectDistinct()
        {
            state.Distinct = true;
            return this;
        }

        public JoinSqlBuilder<TNewPoco, TBasePoco> Where<T>(Expression<Func<T, bool>> predicate)
        {
            state.Where.Add((state.Where.Any() ? "AND " : "") + state.Writer.Condition(predicate));
            return this;
        }

        public JoinSqlBuilder<TNewPoco, TBasePoco> And<T>(Expression<Func<T, bool>> predicate) => Where(predicate);

        public JoinSqlBuilder<TNewPoco, TBasePoco> Or<T>(Expression<Func<T, bool>> predicate)
        {
            state.Where.Add((state.Where.Any() ? "OR " : "") + state.Writer.Condition(predicate));
            return this;
        }

        public string ToSql()
        {
            var cols = state.Columns.Any() ? string.Join(", ", state.Columns) : ModelDefinition.For(typeof(TNewPoco)).Table + ".*";
            // The FROM and JOIN tables go in as bare names here, whereas ServiceStack.OrmLite's
            // JoinSqlBuilder quotes table names through the dialect provider. A name that needs
            // quoting, such as a reserved word, therefore behaves differently.
            var sql = "SELECT " + (state.Distinct ? "DISTINCT " : "") + cols + " FROM " + state.Tables[0];
            if (state.Joins.Any()) sql += " " + string.Join(" ", state.Joins);
            if (state.Where.Any()) sql += " WHERE " + string.Join(" ", state.Where);
            return sql;
        }

        public override string ToString() => ToSql();
    }
}
