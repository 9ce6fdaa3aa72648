/*
 * A WPF view model that keeps a master list of drawings with their OPC connectors and rebuilds a
 * filtered, visible copy from it. The user picks a source and a target OPC from it to connect,
 * disconnect or clear line numbers. Scans go through ConnectorScanner in three forms: a header
 * refresh, a full load, or a lazy per-drawing load when a node is expanded. Each scan is followed
 * by direction updates, tree-column values, selection markers and suggestions. Rescans replace
 * OpcItem objects, so selections are captured as identity records beforehand and resolved again
 * against the new objects. Most long operations return early while IsBusy is set, and search or
 * filter changes are debounced through a timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using PIDConnectorHelper.Core;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    /// <summary>
    /// The view model must be created on the UI thread. Scans run synchronously on that thread, and
    /// the code only yields through RenderUiAsync so that status changes can be drawn first.
    /// </summary>
    public class ConnectorManagerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Captures the dispatcher of the constructing thread. RenderUiAsync queues onto this
        /// dispatcher to let pending UI work render.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Debounce timer for filtering. Each ScheduleFilter call restarts it, so a burst of
        /// keystrokes produces one ApplyFilter about 180 ms after the last change.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _filterTimer;
        /// <summary>
        /// The master list from the latest scan. FilteredDrawings holds separate DrawingNode
        /// objects built from it, so newly loaded connectors have to be pushed into both lists.
        /// </summary>
        private ObservableCollection<DrawingNode> _allDrawings = new ObservableCollection<DrawingNode>();
        /// <summary>
        /// Rebuilt from scratch by ApplyFilter. Each node's expanded state is carried over by
        /// drawing path, not by object.
        /// </summary>
        public ObservableCollection<DrawingNode> FilteredDrawings { get; } = new ObservableCollection<DrawingNode>();
        /// <summary>
        /// Columns read from the tree config. ApplyTreeColumns turns them into each OPC's
        /// TreeValues.
        /// </summary>
        public ObservableCollection<ConnectorTreeColumn> TreeColumns { get; } = new ObservableCollection<ConnectorTreeColumn>();
        /// <summary>
        /// Refilled from SuggestionEngine whenever the source changes or connectors are rescanned.
        /// </summary>
        public ObservableCollection<SuggestedPartner> Suggestions { get; } = new ObservableCollection<SuggestedPartner>();

        /// <summary>
        /// Raised after operations that replace OpcItem instances or re-resolve selections, so the
        /// view can re-sync its tree selection with the new objects.
        /// </summary>
        public event Action? TreeSelectionRefreshRequested;

        /// <summary>
        /// The project path from the last scan setup. While it is empty, EnsureDrawingLoadedAsync
        /// does nothing and RefreshDrawingsAsync tries to resolve it again.
        /// </summary>
        private string _dcfPath = "";
        private string _projectFolder = "";
        private bool _showUnmatchedOnly;
        private string _searchText = "";

        public ConnectorManagerViewModel()
        {
            // Columns are loaded before any scan so that ApplyTreeColumns has a layout to apply.
            LoadTreeColumns();
            _filterTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(180)
            };
            _filterTimer.Tick += (_, _) =>
            {
                // The timer is stopped first so that each scheduled filter runs only once.
                _filterTimer.Stop();
                ApplyFilter();
            };
        }

        public bool ShowUnmatchedOnly
        {
            get => _showUnmatchedOnly;
            // Filtering is not immediate; it is deferred through the debounce timer.
            set { _showUnmatchedOnly = value; OnPropertyChanged(); ScheduleFilter(); }
        }

        public string SearchText
        {
            get => _searchText;
            set { _searchText = value; OnPropertyChanged(); ScheduleFilter(); }
        }

        private OpcItem? _selectedOpc;
        public OpcItem? SelectedOpc
        {
            get => _selectedOpc;
            // Assigning through this property also opens the drawing and zooms to the OPC.
            // Internal restores call SetSelectedOpc with navigate false to avoid that.
            set => SetSelectedOpc(value, true);
        }
        public bool HasSelectedOpc => _selectedOpc != null;

        private OpcItem? _source;
        private OpcItem? _target;
        public OpcItem? Source
        {
            get => _source;
            set
            {
                // The reference check means a rescanned copy of the same OPC, which is a new
                // object, still counts as a change and refreshes markers and bindings.
                if (ReferenceEquals(_source, value)) return;
                _source = value;
                UpdateSelectionMarkers();
                // Only the source drives suggestions, which is why the Target setter does not
                // recompute them.
                RecomputeSuggestions();
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSource));
                OnPropertyChanged(nameof(SourceLabel));
                OnPropertyChanged(nameof(CanConnect));
                OnPropertyChanged(nameof(HasSuggestions));
            }
        }
        public OpcItem? Target
        {
            get => _target;
            set
            {
                if (ReferenceEquals(_target, value)) return;
                _target = value;
                UpdateSelectionMarkers();
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasTarget));
                OnPropertyChanged(nameof(TargetLabel));
                OnPropertyChanged(nameof(CanConnect));
            }
        }

        public bool HasSource => Source != null;
        public bool HasTarget => Target != null;
        public string SourceLabel => Source?.DisplayTitle ?? string.Empty;
        public string SourceSubLabel => Source?.DrawingDisplayName ?? string.Empty;
        public string TargetLabel => Target?.DisplayTitle ?? string.Empty;
        public string TargetSubLabel => Target?.DrawingDisplayName ?? string.Empty;
        /// <summary>
        /// IsBusy raises CanConnect when it changes, so a Connect button bound to this is disabled
        /// while any operation runs.
        /// </summary>
        public bool CanConnect => !IsBusy && HasConnectPair;
        public bool HasSuggestions => Suggestions.Count > 0;
        /// <summary>
        /// Connecting requires two distinct, unconnected OPCs on different drawings. Paths are
        /// compared ignoring case, so "A.dwg" and "a.DWG" count as the same drawing and are
        /// rejected.
        /// </summary>
        private bool HasConnectPair =>
            Source != null && Target != null &&
            !ReferenceEquals(Source, Target) &&
            !Source.IsConnected && !Target.IsConnected &&
            !string.Equals(Source.DrawingPath, Target.DrawingPath, StringComparison.OrdinalIgnoreCase);

        private string _statusText = "Ready.";
        /// <summary>
        /// A plain setter. It does not change StatusKind or start a reset timer; ReportStatus does
        /// both.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        private StatusKind _statusKind = StatusKind.Idle;
        public StatusKind StatusKind
        {
            get => _statusKind;
            private set
            {
                if (_statusKind == value) return;
                _statusKind = value;
                OnPropertyChanged();
            }
        }

        private System.Windows.Threading.DispatcherTimer? _statusResetTimer;
        /// <summary>
        /// Sets both the text and the kind. A non-idle kind starts a one-shot timer that returns
        /// the kind to Idle after 2.5 s for success or 5 s otherwise; the text is left as it is.
        /// </summary>
        public void ReportStatus(string text, StatusKind kind)
        {
            StatusText = text;
            StatusKind = kind;

            // Stopping the previous timer keeps an older status from resetting a newer one early.
            _statusResetTimer?.Stop();
            if (kind == StatusKind.Idle) return;

            _statusResetTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(kind == StatusKind.Success ? 2.5 : 5.0)
            };
            _statusResetTimer.Tick += (_, _) =>
            {
                _statusResetTimer?.Stop();
                // The kind is only reset if it still matches the kind this timer was started for.
                if (StatusKind == kind)
                    StatusKind = StatusKind.Idle;
            };
            _statusResetTimer.Start();
        }

        /// <summary>
        /// The last navigation request as path, row id and tag. It is used to skip repeated
        /// navigation and to drop results that arrive after a newer request.
        /// </summary>
        private string _lastNavigationKey = "";

        /// <summary>
        /// Set to true for 300 ms after a successful connect, which gives the view a short
        /// confirmation pulse.
        /// </summary>
        private bool _isConnectSuccessFlash;
        public bool IsConnectSuccessFlash
        {
            get => _isConnectSuccessFlash;
            set { if (_isConnectSuccessFlash == value) return; _isConnectSuccessFlash = value; OnPropertyChanged(); }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanConnect));
            }
        }

        /// <summary>
        /// An entry point for UI handlers that cannot await.
        /// </summary>
        public async void Refresh() => await RefreshAsync();

        /// <summary>
        /// If both Source and Target are set on different drawings, only those two drawings are
        /// rescanned. Otherwise it does a full header rescan, rebuilds both lists, then lazily
        /// loads the expanded drawings and the drawings of any selection before restoring the
        /// selections. Unlike most operations here, it does not check IsBusy.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (Source != null && Target != null &&
                !string.Equals(Source.DrawingPath, Target.DrawingPath, StringComparison.OrdinalIgnoreCase))
            {
                await RefreshSelectedDrawingsAsync(Source, Target);
                return;
            }

            // The identities are taken before scanning because the scan produces new OpcItem
            // objects, and FindOpc matches them later by these values.
            var sourceIdentity = CaptureSelection(Source);
            var targetIdentity = CaptureSelection(Target);
            var selectedIdentity = CaptureSelection(SelectedOpc);
            // Drawings holding the source, target or selected OPC are added so they get loaded and
            // expanded again after the rescan.
            var expandedPaths = new HashSet<string>(
                FilteredDrawings.Where(d => d.IsExpanded).Select(d => d.Path),
                StringComparer.OrdinalIgnoreCase);
            AddSelectionPath(expandedPaths, sourceIdentity);
            AddSelectionPath(expandedPaths, targetIdentity);
            AddSelectionPath(expandedPaths, selectedIdentity);

            var (dcfPath, projectFolder) = ConnectorScanner.GetProjectPaths();
            _dcfPath = dcfPath;
            _projectFolder = projectFolder;
            // An empty DCF path means no P&ID project is open, so nothing is scanned.
            if (string.IsNullOrEmpty(dcfPath))
            {
                StatusText = "No Plant 3D P&ID project active. Open a project first.";
                IsBusy = false;
                return;
            }

            IsBusy = true;
            StatusText = "Loading DWGs...";
            // Yields once so that the busy state and status text are drawn before the synchronous
            // scan takes over the UI thread.
            await RenderUiAsync();

            System.Collections.Generic.List<DrawingNode> groups;
            try
            {
                // A header scan. This path does not set IsLoaded itself, unlike
                // LoadAllDrawingsAsync, and leaves connector loading to EnsureDrawingLoadedAsync.
                groups = ConnectorScanner.ScanDrawingHeadersFromPath(dcfPath, projectFolder);
            }
            catch (Exception ex)
            {
                StatusText = "Scan failed: " + BuildExceptionMessage(ex);
                IsBusy = false;
                return;
            }

            ConnectorDirectionService.UpdateOpenDrawingDirections(groups.SelectMany(n => n.Connectors));
            // The config is re-read before the values are computed, so column changes saved
            // elsewhere are picked up by a refresh.
            LoadTreeColumns();
            ApplyTreeColumns(groups.SelectMany(n => n.Connectors));

            _allDrawings = new ObservableCollection<DrawingNode>(groups);
            ApplyFilter(expandedPaths);
            // Source and Target still point to the old objects at this point. The markers still
            // land on the new ones because UpdateSelectionMarkers matches by captured identity,
            // not by reference.
            UpdateSelectionMarkers();

            int total = groups.Count;
            StatusText = total == 0
                ? "No connectors found. Run PIDMANAGER_DUMP to verify schema."
                : $"{total} drawings with OPCs. Expand a drawing to scan its connectors.";

            // Each lazy load in here overwrites StatusText with its own per-drawing message. That
            // is why the summary is assigned again afterwards.
            await RestoreExpandedDrawingsAndSelectionsAsync(expandedPaths, sourceIdentity, targetIdentity, selectedIdentity);
            StatusText = total == 0
                ? "No connectors found. Run PIDMANAGER_DUMP to verify schema."
                : $"{total} drawings with OPCs. Expand a drawing to scan its connectors.";
            IsBusy = false;
        }

        public void ClearSource()
        {
            // Going through the setter updates the markers and the suggestions.
            Source = null;
        }

        public void ClearTarget()
        {
            Target = null;
        }

        /// <summary>
        /// Scans every connector of every drawing and marks all nodes as loaded, so searching
        /// covers all data. Selections are resolved directly afterwards, with no lazy loading.
        /// </summary>
        public async Task LoadAllDrawingsAsync()
        {
            // Busy is checked here because a full scan can take a long time and must not overlap
            // another operation.
            if (IsBusy) return;

            var sourceIdentity = CaptureSelection(Source);
            var targetIdentity = CaptureSelection(Target);
            var selectedIdentity = CaptureSelection(SelectedOpc);
            var expandedPaths = new HashSet<string>(
                FilteredDrawings.Where(d => d.IsExpanded).Select(d => d.Path),
                StringComparer.OrdinalIgnoreCase);
            AddSelectionPath(expandedPaths, sourceIdentity);
            AddSelectionPath(expandedPaths, targetIdentity);
            AddSelectionPath(expandedPaths, selectedIdentity);

            var (dcfPath, projectFolder) = ConnectorScanner.GetProjectPaths();
            _dcfPath = dcfPath;
            _projectFolder = projectFolder;
            if (string.IsNullOrEmpty(dcfPath))
            {
                StatusText = "No Plant 3D P&ID project active. Open a project first.";
                IsBusy = false;
                return;
            }

            IsBusy = true;
            StatusText = "Loading all OPCs — this can take up to a minute on large projects...";
            await RenderUiAsync();

            System.Collections.Generic.List<DrawingNode> groups;
            try
            {
                groups = ConnectorScanner.ScanFromPath(dcfPath, projectFolder);
            }
            catch (Exception ex)
            {
                StatusText = "Full scan failed: " + BuildExceptionMessage(ex);
                IsBusy = false;
                return;
            }

            ConnectorDirectionService.UpdateOpenDrawingDirections(groups.SelectMany(n => n.Connectors));
            LoadTreeColumns();
            ApplyTreeColumns(groups.SelectMany(n => n.Connectors));

            // IsExpanded is set on the master nodes as well. ApplyFilter copies IsLoaded from them
            // but takes expansion from expandedPaths.
            foreach (var node in groups)
            {
                node.IsLoaded = true;
                node.IsExpanded = expandedPaths.Contains(node.Path);
            }

            _allDrawings = new ObservableCollection<DrawingNode>(groups);
            // Selections are resolved against the new objects before the filter is rebuilt. The
            // setters already refresh markers and suggestions; the explicit calls below cover the
            // case where nothing changed by reference.
            Source = FindOpc(sourceIdentity);
            Target = FindOpc(targetIdentity);
            SetSelectedOpc(FindOpc(selectedIdentity), false);
            ApplyFilter(expandedPaths);
            UpdateSelectionMarkers();
            RecomputeSuggestions();
            TreeSelectionRefreshRequested?.Invoke();

            // Placeholders are left out of the count. The n0 format adds group separators from the
            // current culture, so 12345 becomes "12,345" in an English culture.
            int total = groups.SelectMany(n => n.Connectors).Count(c => !c.IsPlaceholder);
            StatusText = groups.Count == 0
                ? "No connectors found. Run PIDMANAGER_DUMP to verify schema."
                : $"Loaded {total:n0} OPCs from {groups.Count:n0} drawings. Search now covers all loaded data.";
            IsBusy = false;
        }

        /// <summary>
        /// A clicked OPC always becomes the selection. If it is not already Source or Target, it
        /// replaces Source when there is no source yet or it is on the source's drawing, and
        /// otherwise becomes Target. For example, with the source on drawing A, clicking an OPC on
        /// A moves the source, and clicking one on B sets the target.
        /// </summary>
        public void SelectFromTree(OpcItem opc)
        {
            if (opc.IsPlaceholder) return;
            SelectedOpc = opc;

            if (ReferenceEquals(opc, Source) || ReferenceEquals(opc, Target)) return;

            if (Source == null ||
                string.Equals(Source.DrawingPath, opc.DrawingPath, StringComparison.OrdinalIgnoreCase))
            {
                Source = opc;
            }
            else
            {
                Target = opc;
            }
        }

        public void SelectAsTarget(OpcItem opc)
        {
            if (opc.IsPlaceholder) return;
            // Selecting before assigning Target triggers navigation to the OPC.
            SelectedOpc = opc;
            Target = opc;
        }

        public void SelectAsSource(OpcItem opc)
        {
            if (opc.IsPlaceholder) return;
            SelectedOpc = opc;
            Source = opc;
        }

        /// <summary>
        /// Takes an OpcItem that belongs to another scan and maps it by identity onto this view
        /// model's own instance, loading its drawing first if needed. It returns false for a
        /// placeholder, a blank drawing path or no match.
        /// </summary>
        public async Task<bool> SelectAsSourceCrossScanAsync(OpcItem fromOtherScan)
        {
            if (fromOtherScan.IsPlaceholder || string.IsNullOrWhiteSpace(fromOtherScan.DrawingPath))
                return false;

            // Ensure drawing list exists.
            if (_allDrawings.Count == 0) await RefreshAsync();

            await EnsureDrawingPathLoadedAsync(fromOtherScan.DrawingPath);

            var identity = CaptureSelection(fromOtherScan);
            var found = FindOpc(identity);
            if (found is null)
            {
                StatusText = $"Could not find {fromOtherScan.DisplayTitle} in the Connect tab's data. Refresh and try again.";
                return false;
            }

            SelectAsSource(found);
            return true;
        }

        /// <summary>
        /// Sets both ends in one step and navigates to the target. Drawing or connection checks are
        /// left to CanConnect.
        /// </summary>
        public void PairFromDrop(OpcItem source, OpcItem target)
        {
            if (source.IsPlaceholder || target.IsPlaceholder || ReferenceEquals(source, target)) return;
            Source = source;
            Target = target;
            SetSelectedOpc(target, true);
        }

        /// <summary>
        /// Lazily loads one drawing, given either a visible copy or the master node. It does
        /// nothing if the node is already loaded or loading, or if no project path is known.
        /// </summary>
        public async Task EnsureDrawingLoadedAsync(DrawingNode visibleNode)
        {
            if (visibleNode.IsLoaded || visibleNode.IsLoading || string.IsNullOrWhiteSpace(_dcfPath))
                return;

            var sourceNode = _allDrawings.FirstOrDefault(d =>
                string.Equals(d.Path, visibleNode.Path, StringComparison.OrdinalIgnoreCase));
            // If the master was already loaded, for example by a full load, its connectors are
            // copied into the visible node without a rescan.
            if (sourceNode?.IsLoaded == true)
            {
                ReplaceConnectors(visibleNode, sourceNode.Connectors);
                visibleNode.IsLoaded = true;
                return;
            }

            StatusText = $"Scanning {visibleNode.Name}...";
            // While scanning, the master and every visible copy of the drawing show a single
            // "Loading OPCs..." placeholder row.
            SetDrawingLoading(visibleNode, sourceNode, true);
            await RenderUiAsync();

            // Restricts the scan to this one drawing.
            var targetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { visibleNode.Path };
            System.Collections.Generic.List<DrawingNode> scanned;
            try
            {
                scanned = ConnectorScanner.ScanFromPath(_dcfPath, _projectFolder, targetPaths);
            }
            catch (Exception ex)
            {
                StatusText = $"Scan failed for {visibleNode.Name}: " + BuildExceptionMessage(ex);
                SetDrawingLoading(visibleNode, sourceNode, false);
                return;
            }

            var result = scanned.FirstOrDefault();
            // An empty result clears the loading flag without setting IsLoaded, so the next expand
            // scans the drawing again.
            if (result == null)
            {
                StatusText = $"No connectors found in {visibleNode.Name}.";
                SetDrawingLoading(visibleNode, sourceNode, false);
                return;
            }

            ConnectorDirectionService.UpdateOpenDrawingDirections(result.Connectors);
            ApplyTreeColumns(result.Connectors);
            // Scanned connectors get their flow direction, tree-column values and project line
            // numbers before they are placed into the nodes.
            ConnectorService.RefreshLineNumbersFromProject(result.Connectors);
            if (sourceNode != null)
            {
                ReplaceConnectors(sourceNode, result.Connectors);
                sourceNode.IsLoaded = true;
                sourceNode.IsLoading = false;
            }
            // Visible copies of the drawing get the same OpcItem instances as the master, so
            // marker flags set on the master connectors show in the tree.
            foreach (var visible in FilteredDrawings.Where(d =>
                string.Equals(d.Path, visibleNode.Path, StringComparison.OrdinalIgnoreCase)))
            {
                ReplaceConnectors(visible, result.Connectors);
                visible.IsLoaded = true;
                visible.IsLoading = false;
            }

            // The new instances need the selection flags and tag-match flags recomputed, and
            // suggestions may now include OPCs from this drawing.
            UpdateSelectionMarkers();
            RecomputeSuggestions();
            StatusText = $"Scanned {result.Connectors.Count} connectors in {visibleNode.Name}.";
        }

        public void OpenConfig()
        {
            ConnectorTreeConfigService.Open();
            StatusText = $"Opened tree config: {ConnectorTreeConfigService.ConfigPath}";
        }

        /// <summary>
        /// Shows the column dialog modally with every known property. On OK it saves the choice,
        /// re-reads the config, recomputes TreeValues for all loaded connectors and rebuilds the
        /// visible list so the new columns show.
        /// </summary>
        public void EditConfig(Window owner)
        {
            var dialog = new ConnectorTreeConfigWindow(BuildConfigOptions(), ConnectorTreeConfigService.UserConfigPath)
            {
                Owner = owner,
            };
            // ShowDialog returns a nullable bool; cancel or close (false or null) leaves
            // everything unchanged.
            if (dialog.ShowDialog() != true) return;

            ConnectorTreeConfigService.Save(dialog.SelectedColumns);
            LoadTreeColumns();
            ApplyTreeColumns(_allDrawings.SelectMany(n => n.Connectors));
            ApplyFilter();
            StatusText = $"Saved tree config: {ConnectorTreeConfigService.UserConfigPath}";
        }

        public async Task ConnectAsync()
        {
            if (IsBusy) return;
            if (!HasConnectPair) return;

            // The pair is kept in locals because Source and Target are cleared after a success and
            // both drawings are then refreshed.
            var connectedSource = Source!;
            var connectedTarget = Target!;
            IsBusy = true;
            StatusText = $"Connecting {connectedSource.Tag} ↔ {connectedTarget.Tag}…";
            var result = await ConnectorService.ConnectAsync(connectedSource, connectedTarget);
            // Busy is cleared before the follow-up refresh because RefreshDrawingsAsync returns at
            // once while IsBusy is set.
            IsBusy = false;

            if (!result.Success)
            {
                ReportStatus("Connect failed: " + result.ErrorMessage, StatusKind.Error);
                // On failure the pair stays selected, so the user can retry or change it.
                MessageBox.Show(result.ErrorMessage, "Connect Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ReportStatus($"Connected {connectedSource.Tag} ↔ {connectedTarget.Tag} successfully.", StatusKind.Success);
            IsConnectSuccessFlash = true;
            await Task.Delay(300);
            IsConnectSuccessFlash = false;
            Source = null;
            Target = null;
            // Keeps the connected source as the selection without navigating. After the rescan its
            // markers follow it by identity.
            SetSelectedOpc(connectedSource, false);
            await RefreshDrawingsAsync(new[] { connectedSource.DrawingPath, connectedTarget.DrawingPath });
        }

        /// <summary>
        /// Rescans the given drawings and swaps their connectors into the master and visible lists.
        /// Blank paths are dropped and duplicates are removed ignoring case; nothing happens if no
        /// paths remain, no project is found or another operation is running.
        /// </summary>
        public async Task RefreshDrawingsAsync(IEnumerable<string> drawingPaths)
        {
            if (IsBusy) return;

            var paths = drawingPaths.Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToHashSet();
            if (paths.Count == 0) return;

            // This can run before any full refresh, so the project paths are resolved on demand.
            if (string.IsNullOrEmpty(_dcfPath))
            {
                var (dcfPath, projectFolder) = ConnectorScanner.GetProjectPaths();
                _dcfPath = dcfPath;
                _projectFolder = projectFolder;
            }
            if (string.IsNullOrEmpty(_dcfPath)) return;

            IsBusy = true;
            StatusText = "Refreshing connected drawings...";
            await RenderUiAsync();

            System.Collections.Generic.List<DrawingNode> scanned;
            try
            {
                scanned = ConnectorScanner.ScanFromPath(_dcfPath, _projectFolder, paths);
            }
            catch (Exception ex)
            {
                StatusText = "Refresh failed: " + BuildExceptionMessage(ex);
                IsBusy = false;
                return;
            }

            ConnectorDirectionService.UpdateOpenDrawingDirections(scanned.SelectMany(n => n.Connectors));
            ApplyTreeColumns(scanned.SelectMany(n => n.Connectors));
            // A lookup of the scanned drawings keyed by path, ignoring case.
            var scannedByPath = scanned.ToDictionary(n => n.Path, StringComparer.OrdinalIgnoreCase);
            foreach (var drawing in _allDrawings)
            {
                // Only master drawings that were already loaded take the new connectors.
                // Header-only drawings are left for a later lazy load.
                if (scannedByPath.TryGetValue(drawing.Path, out var result) && drawing.IsLoaded)
                {
                    ReplaceConnectors(drawing, result.Connectors);
                    drawing.IsLoaded = true;
                    drawing.IsLoading = false;
                }
            }

            // Expansion is captured before ApplyFilter replaces the visible nodes.
            var expandedPaths = new HashSet<string>(
                FilteredDrawings.Where(d => d.IsExpanded).Select(d => d.Path),
                StringComparer.OrdinalIgnoreCase);
            // Rebuilds the visible copies from the master list. The loop below then pushes the
            // scanned connectors that pass the filter into any visible rescanned node.
            ApplyFilter(expandedPaths);

            foreach (var visible in FilteredDrawings.Where(d => paths.Contains(d.Path)))
            {
                if (scannedByPath.TryGetValue(visible.Path, out var result))
                {
                    // The current search and unmatched-only settings are applied, so these nodes
                    // agree with what ApplyFilter would show.
                    ReplaceConnectors(visible, FilterConnectors(visible, result.Connectors));
                    visible.IsLoaded = true;
                    visible.IsLoading = false;
                }
            }

            UpdateSelectionMarkers();
            RecomputeSuggestions();
            TreeSelectionRefreshRequested?.Invoke();

            StatusText = "Connected.";
            IsBusy = false;
        }

        /// <summary>
        /// Loads both drawings first so that their master nodes are marked loaded.
        /// RefreshDrawingsAsync only replaces connectors in loaded masters. After the rescan it
        /// resolves the selections again against the new objects.
        /// </summary>
        private async Task RefreshSelectedDrawingsAsync(OpcItem source, OpcItem target)
        {
            if (IsBusy) return;

            var sourceIdentity = CaptureSelection(source);
            var targetIdentity = CaptureSelection(target);
            var selectedIdentity = CaptureSelection(SelectedOpc);
            var expandedPaths = new HashSet<string>(
                FilteredDrawings.Where(d => d.IsExpanded).Select(d => d.Path),
                StringComparer.OrdinalIgnoreCase);
            AddSelectionPath(expandedPaths, sourceIdentity);
            AddSelectionPath(expandedPaths, targetIdentity);
            AddSelectionPath(expandedPaths, selectedIdentity);

            await EnsureDrawingPathLoadedAsync(source.DrawingPath);
            await EnsureDrawingPathLoadedAsync(target.DrawingPath);
            await RefreshDrawingsAsync(new[] { source.DrawingPath, target.DrawingPath });

            Source = FindOpc(sourceIdentity);
            Target = FindOpc(targetIdentity);
            // Falls back to the selected identity, then the source, then the target, so something
            // stays selected whenever possible.
            SetSelectedOpc(FindOpc(selectedIdentity) ?? Source ?? Target, false);
            ApplyFilter(expandedPaths);
            UpdateSelectionMarkers();
            RecomputeSuggestions();
            TreeSelectionRefreshRequested?.Invoke();
            StatusText = Source != null && Target != null
                ? $"Refreshed {Source.DrawingDisplayName} and {Target.DrawingDisplayName}."
                : "Refreshed selected drawings.";
        }

        public async Task DisconnectAsync()
        {
            if (IsBusy) return;
            // The pattern check requires a selected OPC that is currently connected.
            if (SelectedOpc is not { IsConnected: true }) return;

            // Kept in a local so that its drawing path and its partner's drawing path are still
            // available for the refresh after the disconnect.
            var disconnectedOpc = SelectedOpc!;
            IsBusy = true;
            StatusText = $"Disconnecting {SelectedOpc.Tag}…";
            var result = await ConnectorService.DisconnectAsync(SelectedOpc);
            IsBusy = false;

            if (!result.Success)
            {
                ReportStatus("Disconnect failed: " + result.ErrorMessage, StatusKind.Error);
                MessageBox.Show(result.ErrorMessage, "Disconnect Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ReportStatus($"Disconnected {SelectedOpc.Tag}.", StatusKind.Success);
            // The partner drawing is rescanned too, because its OPC also changes state. A blank
            // partner path is dropped by RefreshDrawingsAsync.
            var drawingPaths = new[] { disconnectedOpc.DrawingPath, disconnectedOpc.ConnectedToDrawingPath };
            // Uses the public setter, but navigation is skipped when this OPC was the last one
            // navigated to.
            SelectedOpc = disconnectedOpc;
            await RefreshDrawingsAsync(drawingPaths);
        }

        public async Task DisconnectSourceAsync()
        {
            // The source is made the selection because DisconnectAsync works on SelectedOpc.
            if (Source is not { IsConnected: true }) return;
            SelectedOpc = Source;
            await DisconnectAsync();
        }

        public async Task DisconnectTargetAsync()
        {
            if (Target is not { IsConnected: true }) return;
            SelectedOpc = Target;
            await DisconnectAsync();
        }

        public async Task ClearLineNumberSourceAsync()
        {
            if (IsBusy) return;
            if (Source is null) return;
            // An automatic connect after clearing is only allowed when the other end is also
            // selected.
            await ClearLineNumberAsync(Source, connectAfterClear: Target != null);
        }

        public async Task ClearLineNumberTargetAsync()
        {
            if (IsBusy) return;
            if (Target is null) return;
            await ClearLineNumberAsync(Target, connectAfterClear: Source != null);
        }

        /// <summary>
        /// Does nothing unless the OPC reports a tagged line number. On success it blanks the line
        /// number in every in-memory copy. When the pair is valid and exactly one of the two still
        /// reports a tagged line number, it connects them right away; otherwise it only refreshes
        /// the view.
        /// </summary>
        private async Task ClearLineNumberAsync(OpcItem opc, bool connectAfterClear)
        {
            if (!opc.HasTaggedLineNumber) return;

            IsBusy = true;
            StatusText = $"Clearing line number for {opc.Tag}...";
            var result = await ConnectorService.ClearLineNumberAsync(opc);
            // Busy is cleared before the possible ConnectAsync call, which returns early while
            // IsBusy is set.
            IsBusy = false;
            if (result.Success)
                ReportStatus($"Cleared line number for {opc.Tag}.", StatusKind.Success);
            else
            {
                ReportStatus("Clear line number failed: " + result.ErrorMessage, StatusKind.Error);
                MessageBox.Show(result.ErrorMessage, "Clear Line Number Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (result.Success)
            {
                ClearLineNumberInView(opc);
                // For example, after clearing the source's number, a target that still reports a
                // tagged number makes the flags differ and the pair is connected. If neither
                // reports one, nothing is connected.
                if (connectAfterClear && HasConnectPair && Source!.HasTaggedLineNumber != Target!.HasTaggedLineNumber)
                {
                    StatusText = $"Cleared line number for {opc.Tag}. Connecting selected OPCs...";
                    await ConnectAsync();
                }
                else
                {
                    ApplyFilter();
                    UpdateSelectionMarkers();
                }
            }
        }

        private async Task RestoreExpandedDrawingsAndSelectionsAsync(
            HashSet<string> expandedPaths,
            OpcSelectionIdentity? sourceIdentity,
            OpcSelectionIdentity? targetIdentity,
            OpcSelectionIdentity? selectedIdentity)
        {
            // Expanded drawings plus the drawings of the captured selections. OfType drops the
            // null paths of absent selections, and duplicates are removed ignoring case.
            var pathsToLoad = expandedPaths
                .Concat(new[] { sourceIdentity?.DrawingPath, targetIdentity?.DrawingPath, selectedIdentity?.DrawingPath }.OfType<string>().Where(p => !string.IsNullOrWhiteSpace(p)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Drawings are loaded one after another, so each rescan finishes before the next one
            // starts.
            foreach (var path in pathsToLoad)
            {
                await EnsureDrawingPathLoadedAsync(path);
            }

            Source = FindOpc(sourceIdentity);
            Target = FindOpc(targetIdentity);
            SetSelectedOpc(FindOpc(selectedIdentity), false);
            ApplyFilter(expandedPaths);
            UpdateSelectionMarkers();
            RecomputeSuggestions();
            TreeSelectionRefreshRequested?.Invoke();
        }

        /// <summary>
        /// Prefers a visible node so its loading placeholder shows in the tree. It falls back to
        /// the master when the drawing is filtered out, and does nothing for an unknown path.
        /// </summary>
        private async Task EnsureDrawingPathLoadedAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            var visible = FilteredDrawings.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
            if (visible != null)
            {
                await EnsureDrawingLoadedAsync(visible);
                return;
            }

            var master = _allDrawings.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
            if (master != null)
                await EnsureDrawingLoadedAsync(master);
        }

        private void ClearLineNumberInView(OpcItem opc)
        {
            // OPCs are matched by drawing path and row id, so copies in both the master and
            // visible lists are updated.
            var key = SelectionKey(opc);
            if (string.IsNullOrWhiteSpace(key)) return;

            foreach (var item in _allDrawings.SelectMany(d => d.Connectors)
                         .Concat(FilteredDrawings.SelectMany(d => d.Connectors))
                         .Where(o => string.Equals(SelectionKey(o), key, StringComparison.OrdinalIgnoreCase)))
            {
                item.LineNumber = "";
            }

            // Label and connect bindings are notified so that they read the changed values.
            OnPropertyChanged(nameof(SourceLabel));
            OnPropertyChanged(nameof(TargetLabel));
            OnPropertyChanged(nameof(CanConnect));
        }
        /// <summary>
        /// Ignores placeholders. It has no equality check, so it always refreshes markers and
        /// raises change notifications, and it navigates only when asked.
        /// </summary>
        private void SetSelectedOpc(OpcItem? value, bool navigate)
        {
            if (value?.IsPlaceholder == true) return;
            _selectedOpc = value;
            UpdateSelectionMarkers();
            OnPropertyChanged(nameof(SelectedOpc));
            OnPropertyChanged(nameof(HasSelectedOpc));
            if (navigate)
                NavigateToSelectedOpcAsync(value);
        }

        /// <summary>
        /// Sets flags on master connectors by captured identity, so newly scanned objects are
        /// marked too. Visible nodes show the flags through the instances they share with the
        /// master. IsTagMatch marks unconnected OPCs on other drawings whose tag equals the
        /// source's, ignoring case. For example, with source "P-101" on drawing A, an unconnected
        /// "p-101" on B is marked, but one on A or an already connected one is not.
        /// </summary>
        private void UpdateSelectionMarkers()
        {
            var selected = CaptureSelection(_selectedOpc);
            var source = CaptureSelection(_source);
            var target = CaptureSelection(_target);
            var preferredTag = _source?.Tag;
            var preferredDrawingPath = _source?.DrawingPath;
            var canSuggestByTag = !string.IsNullOrWhiteSpace(preferredTag);

            foreach (var opc in _allDrawings.SelectMany(d => d.Connectors))
            {
                opc.IsManagerSelected = MatchesSelection(opc, selected);
                opc.IsSourceSelection = MatchesSelection(opc, source);
                opc.IsTargetSelection = MatchesSelection(opc, target);
                opc.IsTagMatch = canSuggestByTag &&
                    !opc.IsPlaceholder &&
                    !opc.IsConnected &&
                    !opc.IsSourceSelection &&
                    !string.Equals(opc.DrawingPath, preferredDrawingPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(opc.Tag, preferredTag, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void RecomputeSuggestions()
        {
            // Cleared and refilled in place, so bindings to the collection stay valid.
            Suggestions.Clear();
            foreach (var s in SuggestionEngine.Compute(_source, _allDrawings))
                Suggestions.Add(s);
            OnPropertyChanged(nameof(HasSuggestions));
        }

        private OpcItem? FindOpc(OpcSelectionIdentity? identity)
        {
            if (identity is null) return null;
            // Placeholders are excluded, and the list is materialized because it is searched up to
            // twice.
            var all = _allDrawings.SelectMany(d => d.Connectors)
                .Where(o => !o.IsPlaceholder)
                .ToList();
            // First tries a strict row-id match. If none exists and a row id is unknown, it falls
            // back to tag, connector number or origin/destination. This can pick the first of
            // several OPCs that share a tag.
            return all.FirstOrDefault(o => MatchesSelection(o, identity, requireRowId: true))
                ?? all.FirstOrDefault(o => MatchesSelection(o, identity));
        }

        /// <summary>
        /// Drawing path plus row id; path "A.dwg" with row 42 gives "A.dwg|42".
        /// </summary>
        private static string? SelectionKey(OpcItem? opc) =>
            opc is null ? null : $"{opc.DrawingPath}|{opc.RowId}";

        /// <summary>
        /// A value snapshot taken so a selection survives rescans. Null fields become empty
        /// strings, and a null OPC or a placeholder yields no identity, so nothing matches it.
        /// </summary>
        private static OpcSelectionIdentity? CaptureSelection(OpcItem? opc) =>
            opc is null || opc.IsPlaceholder
                ? null
                : new OpcSelectionIdentity(
                    opc.DrawingPath ?? "",
                    opc.RowId,
                    opc.Tag ?? "",
                    opc.ConnectorNumber ?? "",
                    opc.OriginOrDestination ?? "");

        private static void AddSelectionPath(HashSet<string> paths, OpcSelectionIdentity? identity)
        {
            if (!string.IsNullOrWhiteSpace(identity?.DrawingPath))
                paths.Add(identity.DrawingPath);
        }

        /// <summary>
        /// Drawing paths must match, ignoring case. If both row ids are positive, they decide
        /// alone: row 42 never matches row 43, even with the same tag. Otherwise, unless a row id
        /// is required, one non-blank match on tag, connector number or origin/destination is
        /// enough.
        /// </summary>
        private static bool MatchesSelection(OpcItem opc, OpcSelectionIdentity? identity, bool requireRowId = false)
        {
            if (identity is null || opc.IsPlaceholder) return false;
            if (!string.Equals(opc.DrawingPath, identity.DrawingPath, StringComparison.OrdinalIgnoreCase)) return false;
            if (identity.RowId > 0 && opc.RowId > 0) return opc.RowId == identity.RowId;
            if (requireRowId) return false;

            return NonEmptyEquals(opc.Tag, identity.Tag) ||
                   NonEmptyEquals(opc.ConnectorNumber, identity.ConnectorNumber) ||
                   NonEmptyEquals(opc.OriginOrDestination, identity.OriginOrDestination);
        }

        /// <summary>
        /// Blank values never match each other, so two OPCs with empty tags do not count as equal.
        /// </summary>
        private static bool NonEmptyEquals(string? left, string? right) =>
            !string.IsNullOrWhiteSpace(left) &&
            !string.IsNullOrWhiteSpace(right) &&
            string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        private sealed record OpcSelectionIdentity(
            string DrawingPath,
            int RowId,
            string Tag,
            string ConnectorNumber,
            string OriginOrDestination);

        /// <summary>
        /// Keeps whatever is expanded now.
        /// </summary>
        private void ApplyFilter()
        {
            var expandedPaths = new HashSet<string>(
                FilteredDrawings.Where(d => d.IsExpanded).Select(d => d.Path),
                StringComparer.OrdinalIgnoreCase);
            ApplyFilter(expandedPaths);
        }

        /// <summary>
        /// Builds new visible nodes from the master list. Drawings with no matching connectors are
        /// left out entirely. Loaded and loading state are copied from the master, and expansion
        /// comes from the given paths.
        /// </summary>
        private void ApplyFilter(HashSet<string> expandedPaths)
        {
            FilteredDrawings.Clear();
            foreach (var node in _allDrawings)
            {
                var matchingOpcs = FilterConnectors(node, node.Connectors);

                if (matchingOpcs.Count > 0)
                {
                    var filteredNode = new DrawingNode(node.Path, node.Name, matchingOpcs)
                    {
                        IsLoaded = node.IsLoaded,
                        IsLoading = node.IsLoading,
                        IsExpanded = expandedPaths.Contains(node.Path),
                    };
                    FilteredDrawings.Add(filteredNode);
                }
            }
        }

        /// <summary>
        /// The search text is split on spaces and tabs, and every token must match. Different
        /// tokens may match different fields: "pump 12" passes an OPC whose drawing name contains
        /// "pump" and whose tag contains "12".
        /// </summary>
        private List<OpcItem> FilterConnectors(DrawingNode node, IEnumerable<OpcItem> connectors)
        {
            var tokens = (SearchText ?? "")
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .ToArray();
            // Worked out once per drawing. If every token hits the drawing name or path, every
            // connector of that drawing passes.
            var drawingMatches = DrawingMatchesAllTokens(node, tokens);
            return connectors
                .Where(c => c.IsPlaceholder || !ShowUnmatchedOnly || !c.IsConnected)
                .Where(c => OpcMatchesAllTokens(node, c, tokens, drawingMatches))
                .ToList();
        }

        private static bool OpcMatchesAllTokens(DrawingNode drawing, OpcItem opc, string[] tokens, bool drawingMatches)
        {
            if (tokens.Length == 0) return true;
            // A loading placeholder only stays visible when the drawing itself matches the search,
            // because it has no data of its own to match.
            if (opc.IsPlaceholder) return drawingMatches;
            if (drawingMatches) return true;
            return tokens.All(token => RowContainsToken(drawing, opc, token));
        }

        private static bool DrawingMatchesAllTokens(DrawingNode drawing, string[] tokens)
        {
            if (tokens.Length == 0) return true;
            return tokens.All(token => DrawingContainsToken(drawing, token));
        }

        private static bool DrawingContainsToken(DrawingNode drawing, string token) =>
            drawing.Name.Contains(token, StringComparison.OrdinalIgnoreCase) ||
            drawing.Path.Contains(token, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks the drawing first, then the OPC's fields in order, and finally every value in its
        /// Properties, all ignoring case.
        /// </summary>
        private static bool RowContainsToken(DrawingNode drawing, OpcItem opc, string token)
        {
            if (DrawingContainsToken(drawing, token)) return true;
            if (opc.Tag?.Contains(token, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (opc.LineNumber?.Contains(token, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (opc.ConnectorNumber?.Contains(token, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (opc.OriginOrDestination?.Contains(token, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (opc.DrawingNumber?.Contains(token, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (opc.ConnectedToTag?.Contains(token, StringComparison.OrdinalIgnoreCase) == true) return true;
            if (opc.ConnectedToDrawingDisplayName?.Contains(token, StringComparison.OrdinalIgnoreCase) == true) return true;
            return opc.Properties.Values.Any(v => v.Contains(token, StringComparison.OrdinalIgnoreCase));
        }

        private void ScheduleFilter()
        {
            // Restarting the timer pushes the pending filter back by a full interval.
            _filterTimer.Stop();
            _filterTimer.Start();
        }

        /// <summary>
        /// Changes the node's existing Connectors collection rather than assigning a new one, so
        /// views bound to it see the change.
        /// </summary>
        private static void ReplaceConnectors(DrawingNode node, IEnumerable<OpcItem> connectors)
        {
            node.Connectors.Clear();
            foreach (var connector in connectors)
                node.Connectors.Add(connector);
        }

        private void SetDrawingLoading(DrawingNode visibleNode, DrawingNode? sourceNode, bool isLoading)
        {
            // Covers every visible copy of the drawing plus the master. Distinct drops a node
            // listed twice.
            var visibleNodes = FilteredDrawings.Where(d =>
                string.Equals(d.Path, visibleNode.Path, StringComparison.OrdinalIgnoreCase));
            foreach (var drawing in visibleNodes.Concat(sourceNode != null ? new[] { sourceNode } : Enumerable.Empty<DrawingNode>()).Distinct())
            {
                drawing.IsLoading = isLoading;
                // Placeholders are only put in when loading starts on a node that is not yet
                // loaded. Clearing the flag leaves the connectors as they are.
                if (isLoading && !drawing.IsLoaded)
                    ReplaceConnectors(drawing, CreateLoadingPlaceholder(drawing));
            }
        }

        private IEnumerable<OpcItem> CreateLoadingPlaceholder(DrawingNode node)
        {
            // The placeholder carries the drawing's path and name so the filter and the tree treat
            // it as part of that drawing.
            var placeholder = new OpcItem
            {
                IsPlaceholder = true,
                Tag = "Loading OPCs...",
                DrawingPath = node.Path,
                DrawingNumber = node.Name,
            };
            placeholder.LineNumber = "";
            // Tree values are filled in so the placeholder row fits the same column layout as real
            // OPCs.
            ApplyTreeColumns(new[] { placeholder });
            return new[] { placeholder };
        }

        private Task RenderUiAsync()
        {
            // The empty operation completes once the dispatcher processes Render-priority work.
            // Awaiting it lets pending status and busy updates draw before the caller continues
            // with synchronous work.
            return _dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render).Task;
        }

        private void LoadTreeColumns()
        {
            TreeColumns.Clear();
            foreach (var column in ConnectorTreeConfigService.Load())
                TreeColumns.Add(column);
        }

        /// <summary>
        /// Lists the saved columns first, selected and in saved order, then every other known
        /// property alphabetically, unselected, with a header from DefaultHeader and a width of
        /// 120.
        /// </summary>
        private List<ConnectorTreeColumnOption> BuildConfigOptions()
        {
            var current = ConnectorTreeConfigService.Load();
            var currentByProperty = current
                .GroupBy(c => c.Property, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var samples = CollectAvailablePropertySamples();
            // Gives saved columns an entry even when they are neither built-in nor present in
            // loaded data, so the sample lookup never fails.
            foreach (var column in current)
                samples.TryAdd(column.Property, "");

            var options = new List<ConnectorTreeColumnOption>();
            foreach (var column in current)
            {
                options.Add(new ConnectorTreeColumnOption
                {
                    IsSelected = true,
                    Property = column.Property,
                    Header = column.Header,
                    Width = column.Width,
                    SampleValue = samples.TryGetValue(column.Property, out var sample) ? sample : "",
                });
            }

            foreach (var property in samples.Keys
                .Where(p => !currentByProperty.ContainsKey(p))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                options.Add(new ConnectorTreeColumnOption
                {
                    IsSelected = false,
                    Property = property,
                    Header = DefaultHeader(property),
                    Width = 120,
                    SampleValue = samples[property],
                });
            }

            return options;
        }

        /// <summary>
        /// Built-in names plus every non-blank property key on any loaded connector. Samples are
        /// fixed examples from ExampleForProperty, not real values; TryAdd keeps the first entry
        /// for each name.
        /// </summary>
        private Dictionary<string, string> CollectAvailablePropertySamples()
        {
            var samples = BuiltInPropertyNames()
                .ToDictionary(p => p, ExampleForProperty, StringComparer.OrdinalIgnoreCase);
            foreach (var opc in _allDrawings.SelectMany(n => n.Connectors))
            {
                foreach (var kvp in opc.Properties)
                {
                    var property = kvp.Key;
                    if (string.IsNullOrWhiteSpace(property)) continue;
                    samples.TryAdd(property, ExampleForProperty(property));
                }
                foreach (var property in BuiltInPropertyNames())
                    samples.TryAdd(property, ExampleForProperty(property));
            }
            return samples;
        }

        /// <summary>
        /// The name is normalized by removing spaces and underscores and upper-casing it, so
        /// "line_number" and "Line Number" both give "LINE-001". Unknown names give an empty
        /// sample.
        /// </summary>
        private static string ExampleForProperty(string property) =>
            property.Replace(" ", "", StringComparison.OrdinalIgnoreCase).Replace("_", "", StringComparison.OrdinalIgnoreCase).ToUpperInvariant() switch
            {
                "LINE" or "LINENUMBER" or "DISPLAYTITLE" => "LINE-001",
                "TAG" => "OPC-001",
                "CONNECTORNUMBER" => "001",
                "ORIGINORDESTINATION" => "Destination",
                "DRAWING" or "DRAWINGNAME" => "P-001",
                "DRAWINGNUMBER" => "001",
                "STATUS" => "Connected",
                "CONNECTEDTO" => "P-002",
                "FLOWDIRECTION" => "->",
                "ROWID" => "12345",
                _ => "",
            };

        private static IEnumerable<string> BuiltInPropertyNames()
        {
            yield return "Line";
            yield return "LineNumber";
            yield return "DisplayTitle";
            yield return "Tag";
            yield return "ConnectorNumber";
            yield return "OriginOrDestination";
            yield return "Drawing";
            yield return "DrawingNumber";
            yield return "Status";
            yield return "ConnectedTo";
            yield return "FlowDirection";
            yield return "RowId";
        }

        /// <summary>
        /// Returns the text after the last dot, so "General.Tag" becomes "Tag". A name without a
        /// dot, or one ending in a dot, is returned unchanged.
        /// </summary>
        private static string DefaultHeader(string property)
        {
            if (string.IsNullOrWhiteSpace(property)) return "";
            var dot = property.LastIndexOf('.');
            return dot >= 0 && dot < property.Length - 1 ? property.Substring(dot + 1) : property;
        }

        /// <summary>
        /// Recomputes each OPC's TreeValues from the current TreeColumns. The values are copied as
        /// strings at call time, so this must run again after column or data changes for them to
        /// show.
        /// </summary>
        private void ApplyTreeColumns(IEnumerable<OpcItem> connectors)
        {
            foreach (var opc in connectors)
            {
                opc.TreeValues.Clear();
                foreach (var column in TreeColumns)
                {
                    opc.TreeValues.Add(new ConnectorPropertyValue
                    {
                        Header = column.Header,
                        Property = column.Property,
                        Width = column.Width,
                        Value = ResolveTreeValue(opc, column.Property),
                    });
                }
            }
        }

        /// <summary>
        /// A matching key in Properties wins. Otherwise built-in names are matched ignoring case,
        /// without the space and underscore stripping that ExampleForProperty applies, so "Line
        /// Number" resolves only through Properties. Unknown names give an empty string.
        /// </summary>
        private static string ResolveTreeValue(OpcItem opc, string property)
        {
            if (string.IsNullOrWhiteSpace(property)) return "";
            if (opc.Properties.TryGetValue(property, out var value)) return value;

            return property.ToUpperInvariant() switch
            {
                "LINE" or "DISPLAYTITLE" => opc.DisplayTitle,
                "LINENUMBER" => opc.LineNumber,
                "TAG" => opc.Tag,
                "CONNECTORNUMBER" => opc.ConnectorNumber,
                "ORIGINORDESTINATION" => opc.OriginOrDestination,
                "DRAWING" => opc.DrawingDisplayName,
                "DRAWINGNUMBER" => opc.DrawingNumber,
                "STATUS" => opc.StatusLabel,
                "CONNECTEDTO" => opc.ConnectedToTag ?? "",
                "FLOWDIRECTION" => opc.FlowDirectionIcon,
                "ROWID" => opc.RowId.ToString(),
                _ => "",
            };
        }

        /// <summary>
        /// Skips a request identical to the last one, so reselecting the same OPC, even after a
        /// failed open, does nothing until another OPC is navigated to.
        /// </summary>
        private async void NavigateToSelectedOpcAsync(OpcItem? opc)
        {
            if (opc is null) return;

            var key = $"{opc.DrawingPath}|{opc.RowId}|{opc.Tag}";
            if (key == _lastNavigationKey) return;
            _lastNavigationKey = key;

            StatusText = $"Opening {opc.DrawingDisplayName} and zooming to {opc.DisplayTitle}...";
            var result = await DrawingNavigationService.OpenAndZoomToOpcAsync(opc);

            // A newer selection has changed the key while this one was opening, so this result is
            // dropped to keep the status from going stale.
            if (_lastNavigationKey != key) return;
            StatusText = result.Success
                ? $"Opened {opc.DrawingDisplayName} and zoomed to {opc.DisplayTitle}."
                : "Open/zoom failed: " + result.ErrorMessage;
        }

        /// <summary>
        /// Joins the messages of the exception and its inner exceptions, skipping blank and
        /// repeated ones. An outer "Scan failed" with an inner "File locked" gives "Scan failed |
        /// Inner: File locked".
        /// </summary>
        private static string BuildExceptionMessage(Exception ex)
        {
            var messages = new List<string>();
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(current.Message))
                    messages.Add(current.Message);
            }

            return string.Join(" | Inner: ", messages.Distinct());
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
