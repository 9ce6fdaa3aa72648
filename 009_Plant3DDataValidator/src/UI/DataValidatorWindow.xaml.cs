/*
 * A WPF control that lets the user choose data sources A, B and an optional C, load their rows,
 * map fields between them and validate them, showing the issues in a results grid. Startup is
 * deferred: StartInitialLoad queues RunInitialLoad at idle priority, which fills the source combos
 * and saved profiles and then either runs a pending saved view or starts loading saved results.
 * Data read from OData sources carries read proofs. When the authentication account is
 * invalidated, or a proof is no longer current when the user copies, all OData-derived previews,
 * caches and results are cleared together. A saved view is run by applying its profile, checking
 * that its keys and fields still exist, and calling the validate handler while a loader window
 * reports progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Plant3DDataBridge.DataAccess;
using Microsoft.Win32;
using Plant3DDataValidator.Core;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.UI
{
    public partial class DataValidatorWindow : UserControl
    {
        /// <summary>
        /// Preview cap selected at construction; the limit combo also offers larger caps and 0,
        /// which is labelled "All".
        /// </summary>
        private const int DefaultPreviewRowLimit = 250;
        private const string RegexPreviewMatchColumn = "__RegexPreviewMatch";
        private const double ResultColumnExtraWidth = 2.0;
        private const double ResultColumnTextPadding = 18.0;
        private const double MaxResultAutoFitWidth = 520.0;
        private const double MaxMessageAutoFitWidth = 680.0;

        /// <summary>
        /// Public getters so bindings can reach the per-side field option lists; the collections
        /// are readonly fields declared below and are never replaced.
        /// </summary>
        public ObservableCollection<ResultFieldOption> MappingFieldsA => _mappingFieldsA;

        public ObservableCollection<ResultFieldOption> MappingFieldsB => _mappingFieldsB;

        public ObservableCollection<ResultFieldOption> MappingFieldsC => _mappingFieldsC;

        private readonly ObservableCollection<ValidationFieldMapping> _mappings =
            new ObservableCollection<ValidationFieldMapping>();
        private readonly ObservableCollection<ValidationIssue> _issues =
            new ObservableCollection<ValidationIssue>();
        /// <summary>
        /// Kept alongside _issues, which is the results grid's ItemsSource; ClearODataDerivedState
        /// empties both together, so neither can outlive the other after an account change.
        /// </summary>
        private readonly List<ValidationIssue> _allIssues =
            new List<ValidationIssue>();
        private readonly ObservableCollection<ValidationClassTreeNode> _classTreeItemsA =
            new ObservableCollection<ValidationClassTreeNode>();
        private readonly ObservableCollection<ValidationClassTreeNode> _classTreeItemsB =
            new ObservableCollection<ValidationClassTreeNode>();
        private readonly ObservableCollection<ValidationClassTreeNode> _classTreeItemsC =
            new ObservableCollection<ValidationClassTreeNode>();
        private readonly ObservableCollection<ResultFieldOption> _mappingFieldsA =
            new ObservableCollection<ResultFieldOption>();
        private readonly ObservableCollection<ResultFieldOption> _mappingFieldsB =
            new ObservableCollection<ResultFieldOption>();
        private readonly ObservableCollection<ResultFieldOption> _mappingFieldsC =
            new ObservableCollection<ResultFieldOption>();
        private readonly ObservableCollection<ValidationResultPropertyColumn> _resultColumns =
            new ObservableCollection<ValidationResultPropertyColumn>();
        private readonly List<DataGridColumn> _dynamicResultGridColumns =
            new List<DataGridColumn>();
        private readonly ObservableCollection<ValidatorSelectionProfile> _profiles =
            new ObservableCollection<ValidatorSelectionProfile>();
        /// <summary>
        /// Both caches compare keys case-insensitively; entries whose dataset source is OData are
        /// purged when the account changes or a proof goes stale, while other entries survive.
        /// </summary>
        private readonly Dictionary<string, ValidationDataSet> _metadataCache =
            new Dictionary<string, ValidationDataSet>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ValidationDataSet> _rowCache =
            new Dictionary<string, ValidationDataSet>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Proofs behind the results currently on screen; a non-empty list alone counts as OData
        /// state in HasODataState and is re-checked before any grid copy.
        /// </summary>
        private readonly List<ODataReadProof> _resultODataProofs = new List<ODataReadProof>();
        private readonly List<ValidatorSourceKind> _resultSourceKinds =
            new List<ValidatorSourceKind>();
        private IReadOnlyList<ValidatorSourceOption> _sourceOptions =
            Array.Empty<ValidatorSourceOption>();
        private DateTimeOffset? _lastValidatedAt;
        /// <summary>
        /// Raised around programmatic changes to items or selection, as LoadSources and
        /// LoadProfiles do, so selection-changed logic can tell those apart from user actions.
        /// </summary>
        private bool _suppressFilterEvents;
        private bool _suppressProfileEvents;
        private bool _suppressSourceEvents;
        private bool _suppressStatusFilterEvents;
        /// <summary>
        /// Set by Shutdown; RunInitialLoad and the invalidation callback return early once it is
        /// true.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Makes StartInitialLoad run at most once per control instance.
        /// </summary>
        private bool _initialLoadStarted;
        /// <summary>
        /// Set even when the startup load throws, so RefreshSources and OpenValidatorView stop
        /// deferring to a startup that will not run again.
        /// </summary>
        private bool _initialLoadCompleted;
        private bool _classSelectionApplied;
        private bool _autoFitResultColumnsQueued;
        /// <summary>
        /// Cancelled by Shutdown, by an account invalidation and by the view loader's cancel
        /// button.
        /// </summary>
        private CancellationTokenSource _loadCancellation;
        private HashSet<string> _selectedClassesA =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _selectedClassesB =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _selectedClassesC =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private ValidationClassTreeNode _classTreeRootA;
        private ValidationClassTreeNode _classTreeRootB;
        private ValidationClassTreeNode _classTreeRootC;
        private string _activeExcludeRegexA = "";
        private string _activeExcludeRegexB = "";
        private string _activeExcludeRegexC = "";
        private ValidationDataSet _dataA;
        private ValidationDataSet _dataB;
        private ValidationDataSet _dataC;
        private int? _previewLoadLimitA;
        private int? _previewLoadLimitB;
        private int? _previewLoadLimitC;
        private bool _bypassPersistentRowCacheForNextRowLoads;
        private ValidatorViewEntry _activeViewEntry;
        /// <summary>
        /// A view requested before startup finished; RunInitialLoad runs it once and clears it, and
        /// a second early request replaces the first.
        /// </summary>
        private ValidatorViewEntry _pendingViewEntry;
        private ValidatorViewLoaderWindow _viewLoaderWindow;

        public DataValidatorWindow()
        {
            InitializeComponent();
            MappingsGrid.ItemsSource = _mappings;
            ResultColumnsGrid.ItemsSource = _resultColumns;
            ResultsGrid.ItemsSource = _issues;
            ClassATree.ItemsSource = _classTreeItemsA;
            ClassBTree.ItemsSource = _classTreeItemsB;
            ClassCTree.ItemsSource = _classTreeItemsC;
            SelectionCombo.ItemsSource = _profiles;
            // Each option pairs a row limit with its label; the 0 entry stands for loading every
            // row rather than none.
            PreviewRowLimitCombo.ItemsSource = new[]
            {
                new PreviewRowLimitOption(DefaultPreviewRowLimit, "250"),
                new PreviewRowLimitOption(500, "500"),
                new PreviewRowLimitOption(1000, "1,000"),
                new PreviewRowLimitOption(5000, "5,000"),
                new PreviewRowLimitOption(0, "All")
            };
            PreviewRowLimitCombo.DisplayMemberPath = "Label";
            // Built from an empty issue-kind list because no results exist yet; index 0 is
            // selected so a filter is always chosen.
            StatusFilterCombo.ItemsSource = StatusFilterOption.CreateOptions(Array.Empty<ValidationIssueKind>());
            StatusFilterCombo.DisplayMemberPath = "Label";
            StatusFilterCombo.SelectedIndex = 0;
            SelectPreviewRowLimit(DefaultPreviewRowLimit);
            UpdateCDependentResultUi();
            UpdateResultsTitle();
            UpdateResultsGuideOverlay();
            StatusText.Text = "Opening validator...";
            // Subscribed to the shared default service; Shutdown removes the handler, so hosts
            // must call Shutdown before discarding the control.
            ODataAuthenticationService.Default.AccountInvalidated += ODataAccountInvalidated;
            // Preview handlers run before Copy executes on the results and three preview grids,
            // letting GuardODataCopyCommand cancel a copy of data from stale OData reads.
            CommandManager.AddPreviewExecutedHandler(ResultsGrid, GuardODataCopyCommand);
            CommandManager.AddPreviewExecutedHandler(PreviewAGrid, GuardODataCopyCommand);
            CommandManager.AddPreviewExecutedHandler(PreviewBGrid, GuardODataCopyCommand);
            CommandManager.AddPreviewExecutedHandler(PreviewCGrid, GuardODataCopyCommand);
        }

        /// <summary>
        /// Second and later calls do nothing. The load is queued at ApplicationIdle so the control
        /// can render before the synchronous source and profile loading runs.
        /// </summary>
        public void StartInitialLoad()
        {
            if (_initialLoadStarted)
            {
                return;
            }

            _initialLoadStarted = true;
            Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                (Action)RunInitialLoad);
        }

        /// <summary>
        /// Marks the control closing, detaches from account events and cancels any running load;
        /// queued work then finds _isClosing set.
        /// </summary>
        public void Shutdown()
        {
            _isClosing = true;
            ODataAuthenticationService.Default.AccountInvalidated -= ODataAccountInvalidated;
            _loadCancellation?.Cancel();
        }

        /// <summary>
        /// The event may fire off the UI thread, so the clearing work is marshalled to the
        /// dispatcher at Send priority, the highest, to clear stale data before other queued UI
        /// work uses it.
        /// </summary>
        private void ODataAccountInvalidated(string identity)
        {
            void ClearInvalidatedData()
            {
                if (_isClosing)
                {
                    return;
                }

                // With no OData state there is nothing to clear, and the status text keeps
                // whatever message is already shown.
                if (!HasODataState())
                {
                    return;
                }

                _loadCancellation?.Cancel();
                ClearODataDerivedState();
                StatusText.Text = "External account changed or signed out. Local previews and validation results were cleared. Reload before validating.";
            }

            if (Dispatcher.CheckAccess())
            {
                ClearInvalidatedData();
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)ClearInvalidatedData);
            }
        }

        /// <summary>
        /// True if results carry proofs, any loaded dataset came from OData, or any combo currently
        /// selects an OData source, even one not yet loaded.
        /// </summary>
        private bool HasODataState()
        {
            return _resultODataProofs.Count > 0 ||
                   new[] { _dataA, _dataB, _dataC }.Any(
                       data => data != null && IsODataSource(data.Source)) ||
                   new object[] { SourceACombo.SelectedItem, SourceBCombo.SelectedItem, SourceCCombo.SelectedItem }
                       .OfType<ValidatorSourceOption>()
                       .Any(IsODataSource);
        }

        /// <summary>
        /// A side is cleared when either its loaded data or its selected source is OData, so a side
        /// picked but not yet loaded is reset too. Cache keys are collected with ToList before
        /// removal because removing from a Dictionary while enumerating it throws; with three
        /// cached sets, two of them OData, two keys are gathered and removed and one entry remains.
        /// </summary>
        private void ClearODataDerivedState()
        {
            if ((_dataA != null && IsODataSource(_dataA.Source)) ||
                (SourceACombo.SelectedItem is ValidatorSourceOption sourceA &&
                 IsODataSource(sourceA)))
            {
                ClearLoadedSide("A");
            }

            if ((_dataB != null && IsODataSource(_dataB.Source)) ||
                (SourceBCombo.SelectedItem is ValidatorSourceOption sourceB &&
                 IsODataSource(sourceB)))
            {
                ClearLoadedSide("B");
            }

            if ((_dataC != null && IsODataSource(_dataC.Source)) ||
                (SourceCCombo.SelectedItem is ValidatorSourceOption sourceC &&
                 IsODataSource(sourceC)))
            {
                ClearLoadedSide("C");
            }

            foreach (var key in _metadataCache
                .Where(pair => IsODataSource(pair.Value.Source))
                .Select(pair => pair.Key)
                .ToList())
            {
                _metadataCache.Remove(key);
            }

            foreach (var key in _rowCache
                .Where(pair => IsODataSource(pair.Value.Source))
                .Select(pair => pair.Key)
                .ToList())
            {
                _rowCache.Remove(key);
            }

            _resultODataProofs.Clear();
            _resultSourceKinds.Clear();
            _allIssues.Clear();
            _issues.Clear();
            _lastValidatedAt = null;
            // Reset so class selections get applied again once data is reloaded.
            _classSelectionApplied = false;
            // The stored result snapshot is dropped too, so cleared results are not restored
            // later.
            ValidationResultSnapshotStore.Clear();
            UpdateResultsTitle();
            UpdateResultsGuideOverlay();
        }

        /// <summary>
        /// Calls EnsureCurrent on every proof; any exception counts as a stale snapshot, clears all
        /// OData-derived state, shows the reason and returns false. An empty sequence returns true.
        /// </summary>
        private bool EnsureCurrentODataProofs(IEnumerable<ODataReadProof> proofs)
        {
            try
            {
                foreach (var proof in proofs.ToList())
                {
                    proof.EnsureCurrent();
                }

                return true;
            }
            catch (Exception ex)
            {
                ClearODataDerivedState();
                StatusText.Text = "External snapshot is no longer current: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A loaded OData dataset with no proof cannot be checked, so it is treated like a stale
        /// one; datasets from other sources are ignored, and with none loaded the result is true.
        /// </summary>
        private bool EnsureCurrentODataData()
        {
            var datasets = new[] { _dataA, _dataB, _dataC }
                .Where(data => data != null && IsODataSource(data.Source))
                .ToList();
            if (datasets.Any(data => data.ODataProof == null))
            {
                ClearODataDerivedState();
                StatusText.Text = "External snapshot must be reloaded before use.";
                return false;
            }

            return EnsureCurrentODataProofs(datasets.Select(data => data.ODataProof));
        }

        /// <summary>
        /// Only Copy is inspected; every other command passes through unchanged.
        /// </summary>
        private void GuardODataCopyCommand(object sender, ExecutedRoutedEventArgs e)
        {
            if (!ReferenceEquals(e.Command, ApplicationCommands.Copy))
            {
                return;
            }

            // Result proofs are checked first; if they fail, state is already cleared and the
            // dataset check is skipped. Setting Handled stops the copy.
            if (!EnsureCurrentODataProofs(_resultODataProofs) ||
                !EnsureCurrentODataData())
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Before startup finishes this only triggers the startup load, which loads sources itself;
        /// afterwards a reload keeping the current selections is queued at Background priority.
        /// </summary>
        public void RefreshSources()
        {
            if (!_initialLoadCompleted)
            {
                StartInitialLoad();
                return;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                LoadSources(preserveSelection: true);
            }));
        }

        /// <summary>
        /// Before startup finishes the entry is stored as pending and startup is triggered;
        /// otherwise the view is queued to run on the dispatcher.
        /// </summary>
        public void OpenValidatorView(ValidatorViewEntry entry)
        {
            if (!_initialLoadCompleted)
            {
                _pendingViewEntry = entry;
                StatusText.Text = "Preparing validator view '" + entry.Name + "'...";
                StartInitialLoad();
                return;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => RunValidatorView(entry)));
        }

        /// <summary>
        /// Sources load before profiles and the completed flag is set only after both; a pending
        /// view takes priority over restoring saved results, and is queued rather than run inline.
        /// </summary>
        private void RunInitialLoad()
        {
            if (_isClosing)
            {
                return;
            }

            try
            {
                StatusText.Text = "Loading validator sources...";
                LoadSources(preserveSelection: false);
                LoadProfiles();
                _initialLoadCompleted = true;
                StatusText.Text = "Ready. Choose sources and click Load / Refresh.";
                if (_pendingViewEntry != null)
                {
                    var pending = _pendingViewEntry;
                    _pendingViewEntry = null;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    {
                        RunValidatorView(pending);
                    }));
                }
                else
                {
                    BeginLoadSavedResults();
                }
            }
            catch (Exception ex)
            {
                _initialLoadCompleted = true;
                StatusText.Text = "Validator startup load failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Each combo's selection is captured both as a selection key and as a name before the
        /// options are replaced; requiredSourceNames are appended to the name list passed to
        /// ReconcileSourceOptions. Without preserveSelection every captured value is null.
        /// </summary>
        private void LoadSources(bool preserveSelection, params string[] requiredSourceNames)
        {
            string selectedKeyA = preserveSelection ? SelectedSourceSelectionKey(SourceACombo) : null;
            string selectedKeyB = preserveSelection ? SelectedSourceSelectionKey(SourceBCombo) : null;
            string selectedKeyC = preserveSelection ? SelectedSourceSelectionKey(SourceCCombo) : null;
            string selectedA = preserveSelection ? (SourceACombo.SelectedItem as ValidatorSourceOption)?.Name : null;
            string selectedB = preserveSelection ? (SourceBCombo.SelectedItem as ValidatorSourceOption)?.Name : null;
            string selectedC = preserveSelection ? (SourceCCombo.SelectedItem as ValidatorSourceOption)?.Name : null;
            _sourceOptions = ReconcileSourceOptions(
                ValidatorDataLoader.GetSourceOptions(),
                _sourceOptions,
                preserveSelection,
                new[] { selectedKeyA, selectedKeyB, selectedKeyC },
                new[] { selectedA, selectedB, selectedC }.Concat(requiredSourceNames).ToList());
            // Events are suppressed while the three combos are rebuilt, and the finally block
            // lowers the flag even if setting items or selection throws.
            _suppressSourceEvents = true;
            try
            {
                SourceACombo.ItemsSource = _sourceOptions;
                SourceBCombo.ItemsSource = _sourceOptions;
                SourceCCombo.ItemsSource = _sourceOptions;
                SourceACombo.SelectedItem = FindSource(selectedKeyA, selectedA);
                SourceBCombo.SelectedItem = FindSource(selectedKeyB, selectedB);
                SourceCCombo.SelectedItem = FindSource(selectedKeyC, selectedC);
            }
            finally
            {
                _suppressSourceEvents = false;
            }
        }

        /// <summary>
        /// Replaces the profile list with what ValidatorSelectionStore returns, with profile events
        /// suppressed while the list changes.
        /// </summary>
        private void LoadProfiles()
        {
            _suppressProfileEvents = true;
            _profiles.Clear();
            foreach (var profile in ValidatorSelectionStore.Load())
            {
                _profiles.Add(profile);
            }
            _suppressProfileEvents = false;
        }

        /// <summary>
        /// Shows a loader window owned by the host window when there is one, and wires its cancel
        /// button to the current load's cancellation source. The stages run in order: apply the
        /// profile, check it against the loaded data, then validate.
        /// </summary>
        private void RunValidatorView(ValidatorViewEntry entry)
        {
            var loader = new ValidatorViewLoaderWindow(entry.Name);
            var owner = Window.GetWindow(this);
            if (owner != null)
            {
                loader.Owner = owner;
            }

            // Cancelling from the loader signals the current token; work that observes it throws
            // OperationCanceledException, reported below as a cancelled load.
            loader.CancelRequested += () => _loadCancellation?.Cancel();
            _viewLoaderWindow = loader;
            loader.Show();
            try
            {
                loader.SetIndeterminate(
                    "Applying saved view",
                    entry.OriginLabel + " view");
                PumpUi();

                ApplySelectionProfile(entry.Profile);
                if (!ValidateAppliedView(entry.Profile, out var applyError))
                {
                    StatusText.Text = applyError;
                    loader.SetFailed(applyError);
                    return;
                }

                // The validate handler reports failure only through status text, so success is
                // detected by _lastValidatedAt changing: captured null and then set means success,
                // an unchanged value means the status text is shown as the failure.
                var beforeValidationAt = _lastValidatedAt;
                loader.SetIndeterminate(
                    "Loading validation rows",
                    "The saved keys, classes and fields are being applied.");
                PumpUi();

                Validate_Click(this, new RoutedEventArgs());
                if (!_lastValidatedAt.HasValue || _lastValidatedAt == beforeValidationAt)
                {
                    loader.SetFailed(StatusText.Text);
                    return;
                }

                _activeViewEntry = entry;
                EnterViewMode(entry);
                loader.MarkComplete();
            }
            catch (OperationCanceledException)
            {
                loader.SetFailed("Loading was cancelled.");
            }
            catch (Exception ex)
            {
                StatusText.Text = "Validator view load failed: " + ex.Message;
                loader.SetFailed(StatusText.Text);
            }
            finally
            {
                // Only the field reference is cleared; the loader stays showing its complete or
                // failed state.
                _viewLoaderWindow = null;
            }
        }

        /// <summary>
        /// Checks that A and B are selected and loaded, that both keys still exist, and that C's
        /// source and key exist only when the profile names a C source. Mappings and result columns
        /// are then checked field by field, and the first missing field returns false with a
        /// message naming it.
        /// </summary>
        private bool ValidateAppliedView(
            ValidatorSelectionProfile profile,
            out string error)
        {
            if (!(SourceACombo.SelectedItem is ValidatorSourceOption) ||
                !(SourceBCombo.SelectedItem is ValidatorSourceOption) ||
                _dataA == null ||
                _dataB == null)
            {
                error = "One or more saved data sources are not available.";
                return false;
            }

            if (!ContainsField(_dataA, profile.KeyA) || !ContainsField(_dataB, profile.KeyB))
            {
                error = "A saved key field is no longer available in Data A or Data B.";
                return false;
            }

            bool includesC = !string.IsNullOrWhiteSpace(profile.SourceCName);
            if (includesC &&
                (!(SourceCCombo.SelectedItem is ValidatorSourceOption) ||
                 _dataC == null ||
                 !ContainsField(_dataC, profile.KeyC)))
            {
                error = "The saved Data C source or key field is no longer available.";
                return false;
            }

            foreach (var mapping in profile.Mappings)
            {
                if (!ContainsField(_dataA, mapping.FieldA) ||
                    !ContainsField(_dataB, mapping.FieldB))
                {
                    error = string.Format(
                        "A saved comparison field is no longer available: {0}.",
                        mapping);
                    return false;
                }

                // A mapping with a blank FieldC is accepted even when C is in use.
                if (includesC &&
                    !string.IsNullOrWhiteSpace(mapping.FieldC) &&
                    !ContainsField(_dataC, mapping.FieldC))
                {
                    error = "A saved Data C comparison field is no longer available: " +
                            mapping.FieldC + ".";
                    return false;
                }
            }

            foreach (var column in profile.ResultColumns)
            {
                // The source letter is compared case-insensitively; "C" resolves to _dataC only
                // when the profile includes C, and any other letter gives null.
                var data = column.Source.ToUpperInvariant() == "A"
                    ? _dataA
                    : column.Source.ToUpperInvariant() == "B"
                        ? _dataB
                        : column.Source.ToUpperInvariant() == "C" && includesC
                            ? _dataC
                            : null;
                if (!ContainsField(data, column.Field))
                {
                    error = "A saved result field is no longer available: " +
                            column.Header + ".";
                    return false;
                }
            }

            // Empty rather than null on success.
            error = "";
            return true;
        }
    }
}
