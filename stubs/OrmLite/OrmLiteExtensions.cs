// Part of the ServiceStack.OrmLite stand-in: the reads and writes the services call on a
// connection. Expressions become parameterised SQL (SqlWriter) that Dapper runs. Save, SaveAll and
// InsertAll take the user that the services pass and stamp it into CreatedBy/CreatedOn on insert
// and ModifiedBy/ModifiedOn on update, where the entity has those columns.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Dapper;

namespace ServiceStack.OrmLite
{
    public static class OrmLiteExtensions
    {
        private static string Where<T>(Expression<Func<T, bool>> predicate, Dictionary<string, object> args)
            => predicate == null ? "" : " WHERE " + new SqlWriter(args, false).Condition(predicate);

        private static DynamicParameters Params(Dictionary<string, object> args)
        {
            var p = new DynamicParameters();
            foreach (var kv in args) p.Add(kv.Key, kv.Value);
            return p;
        }

        private static List<T> Query<T>(IDbConnection db, string sql, Dictionary<string, object> args)
            => db.Query<T>(sql, Params(args)).ToList();

        public static List<T> Select<T>(this IDbConnection db) => db.Query<T>("SELECT * FROM " + ModelDefinition.For(typeof(T)).Table).ToList();

        public static List<T> Select<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var args = new Dictionary<string, object>();
            return Query<T>(db, "SELECT * FROM " + ModelDefinition.For(typeof(T)).Table + Where(predicate, args), args);
        }

