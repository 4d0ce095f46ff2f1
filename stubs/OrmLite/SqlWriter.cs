// Part of the ServiceStack.OrmLite stand-in: turns the services' lambda expressions into SQL.
// Values go out as parameters (@p0, @p1, ...) when a parameter bag is given; SQL text handed back
// to the caller as a string (ToSql, ToSelectStatement) carries them as quoted literals instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ServiceStack.OrmLite
{
    internal class SqlWriter
    {
        private readonly Dictionary<string, object> parameters;
        private readonly bool qualify;

        /// <param name="parameters">where values go; null renders them as literals</param>
        /// <param name="qualify">prefix columns with their table name (joins)</param>
        public SqlWriter(Dictionary<string, object> parameters, bool qualify)
        {
            this.parameters = parameters;
            this.qualify = qualify;
        }

        public string Condition(LambdaExpression e) => Predicate(e.Body);

        /// <summary>Select list of a lambda: one column, an anonymous object, or a raw SQL string.</summary>
        public List<string> SelectList(LambdaExpression e)
        {
            var body = StripConvert(e.Body);
            if (body is NewExpression n && n.Members != null)
                return n.Arguments.Select((a, i) => Aliased(Scalar(a), n.Members[i].Name, a)).ToList();
            if (body is MemberInitExpression mi)
                return mi.Bindings.OfType<MemberAssignment>().Select(b => Aliased(Scalar(b.Expression), b.Member.Name, b.Expression)).ToList();
            if (body is ConstantExpression c && c.Value is string raw)
                return new List<string> { raw };
            return new List<string> { Scalar(body) };
        }

        public List<string> ColumnList(LambdaExpression e)
        {
            var body = StripConvert(e.Body);
            if (body is NewExpression n) return n.Arguments.Select(Scalar).ToList();
            return new List<string> { Scalar(body) };
        }

        private string Aliased(string sql, string alias, Expression source)
        {
            var m = StripConvert(source) as MemberExpression;
            if (m != null && IsParameterMember(m) && ModelDefinition.ColumnName(m.Member) == alias) return sql;
            if (source is MethodCallExpression mc && mc.Method.Name == "As") return sql;
            return sql + " AS " + alias;
        }

        private static Expression StripConvert(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked || e.NodeType == ExpressionType.Quote)
                e = ((UnaryExpression)e).Operand;
            return e;
        }

        private static bool IsParameterMember(MemberExpression m) => StripConvert(m.Expression ?? Expression.Constant(null)) is ParameterExpression;

        private static bool UsesParameter(Expression e)
        {
            var finder = new ParameterFinder();
            finder.Visit(e);
            return finder.Found;
        }

        private class ParameterFinder : ExpressionVisitor
        {
            public bool Found;
            protected override Expression VisitParameter(ParameterExpression node) { Found = true; return node; }
        }

        private static object Evaluate(Expression e) => Expression.Lambda(Expression.Convert(e, typeof(object))).Compile().DynamicInvoke();

        private string Predicate(Expression e)
        {
            e = StripConvert(e);
            if (!UsesParameter(e)) return Equals(Evaluate(e), true) ? "1=1" : "1=0";
            switch (e.NodeType)
            {
                case ExpressionType.AndAlso: return "(" + Predicate(((BinaryExpression)e).Left) + " AND " + Predicate(((BinaryExpression)e).Right) + ")";
                case ExpressionType.OrElse: return "(" + Predicate(((BinaryExpression)e).Left) + " OR " + Predicate(((BinaryExpression)e).Right) + ")";
                case ExpressionType.Not: return "NOT (" + Predicate(((UnaryExpression)e).Operand) + ")";
                case ExpressionType.MemberAccess: return Scalar(e) + " = TRUE";
                case ExpressionType.Call: return Call((MethodCallExpression)e);
            }
            return Scalar(e);
        }

        private string Scalar(Expression e)
        {
            e = StripConvert(e);
            if (!UsesParameter(e) && !(e is MethodCallExpression sql && sql.Method.DeclaringType == typeof(Sql))) return Value(Evaluate(e));
            switch (e)
            {
                case MemberExpression m when IsParameterMember(m):
                    var col = ModelDefinition.ColumnName(m.Member);
                    // Column and table names are written bare here, whereas OrmLite quotes them
                    // through its dialect provider.
                    return qualify ? ModelDefinition.For(StripConvert(m.Expression).Type).Table + "." + col : col;
                case MethodCallExpression mc:
                    return Call(mc);
                case ConditionalExpression ce:
                    return "CASE WHEN " + Predicate(ce.Test) + " THEN " + Scalar(ce.IfTrue) + " ELSE " + Scalar(ce.IfFalse) + " END";
                case UnaryExpression u when u.NodeType == ExpressionType.Not:
                    return "NOT (" + Predicate(u.Operand) + ")";
                case BinaryExpression b:
                    return Binary(b);
            }
            throw new NotSupportedException("Expression not supported: " + e);
        }

        private string Binary(BinaryExpression b)
        {
            string op;
            switch (b.NodeType)
            {
                case ExpressionType.Equal: op = "="; break;
                case ExpressionType.NotEqual: op = "<>"; break;
                case ExpressionType.LessThan: op = "<"; break;
                case ExpressionType.LessThanOrEqual: op = "<="; break;
                case ExpressionType.GreaterThan: op = ">"; break;
                case ExpressionType.GreaterThanOrEqual: op = ">="; break;
                case ExpressionType.Add: op = b.Type == typeof(string) ? "||" : "+"; break;
                case ExpressionType.Subtract: op = "-"; break;
                case ExpressionType.Multiply: op = "*"; break;
                case ExpressionType.Divide: op = "/"; break;
                case ExpressionType.AndAlso:
                case ExpressionType.OrElse: return Predicate(b);
                default: throw new NotSupportedException("Operator not supported: " + b.NodeType);
            }
            var left = StripConvert(b.Left);
            var right = StripConvert(b.Right);
            bool IsNull(Expression x) => !UsesParameter(x) && Evaluate(x) == null;
            if (op == "=" || op == "<>")
            {
                if (IsNull(right)) return Scalar(left) + (op == "=" ? " IS NULL" : " IS NOT NULL");
                if (IsNull(left)) return Scalar(right) + (op == "=" ? " IS NULL" : " IS NOT NULL");
            }
            return "(" + Scalar(left) + " " + op + " " + Scalar(right) + ")";
        }

        private string Call(MethodCallExpression mc)
        {
            var name = mc.Method.Name;
            if (mc.Method.DeclaringType == typeof(Sql))
            {
                switch (name)
                {
                    case "In": return InList(mc.Arguments[0], mc.Arguments[1]);
                    case "As": return Scalar(mc.Arguments[0]) + " AS " + Evaluate(mc.Arguments[1]);
                    case "Count":
                    case "Sum":
                    case "Max":
                    case "Min":
                    case "Avg":
                        var arg = StripConvert(mc.Arguments[0]);
                        var inner = arg is ConstantExpression c && c.Value is string s ? s : Scalar(arg);
                        return name.ToUpperInvariant() + "(" + inner + ")";
                }
            }
            if (mc.Method.DeclaringType == typeof(string) && mc.Object != null && UsesParameter(mc.Object))
            {
                var pattern = Convert.ToString(Evaluate(mc.Arguments[0]), CultureInfo.InvariantCulture).Replace("%", "\\%").Replace("_", "\\_");
                switch (name)
                {
                    case "Contains": return Scalar(mc.Object) + " LIKE " + Value("%" + pattern + "%");
                    case "StartsWith": return Scalar(mc.Object) + " LIKE " + Value(pattern + "%");
                    case "EndsWith": return Scalar(mc.Object) + " LIKE " + Value("%" + pattern);
                }
            }
            if (name == "Contains")
            {
                if (mc.Object != null && mc.Arguments.Count == 1) return InList(mc.Arguments[0], mc.Object);
                if (mc.Object == null && mc.Arguments.Count == 2) return InList(mc.Arguments[1], mc.Arguments[0]);
            }
            // Any other method call throws here, including string ToUpper and ToLower, which
            // OrmLite renders as SQL upper and lower.
            throw new NotSupportedException("Method not supported: " + mc.Method);
        }

        private string InList(Expression column, Expression values)
        {
            var list = ((IEnumerable)Evaluate(values))?.Cast<object>().ToList() ?? new List<object>();
            if (!list.Any()) return "1=0";
            return Scalar(column) + " IN (" + string.Join(", ", list.Select(Value)) + ")";
        }

        public string Value(object v)
        {
            // Enums always become their Int32 value here, while OrmLite by default stores and
            // compares enums by name unless the type is marked EnumAsInt.
            if (v is Enum) v = Convert.ToInt32(v);
            if (parameters != null)
            {
                var name = "p" + parameters.Count;
                parameters[name] = v;
                return "@" + name;
            }
            return Literal(v);
        }

        internal static string Literal(object v)
        {
            switch (v)
            {
                case null: return "NULL";
                case bool b: return b ? "TRUE" : "FALSE";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case char ch: return "'" + (ch == '\'' ? "''" : ch.ToString()) + "'";
                case DateTime d: return "TIMESTAMP '" + d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
                case TimeSpan t: return "INTERVAL '" + t.ToString("c", CultureInfo.InvariantCulture) + "'";
                case Guid g: return "'" + g + "'";
                case Enum en: return Convert.ToInt32(en).ToString(CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
            }
            throw new NotSupportedException("Value not supported: " + v.GetType());
        }
    }

    /// <summary>SQL helpers used inside the expressions; they only mark what the SQL should hold.</summary>
    public static class Sql
    {
        public static bool In<T, TItem>(T value, IEnumerable<TItem> list) => list.Cast<object>().Contains(value);
        public static bool In<T>(T value, params object[] list) => list.Contains(value);
        public static T Count<T>(T value) => value;
        public static T Sum<T>(T value) => value;
        public static T Max<T>(T value) => value;
        public static T Min<T>(T value) => value;
        public static T Avg<T>(T value) => value;
        public static T As<T>(T value, object alias) => value;
    }
}
