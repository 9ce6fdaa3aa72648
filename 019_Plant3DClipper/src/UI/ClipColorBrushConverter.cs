/*
 * Maps an integer clip color index to a WPF brush: 1 to 6 give fixed colors, and any other number
 * or non-integer value gives gray.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Plant3DClipper.UI;

public sealed class ClipColorBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int color
            ? color switch { 1 => Brushes.Tomato, 2 => Brushes.Gold, 3 => Brushes.LimeGreen, 4 => Brushes.Cyan, 5 => Brushes.DodgerBlue, 6 => Brushes.Magenta, _ => Brushes.Gray }
            : Brushes.Gray;

    /// <summary>
    /// Binding.DoNothing leaves the source value unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
