using System;
using System.Globalization;
namespace Plant3DRevisionManager.Core;

/// <summary>
/// Converts between stored revision values and title-block attribute text. Dates are stored as
/// invariant yyyy-MM-dd and shown in the field's DisplayFormat; booleans are stored as
/// "True"/"False" and shown as the field's TrueText/FalseText.
/// </summary>
public static class RevisionValueFormatter
{
    private const string StoredDateFormat = "yyyy-MM-dd";
    private const string DefaultDateFormat = "dd.MM.yyyy";

    /// <summary>
    /// Text the attribute shows for a stored value. A date that does not parse is written as it is.
    /// </summary>
    public static string ForAttribute(RevisionFieldDefinition field, string? value)
    {
        string text = value ?? "";
        switch (field.Type)
        {
            case RevisionFieldType.Date:
                return DateTime.TryParseExact(text.Trim(), StoredDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                    ? date.ToString(DateFormat(field), CultureInfo.InvariantCulture)
                    : text;
            case RevisionFieldType.Boolean:
                return bool.TryParse(text.Trim(), out bool flag) && flag ? field.TrueText ?? "" : field.FalseText ?? "";
            default:
                return text;
        }
    }

    /// <summary>
    /// Turns attribute text back into the stored form. A blank value is always accepted as "";
    /// a date is read in the display format, the stored format, then the current culture.
    /// </summary>
    public static bool TryNormalizeImported(RevisionFieldDefinition field, string? raw, out string normalized)
    {
        string text = (raw ?? "").Trim();
        normalized = "";
        switch (field.Type)
        {
            case RevisionFieldType.Date:
                if (text.Length == 0) return true;
                if (DateTime.TryParseExact(text, new[] { DateFormat(field), StoredDateFormat }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                    || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                {
                    normalized = date.ToString(StoredDateFormat, CultureInfo.InvariantCulture);
                    return true;
                }
                return false;
            case RevisionFieldType.Boolean:
                if (!string.IsNullOrEmpty(field.TrueText) && string.Equals(text, field.TrueText.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    normalized = bool.TrueString;
                    return true;
                }
                if (text.Length == 0 || string.Equals(text, (field.FalseText ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    normalized = bool.FalseString;
                    return true;
                }
                if (bool.TryParse(text, out bool flag))
                {
                    normalized = flag.ToString();
                    return true;
                }
                return false;
            default:
                normalized = text;
                return true;
        }
    }

    private static string DateFormat(RevisionFieldDefinition field)
        => string.IsNullOrWhiteSpace(field.DisplayFormat) ? DefaultDateFormat : field.DisplayFormat;
}
