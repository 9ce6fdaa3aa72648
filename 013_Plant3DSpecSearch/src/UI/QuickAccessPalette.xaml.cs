/*
 * Shows the spec parts of the active Plant 3D project in a WPF palette, filtered by spec, part
 * category, size and search text, and starts placement of the selected part. LoadAsync captures
 * the active drawing and project, scans spec sources on a background task, and then fills the spec
 * and size lists on the UI thread. ApplyFilters rebuilds the per-category candidate lists, the
 * category buttons and the empty-list text from the loaded rows. CancelRead bumps a version
 * counter, and each load or placement compares it, together with the captured drawing and project,
 * before its results take effect. Outside events are queued onto the dispatcher, and Dispose
 * removes every subscription the constructor makes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plant3DSpecSearch.Core;
using Plant3DSpecSearch.Models;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;

namespace Plant3DSpecSearch.UI
{
    public partial class QuickAccessPalette : UserControl, IDisposable
    {
        /// <summary>
        /// Returned by QuickAccessTheme.Attach in the constructor and disposed in Dispose.
        /// </summary>
        private readonly IDisposable _themeSubscription;
        private readonly ActiveSpecService _activeSpec = new ActiveSpecService();
        private readonly ActiveRoutingSizeService _routingSizeService = new ActiveRoutingSizeService();
        /// <summary>
        /// Filled once by BuildCategories, one entry per catalog category; ApplyFilters rewrites
        /// each button's count, colours, visibility and enabled state.
        /// </summary>
        private readonly Dictionary<QuickAccessCategory, (Button Button, TextBlock Count)> _categoryButtons =
            new Dictionary<QuickAccessCategory, (Button, TextBlock)>();
        private readonly Dictionary<QuickAccessCategory, System.Windows.Controls.Image> _categoryIcons =
            new Dictionary<QuickAccessCategory, System.Windows.Controls.Image>();
        /// <summary>
        /// True when the category has at least one row at the current spec and size, before the
        /// search text is applied; UpdateButtons re-enables category buttons from this once loading
        /// ends.
        /// </summary>
        private readonly Dictionary<QuickAccessCategory, bool> _categoryAvailable =
            new Dictionary<QuickAccessCategory, bool>();
        /// <summary>
        /// Rows per category after size and search filtering, as last computed by ApplyFilters;
        /// read by the click, double-click and tooltip code.
        /// </summary>
        private readonly Dictionary<QuickAccessCategory, IReadOnlyList<SpecSearchRow>> _categoryCandidates =
            new Dictionary<QuickAccessCategory, IReadOnlyList<SpecSearchRow>>();
        /// <summary>
        /// Taken from the XAML resources after InitializeComponent; cleared whenever rows are
        /// reloaded, icons change or the palette is disposed.
        /// </summary>
        private readonly QuickAccessThumbnailConverter _thumbnails;
        private const string AllSizes = "All sizes";
        /// <summary>
        /// Starts at the enum's default value; LoadAsync moves it to the first category that has
        /// rows when the current one has none.
        /// </summary>
        private QuickAccessCategory _category;
        /// <summary>
        /// Both start with an empty project folder and are replaced by LoadAsync once a load
        /// reports a different project folder.
        /// </summary>
        private QuickAccessRecentParts _recentParts =
            new QuickAccessRecentParts("");
        private QuickAccessViewSettings _viewSettings =
            new QuickAccessViewSettings("");
        private string _historyProjectFolder = "";
        private IReadOnlyList<SpecSearchRow> _rows = Array.Empty<SpecSearchRow>();
        /// <summary>
        /// Owned by the current load only; CancelRead cancels it, disposes it and sets it to null.
        /// </summary>
        private System.Threading.CancellationTokenSource _loadCancellation;
        /// <summary>
        /// The spec, project and drawing of the last successful load; CurrentContextMatches and
        /// RequestPlacement compare them with the live state.
        /// </summary>
        private string _loadedSpec = "";
        private object _loadedProject;
        private Autodesk.AutoCAD.ApplicationServices.Document _loadedDocument;
        /// <summary>
        /// Last routing size read from the service; null means no routing size is available.
        /// </summary>
        private QuickAccessNominalSize _routingSize;
        /// <summary>
        /// Incremented by CancelRead; loads and placements capture it and drop their results if it
        /// has changed.
        /// </summary>
        private int _version;
        /// <summary>
        /// Set while code changes the combos or search box itself, so the resulting change events
        /// neither reload nor re-filter.
        /// </summary>
        private bool _updating;
        private bool _loading;
        /// <summary>
        /// True from the start of a placement request until the service reports the transfer or the
        /// request fails; blocks new requests and disables Insert and Refresh.
        /// </summary>
        private bool _placementRequested;
        /// <summary>
        /// Identifies the newest placement request, so status callbacks from older requests are
        /// ignored.
        /// </summary>
        private int _placementRequestId;
        private bool _disposed;
        /// <summary>
        /// Starts true so the first RefreshIfNeeded loads; it is cleared only by a successful load.
        /// </summary>
        private bool _needsRefresh = true;

        public QuickAccessPalette()
        {
            // Named elements and resources exist only after InitializeComponent, so it must run
            // before the resource lookup below.
            InitializeComponent();
            _thumbnails = (QuickAccessThumbnailConverter)Resources["PartThumbnail"];
            // Thumbnail reads stop while the palette is hidden, disposed, or showing parts for a
            // drawing or project that is no longer active.
            _thumbnails.CanRead = () => !_disposed && IsVisible && CurrentContextMatches();
            BuildCategories();
            QuickAccessIconSource.Changed += RefreshCategoryIcons;
            _themeSubscription = QuickAccessTheme.Attach(this);
            SizeCombo.DisplayMemberPath = nameof(QuickAccessSizeChoice.Label);
            _routingSize = _routingSizeService.CurrentSize;
            // Runs before any rows exist, so the size list holds only the follow-routing and
            // all-sizes entries, and the follow entry is selected.
            PopulateSizes();
            _routingSizeService.SizeChanged += RoutingSizeChanged;
            _activeSpec.ActiveSpecChanged += ActiveSpecChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .DocumentActivated += DocumentActivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .DocumentToBeDestroyed += DocumentToBeDestroyed;
            Autodesk.AutoCAD.ApplicationServices.Core.Application
                .SystemVariableChanged += SystemVariableChanged;
            Loaded += PaletteLoaded;
            Unloaded += PaletteUnloaded;
            IsVisibleChanged += PaletteVisibilityChanged;
            SizeChanged += PaletteSizeChanged;
        }

        /// <summary>
        /// Starts a load only when no load is running and something is stale: a refresh is flagged,
        /// nothing is loaded, the drawing or project changed, or the active spec is followed and
        /// differs from the loaded one. The spec comparison ignores case, so a loaded "CS150" and
        /// an active "cs150" do not cause a reload.
        /// </summary>
        public void RefreshIfNeeded()
        {
            if (_disposed)
                return;

            // The routing size service is started only while the palette is shown;
            // PaletteVisibilityChanged stops it again on hide.
            if (IsVisible)
                _routingSizeService.Start();
            RefreshRoutingSize();
            var followActiveSpec =
                FollowSpecCheck.IsChecked == true &&
                !string.IsNullOrWhiteSpace(_activeSpec.CurrentSpec) &&
                !string.Equals(_loadedSpec, _activeSpec.CurrentSpec,
                    StringComparison.OrdinalIgnoreCase);
            if (!_loading && (_needsRefresh ||
                _loadedDocument == null || !CurrentContextMatches() ||
                followActiveSpec))
            {
                // Passes true so the spec list is rebuilt; with following off, the combo's current
                // spec is requested again.
                _ = LoadAsync(FollowSpecCheck.IsChecked == true
                    ? _activeSpec.CurrentSpec
                    : SpecCombo.SelectedItem as string, true);
            }
        }

        /// <summary>
        /// Starts the routing size service on load whatever the visibility, then checks whether the
        /// parts must be reloaded.
        /// </summary>
        private void PaletteLoaded(object sender, RoutedEventArgs e)
        {
            _routingSizeService.Start();
            RefreshIfNeeded();
        }

        private void PaletteVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_disposed)
                return;

            if (IsVisible)
            {
                RefreshIfNeeded();
                // Rebuilding the item views runs the thumbnail converter again, since its CanRead
                // check failed while the palette was hidden.
                PartsList.Items.Refresh();
            }
            else
            {
                _routingSizeService.Stop();
            }
        }

        private void PaletteSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Leaves 270 px for the rest of the palette but never less than 150 px for the
            // filters: a height of 600 gives 330, and 350 gives 150.
            FiltersScroll.MaxHeight = Math.Max(150, ActualHeight - 270);
        }

        private void PaletteUnloaded(object sender, RoutedEventArgs e)
        {
            // Cancels a running read and stops the size service without disposing anything, so a
            // later Loaded event can start them again.
            CancelRead();
            _routingSizeService.Stop();
        }

        /// <summary>
        /// Buttons start disabled and collapsed, and the first ApplyFilters shows the ones that
        /// have parts. The button Tag carries the category for the click handlers, and
        /// Dictionary.Add throws if the catalog lists a category twice.
        /// </summary>
        private void BuildCategories()
        {
            foreach (var definition in QuickAccessCatalog.Categories)
            {
                var count = new TextBlock { FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0) };
                count.SetResourceReference(TextBlock.ForegroundProperty, "QaMuted");
                var icon = new System.Windows.Controls.Image {
                    Source = QuickAccessIconSource.Create(definition.IconKey, 24),
                    Width = 24, Height = 24, Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 3) };
                _categoryIcons.Add(definition.Category, icon);
                var title = new TextBlock { Text = definition.Label,
                    FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
                var stack = new StackPanel();
                stack.Children.Add(icon);
                stack.Children.Add(title);
                stack.Children.Add(count);
                var button = new Button { Content = stack, Width = 72,
                    Margin = new Thickness(2), Padding = new Thickness(3, 4, 3, 4),
                    Tag = definition.Category, IsEnabled = false,
                    Visibility = Visibility.Collapsed,
                    ToolTip = "Show " + definition.Label.ToLowerInvariant() +
                        " available in the selected spec and size." };
                AutomationProperties.SetName(button, definition.Label);
                button.Click += Category_Click;
                button.PreviewMouseLeftButtonDown += Category_MouseLeftButtonDown;
                CategoriesPanel.Children.Add(button);
                _categoryButtons.Add(definition.Category, (button, count));
            }
        }

        /// <summary>
        /// Rebuilds every category icon and drops cached thumbnails, so the images are recreated
        /// from the current icon source.
        /// </summary>
        private void RefreshCategoryIcons()
        {
            if (_disposed)
                return;
            foreach (var definition in QuickAccessCatalog.Categories)
            {
                _categoryIcons[definition.Category].Source =
                    QuickAccessIconSource.Create(definition.IconKey, 24);
            }
            _thumbnails.Clear();
            PartsList.Items.Refresh();
        }

        /// <summary>
        /// Any exception while reading the Plant project becomes null, which LoadAsync reports as
        /// no open project.
        /// </summary>
        private static object CurrentProject()
        {
            try { return Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject; }
            catch { return null; }
        }

        /// <summary>
        /// Both checks compare by reference: the loaded drawing must be the active MDI document,
        /// and the loaded project must be the current Plant project.
        /// </summary>
        private bool CurrentContextMatches()
        {
            return ReferenceEquals(_loadedDocument,
                       Autodesk.AutoCAD.ApplicationServices.Core.Application
                           .DocumentManager.MdiActiveDocument) &&
                   _loadedProject == CurrentProject();
        }

        /// <summary>
        /// Bumping the version makes any awaiting load discard its result. A load that was still
        /// running flags a refresh, so the next RefreshIfNeeded starts it again.
        /// </summary>
        private void CancelRead()
        {
            _version++;
            if (_loading)
                _needsRefresh = true;
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = null;
            // Cleared here because the cancelled load's finally block skips this once the version
            // has changed.
            _loading = false;
        }

        /// <summary>
        /// When updateSpecList is false, which only Spec_Changed passes, the spec combo keeps its
        /// items unless it is empty.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAsync(string desiredSpec, bool updateSpecList)
        {
            if (_disposed)
                return;
            CancelRead();
            // Captured after CancelRead, so this load owns the new version number.
            var version = _version;
            _thumbnails.Clear();
            System.Threading.CancellationTokenSource cancellation =
                new System.Threading.CancellationTokenSource();
            _loadCancellation = cancellation;
            var token = cancellation.Token;
            // The drawing and project are read on the UI thread before the await, so they can be
            // compared with the live state afterwards.
            var document =
                ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument;
            var project = CurrentProject();
            _loading = true;
            _needsRefresh = true;
            // Clearing the rows and filtering empties the list and the counts while the scan runs.
            _rows = Array.Empty<SpecSearchRow>();
            ApplyFilters();
            StatusText.Text = "Reading project spec parts…";
            EmptyText.Text = "Loading spec parts…";
            EmptyText.Visibility = Visibility.Visible;
            try
            {
                // Thrown into the general catch below, which shows the message in the status text.
                if (document == null || project == null)
                    throw new InvalidOperationException(
                        "Open a drawing in a Plant 3D Piping project to use Spec Bar.");

                // Source discovery runs on the UI thread with the drawing; only the scan itself
                // moves to the thread pool. The third argument is true when no spec was asked for.
                var sources = SpecSearchScanner.DiscoverSpecSources(document);
                var result = await System.Threading.Tasks.Task.Run(
                    () => SpecSearchScanner.Load(sources, desiredSpec,
                        string.IsNullOrWhiteSpace(desiredSpec), token),
                    token);

                // A superseded, cancelled or disposed load, or one whose drawing or project has
                // since changed, leaves the UI untouched. _needsRefresh stays true, so a later
                // RefreshIfNeeded loads again.
                if (_disposed || version != _version || token.IsCancellationRequested ||
                    !ReferenceEquals(document,
                        ApplicationServices.Core.Application.DocumentManager
                            .MdiActiveDocument) ||
                    project != CurrentProject())
                {
                    return;
                }

                // Prefers the requested spec, matched without regard to case and then taken in the
                // list's own casing: asking for "cs300" among ["CS150", "CS300"] selects "CS300".
                // With no match the first spec is used, and with no specs an empty string.
                var selected = result.Specs.FirstOrDefault(spec =>
                    string.Equals(spec, desiredSpec, StringComparison.OrdinalIgnoreCase)) ??
                    result.Specs.FirstOrDefault() ?? "";
                // Suppresses Spec_Changed, which would otherwise start a second load for the spec
                // set here.
                _updating = true;
                if (updateSpecList || SpecCombo.Items.Count == 0)
                    SpecCombo.ItemsSource = result.Specs;
                SpecCombo.SelectedItem = selected;
                _updating = false;
                _rows = result.Rows
                    .Where(row => string.Equals(row.Spec, selected,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Recent parts and view settings are kept per project folder, so they are reloaded
                // only when the folder changes, and the thumbnail checkbox is set from the saved
                // setting.
                if (!string.Equals(_historyProjectFolder, result.ProjectFolder,
                    StringComparison.OrdinalIgnoreCase))
                {
                    _historyProjectFolder = result.ProjectFolder;
                    _recentParts = new QuickAccessRecentParts(result.ProjectFolder);
                    _viewSettings = new QuickAccessViewSettings(result.ProjectFolder);
                    ShowThumbnailsCheck.IsChecked = _viewSettings.ShowPartThumbnails;
                }
                _loadedDocument = document;
                _loadedProject = project;
                _loadedSpec = selected;
                _needsRefresh = false;

                // If the current category has no rows, the first catalog category with rows is
                // chosen; if none has rows, the category stays as it was.
                if (!_rows.Any(row => QuickAccessCatalog.Classify(row) == _category))
                {
                    _category = QuickAccessCatalog.Categories
                        .FirstOrDefault(definition => _rows.Any(row =>
                            QuickAccessCatalog.Classify(row) == definition.Category))?
                        .Category ?? _category;
                }

                // The size options are built from _rows, so the list is rebuilt before the rows
                // are filtered.
                PopulateSizes();
                ApplyFilters();
                var warning = result.Warnings.Count == 0
                    ? ""
                    : " " + string.Join(" ", result.Warnings);
                StatusText.Text = $"{_rows.Count:n0} parts in {selected}.{warning}";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Only the current load reports its error. Clearing the loaded context disables
                // Insert and makes the next RefreshIfNeeded load again.
                if (!_disposed && version == _version)
                {
                    _loadedDocument = null;
                    _loadedProject = null;
                    _loadedSpec = "";
                    if (updateSpecList)
                    {
                        _updating = true;
                        SpecCombo.ItemsSource = null;
                        _updating = false;
                    }
                    StatusText.Text = ex.Message;
                    EmptyText.Text = "No spec parts are available. Check the project and refresh.";
                }
            }
            finally
            {
                // Only the load that still owns the version ends the loading state; a newer load
                // manages it otherwise.
                if (!_disposed && version == _version)
                {
                    _loading = false;
                    UpdateButtons();
                }
            }
        }

        /// <summary>
        /// The list is always follow routing size, then All sizes, then the options built from the
        /// rows. The selection is restored by value: an earlier follow entry, or no earlier
        /// selection, picks follow routing. An earlier fixed size picks the equivalent nominal
        /// size, or the entry with the same raw size and no nominal size. Failing that, All sizes
        /// is chosen. For example, an earlier All sizes, with no raw or nominal size, is found
        /// again at index 1.
        /// </summary>
        private void PopulateSizes()
        {
            var previous = SizeCombo.SelectedItem as QuickAccessSizeChoice;
            var followLabel = _routingSize == null
                ? "Follow routing size (unavailable)"
                : "Follow routing size · " + FormatRoutingSize(_routingSize);
            var sizes = new List<QuickAccessSizeChoice>
            {
                new QuickAccessSizeChoice(followLabel, null, true),
                new QuickAccessSizeChoice(AllSizes, null)
            };
            sizes.AddRange(QuickAccessSizeOptions.Build(_rows, NominalEquals)
                .Select(option => new QuickAccessSizeChoice(option.Label, option.RawSize, false,
                    option.NominalSize)));

            // Suppresses the SelectionChanged handler, so a single ApplyFilters runs later instead
            // of one per change.
            _updating = true;
            SizeCombo.ItemsSource = sizes;
            SizeCombo.SelectedItem = previous != null && !previous.FollowRouting
                ? sizes.FirstOrDefault(size => !size.FollowRouting &&
                    (previous.NominalSize != null
                        ? QuickAccessSizeMatching.AreEquivalent(size.NominalSize,
                            previous.NominalSize, NominalEquals)
                        : size.NominalSize == null && size.FixedSize == previous.FixedSize)) ??
                  sizes[1]
                : sizes[0];
            _updating = false;
            UpdateRoutingSizeText();
        }

        private bool FollowingRoutingSize =>
            (SizeCombo.SelectedItem as QuickAccessSizeChoice)?.FollowRouting == true;

        /// <summary>
        /// Any non-blank search text switches the palette to searching all sizes, as the routing
        /// text below tells the user.
        /// </summary>
        private bool SearchingAllSizes => !string.IsNullOrWhiteSpace(SearchBox.Text);

        /// <summary>
        /// The routing size limits the results only when follow routing is selected and no search
        /// is typed.
        /// </summary>
        private bool EnforcingRoutingSize =>
            FollowingRoutingSize && !SearchingAllSizes;

        private static string FormatRoutingSize(QuickAccessNominalSize size)
        {
            return QuickAccessSizeOptions.Format(size);
        }

        private static bool NominalEquals(QuickAccessNominalSize left, QuickAccessNominalSize right)
            => QuickAccessNominalDiameterComparison.AreEquivalent(left, right);

        /// <summary>
        /// The routing size is passed only when following it; the search text is passed too, so the
        /// size filter can take a search into account.
        /// </summary>
        private bool MatchesSelectedSize(SpecSearchRow row)
        {
            var selected = SizeCombo.SelectedItem as QuickAccessSizeChoice;
            return QuickAccessCatalog.MatchesSizeFilter(row, selected?.FixedSize, selected?.NominalSize,
                FollowingRoutingSize, FollowingRoutingSize ? _routingSize : null, SearchBox.Text,
                NominalEquals);
        }

        private void UpdateRoutingSizeText()
        {
            RoutingSizeText.Visibility = SearchingAllSizes || FollowingRoutingSize
                ? Visibility.Visible
                : Visibility.Collapsed;
            // A search takes priority in the message, then a missing routing size, then the size
            // the connections are matched against.
            RoutingSizeText.Text = SearchingAllSizes
                ? "Searching all sizes. Clear search to restore the selected size filter."
                : _routingSize == null
                ? "Set a nominal pipe size in Plant 3D to see matching parts."
                : "Connections to/from " + FormatRoutingSize(_routingSize) +
                    ". Plant checks joint rules during placement.";
        }

        /// <summary>
        /// Does nothing when the service reports a value equal to the current one. Otherwise the
        /// size list is rebuilt so the follow entry shows the new size, and rows are re-filtered
        /// only when that entry is selected.
        /// </summary>
        private void RefreshRoutingSize()
        {
            if (_disposed)
                return;
            var size = _routingSizeService.CurrentSize;
            if (Equals(size, _routingSize))
                return;
            _routingSize = size;
            PopulateSizes();
            if (FollowingRoutingSize)
                ApplyFilters();
        }

        private void RoutingSizeChanged()
        {
            // Queued at Background priority, so the refresh runs on the dispatcher thread after
            // pending work.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RefreshRoutingSize));
        }

        private void ApplyFilters()
        {
            // Skipped while combos or search text are being changed in code, and after disposal.
            if (_updating || _disposed)
                return;
            var spec = SpecCombo.SelectedItem as string ?? "";
            var selected = PartsList.SelectedItem as SpecSearchRow;
            UpdateRoutingSizeText();
            // Classify the spec/size subset once; each category is then
            // filtered over its own group.
            var sizeMatches = _rows
                .Where(row => string.Equals(row.Spec, spec, StringComparison.OrdinalIgnoreCase) &&
                    MatchesSelectedSize(row))
                .Select(row => (Row: row, Category: QuickAccessCatalog.Classify(row)))
                .Where(item => item.Category != null);
            var groups = sizeMatches.GroupBy(item => item.Category!.Value)
                .ToDictionary(group => group.Key,
                    group => group.Select(item => item.Row).ToList());
            // Counts before the search text is applied; they decide which category buttons are
            // shown and enabled.
            var sizeCounts = groups.ToDictionary(pair => pair.Key, pair => pair.Value.Count);
            foreach (var definition in QuickAccessCatalog.Categories)
            {
                // With follow routing in force but no routing size known, every category is empty.
                // Otherwise the search filter runs over each category's own rows, with no size
                // passed because the size filter has already been applied.
                _categoryCandidates[definition.Category] = EnforcingRoutingSize &&
                        _routingSize == null
                    ? Array.Empty<SpecSearchRow>()
                    : QuickAccessCatalog.Filter(
                        groups.TryGetValue(definition.Category, out var group)
                            ? group
                            : Enumerable.Empty<SpecSearchRow>(),
                        spec, definition.Category, null, SearchBox.Text);
            }
            var candidates = _categoryCandidates[_category];
            PartsList.ItemsSource = candidates;
            // Keeps the user's selection when it is still listed; otherwise the recent-part
            // history picks one from the candidates.
            if (selected != null && candidates.Contains(selected))
            {
                PartsList.SelectedItem = selected;
            }
            else
            {
                PartsList.SelectedItem = _recentParts.FindAvailable(spec, _category,
                    candidates);
            }
            var categoryLabel = QuickAccessCatalog.Categories
                .First(definition => definition.Category == _category).Label;
            CategoryHeading.Text = $"{categoryLabel} · {candidates.Count:n0}";
            // Checked in order: missing routing size, no rows in the spec, an active search, and
            // finally a plain size mismatch.
            EmptyText.Text = EnforcingRoutingSize && _routingSize == null
                ? "Set the routing size in Plant 3D, or choose a fixed size above."
                : _rows.Count == 0
                ? "No parts were found in this spec. Choose another spec or refresh."
                : SearchingAllSizes
                ? "No " + categoryLabel.ToLowerInvariant() +
                    " match the search in any size."
                : "No " + categoryLabel.ToLowerInvariant() +
                    " match the selected size.";
            EmptyText.Visibility = candidates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var entry in _categoryButtons)
            {
                // The count label shows candidates after the search, and availability uses rows
                // before it.
                var available = sizeCounts.TryGetValue(entry.Key, out var count) && count > 0;
                _categoryAvailable[entry.Key] = available;
                var candidateCount = _categoryCandidates[entry.Key].Count;
                entry.Value.Count.Text = candidateCount.ToString("n0", CultureInfo.CurrentCulture);
                entry.Value.Count.SetResourceReference(TextBlock.ForegroundProperty,
                    entry.Key == _category ? "QaText" : "QaMuted");
                entry.Value.Button.IsEnabled = !_loading && available;
                // The selected category stays visible even without parts, so it never disappears;
                // for example, a search matching none of its 12 rows leaves its button shown,
                // enabled and counting 0.
                entry.Value.Button.Visibility = available || entry.Key == _category
                    ? Visibility.Visible : Visibility.Collapsed;
                entry.Value.Button.SetResourceReference(Control.BackgroundProperty,
                    entry.Key == _category ? "QaSelected" : "QaSurface");
                entry.Value.Button.SetResourceReference(Control.BorderBrushProperty,
                    entry.Key == _category ? "QaAccent" : "QaBorder");
                UpdateCategoryToolTip(entry.Key, entry.Value.Button, spec,
                    _categoryCandidates[entry.Key]);
            }
            UpdateButtons();
        }

        /// <summary>
        /// Saves the thumbnail choice to the settings of the loaded project folder; before any
        /// load, that folder is empty.
        /// </summary>
        private void ShowThumbnails_Click(object sender, RoutedEventArgs e)
        {
            _viewSettings.ShowPartThumbnails = ShowThumbnailsCheck.IsChecked == true;
            _viewSettings.Save();
        }

        /// <summary>
        /// The tooltip text comes from the recent-part history for this spec, category and
        /// candidate list, wrapped at 360 px.
        /// </summary>
        private void UpdateCategoryToolTip(QuickAccessCategory category, Button button,
            string spec, IReadOnlyList<SpecSearchRow> candidates)
        {
            button.ToolTip = new TextBlock
            {
                Text = _recentParts.ToolTip(spec, category, candidates),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360
            };
        }

        /// <summary>
        /// Returns while the InsertButton named in XAML is not yet assigned. Insert needs no
        /// running load, no pending placement, a selected row and an unchanged drawing and project.
        /// </summary>
        private void UpdateButtons()
        {
            if (InsertButton == null)
                return;
            InsertButton.IsEnabled = !_loading && !_placementRequested &&
                PartsList.SelectedItem is SpecSearchRow && CurrentContextMatches();
            RefreshButton.IsEnabled = !_placementRequested;
            // During a load all category buttons are disabled; afterwards each one is enabled from
            // the availability that ApplyFilters stored.
            if (_loading)
            {
                foreach (var button in _categoryButtons.Values)
                    button.Button.IsEnabled = false;
            }
            else
            {
                foreach (var button in _categoryButtons)
                    button.Value.Button.IsEnabled = _categoryAvailable.TryGetValue(button.Key, out var enabled) && enabled;
            }
            InsertButton.Content = PartsList.SelectedItem is SpecSearchRow row &&
                QuickAccessCatalog.Classify(row) == QuickAccessCategory.Pipe
                ? "Route selected pipe"
                : "Insert selected part";
        }
        /// <summary>
        /// The search box is cleared under _updating, so Search_Changed does not filter, and
        /// ApplyFilters runs once afterwards.
        /// </summary>
        private void SelectCategory(QuickAccessCategory category)
        {
            var changed = _category != category;
            _category = category;
            // Switching category clears the search so the new category is not
            // filtered by a query typed for the previous one.
            if (changed)
            {
                _updating = true;
                SearchBox.Clear();
                _updating = false;
            }
            ApplyFilters();
        }

        private void Category_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is QuickAccessCategory category)
            {
                SelectCategory(category);
                // Replaces whatever selection ApplyFilters kept with the part the recent-part
                // history offers for the chosen category.
                PartsList.SelectedItem = _recentParts.FindAvailable(
                    SpecCombo.SelectedItem as string ?? "", category,
                    _categoryCandidates[category]);
            }
        }

        /// <summary>
        /// Handles only the second press of a double-click. Marking it handled keeps the button
        /// from processing that press, and then the history's target part is selected and placed.
        /// </summary>
        private void Category_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2 ||
                !(sender is Button button) ||
                !(button.Tag is QuickAccessCategory category))
            {
                return;
            }
            e.Handled = true;
            if (_disposed || _loading || _placementRequested)
                return;

            SelectCategory(category);
            var spec = SpecCombo.SelectedItem as string ?? "";
            var target = _recentParts.DoubleClickTarget(
                spec, category, _categoryCandidates[category]);
            if (target == null)
                return;
            PartsList.SelectedItem = target;
            RequestPlacement();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Requests the followed active spec or the combo's spec and rebuilds the spec list.
            _ = LoadAsync(FollowSpecCheck.IsChecked == true
                ? _activeSpec.CurrentSpec
                : SpecCombo.SelectedItem as string, true);
        }

        /// <summary>
        /// Choosing a spec other than the active one turns off following. The load keeps the
        /// current spec list.
        /// </summary>
        private void Spec_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_updating || _disposed)
                return;
            var selected = SpecCombo.SelectedItem as string;
            if (selected == null)
                return;
            if (!string.Equals(selected, _activeSpec.CurrentSpec,
                StringComparison.OrdinalIgnoreCase))
            {
                FollowSpecCheck.IsChecked = false;
            }
            _ = LoadAsync(selected, false);
        }

        private void FollowSpec_Click(object sender, RoutedEventArgs e)
        {
            // Turning following on reloads with the active spec; turning it off changes nothing
            // until the next spec choice.
            if (FollowSpecCheck.IsChecked == true)
                _ = LoadAsync(_activeSpec.CurrentSpec, true);
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box raises Search_Changed, which re-filters.
            SearchBox.Clear();
            SearchBox.Focus();
        }

        private void Part_Changed(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void Insert_Click(object sender, RoutedEventArgs e)
        {
            RequestPlacement();
        }

        private void Part_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Ignore right-button double-clicks and double-clicks that began
            // elsewhere (scrollbar, padding) so they cannot insert a part.
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left ||
                !(e.OriginalSource is System.Windows.DependencyObject source) ||
                ItemsControl.ContainerFromElement(PartsList, source) as
                    System.Windows.Controls.ListBoxItem == null)
            {
                return;
            }

            e.Handled = true;
            RequestPlacement();
        }

        private void Part_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
                return;

            RequestPlacement();
            e.Handled = true;
        }

        /// <summary>
        /// Checks, in order, that no load or placement is running and a row is selected, that the
        /// context and spec still match the loaded ones, that the placement service can start, and,
        /// when enforced, that the routing size still matches the row.
        /// </summary>
        private void RequestPlacement()
        {
            if (_disposed || _loading || _placementRequested ||
                !(PartsList.SelectedItem is SpecSearchRow row))
            {
                return;
            }
            // The row's spec must equal the loaded spec, in addition to the drawing and project
            // matching.
            if (!CurrentContextMatches() ||
                !string.Equals(row.Spec, _loadedSpec, StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text =
                    "The drawing, project or spec changed. Refresh before inserting a part.";
                UpdateButtons();
                return;
            }

            string message;
            if (!QuickAccessPlacementService.CanStart(out message))
            {
                StatusText.Text = message;
                return;
            }

            // Snapshot of the state at request time; ContextMatches compares against it for the
            // rest of the placement.
            var version = _version;
            var document = _loadedDocument;
            var project = _loadedProject;
            var sizeChoice = SizeCombo.SelectedItem as QuickAccessSizeChoice;
            var requestedSearch = SearchBox.Text;
            // Read fresh from the service instead of the cached _routingSize, so a size change not
            // yet applied to the palette is still caught.
            var requestedRoutingSize = EnforcingRoutingSize
                ? _routingSizeService.CurrentSize
                : null;
            if (EnforcingRoutingSize && (requestedRoutingSize == null ||
                !QuickAccessCatalog.MatchesRoutingSize(row, requestedRoutingSize, NominalEquals)))
            {
                RefreshRoutingSize();
                StatusText.Text =
                    "The routing size changed or is unavailable. Choose a part matching the current size.";
                return;
            }
            // Given to the placement service, which can call it later. It returns false once a
            // reload, drawing or project switch, selection, size choice, search text, routing size
            // or spec change has happened since the request.
            bool ContextMatches()
            {
                if (_disposed || version != _version ||
                    !ReferenceEquals(document, ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument) ||
                    project != CurrentProject() ||
                    !ReferenceEquals(PartsList.SelectedItem, row) ||
                    !Equals(SizeCombo.SelectedItem, sizeChoice) ||
                    SearchBox.Text != requestedSearch)
                {
                    return false;
                }
                if (requestedRoutingSize != null)
                {
                    var currentSize = _routingSizeService.CurrentSize;
                    if (currentSize == null ||
                        !NominalEquals(requestedRoutingSize, currentSize))
                    {
                        return false;
                    }
                }
                return string.Equals(SpecCombo.SelectedItem as string, row.Spec,
                    StringComparison.OrdinalIgnoreCase);
            }
            // Unchecked, so after the largest int the id wraps to the smallest instead of
            // throwing.
            var requestId = unchecked(_placementRequestId + 1);
            // Applies status only for the newest request, on the dispatcher thread, posting the
            // update when called from another thread. releaseTransport ends the pending placement,
            // and the message is skipped after a reload has bumped the version.
            void UpdatePlacementStatus(string nextMessage, bool releaseTransport)
            {
                void update()
                {
                    if (_disposed || requestId != _placementRequestId)
                        return;
                    if (releaseTransport)
                        _placementRequested = false;
                    if (version == _version)
                        StatusText.Text = nextMessage;
                    UpdateButtons();
                }
                if (Dispatcher.CheckAccess())
                    update();
                else
                    Dispatcher.BeginInvoke(new Action(update));
            }
            _placementRequested = true;
            _placementRequestId = requestId;
            UpdateButtons();
            var transportNotified = false;
            // Captured so the part is remembered in the history of the project it was placed from.
            // The tooltips are refreshed only if that history is still the current one.
            var recentParts = _recentParts;
            void RecentPartActivated()
            {
                recentParts.Remember(row);
                if (_disposed || !ReferenceEquals(recentParts, _recentParts))
                    return;
                foreach (var entry in _categoryButtons)
                {
                    if (_categoryCandidates.TryGetValue(entry.Key, out var candidates))
                    {
                        UpdateCategoryToolTip(entry.Key, entry.Value.Button,
                            _loadedSpec, candidates);
                    }
                }
            }
            // Marks that the service reported the transfer, so the message returned by Request
            // does not overwrite its status.
            void PlacementTransferred(string nextMessage)
            {
                transportNotified = true;
                UpdatePlacementStatus(nextMessage, true);
            }
            try
            {
                // Releases WPF mouse capture held by this palette or one of its children before
                // the request begins.
                var owner = System.Windows.Input.Mouse.Captured as DependencyObject;
                if (owner != null && (ReferenceEquals(owner, this) ||
                    IsAncestorOf(owner)))
                {
                    System.Windows.Input.Mouse.Capture(null);
                }
                var dropMessage = QuickAccessPlacementService.Request(
                    row, PlacementTransferred, ContextMatches,
                    text => UpdatePlacementStatus(text, false),
                    RecentPartActivated);
                // The returned message is shown only if no transfer was reported and no newer
                // request has started.
                if (!transportNotified && requestId == _placementRequestId)
                    StatusText.Text = dropMessage;
            }
            catch (Exception ex)
            {
                // A throwing request releases the pending state so Insert can be used again.
                UpdatePlacementStatus("Placement failed: " + ex.Message, true);
            }
        }

        private void ActiveSpecChanged()
        {
            // Deferred to Background priority; reloads only while shown and following. A hidden
            // palette picks the change up in RefreshIfNeeded when it is shown.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (!_disposed && IsVisible && FollowSpecCheck.IsChecked == true)
                    _ = LoadAsync(_activeSpec.CurrentSpec, true);
            }));
        }

        /// <summary>
        /// Drops the rows at once so parts from the previous drawing are not shown, then reloads
        /// with the active spec at idle priority whatever the follow setting. A hidden palette
        /// reloads when it is shown, since _loadedDocument is now null.
        /// </summary>
        private void DocumentActivated(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
        {
            CancelRead();
            _loadedDocument = null;
            _rows = Array.Empty<SpecSearchRow>();
            ApplyFilters();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_disposed && IsVisible)
                    _ = LoadAsync(_activeSpec.CurrentSpec, true);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void DocumentToBeDestroyed(object sender, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
        {
            // Only closing the drawing the parts were loaded for clears the list; other drawings
            // closing are ignored.
            if (ReferenceEquals(e.Document, _loadedDocument))
            {
                CancelRead();
                _loadedDocument = null;
                _rows = Array.Empty<SpecSearchRow>();
                PartsList.ItemsSource = null;
                ApplyFilters();
            }
        }

        private void SystemVariableChanged(object sender,
            Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            // Only a change of the COLORTHEME system variable re-themes the palette; the work is
            // queued onto the dispatcher.
            if (!string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                return;
            Dispatcher.BeginInvoke(new Action(ApplyTheme));
        }

        private void ApplyTheme()
        {
            if (_disposed)
                return;
            QuickAccessTheme.Apply(this);
            RefreshCategoryIcons();
        }

        /// <summary>
        /// Runs once. _disposed is set first so queued callbacks and late load results bail out,
        /// and CancelRead bumps the version so placement status for an older version no longer
        /// changes the status text. Then each event attached in the constructor is detached.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _thumbnails.Clear();
            CancelRead();
            _themeSubscription.Dispose();
            QuickAccessIconSource.Changed -= RefreshCategoryIcons;
            _routingSizeService.SizeChanged -= RoutingSizeChanged;
            _routingSizeService.Dispose();
            _activeSpec.ActiveSpecChanged -= ActiveSpecChanged;
            _activeSpec.Dispose();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .DocumentActivated -= DocumentActivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .DocumentToBeDestroyed -= DocumentToBeDestroyed;
            Autodesk.AutoCAD.ApplicationServices.Core.Application
                .SystemVariableChanged -= SystemVariableChanged;
            Loaded -= PaletteLoaded;
            Unloaded -= PaletteUnloaded;
            IsVisibleChanged -= PaletteVisibilityChanged;
            SizeChanged -= PaletteSizeChanged;
        }
    }
}
