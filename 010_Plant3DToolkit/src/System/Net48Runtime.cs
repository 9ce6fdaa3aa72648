/*
 * Gives the net48 build the newer runtime types and extension methods that the shared source
 * calls. Index, HashCode, dictionary and LINQ helpers, a priority queue and an attribute are
 * declared in the framework namespaces, so existing calls resolve to them without extra using
 * directives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace System
{
    /// <summary>.NET Core 3.0 polyfill: the member indexers and slices use this type.</summary>
    internal readonly struct Index
    {
        private readonly int _value;

        public Index(int value, bool fromEnd = false)
        {
            if (value < 0) { throw new ArgumentOutOfRangeException(nameof(value)); }
            // A from-end index is stored as its bitwise complement, so its sign marks the
            // direction. Example: 2 from the end is stored as -3; Value gives 2 back and
            // GetOffset(10) gives 8.
            _value = fromEnd ? ~value : value;
        }

        public int Value => _value >= 0 ? _value : ~_value;
        public bool IsFromEnd => _value < 0;
        public int GetOffset(int length) => IsFromEnd ? length - Value : Value;
        public static Index Start => new Index(0);
        /// <summary>
        /// Stored as ~0, which is -1, so GetOffset(length) returns length itself.
        /// </summary>
        public static Index End => new Index(0, fromEnd: true);
        public static implicit operator Index(int value) => new Index(value);
    }

    /// <summary>.NET Core 2.1 polyfill covering the arities this project uses.</summary>
    internal static class HashCode
    {
        /// <summary>
        /// Starts at 17 × 31 = 527 and multiplies by 31 before adding each value's hash. Unchecked
        /// arithmetic lets overflow wrap around instead of throwing.
        /// </summary>
        public static int Combine<T1, T2, T3>(T1 value1, T2 value2, T3 value3)
        {
            unchecked
            {
                var hash = (17 * 31) + EqualityComparer<T1>.Default.GetHashCode(value1);
                hash = (hash * 31) + EqualityComparer<T2>.Default.GetHashCode(value2);
                return (hash * 31) + EqualityComparer<T3>.Default.GetHashCode(value3);
            }
        }

        /// <summary>
        /// Same scheme as the three-value overload, extended to six values.
        /// </summary>
        public static int Combine<T1, T2, T3, T4, T5, T6>(T1 value1, T2 value2, T3 value3, T4 value4, T5 value5, T6 value6)
        {
            unchecked
            {
                var hash = (17 * 31) + EqualityComparer<T1>.Default.GetHashCode(value1);
                hash = (hash * 31) + EqualityComparer<T2>.Default.GetHashCode(value2);
                hash = (hash * 31) + EqualityComparer<T3>.Default.GetHashCode(value3);
                hash = (hash * 31) + EqualityComparer<T4>.Default.GetHashCode(value4);
                hash = (hash * 31) + EqualityComparer<T5>.Default.GetHashCode(value5);
                return (hash * 31) + EqualityComparer<T6>.Default.GetHashCode(value6);
            }
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>
    /// .NET Framework 4.8 implementation of the newer dictionary APIs this toolkit uses. Keeping the
    /// extension methods in System.Collections.Generic lets the shared source compile unchanged
    /// on the newer and net48 targets.
    /// </summary>
    internal static class DictionaryCompatibilityExtensions
    {
        /// <summary>
        /// Returns false and leaves an existing value in place when the key is already present.
        /// </summary>
        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
            {
                return false;
            }
            dictionary.Add(key, value);
            return true;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Dictionary receivers match these overloads exactly, so overload resolution picks them
        /// over the IReadOnlyDictionary versions.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }

    /// <summary>
    /// Priority queue for the net48 target; each entry records its insertion order.
    /// </summary>
    internal sealed class PriorityQueue<TElement, TPriority> where TPriority : IComparable<TPriority>
    {
        private readonly List<(TElement Element, TPriority Priority, long InsertionOrder)> _items
            = new List<(TElement Element, TPriority Priority, long InsertionOrder)>();
        /// <summary>
        /// Incremented on every enqueue, starting at 0, so each entry gets a distinct, increasing
        /// insertion number.
        /// </summary>
        private long _nextOrder;

        public int Count => _items.Count;

        public void Enqueue(TElement element, TPriority priority)
        {
            _items.Add((element, priority, _nextOrder++));
        }
    }

    internal static class ReadOnlySetExtensions
    {
        public static IReadOnlySet<T> AsReadOnlySet<T>(this HashSet<T> set)
        {
            return new ReadOnlySetAdapter<T>(set);
        }
    }
}

namespace System.Linq
{
    internal static class EnumerableCompatibilityExtensions
    {
        /// <summary>
        /// Stops after the first element and returns defaultValue only for an empty sequence.
        /// </summary>
        public static TSource FirstOrDefault<TSource>(this IEnumerable<TSource> source, TSource defaultValue)
        {
            foreach (var item in source)
            {
                return item;
            }
            return defaultValue;
        }

        /// <summary>
        /// Lazily keeps the first item for each key and drops later items with the same key,
        /// compared with TKey's default equality.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seen.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Polyfill for the C# 11 required member API.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class | AttributeTargets.Struct)]
    internal sealed class RequiredMemberAttribute : Attribute
    {
    }
}
