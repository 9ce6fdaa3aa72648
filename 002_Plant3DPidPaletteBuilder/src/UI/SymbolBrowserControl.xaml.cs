/*
 * A WPF panel for browsing a Plant 3D project's P&ID graphical styles by class tree, search text,
 * favorites, recent use and line or non-line kind, and for starting native placement of one by
 * button, double-click, Enter or drag. Heavy work runs from the host's Idle event: OnIdle
 * throttles itself, resets all state when the active project changes, runs RefreshCatalog when a
 * refresh is pending, and renders a few queued previews per tick. RefreshCatalog scans the
 * project, loads per-project settings once, wraps each symbol in a BrowserSymbol row, and then
 * calls BuildClassTree and ApplyFilters to fill the tree and list. The _updating flag is set
 * around programmatic control changes so the event handlers skip reacting to them. The constructor
 * subscribes to static host and insertion events, and Dispose removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DPidPaletteBuilder.Core;
using Plant3DPidPaletteBuilder.Models;

namespace Plant3DPidPaletteBuilder.UI
{
    public partial class SymbolBrowserControl : UserControl, IDisposable
    {
        /// <summary>
        /// Produces the light and dark preview images for a symbol, called with a size argument of
        /// 160.
        /// </summary>
        private readonly IconRenderer _renderer               = new();
        /// <summary>
        /// Runs drag placement for a row; it is disposed together with this control.
        /// </summary>
        private readonly SymbolBrowserDragDrop _dragDrop      = new();
        /// <summary>
        /// Rows waiting for a preview render. A set is used so a row queued both when its item
        /// loads and when it is selected is held once. OnIdle drains it three rows per tick.
        /// </summary>
        private readonly HashSet<BrowserSymbol> _previewQueue = new();
        /// <summary>
        /// Class name to tree node, for the nodes in the current tree only. Classes filtered out by
        /// the class search are absent, which tells RevealSelectedClass to clear that search.
        /// </summary>
        private readonly Dictionary<string, TreeViewItem> _classNodes =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every row of the current catalog, before any filter is applied.
        /// </summary>
        private List<BrowserSymbol> _symbols           = new();
        /// <summary>
        /// Null until a scan succeeds for the current project; insertion and previews stay disabled
        /// while it is null.
        /// </summary>
        private SymbolBrowserCatalog? _catalog;
        private SymbolBrowserSettings _settings        = new();
        /// <summary>
        /// Class used to filter the list; null means all classes.
        /// </summary>
        private string? _selectedClass;
        /// <summary>
        /// Project the loaded catalog belongs to. Each idle tick compares it case-insensitively
        /// with the active project to detect a switch.
        /// </summary>
        private string _projectPath                    = "";
        /// <summary>
        /// Style to select after the next successful refresh. It is consumed once by
        /// ApplySeedSelection.
        /// </summary>
        private string? _seedStyle;
        /// <summary>
        /// Project that was active when the seed style was requested; on a switch to any other
        /// project the seed is dropped.
        /// </summary>
        private string? _seedProject;
        private bool _ready;
        /// <summary>
        /// Starts true so the first visible idle tick loads the catalog.
        /// </summary>
        private bool _refreshPending                   = true;
        private bool _updating;
        private bool _handlingIdle;
        private bool _disposed;
        /// <summary>
        /// Set when loading settings failed; saving is then refused so the existing settings file
        /// is not overwritten with defaults.
        /// </summary>
        private bool _settingsLocked;
        /// <summary>
        /// Settings are read once per project and this flag is cleared again on a project switch.
        /// </summary>
        private bool _settingsLoaded;
        /// <summary>
        /// Press position and row of a possible drag; both are cleared on release, on a move
        /// without the button, and whenever the list is refiltered.
        /// </summary>
        private Point? _dragStart;
        private BrowserSymbol? _dragCandidate;
        /// <summary>
        /// True while a drag placement runs; OnIdle and new presses are ignored meanwhile.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Last visible width of the class column, restored when the pane is shown again.
        /// </summary>
        private GridLength _classWidth                 = new(180);
        /// <summary>
        /// Time of the last handled idle tick, used to throttle OnIdle.
        /// </summary>
        private DateTime _lastIdle;

        /// <summary>
        /// Reads the active project first, so the first idle tick does not mistake startup for a
        /// project switch. _ready is set only after InitializeComponent, so handlers that fire
        /// while the XAML loads return early. All three events are static, so Dispose must
        /// unsubscribe them.
        /// </summary>
        public SymbolBrowserControl()
        {
            InitializeComponent();
            _projectPath = SymbolBrowserInsertion.CurrentProjectPath();
            _ready = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            SymbolBrowserInsertion.Launched += OnLaunched;
            SymbolBrowserInsertion.Failed    += OnFailed;
        }

        /// <summary>
        /// Only raises the flag; the actual load happens on the next visible idle tick. It does
        /// nothing once a catalog is loaded.
        /// </summary>
        internal void RequestRefreshIfEmpty()
        {
            if (_catalog is null) _refreshPending = true;
        }

        /// <summary>
        /// Records the style and the project active now, and queues a refresh. After that refresh
        /// ApplySeedSelection selects the style.
        /// </summary>
        internal void SelectStyle(string styleName)
        {
            _seedStyle   = styleName;
            _seedProject = SymbolBrowserInsertion.CurrentProjectPath();
            _refreshPending = true;
        }

        /// <summary>
        /// Skips the tick during disposal, a drag or a nested call, and when under 180 ms have
        /// passed since the last handled tick. For example, ticks at 100 ms and 250 ms are 150 ms
        /// apart, so the second one is skipped.
        /// </summary>
        private void OnIdle(object? sender, EventArgs e)
        {
            if (_disposed || _dragging || _handlingIdle)
                return;
            if (DateTime.UtcNow - _lastIdle < TimeSpan.FromMilliseconds(180))
                return;
            _lastIdle = DateTime.UtcNow;
            _handlingIdle = true;

            try
            {
                var currentProject = SymbolBrowserInsertion.CurrentProjectPath();
                // Detects a project switch. All cached rows, nodes, selections and settings belong
                // to the old project and are discarded.
                if (!string.Equals(currentProject, _projectPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Called before any state is reset when the project changes.
                    SymbolBrowserInsertion.Terminate();
                    _projectPath     = currentProject;
                    _catalog         = null;
                    _symbols.Clear();
                    _previewQueue.Clear();
                    _selectedClass   = null;
                    // A seed requested for the project being opened is kept, so it can be applied
                    // once that project loads.
                    if (!string.Equals(_seedProject, currentProject,
                            StringComparison.OrdinalIgnoreCase))
                        _seedStyle   = null;
                    _settings        = new SymbolBrowserSettings();
                    _settingsLocked  = false;
                    _settingsLoaded  = false;
                    // Clearing the search boxes and tree raises change handlers; _updating makes
                    // them ignore these changes.
                    _updating        = true;
                    SearchBox.Clear();
                    ClassSearch.Clear();
                    SymbolList.ItemsSource = null;
                    ClassTree.Items.Clear();
                    _classNodes.Clear();
                    DetailsPanel.DataContext = null;
                    _updating        = false;
                    _refreshPending  = true;
                    // An empty path means no project is open. The refresh condition below also
                    // requires a non-empty path, so no scan runs.
                    ProjectText.Text = currentProject.Length == 0
                        ? "Open a Plant 3D project to browse P&ID symbols."
                        : "Loading project symbols…";
                }

                var idle = SymbolBrowserInsertion.CadIsIdle();
                // The pending flag is cleared before the refresh runs, so a failing refresh is not
                // retried every tick. The user retries with Refresh.
                if (IsVisible && idle && _refreshPending && _projectPath.Length > 0)
                {
                    _refreshPending = false;
                    RefreshCatalog();
                }
                if (IsVisible && idle && _catalog is not null)
                {
                    // ToArray copies the first three rows before any removal, because removing
                    // from the set while enumerating it would throw. The limit of three spreads
                    // render cost across ticks.
                    foreach (var row in _previewQueue.Take(3).ToArray())
                    {
                        _previewQueue.Remove(row);
                        RenderPreview(row);
                    }
                }
                // Insert and Builder availability depend on host command state that changes
                // outside this control, so it is re-evaluated every tick.
                UpdateActions(SymbolBrowserInsertion.CanStartCommand());
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Symbol Browser: {ex.Message}";
            }
            finally
            {
                _handlingIdle = false;
            }
        }

        private void RefreshCatalog()
        {
            // The selected key is captured before the rows are replaced, so the same style can be
            // reselected in the new list.
            var selectedKey = (SymbolList.SelectedItem as BrowserSymbol)?.Symbol.Key;
            try
            {
                StatusText.Text = "Reading project classes and graphical styles…";
                var scan = PidProjectScanner.Scan(false);
                // The scanned path is normalised and compared with the project this control is
                // tracking; a mismatch means the active project changed while the scan ran.
                if (!string.Equals(Path.GetFullPath(scan.ProjectPath).TrimEnd('\\','/'),
                        _projectPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The active project changed during the scan. Refresh again.");

                string? settingsMessage = null;
                if (!_settingsLoaded)
                {
                    // On failure the defaults created earlier remain in use and saving is locked.
                    // The loaded flag is still set, so loading is not retried until the next
                    // project switch.
                    try   { _settings = SymbolBrowserSettings.Load(_projectPath); }
                    catch (Exception ex)
                    {
                        _settingsLocked = true;
                        settingsMessage = "Settings could not be loaded; they will be preserved. " + ex.Message;
                    }
                    _settingsLoaded = true;
                }
                _catalog = new SymbolBrowserCatalog(scan);
                _previewQueue.Clear();
                // New rows are built for each refresh and favorites are matched case-insensitively
                // by key. Previews are not rendered here; rows are queued when their items load or
                // are selected.
                _symbols = scan.Symbols.Select(s => new BrowserSymbol(s)).ToList();
                foreach (var s in _symbols)
                {
                    s.SetFavorite(_settings.Favorites.Contains(s.Symbol.Key, StringComparer.OrdinalIgnoreCase));
                    s.UpdatePreview(true);
                    s.UpdateLabel(_settings.UseDisplayNames);
                }

                // Setting the checkboxes and combo here would otherwise trigger handlers that save
                // settings and refilter partway through.
                _updating = true;
                IncludeChildren.IsChecked      = _settings.IncludeChildren;
                // Dark previews are forced on whatever the stored value is.
                _settings.DarkPreviews         = true;
                // Shown as checked when "only missing" is set, keeping the rule that "only"
                // implies "show", which Preferences_Click also enforces.
                ShowMissingTagFormats.IsChecked = _settings.ShowMissingTagFormats || _settings.OnlyMissingTagFormats;
                OnlyMissingTagFormats.IsChecked = _settings.OnlyMissingTagFormats;
                // Index 0 means display names and index 1 means the other label mode;
                // NameMode_Changed reads it the same way.
                NameMode.SelectedIndex         = _settings.UseDisplayNames ? 0 : 1;
                ShowClasses.IsChecked          = _settings.ShowClasses;
                ApplyClassPaneVisibility();
                _updating = false;

                BuildClassTree();
                ApplyFilters(selectedKey);
                ProjectText.Text = $"{scan.ProjectName} · {_catalog.Classes.Count:n0} classes · {_symbols.Count:n0} graphical styles";
                StatusText.Text = settingsMessage ??
                    "Drag a symbol into the drawing, double-click it, or click Insert. Esc cancels.";
                // Runs after the list is built, so the seeded style can be found and selected.
                ApplySeedSelection();
            }
            catch (Exception ex)
            {
                // Everything from the previous scan is discarded so stale rows cannot be inserted,
                // and the null catalog keeps the action buttons disabled.
                _catalog = null;
                _symbols.Clear();
                _previewQueue.Clear();
                SymbolList.ItemsSource = null;
                ClassTree.Items.Clear();
                _classNodes.Clear();
                DetailsPanel.DataContext = null;
                EmptyText.Text = "Project symbols could not be loaded. Click Refresh to retry.";
                StatusText.Text = ex.Message;
            }
            finally
            {
                // Ensures _updating is reset even if an exception is thrown while it is set.
                _updating = false;
            }
        }

        /// <summary>
        /// Works in two passes. The first collects each class that matches the class search
        /// together with all of its ancestors, so a match stays reachable under its parents. For
        /// example, searching for "pump" matches a class whose parent and grandparent are also
        /// kept. The second pass, sorted by display name, attaches each kept class under its
        /// parent's node, or under "All classes" when the parent is missing, filtered out, or part
        /// of a cycle.
        /// </summary>
        private void BuildClassTree()
        {
            if (_catalog is null) return;
            _updating = true;
            try
            {
                ClassTree.Items.Clear();
                _classNodes.Clear();
                // The root node has no Tag, so selecting it sets _selectedClass to null, which
                // means all classes.
                var all = new TreeViewItem { Header = "All classes", IsExpanded = true };
                ClassTree.Items.Add(all);
                // Keys are class names compared case-insensitively. ToDictionary throws on names
                // that differ only in case, and the caller's catch reports the error.
                var nodes = _catalog.Classes.ToDictionary(c => c.Name, c => new TreeViewItem
                {
                    Header = c.DisplayName, Tag = c.Name, ToolTip = c.Name + "\n" + c.DisplayPath
                }, StringComparer.OrdinalIgnoreCase);
                var query = ClassSearch.Text.Trim();
                var matching = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var byName = _catalog.Classes.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var clss in _catalog.Classes)
                {
                    if (query.Length > 0 && clss.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                        clss.DisplayName.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Walks from the class up through its parents. The seen set stops the walk on
                    // a cyclic parent chain, which would otherwise loop forever.
                    for (var current = clss; current is not null && seen.Add(current.Name);
                         current = current.ParentName is not null &&
                             byName.TryGetValue(current.ParentName, out var parent) ? parent : null)
                        matching.Add(current.Name);
                }
                foreach (var clss in _catalog.Classes
                    .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (!matching.Contains(clss.Name)) continue;
                    var item = nodes[clss.Name];
                    _classNodes[clss.Name] = item;
                    // Follows the full ancestor chain. If a name repeats, the class sits in a
                    // cycle, and attaching it under its parent would make a node its own ancestor.
                    var ancestry = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { clss.Name };
                    var parentName = clss.ParentName;
                    var cyclic = false;
                    while (parentName is not null && byName.TryGetValue(parentName, out var ancestor))
                    {
                        if (!ancestry.Add(parentName)) { cyclic = true; break; }
                        parentName = ancestor.ParentName;
                    }
                    if (!cyclic && clss.ParentName is not null && matching.Contains(clss.ParentName) &&
                        nodes.TryGetValue(clss.ParentName, out var parentItem))
                        parentItem.Items.Add(item);
                    else
                        all.Items.Add(item);
                    // Nodes are expanded while searching so matches are visible, and collapsed
                    // otherwise.
                    item.IsExpanded = query.Length > 0;
                }
                // Restores the previous class selection if that class is still in the tree.
                // Selecting it raises SelectedItemChanged, which _updating suppresses, and its
                // parent nodes are expanded so it is visible.
                if (_selectedClass is not null && matching.Contains(_selectedClass) &&
                    nodes.TryGetValue(_selectedClass, out var selected))
                {
                    selected.IsSelected = true;
                    DependencyObject? ancestor = selected;
                    // ItemsControlFromItemContainer returns the owning item until it reaches the
                    // TreeView itself, which ends the loop.
                    while (ItemsControl.ItemsControlFromItemContainer(ancestor) is TreeViewItem parent)
                    { parent.IsExpanded = true; ancestor = parent; }
                    selected.BringIntoView();
                }
                else
                    all.IsSelected = true;
            }
            finally { _updating = false; }
        }

        /// <summary>
        /// The drag candidate is cleared because the list is about to be replaced. Nothing runs
        /// during initialization, programmatic updates, or before a catalog exists.
        /// </summary>
        private void ApplyFilters(string? selectedKey = null)
        {
            ClearDragCandidate();
            if (!_ready || _updating || _catalog is null) return;
            selectedKey ??= (SymbolList.SelectedItem as BrowserSymbol)?.Symbol.Key;
            var view = ViewFilter.SelectedIndex;
            var type = TypeFilter.SelectedIndex;
            // Maps each recent key to its position in the recent list; view 2 sorts by this
            // position.
            var recent = _settings.Recent.Select((key, index) => new { key, index })
                .ToDictionary(x => x.key, x => x.index, StringComparer.OrdinalIgnoreCase);
            // View index 0 is all, 1 favorites and 2 recent. Type index 0 is all, 1 excludes
            // "Line" kinds and 2 keeps only them. When "only missing" is checked, only rows
            // missing a tag format pass. Otherwise such rows pass only while "show missing" is
            // checked.
            IEnumerable<BrowserSymbol> rows = _symbols.Where(row =>
                _catalog.InClass(row.Symbol, _selectedClass, IncludeChildren.IsChecked == true) &&
                (OnlyMissingTagFormats.IsChecked == true ? row.Symbol.MissingTagFormat
                    : ShowMissingTagFormats.IsChecked == true || !row.Symbol.MissingTagFormat) &&
                SymbolBrowserCatalog.Matches(row.Symbol, SearchBox.Text) &&
                (view != 1 || row.IsFavorite) &&
                (view != 2 || recent.ContainsKey(row.Symbol.Key)) &&
                (type != 1 || row.Symbol.Kind != "Line") &&
                (type != 2 || row.Symbol.Kind == "Line"));
            // The recent view keeps recent-list order, lowest index first. Other views sort by
            // label, then by style name.
            rows = view == 2 ? rows.OrderBy(r => recent[r.Symbol.Key])
                : rows.OrderBy(r => r.Label, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.Symbol.StyleName, StringComparer.CurrentCultureIgnoreCase);
            var filtered = rows.ToList();
            SymbolList.ItemsSource = filtered;
            // Reselects the previous style by key. If it was filtered out, the selection becomes
            // null.
            SymbolList.SelectedItem = filtered.FirstOrDefault(r =>
                string.Equals(r.Symbol.Key, selectedKey, StringComparison.OrdinalIgnoreCase));
            EmptyText.Text = filtered.Count > 0 ? "" :
                view == 1 ? "No favorites match the current filters." :
                view == 2 ? "No recently used symbols match the current filters." :
                _selectedClass is not null && string.IsNullOrWhiteSpace(SearchBox.Text) && type == 0
                    ? "No graphical styles are attached to this class selection."
                    : "No symbols match the current filters.";
            SymbolList.ToolTip = $"{filtered.Count:n0} matching styles";
            // Counts rows hidden only because of the tag-format filter: the same conditions apply,
            // restricted to rows missing a tag format. For example, if 10 rows pass every other
            // filter and 3 lack a tag format, the list shows 7 and reports 3 hidden.
            var hidden = ShowMissingTagFormats.IsChecked == true ? 0 : _symbols.Count(row =>
                row.Symbol.MissingTagFormat &&
                _catalog.InClass(row.Symbol, _selectedClass, IncludeChildren.IsChecked == true) &&
                SymbolBrowserCatalog.Matches(row.Symbol, SearchBox.Text) &&
                (view != 1 || row.IsFavorite) &&
                (view != 2 || recent.ContainsKey(row.Symbol.Key)) &&
                (type != 1 || row.Symbol.Kind != "Line") &&
                (type != 2 || row.Symbol.Kind == "Line"));
            CountText.Text = $"{filtered.Count:n0} symbols" +
                (hidden == 0 ? "" : $" · {hidden:n0} hidden (tag format)");
            CountText.ToolTip = hidden == 0 ? null :
                "Enable Filters → Show missing tag formats to inspect the excluded symbols.";
        }

        /// <summary>
        /// Consumes the seed once. It clears the class, search, view and type filters so they
        /// cannot hide the style, then rebuilds the tree and list itself, since _updating
        /// suppressed the change handlers. The tag-format filter is left as the user set it.
        /// </summary>
        private void ApplySeedSelection()
        {
            if (_seedStyle is null) return;
            var style = _seedStyle;
            _seedStyle = null;
            _selectedClass = null;
            _updating = true;
            SearchBox.Text = "";
            ClassSearch.Text = "";
            ViewFilter.SelectedIndex = 0;
            TypeFilter.SelectedIndex = 0;
            _updating = false;
            BuildClassTree();
            ApplyFilters();
            // Searches all rows, not just the filtered list, so a style hidden by the tag-format
            // filter gets a specific message instead of "not found".
            var match = _symbols.FirstOrDefault(s =>
                string.Equals(s.Symbol.StyleName, style, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                StatusText.Text = "The selected object's style was not found in this project's symbol catalog.";
                return;
            }
            if (match.Symbol.MissingTagFormat && ShowMissingTagFormats.IsChecked != true)
            {
                StatusText.Text = "This style is hidden because its tagging configuration has no valid tag format. Enable Filters → Show missing tag formats to inspect it.";
                return;
            }
            SymbolList.SelectedItem = match;
            SymbolList.ScrollIntoView(match);
            StatusText.Text = "Selected style: " + style;
        }

        private void QueuePreview(BrowserSymbol row)
        {
            // A row is queued only once per catalog: an attempted row is never queued again, and
            // nothing is queued without a catalog.
            if (!row.PreviewAttempted && _catalog is not null) _previewQueue.Add(row);
        }

        private void RenderPreview(BrowserSymbol row)
        {
            // The row is marked before rendering, so a failed render is not retried. The failure
            // is kept as the row's render error text.
            if (row.PreviewAttempted) return;
            row.PreviewAttempted = true;
            try
            {
                if (!row.Symbol.BlockExists)
                    throw new InvalidOperationException("Missing symbol block.");
                var previews = _renderer.Render(row.Symbol, 160);
                // Item1 holds the light image and Item2 the dark one.
                row.Symbol.LightPreview = previews.Item1;
                row.Symbol.DarkPreview  = previews.Item2;
            }
            catch (Exception ex) { row.Symbol.RenderError = "Preview unavailable: " + ex.Message; }
            row.UpdatePreview(true);
        }

        /// <summary>
        /// Insert is allowed only for a selected row that has its block, is not missing a tag
        /// format, has a loaded catalog, is idle and has nothing pending. Even then, RequireDrawing
        /// may throw, and its message becomes the tooltip. Otherwise the tooltip gives the first
        /// failing reason in the order below.
        /// </summary>
        private void UpdateActions(bool idle)
        {
            var row = SymbolList.SelectedItem as BrowserSymbol;
            var canInsert = row is { Symbol.BlockExists: true, Symbol.MissingTagFormat: false } &&
                _catalog is not null && idle && !SymbolBrowserInsertion.IsPending;
            var canInsertReason = "Select a symbol first.";
            if (canInsert)
            {
                try
                {
                    SymbolBrowserInsertion.RequireDrawing(_projectPath);
                    canInsertReason = "Insert using the native Plant 3D tool.";
                }
                catch (Exception ex) { canInsert = false; canInsertReason = ex.Message; }
            }
            else if (!idle) canInsertReason = "Finish or cancel the current drawing command first.";
            else if (SymbolBrowserInsertion.IsPending) canInsertReason = "Insertion queued.";
            else if (row?.Symbol.BlockExists == false) canInsertReason = "The symbol block is missing.";
            else if (row?.Symbol.MissingTagFormat == true) canInsertReason = row.Symbol.TaggingMessage;
            InsertButton.IsEnabled = canInsert;
            InsertButton.ToolTip = canInsertReason;
            // Opening the builder only needs a selected row, a catalog and an idle host.
            BuilderButton.IsEnabled = row is not null && _catalog is not null && idle;
        }

        private void InsertSelected()
        {
            // Nothing happens without a selected row or when the license check fails.
            if (SymbolList.SelectedItem is not BrowserSymbol row || !Commands.EnsureBrowserLicense()) return;
            try
            {
                SymbolBrowserInsertion.Queue(_projectPath, row.Symbol, null);
                StatusText.Text = "Starting native placement: " + row.Symbol.StyleName;
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            // Re-evaluated right away, so the Insert button reflects the queued insertion.
            UpdateActions(SymbolBrowserInsertion.CanStartCommand());
        }

        private void SaveSettings()
        {
            // While locked, changes stay in memory only, and the status line says so on each
            // attempted save.
            if (_settingsLocked)
            {
                StatusText.Text = "Settings could not be loaded. Changes are kept for this session only; the existing settings file is preserved.";
                return;
            }
            // Nothing is saved before settings are loaded or while no catalog or project is
            // present, so defaults cannot replace stored preferences.
            if (!_settingsLoaded || _catalog is null || _projectPath.Length == 0) return;
            try { _settings.Save(_projectPath); }
            catch (Exception ex)
            {
                StatusText.Text = "Preferences remain available in this session, but could not be saved: " + ex.Message;
            }
        }

        private void OnLaunched(string projectPath, string key)
        {
            // Launches for another project are ignored, so its keys are not added to this
            // project's recent list.
            if (!string.Equals(projectPath, _projectPath, StringComparison.OrdinalIgnoreCase)) return;
            _settings.Remember(key);
            StatusText.Text = "Native placement started. Follow the drawing prompts; Esc cancels.";
            SaveSettings();
            // When the recent view is shown, the list is refiltered so the launched style appears
            // in its new place, with that style selected.
            if (ViewFilter.SelectedIndex == 2) ApplyFilters(key);
        }

        private void OnFailed(string message) => StatusText.Text = message;
        /// <summary>
        /// Only flags the refresh; OnIdle performs it once the host is idle and the panel is
        /// visible.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            _refreshPending = true;
            StatusText.Text = "Refresh queued for when Plant 3D is idle.";
        }
        private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilters();
        private void ClassSearch_Changed(object sender, TextChangedEventArgs e)
        { if (_ready && !_updating) BuildClassTree(); }
        /// <summary>
        /// Programmatic selections are ignored. The root node has no Tag, so selecting it yields
        /// null, meaning all classes.
        /// </summary>
        private void ClassTree_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            if (_updating) return;
            _selectedClass = (e.NewValue as TreeViewItem)?.Tag as string;
            ApplyFilters();
        }
        private void SymbolList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            // The details panel shows the selected row, and that row's preview is queued. The
            // class tree is synced only for selections the user made.
            DetailsPanel.DataContext = SymbolList.SelectedItem;
            if (SymbolList.SelectedItem is BrowserSymbol row) QueuePreview(row);
            if (!_updating) RevealSelectedClass();
            UpdateActions(SymbolBrowserInsertion.CanStartCommand());
        }

        /// <summary>
        /// Selects the row's class in the tree without filtering the list, because _updating
        /// suppresses SelectedItemChanged. If the class search hid the node, the search is cleared
        /// and the tree rebuilt once. A second BringIntoView is queued at Loaded priority, after
        /// layout has created the expanded containers, and runs only if that node is still
        /// selected.
        /// </summary>
        private void RevealSelectedClass()
        {
            if (ShowClasses.IsChecked != true ||
                SymbolList.SelectedItem is not BrowserSymbol row)
                return;
            var className = row.Symbol.ClassName;
            if (!_classNodes.TryGetValue(className, out var node))
            {
                if (_catalog is null || string.IsNullOrWhiteSpace(ClassSearch.Text)) return;
                _updating = true;
                // Cleared under _updating so ClassSearch_Changed does not rebuild. The rebuild
                // below is done explicitly.
                try { ClassSearch.Clear(); }
                finally { _updating = false; }
                BuildClassTree();
                if (!_classNodes.TryGetValue(className, out node)) return;
            }
            _updating = true;
            try
            {
                DependencyObject? ancestor = node;
                while (ItemsControl.ItemsControlFromItemContainer(ancestor) is TreeViewItem parent)
                {
                    parent.IsExpanded = true;
                    ancestor = parent;
                }
                node.IsSelected = true;
                node.BringIntoView();
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() =>
                    {
                        if (!_disposed && ShowClasses.IsChecked == true &&
                            ReferenceEquals(ClassTree.SelectedItem, node))
                            node.BringIntoView();
                    }));
            }
            finally { _updating = false; }
        }
        /// <summary>
        /// Clicking an already selected node raises no SelectedItemChanged event. After
        /// RevealSelectedClass has selected a node without filtering, a click on it applies that
        /// node as the filter here. Clicks on buttons, such as the expander toggle, are ignored.
        /// </summary>
        private void ClassTree_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_updating || _disposed) return;
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source is not null && source is not TreeViewItem)
            {
                if (source is System.Windows.Controls.Primitives.ButtonBase) return;
                // Visual parents are followed for visual elements and logical parents otherwise,
                // because text content elements are not visuals.
                source = source is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                    : System.Windows.LogicalTreeHelper.GetParent(source);
            }
            if (source is TreeViewItem { IsSelected: true } item)
            {
                var className = item.Tag as string;
                if (_selectedClass != className)
                {
                    _selectedClass = className;
                    ApplyFilters();
                }
            }
        }
        private void SymbolItem_Loaded(object sender, RoutedEventArgs e)
        {
            // Previews are requested only for rows whose item containers actually load.
            if (sender is ListBoxItem { DataContext: BrowserSymbol row })
                QueuePreview(row);
        }
        private void Favorite_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: BrowserSymbol row }) return;
            row.SetFavorite(!row.IsFavorite);
            // All case-insensitive copies of the key are removed before adding it once, so
            // toggling never leaves duplicates.
            _settings.Favorites.RemoveAll(key =>
                string.Equals(key, row.Symbol.Key, StringComparison.OrdinalIgnoreCase));
            if (row.IsFavorite) _settings.Favorites.Add(row.Symbol.Key);
            SaveSettings();
            ApplyFilters(row.Symbol.Key);
            // Marked handled so the click on the star button does not go on to the list.
            e.Handled = true;
        }
        private void Preferences_Click(object sender, RoutedEventArgs e)
        {
            if (!_ready || _updating) return;
            // Keeps the rule that "only missing" implies "show missing" in both directions before
            // the values are stored.
            if (sender == OnlyMissingTagFormats && OnlyMissingTagFormats.IsChecked == true)
                ShowMissingTagFormats.IsChecked = true;
            if (sender == ShowMissingTagFormats && ShowMissingTagFormats.IsChecked != true)
                OnlyMissingTagFormats.IsChecked = false;
            _settings.IncludeChildren = IncludeChildren.IsChecked == true;
            _settings.ShowMissingTagFormats = ShowMissingTagFormats.IsChecked == true;
            _settings.OnlyMissingTagFormats = OnlyMissingTagFormats.IsChecked == true;
            SaveSettings();
            ApplyFilters();
        }
        private void NameMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready || _updating) return;
            // Index 1 selects the other label mode. Labels are recomputed, and the list is
            // refiltered because sorting uses the label.
            _settings.UseDisplayNames = NameMode.SelectedIndex != 1;
            foreach (var row in _symbols) row.UpdateLabel(_settings.UseDisplayNames);
            SaveSettings();
            ApplyFilters();
        }
        private void ShowClasses_Click(object sender, RoutedEventArgs e)
        {
            _settings.ShowClasses = ShowClasses.IsChecked == true;
            ApplyClassPaneVisibility();
            RevealSelectedClass();
            SaveSettings();
        }
        /// <summary>
        /// The width is saved before collapsing, and only while it is positive, so hiding twice
        /// does not overwrite it with zero. The splitter column is 5 wide when shown.
        /// </summary>
        private void ApplyClassPaneVisibility()
        {
            var visible = ShowClasses.IsChecked == true;
            if (!visible && ClassColumn.Width.Value > 0) _classWidth = ClassColumn.Width;
            ClassColumn.Width = visible ? _classWidth : new GridLength(0);
            SplitterColumn.Width = new GridLength(visible ? 5 : 0);
            ClassPanel.Visibility = ClassSplitter.Visibility =
                visible ? Visibility.Visible : Visibility.Collapsed;
        }
        private void Insert_Click(object sender, RoutedEventArgs e) => InsertSelected();

        private void ClearDragCandidate()
        {
            _dragStart = null;
            _dragCandidate = null;
        }

        /// <summary>
        /// Only single left presses on a list item start a drag candidate; presses on buttons
        /// inside an item, such as the favorite star, do not.
        /// </summary>
        private void SymbolList_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ClearDragCandidate();
            if (_disposed || _dragging || e.ClickCount != 1) return;
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source is not null && source is not ListBoxItem)
            {
                if (source is System.Windows.Controls.Primitives.ButtonBase) return;
                source = source is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                    : System.Windows.LogicalTreeHelper.GetParent(source);
            }
            if (source is ListBoxItem { DataContext: BrowserSymbol row })
            {
                _dragStart = e.GetPosition(SymbolList);
                _dragCandidate = row;
            }
        }

        private void SymbolList_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ClearDragCandidate();
        }

        private void SymbolList_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                ClearDragCandidate();
                return;
            }
            if (_dragStart is null || _dragCandidate is null || _dragging || _disposed) return;
            var position = e.GetPosition(SymbolList);
            // The drag starts only once the pointer moves past the system drag distance on either
            // axis. For example, with a 4-unit threshold, a move of 3 across and 2 down stays a
            // click.
            if (Math.Abs(position.X - _dragStart.Value.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - _dragStart.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            var row = _dragCandidate;
            ClearDragCandidate();
            // The row must still be in the filtered list, because filters may have changed since
            // the press.
            if (_catalog is null || !SymbolList.Items.Contains(row) || !Commands.EnsureBrowserLicense())
                return;
            SymbolList.SelectedItem = row;
            // While _dragging is true, OnIdle and new presses are ignored until Begin returns.
            _dragging = true;
            e.Handled = true;
            try
            {
                StatusText.Text = _dragDrop.Begin(_projectPath, row.Symbol)
                    ? "Starting native placement: " + row.Symbol.StyleName
                    : "Drag cancelled.";
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally
            {
                _dragging = false;
                UpdateActions(SymbolBrowserInsertion.CanStartCommand());
            }
        }

        private void SymbolList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source is not null && source is not ListBoxItem)
            {
                // Double-clicks on buttons inside a row, such as the favorite star, do not insert.
                if (source is System.Windows.Controls.Button) return;
                source = source is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                    : System.Windows.LogicalTreeHelper.GetParent(source);
            }
            if (source is ListBoxItem { DataContext: BrowserSymbol row })
            {
                SymbolList.SelectedItem = row;
                InsertSelected();
                e.Handled = true;
            }
        }

        private void SymbolList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                InsertSelected();
                e.Handled = true;
            }
        }

        private void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Down arrow in the search box moves focus to the first result, so the keyboard can
            // continue straight to Enter for insertion.
            if (e.Key == System.Windows.Input.Key.Down && SymbolList.Items.Count > 0)
            {
                SymbolList.SelectedIndex = 0;
                SymbolList.Focus();
                e.Handled = true;
            }
        }
        private void Builder_Click(object sender, RoutedEventArgs e)
        {
            if (SymbolList.SelectedItem is not BrowserSymbol row || !Commands.EnsureBrowserLicense()) return;
            if (!SymbolBrowserInsertion.CanStartCommand())
            {
                StatusText.Text = "Finish the current command first.";
                return;
            }
            // If the active project changed and the catalog has not been refreshed yet, the click
            // is silently ignored.
            if (!string.Equals(SymbolBrowserInsertion.CurrentProjectPath(), _projectPath,
                    StringComparison.OrdinalIgnoreCase)) return;
            Commands.OpenBuilder(new[] { row.Symbol.Key });
        }
        private void Find_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!SymbolBrowserInsertion.CanStartCommand())
                    throw new InvalidOperationException("Finish the current command first.");
                // The trailing space ends the command input just as Enter would; any failure,
                // including a busy host, appears in the status line.
                SymbolBrowserInsertion.RequireDrawing(_projectPath)
                    .SendStringToExecute("RKPIDBROWSERPICK ", true, false, false);
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }
        public void Dispose()
        {
            // Safe to call repeatedly. The static event subscriptions are removed so the host no
            // longer calls into this control.
            if (_disposed) return;
            _disposed = true;
            ClearDragCandidate();
            _dragDrop.Dispose();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            SymbolBrowserInsertion.Launched -= OnLaunched;
            SymbolBrowserInsertion.Failed    -= OnFailed;
            _previewQueue.Clear();
        }
    }
}
