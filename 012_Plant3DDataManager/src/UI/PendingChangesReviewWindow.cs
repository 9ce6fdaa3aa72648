/*
 * Builds a modal WPF review dialog over a caller-supplied list of pending changes. Each change is
 * a PendingChangeReviewItem whose Include flag is bound to the Keep checkbox column. The Keep all
 * and Discard all buttons set that flag on every item, and because Include raises PropertyChanged,
 * the grid redraws the ticks. After ShowDialog the caller reads Items to see which changes are
 * still ticked. OK closes with a true result, and Cancel, marked IsCancel, closes with a false
 * one.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Plant3DDataManager.UI;

/// <summary>
/// One pending change in the review list; unticking Include discards it when the review is
/// accepted.
/// </summary>
internal sealed class PendingChangeReviewItem : INotifyPropertyChanged
{
    /// <summary>
    /// Starts ticked, so a change is kept unless the user unticks it.
    /// </summary>
    private bool _include = true;

    public string Key { get; set; } = "";
    public string Drawing { get; set; } = "";
    public int RowId { get; set; }
    public string ClassName { get; set; } = "";
    public string Property { get; set; } = "";
    public string OldValue { get; set; } = "";
    public string NewValue { get; set; } = "";
    public string Source { get; set; } = "";

    public bool Include
    {
        get => _include;
        set
        {
            // Raising only on a real change keeps the Keep all and Discard all loops from sending
            // events for items already in that state.
            if (_include == value) return;
            _include = value;
            // This notification makes the checkbox column redraw when the buttons set Include in
            // code; without it the grid would keep showing the old ticks.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Include)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Modal list of the pending changes (drawing, row, class, property, old and new value, source)
/// with a tick per change. OK keeps the ticked changes; Cancel keeps them all.
/// </summary>
internal sealed class PendingChangesReviewWindow : Window
{
    /// <summary>
    /// The same list the grid is bound to, so ticks made in the grid and the button loops land on
    /// the objects the caller passed in.
    /// </summary>
    public IReadOnlyList<PendingChangeReviewItem> Items { get; }

    public PendingChangesReviewWindow(IReadOnlyList<PendingChangeReviewItem> items)
    {
        Items = items;
        Plant3DToolkit.UI.ToolkitWindowTheme.Attach(this);
        Title = "Review pending changes";
        Width = 900;
        Height = 480;
        MinWidth = 600;
        MinHeight = 300;

        DockPanel root = new() { Margin = new Thickness(12) };
        Content = root;

        // The n0 format groups digits by the current culture, e.g. 1234 shows as 1,234 under an
        // English culture.
        TextBlock header = new()
        {
            Text = $"{items.Count:n0} pending change(s). Untick a change to discard it; the ticked changes stay pending until Update.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 4, 4, 12)
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        DataGrid grid = new()
        {
            ItemsSource = items,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Extended
        };
        // UpdateSourceTrigger.PropertyChanged writes a tick into Include as soon as it is toggled,
        // instead of waiting for the cell edit to be committed.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Keep", Binding = new Binding(nameof(PendingChangeReviewItem.Include)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 50 });
        foreach (var (title, path) in new[]
        {
            ("Drawing", nameof(PendingChangeReviewItem.Drawing)),
            ("Row ID", nameof(PendingChangeReviewItem.RowId)),
            ("Class", nameof(PendingChangeReviewItem.ClassName)),
            ("Property", nameof(PendingChangeReviewItem.Property)),
            ("Old value", nameof(PendingChangeReviewItem.OldValue)),
            ("New value", nameof(PendingChangeReviewItem.NewValue)),
            ("Source", nameof(PendingChangeReviewItem.Source))
        })
        {
            // Star widths split the width left after the 50-unit Keep column equally among the
            // seven read-only text columns.
            grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(path), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        }
        // The grid is added last and not docked, so under the DockPanel's default last-child fill
        // it takes the space between the header and the buttons.
        root.Children.Add(grid);

        Button all = new() { Content = "Keep all", Margin = new Thickness(4), MinWidth = 90 };
        all.Click += (_, _) => { foreach (var item in Items) item.Include = true; };
        Button none = new() { Content = "Discard all", Margin = new Thickness(4), MinWidth = 90 };
        none.Click += (_, _) => { foreach (var item in Items) item.Include = false; };
        Button ok = new() { Content = "OK", IsDefault = true, Margin = new Thickness(4), MinWidth = 90 };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        ok.Click += (_, _) => DialogResult = true;
        // IsCancel lets Escape or this button close the dialog with a false result without a click
        // handler.
        Button cancel = new() { Content = "Cancel", IsCancel = true, Margin = new Thickness(4), MinWidth = 90 };
        buttons.Children.Add(all);
        buttons.Children.Add(none);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
    }
}
