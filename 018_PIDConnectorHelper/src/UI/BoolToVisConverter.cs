/*
 * Four WPF value converters for one-way bindings: three turn a bool into a Visibility or a brush,
 * and one turns a string into a Visibility. Each exposes a shared static Instance, so every
 * binding that uses it gets the same object. Input that is not the expected type falls to the
 * "false" or "empty" result. Every ConvertBack throws, so a binding that writes back through one
 * of these fails.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PIDConnectorHelper.UI
{
    /// <summary>True → Visible, false → Collapsed.</summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisConverter : IValueConverter
    {
        public static readonly BoolToVisConverter Instance = new BoolToVisConverter();

        /// <summary>
        /// The pattern match sends null, the string "True" and any other non-bool to the false
        /// branch, so they give Collapsed.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Only one-way use works; a binding that writes back gets NotSupportedException here.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
            throw new NotSupportedException();
    }

    /// <summary>Inverse of <see cref="BoolToVisConverter"/>: true → Collapsed.</summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class InverseBoolToVisConverter : IValueConverter
    {
        public static readonly InverseBoolToVisConverter Instance = new InverseBoolToVisConverter();

        /// <summary>
        /// Only a real true collapses, so null or non-bool input gives Visible.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
            throw new NotSupportedException();
    }

    /// <summary>true → teal accent brush; false → amber brush.</summary>
    [ValueConversion(typeof(bool), typeof(Brush))]
    public class BoolToColorConverter : IValueConverter
    {
        public static readonly BoolToColorConverter Instance = new BoolToColorConverter();

        /// <summary>
        /// Both brushes are created once and returned on every conversion, so all bound elements
        /// share these two instances.
        /// </summary>
        private static readonly SolidColorBrush _connectedTeal =
            new SolidColorBrush(Color.FromRgb(0x1B, 0x8B, 0x70));
        private static readonly SolidColorBrush _unconnectedAmber =
            new SolidColorBrush(Color.FromRgb(0xB4, 0x6E, 0x0B));

        public object Convert(object value, Type t, object p, CultureInfo c) =>
            value is bool b && b ? _connectedTeal : _unconnectedAmber;

        public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
            throw new NotSupportedException();
    }

    /// <summary>Empty/null string → Visible, non-empty → Collapsed.</summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class EmptyStringToVisConverter : IValueConverter
    {
        public static readonly EmptyStringToVisConverter Instance = new EmptyStringToVisConverter();

        /// <summary>
        /// The "as string" cast turns numbers and other objects into null, so they count as empty
        /// and give Visible.
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c) =>
            string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
            throw new NotSupportedException();
    }
}
