/*
 * Parses a typed support value, accepting either decimal separator, within an inclusive range.
 */
using System.Globalization;

namespace Plant3DCableBasket.Supports;

internal static class SupportInput
{
    internal static double Number(string text, string field, double minimum, double maximum)
    {
        // Commas become points, so "1,5" reads as 1.5, while "1,000.5" fails to parse. NaN and
        // infinities are refused.
        if (!double.TryParse(
                text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value) || value < minimum || value > maximum)
            throw new InvalidDataException($"{field}: enter a number from {minimum:G} to {maximum:G}. Use a decimal comma or point.");
        return value;
    }
}
