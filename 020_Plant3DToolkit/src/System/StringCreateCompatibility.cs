namespace System;

/// <summary>
/// net48 lacks string.Create(IFormatProvider, interpolated string) and Polyfill does not supply it:
/// the interpolation is formatted with the given provider.
/// </summary>
internal static class StringCreateCompatibility
{
    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }
}
