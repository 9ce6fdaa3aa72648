/*
 * The DiffText attached property fills a StackPanel with two lines per cell: the old value muted,
 * and struck through once staged, then the new value in bold or a "(clear)" marker. It subscribes
 * to the cell's PropertyChanged so the lines rebuild on any change. The handler is kept in a
 * private attached property so it can be unhooked when the cell is replaced or cleared. The
 * converter picks a cell background by precedence: staged, then selected, then clear, otherwise
 * transparent.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Plant3DDataBridge.UI
{
    /// <summary>
    /// Attached property that renders a <see cref="SyncPreviewCell"/>'s
    /// old and new values as two styled TextBlocks inside the StackPanel
    /// it is attached to, rebuilding them whenever the cell changes.
    /// </summary>
    public static class DiffText
    {
        /// <summary>
        /// The default is null, and every change runs OnCellChanged.
        /// </summary>
        public static readonly DependencyProperty CellProperty =
            DependencyProperty.RegisterAttached("Cell", typeof(SyncPreviewCell), typeof(DiffText),
                new PropertyMetadata(null, OnCellChanged));

        public static SyncPreviewCell? GetCell(DependencyObject obj) => (SyncPreviewCell?)obj.GetValue(CellProperty);
        public static void SetCell(DependencyObject obj, SyncPreviewCell? value) => obj.SetValue(CellProperty, value);

        private static void OnCellChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On anything other than a StackPanel the value is stored but nothing is rendered.
            if (d is not StackPanel panel)
                return;

            // Unhooks the previous cell with the stored handler, so a reused panel stops
            // rebuilding for a cell it no longer shows and the old cell no longer holds a
            // reference to the panel.
            if (e.OldValue is SyncPreviewCell oldCell && panel.GetValue(CellChangedHandlerProperty) is PropertyChangedEventHandler oldHandler)
            {
                oldCell.PropertyChanged -= oldHandler;
                panel.ClearValue(CellChangedHandlerProperty);
            }

            if (e.NewValue is SyncPreviewCell newCell)
            {
                // Ignores which property changed; any change rebuilds both lines.
                PropertyChangedEventHandler handler = (_, _) => Rebuild(panel, newCell);
                newCell.PropertyChanged += handler;
                panel.SetValue(CellChangedHandlerProperty, handler);
                // First render for the new cell, without waiting for a change.
                Rebuild(panel, newCell);
            }
            else
            {
                // A null cell leaves the panel empty.
                panel.Children.Clear();
            }
        }

        /// <summary>
        /// Each panel's handler is kept here because the lambda cannot be recovered later to
        /// unsubscribe it.
        /// </summary>
        private static readonly DependencyProperty CellChangedHandlerProperty =
            DependencyProperty.RegisterAttached("CellChangedHandler", typeof(PropertyChangedEventHandler), typeof(DiffText));

        private static readonly Brush OldBrush = new SolidColorBrush(Color.FromRgb(0x9A, 0x4A, 0x4A));
        private static readonly Brush NewBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x7A, 0x45));
        private static readonly Brush WarnBrush = new SolidColorBrush(Color.FromRgb(0x9B, 0x3A, 0x25));
        private static readonly Brush FaintBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x93, 0xA0));

        /// <summary>
        /// Discards and recreates both TextBlocks on every call.
        /// </summary>
        private static void Rebuild(StackPanel panel, SyncPreviewCell cell)
        {
            panel.Children.Clear();

            var line1 = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The old value always shows muted; the strike-through appears only once the cell is
            // staged.
            if (cell.Staged)
                AppendValue(line1.Inlines, cell.OldValue, OldBrush, strike: true, muted: true);
            else
                AppendValue(line1.Inlines, cell.OldValue, OldBrush, muted: true);
            panel.Children.Add(line1);

            var line2 = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // IsClear shows "(clear)" whatever NewValue holds.
            if (cell.IsClear)
                line2.Inlines.Add(new Run("(clear)") { Foreground = WarnBrush, FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic });
            else
                AppendValue(line2.Inlines, cell.NewValue, NewBrush, bold: true);
            panel.Children.Add(line2);
        }

        private static void AppendValue(InlineCollection inlines, string? val, Brush brush, bool strike = false, bool bold = false, bool muted = false)
        {
            // Null, empty or whitespace values render as a faint italic "(empty)", ignoring the
            // brush, strike and bold arguments.
            if (string.IsNullOrWhiteSpace(val))
            {
                inlines.Add(new Run("(empty)") { Foreground = FaintBrush, FontStyle = FontStyles.Italic });
                return;
            }
            var run = new Run(val) { Foreground = brush };
            if (strike)
                run.TextDecorations = TextDecorations.Strikethrough;
            if (bold)
                run.FontWeight = FontWeights.Bold;
            inlines.Add(run);
        }
    }

    /// <summary>
    /// Converts a <see cref="SyncPreviewCell"/>'s presentation state into a
    /// DataGrid cell background brush.
    /// </summary>
    public sealed class CellStateToBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// Checks run in order, so a cell that is both staged and clear gets the staged brush. A
        /// new brush is created on each call.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Null or any other type gets a transparent background.
            if (value is not SyncPreviewCell c)
                return Brushes.Transparent;

            if (c.Staged)
                return new SolidColorBrush(Color.FromRgb(0xE5, 0xF7, 0xEB));
            if (c.Selected)
                return new SolidColorBrush(Color.FromRgb(0xE6, 0xF0, 0xFA));
            if (c.IsClear)
                return new SolidColorBrush(Color.FromRgb(0xFB, 0xEE, 0xE9));

            return Brushes.Transparent;
        }

        /// <summary>
        /// One-way only: DoNothing leaves the bound source unchanged.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }
}
