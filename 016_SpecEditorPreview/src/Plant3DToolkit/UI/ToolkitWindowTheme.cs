/*
 * An attached Enabled property that, once set to true on a Window, restyles the window when its
 * source is initialized. Apply merges the toolkit theme dictionary and rebases the host's implicit
 * styles for four control types onto the theme's styles. It also sets fonts and colours and wraps
 * the existing content in a DockPanel under a header. The header holds a logo (in the full-size
 * layout) and the window title, and the window height and minimum height grow by the header's
 * height.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Control = System.Windows.Controls.Control;
using MediaBrushes = System.Windows.Media.Brushes;

namespace Plant3DToolkit.UI;

internal static class ToolkitWindowTheme
{
    /// <summary>
    /// Only a change to true on a Window has an effect; setting it back to false neither
    /// unsubscribes nor undoes the theme.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(ToolkitWindowTheme),
            new PropertyMetadata(false, OnEnabled));

    public static bool GetEnabled(DependencyObject value) => (bool)value.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject value, bool enabled) =>
        value.SetValue(EnabledProperty, enabled);
    public static void Attach(Window window) => SetEnabled(window, true);

    private static void OnEnabled(DependencyObject value, DependencyPropertyChangedEventArgs args)
    {
        if (value is Window window && (bool)args.NewValue)
        {
            // Apply removes its own handler, so the theme is applied once per window.
            window.SourceInitialized += Apply;
        }
    }

    private static void Apply(object? sender, EventArgs args)
    {
        var window = (Window)sender!;
        window.SourceInitialized -= Apply;
        var theme = new ResourceDictionary
        {
            Source = new Uri(
                "/" + typeof(ToolkitWindowTheme).Assembly.GetName().Name
                    + ";component/UI/ToolkitTheme.xaml",
                UriKind.Relative),
        };
        // Inserted first so that later merged dictionaries and the window's own resources override
        // theme values.
        window.Resources.MergedDictionaries.Insert(0, theme);
        foreach (var type in new[]
        {
            typeof(Button), typeof(TextBox), typeof(ComboBox), typeof(DataGrid),
        })
        {
            // Only host styles with no BasedOn are rebuilt: the new style is based on the theme
            // style and copies the host's setters, triggers and resources, so host values win
            // where both set something. Styles that already have a BasedOn are left as they are.
            if (!window.Resources.Contains(type))
            {
                continue;
            }
            if (window.Resources[type] is Style hostStyle
                && hostStyle.BasedOn is null)
            {
                var style = new Style(type, (Style)theme[type]);
                foreach (var setter in hostStyle.Setters)
                {
                    style.Setters.Add(setter);
                }
                foreach (var trigger in hostStyle.Triggers)
                {
                    style.Triggers.Add(trigger);
                }
                foreach (var resourceKey in hostStyle.Resources.Keys)
                {
                    style.Resources[resourceKey] = hostStyle.Resources[resourceKey];
                }
                window.Resources[type] = style;
            }
        }

        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
        window.Foreground = (Brush)theme["ToolkitTextBrush"];
        window.Background = (Brush)theme["ToolkitBackgroundBrush"];
        window.UseLayoutRounding = true;

        if (window.Content is not UIElement content)
        {
            return;
        }
        // Example: a 600 by 800 window is compact, giving a 44-high header with no logo and a
        // 15-point title. A NaN width or height compares false, so an unsized window counts as
        // full-size.
        bool compact = window.Width < 700 || window.Height < 450;
        double headerHeight = compact ? 44 : 68;
        var header = new Grid
        {
            Height = headerHeight,
            Margin = new Thickness(compact ? 16 : 24, 0, 20, 0),
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (!compact)
        {
            header.Children.Add(new ContentControl
            {
                Content = "GarmeVia",
                ContentTemplate = (DataTemplate)theme["GarmeViaLogo"],
                Width = 220,
                Height = 34,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        var title = new TextBlock
        {
            Foreground = MediaBrushes.White,
            FontSize = compact ? 15 : 19,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(compact ? 0 : 28, 0, 0, 0),
        };
        // Bound rather than copied, so the header follows later changes to Window.Title.
        title.SetBinding(
            TextBlock.TextProperty,
            new Binding(nameof(Window.Title))
            {
                Source = window,
                Converter = new WindowTitleConverter(),
            });
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        var root = new DockPanel { Background = window.Background };
        var headerBorder = new Border
        {
            Background = (Brush)theme["ToolkitHeaderBrush"],
            Child = header,
        };
        DockPanel.SetDock(headerBorder, Dock.Top);
        root.Children.Add(headerBorder);

        // Remove content before adding it to the themed chrome. WPF correctly
        // rejects any attempt to move a live logical child between parents.
        window.Content = null;
        root.Children.Add(content);
        window.Content = root;
        // Example: a manually sized, full-size window of height 500 becomes 568, capped by
        // MaxHeight and the work-area height; windows that size to content or have no set height
        // are left alone.
        if (window.SizeToContent == SizeToContent.Manual && !double.IsNaN(window.Height))
        {
            window.Height = Math.Min(
                window.Height + headerHeight,
                Math.Min(window.MaxHeight, SystemParameters.WorkArea.Height));
        }
        // The minimum height grows by the header as well, but never beyond the work-area height.
        if (window.MinHeight > 0)
        {
            window.MinHeight = Math.Min(
                window.MinHeight + headerHeight,
                SystemParameters.WorkArea.Height);
        }
    }

    /// <summary>
    /// One-way converter: a value that is not a string gives an empty title, and a title without
    /// the ordinal, case-sensitive prefix is returned unchanged.
    /// </summary>
    private sealed class WindowTitleConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            string title = value as string ?? "";
            // A title such as "GarmeVia — Specs" shows as "Specs", since the logo already carries
            // the prefix.
            const string Prefix = "GarmeVia ";
            // After the prefix is removed, any leading spaces, em dashes and hyphens are trimmed
            // too.
            return title.StartsWith(Prefix, StringComparison.Ordinal)
                ? title[Prefix.Length..].TrimStart(' ', '—', '-')
                : title;
        }
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
