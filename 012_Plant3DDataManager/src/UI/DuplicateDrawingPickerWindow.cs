/*
 * Shows the drawings that share a tag in a modal grid where every row starts ticked. The
 * constructor wraps each DuplicateTagDrawing in an Option, binds the grid to that list, and lays
 * out a header, the grid and Open/Cancel buttons in a dock panel. Open sets DialogResult to true,
 * and Cancel closes through IsCancel. After ShowDialog, the caller reads SelectedOptions, which
 * filters the same Option list that the check boxes write to.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.UI;

/// <summary>
/// Modal list of the other drawings a duplicated pipeline group lives in, with a tick per
/// drawing; OK opens the ticked ones.
/// </summary>
internal sealed class DuplicateDrawingPickerWindow : Window
{
    private readonly List<Option> _options;

    public DuplicateDrawingPickerWindow(string tag, IReadOnlyList<DuplicateTagDrawing> drawings)
    {
        // The options are built once, so the grid and SelectedOptions work on the same objects and
        // every tick made in the grid is seen by SelectedOptions.
        _options = drawings.Select(drawing => new Option(drawing)).ToList();
        Plant3DToolkit.UI.ToolkitWindowTheme.Attach(this);
        Title = "Open other drawings";
        Width = 700;
        Height = 380;
        MinWidth = 450;
        MinHeight = 250;

        DockPanel root = new() { Margin = new Thickness(12) };
        Content = root;

        TextBlock header = new()
        {
            Text = $"'{tag}' is found in {drawings.Count:n0} drawing(s). Choose the drawings to open and zoom to.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 4, 4, 12)
        };
        // Header goes to the top and buttons to the bottom; the grid, added last, fills the
        // remaining space because a dock panel's last child fills by default.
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
            ItemsSource = _options,
            AutoGenerateColumns = false,
            CanUserAddRows = false
        };
        // The PropertyChanged trigger writes a tick to the Option as soon as the box is clicked,
        // not when the cell loses focus, so pressing Open right after a click still counts it.
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Open", Binding = new Binding(nameof(Option.IsChecked)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 50 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Drawing", Binding = new Binding(nameof(Option.Name)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Path", Binding = new Binding(nameof(Option.Path)), IsReadOnly = true, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        root.Children.Add(grid);

        Button ok = new() { Content = "Open", IsDefault = true, Margin = new Thickness(4), MinWidth = 90 };
        // Setting DialogResult closes the window and makes ShowDialog return true; Enter triggers
        // this button through IsDefault, and Cancel needs no handler because IsCancel closes the
        // window with false.
        ok.Click += (_, _) => DialogResult = true;
        Button cancel = new() { Content = "Cancel", IsCancel = true, Margin = new Thickness(4), MinWidth = 90 };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
    }

    /// <summary>The ticked drawings, in list order.</summary>
    public IReadOnlyList<Option> SelectedOptions => _options.Where(option => option.IsChecked).ToList();

    internal sealed class Option : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts ticked, so every drawing is opened unless the user unticks it.
        /// </summary>
        private bool _isChecked = true;

        /// <summary>
        /// Tag, RowId and ProjectPartKey are not shown in the grid but travel with the option, so
        /// the caller can use them from SelectedOptions.
        /// </summary>
        public Option(DuplicateTagDrawing drawing)
        {
            Name = drawing.DrawingName;
            Path = drawing.DrawingPath;
            Tag = drawing.Tag;
            RowId = drawing.RowId;
            ProjectPartKey = drawing.ProjectPartKey;
        }

        public string Name { get; }
        public string Path { get; }
        public string Tag { get; }
        public int RowId { get; }
        public string ProjectPartKey { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // An unchanged value raises no event.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
