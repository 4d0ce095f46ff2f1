using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarMais.Core.Extensions.Data
{
    public static class DataExtensions
    {
        /// <summary>The column's value, or the fallback when it is missing or null.</summary>
        public static T Try<T>(this DataRow row, string column, T fallback)
        {
            if (!row.Table.Columns.Contains(column) || row.IsNull(column)) return fallback;
            var value = row[column];
            return value is T t ? t : (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>One T per row, each property filled from the column of the same name.</summary>
        public static List<T> ToTypedList<T>(this DataTable table) where T : new()
        {
            var props = typeof(T).GetProperties().Where(p => p.CanWrite && table.Columns.Contains(p.Name)).ToList();
            return table.Rows.Cast<DataRow>().Select(row =>
            {
                var item = new T();
                foreach (var p in props)
                    if (!row.IsNull(p.Name)) p.SetValue(item, row[p.Name]);
                return item;
            }).ToList();
        }
    }
}
