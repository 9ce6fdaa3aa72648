// ToolkitWindowTheme.cs
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Plant3DToolkit.UI;

/// <summary>
/// Gives every tool window the same frameless header and banner treatment.
/// </summary>
internal static class ToolkitWindowTheme
{
    /// <summary>
    /// Attached flag that defaults to false; only a change to true on a Window has any effect,
    /// through OnEnabled.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(ToolkitWindowTheme), new PropertyMetadata(false, OnEnabled));

    public static bool GetEnabled(DependencyObject value) => (bool)value.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject value, bool enabled) => value.SetValue(EnabledProperty, enabled);

    /// <summary>Makes an existing tool window use the GarmeVia header.</summary>
    /// <remarks>The Enabled attached property remains supported for XAML/direct use.</remarks>
    public static void Attach(Window window) => SetEnabled(window, true);

    /// <summary>
    /// Setting the flag to true only subscribes Apply to SourceInitialized, so the theme is applied
    /// once the native window exists, after XAML or the constructor has set the content and size.
    /// </summary>
    private static void OnEnabled(DependencyObject value, DependencyPropertyChangedEventArgs args)
    {
        if (value is Window window && (bool)args.NewValue) window.SourceInitialized += Apply;
    }

    private static void Apply(object sender, EventArgs args)
    {
        var window = (Window)sender;
        // Unsubscribing straight away keeps this subscription from wrapping the content again
        // later.
        window.SourceInitialized -= Apply;
        var theme = new ResourceDictionary { Source = new Uri(
            $"/{typeof(ToolkitWindowTheme).Assembly.GetName().Name};component/UI/ToolkitTheme.xaml",
            UriKind.Relative) };
        // The theme is inserted at index 0 because later merged dictionaries win on duplicate
        // keys, so dictionaries the window already merged still override the theme.
        window.Resources.MergedDictionaries.Insert(0, theme);

        // Rebase the window's own implicit styles (those without BasedOn) onto
        // the theme's styles, keeping their setters, triggers and resources.
        foreach (Type controlType in new[] { typeof(Button), typeof(TextBox), typeof(ComboBox), typeof(DataGrid) })
        {
            // Skips a type when there is no local entry, the entry is not a Style, or the style
            // already has a BasedOn, which is left untouched.
            if (!window.Resources.Contains(controlType) ||
                window.Resources[controlType] is not Style local ||
                local.BasedOn is not null) continue;

            // The new style is based on the theme's style for the same type and then receives the
            // local setters, triggers and resources, so local values still override theme values
            // for the same property.
            var style = new Style(controlType, (Style)theme[controlType]);
            foreach (SetterBase setter in local.Setters) style.Setters.Add(setter);
            foreach (TriggerBase trigger in local.Triggers) style.Triggers.Add(trigger);
            foreach (object key in local.Resources.Keys) style.Resources[key] = local.Resources[key];
            window.Resources[controlType] = style;
        }

        // These values are set on the window so that content which sets no font or foreground of
        // its own inherits them.
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
        window.Foreground = (Brush)theme["ToolkitTextBrush"];
        window.Background = (Brush)theme["ToolkitBackgroundBrush"];
        window.UseLayoutRounding = true;

        // Content that is not a UIElement, such as a plain string, gets the fonts, colours and
        // styles but no banner.
        if (window.Content is not UIElement body) return;
        // An unset Width or Height is NaN, and NaN compares false, so it does not make the window
        // compact. For example, a 600×500 window gets a 44-unit banner with no logo, while a
        // 900×600 window gets a 68-unit banner with the logo and a 28-unit title indent.
        bool compact = window.Width < 700 || window.Height < 450;
        double extraHeight = compact ? 44 : 68;

        var logo = new Grid
        {
            Height = extraHeight,
            Margin = new Thickness(compact ? 16 : 24, 0, 20, 0),
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
        };
        if (!compact) logo.Children.Add(new ContentControl
        {
            Content = "GarmeVia",
            ContentTemplate = (DataTemplate)theme["GarmeViaLogo"],
            Width = 220,
            Height = 34,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var title = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = compact ? 15 : 19,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(compact ? 0 : 28, 0, 0, 0),
        };
        // Binding to Title through the converter keeps the banner text in step with later title
        // changes.
        title.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = window, Converter = new WindowTitleConverter() });
        Grid.SetColumn(title, 1);
        logo.Children.Add(title);

        // The body is added last, so it fills the space left below the top-docked banner.
        var frame = new DockPanel { Background = window.Background };
        var banner = new Border { Background = (Brush)theme["ToolkitHeaderBrush"], Child = logo };
        DockPanel.SetDock(banner, Dock.Top);
        frame.Children.Add(banner);
        // A UIElement can have only one logical parent, so the body must be detached from the
        // window before the frame can take it.
        window.Content = null;
        frame.Children.Add(body);
        window.Content = frame;

        // Only an explicit manual height grows, so the body keeps its former space. The new height
        // is capped by MaxHeight and the work area. For example, a compact window 500 tall becomes
        // 544.
        if (window.SizeToContent == SizeToContent.Manual && !double.IsNaN(window.Height))
            window.Height = Math.Min(window.Height + extraHeight, Math.Min(window.MaxHeight, SystemParameters.WorkArea.Height));
        // MinHeight is raised by the same banner height, capped at the work area height.
        if (window.MinHeight > 0)
            window.MinHeight = Math.Min(window.MinHeight + extraHeight, SystemParameters.WorkArea.Height);
    }

    private sealed class WindowTitleConverter : IValueConverter
    {
        /// <summary>
        /// A null or non-string title shows as empty text.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string text = value as string ?? "";
            // Only a leading "GarmeVia " is removed, since the banner already shows the brand;
            // "GarmeVia — Welds" displays "Welds".
            return text.StartsWith("GarmeVia ", StringComparison.Ordinal)
                ? text.Substring("GarmeVia".Length).TrimStart(' ', '—', '-') : text;
        }
        /// <summary>
        /// The binding is display-only, so edits are never written back to Title.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }
}
