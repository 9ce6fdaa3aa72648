namespace System;

/// <summary>
/// net48 lacks double.IsFinite and Polyfill does not supply it.
/// </summary>
internal static class DoubleCompatibility
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}
