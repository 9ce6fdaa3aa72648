using System;
using System.Collections.Generic;

namespace System.Collections.Generic
{
    /// <summary>The read-only set interface that net48 lacks; public as in .NET 5+, so public records may expose it.</summary>
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
        bool IsProperSubsetOf(IEnumerable<T> other);
        bool IsProperSupersetOf(IEnumerable<T> other);
        bool IsSubsetOf(IEnumerable<T> other);
        bool IsSupersetOf(IEnumerable<T> other);
        bool Overlaps(IEnumerable<T> other);
        bool SetEquals(IEnumerable<T> other);
    }

    /// <summary>A read-only view of a HashSet, as AsReadOnlySet returns it.</summary>
    internal sealed class ReadOnlySetAdapter<T> : IReadOnlySet<T>
    {
        private readonly HashSet<T> _set;

        public ReadOnlySetAdapter(HashSet<T> set) => _set = set ?? throw new ArgumentNullException(nameof(set));

        public int Count => _set.Count;
        public bool Contains(T item) => _set.Contains(item);
        public bool IsProperSubsetOf(IEnumerable<T> other) => _set.IsProperSubsetOf(other);
        public bool IsProperSupersetOf(IEnumerable<T> other) => _set.IsProperSupersetOf(other);
        public bool IsSubsetOf(IEnumerable<T> other) => _set.IsSubsetOf(other);
        public bool IsSupersetOf(IEnumerable<T> other) => _set.IsSupersetOf(other);
        public bool Overlaps(IEnumerable<T> other) => _set.Overlaps(other);
        public bool SetEquals(IEnumerable<T> other) => _set.SetEquals(other);
        public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _set.GetEnumerator();
    }
}
