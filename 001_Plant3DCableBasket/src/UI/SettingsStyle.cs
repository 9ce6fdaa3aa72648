/*
 * Shared brushes and small factory methods give the settings windows one look. Each helper builds
 * a fresh WPF control, such as a wrapped text block, a button wired to a plain action, a white
 * bordered card or a role icon, and paints it with the same five static brushes.
 */
namespace Plant3DCableBasket.UI;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Plant3DCableBasket.Configuration;

internal static class SettingsStyle
{
    /// <summary>
    /// These brushes are single shared instances reused by every control the helpers build. Ink is
    /// the default text colour, Accent fills primary buttons and strokes icons, and Line draws card
    /// and secondary-button borders.
    /// </summary>
    public static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(31, 45, 61));
    public static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(89, 105, 120));
    public static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(24, 105, 145));
    public static readonly Brush Surface = new SolidColorBrush(Color.FromRgb(245, 247, 249));
    public static readonly Brush Line = new SolidColorBrush(Color.FromRgb(222, 228, 234));

    /// <summary>
    /// Text always wraps. A null colour falls back to Ink, and bold gives SemiBold weight rather
    /// than Bold.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, Brush? color = null, bool bold = false) =>
        new() { Text = text, FontSize = size, Foreground = color ?? Ink, TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };

    /// <summary>
    /// A primary button is white on Accent, and any other is Ink on white with a Line border. The
    /// right margin of 8 spaces out buttons placed side by side in a panel.
    /// </summary>
    public static Button Button(string text, Action action, bool primary = false)
    {
        Button button = new()
        {
            Content = text,
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 34,
            Margin = new Thickness(0, 0, 8, 0),
            Background = primary ? Accent : Brushes.White,
            Foreground = primary ? Brushes.White : Ink,
            BorderBrush = primary ? Accent : Line,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // The handler drops sender and event arguments, so callers pass a plain Action.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Padding defaults to 16 on every side when none is given.
    /// </summary>
    public static Border Card(UIElement content, Thickness? padding = null) =>
        new()
        {
            Child = content,
            Background = Brushes.White,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = padding ?? new Thickness(16),
        };
    /// 30×30 line icon rendered from a path; font-independent.
    public static UIElement Icon(ComponentRole role)
    {
        // Each listed role maps to its own path markup, and any other role falls through to the
        // last pattern.
        var data = role switch
        {
            ComponentRole.Straight => "M4,10 L28,10 M4,20 L28,20 M8,10 L8,20 M16,10 L16,20 M24,10 L24,20",
            ComponentRole.HorizontalBend => "M4,25 L4,14 Q4,5 14,5 L28,5 M14,25 L14,17 Q14,15 18,15 L28,15",
            ComponentRole.VerticalUpBend => "M3,23 L14,23 Q22,23 22,15 L22,4 M17,9 L22,4 L27,9",
            ComponentRole.VerticalDownBend => "M3,7 L14,7 Q22,7 22,15 L22,27 M17,22 L22,27 L27,22",
            ComponentRole.Reducer => "M3,5 L28,10 L28,22 L3,27 Z M3,16 L28,16",
            ComponentRole.Tee => "M3,7 L28,7 M3,17 L11,17 L11,28 M21,28 L21,17 L28,17",
            _ => "M6,9 L26,9 M6,23 L26,23 M6,9 A4,7 0 1 0 6,23 M26,9 A4,7 0 1 1 26,23",
        };
        // The path keeps its coordinates unscaled inside a 32×32 box because of Stretch.None, and
        // the Viewbox then scales that whole box to 30×30.
        return new Viewbox
        {
            Width = 30,
            Height = 30,
            Child = new Path { Data = Geometry.Parse(data), Stroke = Accent, StrokeThickness = 1.8, Width = 32, Height = 32, Stretch = Stretch.None },
        };
    }
}
