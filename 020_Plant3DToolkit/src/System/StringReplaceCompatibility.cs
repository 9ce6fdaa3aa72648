namespace System
{
    /// <summary>
    /// net48 lacks string.Replace(string, string, StringComparison) and Polyfill does not supply it.
    /// </summary>
    internal static class StringReplaceCompatibility
    {
        public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparisonType)
        {
            if (oldValue == null) throw new ArgumentNullException(nameof(oldValue));
            if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
            var result = new Text.StringBuilder(value.Length);
            int start = 0;
            for (int index; (index = value.IndexOf(oldValue, start, comparisonType)) >= 0; start = index + oldValue.Length)
                result.Append(value, start, index - start).Append(newValue);
            return start == 0 ? value : result.Append(value, start, value.Length - start).ToString();
        }
    }
}
