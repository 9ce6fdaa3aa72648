using System.Collections.Generic;

namespace System.Collections.Concurrent
{
    internal static class ConcurrentDictionaryCompatibility
    {
        /// <summary>
        /// Mirrors the newer TryRemove(KeyValuePair): removes the key only while it still maps to
        /// the given value.
        /// </summary>
        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, KeyValuePair<TKey, TValue> item)
            => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
    }
}
