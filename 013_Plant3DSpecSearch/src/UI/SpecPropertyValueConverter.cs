/*
 * One-way WPF converter that shows a named property of a SpecSearchRow, with the property name
 * passed as the binding's ConverterParameter.
 */
using System.Globalization;
using System.Windows.Data;
using Plant3DSpecSearch.Models;

namespace Plant3DSpecSearch.UI;

internal sealed class SpecPropertyValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any other value or parameter type yields an empty string.
        return value is not SpecSearchRow row || parameter is not string propertyName
            ? ""
            : row.GetValue(propertyName);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Edits are never written back to the row.
        return Binding.DoNothing;
    }
}
