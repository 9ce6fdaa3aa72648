/*
 * Handles the validator window's setup and results actions: editing compare mappings and extra
 * result columns, loading and binding the per-side row previews, exclude-regex filters, exporting
 * results, and zooming from a result to its linked object. Loading a preview for a side goes
 * through LoadSidePreview, which fetches rows with LoadRowsDataSet, stores them with
 * SetSideDataSet and then calls BindSidePreview, which hands off to BindDataSet to filter and show
 * them. The _mappings and _resultColumns collections decide which fields a preview requests and
 * shows first, through PreviewPriorityFields. An exclude pattern works in two steps: text typed in
 * the box only marks matching key rows in the preview, and rows are removed only once
 * CommitExcludeRegex copies it into the active pattern field for that side. Classes must be saved
 * through ApplyFilters before previews load, and OData-backed data must pass
 * EnsureCurrentODataProofs before it is bound or exported.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Plant3DDataValidator.Core;
using Plant3DDataValidator.Models;
using Plant3DDataBridge.DataAccess;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Plant3DDataValidator.UI
{
    public partial class DataValidatorWindow : UserControl
    {
        /// <summary>
        /// Picks what to remove from SelectedItems first, then SelectedItem, then CurrentItem, so a
        /// row that only holds the focus can still be removed when nothing is selected.
        /// </summary>
        private void RemoveMapping_Click(object sender, RoutedEventArgs e)
        {
            // Commits the cell and then the row so any pending edit lands in its bound mapping
            // before the collection is changed.
            MappingsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            MappingsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // Distinct stops one mapping that is listed twice from being counted twice in the
            // status message.
            var targetMappings = MappingsGrid.SelectedItems
                .OfType<ValidationFieldMapping>()
                .Distinct()
                .ToList();

            if (targetMappings.Count == 0 &&
                MappingsGrid.SelectedItem is ValidationFieldMapping selectedMapping)
            {
                targetMappings.Add(selectedMapping);
            }

            if (targetMappings.Count == 0 &&
                MappingsGrid.CurrentItem is ValidationFieldMapping currentMapping)
            {
                targetMappings.Add(currentMapping);
            }

            if (targetMappings.Count == 0)
            {
                StatusText.Text = "Select a mapping row to remove.";
                return;
            }

            // Takes the lowest list position among the removed mappings so the selection can stay
            // near them. For example, removing positions 2 and 4 from six rows gives firstIndex 2,
            // four rows are left, and row min(2, 3) = 2 is selected. Mappings already gone from
            // the list give -1 and are dropped, and DefaultIfEmpty(0) covers the case where none
            // are found.
            int firstIndex = targetMappings
                .Select(_mappings.IndexOf)
                .Where(index => index >= 0)
                .DefaultIfEmpty(0)
                .Min();

            foreach (ValidationFieldMapping mapping in targetMappings)
            {
                _mappings.Remove(mapping);
            }

            // Clamps the index to the shrunken list, and sets no selection when the list is now
            // empty.
            if (_mappings.Count > 0)
                MappingsGrid.SelectedIndex = Math.Min(firstIndex, _mappings.Count - 1);

            StatusText.Text = targetMappings.Count == 1
                ? "Mapping removed."
                : $"Removed {targetMappings.Count} mappings.";
            UpdateResultsGuideOverlay();
        }

        private void AddResultColumnA_Click(object sender, RoutedEventArgs e)
        {
            AddResultColumn("A", SelectedResultField(ResultAFieldCombo));
        }

        private void AddResultColumnB_Click(object sender, RoutedEventArgs e)
        {
            AddResultColumn("B", SelectedResultField(ResultBFieldCombo));
        }

        private void AddResultColumnC_Click(object sender, RoutedEventArgs e)
        {
            // A C result column needs a Data C source, so the button does nothing but report until
            // one is chosen.
            if (SourceCCombo.SelectedItem is not ValidatorSourceOption)
            {
                StatusText.Text = "Choose a Data C source before adding a C result column.";
                return;
            }

            AddResultColumn("C", SelectedResultField(ResultCFieldCombo));
        }

        private void RemoveResultColumn_Click(object sender, RoutedEventArgs e)
        {
            // Copies the selection with ToList before removing, because removing items changes
            // SelectedItems while the loop runs.
            foreach (ValidationResultPropertyColumn column in
                     ResultColumnsGrid.SelectedItems.Cast<ValidationResultPropertyColumn>().ToList())
            {
                _resultColumns.Remove(column);
            }

            UpdateResultColumns();
        }

        /// <summary>
        /// Trims the field and rejects blanks, then adds a column only when no column with the same
        /// source and field exists, compared ignoring case. For example, "A" with " Tag " is stored
        /// as "Tag", and a later "a" with "tag" adds nothing. The status still reads "Added" and
        /// the columns are still refreshed when the column already exists.
        /// </summary>
        private void AddResultColumn(string source, string field)
        {
            field = field?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(field))
            {
                StatusText.Text = "Choose a property before adding a result column.";
                return;
            }

            bool exists = _resultColumns.Any(c =>
                string.Equals(c.Source, source, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.Field, field, StringComparison.OrdinalIgnoreCase));

            if (!exists)
            {
                _resultColumns.Add(new ValidationResultPropertyColumn
                {
                    Source = source,
                    Field = field
                });
            }

            UpdateResultColumns();
            StatusText.Text = $"Added {source} {field} to validation results.";
            UpdateResultsGuideOverlay();
        }

        private void ApplyFilters_Click(object sender, RoutedEventArgs e)
        {
            // The steps run in order: check the exclude patterns, require classes for A and B,
            // mark the class selection as applied, refresh the previews, make sure there is a
            // first mapping, and only then switch to the compare tab.
            if (!ValidateExcludeFilters())
            {
                return;
            }

            if (!HasRequiredClassSelections())
            {
                // Sends the user back to the first tab, where classes are chosen, when a required
                // class selection is missing.
                SetupTabs.SelectedIndex = 0;
                StatusText.Text = "Choose at least one class for Data A and Data B before continuing.";
                UpdateResultsGuideOverlay();
                return;
            }

            _classSelectionApplied = true;
            RefreshPreviews();
            EnsureInitialCompareMapping();
            SetupTabs.SelectedIndex = 2;
            StatusText.Text = "Class choices saved. Choose the fields you want to compare.";
            UpdateResultsGuideOverlay();
        }

        private void SetupTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selectors inside the tabs also raise
            // it here. Checking the source keeps only real tab switches from running the mapping
            // setup.
            if (!ReferenceEquals(e.Source, SetupTabs))
            {
                return;
            }

            if (SetupTabs.SelectedIndex == 2)
            {
                EnsureInitialCompareMapping();
            }

            UpdateResultsGuideOverlay();
        }

        private void LoadPreviewA_Click(object sender, RoutedEventArgs e)
        {
            LoadSidePreview("A");
        }

        private void LoadPreviewB_Click(object sender, RoutedEventArgs e)
        {
            LoadSidePreview("B");
        }

        private void LoadPreviewC_Click(object sender, RoutedEventArgs e)
        {
            if (SourceCCombo.SelectedItem is not ValidatorSourceOption)
            {
                StatusText.Text = "Choose a Data C source before loading the C preview.";
                return;
            }

            LoadSidePreview("C");
        }

        /// <summary>
        /// Loads the preview rows for one side: it needs a chosen source, a loaded data set (it
        /// loads the current sources if there is none yet) and a saved class choice. It then loads
        /// rows within the current limit, stores them, rebuilds the class tree and binds the grid.
        /// </summary>
        private void LoadSidePreview(string side)
        {
            var source = SideSource(side);
            if (source == null)
            {
                StatusText.Text = $"Choose Data {side} before loading preview.";
                return;
            }

            // Runs the source load only when this side has no data set yet, and stops if that load
            // reports failure.
            if (SideDataSet(side) == null && !LoadCurrentSources(false, false, null, null, null, null, null, null))
            {
                return;
            }

            if (!HasSideClassSelection(side))
            {
                SetupTabs.SelectedIndex = 0;
                StatusText.Text = $"Choose at least one class for Data {side}, then click Save class choices before loading preview.";
                UpdateResultsGuideOverlay();
                return;
            }

            ValidatorRowLoadRequest loadRequest = BuildPreviewLoadRequest(side);
            string progressLabel = $"Data {side}";
            // Reads the one-shot cache bypass flag before loading. The finally block clears it
            // whether the load succeeds, is cancelled or fails, so the bypass covers a single
            // load.
            bool bypassPersistentRowCache = _bypassPersistentRowCacheForNextRowLoads;
            ShowProgress($"Loading {progressLabel} preview...");
            try
            {
                // BeginCancelableLoad supplies the token for this load, and EndCancelableLoad in
                // the finally block pairs with it.
                var cancellation = BeginCancelableLoad();
                ValidationDataSet dataSet = LoadRowsDataSet(source, loadRequest, progressLabel, cancellation.Token, bypassPersistentRowCache);
                SetSideDataSet(side, dataSet);
                // Records the row limit this data set was loaded with.
                // PreviewRowLimitCombo_SelectionChanged reads it later to decide whether a reload
                // is needed.
                SetSidePreviewLimit(side, loadRequest.MaxRows);
                LoadClassTreeOptions(side, null, SideSelectedClasses(side));
                BindSidePreview(side);
                StatusText.Text = $"{progressLabel} preview loaded with {dataSet.Rows.Count:n0} filtered row(s).";
            }
            catch (OperationCanceledException)
            {
                // No cancellation message is shown while the window is closing.
                if (!_isClosing)
                {
                    StatusText.Text = $"{progressLabel} preview load cancelled.";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"{progressLabel} preview load failed: {ex.Message}";
            }
            finally
            {
                _bypassPersistentRowCacheForNextRowLoads = false;
                EndCancelableLoad();
                HideProgress();
            }
        }

        /// <summary>
        /// The request asks for the key field first, then mapped and result-column fields, in the
        /// order PreviewPriorityFields gives. It passes no families and the side's selected
        /// classes, filters by class only when the side has a class tree, and takes its row cap
        /// from the preview limit setting, where 0 means all rows.
        /// </summary>
        private ValidatorRowLoadRequest BuildPreviewLoadRequest(string side)
        {
            string keyField = KeyFieldForSide(side);
            return new ValidatorRowLoadRequest
            {
                Fields = PreviewPriorityFields(side, keyField),
                Families = Array.Empty<string>(),
                Classes = SelectedClassNames(side),
                UseClassFilter = HasClassTree(side),
                MaxRows = CurrentPreviewRowLimitSetting()
            };
        }

        private void SelectAllClassesA_Click(object sender, RoutedEventArgs e)
        {
            // Each class-tree button checks or clears every class in its side's tree through
            // SetTreeChecked.
            SetTreeChecked("A", true);
        }

        private void ClearClassesA_Click(object sender, RoutedEventArgs e)
        {
            SetTreeChecked("A", false);
        }

        private void SelectAllClassesB_Click(object sender, RoutedEventArgs e)
        {
            SetTreeChecked("B", true);
        }

        private void ClearClassesB_Click(object sender, RoutedEventArgs e)
        {
            SetTreeChecked("B", false);
        }

        private void SelectAllClassesC_Click(object sender, RoutedEventArgs e)
        {
            SetTreeChecked("C", true);
        }

        private void ClearClassesC_Click(object sender, RoutedEventArgs e)
        {
            SetTreeChecked("C", false);
        }

        private void ZoomA_Click(object sender, RoutedEventArgs e)
        {
            // Each zoom button acts on the result row currently selected and does nothing when
            // none is selected.
            ZoomSelected("A");
        }

        private void ZoomB_Click(object sender, RoutedEventArgs e)
        {
            ZoomSelected("B");
        }

        private void ZoomC_Click(object sender, RoutedEventArgs e)
        {
            ZoomSelected("C");
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // The OData proofs are checked both before the save dialog opens and again after it
            // closes, so they are still current at the moment the file is written.
            if (!EnsureCurrentODataProofs(_resultODataProofs))
            {
                return;
            }

            // Takes a copy of _issues, not _allIssues, before the dialog opens, so the file holds
            // the results the grid shows at that time.
            List<ValidationIssue> exportIssues = _issues.ToList();
            if (exportIssues.Count == 0)
            {
                StatusText.Text = "No validation results to export.";
                return;
            }

            // The suggested file name carries the local date and time, for example
            // Plant3DDataValidator-20240101-093000.xlsx.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export validation results",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"Plant3DDataValidator-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            if (!EnsureCurrentODataProofs(_resultODataProofs))
            {
                return;
            }

            try
            {
                ValidationResultExporter.ExportXlsx(
                    dialog.FileName,
                    exportIssues,
                    _resultColumns.ToList(),
                    _lastValidatedAt);
                StatusText.Text = $"Exported {exportIssues.Count:n0} result(s) to {dialog.FileName}.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Export failed: " + ex.Message;
                MessageBox.Show(ex.Message, "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearResults_Click(object sender, RoutedEventArgs e)
        {
            // Clears the proofs, source kinds, both issue lists, the validation time and the
            // stored snapshot together, then rebuilds the status filter choices and the title to
            // match the empty results.
            _resultODataProofs.Clear();
            _resultSourceKinds.Clear();
            _allIssues.Clear();
            _issues.Clear();
            _lastValidatedAt = null;
            ValidationResultSnapshotStore.Clear();
            UpdateAvailableStatusFilters();
            UpdateResultsTitle();
            StatusText.Text = "Validation results cleared.";
        }

        private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Cancels and then commits any edit so no cell is left in edit mode. The event is
            // marked handled so the double-click goes no further.
            ResultsGrid.CancelEdit();
            ResultsGrid.CommitEdit();
            StatusText.Text = "Double-click zoom is disabled. Select a result, then use Zoom A, B or C.";
            e.Handled = true;
        }

        private void ResultsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Finds the row under the pointer by walking up from the clicked element, and ignores
            // clicks outside a result row.
            DataGridRow? row = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row?.Item is not ValidationIssue issue)
            {
                return;
            }

            // Selects the clicked row only if it is not already selected, so a multi-row selection
            // that includes it is kept.
            if (!row.IsSelected)
            {
                ResultsGrid.SelectedItem = issue;
            }

            // A new menu is built on each right press, so its zoom items always match this row's
            // linked A, B and C rows.
            var menu = new ContextMenu();
            AddResultZoomMenuItem(menu, issue, "A", issue.RowA);
            AddResultZoomMenuItem(menu, issue, "B", issue.RowB);
            if (HasDataCSource)
            {
                AddResultZoomMenuItem(menu, issue, "C", issue.RowC);
            }

            // Accepting A's values into B (AcceptDirection.ApplyToB) writes the checked value
            // mismatches through the B drawings' data links; only a writable B source offers it.
            if ((SourceBCombo.SelectedItem as ValidatorSourceOption)?.IsWritable == true
                && issue.Kind == ValidationIssueKind.ValueMismatch)
            {
                // The write action passes every issue in _issues, not just the clicked one, to
                // ValidationWriteService.Apply, then rebuilds the status filters and reapplies
                // them so the changed statuses show.
                var write = new MenuItem { Header = "Write checked A values to B" };
                write.Click += (_, _) =>
                {
                    string summary = ValidationWriteService.Apply(_issues.ToList(), AcceptDirection.ApplyToB);
                    UpdateAvailableStatusFilters();
                    ApplyResultFilters();
                    StatusText.Text = summary;
                };
                menu.Items.Add(write);
            }

            // When no zoom or write item applies, a disabled placeholder keeps the menu from
            // opening empty.
            if (menu.Items.Count == 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "No linked objects available",
                    IsEnabled = false
                });
            }

            row.ContextMenu = menu;
        }

        /// <summary>
        /// Adds a zoom item only when the issue has a row on that side. The side and issue travel
        /// in the item's Tag, which ResultZoomMenuItem_Click reads back.
        /// </summary>
        private void AddResultZoomMenuItem(ItemsControl menu, ValidationIssue issue, string side, ValidationRow? target)
        {
            if (target == null)
            {
                return;
            }

            var item = new MenuItem
            {
                Header = $"Zoom to Data {side}",
                Tag = new ResultZoomTarget(issue, side)
            };
            item.Click += ResultZoomMenuItem_Click;
            menu.Items.Add(item);
        }

        /// <summary>
        /// Checks the starting element itself first and then its visual parents, and returns null
        /// when no ancestor of type T exists or the source is null.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? source)
            where T : DependencyObject
        {
            while (source != null)
            {
                if (source is T typedParent)
                {
                    return typedParent;
                }

                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }

            return null;
        }

        private void ResultZoomMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem item ||
                item.Tag is not ResultZoomTarget target)
            {
                return;
            }

            ZoomIssue(target.Issue, target.Side);
        }

        private void ZoomSelected(string side)
        {
            if (ResultsGrid.SelectedItem is ValidationIssue issue)
            {
                ZoomIssue(issue, side);
            }
        }

        /// <summary>
        /// Runs as async void, so every exception is caught here and shown instead of escaping to
        /// the dispatcher. An unknown side or a missing linked row gives a null row, which is
        /// passed to the services unchanged.
        /// </summary>
        private async void ZoomIssue(ValidationIssue issue, string side)
        {
            try
            {
                ValidationRow? row = side switch
                {
                    "A" => issue.RowA,
                    "B" => issue.RowB,
                    "C" => issue.RowC,
                    _ => null
                };

                // Sets up the row's data-links manager before navigation is queued.
                EnsureRowDataLinksManager(row);

                StatusText.Text = "Checking drawing and downloading it if needed...";
                // The callback may run off the UI thread, so it posts its status and warning
                // through Dispatcher.BeginInvoke. The awaited result is then shown again on the UI
                // thread.
                ValidationNavigationResult result = await ValidationNavigationService.QueueZoomToAsync(
                    row,
                    result => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        StatusText.Text = result.Message;
                        if (!result.Success)
                        {
                            MessageBox.Show(
                                result.Message,
                                "Zoom Failed",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        }
                    })));

                StatusText.Text = result.Message;
                if (!result.Success)
                {
                    MessageBox.Show(
                        result.Message,
                        "Zoom Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Zoom failed: " + ex.Message;
                MessageBox.Show(ex.Message, "Zoom Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnlyIssues_Changed(object sender, RoutedEventArgs e)
        {
            ApplyResultFilters();
        }

        private void StatusFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flag ignores selection changes made by code while the status choices are being
            // rebuilt.
            if (_suppressStatusFilterEvents)
            {
                return;
            }

            // The only-issues checkbox is turned off whenever a specific status kind (a non-null
            // Kind) is chosen.
            OnlyIssuesCheckBox.IsEnabled = !(StatusFilterCombo.SelectedItem is StatusFilterOption { Kind: not null });
            ApplyResultFilters();
        }

        private void ResultSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyResultFilters();
        }

        private void ResultSearchBoxContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            // The submenu is found by its Tag "ResultSearchColumns" and filled again on each
            // opening, so it lists the grid's visible columns in their current display order.
            MenuItem? filtersMenu = menu.Items
                .OfType<MenuItem>()
                .FirstOrDefault(item => Equals(item.Tag, "ResultSearchColumns"));
            if (filtersMenu == null)
            {
                return;
            }

            filtersMenu.Items.Clear();
            foreach (DataGridColumn column in ResultsGrid.Columns
                .Where(column => column.Visibility == Visibility.Visible)
                .OrderBy(column => column.DisplayIndex))
            {
                // Columns with a blank header are skipped because they could not be named in a
                // search token.
                string header = column.Header?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(header))
                {
                    continue;
                }

                var item = new MenuItem
                {
                    Header = header,
                    Tag = header
                };
                item.Click += ResultSearchColumnMenuItem_Click;
                filtersMenu.Items.Add(item);
            }

            // The submenu is turned off when no visible column has a header.
            filtersMenu.IsEnabled = filtersMenu.Items.Count > 0;
        }

        private void ResultSearchColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string header })
            {
                return;
            }

            // Builds a column search token and quotes the header when it contains whitespace. For
            // example, Tag becomes Tag: and Line Number becomes "Line Number":.
            string token = header.Any(char.IsWhiteSpace)
                ? $"\"{header}\":"
                : $"{header}:";

            int selectionStart = ResultSearchBox.SelectionStart;
            string text = ResultSearchBox.Text ?? string.Empty;
            // Adds a space before the token when the character before the caret is not whitespace.
            // For example, with text "abc" and the caret at 3, inserting Tag: writes " Tag:" and
            // moves the caret to 3 + 1 + 4 = 8.
            string prefix = selectionStart > 0 && !char.IsWhiteSpace(text[selectionStart - 1])
                ? " "
                : string.Empty;

            // The token replaces any selected text, and the caret is left just after it with
            // nothing selected.
            ResultSearchBox.SelectedText = prefix + token;
            ResultSearchBox.SelectionStart = selectionStart + prefix.Length + token.Length;
            ResultSearchBox.SelectionLength = 0;
            ResultSearchBox.Focus();
        }

        private void FilterSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The filter text applies to all three class trees, so each one is rebuilt.
            RebuildClassTree("A");
            RebuildClassTree("B");
            RebuildClassTree("C");
        }

        private void ExcludeRegex_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Previews are refreshed before the pattern is checked, so the red marking follows the
            // typed text at once. Only committed patterns remove rows.
            RefreshPreviews();

            // Works out the side from the box that raised the event, and falls back to A for any
            // other sender.
            string side = ReferenceEquals(sender, ExcludeRegexCBox)
                ? "C"
                : ReferenceEquals(sender, ExcludeRegexBBox)
                    ? "B"
                    : "A";
            string pattern = ExcludeRegexText(side);
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                try
                {
                    // The regex is built only to test that it is valid. An ArgumentException shows
                    // the error and skips the usual hint.
                    CreateExcludeRegex(pattern);
                }
                catch (ArgumentException ex)
                {
                    StatusText.Text = "Regex is invalid: " + ex.Message;
                    return;
                }
            }

            StatusText.Text = "Regex changed. Matching key rows are marked red. Click Exclude matches to remove them.";
        }

        private void ApplyExcludeRegexA_Click(object sender, RoutedEventArgs e)
        {
            CommitExcludeRegex("A");
        }

        private void ApplyExcludeRegexB_Click(object sender, RoutedEventArgs e)
        {
            CommitExcludeRegex("B");
        }

        private void ApplyExcludeRegexC_Click(object sender, RoutedEventArgs e)
        {
            CommitExcludeRegex("C");
        }

        /// <summary>
        /// Validates the typed pattern, copies it into the active exclude field for that side, and
        /// refreshes the previews so matching rows are dropped. A blank pattern clears the filter,
        /// and an unknown side changes nothing.
        /// </summary>
        private void CommitExcludeRegex(string side)
        {
            if (!ValidateExcludeFilter(side, useTypedPattern: true))
            {
                return;
            }

            string pattern = ExcludeRegexText(side);
            switch (side)
            {
                case "A":
                    _activeExcludeRegexA = pattern;
                    break;
                case "B":
                    _activeExcludeRegexB = pattern;
                    break;
                case "C":
                    _activeExcludeRegexC = pattern;
                    break;
            }

            RefreshPreviews();
            string sideLabel = "Data " + side;
            string activePattern = ActiveExcludeRegexText(side);
            StatusText.Text = string.IsNullOrWhiteSpace(activePattern)
                ? sideLabel + " exclude filter cleared."
                : sideLabel + " now excludes rows where the selected key matches '" + activePattern + "'.";
        }

        private void ExcludeQuestionMarkA_Click(object sender, RoutedEventArgs e)
        {
            // The pattern \? matches a literal question mark, so this button excludes keys
            // containing '?' and commits it at once.
            ExcludeRegexABox.Text = @"\?";
            CommitExcludeRegex("A");
        }

        private void ExcludeQuestionMarkB_Click(object sender, RoutedEventArgs e)
        {
            ExcludeRegexBBox.Text = @"\?";
            CommitExcludeRegex("B");
        }

        private void ExcludeQuestionMarkC_Click(object sender, RoutedEventArgs e)
        {
            ExcludeRegexCBox.Text = @"\?";
            CommitExcludeRegex("C");
        }

        /// <summary>
        /// Reloads only the sides whose data was loaded with a smaller limit than the new one. Data
        /// C is checked only when it is loaded. The grids are refreshed afterwards either way.
        /// </summary>
        private void PreviewRowLimitCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int limit = CurrentPreviewRowLimitSetting();
            bool reloadedAny = false;

            if (ShouldReloadPreview(_dataA, _previewLoadLimitA, limit))
            {
                LoadSidePreview("A");
                reloadedAny = true;
            }

            if (ShouldReloadPreview(_dataB, _previewLoadLimitB, limit))
            {
                LoadSidePreview("B");
                reloadedAny = true;
            }

            if (_dataC != null && ShouldReloadPreview(_dataC, _previewLoadLimitC, limit))
            {
                LoadSidePreview("C");
                reloadedAny = true;
            }

            RefreshPreviews();
            // A reload already writes its own status, so the limit message is shown only when
            // nothing was reloaded.
            if (!reloadedAny)
            {
                StatusText.Text = limit == 0
                    ? "Preview row limit set to All."
                    : $"Preview row limit set to {limit:n0}.";
            }
        }

        /// <summary>
        /// Returns false when there is no data, the data holds metadata only, no load limit was
        /// recorded, or the data was loaded with limit 0, meaning all rows. Otherwise it reloads
        /// when the new limit is 0 or larger. For example, data loaded at 500 reloads for 1000 or
        /// All, but not for 200, which only trims the view.
        /// </summary>
        private static bool ShouldReloadPreview(ValidationDataSet? dataSet, int? loadedLimit, int requestedLimit)
        {
            if (dataSet == null || dataSet.IsMetadataOnly || !loadedLimit.HasValue || loadedLimit.Value == 0)
            {
                return false;
            }

            return requestedLimit == 0 || requestedLimit > loadedLimit.Value;
        }

        private void FieldSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateFieldSearchLists();
        }

        /// <summary>
        /// An OData-backed data set must carry a proof that EnsureCurrentODataProofs accepts. A
        /// missing proof clears all OData-derived state and nothing is bound.
        /// </summary>
        private void BindDataSet(ValidationDataSet dataSet, ComboBox keyCombo, DataGrid previewGrid, TextBlock title, string side)
        {
            if (IsODataSource(dataSet.Source))
            {
                if (dataSet.ODataProof == null)
                {
                    ClearODataDerivedState();
                    StatusText.Text = "External preview must be reloaded before use.";
                    return;
                }

                if (!EnsureCurrentODataProofs(new[] { dataSet.ODataProof }))
                {
                    return;
                }
            }

            string label = $"Data {side}";
            // The chosen key is read before ItemsSource is replaced, since replacing it can drop
            // the selection. The key is kept if set, otherwise PreferredKey picks one from the
            // fields.
            string selectedKeyField = SelectedComboField(keyCombo);
            keyCombo.ItemsSource = ResultFieldOptions(dataSet);
            string keyField = string.IsNullOrWhiteSpace(selectedKeyField)
                ? PreferredKey(dataSet.Fields)
                : selectedKeyField;
            SelectComboField(keyCombo, keyField);

            // Rows are filtered with the committed exclude pattern, while the typed pattern is
            // passed to BuildPreviewTable only to mark matching rows.
            ValidationDataSet filtered = FilterDataSet(
                dataSet,
                SelectedClassNames(side),
                keyField,
                ActiveExcludeRegexText(side));

            int previewLimit = CurrentPreviewRowLimitSetting();
            // Counts the rows shown. For example, 1,200 filtered rows with limit 500 shows 500,
            // and with limit 0 shows all 1,200.
            int shownRows = previewLimit == 0 ? filtered.Rows.Count : Math.Min(filtered.Rows.Count, previewLimit);
            DataTable preview = BuildPreviewTable(
                filtered,
                PreviewPriorityFields(side, keyField),
                previewLimit,
                keyField,
                ExcludeRegexText(side));
            ConfigurePreviewGrid(previewGrid, preview, dataSet);
            previewGrid.ItemsSource = preview.DefaultView;
            title.Text = dataSet.IsMetadataOnly
                ? $"{label} metadata - {dataSet.Source.Name} ({dataSet.Fields.Count:n0} field(s), rows load on Validate)"
                : PreviewTitle(label, dataSet, filtered.Rows.Count, shownRows, previewLimit);
        }

        private void BindSidePreview(string side)
        {
            var dataSet = SideDataSet(side);
            if (dataSet == null)
            {
                return;
            }

            if (side == "A")
            {
                BindDataSet(dataSet, KeyACombo, PreviewAGrid, PreviewATitle, "A");
            }
            else if (side == "B")
            {
                BindDataSet(dataSet, KeyBCombo, PreviewBGrid, PreviewBTitle, "B");
            }
            else if (side == "C")
            {
                BindDataSet(dataSet, KeyCCombo, PreviewCGrid, PreviewCTitle, "C");
            }
        }

        /// <summary>
        /// Removes the grid's source and columns and sets the Data C "not in use" title.
        /// </summary>
        private static void ClearPreviewGrid(DataGrid grid, TextBlock title)
        {
            grid.ItemsSource = null;
            grid.Columns.Clear();
            title.Text = "Data C preview - not in use";
        }

        /// <summary>
        /// With limit 0 the title shows the full count. Otherwise it shows "first 500 of 1,200"
        /// when rows were cut off, or just the shown count when all matching rows fit.
        /// </summary>
        private static string PreviewTitle(string label, ValidationDataSet dataSet, int matchingCount, int shownCount, int limit)
        {
            if (limit == 0)
            {
                return $"{label} preview - {dataSet.Source.Name} ({matchingCount:n0} row(s))";
            }

            return matchingCount > shownCount
                ? $"{label} preview - {dataSet.Source.Name} (first {shownCount:n0} of {matchingCount:n0} matching row(s))"
                : $"{label} preview - {dataSet.Source.Name} ({shownCount:n0} matching row(s))";
        }

        /// <summary>
        /// Orders fields as the key field, then each mapping's field for this side, then this
        /// side's result columns. Duplicates are dropped ignoring case, so the first place a field
        /// appears wins.
        /// </summary>
        private IReadOnlyList<string> PreviewPriorityFields(string side, string keyField)
        {
            var fields = new List<string>();
            AddPreviewField(fields, keyField);

            foreach (ValidationFieldMapping mapping in _mappings)
            {
                string field = side switch
                {
                    "A" => mapping.FieldA,
                    "B" => mapping.FieldB,
                    "C" => mapping.FieldC,
                    _ => string.Empty
                };
                AddPreviewField(fields, field);
            }

            foreach (ValidationResultPropertyColumn column in _resultColumns.Where(c =>
                         string.Equals(c.Source, side, StringComparison.OrdinalIgnoreCase)))
            {
                AddPreviewField(fields, column.Field);
            }

            return fields;
        }

        /// <summary>
        /// Trims the field and skips blanks and fields already listed, compared ignoring case.
        /// </summary>
        private static void AddPreviewField(List<string> fields, string field)
        {
            field = field?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(field) &&
                !fields.Contains(field, StringComparer.OrdinalIgnoreCase))
            {
                fields.Add(field);
            }
        }
    }
}
