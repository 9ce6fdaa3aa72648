using System;

#if !NET
namespace System
{
#if !FeatureValueTuple // Polyfill's Index is built where it has one
    internal readonly struct Index
    {
        private readonly int _value;

        public Index(int value, bool fromEnd = false)
        {
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            _value = fromEnd ? ~value : value;
        }

        public int Value => _value < 0 ? ~_value : _value;
        public bool IsFromEnd => _value < 0;

        public int GetOffset(int length) => IsFromEnd ? length - Value : Value;
        public static Index Start => new(0, false);
        public static Index End => new(0, true);
        public static implicit operator Index(int value) => new(value, false);
    }
#endif

    internal static class HashCode
    {
        public static int Combine<T1, T2, T3>(T1 value1, T2 value2, T3 value3)
        {
            unchecked
            {
                var hash = 17;
                hash = hash * 31 + (value1?.GetHashCode() ?? 0);
                hash = hash * 31 + (value2?.GetHashCode() ?? 0);
                hash = hash * 31 + (value3?.GetHashCode() ?? 0);
                return hash;
            }
        }

        public static int Combine<T1, T2, T3, T4, T5, T6>(T1 value1, T2 value2, T3 value3, T4 value4, T5 value5, T6 value6)
        {
            unchecked
            {
                var hash = 17;
                hash = hash * 31 + (value1?.GetHashCode() ?? 0);
                hash = hash * 31 + (value2?.GetHashCode() ?? 0);
                hash = hash * 31 + (value3?.GetHashCode() ?? 0);
                hash = hash * 31 + (value4?.GetHashCode() ?? 0);
                hash = hash * 31 + (value5?.GetHashCode() ?? 0);
                return hash * 31 + (value6?.GetHashCode() ?? 0);
            }
        }
    }
}
#endif
