/*
 * Adds inclusive Clamp overloads for int and double, and a HashSet-to-IReadOnlySet extension, in
 * System namespaces so callers reach them with their usual usings.
 */
using System;
using System.Collections.Generic;

namespace System
{
    internal static class MathCompatibility
    {
        public static int Clamp(int value, int min, int max)
        {
            // Bounds are inclusive, and equal bounds return that value; for example, Clamp(7, 0,
            // 5) returns 5.
            if (min > max) throw new ArgumentException("min cannot be greater than max.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        public static double Clamp(double value, double min, double max)
        {
            // NaN fails both comparisons, so a NaN value is returned unchanged.
            if (min > max) throw new ArgumentException("min cannot be greater than max.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}

namespace System.Collections.Generic
{
    internal static class ReadOnlySetExtensions
    {
        /// <summary>
        /// Returns the same set instance typed as read-only, so later changes to the HashSet show
        /// through it.
        /// </summary>
        public static IReadOnlySet<T> AsReadOnlySet<T>(this HashSet<T> set) => set;
    }
}
