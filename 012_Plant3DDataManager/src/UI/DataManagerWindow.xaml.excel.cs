/*
 * Exports the grid's filtered Data Manager rows to an .xlsx workbook and imports an edited
 * workbook back as staged pending changes. It also handles the zoom options and the start of grid
 * cell edits. Export writes an object key column (the row's part key plus its row ID) ahead of the
 * visible grid columns. Import matches each sheet row by that key, or by the Row column when the
 * key header is absent, against the rows that currently pass the filters. Matched cells go through
 * StagePendingChange like manual edits, so nothing reaches the drawings until Accept, and per-row
 * comments are saved to a marked copy of the workbook. The cell-edit handlers apply the same tag
 * and EditableFields rules as import and record the active edit's row, field and start value in
 * shared fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Autodesk.AutoCAD.ApplicationServices;

namespace Plant3DDataManager.UI
{
    public partial class DataManagerWindow : UserControl
    {
        /// <summary>
        /// Returns the options in the order and subset exposed by the collection's default view, so
        /// sorting or filtering on that view is respected. It falls back to the raw collection only
        /// when the view is null.
        /// </summary>
        private static IEnumerable<CheckOption> VisibleOptions(ObservableCollection<CheckOption> options)
        {
            var view = CollectionViewSource.GetDefaultView(options);
            return view?.Cast<CheckOption>().ToList() ?? options.ToList();
        }

        /// <summary>
        /// Returns false only when the user picks Cancel. When no temporary filter is active it
        /// returns true without asking. Choosing No clears the filters and re-applies them before
        /// returning, so _filteredRows read afterwards reflects the wider set.
        /// </summary>
        private bool PrepareExcelImportFilters()
        {
            if (!HasTemporaryImportFilter())
            {
                return true;
            }

            var result = MessageBox.Show(
                "Excel import only matches rows inside the currently selected classes and the current filter result. Rows hidden by search or temporary filters will be skipped." +
                Environment.NewLine + Environment.NewLine +
                "Choose Yes to continue with the filtered rows, No to clear search and temporary filters first, or Cancel to stop.",
                "Import filtered DataManager rows?",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }

            if (result == MessageBoxResult.No)
            {
                ClearTemporaryImportFilters();
            }

            return true;
        }

        /// <summary>
        /// The duplicates-only checkbox counts only while it is visible; a checked but hidden box
        /// does not trigger the prompt.
        /// </summary>
        private bool HasTemporaryImportFilter()
        {
            return !string.IsNullOrWhiteSpace(SearchBox.Text) ||
                _selectedObjectsFilterActive ||
                (DuplicatesOnlyCheckBox.Visibility == Visibility.Visible && (DuplicatesOnlyCheckBox.IsChecked ?? false));
        }

        private void ClearTemporaryImportFilters()
        {
            // Stops the debounce timer first so a queued search tick does not re-filter using the
            // old text after the box is cleared.
            _searchDebounceTimer.Stop();
            SearchBox.Text = string.Empty;
            ClearSelectedObjectsFilter();
            if (DuplicatesOnlyCheckBox.Visibility == Visibility.Visible)
            {
                DuplicatesOnlyCheckBox.IsChecked = false;
            }
            // Filtering is re-applied once, after all three filters have been reset.
            ApplyFilters();
        }

        private IEnumerable<DataManagerRow> RowsInSelectedClasses()
        {
            var selectedClasses = AppliedClassNames();
            // Uses the applied classes only and ignores search and temporary filters. Import uses
            // this wider scope to tell rows hidden by a filter from rows that do not exist.
            return _currentResult.Rows.Where(r => selectedClasses.Contains(r.ClassName));
        }

        /// <summary>
        /// Text beginning "Could not" is the error message produced when the marked copy fails to
        /// save, and it is appended unchanged. Any other non-blank text is a path and gets a label,
        /// e.g. "C:\x.xlsx" becomes " Result comments: C:\x.xlsx".
        /// </summary>
        private static string ImportResultCopyStatusText(string resultCopyPath)
        {
            if (string.IsNullOrWhiteSpace(resultCopyPath))
            {
                return "";
            }

            return resultCopyPath.StartsWith("Could not", StringComparison.OrdinalIgnoreCase)
                ? " " + resultCopyPath
                : " Result comments: " + resultCopyPath;
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Takes a snapshot of the filtered rows, so the export contains exactly what the grid
            // currently shows.
            var rows = _filteredRows.ToList();
            if (rows.Count == 0)
            {
                StatusText.Text = "Nothing to export.";
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export filtered DataManager rows to Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = "Plant3DDataManager-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xlsx",
                AddExtension = true,
                DefaultExt = ".xlsx"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                Cursor = Cursors.Wait;
                var columns = BuildExcelColumns(rows);
                // The row count tells the exporter how many row indexes to request; every column
                // getter indexes into this same snapshot.
                ExcelExportImport.Export(dialog.FileName, columns, rows.Count);
                // Each placeholder is substituted with Replace, e.g. 1234 rows under an en-US
                // culture become "Exported 1,234 row(s) to ...".
                StatusText.Text = "Exported {0:n0} row(s) to {1}.".Replace("{0:n0}", rows.Count.ToString("n0")).Replace("{1}", dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Plant3D Data Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Cursor = null;
            }
        }

        private void ImportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Checks the class scope rather than _filteredRows, because the filters may still be
            // cleared in a later step.
            if (!RowsInSelectedClasses().Any())
            {
                StatusText.Text = "Load rows before importing from Excel.";
                return;
            }

            if (BlockLoadForPendingChanges())
            {
                return;
            }

            if (!PrepareExcelImportFilters())
            {
                return;
            }

            // Read only after PrepareExcelImportFilters, since answering No widens the filtered
            // set.
            var rows = _filteredRows.ToList();
            if (rows.Count == 0)
            {
                StatusText.Text = "No rows match the current import filter.";
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Import values from Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                Cursor = Cursors.Wait;
                ImportedExcelSheet sheet;
                try
                {
                    // A read failure shows its own message and returns; the outer finally still
                    // restores the cursor.
                    sheet = ExcelExportImport.Import(dialog.FileName);
                }
                catch (Exception readEx)
                {
                    MessageBox.Show("Could not read the workbook: " + readEx.Message, "Plant3D Data Manager",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

            // Map header text -> column.
            var visibleColumns = VisibleColumns();
            // Header matching is case-insensitive. If two visible columns share a header text, the
            // later one wins.
            var columnByHeader = new Dictionary<string, DataGridColumn>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in visibleColumns)
            {
                columnByHeader[HeaderText(column)] = column;
            }

            // Match each spreadsheet row to a Data Manager row. Rows from a newer export contain a
            // hidden Object ID; older workbooks fall back to the Row column.
            var selectedRows = RowsInSelectedClasses().ToList();
            // Keeps only keys that occur once. A key shared by two rows is dropped entirely, so a
            // sheet row carrying it matches nothing and is reported as not found.
            var rowsByObjectKey = rows
                .GroupBy(r => BuildExcelObjectKey(r), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var rowsById = rows
                .GroupBy(r => r.RowId)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First());
            // Same unique-key lookups over the class scope. They are used only to choose the skip
            // comment, never to pick a target.
            var selectedRowsByObjectKey = selectedRows
                .GroupBy(r => BuildExcelObjectKey(r), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var selectedRowsById = selectedRows
                .GroupBy(r => r.RowId)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First());

            int changed = 0, skippedRows = 0, skippedCells = 0;
            // Keyed by the sheet row index; the dictionary becomes the comment column of the
            // marked copy.
            var rowComments = new Dictionary<int, string>();
            var changeRecords = new List<ExcelImportChange>();

            // Resolve spreadsheet column index -> data manager field once; null when the header
            // did not match a field.
            var columnMap = new List<(DataGridColumn Column, string Field)>();
            // columnMap stays positionally aligned with sheet.Headers, so value index c maps to
            // entry c. A header with no visible column, or a column without a field, gets (null,
            // null).
            foreach (var header in sheet.Headers)
            {
                DataGridColumn column;
                if (!columnByHeader.TryGetValue(header, out column))
                {
                    columnMap.Add((null, null));
                    continue;
                }

                string field;
                columnMap.Add(_columnFields.TryGetValue(column, out field) ? (column, field) : (null, null));
            }

            // Index of the first header equal to the key header ignoring case, or -1 when no
            // header matches. The Row index below works the same way.
            int keyColumnIndex = Array.IndexOf(sheet.Headers.ToArray(), sheet.Headers.FirstOrDefault(h =>
                string.Equals(h, ExcelObjectKeyHeader, StringComparison.OrdinalIgnoreCase)));
            int rowIdColumnIndex = Array.IndexOf(sheet.Headers.ToArray(), sheet.Headers.FirstOrDefault(h =>
                string.Equals(h, "Row", StringComparison.OrdinalIgnoreCase)));
            foreach (var imported in sheet.Rows)
            {
                var values = imported.Values;
                DataManagerRow target = null;
                bool existsButHidden = false;

                // The object key is used when the sheet has a key column and this row's key cell
                // is not blank.
                if (keyColumnIndex >= 0 && keyColumnIndex < values.Count &&
                    !string.IsNullOrWhiteSpace(values[keyColumnIndex]))
                {
                    string objectKey = values[keyColumnIndex].Trim();
                    DataManagerRow candidate;
                    if (rowsByObjectKey.TryGetValue(objectKey, out candidate))
                    {
                        target = candidate;
                    }
                    else
                    {
                        existsButHidden = selectedRowsByObjectKey.ContainsKey(objectKey);
                    }
                }
                else
                {
                    int rowId;
                    // The Row fallback applies only when the sheet has no key column at all. A row
                    // with a blank key cell in a keyed sheet, or a non-integer Row cell, matches
                    // nothing and is skipped.
                    if (keyColumnIndex < 0 && rowIdColumnIndex >= 0 && rowIdColumnIndex < values.Count &&
                        int.TryParse(values[rowIdColumnIndex], out rowId))
                    {
                        DataManagerRow candidate;
                        if (rowsById.TryGetValue(rowId, out candidate))
                        {
                            target = candidate;
                        }
                        else
                        {
                            existsButHidden = selectedRowsById.ContainsKey(rowId);
                        }
                    }
                }

                // The comment tells apart a row that exists in the class scope but is filtered out
                // from a row that is missing or ambiguous.
                if (target == null)
                {
                    skippedRows++;
                    rowComments[imported.SheetRowIndex] = existsButHidden
                        ? "Skipped - row is hidden by the current search/filter."
                        : "Skipped - object ID was not found in the current import scope.";
                    continue;
                }

                int changedColumns = 0;
                int matchedColumns = 0;
                int skippedColumnsForRow = 0;
                var changedHeaders = new List<string>();

                // Bounded by both counts, so values beyond the last header are ignored and short
                // rows simply stop early.
                for (int c = 0; c < values.Count && c < columnMap.Count; c++)
                {
                    var mapping = columnMap[c];
                    if (mapping.Column == null || string.IsNullOrEmpty(mapping.Field))
                    {
                        // Unmapped cells count as skipped, except the object key column, which
                        // never maps to a field.
                        if (!IsExcelSystemColumn(c < sheet.Headers.Count ? sheet.Headers[c] : ""))
                        {
                            skippedCells++;
                            skippedColumnsForRow++;
                        }
                        continue;
                    }

                    // Tag fields are never imported, even when the row lists them as editable.
                    if (IsTagField(mapping.Field))
                    {
                        skippedCells++;
                        skippedColumnsForRow++;
                        continue;
                    }

                    // Respect per-class edit rules.
                    if (!target.EditableFields.Contains(mapping.Field))
                    {
                        skippedCells++;
                        skippedColumnsForRow++;
                        continue;
                    }

                    // Counted before the comparison, so a cell holding an unchanged value still
                    // counts as matched.
                    matchedColumns++;
                    // A null cell becomes "", so a blank cell stages clearing a non-empty current
                    // value.
                    string newValue = values[c] ?? "";
                    string currentValue;
                    currentValue = target[mapping.Field];

                    // The comparison is ordinal, so a difference only in case or whitespace is
                    // staged as a change.
                    if (string.Equals(currentValue, newValue, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Imports stage changes exactly like manual cell edits; the user reviews all
                    // drawings and writes them with Accept.
                    StagePendingChange(target, mapping.Field, currentValue, newValue, "Excel import");
                    // Reads the entry back from _pendingChanges, so the record shows what
                    // StagePendingChange stored under that key rather than the local before and
                    // after values.
                    var staged = _pendingChanges[PendingKey(target, mapping.Field)];
                    changeRecords.Add(new ExcelImportChange(imported.SheetRowIndex,
                        target.DrawingName, target.RowId, target.ClassName,
                        HeaderText(mapping.Column), staged.OldValue, staged.NewValue,
                        staged.Source));
                    changed++;
                    changedColumns++;
                    changedHeaders.Add(HeaderText(mapping.Column));
                }

                // Priority is changed, then matched but unchanged, then only skipped cells. A row
                // whose only cells were the object key gets no comment.
                if (changedColumns > 0)
                {
                    rowComments[imported.SheetRowIndex] = "Changed columns: " + string.Join(", ", changedHeaders) + ".";
                }
                else if (matchedColumns > 0)
                {
                    rowComments[imported.SheetRowIndex] = "Skipped - no editable values changed.";
                }
                else if (skippedColumnsForRow > 0)
                {
                    rowComments[imported.SheetRowIndex] = "Skipped - only read-only or tag fields were present.";
                }
            }

            // Refreshes the grid so the staged values become visible.
            RowsGrid.Items.Refresh();
            int pendingNow = _pendingChanges.Count;

            string resultCopyPath = "";
            // The marked copy is written only when at least one row has a comment. A write failure
            // becomes message text starting "Could not", which both status builders below
            // recognise.
            if (rowComments.Count > 0)
            {
                try
                {
                    resultCopyPath = ExcelExportImport.SaveImportResultCopy(dialog.FileName, rowComments, changeRecords);
                }
                catch (Exception writeEx)
                {
                    resultCopyPath = "Could not create marked Excel copy: " + writeEx.Message;
                }
            }

            if (changed == 0)
            {
                StatusText.Text =
                    $"Imported 0 editable changes from {dialog.FileName}. " +
                    $"{skippedRows} row(s) and {skippedCells} cell(s) skipped (no match or read-only)." +
                    ImportResultCopyStatusText(resultCopyPath);
            }
            else
            {
                StatusText.Text =
                    $"Staged {changed:n0} change(s) from Excel. {pendingNow:n0} pending. " +
                    $"Click Accept to apply them to the affected drawings." +
                    ImportResultCopyStatusText(resultCopyPath);
            }
            // Updates the pending-change buttons after import.
            UpdatePendingButtonState();

            if (rowComments.Count > 0)
            {
                // Uses the same "Could not" convention as ImportResultCopyStatusText, but places
                // the text on separate lines for the dialog.
                string pathMessage = string.IsNullOrWhiteSpace(resultCopyPath)
                    ? ""
                    : resultCopyPath.StartsWith("Could not", StringComparison.OrdinalIgnoreCase)
                        ? Environment.NewLine + Environment.NewLine + resultCopyPath
                        : Environment.NewLine + Environment.NewLine + "A marked copy was saved here:" + Environment.NewLine + resultCopyPath;
                MessageBox.Show(
                    $"GarmeVia wrote import comments for {rowComments.Count:n0} Excel row(s)." +
                    Environment.NewLine + Environment.NewLine +
                    (changeRecords.Count > 0
                        ? $"The result workbook includes {changeRecords.Count:n0} before/after change(s) on the 'GarmeVia Import Changes' sheet." +
                          Environment.NewLine + Environment.NewLine
                        : "") +
                    "Re-export from Data Manager if the workbook does not contain the hidden object ID column." +
                    pathMessage,
                    "Excel import comments",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            }
            catch (Exception ex)
            {
                // Catches errors from matching, staging or the status update; a workbook read
                // failure is reported earlier.
                MessageBox.Show(ex.Message, "Plant3D Data Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Cursor = null;
            }
        }

        /// <summary>
        /// The object key column comes first and is never editable. Visible grid columns follow in
        /// RowsGrid.Columns order. A column is editable only when it maps to a non-tag field that
        /// at least one exported row allows. The getters index rows by rowIndex, so valid indexes
        /// are 0 to rows.Count - 1.
        /// </summary>
        private List<ExcelExportColumn> BuildExcelColumns(IReadOnlyList<DataManagerRow> rows)
        {
            var columns = new List<ExcelExportColumn>
            {
                new ExcelExportColumn(ExcelObjectKeyHeader, false,
                    rowIndex => BuildExcelObjectKey(rows[rowIndex]), true)
            };

            foreach (var column in RowsGrid.Columns.Where(c => c.Visibility == Visibility.Visible))
            {
                string field;
                var header = HeaderText(column);
                var editable = false;
                // The getter is fetched per column outside the lambda, so each closure keeps the
                // getter for its own column.
                Func<DataManagerRow, string> getter = ExportValueGetter(column);

                if (_columnFields.TryGetValue(column, out field))
                {
                    editable = !IsTagField(field) && rows.Any(r => r.EditableFields.Contains(field));
                }

                columns.Add(new ExcelExportColumn(header, editable, rowIndex => getter(rows[rowIndex]), false));
            }

            return columns;
        }

        private static string BuildExcelObjectKey(DataManagerRow row)
        {
            // For example, part key "P1" and row ID 42 give "P1:42". The invariant culture keeps
            // the number free of locale formatting, so export and import produce the same key.
            return row.Context.PartKey + ":" + row.RowId.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsExcelSystemColumn(string header)
        {
            return string.Equals(header, ExcelObjectKeyHeader, StringComparison.OrdinalIgnoreCase);
        }

        private void ZoomCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Updates the factor box visibility and saves the settings. Turning zoom on also zooms
            // to the current selection at once.
            UpdateZoomFactorVisibility();
            SaveScopeSettings();
            if (ZoomCheckBox.IsChecked ?? false)
            {
                ZoomToCurrentSelection(true);
            }
        }

        private void ZoomFactorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Saves the raw text on every keystroke; it is normalised only on lost focus or Enter.
            SaveScopeSettings();
        }

        private void ZoomFactorBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Replaces the typed text with the formatted value of CurrentZoomFactor, so unparsable
            // input shows whatever value that method returns.
            ZoomFactorBox.Text = FormatZoomFactor(CurrentZoomFactor());
            SaveScopeSettings();
        }

        private void ZoomFactorBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            ZoomFactorBox.Text = FormatZoomFactor(CurrentZoomFactor());
            SaveScopeSettings();
            // Marks Enter as handled so other handlers do not process it further.
            e.Handled = true;
        }

        private void RowsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Read-only values and calculated tags stay non-editable.
            string field;
            // Columns without a field mapping and items that are not DataManagerRow keep the
            // grid's default behaviour. Tag fields, and fields missing from the row's
            // EditableFields, are cancelled.
            if (!_columnFields.TryGetValue(e.Column, out field) ||
                !(e.Row.Item is DataManagerRow row))
            {
                return;
            }

            if (IsTagField(field))
            {
                e.Cancel = true;
                return;
            }

            // Per-class/per-column edit rules.
            if (!row.EditableFields.Contains(field))
            {
                e.Cancel = true;
            }
        }

        private void RowsGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Clears any previous tracking before every edit, so a rejected edit below leaves
            // nothing tracked.
            ClearActiveEditTracking();

            // Applies the same rules as RowsGrid_BeginningEdit, so only permitted edits are
            // tracked.
            if (!_columnFields.TryGetValue(e.Column, out var field) ||
                !(e.Row.Item is DataManagerRow row) ||
                IsTagField(field) ||
                !row.EditableFields.Contains(field))
            {
                return;
            }

            _activeEditRow = row;
            _activeEditField = field;
            // The start value is captured before any typing, so later comparisons can tell whether
            // the text changed.
            _activeEditStartValue = row[field];
            var startedByDirectInput = IsDirectTextInput(e.EditingEventArgs);

            if (e.EditingElement is TextBox textBox)
            {
                _activeEditTextBox = textBox;
                textBox.TextChanged += ActiveEditTextBox_TextChanged;
                PrepareTextEditorSelection(textBox, startedByDirectInput);
            }
            else if (e.EditingElement is ComboBox comboBox)
            {
                _activeEditComboBox = comboBox;
                // Registered with handledEventsToo set to true, so TextChanged from the combo
                // box's inner text box still arrives when it is marked handled.
                comboBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(ActiveEditComboBox_TextChanged), true);
                comboBox.SelectionChanged += ActiveEditComboBox_SelectionChanged;
                // Deferred to Input priority because the combo box's editable text box may not
                // exist yet while this event runs.
                comboBox.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (startedByDirectInput && TryGetEditableComboBoxTextBox(comboBox, out var comboTextBox))
                    {
                        PrepareTextEditorSelection(comboTextBox, true);
                        return;
                    }

                    SelectEditableText(comboBox);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// When the edit was not started by typing, all text is selected. When it was, and the
        /// typed character has already replaced the start value, the caret moves to the end.
        /// Otherwise the text is selected now, and a Background-priority callback collapses the
        /// selection if the flag is still set and the box still has focus.
        /// </summary>
        private void PrepareTextEditorSelection(TextBox textBox, bool startedByDirectInput)
        {
            if (!startedByDirectInput)
            {
                textBox.SelectAll();
                return;
            }

            _collapseSelectionAfterDirectInput = true;
            if (!string.Equals(textBox.Text ?? "", _activeEditStartValue, StringComparison.Ordinal))
            {
                CollapseSelectionAtEnd(textBox);
                _collapseSelectionAfterDirectInput = false;
                return;
            }

            textBox.SelectAll();
            textBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_collapseSelectionAfterDirectInput && textBox.IsKeyboardFocusWithin)
                {
                    CollapseSelectionAtEnd(textBox);
                    _collapseSelectionAfterDirectInput = false;
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Puts the caret after the last character with nothing selected; null text gives caret
        /// index 0.
        /// </summary>
        private static void CollapseSelectionAtEnd(TextBox textBox)
        {
            textBox.CaretIndex = textBox.Text?.Length ?? 0;
            textBox.SelectionLength = 0;
        }
    }
}
