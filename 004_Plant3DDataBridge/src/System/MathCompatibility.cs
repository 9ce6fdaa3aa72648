/*
 * Clamps int or double values to an inclusive range, throwing ArgumentException when min exceeds
 * max.
 */
namespace System;

internal static class MathCompatibility
{
    public static int Clamp(int value, int min, int max)
    {
        if (min > max)
            throw new ArgumentException("min cannot be greater than max.");
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }

    /// <summary>
    /// A NaN value fails both comparisons and is returned unchanged.
    /// </summary>
    public static double Clamp(double value, double min, double max)
    {
        if (min > max)
            throw new ArgumentException("min cannot be greater than max.");
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }
}
