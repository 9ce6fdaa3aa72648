/*
 * Handles cell editing, cell selection, clipboard copy and paste, and pending-change staging for
 * the rows grid. Edits are never written into rows here; each one goes through StagePendingChange
 * into the shared _pendingChanges collection, and UpdatePendingStatus or UpdatePendingButtonState
 * then refresh the status text and the Accept, Review and Discard controls from its count. The
 * _activeEdit* tracking fields are shared between the live TextChanged and SelectionChanged
 * handlers and RowsGrid_CellEditEnding, which reads the recorded start value and then clears
 * tracking before staging. Copy, paste and row actions map cells to positions in VisibleRows and
 * VisibleColumns, so they work in displayed order rather than in selection order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.UI
{
    public partial class DataManagerWindow : UserControl
    {
        // ---------------------------------------------------------------------
        // Selection + staged edit behavior
        // ---------------------------------------------------------------------

        private static bool IsDirectTextInput(RoutedEventArgs editingEventArgs)
        {
            // A text composition counts as typing only when it carries at least one character.
            if (editingEventArgs is TextCompositionEventArgs textComposition)
                return !string.IsNullOrEmpty(textComposition.Text);

            // Presses with Ctrl, Alt or Windows held are treated as shortcuts, not typing; Shift
            // alone is allowed, so Shift+A still counts.
            if (editingEventArgs is not KeyEventArgs keyDown
                || (keyDown.KeyboardDevice.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None)
            {
                return false;
            }

            // WPF reports some presses as Key.System and puts the real key in SystemKey, so that
            // real key is the one tested.
            Key key = keyDown.Key == Key.System ? keyDown.SystemKey : keyDown.Key;
            // Letters, top-row and numpad digits, numpad operators, the OEM punctuation keys from
            // OemSemicolon through OemBackslash, and Space count as typing; Enter, Tab, Delete,
            // arrows and function keys fall outside these ranges and return false.
            return key is (>= Key.A and <= Key.Z)
                or (>= Key.D0 and <= Key.D9)
                or (>= Key.NumPad0 and <= Key.NumPad9)
                or Key.Decimal
                or Key.Add
                or Key.Subtract
                or Key.Multiply
                or Key.Divide
                or (>= Key.OemSemicolon and <= Key.OemBackslash)
                or Key.Space;
        }

        /// <summary>
        /// Each keystroke restages the same row and field against the start value recorded when
        /// editing began, not against the previous keystroke's text, so the pending count updates
        /// while the user is still typing.
        /// </summary>
        private void ActiveEditTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_activeEditTextBox == null || _activeEditRow == null) return;
            // CollapseSelectionAtEnd runs only on the first text change after the flag was set,
            // and the flag is then cleared so later changes leave the caret alone.
            if (_collapseSelectionAfterDirectInput)
            {
                CollapseSelectionAtEnd(_activeEditTextBox);
                _collapseSelectionAfterDirectInput = false;
            }
            StagePendingChange(_activeEditRow, _activeEditField, _activeEditStartValue, _activeEditTextBox.Text ?? "");
            UpdatePendingStatus();
        }

        private void ActiveEditComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_collapseSelectionAfterDirectInput)
            {
                // The editable combo's inner text box is looked up by its template part name; if
                // it cannot be found yet, the flag stays set and the lookup is retried on the next
                // change.
                var editableText = _activeEditComboBox?.Template.FindName("PART_EditableTextBox", _activeEditComboBox) as TextBox;
                if (editableText != null)
                {
                    CollapseSelectionAtEnd(editableText);
                    _collapseSelectionAfterDirectInput = false;
                }
            }

            // Typed text and list picks (handled below) both end in StageActiveComboBoxValue, so
            // either way of changing the combo is staged.
            StageActiveComboBoxValue(_activeEditComboBox?.Text ?? "");
        }

        private void ActiveEditComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected item's string wins; typed text is the fallback when nothing is
            // selected, and an empty string when no combo is tracked.
            string value = _activeEditComboBox?.SelectedItem?.ToString() ?? _activeEditComboBox?.Text ?? "";
            StageActiveComboBoxValue(value);
        }

        private void StageActiveComboBoxValue(string value)
        {
            // Once ClearActiveEditTracking has run, late events from the old editor stop here and
            // stage nothing.
            if (_activeEditComboBox == null || _activeEditRow == null) return;
            StagePendingChange(_activeEditRow, _activeEditField, _activeEditStartValue, value);
            UpdatePendingStatus();
        }

        /// <summary>
        /// Unhooks the handlers attached to the current editor and resets every tracking field, so
        /// an editor that has been torn down cannot stage changes against a row.
        /// </summary>
        private void ClearActiveEditTracking()
        {
            if (_activeEditTextBox != null)
                _activeEditTextBox.TextChanged -= ActiveEditTextBox_TextChanged;

            if (_activeEditComboBox != null)
            {
                // The combo's text change arrives as the bubbled TextBoxBase.TextChangedEvent from
                // its inner text box, so it is detached with RemoveHandler rather than with an
                // event accessor.
                _activeEditComboBox.RemoveHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(ActiveEditComboBox_TextChanged));
                _activeEditComboBox.SelectionChanged -= ActiveEditComboBox_SelectionChanged;
            }

            _activeEditTextBox = null;
            _activeEditComboBox = null;
            _collapseSelectionAfterDirectInput = false;
            _activeEditRow = null;
            _activeEditField = "";
            _activeEditStartValue = "";
        }

        private void RowsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Columns without a mapped field, items that are not DataManagerRow, and tag fields
            // leave the edit without staging anything.
            if (!_columnFields.TryGetValue(e.Column, out string field)) return;
            if (e.Row.Item is not DataManagerRow row) return;
            if (IsTagField(field)) return;

            // When this is the cell whose editor was tracked (field compared case-insensitively),
            // the change is measured from the value recorded when editing began; otherwise from
            // the row's current value.
            string startValue =
                ReferenceEquals(_activeEditRow, row)
                && string.Equals(_activeEditField, field, StringComparison.OrdinalIgnoreCase)
                    ? _activeEditStartValue
                    : row[field];
            // A cancelled edit keeps newValue equal to startValue.
            string newValue = startValue;

            if (e.EditAction == DataGridEditAction.Commit)
            {
                // Combo text is preferred over the selected item; any other editor type yields the
                // start value, so no change is made.
                newValue = e.EditingElement switch
                {
                    TextBox textBox => textBox.Text ?? "",
                    ComboBox comboBox => comboBox.Text ?? comboBox.SelectedItem?.ToString() ?? "",
                    _ => startValue
                };
            }

            // Tracking is cleared before staging so TextChanged events raised while the editor is
            // torn down are ignored.
            ClearActiveEditTracking();
            StagePendingChange(row, field, startValue, newValue);

            // The refresh is deferred to Background priority because WPF rejects Items.Refresh
            // while the grid is still inside its edit transaction; a failure is shown in the
            // status text instead of escaping from the dispatcher callback.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    RowsGrid.Items.Refresh();
                    UpdatePendingStatus();
                }
                catch (Exception refreshEx)
                {
                    StatusText.Text = "Cell edit failed: " + refreshEx.Message;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RowsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Ctrl+C and Ctrl+V are caught in the preview phase and marked handled so the
                // grid's built-in copy and paste do not also run; the check only requires Ctrl, so
                // Ctrl+Shift+C copies too.
                if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    CopySelectionToClipboard();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    PasteClipboardIntoSelection();
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                // Clipboard calls can throw, for example when another process holds the clipboard;
                // the event is still marked handled so the grid does not retry the action.
                StatusText.Text = "Clipboard action failed: " + ex.Message;
                e.Handled = true;
            }
        }

        private void RowsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks leave the anchor on the cell of the first click.
            if (e.ClickCount > 1) return;
            // The click source is usually an element inside the cell, so the visual tree is walked
            // up to the cell and then to its row.
            DataGridCell? cell = FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell == null) return;
            DataGridRow? row = FindVisualParent<DataGridRow>(cell);
            if (row == null || row.Item is not DataManagerRow) return;
            // The click is not marked handled, so the grid still processes it after the anchor is
            // recorded.
            _selectionAnchor = new DataGridCellInfo(row.Item, cell.Column);
        }

        /// <summary>
        /// Selects the rectangle between two cells whatever order they were given in. Example:
        /// start at row 5, column 3 and end at row 2, column 1 select rows 2 to 5 and columns 1 to
        /// 3, twelve cells. If either cell is not among the visible rows or columns, the selection
        /// is left unchanged.
        /// </summary>
        private void SelectCellRange(DataGridCellInfo start, DataGridCellInfo end)
        {
            List<DataManagerRow> rows = VisibleRows();
            List<DataGridColumn> columns = VisibleColumns();
            if (start.Item is not DataManagerRow startRow || end.Item is not DataManagerRow endRow)
                return;
            if (start.Column == null || end.Column == null)
                return;

            int startRowIndex = rows.IndexOf(startRow);
            int endRowIndex = rows.IndexOf(endRow);
            int startColumnIndex = columns.IndexOf(start.Column);
            int endColumnIndex = columns.IndexOf(end.Column);
            if (startRowIndex < 0 || endRowIndex < 0 || startColumnIndex < 0 || endColumnIndex < 0)
                return;

            // The existing selection is cleared, so the range replaces it instead of adding to it.
            RowsGrid.SelectedCells.Clear();
            int firstRow = Math.Min(startRowIndex, endRowIndex);
            int lastRow = Math.Max(startRowIndex, endRowIndex);
            int firstColumn = Math.Min(startColumnIndex, endColumnIndex);
            int lastColumn = Math.Max(startColumnIndex, endColumnIndex);
            for (int r = firstRow; r <= lastRow; r++)
                for (int c = firstColumn; c <= lastColumn; c++)
                    RowsGrid.SelectedCells.Add(new DataGridCellInfo(rows[r], columns[c]));

            // The current cell follows the end cell rather than the anchor.
            RowsGrid.CurrentCell = end;
        }

        private void ToggleCellSelection(DataGridCellInfo cell)
        {
            // Membership relies on DataGridCellInfo equality of item and column.
            if (RowsGrid.SelectedCells.Contains(cell))
                RowsGrid.SelectedCells.Remove(cell);
            else
                RowsGrid.SelectedCells.Add(cell);
            RowsGrid.CurrentCell = cell;
        }

        private void CopySelectionToClipboard()
        {
            List<DataGridCellInfo> selectedCells = RowsGrid.SelectedCells
                .Where(c => c.Item is DataManagerRow && c.Column != null)
                .ToList();

            // With no selected cells, the current cell alone is copied.
            if (selectedCells.Count == 0 && RowsGrid.CurrentCell.Item is DataManagerRow && RowsGrid.CurrentCell.Column != null)
                selectedCells.Add(RowsGrid.CurrentCell);

            if (selectedCells.Count == 0) return;

            List<DataManagerRow> rows = VisibleRows();
            List<DataGridColumn> columns = VisibleColumns();
            // Cells whose CellRowIndex or CellColumnIndex is int.MaxValue are dropped, and cells
            // with the same row:column key are kept once.
            List<DataGridCellInfo> indexedCells = selectedCells
                .Where(c => CellRowIndex(c) < int.MaxValue && CellColumnIndex(c) < int.MaxValue)
                .DistinctBy(c => $"{CellRowIndex(c)}:{CellColumnIndex(c)}")
                .ToList();
            if (indexedCells.Count == 0)
                return;

            string text;
            if (indexedCells.Count == 1)
            {
                // A single cell is copied without ClipboardEscape, so a multi-line value keeps its
                // line breaks.
                text = CellClipboardValue(indexedCells[0]);
            }
            else
            {
                // The indexes from CellRowIndex and CellColumnIndex are used below as positions in
                // the VisibleRows and VisibleColumns lists.
                int minRow = indexedCells.Min(CellRowIndex);
                int maxRow = indexedCells.Max(CellRowIndex);
                int minColumn = indexedCells.Min(CellColumnIndex);
                int maxColumn = indexedCells.Max(CellColumnIndex);
                HashSet<string> selected = indexedCells
                    .Select(c => $"{CellRowIndex(c)}:{CellColumnIndex(c)}")
                    .ToHashSet(StringComparer.Ordinal);

                // Output is a tab-separated block covering the bounding rectangle; unselected
                // cells inside it become empty fields so columns stay aligned. Example: selecting
                // only (0,0) with value a and (1,2) with value b gives two lines of three fields,
                // "a", "", "" and "", "", "b".
                List<string> lines = new();
                for (int visualRow = minRow; visualRow <= maxRow; visualRow++)
                {
                    List<string> values = new();
                    for (int visualColumn = minColumn; visualColumn <= maxColumn; visualColumn++)
                    {
                        string key = $"{visualRow}:{visualColumn}";
                        var cell = new DataGridCellInfo(rows[visualRow], columns[visualColumn]);
                        values.Add(selected.Contains(key) ? ClipboardEscape(CellClipboardValue(cell)) : "");
                    }
                    lines.Add(string.Join("\t", values));
                }
                // ClipboardEscape has already turned line breaks inside values into spaces, so
                // only these separators split rows.
                text = string.Join(Environment.NewLine, lines);
            }

            Clipboard.SetText(text);
            // The n0 format uses the current culture's group separator.
            StatusText.Text = indexedCells.Count == 1
                ? "Copied 1 cell."
                : $"Copied {indexedCells.Count:n0} cell(s).";
        }

        /// <summary>
        /// Field keys starting with $ are read from dedicated row properties; any other field comes
        /// from the row indexer, and a null result becomes an empty string.
        /// </summary>
        private string CellClipboardValue(DataGridCellInfo cell)
        {
            if (cell.Item is not DataManagerRow row || cell.Column == null)
                return "";
            if (!_columnFields.TryGetValue(cell.Column, out string field))
                return "";
            return field switch
            {
                "$Row" => row.RowId.ToString(CultureInfo.CurrentCulture),
                "$Tag" => row.DisplayTag,
                "$Family" => row.FamilyName,
                "$Drawing" => row.DrawingName,
                "$Class" => row.ClassName,
                "$Duplicate" => row.DuplicateTagStatusText,
                "$WeldStatus" => row.WeldNumberStatusText,
                "$IsoBreakPointStatus" => row.IsoBreakPointStatusText,
                "$IsoLocationPointStatus" => row.IsoLocationPointStatusText,
                "$IsoFloorSymbolStatus" => row.IsoFloorSymbolStatusText,
                "$IsoInsulationStatus" => row.IsoInsulationStatusText,
                "$IsoArrowStatus" => row.IsoArrowStatusText,
                "$OpenEndCommentStatus" => row.OpenEndCommentStatusText,
                _ => row[field]
            } ?? "";
        }

        /// <summary>
        /// CRLF is replaced first so that it becomes one space rather than two.
        /// </summary>
        private static string ClipboardEscape(string value)
        {
            return (value ?? "")
                .Replace("\r\n", " ")
                .Replace('\r', ' ')
                .Replace('\n', ' ');
        }

        private void PasteClipboardIntoSelection()
        {
            // Clipboards without text are ignored.
            if (!Clipboard.ContainsText()) return;

            // Any open cell edit and then its row are committed first, so the edit is staged
            // through CellEditEnding before pasted values are compared with the row.
            RowsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            RowsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            List<List<string>> pasted = ParseClipboardRows(Clipboard.GetText());
            if (pasted.Count == 0 || pasted[0].Count == 0) return;

            List<DataGridCellInfo> selectedCells = RowsGrid.SelectedCells
                .Where(c => c.Item is DataManagerRow && c.Column != null)
                .ToList();

            int updated = 0;
            int staged = 0;

            // Fill mode: a single value with several selected cells is written to every editable
            // selected cell, top to bottom and left to right.
            if (pasted.Count == 1 && pasted[0].Count == 1 && selectedCells.Count > 1)
            {
                string value = pasted[0][0];
                foreach (DataGridCellInfo cell in selectedCells.OrderBy(CellRowIndex).ThenBy(CellColumnIndex))
                {
                    if (cell.Item is not DataManagerRow row) continue;
                    if (!TryGetEditableField(row, cell.Column, out string field)) continue;
                    updated += QueuePastedChange(row, field, value, ref staged);
                }
                FinishPaste(updated, staged);
                return;
            }

            // Otherwise the block is anchored at the first selected cell by row and then column,
            // or at the current cell when nothing is selected.
            DataGridCellInfo target = selectedCells.OrderBy(CellRowIndex).ThenBy(CellColumnIndex).FirstOrDefault(RowsGrid.CurrentCell);
            if (target.Item is not DataManagerRow targetRow || target.Column == null)
                return;

            List<DataManagerRow> visibleRows = VisibleRows();
            List<DataGridColumn> visibleColumns = VisibleColumns();
            int targetRowIndex = visibleRows.IndexOf(targetRow);
            int targetColumnIndex = visibleColumns.IndexOf(target.Column);
            if (targetRowIndex < 0 || targetColumnIndex < 0) return;

            // Values beyond the last visible row or column are dropped rather than extending the
            // grid; example: target at visible row 8 of 10 with a four-row clipboard pastes only
            // the first two rows. Non-editable cells are skipped but keep their position, so later
            // values stay aligned.
            for (int r = 0; r < pasted.Count; r++)
            {
                int rowIndex = targetRowIndex + r;
                if (rowIndex >= visibleRows.Count) break;
                List<string> values = pasted[r];
                for (int c = 0; c < values.Count; c++)
                {
                    int columnIndex = targetColumnIndex + c;
                    if (columnIndex >= visibleColumns.Count) break;
                    DataManagerRow row = visibleRows[rowIndex];
                    DataGridColumn column = visibleColumns[columnIndex];
                    if (!TryGetEditableField(row, column, out string field)) continue;
                    updated += QueuePastedChange(row, field, values[c], ref staged);
                }
            }

            FinishPaste(updated, staged);
        }

        /// <summary>
        /// Compares against the row's current value ordinally; an unchanged value returns 0 and
        /// leaves staged alone, so each changed cell adds one to both counters.
        /// </summary>
        private int QueuePastedChange(DataManagerRow row, string field, string newValue, ref int staged)
        {
            string before = row[field];
            if (newValue == null) newValue = "";
            if (string.Equals(before, newValue, StringComparison.Ordinal))
                return 0;
            // The change is tagged with "Paste" as its source.
            StagePendingChange(row, field, before, newValue, "Paste");
            staged++;
            return 1;
        }

        private void FinishPaste(int updated, int staged)
        {
            // Calls UpdatePendingButtonState rather than UpdatePendingStatus at the end, so the
            // paste message set here is not overwritten.
            RowsGrid.Items.Refresh();
            if (updated == 0)
                StatusText.Text = "Clipboard paste found no editable target cells.";
            else if (staged > 0)
                StatusText.Text = $"{staged:n0} cell(s) pasted. {_pendingChanges.Count:n0} change(s) pending.";
            UpdatePendingButtonState();
        }

        /// <summary>
        /// All staging in this window goes through the service with the shared _pendingChanges
        /// collection.
        /// </summary>
        private void StagePendingChange(DataManagerRow row, string field, string? oldValue, string? newValue, string? source = null)
        {
            DataManagerPendingChangeService.Stage(_pendingChanges, row, field, oldValue, newValue, source);
        }

        private void UpdatePendingStatus()
        {
            StatusText.Text = _pendingChanges.Count == 0
                ? "No pending changes."
                : $"{_pendingChanges.Count:n0} change(s) pending. Click Accept to apply them to the affected drawings.";
            UpdatePendingButtonState();
        }

        private void UpdatePendingButtonState()
        {
            int count = _pendingChanges.Count;
            // The pending bar is shown only while changes exist, and the Accept button's Tag is
            // "Pending" then and null otherwise.
            PendingActionsBar.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateButton.Tag = count > 0 ? "Pending" : null;
            UpdateButton.Content = count > 0 ? $"Accept ({count:n0})" : "Accept";

            PendingChangesText.Text = count > 0
                ? $"{count:n0} change(s) pending. Accept to update the affected drawing(s)."
                : "Pending changes";
            PendingChangesText.ToolTip = null;

            ReviewChangesButton.Content = count > 0 ? $"Review changes ({count:n0})" : "Review changes";
            ReviewChangesButton.IsEnabled = count > 0;

            UpdateButton.ToolTip = count > 0
                ? $"{count:n0} pending change(s). Click to apply them to the affected drawings."
                : "No pending changes.";
            DiscardButton.ToolTip = count > 0
                ? $"Discard {count:n0} pending change(s) without changing any drawing."
                : "No pending changes.";

            UpdateQuickIsoButtonState();
        }

        /// <summary>
        /// A cell is editable only when its column maps to a field, that field is not a tag field,
        /// and the row lists it in EditableFields; field is left empty when false is returned.
        /// </summary>
        private bool TryGetEditableField(DataManagerRow row, DataGridColumn column, out string field)
        {
            field = "";
            if (!_columnFields.TryGetValue(column, out string editableField)) return false;
            if (IsTagField(editableField)) return false;
            if (!row.EditableFields.Contains(editableField)) return false;
            field = editableField;
            return true;
        }

        /// <summary>
        /// CRLF and lone CR become LF, trailing empty lines are removed, and each line is split on
        /// tabs. Example: "a\tb\r\nc\r\n" becomes [["a","b"],["c"]]; an empty line in the middle
        /// stays as one empty value.
        /// </summary>
        private static List<List<string>> ParseClipboardRows(string text)
        {
            List<string> rawLines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            while (rawLines.Count > 0 && rawLines[^1].Length == 0) rawLines.RemoveAt(rawLines.Count - 1);

            return rawLines
                .Select(line => line.Split('\t').ToList())
                .Where(values => values.Count > 0)
                .ToList();
        }


        /// <summary>
        /// When ItemsSource enumerates DataManagerRow its order is used; only otherwise are the
        /// rows read from the grid's Items view.
        /// </summary>
        private List<DataManagerRow> VisibleRows()
        {
            return RowsGrid.ItemsSource is IEnumerable<DataManagerRow> source
                ? source.ToList()
                : RowsGrid.Items.OfType<DataManagerRow>().ToList();
        }


        /// <summary>
        /// Returns a new list, so callers can change it without touching _filteredRows.
        /// </summary>
        private List<DataManagerRow> MatchingRowsForPlantVisibility()
        {
            return _filteredRows.ToList();
        }

        /// <summary>
        /// Rows of selected cells and fully selected rows are combined, with the current row as a
        /// fallback when both are empty.
        /// </summary>
        private List<DataManagerRow> SelectedRowsForAction()
        {
            var rows = RowsGrid.SelectedCells
                .Select(c => c.Item)
                .OfType<DataManagerRow>()
                .Concat(RowsGrid.SelectedItems.OfType<DataManagerRow>())
                .ToList();

            if (rows.Count == 0 && RowsGrid.CurrentItem is DataManagerRow currentRow)
                rows.Add(currentRow);

            List<DataManagerRow> visibleRows = VisibleRows();

            // Duplicates are removed by PartKey and RowId, then rows are ordered by visible
            // position; rows not visible sort last and, since OrderBy is stable, keep their
            // selection order.
            return rows
                .DistinctBy(r => $"{r.Context.PartKey}:{r.RowId}")
                .OrderBy(r =>
                {
                    int visibleIndex = visibleRows.IndexOf(r);
                    return visibleIndex >= 0 ? visibleIndex : int.MaxValue;
                })
                .ToList();
        }
    }
}
