/*
 * Shows a modal grid of cross-navigation candidates and records the one the user picks. The
 * constructor builds a DockPanel with a header at the top, a button row at the bottom and the grid
 * filling the remaining space. A checkbox in the button row shows or hides two detail columns.
 * Selected is set only by the Open button while a row is selected, so closing or cancelling leaves
 * it null.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Data;



namespace Plant3DDataManager.UI;



// Modal table of cross-ID matches. Showing every candidate (tag, type, drawing,

// row) turns an ambiguous navigation into an informed choice instead of an

// arbitrary first pick.

internal sealed class CrossNavigationCandidatesWindow : Window

{

    /// <summary>
    /// Null unless the user confirmed a row with the Open button; read it after the window has
    /// closed.
    /// </summary>
    public Core.CrossNavigationItem? Selected { get; private set; }



    public CrossNavigationCandidatesWindow(IReadOnlyList<Core.CrossNavigationItem> candidates)

    {

        Plant3DToolkit.UI.ToolkitWindowTheme.Attach(this);
        Title = "Find corresponding component";

        Width = 850;

        Height = 440;

        MinWidth = 600;

        MinHeight = 300;



        DockPanel root = new() { Margin = new Thickness(12) };

        Content = root;



        // The count comes from the candidate list passed in, so the header always matches the
        // number of grid rows.
        TextBlock header = new()

        {

            Text = $"More than one match: {candidates.Count} components. Use the tag, type and drawing to choose the correct counterpart.",

            TextWrapping = TextWrapping.Wrap,

            Margin = new Thickness(4, 4, 4, 12)

        };

        DockPanel.SetDock(header, Dock.Top);

        root.Children.Add(header);



        StackPanel buttons = new()

        {

            Orientation = Orientation.Horizontal,

            HorizontalAlignment = System.Windows.HorizontalAlignment.Right

        };

        DockPanel.SetDock(buttons, Dock.Bottom);

        root.Children.Add(buttons);



        DataGrid grid = new()

        {

            ItemsSource = candidates,

            AutoGenerateColumns = false,

            IsReadOnly = true,

            SelectionMode = DataGridSelectionMode.Single,

            CanUserAddRows = false

        };

        // The three visible columns share spare width by star weight 1 : 1 : 1.5, so the drawing
        // column gets 1.5 / 3.5, about 43 percent, once the minimum widths are met.
        grid.Columns.Add(new DataGridTextColumn { Header = "Tag", Binding = new Binding("Tag"), MinWidth = 150, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        grid.Columns.Add(new DataGridTextColumn { Header = "Component type", Binding = new Binding("ClassName"), MinWidth = 180, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

        grid.Columns.Add(new DataGridTextColumn { Header = "Drawing", Binding = new Binding("DrawingName"), MinWidth = 200, Width = new DataGridLength(1.5, DataGridLengthUnitType.Star) });

        // Both detail columns are kept in locals and start collapsed so the checkbox handlers
        // below can toggle them.
        DataGridTextColumn path = new DataGridTextColumn { Header = "Drawing path", Binding = new Binding("DrawingPath"), MinWidth = 280, Width = DataGridLength.Auto, Visibility = Visibility.Collapsed };

        DataGridTextColumn id = new DataGridTextColumn { Header = "Row ID", Binding = new Binding("RowId"), Width = 90, Visibility = Visibility.Collapsed };

        grid.Columns.Add(path);

        grid.Columns.Add(id);

        CheckBox showDetails = new()

        {

            Content = "Show details",

            Margin = new Thickness(4),

            VerticalAlignment = VerticalAlignment.Center

        };

        // The chained assignment sets both detail columns in one step.
        showDetails.Checked += (_, _) => path.Visibility = id.Visibility = Visibility.Visible;

        showDetails.Unchecked += (_, _) => path.Visibility = id.Visibility = Visibility.Collapsed;

        buttons.Children.Add(showDetails);

        // The grid is added after the header and the button row because a DockPanel gives its last
        // child the remaining space.
        root.Children.Add(grid);



        // Disabled until a row is selected; the SelectionChanged handler keeps it in step with the
        // selection.
        Button open = new() { Content = "Open selected", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(4), IsEnabled = false };

        grid.SelectionChanged += (_, _) => open.IsEnabled = grid.SelectedItem is not null;

        open.Click += (_, _) =>

        {

            // The window closes only if the selection really is a candidate item; otherwise it
            // stays open and Selected stays null.
            Selected = grid.SelectedItem as Core.CrossNavigationItem;

            if (Selected is not null) Close();

        };

        buttons.Children.Add(open);



        // IsCancel lets Escape trigger this button as well, leaving Selected null.
        Button cancel = new() { Content = "Cancel", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(4), IsCancel = true };

        cancel.Click += (_, _) => Close();

        buttons.Children.Add(cancel);

    }

}
