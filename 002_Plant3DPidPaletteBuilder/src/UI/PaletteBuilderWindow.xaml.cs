/*
 * Hosted in AutoCAD Plant 3D, this window edits a palette configuration built from a scan of the
 * current P&ID project's graphical styles, then saves it, builds a portable package, publishes it
 * or loads it as a live test palette. Loading binds the window to the open project folder and
 * subscribes to the AutoCAD Idle event. The idle handler runs the first scan, renders deferred
 * previews and carries out queued test actions, and only does so while CAD is quiescent and the
 * bound project is still current. A scan fills the symbol list, the key map and two filtered
 * views, then applies a saved or default configuration, which the palette, item and drag-and-drop
 * handlers then edit in place. Save, build, publish and test each copy the header text boxes and
 * renderer settings into the configuration and validate it before writing anything, and unsaved
 * changes are found by comparing a JSON snapshot of the configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Plant3DPidPaletteBuilder.Core;
using Plant3DPidPaletteBuilder.Models;
using Size = System.Windows.Size;

namespace Plant3DPidPaletteBuilder.UI;

public partial class PaletteBuilderWindow : Window
{
    /// <summary>
    /// Full project folder this builder belongs to, with trailing separators trimmed; empty means
    /// no project is bound yet. Every project action compares it with the live project so edits
    /// never reach a different project.
    /// </summary>
    private string _boundProjectPath = "";
    /// <summary>
    /// Created on the first native test update and reused afterwards; its IsActive flag drives the
    /// test buttons and decides whether closing has to wait for the test palette to be removed.
    /// </summary>
    private LivePreviewController? _livePreview;
    /// <summary>
    /// Symbols whose preview was requested while CAD was busy; the idle handler renders up to four
    /// per pass, and the set keeps one entry per symbol however often it is requested.
    /// </summary>
    private readonly HashSet<PidSymbol> _deferredPreviews = new();
    /// <summary>
    /// Set when the window loads and cleared by the first idle pass that finds the bound project
    /// current and CAD quiescent, which then scans and loads the saved configuration.
    /// </summary>
    private bool _initialScanPending;
    /// <summary>
    /// Set through SetBusy during long operations; the idle handler and publishing return at once
    /// while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Guards the idle handler against being entered again while a pass is still running, for
    /// example while it shows a message box.
    /// </summary>
    private bool _handlingIdle;
    /// <summary>
    /// Marks that removing the test palette failed while another project was open, so later idle
    /// passes stop queuing the same Stop automatically; ending the test by hand or a successful
    /// update clears it.
    /// </summary>
    private bool _projectCleanupFailed;
    /// <summary>
    /// Set by Shutdown so the closing handler neither asks about unsaved changes nor cancels the
    /// close.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// At most one queued test action, run by the next idle pass in which CAD is quiescent; while
    /// it is not None the test buttons stay disabled so a second action cannot be queued over it.
    /// </summary>
    private PreviewAction _pendingPreviewAction;
    /// <summary>
    /// Earliest UTC time at which the publish location boxes are read again; each read pushes it
    /// two seconds ahead, so idle passes do not query the palette settings every time.
    /// </summary>
    private DateTime _nextLocationRefreshUtc;

    /// <summary>
    /// Update reloads the test palette, Stop removes it, and Close removes it and then closes the
    /// window.
    /// </summary>
    private enum PreviewAction { None, Update, Stop, Close }

    /// <summary>
    /// The whole configuration is serialized and compared with the snapshot taken when it was
    /// applied or saved. A null snapshot, meaning nothing has been applied yet, counts as no
    /// changes.
    /// </summary>
    private bool HasUnsavedChanges =>
        _configBaseline is not null &&
        _configBaseline != JsonSerializer.Serialize(_config);

    /// <summary>
    /// Returns true when the caller may go on: no changes, the user chose No, or the user chose Yes
    /// and the save succeeded. Cancel, closing the box (its default is Cancel), or a failed save
    /// return false so the close or load is abandoned.
    /// </summary>
    private bool ConfirmSaveChanges(string action)
    {
        if (!HasUnsavedChanges) return true;
        MessageBoxResult result = MessageBox.Show(this,
            "Save changes before " + action + "?\n\n" + ConfigurationPath + "\n\n" +
            "Yes: save the project configuration.\n" +
            "No: discard the unsaved changes.\n" +
            "Cancel: return to the builder.",
            "Unsaved palette configuration",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
            MessageBoxResult.Cancel);
        if (result == MessageBoxResult.Cancel) return false;
        return result == MessageBoxResult.No ||
               (result == MessageBoxResult.Yes && SaveProjectConfig(false));
    }
    /// <summary>
    /// Style names or symbol keys, compared without regard to case, waiting to be added to a
    /// palette once a scan exists; AddSeedSelection empties it after use.
    /// </summary>
    private readonly HashSet<string> _seedKeys;
    /// <summary>
    /// One renderer shared by previews, builds, publishing and the live test; its margin and line
    /// weight are re-read from the text boxes before each use.
    /// </summary>
    private readonly IconRenderer _renderer = new();
    /// <summary>
    /// Replaced, not cleared, on every scan, so the grids' views are rebuilt over the new list each
    /// time.
    /// </summary>
    private ObservableCollection<PidSymbol> _symbols = new();
    private ICollectionView? _symbolView;
    private ICollectionView? _iconView;
    /// <summary>
    /// Symbols by Key, ignoring case; used to resolve palette items back to project styles for
    /// previews, display names, statuses and validation.
    /// </summary>
    private IReadOnlyDictionary<string, PidSymbol> _symbolMap = new Dictionary<string, PidSymbol>();
    /// <summary>
    /// Null until a scan succeeds; saving, loading, building, publishing and testing return early
    /// or are disabled until it is set.
    /// </summary>
    private ProjectScanResult? _scan;
    /// <summary>
    /// File the current configuration came from, or null for a default one; compared with the
    /// project path to describe where a save will go.
    /// </summary>
    private string? _loadedConfigPath;
    private string? _configBaseline;
    /// <summary>
    /// Class path chosen in the tree; the root node's tag is an empty string, which switches the
    /// class filter off.
    /// </summary>
    private string? _classPathFilter;
    private BuilderConfig _config = new();
    /// <summary>
    /// Pointer position, in the source control's coordinates, at the last mouse press; a drag
    /// starts only after the pointer moves the system minimum distance away from it.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Control and item of a press on an already selected item in a multi-selection; the mouse-up
    /// handler reduces the selection to that item if no drag took place.
    /// </summary>
    private ItemsControl? _pressedSelector;
    private object? _pressedSelectedItem;
    /// <summary>
    /// Exists only while RunPaletteDrag runs; the drag-over handler treats its presence as proof
    /// that the drag started inside this window.
    /// </summary>
    private PaletteDragAdorner? _dragAdorner;
    private DragDropEffects _dragEffects;
    /// <summary>
    /// Width to restore when the class tree is shown again, remembered each time it is hidden.
    /// </summary>
    private GridLength _expandedClassTreeWidth = new(180);
    /// <summary>
    /// Control whose row received the last left-button press; only that control may start a drag,
    /// and a mouse-up or a finished drag clears it.
    /// </summary>
    private ItemsControl? _dragSelector;
    /// <summary>
    /// True while DoDragDrop runs; it blocks a second drag and keeps the idle handler from changing
    /// controls in the middle of a drag.
    /// </summary>
    private bool _paletteDragActive;

    /// <summary>
    /// Seed keys are copied into a set that ignores case; nothing touches the project until Loaded
    /// fires.
    /// </summary>
    public PaletteBuilderWindow(IEnumerable<string>? seedKeys = null)
    {
        InitializeComponent();
        _seedKeys = new HashSet<string>(seedKeys ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        Loaded += OnLoaded;
        Closing += OnBuilderClosing;
        Closed += OnBuilderClosed;
    }

    //region configuration location

    private string? ConfigurationPath
    {
        // Null when no project is bound, which disables the copy and open-folder buttons.
        get
        {
            return string.IsNullOrWhiteSpace(_boundProjectPath)
                ? null
                : BuilderConfigStore.ProjectConfigPath(_boundProjectPath);
        }
    }

    /// <summary>
    /// Picks one of four source texts: no project, a new unsaved configuration, loaded from the
    /// project file, or imported from another file. Example: a configuration loaded from a file on
    /// the desktop shows "Imported from" with that file's path, while saving still targets the
    /// project file.
    /// </summary>
    private void RefreshConfigurationLocation()
    {
        string? path = ConfigurationPath;
        ConfigurationPathBox.Text = path ?? "Open a Plant project to locate its configuration.";
        CopyConfigurationPathButton.IsEnabled = OpenConfigurationFolderButton.IsEnabled = path != null;
        // Both paths pass through GetFullPath and are compared ignoring case, so a differently
        // written path to the same file still counts as the project file.
        string source = path == null
            ? "No project is bound to this builder."
            : _loadedConfigPath == null
                ? "New configuration. Save Configuration creates the project file shown above."
                : string.Equals(Path.GetFullPath(_loadedConfigPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)
                    ? "Loaded from the project configuration. Save Configuration updates the file shown above."
                    : "Imported from: " + _loadedConfigPath + " — Save Configuration writes to the project file shown above.";
        ConfigurationSourceText.Text = source;
        ConfigurationSourceText.ToolTip = source;
    }

    /// <summary>
    /// Clipboard failures go to ShowError and do not escape the click handler.
    /// </summary>
    private void CopyConfigurationPath_Click(object sender, RoutedEventArgs e)
    {
        string? path = ConfigurationPath;
        if (path is null) return;
        try
        {
            System.Windows.Clipboard.SetText(path);
            StatusText.Text = "Configuration path copied.";
        }
        catch (Exception ex) { ShowError("Copy configuration path failed", ex); }
    }

    /// <summary>
    /// The folder is opened through the shell; a folder that does not exist yet gives a status hint
    /// instead of an error, since the first save creates it.
    /// </summary>
    private void OpenConfigurationFolder_Click(object sender, RoutedEventArgs e)
    {
        string? path = ConfigurationPath;
        if (path is null) return;
        try
        {
            string folder = Path.GetDirectoryName(path)!;
            if (!Directory.Exists(folder))
            {
                StatusText.Text = "The configuration folder does not exist yet. Save Configuration to create it: " + folder;
                return;
            }
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex) { ShowError("Open configuration folder failed", ex); }
    }

    //endregion

    //region live project test

    private void InitializeLivePreview()
    {
        // The project is bound once here; if none was open, the idle handler binds the first
        // project it sees while the initial scan is still pending.
        _boundProjectPath = CurrentProjectPath();
        _initialScanPending = true;
        // Removed again in OnBuilderClosed, so a closed window stops receiving Idle.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnCadIdle;
        TestStatusText.Text = "Waiting for Plant 3D to finish the current command...";
    }

    /// <summary>
    /// Normalizes the open project's folder so plain string comparison works. Example:
    /// "C:\Projects\Alpha\" becomes "C:\Projects\Alpha". No project, an empty path or any exception
    /// all give "", which callers treat as no project.
    /// </summary>
    private static string CurrentProjectPath()
    {
        try
        {
            string? path = Autodesk.ProcessPower.PlantInstance.PlantApplication
                .CurrentProject?.ProjectFolderPath;
            return string.IsNullOrWhiteSpace(path) ? "" :
                Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch { return ""; }
    }

    /// <summary>
    /// False while nothing is bound, so an unbound builder never counts as being on its project.
    /// </summary>
    private bool ProjectIsCurrent()
    {
        return !string.IsNullOrWhiteSpace(_boundProjectPath) &&
            string.Equals(_boundProjectPath, CurrentProjectPath(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Quiescent means either there is no active document or its editor is quiescent, and CMDACTIVE
    /// is zero as well. Any exception reports not idle, so callers postpone their work rather than
    /// run it during a command.
    /// </summary>
    private static bool CadIsIdle()
    {
        try
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            return (doc == null || doc.Editor.IsQuiescent) &&
                Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .GetSystemVariable("CMDACTIVE")) == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs on every AutoCAD idle pass. It keeps button states in step with the project and command
    /// state, and does its real work (the first scan, deferred previews, queued test actions) only
    /// when the bound project is current and CAD is quiescent.
    /// </summary>
    private void OnCadIdle(object? sender, EventArgs e)
    {
        // Skipped during busy operations, drags and nested calls, so controls are not re-enabled
        // halfway through those.
        if (_handlingIdle || _busy || _paletteDragActive) return;
        _handlingIdle = true;
        try
        {
            // Throttled inside to one read every two seconds.
            RefreshPublishLocations();
            // Covers a window that opened before any project; it binds late, on the first pass
            // that finds a project.
            if (_initialScanPending && string.IsNullOrWhiteSpace(_boundProjectPath))
            {
                _boundProjectPath = CurrentProjectPath();
                RefreshConfigurationLocation();
            }
            bool current = ProjectIsCurrent();
            bool idle = CadIsIdle();
            bool active = _livePreview?.IsActive ?? false;
            // Project actions need the bound project, a quiescent CAD and an empty queue; the
            // end-test button ignores the project so a test palette can be removed from anywhere.
            ProjectActions.IsEnabled = current && idle && _pendingPreviewAction == PreviewAction.None;
            Tabs.IsEnabled = current;
            GroupNameBox.IsEnabled = VersionBox.IsEnabled = current;
            TestPaletteButton.IsEnabled = current && _scan != null && !active && _pendingPreviewAction == PreviewAction.None;
            UpdateTestButton.IsEnabled = current && active && _pendingPreviewAction == PreviewAction.None;
            EndTestButton.IsEnabled = active && _pendingPreviewAction == PreviewAction.None;

            // On another project, a queued Update is dropped because it needs the bound project.
            // An active test palette gets a Stop queued unless the last cleanup failed or another
            // action is waiting. A queued Close stays queued.
            if (!current)
            {
                if (_pendingPreviewAction == PreviewAction.Update)
                    _pendingPreviewAction = PreviewAction.None;
                if (active && !_projectCleanupFailed && _pendingPreviewAction == PreviewAction.None)
                    _pendingPreviewAction = PreviewAction.Stop;
                TestStatusText.Text = string.IsNullOrWhiteSpace(_boundProjectPath)
                    ? "Open a Plant project to start building a palette."
                    : "Project changed. Return to the builder's project to continue; your draft is retained.";
            }

            // Button states above are refreshed on every pass; everything below waits until no
            // command runs.
            if (!idle) return;
            // The first scan loads the saved project configuration, unlike the manual Scan button,
            // which keeps the draft.
            if (_initialScanPending && current)
            {
                _initialScanPending = false;
                ScanProject(true);
                TestStatusText.Text = "Native palette test is off.";
            }
            // Four previews per pass keeps each idle pass short. The snapshot lets entries be
            // removed from the set while the loop runs.
            if (current)
                foreach (var symbol in _deferredPreviews.Take(4).ToArray())
                {
                    _deferredPreviews.Remove(symbol);
                    GeneratePreview(symbol);
                }
            // The queue is emptied before running the action, so a failing action is not retried
            // on every later idle pass.
            var action = _pendingPreviewAction;
            _pendingPreviewAction = PreviewAction.None;
            if (action == PreviewAction.None) return;
            try
            {
                SetBusy(true);
                if (action == PreviewAction.Update) UpdateNativeTest();
                else
                {
                    _livePreview?.Stop();
                    _projectCleanupFailed = false;
                    TestStatusText.Text = current ? "Native palette test ended. Placed objects remain in the drawing."
                        : "Test palette removed after the project change. Your builder draft is retained.";
                    // Calling Close raises the closing handler again, now that the test palette
                    // has been stopped.
                    if (action == PreviewAction.Close) Close();
                }
            }
            catch (Exception ex)
            {
                // A failure while another project is open sets the flag that stops the idle
                // handler from queuing the same Stop again.
                if (!current) _projectCleanupFailed = true;
                TestStatusText.Text = "Test failed. " + ex.Message;
                ShowError("Native palette test", ex);
            }
            finally { SetBusy(false); }
        }
        finally { _handlingIdle = false; }
    }

    /// <summary>
    /// Requires the bound project and a P&amp;ID drawing registered in it, meaning GetDrawingId
    /// returns a positive id. It scans again instead of using the cached map so the test shows the
    /// project's current styles, stops on any validation error by showing the validation tab,
    /// reuses one controller per window, passes the selected palette's id and minimizes the window
    /// so the palettes in Plant 3D can be seen.
    /// </summary>
    private void UpdateNativeTest()
    {
        if (!ProjectIsCurrent())
            throw new InvalidOperationException("Return to the builder's project before testing.");
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication
            .CurrentProject?.ProjectParts["PnId"];
        if (document == null || project == null ||
            project.DataLinksManager.GetDrawingId(document.Database) <= 0)
            throw new InvalidOperationException("Open a registered P&ID test drawing in this project first.");
        UpdateConfigHeader();
        UpdateRendererSettings();
        // Keys are matched ignoring case; two scanned symbols with the same key make ToDictionary
        // throw, and the idle handler reports that as a failed test.
        var symbols = PidProjectScanner.Scan(true).Symbols.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
        var issues = PaletteValidator.Validate(_config, symbols, null);
        ValidationGrid.ItemsSource = issues;
        if (issues.Any(i => i.Severity == ValidationSeverity.Error))
        {
            Tabs.SelectedItem = ValidationTab;
            throw new InvalidOperationException("Resolve the validation errors before testing the palette.");
        }
        _livePreview ??= new LivePreviewController(_boundProjectPath, _renderer);
        _livePreview.Update(_config, symbols,
            (PaletteList.SelectedItem as PaletteConfig)?.Id);
        _projectCleanupFailed = false;
        TestStatusText.Text = "Native test palette loaded at " + DateTime.Now.ToString("HH:mm:ss") +
            ". Click Update test palette after builder changes.";
        StatusText.Text = "Use the RK Preview tabs in Plant 3D Tool Palettes (Ctrl+3).";
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Only queues the update; the next idle pass with a quiescent CAD runs it, so a click during a
    /// command does not interrupt that command.
    /// </summary>
    private void TestPalette_Click(object sender, RoutedEventArgs e)
    {
        if (!ProjectIsCurrent() || _pendingPreviewAction != PreviewAction.None) return;
        _pendingPreviewAction = PreviewAction.Update;
        TestStatusText.Text = "Test update queued. Finish or cancel the current Plant 3D command.";
    }

    /// <summary>
    /// Clears the failed-cleanup flag so the stop is tried again, and replaces whatever action was
    /// queued before.
    /// </summary>
    private void EndTest_Click(object sender, RoutedEventArgs e)
    {
        _projectCleanupFailed = false;
        _pendingPreviewAction = PreviewAction.Stop;
        TestStatusText.Text = "End test queued. Finish or cancel the current Plant 3D command.";
    }

    //endregion

    //region builder close

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// With no active test palette the close only needs the save prompt. With one, the close is
    /// cancelled and re-queued as a Close action, so the idle handler removes the test palette
    /// first and then closes the window.
    /// </summary>
    private void OnBuilderClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_shuttingDown) return;
        if (_livePreview?.IsActive != true) {
            if (!ConfirmSaveChanges("closing"))
                e.Cancel = true;
            return;
        }
        e.Cancel = true;
        _pendingPreviewAction = PreviewAction.Close;
        TestStatusText.Text = "Closing after the current command finishes and the test palette is removed.";
    }

    /// <summary>
    /// Without this the static Idle event would keep calling into the closed window.
    /// </summary>
    private void OnBuilderClosed(object? sender, EventArgs e) =>
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnCadIdle;

    /// <summary>
    /// The project is bound first so the publish and configuration boxes are filled from it.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        InitializeLivePreview();
        RefreshPublishLocations(true);
        RefreshConfigurationLocation();
    }

    /// <summary>
    /// Ignored when another project is open. The names are kept as seeds and applied at once if a
    /// scan exists, otherwise at the end of the first scan.
    /// </summary>
    public void AddSelection(IEnumerable<string> styleNames)
    {
        if (!ProjectIsCurrent()) return;
        foreach (var name in styleNames) _seedKeys.Add(name);
        if (_scan != null) AddSeedSelection();
    }

    /// <summary>
    /// Marks the shutdown so the closing handler lets the close go through. The test palette is
    /// stopped only when CAD is idle, failures are written to the command line, and the window is
    /// closed in every case.
    /// </summary>
    public void Shutdown()
    {
        _shuttingDown = true;
        try
        {
            if (CadIsIdle())
                _livePreview?.Stop();
        }
        catch (Exception ex)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                .Editor.WriteMessage("\nRK Preview cleanup will be retried on the next test: " + ex.Message);
        }
        finally { Close(); }
    }

    //endregion

    private void UpdateRendererSettings()
    {
        // Both values are parsed with the invariant culture, so "0.1" works and "0,1" fails; text
        // that does not parse leaves the renderer's previous value in place.
        if (double.TryParse(MarginBox.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double margin)) _renderer.MarginFraction = margin;
        if (double.TryParse(LineWeightBox.Text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double weight)) _renderer.LineWeight = weight;
    }

    //region publish/update

    private void RefreshPublishLocations(bool force = false)
    {
        // Unless forced, reads are at most one every two seconds. The project location is read
        // outside the try, so only a failure reading the shared location is shown in its box.
        if (!force && DateTime.UtcNow < _nextLocationRefreshUtc) return;
        _nextLocationRefreshUtc = DateTime.UtcNow.AddSeconds(2);
        PublishLocationBox.Text = Plant3DToolkit.ToolPalettes.SharedToolPaletteSettings.GetProjectPaletteLocation(_boundProjectPath);
        try
        {
            string sharedLocation = Plant3DToolkit.ToolPalettes.SharedToolPaletteSettings.GetSharedLocation();
            SharedLocationBox.Text = string.IsNullOrWhiteSpace(sharedLocation) ? "Not configured" : sharedLocation;
        }
        catch (Exception ex)
        {
            SharedLocationBox.Text = "Unable to read Shared Location";
            SharedLocationBox.ToolTip = ex.Message;
        }
    }

    private void PaletteSettings_Click(object sender, RoutedEventArgs e)
    {
        // Runs the settings command in the active document; the trailing space ends the command
        // like Enter. Nothing happens when no document is open.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
            .SendStringToExecute("_P3DUTIL_SETTINGS ", true, false, false);
    }

    private void Publish_Click(object sender, RoutedEventArgs e) => PublishPalettes(company: false, sender, e);

    private void PublishCompany_Click(object sender, RoutedEventArgs e) => PublishPalettes(company: true, sender, e);

    /// <summary>
    /// Writes the palette set to the shared location for company palettes or to the project's
    /// publish root. In order: pick the root, scan again, validate, confirm, build into a new
    /// temporary folder, hand that folder to the publisher, log the result and save the project
    /// configuration. The temporary folder is deleted in the finally block whether publishing
    /// worked or not.
    /// </summary>
    private void PublishPalettes(bool company, object sender, RoutedEventArgs e)
    {
        if (_scan == null || !ProjectIsCurrent() || !CadIsIdle() || _busy) return;
        string? tempFolder = null;
        try
        {
            RefreshPublishLocations(true);
            string root = company
                ? Plant3DToolkit.ToolPalettes.SharedToolPaletteSettings.GetSharedLocation()
                : Plant3DToolkit.ToolPalettes.SharedToolPaletteSettings.GetProjectPublishRoot(_boundProjectPath);
            // An empty root means nothing is configured; the user may open the settings command
            // instead, and publishing stops either way.
            if (string.IsNullOrWhiteSpace(root))
            {
                if (MessageBox.Show(this,
                    "No Shared Location has been configured.\n\nConfigure a Shared Location in GarmeVia Settings before publishing Tool Palettes.\n\nOpen Settings?",
                    "Publish Tool Palettes", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    PaletteSettings_Click(sender, e);
                return;
            }

            // A fresh scan, so the package reflects the project as it is now rather than the last
            // scan in this window.
            var symbols = PidProjectScanner.Scan(true).Symbols
                .ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
            UpdateConfigHeader();
            UpdateRendererSettings();
            RunValidation(symbols: symbols);
            // RunValidation places its issues in the grid, so the grid's source is read back here
            // as the validation result.
            if (ValidationGrid.ItemsSource is IEnumerable<ValidationIssue> issues &&
                issues.Any(x => x.Severity == ValidationSeverity.Error))
            {
                Tabs.SelectedItem = ValidationTab;
                StatusText.Text = "Publish stopped. Resolve the validation errors shown first.";
                return;
            }

            string publicationRoot = Path.Combine(root, "ToolPalettes");
            string audience = company ? "COMPANY PALETTES — available across all projects" : "THIS PROJECT ONLY";
            if (MessageBox.Show(this,
                $"Publish version {_config.PaletteVersion} ({_config.Palettes.Count} palettes) for {audience}:\n\n" +
                $"{publicationRoot}\n\nThis replaces the entire palette set at this location. The five latest backups are retained. Continue?",
                "Publish Tool Palettes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            SetBusy(true, "Building and validating Tool Palettes for publishing...");
            // For a project publish the project folder must exist and the publish root is created
            // if missing; the shared root is not created here.
            if (!company)
            {
                if (!Directory.Exists(_boundProjectPath))
                    throw new DirectoryNotFoundException("The current project folder is unavailable.");
                Directory.CreateDirectory(root);
            }
            // The GUID gives each publish its own staging folder, so a leftover folder from an
            // earlier run never mixes into a new build.
            tempFolder = Path.Combine(Path.GetTempPath(),
                "GarmeVia-PalettePublish-" + Guid.NewGuid().ToString("N"));
            new PortablePaletteBuilder(_renderer).Build(_config, symbols, tempFolder, false);
            var publication = new SharedPalettePublisher().Publish(tempFolder, root);
            LogPalettePublication($"Published version {publication.Version}: {publication.PublishFolder}; palettes: {publication.PaletteCount}; tools: {publication.ItemCount}; backup: {publication.BackupFolder ?? "none"}; cleanup warning: {publication.CleanupWarning ?? "none"}");
            // Saving runs after a successful publish; if it fails the publish still stands, and
            // the failure is only logged and mentioned in the final message.
            bool configSaved = SaveProjectConfig(false);
            if (!configSaved)
                LogPalettePublication("Publication succeeded, but the project's working configuration could not be saved.");
            StatusText.Text = "Tool Palette published successfully. Version: " +
                publication.Version + " · " + publication.PublishFolder;
            MessageBox.Show(this,
                $"Tool Palette published successfully.\n\nVersion: {publication.Version}\nLocation:\n{publication.PublishFolder}\n\n" +
                (configSaved ? "" : "The project configuration could not be saved. A configuration copy is included in the publication.\n\n") +
                (publication.CleanupWarning == null ? "" : "Backup cleanup needs attention: " + publication.CleanupWarning + "\n\n") +
                "Clients check for updates while Plant 3D is idle. Restart Plant 3D if the new palettes are not visible. PROJECTAWARE mode requires separate path configuration.",
                "Publish Tool Palettes", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LogPalettePublication("Publish failed: " + ex);
            ShowError("Publish failed", ex);
        }
        finally
        {
            SetBusy(false);
            if (tempFolder != null)
                try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); } catch { }
        }
    }

    /// <summary>
    /// Appends one line with an ISO 8601 timestamp to the publishing log in the project's
    /// diagnostics folder; any failure is swallowed so logging never stops a publish.
    /// </summary>
    private void LogPalettePublication(string message)
    {
        try
        {
            string folder = Path.Combine(_boundProjectPath,
                "Related Files", "GarmeVia", "PID Palette Builder", "Diagnostics");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "palette-publishing.log"),
                DateTimeOffset.Now.ToString("O") + " [ToolPalette] " + message + Environment.NewLine);
        }
        catch { }
    }

    //endregion
    private void Scan_Click(object sender, RoutedEventArgs e) => ScanProject(false);

    /// <summary>
    /// loadExisting is true only for the first scan; manual rescans keep the current draft and only
    /// rebind it. The scan needs the bound project and a quiescent CAD.
    /// </summary>
    private void ScanProject(bool loadExisting)
    {
        if (!ProjectIsCurrent() || !CadIsIdle()) return;
        SetBusy(true, "Scanning P&ID Project Setup and projSymbolStyle.dwg...");
        try
        {
            _scan = PidProjectScanner.Scan(true);
            // Each scan makes a new collection, so both views are rebuilt: the default view,
            // filtered by FilterSymbol, feeds the symbol grid, and a separate ListCollectionView
            // with its own filter feeds the icon grid, so the two tabs filter the same list
            // independently.
            _symbols = new ObservableCollection<PidSymbol>(_scan.Symbols);
            // Keys are unique ignoring case; a duplicate makes ToDictionary throw, and the scan
            // then fails with an error.
            _symbolMap = _symbols.ToDictionary(x => x.Key, StringComparer.OrdinalIgnoreCase);
            _symbolView = CollectionViewSource.GetDefaultView(_symbols);
            _symbolView.Filter = FilterSymbol;
            _iconView = new ListCollectionView(_symbols) { Filter = FilterIcon };
            SymbolGrid.ItemsSource = _symbolView;
            IconGrid.ItemsSource = _iconView;
            BuildClassTree();
            BuildStyleFilter();
            // The loaded path is recorded after ApplyConfig so the source text reports the project
            // file.
            if (loadExisting && BuilderConfigStore.Exists(_scan.ProjectPath))
            {
                ApplyConfig(BuilderConfigStore.Load(BuilderConfigStore.ProjectConfigPath(_scan.ProjectPath)));
                _loadedConfigPath = BuilderConfigStore.ProjectConfigPath(_scan.ProjectPath);
            }
            else if (_config.Palettes.Count == 0)
            {
                ApplyConfig(CreateDefaultConfig(_scan));
            }
            else RefreshBindings();
            RefreshConfigurationLocation();
            // These run after ApplyConfig has taken its snapshot, so a loaded configuration whose
            // stored project name or path differs from the scan counts as unsaved.
            _config.ProjectName = _scan.ProjectName;
            _config.ProjectPath = _scan.ProjectPath;
            ProjectText.Text = $"Current project: {_scan.ProjectName}   ·   {_symbols.Count:n0} graphical styles   ·   {_scan.SymbolDwgPath}";
            // Seeds are added first so statuses and validation include them.
            AddSeedSelection();
            RefreshItemStatuses();
            RunValidation();
            StatusText.Text = $"Scan complete: {_symbols.Count:n0} Graphical Styles found.";
        }
        catch (Exception ex) { ShowError("Project scan failed", ex); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Example: a project named "Alpha" gets group "Alpha P&amp;ID", version "1.0" and one palette,
    /// "01 - Common".
    /// </summary>
    private static BuilderConfig CreateDefaultConfig(ProjectScanResult scan) => new()
    {
        ProjectName = scan.ProjectName,
        ProjectPath = scan.ProjectPath,
        PaletteGroup = scan.ProjectName + " P&ID",
        PaletteVersion = "1.0",
        Palettes = { new PaletteConfig { Name = "01 - Common" } }
    };

    /// <summary>
    /// At least one palette is guaranteed before the snapshot is taken, so an added default palette
    /// does not count as an unsaved change.
    /// </summary>
    private void ApplyConfig(BuilderConfig config)
    {
        _config = config;
        if (_config.Palettes.Count == 0) _config.Palettes.Add(new PaletteConfig { Name = "01 - Common" });
        GroupNameBox.Text = _config.PaletteGroup;
        VersionBox.Text = _config.PaletteVersion;
        RefreshBindings();
        _configBaseline = JsonSerializer.Serialize(_config);
    }

    private void RefreshBindings()
    {
        // Clearing the source first makes the list read the collection again even when the same
        // instance is assigned.
        PaletteList.ItemsSource = null;
        PaletteList.ItemsSource = _config.Palettes;
        // Keeps the selection in range: -1 becomes 0, and an index past the end becomes the last
        // palette.
        if (_config.Palettes.Count > 0)
            PaletteList.SelectedIndex = Math.Max(0, Math.Min(PaletteList.SelectedIndex, _config.Palettes.Count - 1));
    }

    /// <summary>
    /// A symbol is shown only if it passes all three filters: the search text in any of five
    /// fields, the class path, and the style. The class check accepts the chosen path or any path
    /// below it, by prefix plus " / ". Example: "Equipment" matches "Equipment" and "Equipment /
    /// Pumps" but not "Equipment Tags".
    /// </summary>
    private bool FilterSymbol(object value)
    {
        if (value is not PidSymbol s) return false;
        string search = SearchBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(search) &&
            !Contains(s.StyleName, search) && !Contains(s.ClassName, search) &&
            !Contains(s.ClassDisplayName, search) && !Contains(s.BlockName, search) &&
            !Contains(s.ClassPath, search)) return false;
        if (!string.IsNullOrWhiteSpace(_classPathFilter) &&
            !string.Equals(s.ClassPath, _classPathFilter, StringComparison.CurrentCultureIgnoreCase) &&
            !s.ClassPath.StartsWith(_classPathFilter + " / ", StringComparison.CurrentCultureIgnoreCase)) return false;
        string selected = StyleFilter.SelectedItem as string ?? "All styles";
        // The style filter tests containment, not equality, so choosing a style also shows styles
        // whose names contain it.
        return selected == "All styles" || s.StyleName.IndexOf(selected, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    /// <summary>
    /// The value must not be null; a culture-aware, case-insensitive substring test.
    /// </summary>
    private static bool Contains(string value, string search) =>
        value.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;

    /// <summary>
    /// The icon tab has only a search box; an empty search shows every symbol.
    /// </summary>
    private bool FilterIcon(object value)
    {
        if (value is not PidSymbol s) return false;
        string search = IconSearchBox.Text.Trim();
        return string.IsNullOrWhiteSpace(search) ||
               Contains(s.ClassDisplayName, search) || Contains(s.ClassName, search) ||
               Contains(s.StyleName, search) || Contains(s.BlockName, search) || Contains(s.ClassPath, search);
    }

    /// <summary>
    /// Only the icon view is refreshed here; the symbol grid refreshes through Filter_Changed.
    /// </summary>
    private void IconSearchBox_TextChanged(object sender, TextChangedEventArgs e) => _iconView?.Refresh();

    /// <summary>
    /// Each distinct class path is split on " / " and walked from the root, reusing a node whose
    /// header matches ignoring case at each level. Every node's tag holds the path up to that node,
    /// which becomes the filter. Example: "Equipment / Pumps" yields "Equipment" tagged "Equipment"
    /// and a child "Pumps" tagged "Equipment / Pumps".
    /// </summary>
    private void BuildClassTree()
    {
        ClassTree.Items.Clear();
        var all = new TreeViewItem { Header = "All classes", Tag = string.Empty, IsExpanded = true };
        ClassTree.Items.Add(all);
        foreach (string path in _symbols.Select(x => x.ClassPath).Distinct(StringComparer.CurrentCultureIgnoreCase)
                                      .OrderBy(x => x))
        {
            ItemsControl parent = all;
            string current = string.Empty;
            foreach (string part in path.Split(new[] { " / " }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = string.IsNullOrEmpty(current) ? part : current + " / " + part;
                var child = parent.Items.OfType<TreeViewItem>().FirstOrDefault(
                    x => string.Equals(x.Header?.ToString(), part, StringComparison.CurrentCultureIgnoreCase));
                if (child == null)
                {
                    child = new TreeViewItem { Header = part, Tag = current };
                    parent.Items.Add(child);
                }
                parent = child;
            }
        }
        // Selecting the root raises the tree's selection event, which resets the class filter and
        // refreshes the count.
        all.IsSelected = true;
    }

    private void BuildStyleFilter()
    {
        StyleFilter.Items.Clear();
        StyleFilter.Items.Add("All styles");
        // Sorting comes before Distinct, so when names differ only in case the first spelling in
        // sort order is kept.
        foreach (string name in _symbols.Select(x => x.StyleName).OrderBy(x => x)
                                      .Distinct(StringComparer.CurrentCultureIgnoreCase)) StyleFilter.Items.Add(name);
        StyleFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// Refreshes the symbol view and reports the visible count, e.g. "12 of 340 styles ·
    /// Equipment". The count text may not exist yet, so the method stops after the refresh in that
    /// case.
    /// </summary>
    private void Filter_Changed(object sender, EventArgs e)
    {
        _symbolView?.Refresh();
        if (VisibleCountText == null) return;
        string classFilter = string.IsNullOrWhiteSpace(_classPathFilter) ? "All classes" : _classPathFilter;
        VisibleCountText.Text = _symbolView == null
            ? classFilter
            : $"{_symbolView.Cast<object>().Count():n0} of {_symbols.Count:n0} styles · {classFilter}";
    }

    private void ClassTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The root's tag is an empty string, so choosing "All classes" turns the class filter off.
        _classPathFilter = (e.NewValue as TreeViewItem)?.Tag as string;
        Filter_Changed(sender, EventArgs.Empty);
    }

    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // Each reset raises its own change event, and the tree selection last refreshes the count.
        SearchBox.Text = "";
        StyleFilter.SelectedIndex = 0;
        if (ClassTree.Items.Count > 0) ((TreeViewItem)ClassTree.Items[0]).IsSelected = true;
    }

    /// <summary>
    /// Adds the selected grid rows to the selected palette and switches to the palettes tab to show
    /// them.
    /// </summary>
    private void AddSelected_Click(object sender, RoutedEventArgs e)
    {
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        AddSymbols(palette, SymbolGrid.SelectedItems.OfType<PidSymbol>());
        PaletteList.SelectedItem = palette;
        Tabs.SelectedItem = PalettesTab;
    }

    /// <summary>
    /// Skips symbols the palette already holds and duplicates within the batch, comparing keys
    /// while ignoring case. Inserts at a clamped index, moving forward so the batch keeps its
    /// order. Example: with three items and insertIndex 1, A and B land at 1 and 2. A preview is
    /// rendered only if none exists and no earlier render failed.
    /// </summary>
    private void AddSymbols(PaletteConfig palette, IEnumerable<PidSymbol> symbols, int? insertIndex = null)
    {
        var existing = new HashSet<string>(
            palette.Items.Where(x => x.IsSymbol).Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
        int added = 0;
        int insert = Math.Clamp(insertIndex ?? palette.Items.Count, 0, palette.Items.Count);
        foreach (var symbol in symbols)
        {
            if (!existing.Add(symbol.Key)) continue;
            if (symbol.LightPreview == null && string.IsNullOrWhiteSpace(symbol.RenderError))
                GeneratePreview(symbol);
            var item = ToItem(symbol);
            item.Preview = symbol.LightPreview;
            palette.Items.Insert(insert++, item);
            added++;
        }
        StatusText.Text = added == 0 ? "No new symbols were added." : $"Added {added:n0} symbol(s) to {palette.Name}.";
        RefreshItemStatuses();
    }

    /// <summary>
    /// The fingerprint is stored so RefreshItemStatuses can later mark the item Changed when the
    /// project symbol differs.
    /// </summary>
    private static PaletteItemConfig ToItem(PidSymbol symbol) => new()
    {
        ClassName = symbol.ClassName,
        GraphicalStyle = symbol.StyleName,
        DisplayName = symbol.DisplayName,
        BlockName = symbol.BlockName,
        Kind = symbol.Kind,
        Fingerprint = symbol.Fingerprint
    };

    /// <summary>
    /// Targets the first palette whose name contains "Common", otherwise the first palette. A seed
    /// matches an exact key or every symbol with that style name, and the dictionary drops repeats.
    /// Seeds are cleared so later rescans do not add them again.
    /// </summary>
    private void AddSeedSelection()
    {
        if (_seedKeys.Count == 0) return;
        var palette = _config.Palettes.FirstOrDefault(x => x.Name.IndexOf("Common", StringComparison.OrdinalIgnoreCase) >= 0) ??
                      _config.Palettes[0];
        var symbols = new Dictionary<string, PidSymbol>(StringComparer.OrdinalIgnoreCase);
        foreach (var seed in _seedKeys)
        {
            if (_symbolMap.TryGetValue(seed, out var exact)) symbols[exact.Key] = exact;
            foreach (var style in _symbols.Where(x => string.Equals(x.StyleName, seed, StringComparison.OrdinalIgnoreCase)))
                symbols[style.Key] = style;
        }
        AddSymbols(palette, symbols.Values);
        _seedKeys.Clear();
    }

    private void NewPalette_Click(object sender, RoutedEventArgs e)
    {
        // The default name is numbered with two digits: with three palettes it proposes "04 - New
        // Palette".
        var prompt = new PromptDialog("New palette", "Palette name:", $"{_config.Palettes.Count + 1:00} - New Palette") { Owner = this };
        if (prompt.ShowDialog() != true) return;
        var palette = new PaletteConfig { Name = prompt.Value };
        _config.Palettes.Add(palette);
        RefreshBindings();
        PaletteList.SelectedItem = palette;
    }

    private void RenamePalette_Click(object sender, RoutedEventArgs e)
    {
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        var prompt = new PromptDialog("Rename palette", "New palette name:", palette.Name) { Owner = this };
        if (prompt.ShowDialog() == true) palette.Name = prompt.Value;
    }

    private void DeletePalette_Click(object sender, RoutedEventArgs e)
    {
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        if (MessageBox.Show(this, $"Delete palette '{palette.Name}' and its {palette.Items.Count} item(s)?",
            "Delete palette", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _config.Palettes.Remove(palette);
        // Deleting the last palette recreates "01 - Common", so the list never ends up empty.
        if (_config.Palettes.Count == 0) _config.Palettes.Add(new PaletteConfig { Name = "01 - Common" });
        RefreshBindings();
    }

    /// <summary>
    /// Shows the palette's items and attaches previews for items that resolve to a scanned symbol,
    /// rendering the ones that are missing; rendering may be deferred while CAD is busy.
    /// </summary>
    private void PaletteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var palette = PaletteList.SelectedItem as PaletteConfig;
        PaletteItemsList.ItemsSource = palette?.Items;
        if (palette != null)
            foreach (var item in palette.Items.Where(i => i.IsSymbol && _symbolMap.TryGetValue(i.Key, out _)))
            {
                var symbol = _symbolMap[item.Key];
                if (symbol.LightPreview == null) GeneratePreview(symbol);
                item.Preview = symbol.LightPreview;
            }
    }

    private void RenameItem_Click(object sender, RoutedEventArgs e)
    {
        if (PaletteItemsList.SelectedItem is not PaletteItemConfig item) return;
        // Separators have no text to rename.
        if (item.IsSeparator) return;
        string title = item.IsHeader ? "Rename header" : "Rename tool";
        string label = item.IsHeader ? "Header text shown in the Tool Palette:" : "Display name shown in the Tool Palette:";
        var prompt = new PromptDialog(title,
            label, item.DisplayName) { Owner = this };
        if (prompt.ShowDialog() == true) item.DisplayName = prompt.Value;
    }

    /// <summary>
    /// Works on the selected items, or on the whole palette if none is selected; items with no
    /// matching project symbol keep their names.
    /// </summary>
    private void DisplayNames_Click(object sender, RoutedEventArgs e)
    {
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        var selected = PaletteItemsList.SelectedItems.Cast<PaletteItemConfig>().ToArray();
        IEnumerable<PaletteItemConfig> targets = selected.Length == 0 ? palette.Items : selected;
        int updated = 0;
        foreach (var item in targets)
            if (item.IsSymbol && _symbolMap.TryGetValue(item.Key, out var symbol))
            {
                item.DisplayName = symbol.DisplayName;
                updated++;
            }
        StatusText.Text = $"Applied project display names to {updated:n0} tools. Save and build/publish to update Tool Palettes.";
    }

    private void AddHeader_Click(object sender, RoutedEventArgs e)
    {
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        var prompt = new PromptDialog("Add palette header", "Header text:", "New group") { Owner = this };
        if (prompt.ShowDialog() != true) return;
        InsertPaletteEntry(palette, new PaletteItemConfig
        {
            EntryKind = PaletteEntryKind.Header,
            DisplayName = prompt.Value
        });
    }

    private void AddSeparator_Click(object sender, RoutedEventArgs e)
    {
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        InsertPaletteEntry(palette, new PaletteItemConfig { EntryKind = PaletteEntryKind.Separator });
    }

    /// <summary>
    /// Inserts after the selected item that sits lowest in the list, or at the end when nothing is
    /// selected. Example: selections at 2 and 5 give index 6; no selection gives Count; an empty
    /// palette gives -1 + 1 = 0.
    /// </summary>
    private void InsertPaletteEntry(PaletteConfig palette, PaletteItemConfig entry)
    {
        int index = PaletteItemsList.SelectedItems.OfType<PaletteItemConfig>()
            .Select(palette.Items.IndexOf).DefaultIfEmpty(palette.Items.Count - 1).Max() + 1;
        palette.Items.Insert(index, entry);
        SelectPaletteItems([entry]);
        PaletteItemsList.ScrollIntoView(entry);
    }

    private void RemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        // Taken in display order and copied to an array, so removing items does not disturb the
        // loop.
        var selected = SelectedPaletteItemsInDisplayOrder();
        foreach (var item in selected) palette.Items.Remove(item);
        if (selected.Length > 0)
            StatusText.Text = $"Removed {selected.Length:n0} palette item(s) from {palette.Name}.";
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);
    /// <summary>
    /// Moving up handles the topmost item first and moving down the bottommost first, and an item
    /// never swaps with another selected item, so a block moves as one and stops at the edge.
    /// Example: items 0 and 2 selected, up: item 0 stays, item 2 moves to 1.
    /// </summary>
    private void MoveSelected(int delta)
    {
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        var selected = SelectedPaletteItemsInDisplayOrder();
        if (selected.Length == 0) return;
        var selectedSet = new HashSet<PaletteItemConfig>(selected);
        var ordered = delta < 0 ? selected : Enumerable.Reverse(selected);
        foreach (var item in ordered)
        {
            int old = palette.Items.IndexOf(item), next = old + delta;
            if (next >= 0 && next < palette.Items.Count && !selectedSet.Contains(palette.Items[next]))
                palette.Items.Move(old, next);
        }
        SelectPaletteItems(selected);
    }

    private void SymbolGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press on a row makes the grid a drag source; presses on headers or scrollbars do
        // not.
        if (sender is not DataGrid grid) return;
        _dragSelector = e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(grid, source) is DataGridRow ? grid : null;
        _dragStart = e.GetPosition(grid);
        PreserveMultiSelectionForDrag(grid, e);
    }

    private void SymbolGrid_MouseMove(object sender, MouseEventArgs e)
    {
        // A symbol drag starts once the pointer passes the system drag distance and never while
        // another drag runs.
        if (_paletteDragActive || sender is not DataGrid grid || !ReferenceEquals(grid, _dragSelector) ||
            e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(grid);
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Filtering grid.Items keeps the dragged symbols in display order rather than the order
        // they were selected in.
        var dragged = grid.Items.OfType<PidSymbol>()
            .Where(grid.SelectedItems.Contains).ToArray();
        if (dragged.Length == 0) return;
        // Symbols are copied into a palette; the first symbol's preview and style name go on the
        // drag image.
        RunPaletteDrag(grid, new DataObject(typeof(PidSymbol[]), dragged), DragDropEffects.Copy,
            dragged[0].LightPreview, dragged[0].StyleName, dragged.Length);
    }

    private void PaletteItems_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Same rule as the symbol grid: only a press on an item container makes the palette list a
        // drag source.
        _dragSelector = e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(PaletteItemsList, source) is ListBoxItem ? PaletteItemsList : null;
        _dragStart = e.GetPosition(PaletteItemsList);
        PreserveMultiSelectionForDrag(PaletteItemsList, e);
    }

    private void PaletteItems_MouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(PaletteItemsList);
        if (!ReferenceEquals(PaletteItemsList, _dragSelector) || e.LeftButton != MouseButtonState.Pressed ||
            (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
             Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)) return;
        var dragged = SelectedPaletteItemsInDisplayOrder();
        if (dragged.Length == 0) return;
        // Palette items are moved, not copied; a separator shows the label "Separator" because it
        // has no name.
        RunPaletteDrag(PaletteItemsList, new DataObject(typeof(PaletteItemConfig[]), dragged),
            DragDropEffects.Move, dragged[0].Preview as ImageSource,
            dragged[0].IsSeparator ? "Separator" : dragged[0].DisplayName, dragged.Length);
    }

    /// <summary>
    /// DoDragDrop blocks until the drop. Meanwhile the GiveFeedback handler moves the drag image
    /// and a 100 ms timer scrolls the palette list near its edges. The finally block resets every
    /// piece of drag state, and the error is shown only after that so the message box never appears
    /// mid-drag.
    /// </summary>
    private void RunPaletteDrag(
        FrameworkElement source, DataObject data, DragDropEffects effects,
        ImageSource? icon, string title, int count)
    {
        if (_paletteDragActive) return;
        _paletteDragActive = true;
        var layer = AdornerLayer.GetAdornerLayer(DragSurface);
        PaletteDragAdorner? adorner = null;
        bool added = false;
        Exception? failure = null;
        GiveFeedbackEventHandler feedback = (_, _) => UpdateDragPosition();
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) => ScrollDuringDrag();
        try
        {
            _dragEffects = effects;
            adorner = new PaletteDragAdorner(
                DragSurface, icon, title, count, effects == DragDropEffects.Copy);
            _dragAdorner = adorner;
            if (layer != null) { layer.Add(adorner); added = true; }
            UpdateDragPosition();
            source.GiveFeedback += feedback;
            timer.Start();
            System.Windows.DragDrop.DoDragDrop(source, data, effects);
        }
        catch (Exception ex)
        {
            Trace.TraceError("Palette drag failed: {0}", ex);
            failure = ex;
        }
        finally
        {
            timer.Stop();
            source.GiveFeedback -= feedback;
            if (added && adorner != null) layer?.Remove(adorner);
            _dragAdorner = null;
            _dragEffects = DragDropEffects.None;
            _dragSelector = null;
            ClearPreservedSelection();
            _paletteDragActive = false;
        }
        if (failure != null) ShowError("Palette drag failed", failure);
    }

    private Point DragPointer()
    {
        // Reads the screen cursor position and converts it to DragSurface coordinates for the drag
        // image.
        var screen = System.Windows.Forms.Cursor.Position;
        return DragSurface.PointFromScreen(new Point(screen.X, screen.Y));
    }

    private void UpdateDragPosition() => _dragAdorner?.SetPosition(DragPointer());

    /// <summary>
    /// Accepts only drags started in this window carrying one of the two payloads, with a palette
    /// selected and the pointer inside the list's viewport. The allowed effects are narrowed to the
    /// drag's own effect, so symbols copy and items move.
    /// </summary>
    private void DragSurface_DragOver(object sender, DragEventArgs e)
    {
        bool draggingPalette = _dragAdorner != null &&
            (e.Data.GetDataPresent(typeof(PidSymbol[])) ||
             e.Data.GetDataPresent(typeof(PaletteItemConfig[])));
        var point = e.GetPosition(PaletteItemsList);
        bool canDrop = draggingPalette &&
            PaletteList.SelectedItem is PaletteConfig &&
            PaletteItemsList.IsVisible && PaletteViewport().Contains(point);
        e.Effects = canDrop ? e.AllowedEffects & _dragEffects : DragDropEffects.None;
        if (e.Effects != DragDropEffects.None) ShowInsertion(point);
        else _dragAdorner?.SetInsertion(null);
        e.Handled = true;
    }

    private void DragSurface_DragLeave(object sender, DragEventArgs e)
    {
        // The line is hidden only when the pointer has really left the viewport, since DragLeave
        // also fires when moving between child elements.
        if (!PaletteViewport().Contains(e.GetPosition(PaletteItemsList))) _dragAdorner?.SetInsertion(null);
    }

    /// <summary>
    /// The 3-pixel insertion line is kept 2 pixels inside the viewport, inset 5 pixels on each
    /// side, and converted to DragSurface coordinates for the drag image.
    /// </summary>
    private void ShowInsertion(Point point)
    {
        var viewport = PaletteViewport();
        var placement = DropPlacement(point);
        double y = Math.Max(viewport.Top + 2, Math.Min(placement.LineY, viewport.Bottom - 2));
        var left = PaletteItemsList.TranslatePoint(new Point(viewport.Left + 5, y - 1.5), DragSurface);
        _dragAdorner?.SetInsertion(new Rect(left, new Size(Math.Max(0, viewport.Width - 10), 3)));
    }

    /// <summary>
    /// The viewport is the scroll content area, which leaves out scrollbars and borders; without
    /// one the whole list is used.
    /// </summary>
    private Rect PaletteViewport()
    {
        var presenter = FindVisualChild<ScrollContentPresenter>(PaletteItemsList);
        if (presenter != null)
        {
            var topLeft = presenter.TranslatePoint(new Point(), PaletteItemsList);
            return new Rect(topLeft, presenter.RenderSize);
        }
        return new Rect(PaletteItemsList.RenderSize);
    }

    /// <summary>
    /// Within 22 pixels of the viewport's top or bottom the list scrolls one line per timer tick;
    /// layout is then updated so the insertion line is drawn at the rows' new positions.
    /// </summary>
    private void ScrollDuringDrag()
    {
        if (_dragAdorner == null || !PaletteItemsList.IsVisible) return;
        var point = DragSurface.TranslatePoint(DragPointer(), PaletteItemsList);
        var viewport = PaletteViewport();
        if (PaletteList.SelectedItem is not PaletteConfig || !viewport.Contains(point)) return;
        var scrollViewer = FindVisualChild<ScrollViewer>(PaletteItemsList);
        if (point.Y < viewport.Top + 22) scrollViewer?.LineUp();
        else if (point.Y > viewport.Bottom - 22) scrollViewer?.LineDown();
        else return;
        PaletteItemsList.UpdateLayout();
        ShowInsertion(point);
    }

    /// <summary>
    /// Filtering the list's items gives display order, not the order in which items were selected.
    /// </summary>
    private PaletteItemConfig[] SelectedPaletteItemsInDisplayOrder() =>
        PaletteItemsList.Items.OfType<PaletteItemConfig>()
            .Where(PaletteItemsList.SelectedItems.Contains).ToArray();

    private void SelectPaletteItems(IEnumerable<PaletteItemConfig> items)
    {
        PaletteItemsList.SelectedItems.Clear();
        foreach (var item in items) PaletteItemsList.SelectedItems.Add(item);
    }

    /// <summary>
    /// Pressing an item that is already part of a multi-selection, with no modifier keys, would
    /// normally reduce the selection to that item. Handling the press keeps the whole selection so
    /// it can be dragged, and remembers the item for MouseUp.
    /// </summary>
    private void PreserveMultiSelectionForDrag(ItemsControl selector, MouseButtonEventArgs e)
    {
        ClearPreservedSelection();
        var selected = GetSelectedItems(selector);
        if (Keyboard.Modifiers != ModifierKeys.None || selected.Count <= 1 ||
            e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(selector, source) is not FrameworkElement container ||
            !selected.Contains(container.DataContext)) return;
        _pressedSelector = selector;
        _pressedSelectedItem = container.DataContext;
        e.Handled = true;
    }

    /// <summary>
    /// If the press was kept and no drag followed, the click now acts normally and leaves only the
    /// pressed item selected. After a drag, RunPaletteDrag has already cleared the remembered item,
    /// so nothing changes.
    /// </summary>
    private void MultiSelect_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _dragSelector = null;
        if (!ReferenceEquals(sender, _pressedSelector) || _pressedSelector == null || _pressedSelectedItem == null) return;
        object target = _pressedSelectedItem;
        var selected = GetSelectedItems(_pressedSelector);
        ClearPreservedSelection();
        selected.Clear();
        selected.Add(target);
        e.Handled = true;
    }

    /// <summary>
    /// Only DataGrid and ListBox are supported; any other control throws.
    /// </summary>
    private static System.Collections.IList GetSelectedItems(ItemsControl selector) =>
        selector switch
        {
            DataGrid grid => grid.SelectedItems,
            ListBox list => list.SelectedItems,
            _ => throw new ArgumentException("Control does not support multiple selection.", nameof(selector))
        };

    private void ClearPreservedSelection()
    {
        _pressedSelector = null;
        _pressedSelectedItem = null;
    }

    /// <summary>
    /// Gathers the rows that have containers and overlap the viewport, so virtualized rows are left
    /// out, and passes them with the pointer's Y, the total item count and a top edge 4 pixels
    /// below the viewport's top to PaletteDropPlacement.Find.
    /// </summary>
    private (int Index, double LineY) DropPlacement(Point point)
    {
        var viewport = PaletteViewport();
        var rows = new List<(int Index, double Top, double Height)>();
        for (int i = 0; i < PaletteItemsList.Items.Count; i++)
            if (PaletteItemsList.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem row)
            {
                var top = row.TranslatePoint(new Point(), PaletteItemsList).Y;
                if (top < viewport.Bottom && top + row.ActualHeight > viewport.Top)
                    rows.Add((i, top, row.ActualHeight));
            }
        return PaletteDropPlacement.Find(
            point.Y, rows, PaletteItemsList.Items.Count, viewport.Top + 4);
    }

    private void IconGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Renders lazily when an icon row is selected without a preview.
        if (IconGrid.SelectedItem is PidSymbol symbol && symbol.LightPreview == null) GeneratePreview(symbol);
    }

    private void PreviewGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // Rows render their previews as they load, but a symbol whose last render failed is not
        // retried automatically.
        if (e.Row.Item is PidSymbol symbol && symbol.LightPreview == null && string.IsNullOrWhiteSpace(symbol.RenderError))
            GeneratePreview(symbol);
    }

    private void ShowClassTree_Click(object sender, RoutedEventArgs e)
    {
        bool visible = ShowClassTreeBox.IsChecked == true;
        // The width is remembered before hiding so showing the tree restores the width the user
        // dragged to.
        if (!visible) _expandedClassTreeWidth = ClassTreeColumn.Width;
        ClassTreeColumn.Width = visible ? _expandedClassTreeWidth : new GridLength(0);
        ClassSplitterColumn.Width = new GridLength(visible ? 8 : 0);
        ClassTreeGroup.Visibility = ClassTreeSplitter.Visibility =
            visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowSymbolDetails_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the block, type, path and status columns of the symbol grid together.
        Visibility visibility = ShowSymbolDetailsBox.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        SymbolBlockColumn.Visibility = SymbolTypeColumn.Visibility = SymbolPathColumn.Visibility =
            SymbolStatusColumn.Visibility = visibility;
    }

    private void ShowIconDetails_Click(object sender, RoutedEventArgs e)
    {
        Visibility visibility = ShowIconDetailsBox.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        IconBlockColumn.Visibility = IconStatusColumn.Visibility = visibility;
    }

    private void RegeneratePreview_Click(object sender, RoutedEventArgs e)
    {
        // Renders again even when a preview exists, for example after changing the margin or line
        // weight.
        if (IconGrid.SelectedItem is PidSymbol symbol) GeneratePreview(symbol);
    }

    private void GeneratePreview(PidSymbol symbol)
    {
        // Nothing happens off-project; while CAD is busy the symbol is queued for the idle handler
        // instead.
        if (!ProjectIsCurrent()) return;
        if (!CadIsIdle())
        {
            _deferredPreviews.Add(symbol);
            return;
        }
        try
        {
            // Renders 64-pixel light and dark previews with the current settings and copies the
            // light one to every palette item with the symbol's key. A failure is stored on the
            // symbol, which makes the automatic callers skip it from then on.
            UpdateRendererSettings();
            (symbol.LightPreview, symbol.DarkPreview) = _renderer.Render(symbol, 64);
            foreach (var item in _config.Palettes.SelectMany(p => p.Items).Where(i => i.IsSymbol && i.Key == symbol.Key))
                item.Preview = symbol.LightPreview;
            symbol.RenderError = null;
            symbol.Status = "Preview ready";
        }
        catch (Exception ex)
        {
            symbol.RenderError = ex.Message;
            symbol.Status = "Render failed";
            StatusText.Text = ex.Message;
        }
    }

    private void CustomLight_Click(object sender, RoutedEventArgs e) => SetCustomIcon(true);
    private void CustomDark_Click(object sender, RoutedEventArgs e) => SetCustomIcon(false);

    /// <summary>
    /// Stores the chosen file on every palette item whose key matches, ignoring case, and replaces
    /// the matching 64-pixel preview on the symbol; if no palette holds the symbol, only its
    /// preview changes.
    /// </summary>
    private void SetCustomIcon(bool light)
    {
        if (IconGrid.SelectedItem is not PidSymbol symbol) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select custom " + (light ? "Light" : "Dark") + " icon",
            Filter = "PNG images|*.png|All images|*.png;*.jpg;*.jpeg;*.bmp"
        };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var item in _config.Palettes.SelectMany(p => p.Items)
                                             .Where(i => string.Equals(i.Key, symbol.Key, StringComparison.OrdinalIgnoreCase)))
        {
            if (light) item.CustomLightIcon = dialog.FileName;
            else item.CustomDarkIcon = dialog.FileName;
        }
        if (light) symbol.LightPreview = IconRenderer.LoadPortableImage(dialog.FileName, 64);
        else symbol.DarkPreview = IconRenderer.LoadPortableImage(dialog.FileName, 64);
        symbol.Status = "Custom " + (light ? "Light" : "Dark") + " icon";
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveProjectConfig(true);

    /// <summary>
    /// Always writes to the project configuration path, whatever file the draft came from, then
    /// takes a new snapshot and records that path as the source. Returns false without a scan,
    /// off-project, during a command, or when the save throws.
    /// </summary>
    private bool SaveProjectConfig(bool showConfirmation)
    {
        if (_scan == null) return false;
        if (!ProjectIsCurrent() || !CadIsIdle())
        {
            StatusText.Text = "Return to the builder's project and finish the current command before saving.";
            return false;
        }
        try
        {
            UpdateConfigHeader();
            string path = BuilderConfigStore.ProjectConfigPath(_scan.ProjectPath);
            BuilderConfigStore.Save(_config, path);
            _configBaseline = JsonSerializer.Serialize(_config);
            _loadedConfigPath = path;
            RefreshConfigurationLocation();
            StatusText.Text = "Configuration saved: " + path;
            if (showConfirmation) MessageBox.Show(this, "Palette configuration saved to:\n\n" + path,
                "P&ID Palette Builder", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }
        catch (Exception ex) { ShowError("Save failed", ex); return false; }
    }

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        // The dialog opens in the project's configuration folder.
        if (_scan == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Load P&ID palette configuration",
            Filter = "GarmeVia palette configuration|*.json",
            InitialDirectory = Path.GetDirectoryName(BuilderConfigStore.ProjectConfigPath(_scan.ProjectPath))
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The file is read before the unsaved-changes prompt, so a file that cannot be read
            // never discards the draft; Cancel leaves the current configuration untouched.
            var loaded = BuilderConfigStore.Load(dialog.FileName);
            if (!ConfirmSaveChanges("loading another configuration")) return;
            ApplyConfig(loaded);
            _loadedConfigPath = dialog.FileName;
            RefreshConfigurationLocation();
            RefreshItemStatuses();
            RunValidation();
        }
        catch (Exception ex) { ShowError("Load failed", ex); }
    }

    private void Validate_Click(object sender, RoutedEventArgs e)
    {
        RunValidation();
        Tabs.SelectedItem = ValidationTab;
    }

    /// <summary>
    /// A fresh symbol map can be passed in for builds, publishing and tests; otherwise the scanned
    /// map is used for statuses, validation and the comparison grid. The output folder is passed on
    /// to the validator.
    /// </summary>
    private void RunValidation(string? outputFolder = null, IReadOnlyDictionary<string, PidSymbol>? symbols = null)
    {
        RefreshItemStatuses(symbols);
        ValidationGrid.ItemsSource = PaletteValidator.Validate(_config, symbols ?? _symbolMap, outputFolder);
        CompareGrid.ItemsSource = PaletteValidator.Compare(_config, symbols ?? _symbolMap);
    }

    private void Compare_Click(object sender, RoutedEventArgs e) => RunValidation();

    private void Synchronize_Click(object sender, RoutedEventArgs e)
    {
        // Each new entry is looked up by class and style joined with the U+001F separator; the
        // indexer throws for a combination missing from the map.
        var newSymbols = PaletteValidator.Compare(_config, _symbolMap)
            .Where(x => x.State == ComparisonState.New)
            .Select(x => _symbolMap[x.ClassName + "\u001F" + x.StyleName])
            .ToList();
        if (newSymbols.Count == 0)
        {
            StatusText.Text = "No new Project Setup symbols to add.";
            return;
        }
        // New symbols go into one review palette, which is reused if it already exists, so the
        // existing palettes are left as they are.
        var palette = _config.Palettes.FirstOrDefault(x => string.Equals(x.Name, "New symbols - review", StringComparison.OrdinalIgnoreCase)) ??
                      new PaletteConfig { Name = "New symbols - review" };
        if (!_config.Palettes.Contains(palette)) _config.Palettes.Add(palette);
        AddSymbols(palette, newSymbols);
        RefreshBindings();
        PaletteList.SelectedItem = palette;
        StatusText.Text = $"Added {newSymbols.Count:n0} new symbols to a review palette. Existing structure was not changed.";
    }

    /// <summary>
    /// Builds a portable package into a subfolder of the chosen folder, named from the group and
    /// version through PortableName. The project and command state are checked again after the
    /// folder dialog, since they can change while it is open.
    /// </summary>
    private void Build_Click(object sender, RoutedEventArgs e)
    {
        if (_scan == null || !ProjectIsCurrent() || !CadIsIdle()) return;
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose the folder that will receive the complete portable palette package",
            SelectedPath = Path.Combine(_scan.ProjectPath, "Related Files", "GarmeVia", "PID Palette Builder", "Build")
        };
        using (dialog)
        {
            dialog.UseDescriptionForTitle = true;
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            if (!ProjectIsCurrent() || !CadIsIdle()) return;
            IReadOnlyDictionary<string, PidSymbol> symbols;
            try
            {
                symbols = PidProjectScanner.Scan(true).Symbols
                    .ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                ShowError("Project scan failed", ex);
                return;
            }
            UpdateConfigHeader();
            UpdateRendererSettings();
            string outputFolder = Path.Combine(dialog.SelectedPath,
                BuilderConfigStore.PortableName(GroupNameBox.Text + " " + VersionBox.Text));
            RunValidation(outputFolder, symbols);
            if (ValidationGrid.ItemsSource is IEnumerable<ValidationIssue> issues &&
                issues.Any(x => x.Severity == ValidationSeverity.Error))
            {
                Tabs.SelectedItem = ValidationTab;
                MessageBox.Show(this, "Build stopped. Resolve the validation errors shown first.",
                    "P&ID Palette Builder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SetBusy(true, "Generating icons, native ATC palettes and XTP exports...");
            try
            {
                UpdateConfigHeader();
                var result = new PortablePaletteBuilder(_renderer).Build(_config, symbols, outputFolder, false);
                // The save result is not checked; a failed save shows its own error, and the build
                // is still reported as successful.
                SaveProjectConfig(false);
                StatusText.Text = $"Built {result.PaletteCount} palette(s), {result.ItemCount} tool(s): {result.OutputFolder}";
                if (MessageBox.Show(this, "Portable palette package built successfully.\n\n" + result.OutputFolder + "\n\nOpen the output folder?",
                    "P&ID Palette Builder", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = result.OutputFolder, UseShellExecute = true });
            }
            catch (Exception ex) { ShowError("Build failed", ex); }
            finally { SetBusy(false); }
        }
    }

    /// <summary>
    /// Checks run in order: non-symbol entries get no status, then Missing (key not in the map),
    /// Block missing, Changed (fingerprint differs, ignoring case) and finally Ready.
    /// </summary>
    private void RefreshItemStatuses(IReadOnlyDictionary<string, PidSymbol>? symbols = null)
    {
        symbols ??= _symbolMap;
        foreach (var item in _config.Palettes.SelectMany(x => x.Items))
        {
            if (!item.IsSymbol) item.Status = "";
            else if (!symbols.TryGetValue(item.Key, out var symbol)) item.Status = "Missing";
            else if (!symbol.BlockExists) item.Status = "Block missing";
            else if (!string.Equals(item.Fingerprint, symbol.Fingerprint, StringComparison.OrdinalIgnoreCase)) item.Status = "Changed";
            else item.Status = "Ready";
        }
    }

    /// <summary>
    /// Copies the trimmed header boxes into the configuration and, once a scan exists, stamps the
    /// scanned project name and path.
    /// </summary>
    private void UpdateConfigHeader()
    {
        _config.PaletteGroup = GroupNameBox.Text.Trim();
        _config.PaletteVersion = VersionBox.Text.Trim();
        if (_scan != null)
        {
            _config.ProjectName = _scan.ProjectName;
            _config.ProjectPath = _scan.ProjectPath;
        }
    }

    private void GroupNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Copies every keystroke into the configuration, so unsaved-change detection sees header
        // edits at once.
        if (_config != null) _config.PaletteGroup = GroupNameBox.Text.Trim();
    }
    private void VersionBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_config != null) _config.PaletteVersion = VersionBox.Text.Trim();
    }

    /// <summary>
    /// Switches the busy flag, progress bar and application-wide wait cursor together; a null text
    /// leaves the status line as it is.
    /// </summary>
    private void SetBusy(bool busy, string? text = null)
    {
        _busy = busy;
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (text != null) StatusText.Text = text;
        System.Windows.Input.Mouse.OverrideCursor = busy ? System.Windows.Input.Cursors.Wait : null;
    }

    /// <summary>
    /// Shows the message in the status line and a dialog. When a project is bound, the full
    /// exception is also appended to the project's diagnostics error log and the log's path added
    /// to the message; a logging failure is ignored so the dialog still appears.
    /// </summary>
    private void ShowError(string title, Exception ex)
    {
        StatusText.Text = title + ": " + ex.Message;
        string message = ex.Message;
        try
        {
            if (!string.IsNullOrWhiteSpace(_boundProjectPath))
            {
                string folder = Path.Combine(_boundProjectPath,
                    "Related Files", "GarmeVia", "PID Palette Builder", "Diagnostics");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "palette-builder-errors.log");
                File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " " + title + Environment.NewLine + ex + Environment.NewLine + Environment.NewLine);
                message += Environment.NewLine + Environment.NewLine + "Error details: " + path;
            }
        }
        catch { }
        MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
