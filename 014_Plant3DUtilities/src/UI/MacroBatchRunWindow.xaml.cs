/*
 * Provides an AutoCAD panel that runs one chosen macro across open drawings. A mandatory test run
 * must pass first, and a helper class offers a shell-based folder picker. Macros are loaded into
 * `_state.Macros`, and a space-separated search copies matches into `FilteredMacros`. Open
 * documents become checkable rows in `_state.Drawings`, and at most one checked row carries the
 * test flag. `_testPassed`, `_testedMacroId` and `_testedDrawingName` tie the Run All gate to the
 * exact macro and drawing that passed. `InvalidateTest` clears that gate after any selection or
 * refresh, and `UpdateUiState` recomputes buttons and texts after each event.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DUtilities.Core;

namespace Plant3DUtilities.UI
{
    /// <summary>
    /// Late-binds the Shell.Application COM object instead of using a WinForms or WPF folder
    /// dialog. Each failed step returns false, and `FolderName` is set only when a real path comes
    /// back.
    /// </summary>
    internal sealed class OpenFolderDialog
    {
        public string Title { get; set; } = "";
        public string InitialDirectory { get; set; } = "";
        public string FolderName { get; private set; } = "";

        public bool? ShowDialog(Window? owner = null)
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                return false;
            }

            var shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                return false;
            }

            // Arguments are window handle 0, the title, option flags 0, and the root folder. That
            // root is `InitialDirectory` when the directory exists, or 0 when it does not.
            var folder = shellType.InvokeMember(
                "BrowseForFolder",
                BindingFlags.InvokeMethod,
                binder: null,
                target: shell,
                args: new object[] { 0, Title, 0, Directory.Exists(InitialDirectory) ? InitialDirectory : 0 });
            // `BrowseForFolder` yields null when the user cancels the dialog.
            if (folder is null)
            {
                return false;
            }

            // The chosen Folder's `Self` FolderItem supplies the file-system `Path`. A selection
            // without a usable path string is treated like a cancel.
            var self = folder.GetType().InvokeMember("Self", BindingFlags.GetProperty, binder: null, target: folder, args: null);
            var path = self?.GetType().InvokeMember("Path", BindingFlags.GetProperty, binder: null, target: self, args: null)?.ToString();
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            FolderName = path;
            return true;
        }
    }

    public partial class MacroBatchRunWindow : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Bound as the `DataContext`, so the grids show its collections directly, and every
        /// refresh edits these collections in place.
        /// </summary>
        private readonly MacroBatchRunState _state = new MacroBatchRunState();
        /// <summary>
        /// Re-entrancy guard: setting `IsTestDrawing` inside `SetTestDrawing` raises
        /// `PropertyChanged`, which would otherwise call `SetTestDrawing` again.
        /// </summary>
        private bool _updatingTestDrawing;
        private bool _testPassed;
        /// <summary>
        /// True while a test or batch is awaited; `UpdateUiState` then disables both run buttons.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Record which macro and drawing passed, so Run All is only offered for that same pair.
        /// </summary>
        private string _testedMacroId = "";
        private string _testedDrawingName = "";

        public MacroBatchRunWindow()
        {
            InitializeComponent();
            DataContext = _state;
            RefreshMacros();
            RefreshDrawings();
            UpdateUiState();
        }

        public void RefreshDrawings()
        {
            // Old rows are indexed case-insensitively by document name, so checkbox, status and
            // message survive a refresh for drawings that are still open.
            var existing = _state.Drawings.ToDictionary(d => d.DocumentName, d => d, StringComparer.OrdinalIgnoreCase);
            foreach (var row in _state.Drawings)
            {
                // Detach handlers from the old rows before they are dropped, so stale rows stop
                // driving the UI.
                row.PropertyChanged -= DrawingRow_PropertyChanged;
            }

            _state.Drawings.Clear();
            foreach (var doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.OfType<Document>())
            {
                var name = doc.Name;
                var previous = existing.TryGetValue(name, out var old) ? old : null;
                var row = new MacroBatchDrawingRow
                {
                    DocumentName = name,
                    FileName = SafeFileName(name),
                    Path = name,
                    IsSelected = previous?.IsSelected ?? true,
                    Status = previous?.Status ?? "Pending",
                    Message = previous?.Message ?? ""
                };
                // Subscribing after the initializer means setting `IsSelected` above raises no
                // handler call.
                row.PropertyChanged += DrawingRow_PropertyChanged;
                _state.Drawings.Add(row);
            }

            if (_state.Drawings.Count > 0)
            {
                // The previous test drawing keeps its role if it is still open and checked;
                // otherwise the first checked row takes it. For example, if A was the test drawing
                // and is now unchecked, B (checked) becomes the test drawing.
                var current = _state.Drawings.FirstOrDefault(d => existing.TryGetValue(d.DocumentName, out var p) && p.IsTestDrawing && d.IsSelected)
                    ?? _state.Drawings.FirstOrDefault(d => d.IsSelected);
                if (current is not null)
                {
                    SetTestDrawing(current);
                }
            }

            // A refreshed drawing list always requires a new test before Run All.
            InvalidateTest();
            AddLog("", "Refresh", "OK", $"Loaded {_state.Drawings.Count:n0} open drawing(s).");
            UpdateUiState();
        }

        private void RefreshMacros()
        {
            _state.Macros.Clear();
            _state.FilteredMacros.Clear();
            var all = MacroBatchRunMacroScanner.LoadMacros();
            foreach (var macro in all)
            {
                _state.Macros.Add(macro);
            }

            ApplyMacroFilter();
            // Macros whose `Source` is "Action Recorder" are counted separately, and every other
            // macro counts as coming from customization files.
            var recorder = all.Count(m => string.Equals(m.Source, "Action Recorder", StringComparison.OrdinalIgnoreCase));
            var files = all.Count - recorder;
            StatusText.Text = $"Loaded {_state.Macros.Count:n0} macro(s): {files:n0} from customization files, {recorder:n0} from Action Recorder.";
        }

        private void ApplyMacroFilter()
        {
            var searchText = MacroSearchBox.Text.Trim();
            _state.FilteredMacros.Clear();

            IEnumerable<MacroBatchMacro> filtered = _state.Macros;
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Every term must match at least one field, ignoring case. For example, "draw
                // line" matches a macro named "Draw Pipe" whose macro text contains "_LINE".
                var terms = searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).ToArray();
                filtered = filtered.Where(m => terms.All(t => Contains(m.Name, t) || Contains(m.Source, t) || Contains(m.Macro, t) || Contains(m.CliCommand, t)));
            }

            // At most 1000 matches are displayed; the count text shows how many are shown out of
            // the full total.
            foreach (var macro in filtered.Take(1000))
            {
                _state.FilteredMacros.Add(macro);
            }

            MacroCountText.Text = $"{_state.FilteredMacros.Count:n0} shown / {_state.Macros.Count:n0}";
        }

        /// <summary>
        /// A null `value` makes the lifted comparison `null &gt;= 0`, which is false, so missing
        /// fields never match.
        /// </summary>
        private static bool Contains(string? value, string term) => value?.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        private void MacroSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ApplyMacroFilter();
        }

        private void MacrosGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Choosing a different macro discards any earlier test result.
            InvalidateTest();
            UpdateUiState();
        }

        private void DrawingsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clicking a row makes it the test drawing only if its checkbox is already ticked.
            if (DrawingsGrid.SelectedItem is MacroBatchDrawingRow row && row.IsSelected)
            {
                SetTestDrawing(row);
            }
        }

        private void DrawingRow_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not MacroBatchDrawingRow row)
            {
                return;
            }

            // Only a row turning into the test drawing is handled here; flags being cleared by
            // `SetTestDrawing` itself fall through to `UpdateUiState` alone.
            if (e.PropertyName == nameof(MacroBatchDrawingRow.IsTestDrawing) && row.IsTestDrawing)
            {
                SetTestDrawing(row);
                InvalidateTest();
            }
            else if (e.PropertyName == nameof(MacroBatchDrawingRow.IsSelected))
            {
                // Unchecking the current test drawing moves the test role to the first
                // still-checked row, or clears it when none remain.
                if (row.IsTestDrawing && !row.IsSelected)
                {
                    PickFirstSelectedTestDrawing();
                }
                InvalidateTest();
            }
            UpdateUiState();
        }

        /// <summary>
        /// Checks the given row and makes it the only row flagged as test drawing. The guard stops
        /// the property-change cascade from re-entering while the flags are rewritten.
        /// </summary>
        private void SetTestDrawing(MacroBatchDrawingRow testRow)
        {
            if (_updatingTestDrawing)
            {
                return;
            }

            _updatingTestDrawing = true;
            try
            {
                testRow.IsSelected = true;
                foreach (var row in _state.Drawings)
                {
                    row.IsTestDrawing = ReferenceEquals(row, testRow);
                }
            }
            finally
            {
                _updatingTestDrawing = false;
            }
        }

        /// <summary>
        /// When no row is checked, all test flags are cleared, so `TestDrawing()` returns null and
        /// Run Test stays disabled.
        /// </summary>
        private void PickFirstSelectedTestDrawing()
        {
            var selected = _state.Drawings.FirstOrDefault(d => d.IsSelected);
            if (selected is not null)
            {
                SetTestDrawing(selected);
                return;
            }

            foreach (var row in _state.Drawings)
            {
                row.IsTestDrawing = false;
            }
        }

        private void RefreshMacros_Click(object sender, RoutedEventArgs e)
        {
            RefreshMacros();
            InvalidateTest();
            AddLog("", "Refresh", "OK", $"Loaded {_state.Macros.Count:n0} macro(s).");
            UpdateUiState();
        }

        private void RefreshDrawings_Click(object sender, RoutedEventArgs e)
        {
            RefreshDrawings();
        }

        private void OpenCui_Click(object sender, RoutedEventArgs e)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
            {
                return;
            }

            // Sends "_.CUI " to the active document's command line; the trailing space acts as
            // Enter. The command runs later, which is why the log says "Queued".
            doc.SendStringToExecute("_.CUI ", true, false, false);
            AddLog(SafeFileName(doc.Name), "CUI", "Queued", "AutoCAD CUI editor queued.");
        }

        private void SelectAllDrawings_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _state.Drawings)
            {
                row.IsSelected = true;
            }

            PickFirstSelectedTestDrawing();
            InvalidateTest();
            UpdateUiState();
        }

        private void SelectNoDrawings_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _state.Drawings)
            {
                row.IsSelected = false;
                // Test flags are cleared here directly, because unchecking alone would only
                // re-pick a test drawing among checked rows, and there are none.
                row.IsTestDrawing = false;
            }

            InvalidateTest();
            UpdateUiState();
        }

        private async void RunTest_Click(object sender, RoutedEventArgs e)
        {
            var macro = SelectedMacro();
            var testDrawing = TestDrawing();
            if (macro is null || testDrawing is null)
            {
                UpdateUiState();
                return;
            }

            _isRunning = true;
            UpdateUiState();
            try
            {
                // `_isRunning` is reset in `finally`, so an exception from the run still
                // re-enables the UI state flag.
                await RunOneAsync(testDrawing, macro, "Test");
            }
            finally
            {
                _isRunning = false;
            }
            // The test passes only when `RunOneAsync` left the row "Done". A failure clears the
            // recorded pair, so Run All stays disabled.
            _testPassed = testDrawing.Status == "Done";
            _testedMacroId = _testPassed ? macro.Id : "";
            _testedDrawingName = _testPassed ? testDrawing.DocumentName : "";
            UpdateUiState();
        }

        private async void RunAll_Click(object sender, RoutedEventArgs e)
        {
            var macro = SelectedMacro();
            if (macro is null || !_testPassed)
            {
                UpdateUiState();
                return;
            }

            // The test drawing is skipped unless the checkbox asks to run it again. With 3 checked
            // rows and the box unchecked, 2 rows are run.
            var includeTestDrawing = IncludeTestDrawingCheckBox.IsChecked == true;
            var rows = _state.Drawings
                .Where(d => d.IsSelected)
                .Where(d => includeTestDrawing || !d.IsTestDrawing)
                .ToList();
            if (rows.Count == 0)
            {
                AddLog("", "Run All", "Skipped", "No drawings selected for batch after test drawing exclusion.");
                UpdateUiState();
                return;
            }

            _isRunning = true;
            UpdateUiState();
            var completed = 0;
            var failed = 0;
            try
            {
                // Drawings run one at a time; each await finishes before the next drawing starts.
                foreach (var row in rows)
                {
                    await RunOneAsync(row, macro, "Batch");
                    // Rows ending in any status other than "Done" or "Failed" are counted in
                    // neither total.
                    if (row.Status == "Done") completed++;
                    else if (row.Status == "Failed") failed++;
                }
            }
            finally
            {
                _isRunning = false;
            }
            AddLog("", "Summary", failed == 0 ? "Done" : "Done with errors", $"Completed {completed:n0} of {rows.Count:n0} drawing(s); {failed:n0} failed.");
            UpdateUiState();
        }

        private void IncludeTestDrawingCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateUiState();
        }

        /// <summary>
        /// Hands the macro to the service without awaiting playback, so success is recorded as
        /// "Queued" rather than "Done".
        /// </summary>
        private void QueueOne(MacroBatchDrawingRow row, MacroBatchMacro macro, string action)
        {
            row.Status = "Running";
            row.Message = "";
            MacroBatchRunResult result = MacroBatchRunService.QueueMacro(row, macro.Macro);
            row.Status = result.Success ? "Queued" : "Failed";
            row.Message = result.Message;
            AddLog(row.FileName, action, row.Status, result.Message);
        }

        /// <summary>
        /// Marks the row running, awaits the service result, then maps success to "Done" or failure
        /// to "Failed". The service message is stored on the row and in the log.
        /// </summary>
        private async Task RunOneAsync(MacroBatchDrawingRow row, MacroBatchMacro macro, string action)
        {
            row.Status = "Running";
            row.Message = "";
            AddLog(row.FileName, action, "Running", "Macro started.");

            MacroBatchRunResult result = await MacroBatchRunService.RunMacroAsync(row, macro.Macro);
            row.Status = result.Success ? "Done" : "Failed";
            row.Message = result.Message;
            AddLog(row.FileName, action, row.Status, result.Message);
        }

        private void InvalidateTest()
        {
            _testPassed = false;
            _testedMacroId = "";
            _testedDrawingName = "";
            // Run All is disabled immediately; `UpdateUiState` later recomputes it from the
            // cleared flags.
            RunAllButton.IsEnabled = false;
        }

        private void UpdateUiState()
        {
            var macro = SelectedMacro();
            var testDrawing = TestDrawing();
            var selectedCount = _state.Drawings.Count(d => d.IsSelected);
            SelectedMacroText.Text = macro is null ? "No macro selected." : macro.Name + " (" + macro.Source + ")";
            MacroPreviewBox.Text = macro?.Macro ?? "";
            RunTestButton.IsEnabled = !_isRunning && macro is not null && testDrawing is not null;
            // Run All requires a passed test for the currently selected macro id (exact match) and
            // the current test drawing (name ignoring case). At least one drawing must also still
            // be checked.
            var testMatches = _testPassed
                && macro is not null
                && testDrawing is not null
                && string.Equals(_testedMacroId, macro.Id, StringComparison.Ordinal)
                && string.Equals(_testedDrawingName, testDrawing.DocumentName, StringComparison.OrdinalIgnoreCase)
                && selectedCount > 0;
            RunAllButton.IsEnabled = !_isRunning && testMatches;

            // Gate messages are checked in priority order, so the first unmet requirement is the
            // one shown.
            if (_isRunning)
            {
                RunGateText.Text = "Macro batch is running. Wait for the current drawing to finish.";
            }
            else if (macro is null)
            {
                RunGateText.Text = "Select a macro.";
            }
            else if (selectedCount == 0)
            {
                RunGateText.Text = "Select at least one open drawing.";
            }
            else if (testDrawing is null)
            {
                RunGateText.Text = "Choose a test drawing.";
            }
            else if (!testMatches)
            {
                RunGateText.Text = "Run test on " + testDrawing.FileName + " before batch.";
            }
            else
            {
                // The test drawing is always among the checked rows here, so excluding it removes
                // one. For example, 1 checked drawing with the box unchecked gives 0.
                var batchCount = IncludeTestDrawingCheckBox.IsChecked == true ? selectedCount : selectedCount - 1;
                RunGateText.Text = $"Test done. Ready for {Math.Max(batchCount, 0):n0} drawing(s).";
            }

            StatusText.Text = _isRunning
                ? "Running macro. AutoCAD may be busy until playback finishes."
                : $"{_state.Macros.Count:n0} macro(s). {selectedCount:n0} drawing(s) selected.";
        }

        private MacroBatchMacro? SelectedMacro() => MacrosGrid.SelectedItem as MacroBatchMacro;

        /// <summary>
        /// A row counts as the test drawing only while it is both checked and flagged.
        /// </summary>
        private MacroBatchDrawingRow? TestDrawing() => _state.Drawings.FirstOrDefault(d => d.IsSelected && d.IsTestDrawing);

        private void AddLog(string drawing, string action, string result, string message)
        {
            // Inserting at index 0 keeps the newest entry at the top of the log.
            _state.LogRows.Insert(0, new MacroBatchLogRow { Drawing = drawing, Action = action, Result = result, Message = message });
        }

        /// <summary>
        /// Shows just the file part of a document name, falling back to the full name when
        /// extraction throws or yields blank.
        /// </summary>
        private static string SafeFileName(string documentName)
        {
            try
            {
                var fileName = Path.GetFileName(documentName);
                return string.IsNullOrWhiteSpace(fileName) ? documentName : fileName;
            }
            catch
            {
                return documentName;
            }
        }
    }
}
