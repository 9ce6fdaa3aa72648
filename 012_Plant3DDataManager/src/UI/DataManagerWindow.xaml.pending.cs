/*
 * Handles the grid's pending edits, selection behaviour, search matching and export lookups for
 * the data manager control. Edits wait in _pendingChanges, keyed by row and field.
 * ApplyPendingChanges sends them to DataManagerWriter and prunes settled entries, while
 * ReviewChanges_Click lets the user drop some, restoring each row's old value. Selection events
 * refresh button states, auto zoom and the pending-change caption. Search treats a query as groups
 * of terms: a term can be free text or tied to a field, and only fields whose columns are
 * currently visible can match.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using GridSearchHelper = Plant3DToolkit.UI.GridSearchHelper;
using GridSearchScope = Plant3DToolkit.UI.GridSearchScope;
using GridSearchTerm = Plant3DToolkit.UI.GridSearchTerm;

namespace Plant3DDataManager.UI
{
    public partial class DataManagerWindow : UserControl
    {
        /// <summary>
        /// Gives the cell's position among the visible rows. Cells not bound to a DataManagerRow
        /// get int.MaxValue, which is larger than any real index, while a row missing from
        /// VisibleRows gets -1 from IndexOf.
        /// </summary>
        private int CellRowIndex(DataGridCellInfo cell)
        {
            var row = cell.Item as DataManagerRow;
            return row == null ? int.MaxValue : VisibleRows().IndexOf(row);
        }

        /// <summary>
        /// Gives the column's position among the visible columns, with the same int.MaxValue result
        /// for a null column and -1 for a column that is not visible.
        /// </summary>
        private int CellColumnIndex(DataGridCellInfo cell)
        {
            return cell.Column == null ? int.MaxValue : VisibleColumns().IndexOf(cell.Column);
        }

        private void ApplyPendingChanges()
        {
            if (_pendingChanges.Count == 0)
            {
                StatusText.Text = "No pending changes.";
                return;
            }
            try
            {
                Cursor = Cursors.Wait;
                // Copies the values to a list first, because the loop below removes entries from
                // _pendingChanges while it walks this list.
                var changes = _pendingChanges.Values.ToList();
                // Runs before the write, so the sessions are invalidated even when WriteChanges
                // throws.
                InvalidateWorkspaceSessionsAfterWrite(changes);
                var result = DataManagerWriter.WriteChanges(changes);
                // A change whose field is no longer in the row's PendingFields counts as settled,
                // and its bookkeeping is removed. Changes still listed there stay pending, so a
                // partial failure keeps them for another Accept.
                foreach (var change in changes.Where(c => !c.Row.PendingFields.Contains(c.Field)))
                {
                    change.Row.PendingOriginalValues.Remove(change.Field);
                    change.Row.PendingSources.Remove(change.Field);
                    _pendingChanges.Remove(PendingKey(change.Row, change.Field));
                }
                if (result.Success)
                {
                    // On success the whole dictionary is emptied, including any entries the loop
                    // above kept.
                    _pendingChanges.Clear();
                    RowsGrid.Items.Refresh();
                    UpdatePendingButtonState();
                    StatusText.Text = result.Message ??
                        "Changes applied to the affected drawings.";
                }
                else
                {
                    // On failure only the entries removed by the loop are gone, so the caption and
                    // buttons now reflect just the changes that remain.
                    RowsGrid.Items.Refresh();
                    UpdatePendingButtonState();
                    StatusText.Text = result.Message ??
                        "Some changes could not be applied to their drawings.";
                    MessageBox.Show(
                        result.Message ??
                        "Some changes could not be applied to their drawings.",
                        "Plant3D Data Manager",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (System.Exception ex)
            {
                // If WriteChanges throws, the pruning loop never runs and every change stays
                // pending. The error is shown only in the status bar.
                StatusText.Text = "Accept failed: " + ex.Message;
            }
            finally
            {
                Cursor = null;
            }
        }

        private static string PendingKey(DataManagerRow row, string field)
        {
            return DataManagerPendingChangeService.Key(row, field);
        }

        /// <summary>
        /// Looks up the column by field name, ignoring case. FirstOrDefault on the dictionary
        /// returns a default pair whose Key is null when nothing matches, so an unbound field falls
        /// back to its raw name.
        /// </summary>
        private string DisplayNameForField(string field)
        {
            var column = _columnFields.FirstOrDefault(pair =>
                string.Equals(pair.Value, field, System.StringComparison.OrdinalIgnoreCase)).Key;
            return column == null ? field : HeaderText(column);
        }

        /// <summary>
        /// Row selection and cell selection (next handler) run the same refresh sequence, so both
        /// selection modes behave alike.
        /// </summary>
        private void RowsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateQuickIsoButtonState();
            UpdateOpenOtherDrawingsButtonState();
            ZoomToCurrentSelection();
            UpdatePendingSelectionText();
        }

        private void RowsGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            UpdateQuickIsoButtonState();
            UpdateOpenOtherDrawingsButtonState();
            ZoomToCurrentSelection();
            UpdatePendingSelectionText();
        }

        /// <summary>
        /// Shows details only when the current cell itself has a pending change. Otherwise it shows
        /// a count, for example "3 change(s) pending." when three edits wait and the current cell
        /// is not one of them.
        /// </summary>
        private void UpdatePendingSelectionText()
        {
            if (_pendingChanges.Count == 0)
                return;
            // Uses the focused cell rather than the selection, so the caption follows the cell the
            // user is on.
            var cell = RowsGrid.CurrentCell;
            if (!(cell.Item is DataManagerRow row) ||
                cell.Column == null ||
                !_columnFields.TryGetValue(cell.Column, out var field) ||
                !_pendingChanges.TryGetValue(PendingKey(row, field), out var change))
            {
                PendingChangesText.Text = $"{_pendingChanges.Count:n0} change(s) pending. " +
                    "Accept to update the affected drawing(s).";
                PendingChangesText.ToolTip = null;
                return;
            }
            PendingChangesText.Text =
                $"{HeaderText(cell.Column)}: {DisplayChangeValue(change.OldValue)} → " +
                DisplayChangeValue(change.NewValue);
            PendingChangesText.ToolTip = "Source: " + change.Source;
        }

        private static string DisplayChangeValue(string value)
        {
            // Null and "" both display as "(empty)". Any other value is wrapped in curly quotes,
            // which also makes leading or trailing spaces visible.
            return string.IsNullOrEmpty(value) ? "(empty)" : "“" + value + "”";
        }

        private void ReviewChanges_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingChanges.Count == 0)
                return;
            // Builds one review line per pending change, sorted by drawing, then row id, then
            // property display name, with names compared without regard to case.
            var items = _pendingChanges
                .Select(pair => new PendingChangeReviewItem
                {
                    Key = pair.Key,
                    Drawing = pair.Value.Row.DrawingName,
                    RowId = pair.Value.Row.RowId,
                    ClassName = pair.Value.Row.ClassName,
                    Property = DisplayNameForField(pair.Value.Field),
                    OldValue = pair.Value.OldValue,
                    NewValue = pair.Value.NewValue,
                    Source = pair.Value.Source
                })
                .OrderBy(item => item.Drawing, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.RowId)
                .ThenBy(item => item.Property, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            var review = new PendingChangesReviewWindow(items)
            {
                Owner = Window.GetWindow(this)
            };
            // Cancelling or closing the dialog leaves every change pending.
            if (review.ShowDialog() != true)
                return;

            // Items the user unchecked are reverted. The old value goes back into the row, all
            // three pending markers for the field are cleared, and the entry is removed. Keys that
            // are no longer pending are skipped.
            foreach (var discarded in review.Items.Where(item => !item.Include))
            {
                if (!_pendingChanges.TryGetValue(discarded.Key, out var change))
                    continue;
                change.Row[change.Field] = change.OldValue;
                change.Row.PendingFields.Remove(change.Field);
                change.Row.PendingOriginalValues.Remove(change.Field);
                change.Row.PendingSources.Remove(change.Field);
                // Raises the change notification so bound cells show the restored value. The
                // Items.Refresh below then repaints the pending styling.
                change.Row.NotifyFieldChanged(change.Field);
                _pendingChanges.Remove(discarded.Key);
            }
            RowsGrid.Items.Refresh();
            UpdatePendingButtonState();
            StatusText.Text = $"{_pendingChanges.Count:n0} reviewed change(s) remain pending.";
        }

        /// <summary>
        /// Does nothing while auto zoom is off or data is loading. Passing force zooms again even
        /// when the same row is still selected.
        /// </summary>
        private void ZoomToCurrentSelection(bool force = false)
        {
            if (!ZoomCheckBox.IsChecked.GetValueOrDefault() || _loading)
                return;

            if (HasMultipleSelectedRows())
            {
                // Clears the remembered key, so coming back to a single row zooms even if it is
                // the row zoomed last time.
                _lastZoomSelectionKey = "";
                StatusText.Text = "Auto zoom is skipped for multiple selected rows.";
                return;
            }

            var row = CurrentSelectedRow();
            if (row == null)
                return;

            // The key joins part key and row id, for example part "A" row 42 gives "A:42".
            // Repeated selection events for the same row then do not zoom again.
            string selectionKey = row.Context.PartKey + ":" + row.RowId;
            if (!force && string.Equals(_lastZoomSelectionKey, selectionKey, System.StringComparison.Ordinal))
                return;

            _lastZoomSelectionKey = selectionKey;
            ZoomToRow(row);
        }

        private DataManagerRow CurrentSelectedRow()
        {
            // Tries the focused cell first, then the first selected cell, then the selected item
            // and finally the current item, so one selection mode can supply a row when the others
            // have none.
            return RowsGrid.CurrentCell.Item as DataManagerRow ??
                RowsGrid.SelectedCells.Select(c => c.Item).OfType<DataManagerRow>().FirstOrDefault() ??
                RowsGrid.SelectedItem as DataManagerRow ??
                RowsGrid.CurrentItem as DataManagerRow;
        }

        private bool HasMultipleSelectedRows()
        {
            // Merges cell selection and row selection and de-duplicates by part key and row id, so
            // several cells on one row count as one row. Take(2) stops as soon as a second
            // distinct row is found.
            return RowsGrid.SelectedCells.Select(c => c.Item).OfType<DataManagerRow>()
                .Concat(RowsGrid.SelectedItems.OfType<DataManagerRow>())
                .Select(r => r.Context.PartKey + ":" + r.RowId)
                .Distinct(System.StringComparer.Ordinal)
                .Take(2)
                .Count() > 1;
        }

        private void ZoomToRow(DataManagerRow row)
        {
            // QueueZoomTo returns at once with a queue result. The completion callback is posted
            // back through the Dispatcher, so its message replaces the immediate one set below
            // rather than arriving before it.
            var result = DrawingNavigationService.QueueZoomTo(
                row,
                CurrentZoomFactor(),
                completed => Dispatcher.BeginInvoke(new System.Action(() =>
                    StatusText.Text = completed.Success
                        ? "Zoomed to " + row.DisplayTag + " in " + row.DrawingName + "."
                        : (completed.Message ?? "Could not zoom to row."))));
            StatusText.Text = result.Success
                ? row.DisplayTag + ": " + result.Message
                : (result.Message ?? "Could not zoom to row.");
        }

        private void AssignTagToRow(DataManagerRow row)
        {
            var result = DrawingNavigationService.QueueTagCommand(
                row,
                CurrentZoomFactor(),
                completed => Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (completed.Success)
                    {
                        // The tag is only marked stale here, not reloaded. The grid refresh lets
                        // the stale state show until a data refresh loads the new value.
                        row.TagNeedsRefresh = true;
                        RowsGrid.Items.Refresh();
                        StatusText.Text = "Assign Tag finished for " + row.DisplayTag +
                            ". The displayed tag may be out of date; click Quick Refresh or Refresh Data to load the current value.";
                    }
                    else
                    {
                        StatusText.Text = completed.Message ?? "Assign Tag was cancelled or failed.";
                    }
                })));
            // This immediate message is later overwritten by the completion callback above.
            StatusText.Text = result.Success
                ? row.DisplayTag + ": " + result.Message
                : (result.Message ?? "Could not start Assign Tag.");
        }

        /// <summary>
        /// A null or empty value never matches, even against an empty search string. Other values
        /// match case-insensitively.
        /// </summary>
        private static bool Contains(string value, string search)
        {
            return !string.IsNullOrEmpty(value) &&
                value.Contains(search, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// All groups must match (AND), and within a group any one term is enough (OR). For example
        /// [[a, b], [c]] matches a row containing (a or b) and c. No groups at all match every row,
        /// but a group with no terms matches none.
        /// </summary>
        private static bool MatchesSearchQuery(
            DataManagerRow row,
            IReadOnlyList<List<GridSearchTerm>> groups,
            GridSearchScope searchScope)
        {
            if (groups.Count == 0)
                return true;

            return groups.All(group =>
                group.Any(term => MatchesSearchTerm(row, term, searchScope)));
        }

        private static bool MatchesSearchTerm(
            DataManagerRow row,
            GridSearchTerm term,
            GridSearchScope searchScope)
        {
            // A term without a field is checked against one combined string that SearchIndexFor
            // returns for the scope's Signature, built from the row's active search values.
            if (string.IsNullOrWhiteSpace(term.Field))
                return Contains(
                    row.SearchIndexFor(searchScope.Signature,
                        () => ActiveSearchValues(row, searchScope)),
                    term.Value);

            // A field-qualified term whose column is hidden never matches, even when the row holds
            // a matching value.
            if (!IsSearchFieldActive(term.Field, searchScope))
                return false;

            foreach (string value in FieldSearchValues(row, term.Field, searchScope))
            {
                if (Contains(value, term.Value))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each alias yields a built-in row property only when its metadata column is visible. For
        /// example "dwg:P-101" yields DrawingName when $Drawing is shown. A field that also
        /// resolves to a data column yields that value too, so a term can be checked against both.
        /// </summary>
        private static IEnumerable<string> FieldSearchValues(
            DataManagerRow row,
            string field,
            GridSearchScope searchScope)
        {
            // Normalising first lets several spellings of a field reach the same alias comparisons
            // below.
            var normalized = GridSearchHelper.NormalizeSearchField(field);
            if (searchScope.VisibleColumnKeys.Contains("$Row") &&
                (normalized == "row" || normalized == "rowid" || normalized == "id" ||
                 normalized == "pnpid"))
                yield return row.RowId.ToString(CultureInfo.InvariantCulture);
            if (searchScope.VisibleColumnKeys.Contains("$Tag") &&
                (normalized == "tag" || normalized == "displaytag"))
                yield return row.DisplayTag;
            if (searchScope.VisibleColumnKeys.Contains("$Drawing") &&
                (normalized == "drawing" || normalized == "drawingname" || normalized == "dwg"))
                yield return row.DrawingName;
            if (searchScope.VisibleColumnKeys.Contains("$Class") &&
                (normalized == "class" || normalized == "classname"))
                yield return row.ClassName;
            if (searchScope.VisibleColumnKeys.Contains("$Family") &&
                (normalized == "family" || normalized == "familyname"))
                yield return row.FamilyName;
            if (searchScope.VisibleColumnKeys.Contains("$Duplicate") &&
                (normalized == "duplicate" || normalized == "duplicatestatus"))
                yield return row.DuplicateTagStatusText;
            if (searchScope.VisibleColumnKeys.Contains("$WeldStatus") &&
                (normalized == "weldstatus" || normalized == "weldnumberstatus"))
                yield return row.WeldNumberStatusText;
            if (searchScope.VisibleColumnKeys.Contains("$IsoLocationPointStatus") &&
                (normalized == "locationpoint" || normalized == "isolocationpointstatus"))
                yield return row.IsoLocationPointStatusText;
            if (searchScope.VisibleColumnKeys.Contains("$IsoFloorSymbolStatus") &&
                (normalized == "floorsymbol" || normalized == "isofloorsymbolstatus"))
                yield return row.IsoFloorSymbolStatusText;
            if (searchScope.VisibleColumnKeys.Contains("$IsoArrowStatus") &&
                (normalized == "arrowstatus" || normalized == "flowarrow" ||
                 normalized == "isoarrowstatus"))
                yield return row.IsoArrowStatusText;
            if (searchScope.VisibleColumnKeys.Contains("$IsoInsulationStatus") &&
                (normalized == "insulationsymbol" || normalized == "isoinsulationstatus"))
                yield return row.IsoInsulationStatusText;
            if (searchScope.VisibleColumnKeys.Contains("$IsoBreakPointStatus") &&
                (normalized == "breakpoint" || normalized == "isobreakpointstatus"))
                yield return row.IsoBreakPointStatusText;
            if (searchScope.VisibleColumnKeys.Contains("$OpenEndCommentStatus") &&
                (normalized == "openendcomment" || normalized == "openendcommentstatus"))
                yield return row.OpenEndCommentStatusText;

            string column;
            // Data columns are resolved through the search scope, so only fields it accepts can
            // supply a value from row.Values.
            if (GridSearchHelper.TryResolveSelectedSearchField(field, searchScope, out column) &&
                row.Values.TryGetValue(column, out string value))
                yield return value;
        }

        /// <summary>
        /// Keep this alias table in step with FieldSearchValues. An alias added to only one of them
        /// makes qualified terms for that field either always fail or never reach a value.
        /// </summary>
        private static bool IsSearchFieldActive(string field, GridSearchScope searchScope)
        {
            var normalized = GridSearchHelper.NormalizeSearchField(field);
            string metadataKey = normalized == "row" || normalized == "rowid" || normalized == "pnpid" || normalized == "id" ? "$Row"
                : normalized == "tag" || normalized == "displaytag" ? "$Tag"
                : normalized == "drawing" || normalized == "drawingname" || normalized == "dwg" ? "$Drawing"
                : normalized == "class" || normalized == "classname" ? "$Class"
                : normalized == "family" || normalized == "familyname" ? "$Family"
                : normalized == "duplicate" || normalized == "duplicatestatus" ? "$Duplicate"
                : normalized == "weldstatus" || normalized == "weldnumberstatus" ? "$WeldStatus"
                : normalized == "locationpoint" || normalized == "isolocationpointstatus" ? "$IsoLocationPointStatus"
                : normalized == "floorsymbol" || normalized == "isofloorsymbolstatus" ? "$IsoFloorSymbolStatus"
                : normalized == "arrowstatus" || normalized == "flowarrow" || normalized == "isoarrowstatus" ? "$IsoArrowStatus"
                : normalized == "insulationsymbol" || normalized == "isoinsulationstatus" ? "$IsoInsulationStatus"
                : normalized == "breakpoint" || normalized == "isobreakpointstatus" ? "$IsoBreakPointStatus"
                : normalized == "openendcommentstatus" || normalized == "openendcomment" ? "$OpenEndCommentStatus"
                : null;
            // A field is active when its metadata column is visible or when it resolves to a data
            // column in the scope.
            return (metadataKey != null && searchScope.VisibleColumnKeys.Contains(metadataKey)) ||
                GridSearchHelper.TryResolveSelectedSearchField(field, searchScope, out var column);
        }

        /// <summary>
        /// A null scope is neither piping nor P&amp;ID, so both checks return false for it.
        /// </summary>
        private static bool IsPipingScope(ProjectScope? scope) =>
            scope == ProjectScope.Piping || scope == ProjectScope.PipingPipelineGroups;

        private static bool IsPnIdScope(ProjectScope? scope) =>
            scope == ProjectScope.PnId || scope == ProjectScope.PnIdPipelineGroups;

        /// <summary>
        /// Built-in keys ($Family, $Tag and so on) map to the matching row properties. Every other
        /// bound field is read through the row indexer, with the field name captured by the lambda.
        /// </summary>
        private System.Func<DataManagerRow, string> ExportValueGetter(DataGridColumn column)
        {
            if (_columnFields.TryGetValue(column, out string field))
                return field == "$Family" ? (System.Func<DataManagerRow, string>)(row => row.FamilyName) :
                    field == "$Tag" ? row => row.DisplayTag :
                    field == "$Row" ? row => row.RowId.ToString(CultureInfo.InvariantCulture) :
                    field == "$Drawing" ? row => row.DrawingName :
                    field == "$Class" ? row => row.ClassName :
                    field == "$Duplicate" ? row => row.DuplicateTagStatusText :
                    field == "$WeldStatus" ? row => row.WeldNumberStatusText :
                    field == "$IsoLocationPointStatus" ? row => row.IsoLocationPointStatusText :
                    field == "$IsoFloorSymbolStatus" ? row => row.IsoFloorSymbolStatusText :
                    field == "$IsoArrowStatus" ? row => row.IsoArrowStatusText :
                    field == "$IsoInsulationStatus" ? row => row.IsoInsulationStatusText :
                    field == "$IsoBreakPointStatus" ? row => row.IsoBreakPointStatusText :
                    field == "$OpenEndCommentStatus" ? row => row.OpenEndCommentStatusText :
                    (System.Func<DataManagerRow, string>)(row => row[field]);
            // Columns missing from _columnFields fall back to their text binding path. Unknown
            // paths, a null path and non-text columns all export an empty string.
            return column is DataGridTextColumn text && text.Binding is Binding binding
                ? binding.Path?.Path switch
                {
                    "RowId" => row => row.RowId.ToString(CultureInfo.InvariantCulture),
                    "DrawingName" => row => row.DrawingName,
                    "FamilyName" => row => row.FamilyName,
                    "ClassName" => row => row.ClassName,
                    "DisplayTag" => row => row.DisplayTag,
                    _ => _ => ""
                }
                : _ => "";
        }

        /// <summary>
        /// Uses a TextBlock header's text, then the first non-blank TextBlock inside a StackPanel
        /// header, then the header's ToString. A null header gives an empty string.
        /// </summary>
        private static string HeaderText(DataGridColumn column)
        {
            if (column.Header is TextBlock text && !string.IsNullOrWhiteSpace(text.Text))
                return text.Text;
            if (column.Header is StackPanel panel)
            {
                foreach (object child in panel.Children)
                {
                    if (child is TextBlock childText && !string.IsNullOrWhiteSpace(childText.Text))
                        return childText.Text;
                }
            }
            return column.Header?.ToString() ?? "";
        }
    }
}
