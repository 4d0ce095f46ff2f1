// Stand-in for ServiceStack.OrmLite (not served): a small replacement with only the members the
// services call. Tables are named after the entity classes, the key is the property Id, and every
// public read-write property of a plain type is a column.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ServiceStack.OrmLite
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class AliasAttribute : Attribute
    {
        public string Name { get; }
        public AliasAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }

    internal class ModelDefinition
    {
        private static readonly ConcurrentDictionary<Type, ModelDefinition> Cache = new ConcurrentDictionary<Type, ModelDefinition>();

        public string Table;
        public List<PropertyInfo> Columns;
        public PropertyInfo Key;

        public static ModelDefinition For(Type t) => Cache.GetOrAdd(t, type =>
        {
            var cols = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                            && p.GetCustomAttribute<IgnoreAttribute>() == null && IsPlain(p.PropertyType))
                .ToList();
            return new ModelDefinition
            {
                Table = type.GetCustomAttribute<AliasAttribute>()?.Name ?? type.Name,
                Columns = cols,
                Key = cols.FirstOrDefault(p => p.Name == "Id")
            };
        });

        public static string ColumnName(MemberInfo m) => m.GetCustomAttribute<AliasAttribute>()?.Name ?? m.Name;

        private static bool IsPlain(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                   || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(byte[]);
        }
    }
}
