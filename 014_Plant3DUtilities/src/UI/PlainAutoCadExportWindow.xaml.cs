/*
 * Lets the user tick drawings from two category trees (P&ID and 3D), pick DWG export settings and
 * run a batch export through PlainAutoCadExportService. Each category has its own tree, and every
 * drawing node is indexed by its normalized full path. Selection changes, saved selection sets,
 * progress updates and results all use that index to find their node. Each change to the selection
 * or settings reruns a preflight, which rebuilds the overview grid, marks blocked nodes and
 * enables or disables Export. The export runs asynchronously and reports progress back on the UI
 * thread; the user can stop it and retry failed items, while the flags _isLoading,
 * _applyingSavedSelection and _isExporting hold off refreshes during bulk changes or a run.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Win32;
using Plant3DUtilities.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Plant3DToolkit.UI;

namespace Plant3DUtilities.UI;

public partial class PlainAutoCadExportWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The document the window was opened for; its Name gives both the active drawing to pre-tick
    /// and the fallback export folder.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Measures only the current export run; _elapsedTimer redraws it once a second while the run
    /// is active.
    /// </summary>
    private readonly Stopwatch _runStopwatch = new();
    private readonly DispatcherTimer _elapsedTimer;
    /// <summary>
    /// One root node per category, replaced wholesale on every LoadDrawings.
    /// </summary>
    private readonly Dictionary<PlantDrawingCategory, ExportDrawingTreeNode> _trees = [];
    /// <summary>
    /// Maps each drawing's normalized full path to its node, ignoring case, so results and progress
    /// updates that carry drawing objects can find nodes; if two drawings normalize to the same
    /// path, the later one overwrites the entry.
    /// </summary>
    private readonly Dictionary<string, ExportDrawingTreeNode> _nodesByPath = new(StringComparer.OrdinalIgnoreCase);
    private PlantDrawingCategory _activeCategory = PlantDrawingCategory.Plant3D;
    private bool _isLoading;
    private bool _applyingSavedSelection;
    private bool _isExporting;
    /// <summary>
    /// Created fresh for each run and disposed in RunExportAsync's finally block, so it is null
    /// between runs and Stop_Click uses a null-conditional call.
    /// </summary>
    private CancellationTokenSource? _exportCancellation;
    /// <summary>
    /// Kept after a run so Retry and Copy log can use it; it is set back to null as soon as a new
    /// run starts.
    /// </summary>
    private PlainAutoCadExportResult? _lastResult;
    /// <summary>
    /// The first stop reason wins because both writers use ??=, so a close request made after Stop
    /// keeps the Stop wording.
    /// </summary>
    private string? _stopReason;

    /// <summary>
    /// Recomputed on every access by walking all trees (P&amp;ID first, then 3D), so callers that
    /// need it more than once store the list.
    /// </summary>
    public IReadOnlyList<PlainAutoCadDrawing> SelectedDrawings => AllTrees()
        .SelectMany(tree => tree.DrawingNodes())
        .Select(node => node.Drawing)
        .Where(drawing => drawing.IsSelected)
        .ToList();

    public string ExportFolder => ExportPathTextBox.Text.Trim();
    /// <summary>
    /// Maps the selected item's Tag text to a format; no selection, or any tag other than the three
    /// listed, yields Native2018Plus.
    /// </summary>
    public AutoCadDwgFormat SelectedFormat => (FormatCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
    {
        "2007" => AutoCadDwgFormat.Dwg2007,
        "2010" => AutoCadDwgFormat.Dwg2010,
        "2013" => AutoCadDwgFormat.Dwg2013,
        _ => AutoCadDwgFormat.Native2018Plus
    };
    /// <summary>
    /// Only the exact tag "Bind" binds xrefs; everything else, including no selection, inserts
    /// them.
    /// </summary>
    public XrefBindType SelectedBindType => (BindTypeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Bind"
        ? XrefBindType.Bind
        : XrefBindType.Insert;
    /// <summary>
    /// Fixed at Replace, so the replace confirmation in RunExportAsync always applies.
    /// </summary>
    public ExistingExportPolicy ExistingFilePolicy => ExistingExportPolicy.Replace;
    public ObservableCollection<ExportSelectionSet> SavedSelections { get; } = [];
    public ObservableCollection<ExportOverviewRow> ExportRows { get; } = [];
    public event PropertyChangedEventHandler? PropertyChanged;

    public PlainAutoCadExportWindow(Document doc)
    {
        // Set before InitializeComponent so handlers fired while the XAML loads, and while the
        // radio buttons are set below, return early instead of refreshing half-built state.
        _isLoading = true;
        InitializeComponent();
        WindowPlacementStore.Attach(this, "Plant3DUtilities.PlainAutoCadExportWindow");
        _doc = doc;
        DataContext = this;
        SavedSelectionsCombo.ItemsSource = SavedSelections;
        // Set before the trees exist so the first preflight already has a target folder.
        ExportPathTextBox.Text = GetDefaultExportFolder();
        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += (_, _) => UpdateElapsed();
        LoadSavedSelections();
        LoadDrawings();
        // When the open document is one of the loaded drawings, it is ticked and its category
        // becomes the starting tab; otherwise the 3D tab is used.
        _activeCategory = MarkActiveDrawing() ?? PlantDrawingCategory.Plant3D;
        (_activeCategory == PlantDrawingCategory.PnId ? PnIdRadio : Plant3DRadio).IsChecked = true;
        // Called directly because the IsChecked change above reaches CategoryRadio_Checked while
        // _isLoading is still true, so that handler does nothing.
        ShowActiveTree();
        _isLoading = false;
        // Runs after the flag is cleared, because RefreshExportOverview returns immediately while
        // loading.
        RefreshExportOverview();
    }

    private void LoadDrawings()
    {
        // Restores the caller's flag value rather than false, so the call from the constructor
        // keeps _isLoading true until the constructor finishes.
        var previousLoading = _isLoading;
        _isLoading = true;
        try
        {
            // Captured before the trees are cleared so a refresh keeps ticks on drawings whose
            // normalized path is still present; drawings that vanished simply drop out.
            var previouslySelected = SelectedDrawings.Select(drawing => NormalizePath(drawing.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _trees.Clear();
            _nodesByPath.Clear();
            foreach (var category in new[] { PlantDrawingCategory.PnId, PlantDrawingCategory.Plant3D })
            {
                var loaded = PlainAutoCadDrawingLoader.Load(category);
                // Ticks are restored on the new drawing objects before the tree is built from
                // them.
                foreach (var drawing in loaded) drawing.IsSelected = previouslySelected.Contains(NormalizePath(drawing.Path));
                var tree = ExportDrawingTreeNode.Build(category == PlantDrawingCategory.PnId ? "P&ID drawings" : "3D drawings", loaded, OnTreeSelectionChanged);
                _trees[category] = tree;
                foreach (var node in tree.DrawingNodes()) _nodesByPath[NormalizePath(node.Drawing.Path)] = node;
            }
            // Re-applies the current search text to the freshly built trees, so a refresh does not
            // clear an active filter.
            ApplyFilter();
            foreach (var tree in AllTrees()) tree.ExpandToSelection();
        }
        finally
        {
            _isLoading = previousLoading;
        }
    }

    private PlantDrawingCategory? MarkActiveDrawing()
    {
        var active = "";
        // If GetFullPath throws, active stays empty, the lookup below fails and no drawing is
        // pre-ticked.
        try { active = Path.GetFullPath(_doc.Name); } catch { }
        if (!_nodesByPath.TryGetValue(active, out var node)) return null;
        node.SetChecked(true);
        foreach (var tree in AllTrees()) tree.ExpandToSelection();
        return node.Drawing.Category;
    }

    /// <summary>
    /// Fixed order, P&amp;ID then 3D, skipping a category that has no tree; every summary and
    /// status pass relies on this ordering.
    /// </summary>
    private IEnumerable<ExportDrawingTreeNode> AllTrees() => new[] { PlantDrawingCategory.PnId, PlantDrawingCategory.Plant3D }
        .Where(_trees.ContainsKey).Select(category => _trees[category]);

    private ExportDrawingTreeNode? ActiveTree => _trees.TryGetValue(_activeCategory, out var tree) ? tree : null;

    /// <summary>
    /// Wraps the root in a one-element array so the category node itself appears as the top item of
    /// the TreeView.
    /// </summary>
    private void ShowActiveTree() => DrawingsTree.ItemsSource = ActiveTree is null ? null : new[] { ActiveTree };

    private void UpdateTabCounts()
    {
        PnIdRadio.Content = TabLabel("P&ID drawings", PlantDrawingCategory.PnId);
        Plant3DRadio.Content = TabLabel("3D drawings", PlantDrawingCategory.Plant3D);
    }

    /// <summary>
    /// Builds a tab caption such as "3D drawings  3/10" when 3 of 10 drawings in that tree are
    /// ticked, or "title  0/0" when the category has no tree.
    /// </summary>
    private string TabLabel(string title, PlantDrawingCategory category)
    {
        if (!_trees.TryGetValue(category, out var tree)) return title + "  0/0";
        var nodes = tree.DrawingNodes().ToList();
        return $"{title}  {nodes.Count(node => node.Drawing.IsSelected)}/{nodes.Count}";
    }

    /// <summary>
    /// Passed to every tree as its change callback; it is ignored during loading, bulk saved-set
    /// application and exports, whose callers refresh once themselves.
    /// </summary>
    private void OnTreeSelectionChanged()
    {
        if (_isLoading || _applyingSavedSelection || _isExporting) return;
        RefreshExportOverview();
    }

    private void CategoryRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (_isLoading) return;
        // Both radio buttons share this handler, so the category is read from PnIdRadio's state
        // instead of from sender.
        _activeCategory = PnIdRadio.IsChecked == true ? PlantDrawingCategory.PnId : PlantDrawingCategory.Plant3D;
        ShowActiveTree();
        ApplyFilter();
        UpdateVisibleSummary();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_isExporting) return;
        LoadDrawings();
        ShowActiveTree();
        RefreshExportOverview();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) => SetVisibleChecked(true);
    private void SelectNone_Click(object sender, RoutedEventArgs e) => SetVisibleChecked(false);
    /// <summary>
    /// Acts on the whole active tree through its root node, then refreshes the overview itself,
    /// since during an export it has already returned.
    /// </summary>
    private void SetVisibleChecked(bool value)
    {
        if (_isExporting) return;
        ActiveTree?.SetChecked(value);
        RefreshExportOverview();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoading) return;
        ApplyFilter();
        UpdateVisibleSummary();
    }

    private void SearchHelpButton_Click(object sender, RoutedEventArgs e) => SearchHelpPopup.IsOpen = true;

    private void ApplyFilter()
    {
        var search = SearchBox.Text?.Trim() ?? "";
        // The second argument tells the tree whether a search is active at all, which is the case
        // only when the trimmed text is not empty.
        foreach (var tree in AllTrees()) tree.ApplyFilter(drawing => DrawingSearchMatcher.Matches(drawing, search), search.Length > 0);
    }

    private void UpdateVisibleSummary()
    {
        var selected = SelectedDrawings.Count;
        // Counts visible drawings in the active tab only, while the selected count covers both
        // tabs.
        var visible = ActiveTree?.VisibleDrawingNodes().Count() ?? 0;
        OverviewSummaryText.Text = $"{selected:n0} selected · {visible:n0} visible in tab";
        UpdateTabCounts();
    }

    private void LoadSavedSelections()
    {
        SavedSelections.Clear();
        foreach (var selection in PlainAutoCadExportSelectionStore.Load()) SavedSelections.Add(selection);
    }

    private void SaveSelection_Click(object sender, RoutedEventArgs e)
    {
        if (_isExporting) return;
        // The name comes from the editable combo's text, so typing an existing name saves under
        // that name again.
        var name = SavedSelectionsCombo.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name)) { ShowMessage("Type a name in Saved selection before saving.", MessageBoxImage.Information); return; }
        var selected = SelectedDrawings;
        if (selected.Count == 0) { ShowMessage("Select at least one drawing before saving the selection.", MessageBoxImage.Information); return; }
        // Stores the raw drawing paths along with the tab that is active now; the paths are
        // normalized again when the set is applied.
        PlainAutoCadExportSelectionStore.Save(new ExportSelectionSet { Name = name, Category = _activeCategory, DrawingPaths = selected.Select(drawing => drawing.Path).ToList() });
        LoadSavedSelections();
        // Selecting the reloaded entry raises SavedSelectionsCombo_SelectionChanged whenever the
        // selected item changes, which applies the just-saved set back to the trees.
        SavedSelectionsCombo.SelectedItem = SavedSelections.FirstOrDefault(selection => string.Equals(selection.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private void SavedSelectionsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading || _applyingSavedSelection || _isExporting) return;
        if (SavedSelectionsCombo.SelectedItem is ExportSelectionSet selection) ApplySavedSelection(selection);
    }

    private void ApplySavedSelection(ExportSelectionSet selection)
    {
        // Blocks per-node callbacks while many IsSelected values change; the single
        // RefreshExportOverview runs after the finally block, once the flag is cleared.
        _applyingSavedSelection = true;
        try
        {
            var paths = selection.DrawingPaths.Select(NormalizePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var tree in AllTrees())
            {
                // Writes straight to the drawing models, then RefreshFromModel syncs the nodes;
                // saved paths that match no loaded drawing are ignored.
                foreach (var node in tree.DrawingNodes()) node.Drawing.IsSelected = paths.Contains(NormalizePath(node.Drawing.Path));
                tree.RefreshFromModel();
                tree.ExpandToSelection();
            }
            // Any stored category other than PnId opens the 3D tab.
            _activeCategory = selection.Category == PlantDrawingCategory.PnId ? PlantDrawingCategory.PnId : PlantDrawingCategory.Plant3D;
            (_activeCategory == PlantDrawingCategory.PnId ? PnIdRadio : Plant3DRadio).IsChecked = true;
            ShowActiveTree();
        }
        finally
        {
            _applyingSavedSelection = false;
        }
        RefreshExportOverview();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (_isExporting) return;
        var folderPicker = new OpenFolderDialog
        {
            Title = "Select AutoCAD export folder",
            InitialDirectory = Directory.Exists(ExportPathTextBox.Text)
                ? ExportPathTextBox.Text
                : GetDefaultExportFolder()
        };
        if (folderPicker.ShowDialog(this) == true) ExportPathTextBox.Text = folderPicker.FolderName;
    }

    private void ExportSetting_Changed(object sender, EventArgs e) { if (!_isLoading && !_isExporting) RefreshExportOverview(); }

    /// <summary>
    /// Recomputes the preflight for the current selection and settings and rebuilds the grid rows,
    /// the node status marks, the summaries and the Export button state.
    /// </summary>
    private void RefreshExportOverview()
    {
        if (_isLoading || _isExporting) return;
        var selected = SelectedDrawings;
        var preflight = PlainAutoCadExportService.Preflight(BuildOptions(selected));
        ExportRows.Clear();
        foreach (var item in preflight.Items) ExportRows.Add(ExportOverviewRow.FromPreflight(item, ExportFolder));
        // Clears all statuses before marking the blocked drawings, so drawings that are no longer
        // blocked lose their old mark.
        foreach (var tree in AllTrees()) tree.ClearStatusRecursive();
        foreach (var blocked in preflight.Items.Where(item => item.Status == PlainAutoCadExportItemStatus.Blocked)) NodeFor(blocked.Drawing)?.SetStatus("blocked", ExportNodeStatusKind.Failed);
        UpdateVisibleSummary();
        UpdateExample(selected);
        if (!string.IsNullOrWhiteSpace(preflight.FatalError)) StatusText.Text = preflight.FatalError;
        else if (selected.Count == 0) StatusText.Text = "Tick the drawings to export, then click Export.";
        else StatusText.Text = $"Preflight: {preflight.Ready:n0} ready, {preflight.WillSkip:n0} will skip, {preflight.Blocked:n0} blocked.";
        ExportButton.Content = selected.Count == 1 ? "Export 1 drawing" : $"Export {selected.Count:n0} drawings";
        ExportButton.IsEnabled = preflight.CanStart;
        ProgressText.Text = preflight.Blocked > 0 ? "Resolve blocked drawings before starting, or untick them." : "Ready to export.";
        // Keeps the maximum at least 1 so an empty selection still gives the progress bar a valid
        // range; with 0 ticked, the maximum is 1 and the value 0.
        ExportProgressBar.Maximum = Math.Max(selected.Count, 1);
        ExportProgressBar.Value = 0;
        ElapsedText.Text = "";
    }

    private void UpdateExample(IReadOnlyList<PlainAutoCadDrawing> selected)
    {
        // Fallback order: first ticked drawing, then first drawing in the active tab, then a
        // built-in sample, so the example line always has a drawing to show.
        var sample = selected.FirstOrDefault() ?? ActiveTree?.DrawingNodes().Select(node => node.Drawing).FirstOrDefault() ?? new PlainAutoCadDrawing { Name = "P-101", Path = "P-101.dwg", RelativeFolder = "PID DWG" };
        // Passes a literal placeholder instead of a real folder so the example shows only the name
        // and sub-folder rules.
        var output = PlainAutoCadExportService.BuildTargetPath("<export folder>", sample, SuffixTextBox.Text, KeepSubfoldersCheckBox.IsChecked == true);
        ExampleText.Text = "Example: " + Path.GetFileName(sample.Path) + "  →  " + output;
    }

    /// <summary>
    /// Handlers must be async void; RunExportAsync catches exceptions from the export call itself.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e) => await RunExportAsync(SelectedDrawings);

    /// <summary>
    /// Runs a full export for the given drawings; Export passes the current selection and Retry
    /// passes earlier failures.
    /// </summary>
    private async Task RunExportAsync(IReadOnlyList<PlainAutoCadDrawing> drawings)
    {
        if (_isExporting || drawings.Count == 0) return;
        var options = BuildOptions(drawings);
        // Runs preflight again instead of trusting the displayed one, since files or settings may
        // have changed since the last refresh.
        var preflight = PlainAutoCadExportService.Preflight(options);
        // When the run cannot start, the refresh shows the current reasons in the grid and status
        // text.
        if (!preflight.CanStart) { RefreshExportOverview(); return; }
        if (ExistingFilePolicy == ExistingExportPolicy.Replace)
        {
            // Counts only exportable items whose target file already exists; with none, no prompt
            // appears.
            var existing = preflight.Items.Count(item => item.CanExport && File.Exists(item.TargetPath));
            if (existing > 0 && MessageBox.Show(this, $"Replace {existing:n0} existing export file(s)?\n\nExisting files remain intact if an export fails.", "Drawing Export", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        }
        ExportRows.Clear();
        foreach (var item in preflight.Items) ExportRows.Add(ExportOverviewRow.FromPreflight(item, options.ExportFolder));
        foreach (var tree in AllTrees()) tree.ClearStatusRecursive();
        // Every queued drawing shows "waiting" until its first progress update arrives.
        foreach (var item in preflight.Items) NodeFor(item.Drawing)?.SetStatus("waiting", ExportNodeStatusKind.Waiting);
        // Set before the progress bar and tree changes so selection callbacks and settings
        // handlers stop refreshing the overview during the run.
        _isExporting = true;
        _lastResult = null;
        _stopReason = null;
        _exportCancellation = new CancellationTokenSource();
        _runStopwatch.Restart();
        _elapsedTimer.Start();
        SetBusy(true);
        ExportProgressBar.Maximum = Math.Max(preflight.Items.Count, 1);
        ExportProgressBar.Value = 0;
        StatusText.Text = $"Exporting {drawings.Count:n0} drawing(s)...";
        // Created on the UI thread, so ApplyProgress runs back on that thread and may touch
        // controls.
        var progress = new Progress<PlainAutoCadExportProgress>(ApplyProgress);
        try
        {
            _lastResult = await PlainAutoCadExportService.ExportAsync(options, progress, _exportCancellation.Token);
            ApplyFinalResult(_lastResult);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Export failed before the drawing queue could complete.";
            ShowMessage(ex.Message, MessageBoxImage.Warning);
        }
        finally
        {
            _elapsedTimer.Stop();
            _runStopwatch.Stop();
            _exportCancellation.Dispose();
            _exportCancellation = null;
            _isExporting = false;
            SetBusy(false);
            UpdateElapsed();
            UpdateVisibleSummary();
        }
    }

    private void ApplyProgress(PlainAutoCadExportProgress update)
    {
        ExportProgressBar.Maximum = Math.Max(update.Total, 1);
        // A missing Result means the drawing is still in progress, so the bar counts only finished
        // ones: with Current 3 of 10 in progress it shows 2, and 3 once that result arrives.
        ExportProgressBar.Value = update.Result is null ? Math.Max(update.Current - 1, 0) : update.Current;
        ProgressText.Text = $"{update.Current:n0} of {update.Total:n0} · now: {update.Drawing.DisplayName} · {update.Stage}";
        var node = NodeFor(update.Drawing);
        if (update.Result is null)
        {
            // Only the stage text "Opening drawing" shows as opening; every other in-progress
            // stage shows as exporting.
            node?.SetStatus(update.Stage == "Opening drawing" ? "opening..." : "exporting...", ExportNodeStatusKind.Busy);
        }
        else
        {
            ApplyResultToNode(update.Result);
            // Rows are matched by target path, not by drawing, and the grid is refreshed so the
            // changed row values are redrawn.
            RowFor(update.Result.TargetPath)?.Apply(update.Result);
            ExportOverviewGrid.Items.Refresh();
        }
        UpdateElapsed();
    }

    private void ApplyFinalResult(PlainAutoCadExportResult result)
    {
        // Applies every item of the final result again, so rows and nodes end up matching the
        // result.
        foreach (var item in result.Items) { RowFor(item.TargetPath)?.Apply(item); ApplyResultToNode(item); }
        ExportOverviewGrid.Items.Refresh();
        ExportProgressBar.Value = result.Items.Count;
        StatusText.Text = result.Message;
        // Reports the first failure, or the first cancelled item only when nothing failed.
        var problem = result.Items.FirstOrDefault(item => item.Status == PlainAutoCadExportItemStatus.Failed) ?? result.Items.FirstOrDefault(item => item.Status == PlainAutoCadExportItemStatus.Cancelled);
        ProgressText.Text = problem is null ? "Export complete." : $"{(result.WasCancelled ? "Export stopped" : "Export finished with errors")}: {problem.Drawing.DisplayName} · {problem.Message}";
        // A recorded stop reason replaces the per-drawing problem text on a cancelled run.
        if (result.WasCancelled && _stopReason is not null) ProgressText.Text = "Export stopped: " + _stopReason + " " + result.Message;
        CopyLogButton.IsEnabled = result.Items.Count > 0;
        // Retry is offered when anything failed or was cancelled.
        RetryButton.IsEnabled = result.Failed + result.Cancelled > 0;
    }

    private void ApplyResultToNode(PlainAutoCadExportItemResult result)
    {
        var node = NodeFor(result.Drawing);
        if (node is null) return;
        // The default branch covers Failed and any other status not listed, such as a drawing
        // blocked in preflight.
        switch (result.Status)
        {
            case PlainAutoCadExportItemStatus.Exported: node.SetStatus("exported", ExportNodeStatusKind.Done); break;
            case PlainAutoCadExportItemStatus.Skipped: node.SetStatus("skipped", ExportNodeStatusKind.Warning); break;
            case PlainAutoCadExportItemStatus.Cancelled: node.SetStatus("not exported", ExportNodeStatusKind.Warning); break;
            default: node.SetStatus("failed", ExportNodeStatusKind.Failed); break;
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (!_isExporting) return;
        // Disabled so repeated clicks do nothing; SetBusy turns the button back on when the next
        // run starts.
        StopButton.IsEnabled = false;
        // Closing the window during a run sets its own reason first; ??= keeps that reason.
        _stopReason ??= "Stop after current was requested.";
        StatusText.Text = "Stopping after the current drawing...";
        _exportCancellation?.Cancel();
    }

    private async void RetryFailed_Click(object sender, RoutedEventArgs e)
    {
        if (_isExporting || _lastResult is null) return;
        // Retries both failed and cancelled items, once per normalized path; RunExportAsync
        // repeats preflight and the replace prompt.
        var failedDrawings = _lastResult.Items
            .Where(item => item.Status is PlainAutoCadExportItemStatus.Failed or PlainAutoCadExportItemStatus.Cancelled)
            .Select(item => item.Drawing).DistinctBy(drawing => NormalizePath(drawing.Path)).ToList();
        await RunExportAsync(failedDrawings);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder first so it can be opened even before anything has been exported.
        try { Directory.CreateDirectory(ExportFolder); Process.Start(new ProcessStartInfo { FileName = ExportFolder, UseShellExecute = true }); }
        catch (Exception ex) { ShowMessage(ex.Message, MessageBoxImage.Warning); }
    }

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null) return;
        var log = new StringBuilder();
        log.AppendLine($"Drawing export · {DateTime.Now:g}");
        // The settings come from the controls at copy time, so they can differ from those of the
        // run if the user changed them afterward.
        log.AppendLine($"Format {SelectedFormat} · xrefs {SelectedBindType} · suffix '{SuffixTextBox.Text}' · keep sub-folders {KeepSubfoldersCheckBox.IsChecked == true}");
        log.AppendLine(_lastResult.Message);
        if (_stopReason is not null) log.AppendLine("Stop reason: " + _stopReason);
        // One tab-separated line per item: status, source, target, duration as minutes and
        // seconds, and message.
        foreach (var item in _lastResult.Items) log.AppendLine($"{item.Status}\t{item.Drawing.Path}\t{item.TargetPath}\t{item.Duration:mm\\:ss}\t{item.Message}");
        try { Clipboard.SetText(log.ToString()); StatusText.Text = "Export log copied to the clipboard."; }
        catch (Exception ex) { ShowMessage(ex.Message, MessageBoxImage.Warning); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_isExporting) return;
        // Keeps the window open during a run and requests a stop instead; the user must close
        // again once the run has ended.
        e.Cancel = true;
        _stopReason ??= "The export window was asked to close during the export.";
        Stop_Click(sender ?? this, new RoutedEventArgs());
    }

    private void SetBusy(bool busy)
    {
        DrawingsTree.IsEnabled = !busy;
        PnIdRadio.IsEnabled = !busy;
        Plant3DRadio.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy;
        SearchBox.IsEnabled = !busy;
        SelectAllButton.IsEnabled = !busy;
        SelectNoneButton.IsEnabled = !busy;
        SavedSelectionsCombo.IsEnabled = !busy;
        SaveSelectionButton.IsEnabled = !busy;
        ExportPathTextBox.IsEnabled = !busy;
        BrowseButton.IsEnabled = !busy;
        FormatCombo.IsEnabled = !busy;
        BindTypeCombo.IsEnabled = !busy;
        SuffixTextBox.IsEnabled = !busy;
        KeepSubfoldersCheckBox.IsEnabled = !busy;
        ExportButton.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        StopButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Re-enabled on every call because Stop_Click disables it after one click.
        StopButton.IsEnabled = true;
        // With no last result, both operands are null and the sum falls back to 0, so Retry stays
        // disabled.
        RetryButton.IsEnabled = !busy && (_lastResult?.Failed + _lastResult?.Cancelled ?? 0) > 0;
        CloseButton.IsEnabled = true;
    }

    private void UpdateElapsed()
    {
        var elapsed = _runStopwatch.Elapsed;
        ElapsedText.Text = $"Elapsed {elapsed:hh\\:mm\\:ss}";
    }

    private PlainAutoCadExportOptions BuildOptions(IReadOnlyList<PlainAutoCadDrawing> drawings) => new(
        drawings, ExportFolder, SelectedFormat, ExistingFilePolicy, SuffixTextBox.Text ?? "",
        KeepSubfoldersCheckBox.IsChecked == true, SelectedBindType);

    private ExportDrawingTreeNode? NodeFor(PlainAutoCadDrawing drawing)
        => _nodesByPath.TryGetValue(NormalizePath(drawing.Path), out var node) ? node : null;

    /// <summary>
    /// Scans the rows in order and compares normalized target paths, ignoring case; returns null
    /// when no row matches.
    /// </summary>
    private ExportOverviewRow? RowFor(string targetPath) => ExportRows.FirstOrDefault(candidate =>
        string.Equals(NormalizePath(candidate.TargetPath), NormalizePath(targetPath), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Picks the project folder's "AutoCAD Export" sub-folder, then the same sub-folder next to the
    /// open document, then the user's Documents folder itself.
    /// </summary>
    private string GetDefaultExportFolder()
    {
        var projectFolder = PlainAutoCadDrawingLoader.GetProjectFolder();
        if (!string.IsNullOrWhiteSpace(projectFolder)) return Path.Combine(projectFolder, "AutoCAD Export");
        string? documentFolder = null;
        try { documentFolder = Path.GetDirectoryName(_doc.Name); } catch { }
        return string.IsNullOrWhiteSpace(documentFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.Combine(documentFolder, "AutoCAD Export");
    }

    private void ShowMessage(string message, MessageBoxImage image) => MessageBox.Show(this, message, "Drawing Export", MessageBoxButton.OK, image);
    protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// Gives the full path, or the raw input when GetFullPath throws, with null becoming an empty
    /// string, so lookups never throw on odd paths.
    /// </summary>
    private static string NormalizePath(string? path) { try { return Path.GetFullPath(path ?? ""); } catch { return path ?? ""; } }
}
