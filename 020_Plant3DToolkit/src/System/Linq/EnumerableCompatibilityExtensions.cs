/*
 * Fallback LINQ operators. FirstOrDefault returns the first element or the supplied default.
 * DistinctBy lazily yields the first item for each key.
 */
using System;
using System.Collections.Generic;

namespace System.Linq
{
    internal static class EnumerableCompatibilityExtensions
    {
        public static TSource FirstOrDefault<TSource>(this IEnumerable<TSource> source, TSource defaultValue)
        {
            foreach (var item in source) return item;
            return defaultValue;
        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
            this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector)
        {
            // Keys use default equality, and the set lives for one enumeration.
            var seen = new HashSet<TKey>();
            foreach (var item in source)
                if (seen.Add(keySelector(item)))
                    yield return item;
        }
    }
}
