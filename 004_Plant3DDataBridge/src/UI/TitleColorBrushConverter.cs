using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Plant3DDataBridge.UI;

/// <summary>
/// Converts a stored <c>#RRGGBB</c> title color to a brush. A null/empty/
/// unparsable value yields DependencyProperty.UnsetValue so the caller's
/// theme fallback applies.
/// </summary>
public sealed class TitleColorBrushConverter : IValueConverter
{
    /// <summary>
    /// One shared instance is used; ConvertFromString holds no per-call state here.
    /// </summary>
    private static readonly BrushConverter BrushConverter = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string s || string.IsNullOrWhiteSpace(s))
            return DependencyProperty.UnsetValue;
        try
        {
            // Named colors and #AARRGGBB strings also parse, so a hand-edited setting beyond the
            // palette still renders.
            return BrushConverter.ConvertFromString(s) as Brush ?? DependencyProperty.UnsetValue;
        }
        catch
        {
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Binding is one-way; the stored string is set through the palette option, never converted
    /// back from a brush.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
