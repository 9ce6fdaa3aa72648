/*
 * WPF converter that turns a difference status into display text and passes any other value
 * through unchanged. Converting back does nothing.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Plant3DProjectSetup.Core;
namespace Plant3DProjectSetup.UI;
internal sealed class StatusDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch { SetupDifferenceStatus.Equal => "Matching", SetupDifferenceStatus.Different => "Different", SetupDifferenceStatus.OnlyInStandard => "Only in standard", SetupDifferenceStatus.OnlyInProject => "Only in project", SetupDifferenceStatus.Unresolved => "Unresolved", SetupDifferenceStatus.DocumentedException => "Documented exception", _ => value! };
    /// <summary>
    /// Binding.DoNothing leaves the source value untouched when a two-way binding writes back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
