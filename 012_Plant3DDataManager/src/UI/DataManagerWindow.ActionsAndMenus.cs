/*
 * Drives the pipeline-group action buttons (Quick Iso, Production Iso, Lock Weld Numbers), the
 * right-click menus on grid headers and cells, and saving and restoring column layout for the data
 * manager grid. ExplicitlySelectedRows supplies the selection to every action.
 * UpdateQuickIsoButtonState enables the buttons only when nothing is loading, no weld lock is
 * running, `_pendingChanges` is empty and the selection fits. Each click handler runs that check
 * again before acting. Column state is shared through `_columnFields` and `_hiddenDefaultColumns`.
 * A visibility toggle rebuilds the columns, reapplies the saved layout, refilters and then saves
 * the scope settings.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow : UserControl
{
    /// <summary>
    /// Distinct selected rows. Includes cells selected through a range,
    /// rows selected from another column, and rows that already have selected cells.
    /// </summary>
    private List<DataManagerRow> ExplicitlySelectedRows()
    {
        // Rows behind selected cells come first, then rows in SelectedItems. The key pairs part
        // key and row id, so the same RowId from two parts stays separate. A row selected whole
        // and also through two of its cells appears once.
        return RowsGrid.SelectedCells
            .Select(cell => cell.Item)
            .OfType<DataManagerRow>()
            .Concat(RowsGrid.SelectedItems.OfType<DataManagerRow>())
            .DistinctBy(row => $"{row.Context.PartKey}:{row.RowId}")
            .ToList();
    }

    /// <summary>
    /// Recomputes visibility, enabled state, labels and tooltips from the current selection. The
    /// click handlers call it first, so a button enabled by an older selection cannot act on a
    /// selection that no longer fits.
    /// </summary>
    private void UpdateQuickIsoButtonState()
    {
        if (QuickIsoButton == null)
        {
            return;
        }

        QueueToolbarLayoutUpdate();

        // The three actions exist only in the piping pipeline-group scope. In any other scope they
        // are collapsed and their enabled state and labels are left untouched.
        if (!_pipingPipelineGroupsOnly)
        {
            QuickIsoButton.Visibility = Visibility.Collapsed;
            ProductionIsoButton.Visibility = Visibility.Collapsed;
            LockWeldNumbersButton.Visibility = Visibility.Collapsed;
            return;
        }

        QuickIsoButton.Visibility = Visibility.Visible;
        ProductionIsoButton.Visibility = Visibility.Visible;
        LockWeldNumbersButton.Visibility = Visibility.Visible;

        var rows = ExplicitlySelectedRows();
        var hasPendingChanges = _pendingChanges.Count > 0;
        // Every selected row must be a pipeline group in the piping scope, and its class must
        // normalize to P3dLineGroup. An empty selection gives false.
        var hasP3dLineGroupSelection = rows.Count > 0
            && rows.All(row =>
                row.IsPipelineGroup
                && row.Context.Scope == ProjectScope.PipingPipelineGroups
                && IsP3dLineGroupClass(row.ClassName));
        // A line number is required on every row. It comes from the first non-blank field that
        // PipelineLineNumber finds.
        var hasLineNumbers = hasP3dLineGroupSelection && rows.All(row => !string.IsNullOrWhiteSpace(PipelineLineNumber(row)));

        // The iso buttons need line numbers. Locking only needs the right class. Any unaccepted
        // edit in `_pendingChanges` disables all three buttons.
        QuickIsoButton.IsEnabled = !_loading && !_lockingWeldNumbers && !hasPendingChanges && hasLineNumbers;
        ProductionIsoButton.IsEnabled = QuickIsoButton.IsEnabled;
        LockWeldNumbersButton.IsEnabled = !_loading && !_lockingWeldNumbers && !hasPendingChanges && hasP3dLineGroupSelection;

        if (_quickIsoButtonLabel != null)
        {
            // The count covers all selected rows, including rows that fail the checks. With the n0
            // format, 1234 rows show as "Quick Iso (1,234)" under a culture that uses comma
            // grouping.
            _quickIsoButtonLabel.Text = rows.Count > 0 ? $"Quick Iso ({rows.Count:n0})" : "Quick Iso";
        }

        if (_productionIsoButtonLabel != null)
        {
            _productionIsoButtonLabel.Text = rows.Count > 0 ? $"Production Iso ({rows.Count:n0})" : "Production Iso";
        }

        LockWeldNumbersButton.Content = rows.Count > 0
            ? $"Lock Weld Numbers ({rows.Count:n0})"
            : "Lock Weld Numbers";

        // Tooltip precedence is pending changes first, then empty selection, then the line-number
        // check. The tooltip explains the first reason the button is disabled.
        QuickIsoButton.ToolTip = hasPendingChanges
            ? "Click Accept before creating a Quick Iso."
            : rows.Count == 0
                ? "Select one or more 3D pipeline group rows."
                : hasLineNumbers
                    ? "Open Plant 3D Quick Iso in Line number mode for the selected pipeline groups."
                    : "Every selected row must be a tagged P3dLineGroup.";

        ProductionIsoButton.ToolTip = hasPendingChanges
            ? "Click Accept before creating a Production Iso."
            : rows.Count == 0
                ? "Select one or more 3D pipeline group rows."
                : hasLineNumbers
                    ? "Open Plant 3D Production Iso for the selected pipeline groups."
                    : "Every selected row must be a tagged P3dLineGroup.";

        LockWeldNumbersButton.ToolTip = hasPendingChanges
            ? "Click Accept before locking weld numbers."
            : rows.Count == 0
                ? "Select one or more 3D pipeline group rows."
                : hasP3dLineGroupSelection
                    ? "Write numbers to blank weld properties in the current drawing only. Existing numbers are kept; save/check in to retain the changes."
                    : "Every selected row must be a P3dLineGroup.";
    }

    /// <summary>
    /// Keeps the returned TextBlocks in fields so UpdateQuickIsoButtonState can change the text
    /// later without rebuilding the icon content.
    /// </summary>
    private void ConfigureIsoActionIcons()
    {
        _quickIsoButtonLabel = SetIconButtonContent(
            QuickIsoButton,
            Plant3DQuickIso.IsoIconFactory.CreateQuickIso(16),
            "Quick Iso");
        _productionIsoButtonLabel = SetIconButtonContent(
            ProductionIsoButton,
            Plant3DQuickIso.IsoIconFactory.CreateProductionIso(16),
            "Production Iso");
        CompactQuickIsoMenuItem.Icon = new Image
        {
            Source = Plant3DQuickIso.IsoIconFactory.CreateQuickIso(16),
            Width = 16,
            Height = 16
        };
        CompactProductionIsoMenuItem.Icon = new Image
        {
            Source = Plant3DQuickIso.IsoIconFactory.CreateProductionIso(16),
            Width = 16,
            Height = 16
        };
    }

    /// <summary>
    /// Replaces the button content with a 16-pixel icon and a label. It returns the label so the
    /// caller can change the text afterwards.
    /// </summary>
    private static TextBlock SetIconButtonContent(Button button, ImageSource source, string text)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new Image
                {
                    Source = source,
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(0, 0, 5, 0)
                },
                label
            }
        };
        return label;
    }

    private void QuickIso_Click(object sender, RoutedEventArgs e)
    {
        UpdateQuickIsoButtonState();
        if (!QuickIsoButton.IsEnabled)
        {
            return;
        }

        // Blank values are dropped, and duplicates are removed ignoring case. Rows tagged "L-100"
        // and "l-100" send one line number.
        var lineNumbers = ExplicitlySelectedRows()
            .Select(PipelineLineNumber)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The message from TryOpenFromLineNumbers is shown in both cases: with a failure prefix
        // when it returns false, or as the status when it succeeds.
        if (!Plant3DQuickIso.Commands.TryOpenFromLineNumbers(lineNumbers, out var message))
        {
            StatusText.Text = "Quick Iso failed: " + message;
            return;
        }

        StatusText.Text = message;
    }

    private void ProductionIso_Click(object sender, RoutedEventArgs e)
    {
        UpdateQuickIsoButtonState();
        if (!ProductionIsoButton.IsEnabled)
        {
            return;
        }

        var lineNumbers = ExplicitlySelectedRows()
            .Select(PipelineLineNumber)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Same flow as Quick Iso, sending the line numbers to the production iso command instead.
        if (!Plant3DQuickIso.Commands.TryOpenProductionIsoFromLineNumbers(lineNumbers, out var message))
        {
            StatusText.Text = "Production Iso failed: " + message;
            return;
        }

        StatusText.Text = message;
    }

    private void LockWeldNumbers_Click(object sender, RoutedEventArgs e)
    {
        UpdateQuickIsoButtonState();
        if (!LockWeldNumbersButton.IsEnabled)
        {
            return;
        }

        // The enabled check requires at least one row, so rows[0] below always exists.
        var rows = ExplicitlySelectedRows();
        try
        {
            // The flag is set before refreshing button state so all three actions are disabled
            // while the lock runs.
            _lockingWeldNumbers = true;
            Cursor = Cursors.Wait;
            UpdateQuickIsoButtonState();
            // Shows zero of N done, labelled with the first row's tag, before Lock starts
            // reporting its own progress.
            UpdateLoadProgress(new DataManagerLoadProgress("Locking weld numbers", 0, rows.Count, rows[0].DisplayTag));

            // Lock runs synchronously on this thread. Its progress reports are copied field by
            // field into the palette's load-progress display.
            var result = PipelineWeldNumberAction.Lock(rows, progress =>
                UpdateLoadProgress(new DataManagerLoadProgress(
                    progress.Activity,
                    progress.Completed,
                    progress.Total,
                    progress.PipelineTag)));

            ShowLoadProgress("Refreshing weld status...");
            var refreshWarning = "";
            // A failure here does not fail the lock itself. It only adds a warning that asks the
            // user to run Quick Refresh.
            try
            {
                ApplyPipelineWeldNumberStatuses(rows);
            }
            catch (Exception refreshError)
            {
                refreshWarning = " Weld numbers were processed, but the palette status could not be refreshed: "
                    + refreshError.Message + " Use Quick Refresh to retry.";
            }

            // Redraws the grid rows so the refreshed weld statuses appear.
            RowsGrid.Items.Refresh();

            StatusText.Text = result.Summary + refreshWarning;
            // The alert appears only when the lock reports failure. It adds the detail lines to
            // the summary.
            if (!result.Success)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                    result.Summary + refreshWarning + "\n\n" + string.Join("\n", result.Details));
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Lock Weld Numbers failed: " + ex.Message;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                "Lock Weld Numbers failed:\n" + ex.Message);
        }
        finally
        {
            // Runs whether the lock succeeded or threw: it clears progress, the flag and the wait
            // cursor, then re-enables the buttons.
            HideLoadProgress();
            _lockingWeldNumbers = false;
            Cursor = null;
            UpdateQuickIsoButtonState();
            // If `_activeDocumentRefreshQueued` is set, the active-document refresh is posted at
            // ApplicationIdle, so it runs after the current UI work.
            if (_activeDocumentRefreshQueued)
            {
                Dispatcher.BeginInvoke(new Action(RefreshForActiveDocumentIfNeeded), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }
    }

    /// <summary>
    /// Returns the first non-blank trimmed value among Tag, LineNumberTag, LineNumber and Number.
    /// If Tag is blank and LineNumberTag holds " L-100 ", the result is "L-100". If all are blank,
    /// it returns "".
    /// </summary>
    private static string PipelineLineNumber(DataManagerRow row)
    {
        foreach (var field in new[] { "Tag", "LineNumberTag", "LineNumber", "Number" })
        {
            var value = row[field]?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    private static bool IsP3dLineGroupClass(string className)
    {
        // Keeps only letters and digits before comparing, ignoring case. "P3d_Line Group" becomes
        // "P3dLineGroup" and matches, and the plural form is accepted too.
        var normalized = new string(className.Where(char.IsLetterOrDigit).ToArray());
        return normalized.Equals("P3dLineGroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("P3dLineGroups", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes an auto-assigned tag into the row. The fields to update are the result's written
    /// columns, its target column and always Tag. Each is re-read from the data link, with values
    /// from the result as fallback.
    /// </summary>
    private void ApplyAssignedTagResult(DataManagerRow row, AssigntagExtended.Core.AutoAssignNextNumberResult result)
    {
        var changedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (result.WrittenColumns != null)
        {
            foreach (var field in result.WrittenColumns)
            {
                changedFields.Add(field);
            }
        }

        if (!string.IsNullOrWhiteSpace(result.ColumnName))
        {
            changedFields.Add(result.ColumnName);
        }

        // The assembled tag changes with any numbered column, so Tag is always re-read.
        changedFields.Add("Tag");

        foreach (var field in changedFields)
        {
            // The stored property wins. The result's ColumnValue or AssembledTag is used only when
            // the read gives null or "".
            var value = ReadResolvedRowValue(row, field);
            if (string.IsNullOrEmpty(value) && string.Equals(field, result.ColumnName, StringComparison.OrdinalIgnoreCase))
            {
                value = result.ColumnValue;
            }

            if (string.IsNullOrEmpty(value) && string.Equals(field, "Tag", StringComparison.OrdinalIgnoreCase))
            {
                value = result.AssembledTag;
            }

            // Null remains only when the read failed and no fallback applies, and then the field
            // is left unchanged. An empty string is still written.
            if (value is null)
            {
                continue;
            }

            row[field] = value;
            // Clears every pending record for the field so the written value is not treated as an
            // unaccepted edit.
            row.PendingFields.Remove(field);
            row.PendingOriginalValues.Remove(field);
            row.PendingSources.Remove(field);
            _pendingChanges.Remove(PendingKey(row, field));
            row.NotifyFieldChanged(field);
        }
    }

    /// <summary>
    /// Returns null when the lookup throws or returns nothing. Returns "" when the property exists
    /// but its value is null.
    /// </summary>
    private static string? ReadResolvedRowValue(DataManagerRow row, string field)
    {
        try
        {
            var names = new StringCollection { field };
            var values = row.Context.DataLinksManager.GetProperties(row.RowId, names, true);
            return values is { Count: > 0 } ? values[0] ?? "" : null;
        }
        catch
        {
            return null;
        }
    }

    private List<DataGridColumn> VisibleColumns()
    {
        return RowsGrid.Columns
            .Where(c => c.Visibility == Visibility.Visible)
            .OrderBy(c => c.DisplayIndex)
            .ToList();
    }

    /// <summary>
    /// Only columns mapped in `_columnFields` are captured. Width uses ActualWidth once rendered,
    /// otherwise the configured width. Entries with a blank key are dropped.
    /// </summary>
    private List<ColumnLayoutSettings> CaptureColumnLayout()
    {
        return RowsGrid.Columns
            .Where(c => _columnFields.ContainsKey(c))
            .Select(c => new ColumnLayoutSettings
            {
                Key = ColumnKey(c),
                DisplayIndex = c.DisplayIndex,
                Width = c.ActualWidth > 0 ? c.ActualWidth : c.Width.DisplayValue
            })
            .Where(c => !string.IsNullOrWhiteSpace(c.Key))
            .OrderBy(c => c.DisplayIndex)
            .ToList();
    }

    private void ApplyColumnLayout(IReadOnlyList<ColumnLayoutSettings> layout)
    {
        // A null or empty layout leaves the current column order and widths unchanged.
        if (layout == null || layout.Count == 0)
        {
            return;
        }

        var columns = RowsGrid.Columns
            .Where(c => _columnFields.ContainsKey(c))
            .ToDictionary(ColumnKey, c => c, StringComparer.OrdinalIgnoreCase);

        // Saved entries whose key has no current column are skipped. The rest are applied in
        // ascending DisplayIndex, so lower positions are set first.
        foreach (var setting in layout.Where(l => columns.ContainsKey(l.Key)).OrderBy(l => l.DisplayIndex))
        {
            var column = columns[setting.Key];
            // Widths outside 40–1200 are ignored and the column keeps its current width. A saved
            // 2000 is skipped; 250 is applied.
            if (setting.Width is >= 40 and <= 1200)
            {
                column.Width = new DataGridLength(setting.Width);
            }

            // Clamped to the current column count: a saved index of 12 with eight columns becomes
            // 7.
            var displayIndex = Math.Clamp(setting.DisplayIndex, 0, RowsGrid.Columns.Count - 1);
            try
            {
                column.DisplayIndex = displayIndex;
            }
            catch
            {
                // WPF can reject a temporarily invalid index while columns are being rebuilt.
            }
        }
    }

    /// <summary>
    /// Mapped columns use their field name as the key; other columns fall back to their header
    /// text.
    /// </summary>
    private string ColumnKey(DataGridColumn column)
    {
        return _columnFields.TryGetValue(column, out var field) ? field : HeaderText(column);
    }

    /// <summary>
    /// Persists the layout each time the grid raises this event for a column.
    /// </summary>
    private void RowsGrid_ColumnLayoutChanged(object? sender, DataGridColumnEventArgs e)
    {
        SaveScopeSettings();
    }

    /// <summary>
    /// The five basic columns are always offered. Duplicate is added for pipeline groups. Seven iso
    /// and weld status columns are added only in the piping pipeline-group scope.
    /// </summary>
    private IReadOnlyList<DefaultColumnOption> CurrentDefaultColumnOptions()
    {
        var options = new List<DefaultColumnOption>
        {
            new("$Family", "Family"),
            new("$Tag", "Tag"),
            new("$Row", "Row"),
            new("$Drawing", "Drawing"),
            new("$Class", "Class")
        };
        if (_pipelineGroupsOnly)
        {
            options.Add(new DefaultColumnOption("$Duplicate", "Duplicate"));
        }

        if (_pipingPipelineGroupsOnly)
        {
            options.Add(new DefaultColumnOption("$WeldStatus", "Weld status"));
            options.Add(new DefaultColumnOption("$IsoLocationPointStatus", "Location Point"));
            options.Add(new DefaultColumnOption("$IsoFloorSymbolStatus", "Floor Symbol"));
            options.Add(new DefaultColumnOption("$IsoArrowStatus", "Flow Arrow"));
            options.Add(new DefaultColumnOption("$IsoInsulationStatus", "Insulation Symbol"));
            options.Add(new DefaultColumnOption("$IsoBreakPointStatus", "Break Point"));
            options.Add(new DefaultColumnOption("$OpenEndCommentStatus", "Open-end comment"));
        }

        return options;
    }

    /// <summary>
    /// The menu is built fresh on each right-button press, before it opens, so check marks and
    /// items match the current columns and row. A header press gets the column menu; a cell press
    /// gets the row menu.
    /// </summary>
    private void RowsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var originalSource = e.OriginalSource as DependencyObject;
        var header = FindVisualParent<DataGridColumnHeader>(originalSource);
        if (header != null)
        {
            var headerMenu = new ContextMenu();
            // StaysOpenOnClick lets several columns be toggled without reopening the menu.
            var columnsMenu = new MenuItem { Header = "Columns", StaysOpenOnClick = true };
            foreach (var option in CurrentDefaultColumnOptions())
            {
                var item = new MenuItem
                {
                    Header = option.Label,
                    IsCheckable = true,
                    IsChecked = IsDefaultColumnVisible(option.Key),
                    Tag = option.Key,
                    StaysOpenOnClick = true
                };
                item.Click += ColumnVisibilityToggle_Click;
                columnsMenu.Items.Add(item);
            }

            headerMenu.Items.Add(columnsMenu);
            header.ContextMenu = headerMenu;
            return;
        }

        var cell = FindVisualParent<DataGridCell>(originalSource);
        if (cell == null)
        {
            return;
        }

        var rowContainer = FindVisualParent<DataGridRow>(cell);
        if (rowContainer?.Item is not DataManagerRow row)
        {
            return;
        }

        // Moves the current cell to the one clicked, so the menu acts on the row under the
        // pointer.
        RowsGrid.CurrentCell = new DataGridCellInfo(row, cell.Column);

        var menu = new ContextMenu();
        // A status zoom item is added only for the insulation and open-end comment status columns.
        if (TryCreateStatusZoomMenuItem(row, cell.Column, out var statusZoomItem))
        {
            menu.Items.Add(statusZoomItem!);
        }

        var zoomItem = new MenuItem { Header = "Zoom to object", Tag = row };
        zoomItem.Click += ZoomToObjectMenuItem_Click;
        menu.Items.Add(zoomItem);

        // Assign is offered only on the $Tag column or on fields
        // DataManagerWindowFieldHelpers.IsTagField accepts.
        if (IsTagColumn(cell.Column))
        {
            var assignItem = new MenuItem { Header = "Assign", Tag = row };
            assignItem.Click += AssignTagMenuItem_Click;
            menu.Items.Add(assignItem);
        }

        cell.ContextMenu = menu;
    }

    private bool TryCreateStatusZoomMenuItem(
        DataManagerRow row,
        DataGridColumn column,
        out MenuItem? menuItem)
    {
        // Returns false, with no item, for unmapped columns and for any field other than the two
        // status fields.
        menuItem = null;
        if (!_columnFields.TryGetValue(column, out var field))
        {
            return false;
        }

        IReadOnlyList<DrawingObjectReference> targets;
        string header;
        if (field.Equals("$IsoInsulationStatus", StringComparison.OrdinalIgnoreCase))
        {
            targets = row.IsoInsulationZoomTargets;
            header = row.HasIsoInsulationSymbol
                ? "Zoom to insulation symbol"
                : "Zoom to insulated pipe (no symbol detected)";
        }
        else if (field.Equals("$OpenEndCommentStatus", StringComparison.OrdinalIgnoreCase))
        {
            targets = row.OpenEndCommentZoomTargets;
            header = row.HasOpenEndComment
                ? "Zoom to open-end comment"
                : "Zoom to open-end inspection point";
        }
        else
        {
            return false;
        }

        // With no targets, the item is shown disabled with an explanatory tooltip. The Tag carries
        // the row and field to the click handler.
        menuItem = new MenuItem
        {
            Header = header,
            IsEnabled = targets.Count > 0,
            ToolTip = targets.Count > 0
                ? "Open the affected drawing and zoom to the detected symbol or inspection point."
                : "No symbol or related inspection point was detected for this row.",
            Tag = new StatusZoomRequest(row, field)
        };
        menuItem.Click += ZoomToStatusTargetMenuItem_Click;
        return true;
    }

    private void ZoomToStatusTargetMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: StatusZoomRequest request })
        {
            return;
        }

        // Any field other than insulation is treated as open-end comment, the only other field
        // TryCreateStatusZoomMenuItem produces.
        var targets = request.Field.Equals("$IsoInsulationStatus", StringComparison.OrdinalIgnoreCase)
            ? request.Row.IsoInsulationZoomTargets
            : request.Row.OpenEndCommentZoomTargets;
        var label = request.Field.Equals("$IsoInsulationStatus", StringComparison.OrdinalIgnoreCase)
            ? "insulation symbol"
            : "open-end comment";

        // The status is set twice. First it shows the immediate queue result. The completion
        // callback, marshalled back through the Dispatcher, later replaces it with the final
        // outcome.
        var result = DrawingNavigationService.QueueZoomToReferences(
            targets,
            label,
            CurrentZoomFactor(),
            completed => Dispatcher.BeginInvoke(new Action(() =>
                StatusText.Text = !completed.Success
                    ? completed.Message ?? "Could not zoom to " + label + "."
                    : $"Zoomed to {label} for {request.Row.DisplayTag}.")),
            1);
        StatusText.Text = result.Success
            ? request.Row.DisplayTag + ": " + result.Message
            : result.Message ?? "Could not zoom to " + label + ".";
    }

    private void ZoomToObjectMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: DataManagerRow row })
        {
            ZoomToRow(row);
        }
    }

    private bool IsTagColumn(DataGridColumn column)
    {
        return _columnFields.TryGetValue(column, out var field) &&
               (field.Equals("$Tag", StringComparison.OrdinalIgnoreCase) || DataManagerWindowFieldHelpers.IsTagField(field));
    }

    private void AssignTagMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: DataManagerRow row })
        {
            AssignTagToRow(row);
        }
    }

    private void ColumnVisibilityToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not string key)
        {
            return;
        }

        // A checked item means the column should show, so its key leaves the hidden set.
        if (menuItem.IsChecked)
        {
            _hiddenDefaultColumns.Remove(key);
        }
        else
        {
            _hiddenDefaultColumns.Add(key);
        }

        // Rebuilding recreates the columns, so the scope's saved layout is reapplied, filters are
        // rerun and the settings are saved, in that order.
        BuildGridColumns();
        if (_currentContext != null)
        {
            ApplyColumnLayout(_settings.For(_currentContext.Scope).Columns);
        }

        ApplyFilters();
        SaveScopeSettings();
    }
}
