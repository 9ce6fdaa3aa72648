/*
 * Edits one product series of the tray library at a time. Series are loaded from a library folder
 * into a combo box, and each product of the chosen series becomes an editable ProductRow. The rows
 * are shown in a grid filtered by component role, next to a 3D preview, a 2D section sketch and
 * one text box per parameter. Edits stay in memory, tracked by the shared dirty flag, until Save
 * validates every row snapshot through TrayLibraryCatalog, writes them with TrayFolderLibrary and
 * reloads. The add, resize, copy and reducer actions build new snapshots in nested dialog windows
 * and validate them before any row is added. Most actions call CommitTable first so that grid
 * cells still being edited reach their rows before the rows are read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Resolution;
using Plant3DCableBasket.Routing;
using Path = System.IO.Path;

namespace Plant3DCableBasket.UI;

internal sealed class TrayLibraryWindow : Window
{
    /// <summary>
    /// Items are the TrayFolderSeries list set by LoadSeries. A user change of selection runs
    /// SelectSeries, which may refuse and restore the previous series.
    /// </summary>
    private readonly ComboBox series = new() { MinWidth = 280, Padding = new Thickness(5) };
    /// <summary>
    /// The positions in this array are matched by number in Filter, ShowSelected, AddProduct and
    /// CopyFitting (1 Sizes, 2 Bends, 5 Reducers), so reordering it changes those branches. It
    /// starts on Sizes.
    /// </summary>
    private readonly ComboBox role = new() { ItemsSource = new[] { "All components", "Sizes", "Bends", "Tees", "Cross — four-way (+)", "Reducers", "Branch attachments" }, SelectedIndex = 1, MinWidth = 180, Padding = new Thickness(5) };
    /// <summary>
    /// Holds every row of the current series, unfiltered. The grid only shows an array copy built
    /// by Filter, so each add or remove goes through this collection and is followed by Filter.
    /// </summary>
    private readonly ObservableCollection<ProductRow> rows = [];
    private readonly DataGrid table = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, IsReadOnly = false, SelectionMode = DataGridSelectionMode.Single, RowHeaderWidth = 0, MinHeight = 190 };
    private readonly TrayProductPreview preview = new() { Height = 170 };
    /// <summary>
    /// DrawSection redraws this canvas using fixed pixel coordinates that fit inside its 350 × 136
    /// size.
    /// </summary>
    private readonly Canvas dimensionSketch = new() { Width = 350, Height = 136, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    private readonly TextBlock dimensionHint = SettingsStyle.Text("Select a dimension to highlight it.", 11, SettingsStyle.Muted);
    /// <summary>
    /// Cleared and rebuilt by ShowSelected each time the selected row changes.
    /// </summary>
    private readonly StackPanel parameters = new() { Margin = new Thickness(8) };
    private readonly TextBlock status = SettingsStyle.Text("", 13);
    private readonly TextBlock folder = SettingsStyle.Text("", 11, SettingsStyle.Muted);
    private readonly TextBlock selection = SettingsStyle.Text("Select a component", 16, null, true);
    private readonly TextBlock sectionEditingHint = SettingsStyle.Text("", 11, SettingsStyle.Muted, true);
    /// <summary>
    /// These four buttons are created in the constructor. ShowSelected and Preview use them with
    /// the null-forgiving operator, so they must exist before the first selection event.
    /// </summary>
    private Button? addProductButton;
    private Button? editSizeButton;
    private Button? copyFittingButton;
    private Button? addMatchingButton;
    private readonly string libraryRoot;
    /// <summary>
    /// The series whose rows are loaded; null when the library holds no series.
    /// </summary>
    private TrayFolderSeries? current;
    /// <summary>
    /// Set by any row edit, add, remove or copy. Cleared only after rows are rebuilt from disk or
    /// saved. Closing, SelectSeries and Reload ask before discarding while it is set.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Set while code assigns the series list or restores its selection. While set, SelectSeries
    /// does nothing and grid cell edits do not mark the window dirty.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Target folder name chosen by CopySeries. While set, Save and OpenFolder use it instead of
    /// the current series folder. SelectSeries clears it.
    /// </summary>
    private string? copiedFolder;
    /// <summary>
    /// Becomes true after the first successful save and never returns to false, so a caller can
    /// tell whether the library changed during this dialog.
    /// </summary>
    internal bool Saved { get; private set; }

    internal TrayLibraryWindow(string? root = null)
    {
        // Without an explicit root, the library's default root is used. Every later folder
        // operation in the window is relative to this value.
        libraryRoot = root ?? TrayFolderLibrary.Root;
        Title = "CableTray and Supports — sizes and BOM properties";
        Width = 1120; Height = 800; MinWidth = 850; MinHeight = 600;
        // Caps the window at the work area height minus 40, but never below the 600 minimum height
        // set above.
        MaxHeight = Math.Max(600, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = SettingsStyle.Surface;
        var layout = new DockPanel { Margin = new Thickness(18) };
        Content = layout;
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        top.Children.Add(SettingsStyle.Text("Sizes and BOM properties", 22, null, true));
        top.Children.Add(SettingsStyle.Text("Choose a product folder, add an explicit size, then enter its description and item number. Fittings have their own descriptions and item numbers.", 12, SettingsStyle.Muted));
        var toolbar = new WrapPanel { Margin = new Thickness(0, 12, 0, 8) };
        toolbar.Children.Add(series);
        toolbar.Children.Add(SettingsStyle.Button("Install supplied series", InstallSuppliedSeries));
        toolbar.Children.Add(SettingsStyle.Button("Support families…", () => new SupportLibraryWindow(libraryRoot) { Owner = this }.ShowDialog()));
        toolbar.Children.Add(SettingsStyle.Button("Copy series…", CopySeries));
        toolbar.Children.Add(SettingsStyle.Button("Open folder", OpenFolder));
        toolbar.Children.Add(SettingsStyle.Button("Reload", Reload));
        top.Children.Add(toolbar);
        top.Children.Add(folder);
        var components = new WrapPanel { Margin = new Thickness(0, 12, 0, 10) };
        components.Children.Add(role);
        addProductButton = SettingsStyle.Button("Add / copy size…", AddProduct);
        components.Children.Add(addProductButton);
        editSizeButton = SettingsStyle.Button("Edit size…", EditSize);
        components.Children.Add(editSizeButton);
        copyFittingButton = SettingsStyle.Button("Copy selected fitting…", CopyFitting);
        components.Children.Add(copyFittingButton);
        addMatchingButton = SettingsStyle.Button("Add matching straight size…", AddMatchingStraightSizes);
        // Stays hidden until Preview finds a fitting whose straight port size is missing from the
        // rows.
        addMatchingButton.Visibility = Visibility.Collapsed;
        components.Children.Add(addMatchingButton);
        components.Children.Add(SettingsStyle.Button("Remove selected component", RemoveRow));
        top.Children.Add(components);
        var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(bottom);
        bottom.Children.Add(status);
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(SettingsStyle.Button("Save series", Save, primary: true));
        actions.Children.Add(SettingsStyle.Button("Close", Close));
        bottom.Children.Add(actions);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(grid);
        // Component and Dimensions are computed ProductRow properties, so their columns are
        // read-only. The other three bind to settable properties.
        table.Columns.Add(Column("Component", "Component", true, 140));
        table.Columns.Add(Column("Size / name", "SizeId", false, 150));
        table.Columns.Add(Column("Dimensions mm", "Dimensions", true, 140));
        table.Columns.Add(Column("Description", "Description", false, 240));
        table.Columns.Add(Column("Item number", "ItemNumber", false, 150));
        grid.Children.Add(table);
        var editor = new DockPanel { Margin = new Thickness(14, 0, 0, 0) };
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);
        var editorHeader = new StackPanel();
        editorHeader.Children.Add(selection);
        sectionEditingHint.Margin = new Thickness(0, 5, 0, 5);
        editorHeader.Children.Add(sectionEditingHint);
        editorHeader.Children.Add(preview);
        editorHeader.Children.Add(SettingsStyle.Text("Drag the preview to rotate it. Cross is one four-port fitting with two opposite side branches.", 11, SettingsStyle.Muted));
        editorHeader.Children.Add(dimensionSketch);
        dimensionHint.Margin = new Thickness(0, 0, 0, 8);
        editorHeader.Children.Add(dimensionHint);
        DockPanel.SetDock(editorHeader, Dock.Top);
        editor.Children.Add(editorHeader);
        editor.Children.Add(new ScrollViewer { Content = parameters, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        series.SelectionChanged += (_, _) => SelectSeries();
        role.SelectionChanged += (_, _) => Filter();
        table.SelectionChanged += (_, _) => ShowSelected();
        // Only cell edits made by the user mark the window dirty. While loading is set, cell edit
        // endings are ignored.
        table.CellEditEnding += (_, _) => { if (!loading) dirty = true; };
        // Commits any open cell before testing dirty, so an edit still in progress when the window
        // closes still triggers the discard prompt.
        Closing += (_, e) =>
        {
            CommitTable();
            if (dirty && MessageBox.Show(this, "Discard unsaved size and BOM changes?", "Unsaved changes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
        // Runs after all handlers are attached, so the first series selection builds the rows
        // through SelectSeries.
        LoadSeries();
    }

    /// <summary>
    /// Editable columns bind TwoWay with a LostFocus trigger. A committed cell therefore writes
    /// into the ProductRow setter, which raises the row's change callback and sets dirty.
    /// </summary>
    private static DataGridTextColumn Column(string label, string path, bool readOnly, double width) => new()
    {
        Header = label,
        Binding = new Binding(path) { Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
        IsReadOnly = readOnly,
        Width = width,
    };

    /// <summary>
    /// Returns null when loading succeeded with no reader messages, and otherwise the text that was
    /// also shown as an error. The loading flag hides the programmatic ItemsSource and SelectedItem
    /// changes from SelectSeries, which is then called once explicitly. The requested folder falls
    /// back to the first series, and to none when the library is empty.
    /// </summary>
    private string? LoadSeries(string? select = null)
    {
        try
        {
            var messages = new List<string>();
            TrayFolderLibrary.EnsureLibraryDirectory(libraryRoot);
            loading = true;
            // The reader reports problems through the callback rather than failing. Series that
            // could be read are still listed, and the collected messages are shown together
            // afterwards.
            var all = TrayFolderLibrary.ReadSeries(libraryRoot, messages.Add);
            series.ItemsSource = all;
            series.DisplayMemberPath = "DisplayName";
            series.SelectedItem = all.FirstOrDefault(s => s.FolderName == select) ?? all.FirstOrDefault();
            loading = false;
            SelectSeries();
            if (messages.Count > 0)
            {
                var text = string.Join("\n", messages);
                Error(text);
                return text;
            }
            return null;
        }
        catch (Exception ex)
        {
            // Resets the flag on failure too; otherwise every later selection change would be
            // ignored.
            loading = false;
            Error(ex.Message);
            return ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the rows from the selected series unless the user declines to discard pending
    /// edits. Callers that reload on purpose clear dirty first, so this prompt does not appear for
    /// them.
    /// </summary>
    private void SelectSeries()
    {
        if (loading) return;
        CommitTable();
        if (dirty && MessageBox.Show(this, "Discard unsaved changes and open another series?", "Unsaved changes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // The selection is restored under the loading flag so that the restore does not run
            // this method again.
            loading = true; series.SelectedItem = current; loading = false;
            return;
        }
        current = series.SelectedItem as TrayFolderSeries;
        rows.Clear();
        // A pending in-memory series copy is dropped, so a later Save writes to the selected
        // series' own folder.
        copiedFolder = null;
        if (current is not null)
            foreach (var p in current.Products)
                rows.Add(new ProductRow(p, () => dirty = true));
        // New rows mirror the files on disk, so nothing is unsaved at this point.
        dirty = false;
        status.Text = current is null
            ? "No product series are installed. Click Install supplied series to add the included models, or open the folder to add your own series.json and model files."
            : "";
        // With no series, this shows just the library root.
        folder.Text = Path.Combine(libraryRoot, current?.FolderName ?? "");
        Filter();
    }

    /// <summary>
    /// Refuses to run while edits are pending, because the reload that follows would rebuild the
    /// rows from disk.
    /// </summary>
    private void InstallSuppliedSeries()
    {
        CommitTable();
        if (dirty)
        {
            Error("Save or reload your pending edits before installing supplied series.");
            return;
        }
        try
        {
            var selected = current?.FolderName;
            TrayFolderLibrary.InstallSuppliedModels(libraryRoot);
            // Reloads while keeping the same series selected. The success text is shown only when
            // the reload reported nothing; otherwise LoadSeries has already shown its errors.
            if (LoadSeries(selected) is null)
                status.Text = "Supplied series are available. Existing series and custom files were kept. Choose a series to edit its sizes and BOM properties.";
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Error(ex.Message);
        }
    }

    /// <summary>
    /// Dirty is cleared after the confirmation, so the SelectSeries called by LoadSeries does not
    /// ask a second time.
    /// </summary>
    private void Reload()
    {
        CommitTable();
        if (dirty && MessageBox.Show(this, "Discard unsaved edits and reload the current files?", "Reload series", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var selected = current?.FolderName;
        dirty = false;
        LoadSeries(selected);
    }

    /// <summary>
    /// Builds the visible array from rows by role. For example, index 2 keeps both HorizontalBend
    /// and VerticalBend, because the test only looks for "Bend" in the role. The previous selection
    /// is kept if it is still visible; otherwise the first row, or none, is selected. Replacing
    /// ItemsSource raises SelectionChanged, which runs ShowSelected.
    /// </summary>
    private void Filter()
    {
        var selected = table.SelectedItem as ProductRow;
        table.ItemsSource = rows.Where(r => role.SelectedIndex switch
        {
            1 => r.Product.Role == "Straight",
            2 => r.Product.Role.Contains("Bend", StringComparison.Ordinal),
            3 => r.Product.Role == "Tee",
            4 => r.Product.Role == "Cross",
            5 => r.Product.Role == "Reducer",
            6 => r.Product.Role == "SideTee",
            _ => true,
        }).ToArray();
        if (selected is not null && table.Items.Contains(selected)) table.SelectedItem = selected;
        else table.SelectedIndex = table.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Rebuilds the editor for the selected row. It first resets the buttons, hint and preview to
    /// the values used when nothing is selected, then overrides them by the selected role and
    /// routing mode. It ends with a preview and one field per parameter, each validated on focus
    /// loss.
    /// </summary>
    private void ShowSelected()
    {
        parameters.Children.Clear();
        preview.Show([]);
        addMatchingButton!.Visibility = Visibility.Collapsed;
        addProductButton!.Visibility = Visibility.Visible;
        editSizeButton!.Content = "Edit size…";
        // Default labels follow the role filter alone. Once a row is selected, the labels are set
        // again from that row's role further down.
        addProductButton.Content = role.SelectedIndex == 5 ? "Add reducer…" : role.SelectedIndex == 2 ? "Add bend variant…" : "Add / copy size…";
        copyFittingButton!.Content = "Copy selected fitting…";
        copyFittingButton.Visibility = role.SelectedIndex is 1 or 2
            ? Visibility.Collapsed
            : Visibility.Visible;
        sectionEditingHint.Text = "";
        var row = table.SelectedItem as ProductRow;
        if (row is null)
        {
            selection.Text = "Select a component";
            dimensionSketch.Children.Clear();
            dimensionHint.Text = "Select a size or fitting.";
            return;
        }
        selection.Text = $"{row.Component} · {row.SizeId}";
        // Stock-only series route everything from straight pieces, so copying a fitting makes no
        // sense and its button is hidden.
        if (row.Product.RoutingMode == "StraightOverlap")
        {
            copyFittingButton.Visibility = Visibility.Collapsed;
            parameters.Children.Add(SettingsStyle.Text("Stock-only basket series: draw corners, Tee/Cross and direct size changes from straight pieces. No fitting products are required.", 12, SettingsStyle.Muted));
            if (row.Product.Catalog is { } stockHint)
                parameters.Children.Add(SettingsStyle.Text($"EAN {stockHint.Ean} · stock {stockHint.StockLengthMm:G} mm · catalogue H×W {stockHint.Dimension}\n{stockHint.GeometryNotes}", 11, SettingsStyle.Muted));
        }
        if (row.Product.RoutingMode == "StraightOnly")
        {
            parameters.Children.Add(SettingsStyle.Text("Cable ladder: straight stock only. Bends, branches and reducers require verified ladder fittings.", 12, SettingsStyle.Muted));
            if (row.Product.Catalog is { } stockHint)
                parameters.Children.Add(SettingsStyle.Text($"EAN {stockHint.Ean} · stock {stockHint.StockLengthMm:G} mm · catalogue W×L {stockHint.Dimension}\n{stockHint.GeometryNotes}", 11, SettingsStyle.Muted));
        }
        if (row.Product.ModelId == "CableLadder" && row.Product.RoutingMode != "StraightOnly" && row.Product.Catalog is { } catalog)
        {
            // Non-straight ladder rows also show catalogue data when it exists. An empty EAN is
            // shown as "not published".
            parameters.Children.Add(SettingsStyle.Text($"EAN {(catalog.Ean.Length == 0 ? "not published" : catalog.Ean)} · catalogue {catalog.Dimension}\n{catalog.GeometryNotes}", 11, SettingsStyle.Muted));
        }
        var bend = row.Product.Role.Contains("Bend", StringComparison.Ordinal);
        addProductButton.Content = row.Product.Role == "Reducer" || role.SelectedIndex == 5
            ? "Add reducer…"
            : bend ? "Add bend variant…" : row.Product.Role is "Tee" or "Cross" ? "Add fitting variant…" : "Add / copy size…";
        addProductButton.ToolTip = bend
            ? "Copy the selected bend, then enter the new radius and item number. Standard bends are created automatically when you add a size."
            : row.Product.Role == "Reducer"
                ? "Add one reducer between existing compatible straight sizes."
                : "Add a size or a variant of the selected component.";
        copyFittingButton.Content = row.Product.Role == "Reducer" ? "Copy reducer…" : bend ? "Add optional bend variant…" : "Copy selected fitting…";
        copyFittingButton.ToolTip = bend
            ? "Optional: create a second bend with a different radius or item number. Standard bends are created automatically with each size."
            : "Create an additional fitting variant with its own dimensions and BOM information.";
        sectionEditingHint.Text = bend
            ? "Standard bends are created automatically with each size. Add bend variant creates an optional second radius or item number. Edit size updates the matching straight size and its fitting sections together; radius and fitting dimensions remain editable below."
            : "";
        // Reducers have no W key, so the sketch starts on the inlet width W1 instead.
        ShowDimension(row, row.Values.ContainsKey("W") ? "W" : "W1");
        parameters.Children.Add(SettingsStyle.Text("Description for BOM", 12, null, true));
        var description = new TextBox { Padding = new Thickness(5), TextWrapping = TextWrapping.Wrap, MinHeight = 50, Margin = new Thickness(0, 4, 0, 10) };
        // The PropertyChanged trigger writes each keystroke into the row, so the grid cell and the
        // dirty flag follow the typing at once.
        description.SetBinding(TextBox.TextProperty, new Binding(nameof(ProductRow.Description)) { Source = row, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        parameters.Children.Add(description);
        parameters.Children.Add(SettingsStyle.Text("Item number for this component", 12, null, true));
        var item = new TextBox { Padding = new Thickness(5), Margin = new Thickness(0, 4, 0, 14) };
        item.SetBinding(TextBox.TextProperty, new Binding(nameof(ProductRow.ItemNumber)) { Source = row, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        parameters.Children.Add(item);
        parameters.Children.Add(SettingsStyle.Text(bend ? "Size dimensions — read only" : "Physical dimensions", 13, null, true));
        var markedFittingDimensions = false;
        // MODE is never edited here. For bends, keys outside the shared section set are ordered
        // after the shared ones, so a single "Fitting dimensions" header can be inserted before
        // the first of them. OrderBy is stable, so each group keeps its dictionary order.
        foreach (var parameter in row.Values.Where(p => p.Key != "MODE").OrderBy(p => bend && !SharedBendSectionKeys.Contains(p.Key) ? 1 : 0))
        {
            if (bend && !SharedBendSectionKeys.Contains(parameter.Key) && !markedFittingDimensions)
            {
                parameters.Children.Add(SettingsStyle.Text("Fitting dimensions — editable", 13, null, true));
                markedFittingDimensions = true;
            }
            var key = parameter.Key;
            var field = new TextBox { Text = parameter.Value.ToString("G", CultureInfo.CurrentCulture), Padding = new Thickness(4), MinWidth = 95, Tag = key };
            // Section dimensions of straights and the shared section keys of bends are read-only.
            // Edit size changes them together across the size and its fittings.
            var sizeDimension = (row.Product.Role == "Straight" && key is "W" or "H" or "T" or "D") || (bend && SharedBendSectionKeys.Contains(key));
            field.IsReadOnly = sizeDimension;
            if (sizeDimension)
            {
                field.ToolTip = "Read-only size dimension. Use Sizes → Edit size… to update the size and matching fittings together.";
                field.Background = new SolidColorBrush(Color.FromRgb(231, 235, 239));
                field.Foreground = SettingsStyle.Muted;
                field.BorderBrush = new SolidColorBrush(Color.FromRgb(205, 212, 218));
            }
            field.GotKeyboardFocus += (_, _) => ShowDimension(row, key);
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.Children.Add(SettingsStyle.Text(ParameterLabel(key, row.Product.ModelId), 12));
            Grid.SetColumn(field, 1);
            grid.Children.Add(field);
            parameters.Children.Add(grid);
            // A failed parse records the key in InvalidValues, which blocks Save, resizing and
            // adding reducers until the value is corrected. An unchanged value returns early, so
            // merely moving focus does not mark the series dirty. A real change updates the grid's
            // Dimensions text, the sketch and the preview.
            field.LostKeyboardFocus += (_, _) =>
            {
                if (sizeDimension)
                    return;
                if (!TryNumber(field.Text, out var value))
                {
                    row.InvalidValues.Add(key);
                    field.BorderBrush = Brushes.Firebrick;
                    Error($"Enter a finite number for {ParameterLabel(key, row.Product.ModelId)}.");
                    return;
                }
                row.InvalidValues.Remove(key);
                field.ClearValue(Control.BorderBrushProperty);
                if (row.Values[key] == value) return;
                row.Values[key] = value;
                row.RefreshDimensions();
                dirty = true;
                ShowDimension(row, key);
                Preview(row);
            };
        }
        Preview(row);
    }

    /// <summary>
    /// Turns the row's current snapshot into preview geometry according to its role. Any exception,
    /// including the missing-straight errors thrown here, clears the preview, hides the
    /// add-matching button and shows the message in the status line.
    /// </summary>
    private void Preview(ProductRow row)
    {
        try
        {
            var snapshot = row.Snapshot();
            var choices = TrayLibraryCatalog.PreviewChoices(snapshot);
            var spec = choices.FirstOrDefault(c => c.Spec.Straight.Identity == snapshot.Identity);
            if (snapshot.Role == "Straight" && spec is not null)
            {
                // Builds a straight run from the origin along X. Its length is twice the width,
                // but at least 600 mm: a width of 200 gives 600 mm and a width of 400 gives 800
                // mm.
                var route = new DirectTrayRoute(
                    [new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(Math.Max(600, spec.Profile.WidthMm * 2), 0, 0)],
                    spec.Profile,
                    300,
                    new TrayDisplayVector(0, 0, 1),
                    "", "", "", spec.Spec, null, TrayInsertionPoint.Middle, TrayCornerJoint.Overlap, TrayGraphicsMode.Detailed);
                preview.Show(TrayNetworkGeometry.Build(route));
            }
            else if (snapshot.Role == "SideTee")
            {
                // Single throws unless exactly one preview choice exists. That exception reaches
                // the catch below and is shown as a status error.
                var first = choices.Single();
                var attachment = TrayLibraryCatalog.SideAttachment(first.Spec, first.Profile, first.Spec)
                    ?? throw new InvalidDataException("Add the matching straight size before previewing this side attachment.");
                preview.Show(SheetTraySideAttachmentGeometry.Local(first.Profile, first.Profile, attachment, TrayGraphicsMode.Detailed));
            }
            else if (snapshot.Role is "Cross" or "Tee" or "Reducer")
            {
                var definition = choices.SelectMany(c => TrayLibraryCatalog.Junctions(c, choices)).FirstOrDefault(d => d.Part.Identity == snapshot.Identity)
                    ?? throw new InvalidDataException("Add the matching straight port sizes before previewing this fitting.");
                preview.Show(TrayJunctionGeometry.Build(new TrayJunction(definition, new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1))));
            }
            else
            {
                // When no bend matches, FirstOrDefault returns a default tuple whose Choice is
                // null; this is the test used next.
                var match = choices.SelectMany(c => c.Spec.Bends.Select(b => (Choice: c, Bend: b)))
                    .FirstOrDefault(x => x.Bend.Part.Identity == snapshot.Identity);
                if (match.Choice is null)
                    throw new InvalidDataException("Add a matching straight size before previewing this bend.");
                var bend = match.Bend;
                // The bend angle is converted to radians, so 90 becomes π/2. Vertical bends pass 1
                // for DIRECTION 0 and -1 otherwise, followed by 0. Horizontal bends pass 0
                // followed by 1.
                var fitting = new TrayFittingShape(new(0, 0, 0), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1), bend.Radius, bend.AngleDegrees * Math.PI / 180, bend.Collar, bend.Vertical ? (bend.Direction == 0 ? 1 : -1) : 0, bend.Vertical ? 0 : 1);
                preview.Show(TrayRoutePreviewMesh.Build(match.Choice.Profile, new DirectTrayPlan([], [fitting], [bend.Part], null, null), TrayGraphicsMode.Detailed));
            }
            // Straight previews build a two-port route and do not validate the whole active series.
            var missing = snapshot.Role == "Straight"
                ? Array.Empty<string>()
                : choices.Where(c => !HasMatchingStraight(c.Spec.Straight.Product, rows.Select(r => r.Snapshot()))).Select(c => $"{c.Profile.WidthMm:G} × {c.Profile.HeightMm:G} mm, {(c.Profile.Basket is null ? "T" : "D")} {c.Profile.ThicknessMm:G} mm").Distinct().ToArray();
            // The amber warning and the button together point the user to
            // AddMatchingStraightSizes.
            addMatchingButton!.Visibility = missing.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            status.Foreground = missing.Length == 0 ? SettingsStyle.Muted : Brushes.DarkGoldenrod;
            status.Text = missing.Length == 0
                ? ""
                : "Preview shows this fitting's own dimensions. Missing matching straight size: " + string.Join("; ", missing) + ". Use Add matching straight size… before saving or drawing it.";
        }
        catch (Exception ex)
        {
            preview.Show([]);
            addMatchingButton!.Visibility = Visibility.Collapsed;
            Error(ex.Message);
        }
    }

    /// <summary>
    /// A straight matches when its identity fields equal those of the section and it holds every
    /// section parameter with an exactly equal value. Extra keys on the straight are allowed. The
    /// comparison is exact double equality, so 300 and 300.0001 do not match.
    /// </summary>
    private static bool HasMatchingStraight(TrayProductSnapshot section, IEnumerable<TrayProductSnapshot> products) =>
        products.Any(p => p.Role == "Straight"
            && p.LibraryId == section.LibraryId
            && p.SeriesId == section.SeriesId
            && p.Version == section.Version
            && p.ModelId == section.ModelId
            && p.Manufacturer == section.Manufacturer
            && p.Material == section.Material
            && section.Parameters.All(v => p.Parameters.TryGetValue(v.Key, out var pv) && pv == v.Value));

    /// <summary>
    /// Adds one straight row for each port size of the selected bend or fitting that has no
    /// matching straight yet. Nothing is added unless the whole enlarged set validates. The
    /// fitting's own row is left as it is.
    /// </summary>
    private void AddMatchingStraightSizes()
    {
        CommitTable();
        if (table.SelectedItem is not ProductRow selected || selected.Product.Role == "Straight")
        {
            Error("Select the bend or fitting whose port size is missing. Use Add / copy size… for a separate straight size.");
            return;
        }
        if (rows.Any(r => r.InvalidValues.Count > 0))
        {
            Error("Correct the highlighted invalid dimensions before adding a matching straight size.");
            return;
        }
        try
        {
            var section = selected.Snapshot();
            var products = rows.Select(r => r.Snapshot()).ToArray();
            var added = new List<TrayProductSnapshot>();
            foreach (var choice in TrayLibraryCatalog.PreviewChoices(section))
            {
                var straight = choice.Spec.Straight.Product;
                if (HasMatchingStraight(straight, products.Concat(added)))
                    continue;
                // Uses invariant formatting, so names such as "300x60" never contain culture
                // decimal commas. If a straight already uses the name, suffixes are tried in turn:
                // "300x60-2", then "300x60-3".
                var baseName = FormattableString.Invariant($"{straight.Parameters["W"]:G}x{straight.Parameters["H"]:G}");
                var name = baseName;
                for (var suffix = 2; products.Concat(added).Any(p => p.Role == "Straight" && p.SizeId == name); suffix++)
                    name = baseName + "-" + suffix;
                // Starts from the fitting's snapshot, so the series identity fields carry over.
                // The parameters are copied from the straight so the new row does not share that
                // dictionary.
                added.Add(section with
                {
                    Role = "Straight",
                    SizeId = name,
                    ArticleNumber = "",
                    Description = $"{current?.DisplayName ?? section.SeriesId} {straight.Parameters["W"]:G} × {straight.Parameters["H"]:G} mm",
                    Parameters = straight.Parameters.ToDictionary(p => p.Key, p => p.Value),
                });
            }
            if (added.Count == 0)
            {
                status.Text = "All matching straight port sizes already exist in this series.";
                status.Foreground = SettingsStyle.Muted;
                return;
            }
            // Resolves the existing rows plus the additions and checks the additions together with
            // the fitting. A failure throws before any row is added, so the table stays unchanged.
            TrayLibraryCatalog.ValidateProducts(TrayLibraryCatalog.Resolve([.. products, .. added]), added.Append(section).ToArray());
            foreach (var product in added)
                rows.Add(new ProductRow(product, () => dirty = true));
            dirty = true;
            Filter();
            // Filter may have moved the selection, so the fitting is selected again and previewed.
            // The new preview hides the button when nothing is missing.
            table.SelectedItem = selected;
            Preview(selected);
            status.Foreground = Brushes.DarkGreen;
            status.Text = $"Added {added.Count} matching straight size(s). The edited fitting and its BOM properties are unchanged; new straight item numbers are blank. Review the fitting name, description and item number if they still mention the old dimensions. Save series to publish the reviewed table.";
        }
        catch (Exception ex)
        {
            Error(ex.Message + "\nNo matching sizes were added. Correct unresolved component rows or invalid dimensions before trying again.");
        }
    }

    /// <summary>
    /// Reducer selection or the Reducers filter leads to AddReducer, while bends, tees, crosses and
    /// side tees are copied as fitting variants. Everything else adds a straight size.
    /// </summary>
    private void AddProduct()
    {
        var selected = (table.SelectedItem as ProductRow)?.Product;
        if (role.SelectedIndex == 5 || selected?.Role == "Reducer")
        {
            AddReducer();
            return;
        }
        if (role.SelectedIndex == 2 || selected?.Role is "HorizontalBend" or "VerticalBend" or "Tee" or "Cross" or "SideTee")
        {
            CopyFitting();
            return;
        }
        AddSize();
    }

    /// <summary>
    /// Ladder and stock-overlap series are refused before any commit or dialog. The other guards
    /// need the committed table, because they read row values.
    /// </summary>
    private void AddReducer()
    {
        if (rows.Any(r => r.Product.ModelId == "CableLadder"))
        {
            Error("No verified ladder reducer articles are available in this catalogue.");
            return;
        }
        if (rows.Any(r => r.Product.RoutingMode == "StraightOverlap"))
        {
            Error("Stock basket series change width directly. Choose Reducer during drawing or Edit; select an existing outlet size. No reducer product needs to be added.");
            return;
        }
        CommitTable();
        if (rows.Any(r => r.InvalidValues.Count > 0))
        {
            Error("Correct the highlighted invalid dimensions before adding a reducer.");
            return;
        }
        var straights = rows.Where(r => r.Product.Role == "Straight").Select(r => r.Snapshot()).ToArray();
        // Compatibility between the sizes is checked inside the dialog. This only rules out a
        // reducer that could never have an inlet and a different outlet.
        if (straights.Length < 2)
        {
            Error("A reducer needs two existing straight sizes with different widths. Add those sizes under Sizes first.");
            return;
        }
        var selected = (table.SelectedItem as ProductRow)?.Snapshot();
        // Existing reducer names are passed in so the dialog can suggest and enforce a distinct
        // name.
        var dialog = new AddReducerWindow(straights, rows.Where(r => r.Product.Role == "Reducer").Select(r => r.SizeId).ToArray(), selected) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var reducer = dialog.Result;
            // The new reducer is validated against all rows before it is added; on failure the
            // table stays unchanged.
            TrayLibraryCatalog.ValidateProducts(TrayLibraryCatalog.Resolve(rows.Select(r => r.Snapshot()).Append(reducer).ToArray()), [reducer]);
            var row = new ProductRow(reducer, () => dirty = true);
            rows.Add(row);
            dirty = true;
            // Switches the filter to Reducers so the new row is visible and can be selected.
            role.SelectedIndex = 5;
            Filter();
            table.SelectedItem = row;
            status.Foreground = Brushes.DarkGreen;
            status.Text = "Added one reducer between the selected existing sizes. Review its own description and item number, then Save series. No straight sizes or extra fitting families were added.";
        }
        catch (Exception ex)
        {
            Error(ex.Message + "\nNo reducer was added.");
        }
    }

    /// <summary>
    /// Uses the selected straight as the template, or else the first straight of the series. With
    /// no straight at all, nothing can be generated.
    /// </summary>
    private void AddSize()
    {
        CommitTable();
        var template = (table.SelectedItem as ProductRow)?.Snapshot();
        if (template?.Role != "Straight")
            template = rows.FirstOrDefault(r => r.Product.Role == "Straight")?.Snapshot();
        if (template is null)
        {
            Error("Select a series containing a straight template first.");
            return;
        }
        var dialog = new AddSizeWindow(template) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // GenerateSize may return a straight together with its fittings. Any clash of size
            // name and role with an existing row rejects the whole batch before a single row is
            // added.
            var generated = TrayFolderLibrary.GenerateSize(template, dialog.WidthMm, dialog.HeightMm, dialog.ThicknessMm, dialog.SizeId, dialog.Description, dialog.ItemNumber);
            if (generated.Any(product => rows.Any(r => r.SizeId == product.SizeId && r.Product.Role == product.Role)))
            {
                throw new InvalidDataException("That size/name already exists. Enter a distinct size name.");
            }
            foreach (var product in generated)
                rows.Add(new ProductRow(product, () => dirty = true));
            dirty = true;
            role.SelectedIndex = 1;
            Filter();
            table.SelectedItem = rows.First(r => r.SizeId == dialog.SizeId && r.Product.Role == "Straight");
            // The message depends on the template kind, matching the two outcomes: a stock-only
            // straight, or a size together with its fittings.
            status.Text = template.ModelId == "CableLadder" || template.RoutingMode is "StraightOverlap" or "StraightOnly"
                ? "Added one stock straight size. Catalogue EAN and stock metadata were cleared for the new product; no fittings were created."
                : "Added one explicit size and its matching bends, tee and four-way cross. Enter the fittings' own item numbers in their rows; no supplier numbers were inferred.";
        }
        catch (Exception ex) { Error(ex.Message); }
    }

    /// <summary>
    /// A selected bend is redirected to its single matching straight before the resize dialog
    /// opens. The whole row set is then replaced by the resized products from
    /// TrayFolderLibrary.ResizeSize.
    /// </summary>
    private void EditSize()
    {
        CommitTable();
        var selected = table.SelectedItem as ProductRow;
        if (selected is not null && selected.Product.Role.Contains("Bend", StringComparison.Ordinal))
        {
            try
            {
                var section = TrayLibraryCatalog.PreviewChoices(selected.Snapshot()).First().Spec.Straight.Product;
                var matches = rows.Where(r => HasMatchingStraight(section, [r.Snapshot()])).ToArray();
                // Both zero and several matching straights are refused, because the resize must
                // act on one defined size.
                if (matches.Length != 1)
                {
                    Error("Select the matching straight under Sizes before editing. This bend has no unique straight size; use Add matching straight size if it is missing.");
                    return;
                }
                selected = matches[0];
            }
            catch (Exception ex) { Error(ex.Message); return; }
        }
        if (selected is null || selected.Product.Role != "Straight")
        {
            Error("Select a straight size or bend, then choose Edit size… to update its matching fittings together. Reducers have two ports; edit their dimensions below or use Add reducer….");
            return;
        }
        if (rows.Any(r => r.InvalidValues.Count > 0))
        {
            Error("Correct invalid fitting dimensions before editing the size.");
            return;
        }
        var dialog = new AddSizeWindow(selected.Snapshot(), true) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // In this block, current is a local array of snapshots and hides the field of the same
            // name.
            var current = rows.Select(r => r.Snapshot()).ToArray();
            var generated = TrayFolderLibrary.ResizeSize(current, selected.Snapshot(), dialog.WidthMm, dialog.HeightMm, dialog.ThicknessMm, dialog.SizeId, dialog.Description, dialog.ItemNumber);
            // Counts changed fittings by position, pairing each old row with the generated product
            // at the same index. A non-straight counts when its parameter set differs in size,
            // keys or any value.
            var changedFittings = current.Zip(generated).Count(pair => pair.First.Role != "Straight"
                && (pair.First.Parameters.Count != pair.Second.Parameters.Count
                    || pair.First.Parameters.Any(p => !pair.Second.Parameters.TryGetValue(p.Key, out var value) || p.Value != value)));
            // The rows are rebuilt only after ResizeSize returned without throwing, so a failed
            // resize leaves the table untouched.
            rows.Clear();
            foreach (var product in generated)
                rows.Add(new ProductRow(product, () => dirty = true));
            dirty = true;
            role.SelectedIndex = 1;
            Filter();
            table.SelectedItem = rows.First(r => r.Product.Role == "Straight" && r.SizeId == dialog.SizeId);
            status.Text = $"Updated the size and {changedFittings} linked fitting components together. Their item numbers, descriptions and specialized dimensions are preserved. Save series to publish the reviewed version.";
        }
        catch (Exception ex) { Error(ex.Message + "\nNo size rows were changed. If needed, adjust the fitting lengths or radii before resizing."); }
    }

    /// <summary>
    /// Removes the row from memory only; the file changes on the next Save.
    /// </summary>
    private void RemoveRow()
    {
        if (table.SelectedItem is not ProductRow row) return;
        if (MessageBox.Show(this, $"Remove {row.Component} '{row.SizeId}' from this series table? Existing drawings retain their saved data.", "Remove component", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        rows.Remove(row);
        dirty = true;
        Filter();
    }

    /// <summary>
    /// Copies the selected non-straight row under a new name and clears its item number. A selected
    /// straight is handled by AddSize instead.
    /// </summary>
    private void CopyFitting()
    {
        CommitTable();
        var source = table.SelectedItem as ProductRow;
        if (source is null)
        {
            Error(role.SelectedIndex == 5 ? "This series has no reducer template to copy. Copy a series containing a reducer or add an explicit reducer row in its folder configuration, then Reload." : "Select the fitting to copy first.");
            return;
        }
        if (source.Product.Role == "Straight")
        {
            AddSize();
            return;
        }
        var prompt = new TextPromptWindow(source.Product.Role == "Reducer" ? "Copy reducer" : "Copy fitting", "New fitting size / name", source.SizeId + " copy") { Owner = this };
        if (prompt.ShowDialog() != true) return;
        var name = prompt.Value.Trim();
        // Names only have to be distinct within the same role, so a bend and a tee can share a
        // name.
        if (rows.Any(r => r.Product.Role == source.Product.Role && r.SizeId == name)) { Error("That fitting name already exists."); return; }
        var copy = source.Snapshot() with { SizeId = name, ArticleNumber = "" };
        var row = new ProductRow(copy, () => dirty = true);
        rows.Add(row);
        dirty = true;
        Filter();
        table.SelectedItem = row;
        status.Text = "Copied one fitting. Edit its physical dimensions, description and own item number, then save. Reducers and reduced-width crosses need matching straight port sizes.";
    }

    /// <summary>
    /// Changes the series identity of every row in memory and records the target folder. Nothing is
    /// written until Save. A name whose folder already exists, or one the folder resolver rejects,
    /// is refused before any row changes.
    /// </summary>
    private void CopySeries()
    {
        if (current is null) return;
        CommitTable();
        var prompt = new TextPromptWindow("Copy product series", "New series / folder name", current.DisplayName + " copy") { Owner = this };
        if (prompt.ShowDialog() != true) return;
        var folderName = prompt.Value.Trim();
        if (folderName.Length == 0) return;
        string target;
        try { target = TrayFolderLibrary.SeriesFolder(libraryRoot, folderName); }
        catch (Exception ex) { Error(ex.Message); return; }
        if (Directory.Exists(target)) { Error("That series folder already exists. Enter another name."); return; }
        foreach (var row in rows)
            row.Product = row.Product with { SeriesId = folderName, Version = "1" };
        copiedFolder = folderName;
        dirty = true;
        folder.Text = Path.Combine(libraryRoot, folderName);
        status.Text = "Copied in memory. Edit the rows and save to create this separate series folder.";
        Filter();
    }

    /// <summary>
    /// Refuses while any field holds an invalid number, validates all snapshots, asks for
    /// confirmation, then writes to the copied folder if there is one, otherwise to the current
    /// folder.
    /// </summary>
    private void Save()
    {
        if (current is null) return;
        CommitTable();
        try
        {
            if (rows.Any(r => r.InvalidValues.Count > 0))
                throw new InvalidDataException("Correct the highlighted invalid dimensions before saving.");
            var products = rows.Select(r => r.Snapshot()).ToArray();
            TrayLibraryCatalog.ValidateProducts(TrayLibraryCatalog.Resolve(products), products);
            if (MessageBox.Show(this, $"Save {rows.Count} explicit component rows in '{copiedFolder ?? current.FolderName}'?\nDescriptions and item numbers will be used by new drawings and their BOM. Existing drawings retain their snapshots.", "Save product series", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            var folderName = copiedFolder ?? current.FolderName;
            var message = TrayFolderLibrary.SaveSeries(libraryRoot, folderName, products);
            // Dirty is cleared before reloading so that SelectSeries does not ask to discard.
            // After a series copy, the reload selects the new folder.
            dirty = false;
            Saved = true;
            var reloadMessage = LoadSeries(folderName);
            if (reloadMessage is not null)
                Error(message + "\n" + reloadMessage);
            else
                status.Text = message;
        }
        catch (Exception ex)
        {
            Error(ex.Message + "\nFor a new dimension, use Add / copy size to create matching components and port sizes.");
        }
    }

    /// <summary>
    /// Commits the cell edit and then the row edit, so any typed value reaches its ProductRow
    /// through the binding before the rows are read.
    /// </summary>
    private void CommitTable()
    {
        table.CommitEdit(DataGridEditingUnit.Cell, true);
        table.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>
    /// Opens the copied folder, the current series folder, or the library root. The directory is
    /// created first, so a copy not yet saved still opens, as an empty folder.
    /// </summary>
    private void OpenFolder()
    {
        try
        {
            var path = (copiedFolder ?? current?.FolderName) is { } folderName ? TrayFolderLibrary.SeriesFolder(libraryRoot, folderName) : Path.GetFullPath(libraryRoot);
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Error(ex.Message); }
    }

    private void Error(string message)
    {
        status.Text = message;
        status.Foreground = Brushes.Firebrick;
    }

    /// <summary>
    /// Tries the current culture first and the invariant culture second. In a comma-decimal
    /// culture, "1.5" fails the first parse and is read as 1.5 by the second. NaN and infinities
    /// are rejected even when they parse.
    /// </summary>
    private static bool TryNumber(string input, out double value) =>
        (double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
         double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
        double.IsFinite(value);

    /// <summary>
    /// Keys a bend shares with its straight section. ShowSelected makes them read-only and lists
    /// them first, and ShowDimension adds the Edit size hint for them.
    /// </summary>
    private static readonly HashSet<string> SharedBendSectionKeys = new(StringComparer.Ordinal)
    {
        "W", "H", "T", "D", "Q", "S", "P", "E", "BR", "DETAIL",
        "RAIL_W", "RAIL_H", "RW", "RTW", "RH", "DROP", "RT", "LOWER_D", "BP", "BW",
    };

    /// <summary>
    /// Redraws the section sketch and shows the explanation for the focused key, adding the Edit
    /// size hint for read-only size dimensions.
    /// </summary>
    private void ShowDimension(ProductRow row, string key)
    {
        DrawSection(dimensionSketch, row.Product.ModelId, row.Values, key);
        dimensionHint.Text = DimensionExplanation(row.Product, row.Values, key)
            + (((row.Product.Role == "Straight" && key is "W" or "H" or "T" or "D")
                || (row.Product.Role.Contains("Bend", StringComparison.Ordinal) && SharedBendSectionKeys.Contains(key)))
                ? " Use Sizes → Edit size… to change the size and matching fittings together."
                : "");
    }

    /// <summary>
    /// Draws a schematic cross-section with fixed coordinates: side walls at x 64 and 252 between y
    /// 25 and 82. Values appear only in the labels, so the drawing never scales. Dimension lines
    /// and labels for the active key are orange.
    /// </summary>
    private static void DrawSection(Canvas canvas, string model, IReadOnlyDictionary<string, double> values, string active)
    {
        canvas.Children.Clear();
        var basket = model == "WireBasket";
        // A MODE of 2 draws a closed top edge and selects the closed-section label.
        var enclosed = values.GetValueOrDefault("MODE") == 2;
        // Reducer and branch width keys are only labelled when they are active; otherwise the main
        // W, or W1 for reducers, is shown.
        var widthKey = (active is "W1" or "W2" or "WB" or "WS") ? active : values.ContainsKey("W") ? "W" : "W1";
        var width = values.GetValueOrDefault(widthKey);
        var height = values.GetValueOrDefault("H");
        var thickness = values.GetValueOrDefault(basket ? "D" : "T");
        var neutral = Brushes.SlateGray;
        var activeBrush = Brushes.DarkOrange;
        var widthBrush = active is "W" or "W1" or "W2" or "WB" or "WS" ? activeBrush : neutral;
        var heightBrush = active == "H" ? activeBrush : neutral;
        var thicknessBrush = active is "T" or "D" ? activeBrush : neutral;
        if (basket)
        {
            // Nine wire circles trace the U outline of a basket: up the left wall, along the
            // bottom and up the right wall.
            foreach (var (x, y) in new[] { (64d, 25d), (64, 53.5), (64, 82), (111, 82), (158, 82), (205, 82), (252, 82), (252, 53.5), (252, 25) })
            {
                var e = new Ellipse { Width = 12, Height = 12, Stroke = active == "D" ? activeBrush : Brushes.SteelBlue, Fill = Brushes.LightSteelBlue, StrokeThickness = 2 };
                Canvas.SetLeft(e, x - 6); Canvas.SetTop(e, y - 6); canvas.Children.Add(e);
            }
            Dimension(58, 100, 70, 100, thicknessBrush);
            Text($"D {thickness:G} mm", 4, 87, thicknessBrush);
        }
        else if (model == "CableLadder")
        {
            foreach (var x in new[] { 64d, 252 })
            {
                Line(x, 25, x, 82, Brushes.SteelBlue, 7);
                // The small lower circles only appear when the model has a positive LOWER_D value.
                if (values.GetValueOrDefault("LOWER_D") > 0)
                {
                    var lower = new Ellipse { Width = 10, Height = 10, Stroke = Brushes.SteelBlue, StrokeThickness = 2 };
                    Canvas.SetLeft(lower, x - 5); Canvas.SetTop(lower, 77); canvas.Children.Add(lower);
                }
            }
            Text("Ladder section between rungs", 64, 7, neutral);
        }
        else
        {
            Line(64, 25, 64, 82, Brushes.SteelBlue, 7);
            Line(64, 82, 252, 82, active == "T" ? activeBrush : Brushes.SteelBlue, 7);
            Line(252, 82, 252, 25, Brushes.SteelBlue, 7);
            if (enclosed)
                Line(64, 25, 252, 25, Brushes.SteelBlue, 7);
            Dimension(49, 78.5, 49, 85.5, thicknessBrush);
            Text($"T {thickness:G} mm", 4, 61, thicknessBrush);
        }
        Line(64, 92, 64, 112, neutral, .8); Line(252, 92, 252, 112, neutral, .8);
        Dimension(64, 106, 252, 106, widthBrush); Text($"{widthKey} {width:G} mm", 128, 111, widthBrush);
        Line(261, 25, 282, 25, neutral, .8); Line(261, 82, 282, 82, neutral, .8);
        Dimension(276, 25, 276, 82, heightBrush); Text($"H {height:G} mm", 283, 45, heightBrush);
        Text(enclosed ? "Closed hollow section · illustration, not to scale" : basket ? "Wire section · illustration, not to scale" : "Open section · illustration, not to scale", 64, 3, neutral);

        void Line(double x1, double y1, double x2, double y2, Brush brush, double stroke = 1.5)
            => canvas.Children.Add(new System.Windows.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = stroke });
        // Draws a line with two-stroke arrowheads at both ends. Each arm runs 4 px along the line
        // and 3 px sideways, and the sign flips at the far end so the heads point outward. For the
        // width line from 64 to 252 at y 106, the start arms end at (68, 103) and (68, 109). A
        // zero-length line would divide by zero, so it gets no heads.
        void Dimension(double x1, double y1, double x2, double y2, Brush brush)
        {
            Line(x1, y1, x2, y2, brush, 2);
            var dx = x2 - x1;
            var dy = y2 - y1;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length == 0) return;
            dx /= length;
            dy /= length;
            foreach (var (px, py, sign) in new[] { (x1, y1, 1d), (x2, y2, -1d) })
            {
                Line(px, py, px + sign * dx * 4 - dy * 3, py + sign * dy * 4 + dx * 3, brush);
                Line(px, py, px + sign * dx * 4 + dy * 3, py + sign * dy * 4 - dx * 3, brush);
            }
        }
        void Text(string text, double x, double y, Brush brush)
        {
            var t = SettingsStyle.Text(text, 11, brush);
            Canvas.SetLeft(t, x); Canvas.SetTop(t, y); canvas.Children.Add(t);
        }
    }

    /// <summary>
    /// Formats "key = value unit. detail." using the current culture, with "unset" for a missing
    /// key. For example, ANGLE 90 gives "ANGLE = 90°. Change in direction through the bend." Keys
    /// with no specific text fall back to their parameter label.
    /// </summary>
    private static string DimensionExplanation(TrayProductSnapshot product, IReadOnlyDictionary<string, double> values, string key)
    {
        var value = values.TryGetValue(key, out var number) ? number.ToString("G", CultureInfo.CurrentCulture) : "unset";
        var detail = key switch
        {
            "W" => "Main outside width across the section",
            "H" => "Outside section height",
            "T" => "Sheet wall and base thickness" + (values.GetValueOrDefault("MODE") == 2 ? ", including the roof" : ""),
            "D" => "Diameter of each round wire",
            "W1" => "Reducer inlet outside width",
            "W2" => "Reducer outlet outside width",
            "WB" => "Outside width of the tee's single side branch",
            "WS" => "Common outside width of both opposite cross branches",
            "A" => product.ModelId == "WireBasket" ? "Distance from the fitting centre to either main port (half the main length; not shown in this section)" : "Full main fitting length between the two main ports (not shown in this section)",
            "B" => "Distance from the main axis to each side port (not shown in this section)",
            "L" => product.Role == "Reducer" ? "Reducer inlet-to-outlet length (not shown in this section)" : "Straight model length; drawing route length is set separately",
            "R" => product.Role is "Tee" or "Cross" ? "Centreline radius around each reentrant wire corner (not shown in this section)" : product.ModelId == "WireBasket" ? "Bend centreline radius (not shown in this section)" : "Bend inside radius (not shown in this section)",
            "C" => "Straight collar length at the fitting ports (not shown in this section)",
            "ANGLE" => "Change in direction through the bend",
            "DIRECTION" => "Vertical bend orientation: 0 up, 1 down",
            "ALIGN" => "Reducer alignment: 0 centred, 1 left edge, 2 right edge",
            "Q" => "Maximum spacing between bottom longitudinal wires",
            "S" => "Maximum spacing between side longitudinal wires",
            "P" => "Pitch of cross wires along the tray",
            "E" => "Minimum clearance from a port to the first cross-wire edge",
            "BR" => "Centreline radius of the bottom U-wire corners",
            "DETAIL" => "Wire display: 0 longitudinal supports, 1 complete basket",
            _ => ParameterLabel(key, product.ModelId),
        };
        var unit = key == "ANGLE" ? "°" : key is "DIRECTION" or "ALIGN" or "DETAIL" ? "" : " mm";
        return $"{key} = {value}{unit}. {detail}.";
    }

    /// <summary>
    /// Unknown keys are returned unchanged, so every model parameter still gets a label.
    /// </summary>
    private static string ParameterLabel(string key, string model) => key switch
    {
        "W" => "Width (mm)", "H" => "Height (mm)", "T" => "Wall thickness (mm)", "D" => "Wire diameter (mm)",
        "W1" => "Inlet width (mm)", "W2" => "Outlet width (mm)", "WB" => "Branch width (mm)", "WS" => "Both side widths (mm)",
        "A" => model == "WireBasket" ? "Main half length (mm)" : "Main full length (mm)",
        "B" => "Side reach (mm)",
        "L" => "Length (mm)", "R" => "Corner / bend radius (mm)", "C" => "Port collar (mm)", "ANGLE" => "Bend angle (degrees)",
        "DIRECTION" => "Up 0 / down 1", "ALIGN" => "Centred 0 / left 1 / right 2", "Q" => "Bottom wire spacing (mm)", "S" => "Side wire spacing (mm)",
        "P" => "Cross wire pitch (mm)", "E" => "Wire end clearance (mm)", "BR" => "Section corner radius (mm)", "DETAIL" => "Support rails 0 / full wires 1",
        _ => key,
    };

    /// <summary>
    /// Wraps one product for editing. Edits go to its own copies (Values, SizeId, Description,
    /// ItemNumber) and reach a product record only through Snapshot. Each setter first calls the
    /// window's change callback, which sets dirty, and then raises PropertyChanged for the grid.
    /// </summary>
    private sealed class ProductRow(TrayProductSnapshot product, Action changed) : INotifyPropertyChanged
    {
        /// <summary>
        /// Mutable, because CopySeries replaces the product to change its series identity.
        /// </summary>
        internal TrayProductSnapshot Product = product;
        internal readonly Dictionary<string, double> Values = product.Parameters.ToDictionary(p => p.Key, p => p.Value);
        /// <summary>
        /// Keys whose last typed text was not a finite number. While any row holds one, saving,
        /// resizing and adding reducers or matching sizes are refused.
        /// </summary>
        internal readonly HashSet<string> InvalidValues = [];
        private string sizeId = product.SizeId;
        private string description = product.Description;
        private string itemNumber = product.ArticleNumber;
        public string SizeId { get => sizeId; set { sizeId = value; Changed(); } }
        public string Description { get => description; set { description = value; Changed(); } }
        public string ItemNumber { get => itemNumber; set { itemNumber = value; Changed(); } }
        public string Component => Product.Role switch
        {
            "Cross" => "Cross — four-way (+)",
            "SideTee" => "Branch attachment — ASNRE",
            "HorizontalBend" => "Horizontal bend",
            "VerticalBend" => "Vertical bend",
            _ => Product.Role,
        };
        /// <summary>
        /// Shows "300 × 60" for rows with a W key, and "300 → 200 × 60" for reducers, which use W1
        /// and W2.
        /// </summary>
        public string Dimensions => Values.TryGetValue("W", out var width)
            ? $"{width:G} × {Values.GetValueOrDefault("H"):G}"
            : $"{Values.GetValueOrDefault("W1"):G} → {Values.GetValueOrDefault("W2"):G} × {Values.GetValueOrDefault("H"):G}";

        /// <summary>
        /// Builds a product from the edited values. Catalog metadata survives only while the item
        /// number and every parameter still equal the original product. Changing, for example, H
        /// from 60 to 80 or the item number drops it to null.
        /// </summary>
        internal TrayProductSnapshot Snapshot() => Product with
        {
            SizeId = SizeId,
            Description = Description ?? "",
            ArticleNumber = ItemNumber ?? "",
            Parameters = new Dictionary<string, double>(Values),
            Catalog = ItemNumber == Product.ArticleNumber && Values.Count == Product.Parameters.Count && Values.All(v => Product.Parameters.TryGetValue(v.Key, out var original) && original == v.Value) ? Product.Catalog : null,
        };
        /// <summary>
        /// Also calls the change callback, so a dimension edit marks the window dirty through this
        /// path too.
        /// </summary>
        internal void RefreshDimensions() => Changed(nameof(Dimensions));
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName makes each setter report its own property name, so the grid refreshes
        /// the matching column.
        /// </summary>
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) { changed(); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }

    /// <summary>
    /// Asks for one straight size, both when adding and when resizing. It reads width, height and
    /// T, or D for wire baskets, and shows a live section sketch of the values being typed.
    /// </summary>
    private sealed class AddSizeWindow : Window
    {
        private readonly TextBox width = new(), height = new(), thickness = new(), name = new(), description = new(), item = new();
        private readonly TextBlock error = SettingsStyle.Text("", 13);
        /// <summary>
        /// Written by the out arguments of TryNumber when the user accepts, and read by the owner
        /// after ShowDialog returns true.
        /// </summary>
        internal double WidthMm, HeightMm, ThicknessMm;
        internal string SizeId => name.Text.Trim();
        internal string Description => description.Text.Trim();
        internal string ItemNumber => item.Text.Trim();

        internal AddSizeWindow(TrayProductSnapshot template, bool edit = false)
        {
            Title = edit ? "Edit cable tray size" : "Add one cable tray size";
            Width = 480; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
            Background = SettingsStyle.Surface;
            var panel = new StackPanel { Margin = new Thickness(20) };
            Content = panel;
            panel.Children.Add(SettingsStyle.Text(edit ? "Edit size and matching fittings" : "Add / copy one size", 20, null, true));
            panel.Children.Add(SettingsStyle.Text(
                template.ModelId == "CableLadder"
                    ? "Edits or creates one ladder size. Supplier fittings are separate articles; add or copy only verified fitting rows. Catalogue metadata is cleared when physical dimensions change."
                    : template.RoutingMode == "StraightOverlap"
                        ? "Edits or creates one stock straight size. Corners, branches and size changes are made directly from straight pieces; catalogue metadata is cleared when physical dimensions change."
                        : edit
                            ? "Updates this size and its matching fitting sections together. Fitting descriptions and item numbers stay with their own products."
                            : "Creates this exact size, matching bends, a tee and a four-way cross. Fitting item numbers are entered separately.", 12, SettingsStyle.Muted));
            var sketch = new Canvas { Width = 350, Height = 136, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            TextBlock hint = SettingsStyle.Text("", 11, SettingsStyle.Muted);
            panel.Children.Add(sketch); panel.Children.Add(hint);
            width.Text = template.Parameters.GetValueOrDefault("W").ToString("G", CultureInfo.CurrentCulture);
            height.Text = template.Parameters.GetValueOrDefault("H").ToString("G", CultureInfo.CurrentCulture);
            thickness.Text = template.Parameters.GetValueOrDefault(template.ModelId == "WireBasket" ? "D" : "T").ToString("G", CultureInfo.CurrentCulture);
            void Field(string label, TextBox field)
            {
                panel.Children.Add(SettingsStyle.Text(label, 12));
                field.Margin = new Thickness(0, 3, 0, 8); field.Padding = new Thickness(5); panel.Children.Add(field);
            }
            Field("Width (mm)", width);
            Field("Height (mm)", height);
            Field(template.ModelId == "WireBasket" ? "Wire diameter (mm)" : "Wall thickness (mm)", thickness);
            Field("Size / name", name);
            Field("Description", description);
            Field("Straight item number", item);
            // A new size defaults to the template's name with " copy", while an edit keeps the
            // name and item number.
            name.Text = edit ? template.SizeId : template.SizeId + " copy";
            description.Text = template.Description;
            item.Text = edit ? template.ArticleNumber : "";
            var active = "W";
            // Overlays the parsable fields on a copy of the template parameters. Text that does
            // not parse keeps the template value, so the sketch always has numbers to show.
            void Refresh()
            {
                var draft = template.Parameters.ToDictionary(p => p.Key, p => p.Value);
                if (TryNumber(width.Text, out var w)) draft["W"] = w;
                if (TryNumber(height.Text, out var h)) draft["H"] = h;
                if (TryNumber(thickness.Text, out var t)) draft[template.ModelId == "WireBasket" ? "D" : "T"] = t;
                DrawSection(sketch, template.ModelId, draft, active);
                hint.Text = DimensionExplanation(template, draft, active);
            }
            width.GotKeyboardFocus += (_, _) => { active = "W"; Refresh(); };
            height.GotKeyboardFocus += (_, _) => { active = "H"; Refresh(); };
            thickness.GotKeyboardFocus += (_, _) => { active = template.ModelId == "WireBasket" ? "D" : "T"; Refresh(); };
            width.TextChanged += (_, _) => Refresh(); height.TextChanged += (_, _) => Refresh(); thickness.TextChanged += (_, _) => Refresh();
            Refresh();
            panel.Children.Add(error);
            var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            panel.Children.Add(actions);
            actions.Children.Add(SettingsStyle.Button(edit ? "Apply size change" : "Add size", () =>
            {
                // Accepts only positive finite dimensions and a non-empty trimmed name. The parsed
                // values are already stored in the public fields when DialogResult closes the
                // dialog.
                if (!TryNumber(width.Text, out WidthMm) || !TryNumber(height.Text, out HeightMm) || !TryNumber(thickness.Text, out ThicknessMm) ||
                    WidthMm <= 0 || HeightMm <= 0 || ThicknessMm <= 0 || SizeId.Length == 0)
                {
                    error.Text = "Enter a size name and positive finite dimensions."; return;
                }
                DialogResult = true;
            }, true));
            actions.Children.Add(SettingsStyle.Button("Cancel", () => DialogResult = false));
        }
    }

    /// <summary>
    /// Builds one reducer product from two existing straight sizes. When the selected row is a
    /// reducer, its length, collar, alignment and port widths prefill the form.
    /// </summary>
    private sealed class AddReducerWindow : Window
    {
        private readonly ComboBox inlet = new() { DisplayMemberPath = nameof(PortChoice.Label), Padding = new Thickness(5) };
        private readonly ComboBox outlet = new() { DisplayMemberPath = nameof(PortChoice.Label), Padding = new Thickness(5) };
        private readonly ComboBox alignment = new() { ItemsSource = new[] { "Centred", "Left edge aligned", "Right edge aligned" }, SelectedIndex = 0, Padding = new Thickness(5) };
        private readonly TextBox length = new() { Padding = new Thickness(5) };
        private readonly TextBox collar = new() { Padding = new Thickness(5) };
        private readonly TextBox name = new() { Padding = new Thickness(5) };
        private readonly TextBox description = new() { Padding = new Thickness(5) };
        private readonly TextBox item = new() { Padding = new Thickness(5) };
        private readonly TextBlock error = SettingsStyle.Text("", 12, Brushes.Firebrick);
        private readonly IReadOnlyList<TrayProductSnapshot> sizes;
        private readonly HashSet<string> names;
        private readonly TrayProductSnapshot? previous;
        private string generatedName = "", generatedDescription = "";
        internal TrayProductSnapshot Result { get; private set; } = null!;

        internal AddReducerWindow(IReadOnlyList<TrayProductSnapshot> sizes, IReadOnlyList<string> existingNames, TrayProductSnapshot? previous)
        {
            this.sizes = sizes;
            names = new HashSet<string>(existingNames, StringComparer.Ordinal);
            // Only a reducer can serve as the prefill source; any other selected product is
            // ignored.
            this.previous = previous?.Role == "Reducer" ? previous : null;
            Title = "Add reducer";
            Width = 550; SizeToContent = SizeToContent.Height; MaxHeight = Math.Max(500, SystemParameters.WorkArea.Height - 40); ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = SettingsStyle.Surface;
            var panel = new StackPanel { Margin = new Thickness(20) };
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            panel.Children.Add(SettingsStyle.Text("Add one reducer", 20, null, true));
            panel.Children.Add(SettingsStyle.Text("Choose its inlet and outlet from existing straight sizes, then set the transition length. This adds one reducer with its own BOM information.", 12, SettingsStyle.Muted));
            Row("Inlet straight size", inlet);
            Row("Outlet straight size", outlet);
            Row("Transition length (mm)", length);
            Row("Outlet alignment", alignment);
            // The collar row is shown only for SheetTray series, judged by the first size; the
            // owner always passes at least two.
            if (sizes[0].ModelId == "SheetTray") Row("Straight collar at each port (mm)", collar);
            Row("Reducer size / name", name);
            Row("Description for BOM", description);
            Row("Reducer item number", item);
            panel.Children.Add(error);
            // Without a previous reducer, the transition length defaults to 400 mm and the collar
            // to 20 mm.
            length.Text = (this.previous?.Parameters.GetValueOrDefault("L") ?? 400).ToString("G", CultureInfo.CurrentCulture);
            collar.Text = (this.previous?.Parameters.GetValueOrDefault("C") ?? 20).ToString("G", CultureInfo.CurrentCulture);
            if (this.previous is not null && this.previous.Parameters.TryGetValue("ALIGN", out var oldAlignment))
                alignment.SelectedIndex = Math.Clamp((int)oldAlignment, 0, 2);
            // Handlers are attached before the inlet list is filled, so the first inlet selection
            // already fills the outlets and suggests names.
            inlet.SelectionChanged += (_, _) => UpdateOutlets();
            outlet.SelectionChanged += (_, _) => SuggestNames();
            inlet.ItemsSource = sizes.Select(p => new PortChoice(p)).ToArray();
            // Preselects the inlet whose width equals the previous reducer's W1, falling back to
            // the first size.
            inlet.SelectedItem = inlet.Items.Cast<PortChoice>().FirstOrDefault(c => this.previous is not null && c.Product.Parameters["W"] == this.previous.Parameters.GetValueOrDefault("W1"));
            if (inlet.SelectedIndex < 0) inlet.SelectedIndex = 0;
            var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            panel.Children.Add(actions);
            actions.Children.Add(SettingsStyle.Button("Add reducer", () =>
            {
                try
                {
                    if (inlet.SelectedItem is not PortChoice source || outlet.SelectedItem is not PortChoice target)
                        throw new InvalidDataException("Choose two compatible straight sizes with different widths.");
                    if (!TryNumber(length.Text, out var transition)) throw new InvalidDataException("Enter a finite transition length in millimetres.");
                    // Non-sheet models skip the collar field and always use 20 mm.
                    var portCollar = 20.0;
                    if (source.Product.ModelId == "SheetTray" && !TryNumber(collar.Text, out portCollar)) throw new InvalidDataException("Enter a finite port collar length in millimetres.");
                    var sizeName = name.Text.Trim();
                    if (names.Contains(sizeName)) throw new InvalidDataException("That reducer name already exists. Enter a distinct name; your other values are retained.");
                    Result = TrayFolderLibrary.CreateReducer(source.Product, target.Product, transition, alignment.SelectedIndex, sizeName, description.Text.Trim(), item.Text.Trim(), portCollar);
                    DialogResult = true;
                }
                catch (Exception ex) { error.Text = ex.Message; }
            }, true));
            actions.Children.Add(SettingsStyle.Button("Cancel", () => DialogResult = false));

            void Row(string label, Control control)
            {
                panel.Children.Add(SettingsStyle.Text(label, 12));
                control.Margin = new Thickness(0, 3, 0, 8);
                panel.Children.Add(control);
            }
        }
        /// <summary>
        /// Two straights can form a reducer only with the same model, library, series, version,
        /// material and manufacturer, a different W, and equal values for every shared section key.
        /// Sheet trays compare H, T and MODE, the other models their wire and rail keys. A key
        /// missing from either side makes them incompatible.
        /// </summary>
        private static bool CompatiblePorts(TrayProductSnapshot a, TrayProductSnapshot b)
        {
            if (a.ModelId != b.ModelId || a.LibraryId != b.LibraryId || a.SeriesId != b.SeriesId || a.Version != b.Version || a.Material != b.Material || a.Manufacturer != b.Manufacturer || a.Parameters["W"] == b.Parameters["W"])
                return false;
            string[] shared = a.ModelId == "SheetTray" ? ["H", "T", "MODE"] : ["H", "D", "Q", "S", "P", "E", "BR", "DETAIL", "RAIL_W", "RAIL_H", "RW", "RTW", "RH", "DROP", "RT", "LOWER_D", "BP", "BW"];
            return shared.All(k => a.Parameters.TryGetValue(k, out var first) && b.Parameters.TryGetValue(k, out var second) && first == second);
        }
        /// <summary>
        /// Refills the outlet list for the chosen inlet. It keeps the previous outlet if it is
        /// still compatible, else the one matching the previous reducer's W2, else the first entry.
        /// An empty list shows guidance in the error line.
        /// </summary>
        private void UpdateOutlets()
        {
            if (inlet.SelectedItem is not PortChoice first) return;
            var old = (outlet.SelectedItem as PortChoice)?.Product;
            outlet.ItemsSource = sizes.Where(p => CompatiblePorts(first.Product, p)).Select(p => new PortChoice(p)).ToArray();
            outlet.SelectedItem = outlet.Items.Cast<PortChoice>().FirstOrDefault(p => old is not null && p.Product.Identity == old.Identity)
                ?? outlet.Items.Cast<PortChoice>().FirstOrDefault(p => previous is not null && p.Product.Parameters["W"] == previous.Parameters.GetValueOrDefault("W2"));
            if (outlet.SelectedIndex < 0 && outlet.Items.Count > 0) outlet.SelectedIndex = 0;
            SuggestNames();
            error.Text = outlet.Items.Count == 0 ? "No compatible outlet size is available. Add a straight size with the same height, physical section and material, and a different width under Sizes first." : "";
        }
        /// <summary>
        /// Suggests a name such as "300x60-to-200x60", adding -2, -3 and so on while the name is
        /// taken. Name and description are replaced only while they are empty or still equal to the
        /// last suggestion, so text the user typed is kept.
        /// </summary>
        private void SuggestNames()
        {
            if (inlet.SelectedItem is not PortChoice source || outlet.SelectedItem is not PortChoice target) return;
            var baseName = FormattableString.Invariant($"{source.Product.Parameters["W"]:G}x{source.Product.Parameters["H"]:G}-to-{target.Product.Parameters["W"]:G}x{target.Product.Parameters["H"]:G}");
            var candidate = baseName;
            for (var suffix = 2; names.Contains(candidate); suffix++) candidate = baseName + "-" + suffix;
            if (name.Text.Length == 0 || name.Text == generatedName) name.Text = candidate;
            generatedName = candidate;
            var suggestedDescription = $"Reducer {source.Product.Parameters["W"]:G} → {target.Product.Parameters["W"]:G} mm, height {source.Product.Parameters["H"]:G} mm";
            if (description.Text.Length == 0 || description.Text == generatedDescription) description.Text = suggestedDescription;
            generatedDescription = suggestedDescription;
        }
        /// <summary>
        /// Lists a size as "300 × 60 mm · 300x60" for the combo boxes. ToString returns the same
        /// label for any display that ignores DisplayMemberPath.
        /// </summary>
        private sealed record PortChoice(TrayProductSnapshot Product)
        {
            public string Label => $"{Product.Parameters["W"]:G} × {Product.Parameters["H"]:G} mm · {Product.SizeId}";
            public override string ToString() => Label;
        }
    }

    /// <summary>
    /// A one-line text prompt. Copy closes it only when the text is not blank; Value is returned
    /// untrimmed and callers trim it.
    /// </summary>
    private sealed class TextPromptWindow : Window
    {
        /// <summary>
        /// The @ prefix makes the name refer to the TextBox member below rather than the contextual
        /// field keyword of property accessors.
        /// </summary>
        internal string Value => @field.Text;
        private readonly TextBox field = new() { Padding = new Thickness(5) };
        internal TextPromptWindow(string title, string label, string initial)
        {
            Title = title; Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel { Margin = new Thickness(20) };
            Content = panel;
            panel.Children.Add(SettingsStyle.Text(label, 13));
            field.Text = initial; panel.Children.Add(field);
            var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) }; panel.Children.Add(actions);
            actions.Children.Add(SettingsStyle.Button("Copy", () => { if (!string.IsNullOrWhiteSpace(field.Text)) DialogResult = true; }, true));
            actions.Children.Add(SettingsStyle.Button("Cancel", () => DialogResult = false));
        }
    }
}
