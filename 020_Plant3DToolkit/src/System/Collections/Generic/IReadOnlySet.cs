/*
 * Supplies dictionary, queue and set helpers under the System.Collections.Generic namespace so
 * calling code uses them like the framework members. TryAdd and the GetValueOrDefault overloads
 * work through ContainsKey and TryGetValue on a Dictionary. The priority queue keeps an unsorted
 * list and scans all of it on each dequeue, so dequeue is linear in Count. AsReadOnlySet wraps a
 * HashSet in a ReadOnlySetAdapter.
 */
using System;
using System.Collections.Generic;

namespace System.Collections.Generic
{
    internal static class DictionaryCompatibilityExtensions
    {
        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // An existing key keeps its value; the call returns false instead of throwing.
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }

        /// <summary>
        /// The Dictionary overloads keep a call on a Dictionary from being ambiguous between
        /// IDictionary and IReadOnlyDictionary; Polyfill supplies the IReadOnlyDictionary ones.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out var value)
                ? value
                : default(TValue);
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
            => dictionary.TryGetValue(key, out var value) ? value : defaultValue;
    }

    internal sealed class PriorityQueue<TElement, TPriority> where TPriority : IComparable<TPriority>
    {
        /// <summary>
        /// Order, taken from _nextOrder, records insertion sequence so ties on priority dequeue
        /// first-in first-out.
        /// </summary>
        private readonly List<(TElement Element, TPriority Priority, long Order)> _items = new();
        private long _nextOrder;
        public int Count => _items.Count;
        public void Enqueue(TElement element, TPriority priority) =>
            _items.Add((element, priority, _nextOrder++));

        /// <summary>Removes the item of lowest priority, the earliest added among equals.</summary>
        public bool TryDequeue(out TElement element, out TPriority priority)
        {
            // An empty queue returns false with default outputs rather than throwing.
            if (_items.Count == 0) { element = default!; priority = default!; return false; }
            var best = 0;
            for (var i = 1; i < _items.Count; i++)
            {
                // Example: with (a,5), (b,2) and (c,2) enqueued in that order, b wins, since its
                // priority is lowest and it came before c.
                var order = _items[i].Priority.CompareTo(_items[best].Priority);
                if (order < 0 || (order == 0 && _items[i].Order < _items[best].Order)) best = i;
            }
            (element, priority, _) = _items[best];
            _items.RemoveAt(best);
            return true;
        }
    }

    internal static class ReadOnlySetExtensions
    {
        public static IReadOnlySet<T> AsReadOnlySet<T>(this HashSet<T> set) => new ReadOnlySetAdapter<T>(set);
    }
}
