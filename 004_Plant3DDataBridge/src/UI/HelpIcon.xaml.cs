/*
 * Shows a help button whose click opens or closes a popup with a title, body and optional example,
 * all set through dependency properties. Only changes to Example drive other state: they switch
 * ExampleVisibility between Visible and Collapsed, so a blank example hides its area.
 */
using System.Windows;
using System.Windows.Controls;

namespace Plant3DDataBridge.UI;

/// <summary>
/// A small help button that toggles a popup showing a title, a body text
/// and an optional example.
/// </summary>
public partial class HelpIcon : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(HelpIcon), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty BodyProperty =
        DependencyProperty.Register(nameof(Body), typeof(string), typeof(HelpIcon), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Only this property has a change callback. ExampleVisibility depends on it alone.
    /// </summary>
    public static readonly DependencyProperty ExampleProperty =
        DependencyProperty.Register(nameof(Example), typeof(string), typeof(HelpIcon),
            new PropertyMetadata(string.Empty, OnExampleChanged));

    /// <summary>
    /// Collapsed by default, which matches the empty default Example, so no callback is needed
    /// before Example is first set.
    /// </summary>
    public static readonly DependencyProperty ExampleVisibilityProperty =
        DependencyProperty.Register(nameof(ExampleVisibility), typeof(Visibility), typeof(HelpIcon), new PropertyMetadata(Visibility.Collapsed));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Body
    {
        get => (string)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public string Example
    {
        get => (string)GetValue(ExampleProperty);
        set => SetValue(ExampleProperty, value);
    }

    public Visibility ExampleVisibility
    {
        get => (Visibility)GetValue(ExampleVisibilityProperty);
        // The setter is private, so OnExampleChanged is the only place that changes it.
        private set => SetValue(ExampleVisibilityProperty, value);
    }

    public HelpIcon()
    {
        InitializeComponent();
    }

    private static void OnExampleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is HelpIcon icon)
        {
            // Whitespace-only text counts as blank and collapses the example, as null does.
            icon.ExampleVisibility = string.IsNullOrWhiteSpace((string)e.NewValue) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        // Each click flips the popup, so a second click closes it.
        HelpPopup.IsOpen = !HelpPopup.IsOpen;
    }
}