        public static List<T> SelectParam<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) => db.Select(predicate);

        public static T FirstOrDefault<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var args = new Dictionary<string, object>();
            return Query<T>(db, "SELECT * FROM " + ModelDefinition.For(typeof(T)).Table + Where(predicate, args) + " LIMIT 1", args).FirstOrDefault();
        }

        public static long Count<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var args = new Dictionary<string, object>();
            return db.ExecuteScalar<long>("SELECT COUNT(*) FROM " + ModelDefinition.For(typeof(T)).Table + Where(predicate, args), Params(args));
        }

        public static T GetById<T>(this IDbConnection db, object id)
        {
            var def = ModelDefinition.For(typeof(T));
            return db.Query<T>("SELECT * FROM " + def.Table + " WHERE Id = @id", new { id }).FirstOrDefault();
        }

        public static T GetByIdOrNew<T>(this IDbConnection db, object id) where T : new() => db.GetById<T>(id) ?? new T();

        public static T GetByIdParam<T>(this IDbConnection db, object id) => db.GetById<T>(id);

        public static List<T> GetByIds<T>(this IDbConnection db, System.Collections.IEnumerable ids)
        {
            var list = ids.Cast<object>().ToArray();
            if (list.Length == 0) return new List<T>();
            // The ids are converted to int here, so a key of another type, such as a Guid or a
            // string, fails in this stub. ServiceStack.OrmLite builds the IN list from the ids as
            // given.
            return db.Query<T>("SELECT * FROM " + ModelDefinition.For(typeof(T)).Table + " WHERE Id IN @ids", new { ids = list.Select(Convert.ToInt32).ToArray() }).ToList();
        }

        public static List<T> SqlList<T>(this IDbConnection db, string sql, object param = null) => db.Query<T>(sql, param).ToList();

        public static T SqlScalar<T>(this IDbConnection db, string sql, object param = null)
        {
            if (param != null && !(param is System.Collections.IDictionary) && param.GetType().Namespace == typeof(JoinState).Namespace) param = null;
            if (param is IDictionary<string, object> dict) param = new DynamicParameters(dict);
            return db.ExecuteScalar<T>(sql, param);
        }

        public static T Scalar<T>(this IDbConnection db, string sql, object param = null) => db.SqlScalar<T>(sql, param);

        /// <summary>First column as key, second as value.</summary>
        public static Dictionary<TKey, TValue> GetDictionary<TKey, TValue>(this IDbConnection db, string sql, object param = null)
        {
            var result = new Dictionary<TKey, TValue>();
            using (var reader = db.ExecuteReader(sql, param))
                while (reader.Read())
                    result[To<TKey>(reader.GetValue(0))] = To<TValue>(reader.GetValue(1));
            return result;
        }

        /// <summary>First column as key, the second column's values of each key as a list.</summary>
        public static Dictionary<TKey, List<TValue>> Lookup<TKey, TValue>(this IDbConnection db, string sql, object param = null)
        {
            var result = new Dictionary<TKey, List<TValue>>();
            using (var reader = db.ExecuteReader(sql, param))
                while (reader.Read())
                {
                    var key = To<TKey>(reader.GetValue(0));
                    if (!result.TryGetValue(key, out var values)) result[key] = values = new List<TValue>();
                    values.Add(To<TValue>(reader.GetValue(1)));
                }
            return result;
        }

        private static T To<T>(object value)
        {
            if (value == null || value is DBNull) return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        public static SqlExpression<T> CreateExpression<T>(this IDbConnection db) => new SqlExpression<T>();

        public static IDbTransaction OpenTransaction(this IDbConnection db) => db.BeginTransaction();

        private static void Stamp(object entity, string prefix, string user)
        {
            if (user == null) return;
            var t = entity.GetType();
            t.GetProperty(prefix + "By")?.SetValue(entity, user);
            var on = t.GetProperty(prefix + "On");
            if (on != null) on.SetValue(entity, DateTime.Now);
        }

        private static int KeyOf(ModelDefinition def, object entity) => def.Key == null ? 0 : Convert.ToInt32(def.Key.GetValue(entity));

        public static void Insert<T>(this IDbConnection db, T entity, string user = null)
        {
            var def = ModelDefinition.For(entity.GetType());
            // Insert also takes the user and stamps CreatedBy and CreatedOn when the entity has
            // them. ServiceStack.OrmLite's Insert takes no user and writes the entity exactly as
            // given.
            Stamp(entity, "Created", user);
            var withKey = KeyOf(def, entity) != 0;
            var cols = def.Columns.Where(c => withKey || c != def.Key).ToList();
            var sql = "INSERT INTO " + def.Table + " (" + string.Join(", ", cols.Select(c => ModelDefinition.ColumnName(c))) + ") VALUES ("
                      + string.Join(", ", cols.Select(c => "@" + c.Name)) + ")";
            if (def.Key == null)
            {
                db.Execute(sql, entity);
                return;
            }
            if (withKey)
            {
                db.Execute(sql, entity);
                // After a row is written with an explicit nonzero key, the table's serial sequence
                // is set to MAX(Id) using PostgreSQL functions, so a later insert with key 0 does
                // not reuse that id. ServiceStack.OrmLite's Insert does no such sequence step.
                db.ExecuteScalar("SELECT setval(pg_get_serial_sequence('" + def.Table.ToLowerInvariant() + "', 'id'), (SELECT MAX(Id) FROM " + def.Table + "))");
                return;
            }
            def.Key.SetValue(entity, db.ExecuteScalar<int>(sql + " RETURNING Id", entity));
        }

        public static void InsertAll<T>(this IDbConnection db, IEnumerable<T> entities, string user = null)
        {
            foreach (var e in entities.ToList()) db.Insert(e, user);
        }

        public static void Update<T>(this IDbConnection db, T entity, string user = null)
        {
            var def = ModelDefinition.For(entity.GetType());
            // The stub stamps ModifiedBy and ModifiedOn from the user and leaves out every column
            // whose name starts with Created. ServiceStack.OrmLite's Update takes no user and
            // writes all non-key columns.
            Stamp(entity, "Modified", user);
            var cols = def.Columns.Where(c => c != def.Key && !c.Name.StartsWith("Created"));
            db.Execute("UPDATE " + def.Table + " SET " + string.Join(", ", cols.Select(c => ModelDefinition.ColumnName(c) + " = @" + c.Name)) + " WHERE Id = @Id", entity);
        }

        /// <summary>Inserts a new row (key 0 or not stored yet) or updates the stored one.</summary>
        public static void Save<T>(this IDbConnection db, T entity, string user = null)
        {
            var def = ModelDefinition.For(entity.GetType());
            var id = KeyOf(def, entity);
            if (id != 0 && db.ExecuteScalar<int>("SELECT COUNT(*) FROM " + def.Table + " WHERE Id = @id", new { id }) > 0)
                db.Update(entity, user);
            else
                db.Insert(entity, user);
        }

        public static void SaveAll<T>(this IDbConnection db, IEnumerable<T> entities, string user = null)
        {
            foreach (var e in entities.ToList()) db.Save(e, user);
        }

        /// <summary>Writes only the fields that the second lambda names, on the rows that match.</summary>
        public static int UpdateOnly<T>(this IDbConnection db, T values, Expression<Func<T, object>> fields, Expression<Func<T, bool>> predicate)
        {
            var def = ModelDefinition.For(typeof(T));
            var args = new Dictionary<string, object>();
            var writer = new SqlWriter(args, false);
            var body = fields.Body is UnaryExpression u ? u.Operand : fields.Body;
            var members = body is NewExpression n ? n.Members.Select(m => m.Name).ToList() : new List<string> { ((MemberExpression)body).Member.Name };
            var sets = members.Select(m => m + " = " + writer.Value(typeof(T).GetProperty(m).GetValue(values))).ToList();
            return db.Execute("UPDATE " + def.Table + " SET " + string.Join(", ", sets) + Where(predicate, args), Params(args));
        }

        public static int Delete<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var args = new Dictionary<string, object>();
            return db.Execute("DELETE FROM " + ModelDefinition.For(typeof(T)).Table + Where(predicate, args), Params(args));
        }

        public static int DeleteById<T>(this IDbConnection db, object id)
            => db.Execute("DELETE FROM " + ModelDefinition.For(typeof(T)).Table + " WHERE Id = @id", new { id });

        public static int DeleteByIdParam<T>(this IDbConnection db, object id) => db.DeleteById<T>(id);

        public static int DeleteByIds<T>(this IDbConnection db, System.Collections.IEnumerable ids)
        {
            var list = ids.Cast<object>().Select(Convert.ToInt32).ToArray();
            if (list.Length == 0) return 0;
            return db.Execute("DELETE FROM " + ModelDefinition.For(typeof(T)).Table + " WHERE Id IN @ids", new { ids = list });
        }

        public static int DeleteAll<T>(this IDbConnection db, IEnumerable<T> entities)
        {
            var def = ModelDefinition.For(typeof(T));
            return db.DeleteByIds<T>(entities.Select(e => def.Key.GetValue(e)).ToList());
        }

        /// <summary>One value (the first lambda) of the first row that matches the second.</summary>
        public static TResult GetScalar<T, TResult>(this IDbConnection db, Expression<Func<T, object>> field, Expression<Func<T, bool>> predicate)
        {
            var args = new Dictionary<string, object>();
            var column = new SqlWriter(args, false).SelectList(field)[0];
            var value = db.ExecuteScalar("SELECT " + column + " FROM " + ModelDefinition.For(typeof(T)).Table + Where(predicate, args) + " LIMIT 1", Params(args));
            return To<TResult>(value);
        }
    }
}
