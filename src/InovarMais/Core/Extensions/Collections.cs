using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarMais.Core.Extensions.Collections
{
    public static class CollectionExtensions
    {
        /// <summary>The value under key, or fallback when the key is missing.</summary>
        public static TValue Try<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue fallback)
            => dictionary.TryGetValue(key, out var value) ? value : fallback;

        /// <summary>Whether value is one of the given values.</summary>
        public static bool IsIn<T>(this T value, params T[] values) => values.Contains(value);

        /// <summary>The distinct keys of the items, in first-seen order.</summary>
        public static IEnumerable<TKey> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key) => source.Select(key).Distinct();
    }
}
