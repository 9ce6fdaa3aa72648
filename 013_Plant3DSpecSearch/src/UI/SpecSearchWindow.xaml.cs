/*
 * The Spec Browser code-behind keeps every scanned part in _rows and shows a filtered subset
 * through _visible, which the grid is bound to. Reload fills _rows and the spec and type lists.
 * ApplyFilter rebuilds _visible from the spec, the type and the search terms, and, once
 * Context_Click has picked a component, from the selected P&ID tag candidate. The _updating flag
 * keeps the selection handlers from filtering while combo boxes are refilled. Insertion queues the
 * row with SpecPartInserter and sends the internal command. The column layout is saved to settings
 * when the control is disposed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Plant3DSpecSearch.Context;
using Plant3DSpecSearch.Core;
using Plant3DSpecSearch.Models;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Plant3DSpecSearch.UI;

/// <summary>
/// Spec Browser: the parts of the project's specs, filtered by spec, type and search text, with
/// a column layout kept in SpecSearchSettingsStore, .xlsx export, insertion (button, double-click
/// or drag into the drawing) and the context search that narrows the rows to the spec rows of a
/// P&amp;ID valve or instrument on the picked component's line.
/// </summary>
public partial class SpecSearchWindow : UserControl, IDisposable
{
    /// <summary>
    /// The first entry of both filter lists; selecting it turns that filter off.
    /// </summary>
    private const string AllItems = "(All)";
    /// <summary>
    /// Key is the SpecSearchRow property a column binds and sorts on, and also the name its saved
    /// layout is matched by.
    /// </summary>
    private static readonly (string Key, string Header, double Width)[] FixedColumns =
    [
        ("Spec", "Spec", 120), ("Type", "Type", 130), ("Size", "Size", 70),
        ("LongDescription", "Description", 360), ("ItemCode", "Item code", 120)
    ];

    /// <summary>
    /// Bound once in the constructor, then cleared and refilled in place, so the grid keeps the
    /// same source.
    /// </summary>
    private readonly ObservableCollection<SpecSearchRow> _visible = [];
    /// <summary>
    /// Loaded once per control; BuildColumns reads this instance and SaveLayout writes it back.
    /// </summary>
    private readonly SpecSearchSettings _settings = SpecSearchSettingsStore.Load();
    private List<SpecSearchRow> _rows = [];
    private ContextComponent? _context;
    private ContextSearchProfile? _profile;
    /// <summary>
    /// Set around code-driven combo changes so their selection events skip ApplyFilter.
    /// </summary>
    private bool _updating;
    private bool _disposed;
    /// <summary>
    /// The pointer position last seen with the left button up, used as the origin for the drag
    /// threshold.
    /// </summary>
    private Point _dragStart;

    public SpecSearchWindow()
    {
        InitializeComponent();
        RowsGrid.ItemsSource = _visible;
        BuildColumns();
    }

    /// <summary>Raised by the Close button; the palette manager hides the palette set.</summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Skips the rescan when rows are already loaded, so showing the palette again keeps the
    /// current filters; the Refresh button always rescans.
    /// </summary>
    public void RefreshIfEmpty()
    {
        if (_rows.Count == 0)
            Reload();
    }

    private void Reload()
    {
        var document = AcApp.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            StatusText.Text = "Open a drawing of a Plant 3D project.";
            return;
        }

        var result = SpecSearchScanner.Load(SpecSearchScanner.DiscoverSpecSources(document), loadAllSpecs: true);
        _rows = result.Rows;
        // _updating stays set while both lists are replaced and reset to (All); a single
        // ApplyFilter then runs with the final selections.
        _updating = true;
        SpecCombo.ItemsSource = new[] { AllItems }.Concat(result.Specs).ToList();
        SpecCombo.SelectedIndex = 0;
        TypeCombo.ItemsSource = new[] { AllItems }.Concat(_rows.Select(r => r.Type).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)).ToList();
        TypeCombo.SelectedIndex = 0;
        _updating = false;
        ApplyFilter();
        // Warnings are appended after ApplyFilter because ApplyFilter overwrites the status text
        // with the part count.
        if (result.Warnings.Count > 0)
            StatusText.Text += " " + string.Join(" ", result.Warnings);
    }

    private void ApplyFilter()
    {
        var spec = SpecCombo.SelectedItem as string ?? AllItems;
        var type = TypeCombo.SelectedItem as string ?? AllItems;
        // A null separator array splits on any whitespace. Every term must appear in the row's
        // search text, in any order and case, e.g. "gate 150" keeps only rows containing both.
        var terms = SearchBox.Text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        var candidate = CandidateCombo.SelectedItem as ContextTagCandidate;
        _visible.Clear();
        foreach (var row in _rows)
        {
            if (spec != AllItems && !string.Equals(row.Spec, spec, StringComparison.OrdinalIgnoreCase)) continue;
            if (type != AllItems && !string.Equals(row.Type, type, StringComparison.OrdinalIgnoreCase)) continue;
            if (!terms.All(term => row.SearchText.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            // The context test applies only when a component, a profile and a selected candidate
            // are all present; otherwise it lets every row through.
            if (_context is not null && _profile is not null && candidate is not null &&
                !ContextSpecMatcher.Matches(row, _context, candidate, _profile, candidate.Category, out _)) continue;
            _visible.Add(row);
        }
        StatusText.Text = $"{_visible.Count} of {_rows.Count} parts.";
    }

    private void BuildColumns()
    {
        RowsGrid.Columns.Clear();
        foreach (var (key, header, width) in FixedColumns)
            RowsGrid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(key), Width = width, SortMemberPath = key });
        var converter = new SpecPropertyValueConverter();
        // Each additional-property column binds to the whole row and lets the converter read the
        // property named by ConverterParameter; these columns get no SortMemberPath.
        foreach (var property in _settings.AdditionalProperties)
            RowsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = property,
                Binding = new Binding { Converter = converter, ConverterParameter = property },
                Width = 120
            });

        // Saved entries are matched by key, not position, so a saved width or order still applies
        // after additional properties change. An out-of-range DisplayIndex is ignored.
        var layout = _settings.WideLayout?.Columns ?? [];
        for (int i = 0; i < RowsGrid.Columns.Count; i++)
        {
            var saved = layout.FirstOrDefault(c => string.Equals(c.Key, ColumnKey(i), StringComparison.OrdinalIgnoreCase));
            if (saved is null) continue;
            if (saved.Width > 0) RowsGrid.Columns[i].Width = saved.Width;
            if (saved.DisplayIndex >= 0 && saved.DisplayIndex < RowsGrid.Columns.Count) RowsGrid.Columns[i].DisplayIndex = saved.DisplayIndex;
        }
    }

    /// <summary>
    /// Maps a position in Columns to a key: the fixed columns first, then additional properties in
    /// settings order, e.g. index 6 is the second additional property. User reordering changes only
    /// DisplayIndex, not this position.
    /// </summary>
    private string ColumnKey(int index) =>
        index < FixedColumns.Length ? FixedColumns[index].Key : _settings.AdditionalProperties[index - FixedColumns.Length];

    private void SaveLayout()
    {
        // ActualWidth records the rendered width, even for a column whose width is not a fixed
        // number.
        _settings.WideLayout = new SpecSearchColumnLayout
        {
            Columns = RowsGrid.Columns.Select((column, i) => new SpecSearchColumnSetting
            {
                Key = ColumnKey(i),
                DisplayIndex = column.DisplayIndex,
                Width = column.ActualWidth
            }).ToList()
        };
        SpecSearchSettingsStore.Save(_settings);
    }

    private void Insert(SpecSearchRow row)
    {
        var document = AcApp.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var component = _context;
        var candidate = CandidateCombo.SelectedItem as ContextTagCandidate;
        // Built only when a context component is set; it is a check, deferred until called, that
        // the picked component is still current in this document.
        Func<bool>? contextIsCurrent = component is null ? null : () => ContextComponentService.IsCurrent(component, document, out _);
        // A tag transfer is prepared only when both a candidate tag and a picked component exist.
        var transfer = candidate is null || contextIsCurrent is null ? null : ContextTagTransferService.CreateTransfer(candidate, contextIsCurrent);
        // The result message is posted through the Dispatcher, so the status text is set on this
        // control's thread.
        if (!SpecPartInserter.Queue(row, result => Dispatcher.BeginInvoke(new Action(() => StatusText.Text = result.Message)),
                transfer, contextIsCurrent, contextIsCurrent, component))
        {
            StatusText.Text = "Open a drawing of a Plant 3D project.";
            return;
        }
        // The insert runs as a command in the document. The trailing space ends the command name,
        // and the flags activate the document and turn off echo.
        document.SendStringToExecute("P3DSPEC_INSERT_INTERNAL ", true, false, false);
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating) ApplyFilter();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void Insert_Click(object sender, RoutedEventArgs e)
    {
        if (RowsGrid.SelectedItem is SpecSearchRow row) Insert(row);
        else StatusText.Text = "Select a part first.";
    }

    private void Rows_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RowsGrid.SelectedItem is SpecSearchRow row) Insert(row);
    }

    private void Rows_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // While the button is up the origin keeps tracking the pointer, so the drag distance is
        // measured from where the press began.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragStart = e.GetPosition(RowsGrid);
            return;
        }
        var moved = e.GetPosition(RowsGrid) - _dragStart;
        // Movement below the system drag distances on both axes counts as a click, not a drag.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        if (RowsGrid.SelectedItem is not SpecSearchRow row) return;
        // The drop target calls Insert for the captured row, so a drop follows the same
        // queue-and-command path as the button.
        AcApp.DoDragDrop(this, row.LongDescription, System.Windows.Forms.DragDropEffects.Copy, new SpecPartDropTarget(() => Insert(row)));
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = "Spec Browser.xlsx" };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // The visible rows are copied into a list so the column getters index a fixed snapshot
        // rather than the live collection.
        var rows = _visible.ToList();
        // Fixed widths are divided by 7 for the worksheet, e.g. the 360-wide description column
        // becomes about 51.4, and additional properties get 18.
        var columns = FixedColumns.Select(c => new SpecExcelColumn(c.Header, i => Fixed(rows[i], c.Key), c.Width / 7))
            .Concat(_settings.AdditionalProperties.Select(p => new SpecExcelColumn(p, i => rows[i].GetValue(p), 18)))
            .ToList();
        try
        {
            SpecSearchExcelExport.Export(dialog.FileName, columns, rows.Count);
            StatusText.Text = $"Exported {rows.Count} parts to {dialog.FileName}.";
        }
        catch (Exception exception) { StatusText.Text = "Export failed: " + exception.Message; }
    }

    /// <summary>
    /// Any key other than the first four maps to the item code, which is the fifth fixed column.
    /// </summary>
    private static string Fixed(SpecSearchRow row, string key) => key switch
    {
        "Spec" => row.Spec,
        "Type" => row.Type,
        "Size" => row.Size,
        "LongDescription" => row.LongDescription,
        _ => row.ItemCode
    };

    private void Context_Click(object sender, RoutedEventArgs e)
    {
        var document = AcApp.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        try
        {
            var loaded = ContextSearchProfileStore.Load();
            // An unusable profile stops before any pick and shows the store's error.
            if (!loaded.IsUsable)
            {
                StatusText.Text = loaded.Error;
                return;
            }
            var component = ContextComponentService.Pick(document);
            // If no component is picked, the method returns and the previous context stays in
            // place.
            if (component is null) return;
            var resolution = ContextResolutionService.Resolve(component, loaded.Profile!);
            _context = component;
            _profile = loaded.Profile;
            _updating = true;
            // The tags of all resolved lines are flattened into one list, and the first is
            // selected so the context filter applies at once.
            CandidateCombo.ItemsSource = resolution.Lines.SelectMany(line => line.Tags).ToList();
            CandidateCombo.DisplayMemberPath = nameof(ContextTagCandidate.DisplayTag);
            CandidateCombo.SelectedIndex = CandidateCombo.Items.Count > 0 ? 0 : -1;
            _updating = false;
            ApplyFilter();
            // With no candidates the context test is skipped, so every row passing the other
            // filters stays visible next to the diagnostics.
            if (CandidateCombo.Items.Count == 0)
                StatusText.Text = "No P&ID valve or instrument was found on the picked component's line. " + string.Join(" ", resolution.Diagnostics);
        }
        catch (Exception exception) { StatusText.Text = "Context search failed: " + exception.Message; }
    }

    private void Candidate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating) ApplyFilter();
    }

    private void ClearContext_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the component and profile turns off the context test in ApplyFilter, even
        // before the candidate list empties.
        _context = null;
        _profile = null;
        CandidateCombo.ItemsSource = null;
        ApplyFilter();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Dispose acts only once, and a failed layout save is ignored so disposal completes.
        try { SaveLayout(); } catch { }
    }
}
