/*
 * WPF value converters that turn a setup difference into a readable row label and an empty class
 * name into a project-level heading. Both work one way only, because ConvertBack does nothing.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using Plant3DProjectSetup.Core;

namespace Plant3DProjectSetup.UI;

internal sealed class FindingDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not SetupDifference finding)
        {
            return value;
        }

        // Known field names map to fixed labels regardless of case. Other names are split where a
        // lowercase letter meets an uppercase one, so "LineWeight" becomes "Line Weight".
        var property = finding.Field.ToUpperInvariant() switch
        {
            "EXISTS" => "Definition exists",
            "DISPLAYNAME" => "Display name",
            "ISHIDDEN" => "Hidden",
            "READONLY" or "ISREADONLY" => "Read only",
            "PICKLISTNAME" => "Selection list",
            "ISREMOVABLE" => "Can be removed",
            "ISNEWCREATION" => "Available for new items",
            _ => Regex.Replace(finding.Field, "([a-z])([A-Z])", "$1 $2"),
        };

        // When the item is the class itself, only the property shows. Otherwise, item "P-101" with
        // field DisplayName gives "P-101 · Display name".
        return string.Equals(finding.ItemName, finding.ClassName)
            ? property
            : finding.ItemName + " · " + property;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

internal sealed class ClassNameDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return string.IsNullOrEmpty(value as string) ? "Project-level settings" : value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
