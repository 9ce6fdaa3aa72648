/*
 * Keeps the grid's loaded result, pending edits, saved views and drawing navigation in step with
 * what the user picks in the window. MergePartialRefresh folds a reload of some classes into the
 * existing result, then rebuilds every derived list (classes, families, fields, summaries,
 * origins) from the merged rows. The click handlers share window state such as _pendingChanges,
 * _loading, _selectedClassNames, _currentContext and _settings. Scope changes and refreshes are
 * refused while edits are pending, so the user must accept or discard them first. Views are
 * captured from the current selections and column layout and applied back to them; the default
 * view name is reserved.
 */
using AssigntagExtended.Core;
using Autodesk.AutoCAD.Geometry;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using UserControl = System.Windows.Controls.UserControl;
using PaintBrushes = System.Windows.Media.Brushes;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow
{
    /// <summary>
    /// Mutates target in place: rows whose ClassName is in refreshedClasses are replaced by the
    /// partial rows, and all summary collections are recomputed from the merged rows rather than
    /// patched.
    /// </summary>
    private static void MergePartialRefresh(DataManagerResult target, DataManagerResult @partial, IReadOnlySet<string> refreshedClasses)
    {
        // Walks backwards so each RemoveAt only shifts rows that were already checked. With rows
        // [A, B, A] and A refreshed, index 2 is removed, then index 0, leaving [B].
        for (var index = target.Rows.Count - 1; index >= 0; index--)
        {
            if (refreshedClasses.Contains(target.Rows[index].ClassName))
                target.Rows.RemoveAt(index);
        }

        // The kept rows stay first and the fresh partial rows follow them.
        target.Rows.AddRange(@partial.Rows);
        target.Classes.Clear();
        // Case-insensitive Distinct keeps the first spelling met, so "Pipe" and "pipe" become one
        // class entry.
        target.Classes.AddRange(target.Rows
            .Select(row => row.ClassName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(className => className, StringComparer.OrdinalIgnoreCase));
        target.Families.Clear();
        // Families are ordered by row count, largest first, then by name. A family with 5 rows
        // comes before one with 2, and families with equal counts are ordered alphabetically.
        target.Families.AddRange(target.Rows
            .GroupBy(row => row.FamilyName, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Key));

        // The statistics are rebuilt over all merged rows so that summaries cover both the kept
        // rows and the refreshed rows.
        var fieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stats = new Dictionary<string, FieldStats>(StringComparer.OrdinalIgnoreCase);
        var origins = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in target.Rows)
        {
            foreach (var pair in row.Fields)
            {
                fieldNames.Add(pair.Key);
                // Statistics are keyed by the FieldAccess's own Name, while fieldNames uses the
                // dictionary key.
                AddFieldStatForMerge(stats, pair.Value);
            }
        }

        target.Fields.Clear();
        // Known fields sort by their rank; unknown fields all rank 50 and then sort by name. For
        // example, Size (5) comes before Spec (6), which comes before Alpha and Zeta (50).
        target.Fields.AddRange(fieldNames
            .OrderBy(FieldRankForMerge)
            .ThenBy(field => field, StringComparer.OrdinalIgnoreCase));
        // Summaries are replaced wholesale, so a field that appears only in removed rows loses its
        // summary.
        target.FieldSummaries.Clear();
        foreach (var pair in stats)
        {
            target.FieldSummaries[pair.Key] = new FieldSummary
            {
                Name = pair.Key,
                Count = pair.Value.Count,
                EditableCount = pair.Value.EditableCount,
                LockedCount = pair.Value.LockedCount,
                TagCommandCount = pair.Value.TagCommandCount
            };
        }

        // Origins are unioned from the old target map and from the partial map. Only fields still
        // present in the merged rows survive, and the SortedSet removes case-insensitive
        // duplicates and sorts the entries.
        foreach (var source in new[] { target.FieldOrigins, @partial.FieldOrigins })
        {
            foreach (var pair in source)
            {
                if (!fieldNames.Contains(pair.Key))
                    continue;

                if (!origins.TryGetValue(pair.Key, out var originSet))
                    origins[pair.Key] = originSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                originSet.UnionWith(pair.Value);
            }
        }

        // Cleared only after the loop above has read it; clearing earlier would drop the origins
        // of the classes that were kept.
        target.FieldOrigins.Clear();
        foreach (var pair in origins)
            target.FieldOrigins[pair.Key] = pair.Value.ToList();
    }

    /// <summary>
    /// Every access raises Count and exactly one kind counter, so Count always equals Editable +
    /// TagCommand + Locked. Any kind other than Editable or TagCommand counts as locked.
    /// </summary>
    private static void AddFieldStatForMerge(Dictionary<string, FieldStats> stats, FieldAccess access)
    {
        if (!stats.TryGetValue(access.Name, out var stat))
        {
            stat = new FieldStats();
            stats[access.Name] = stat;
        }

        stat.Count++;
        switch (access.Kind)
        {
            case FieldAccessKind.Editable:
                stat.EditableCount++;
                break;
            case FieldAccessKind.TagCommand:
                stat.TagCommandCount++;
                break;
            default:
                stat.LockedCount++;
                break;
        }
    }

    private static int FieldRankForMerge(string field)
    {
        // Spaces and underscores are removed before matching, so "Line Number" and "line_number"
        // both rank 3. The key is lowercased before the switch, so "TAG" ranks 0 like "tag".
        var key = field.Replace(" ", "", StringComparison.OrdinalIgnoreCase).Replace("_", "", StringComparison.OrdinalIgnoreCase).ToLowerInvariant();
        // After normalizing, "Tag Number" and "tag_number" both become "tagnumber" and rank 1.
        return key switch
        {
            "tag" => 0,
            "tagnumber" => 1,
            "number" => 2,
            "linenumber" => 3,
            "linegroup" => 4,
            "size" => 5,
            "spec" => 6,
            "service" => 7,
            "status" => 8,
            "description" => 9,
            _ => 50
        };
    }

    /// <summary>
    /// The actual write is done by ApplyPendingChanges.
    /// </summary>
    private void Update_Click(object sender, RoutedEventArgs e)
    {
        ApplyPendingChanges();
    }

    /// <summary>
    /// Reverts only the in-memory rows: each field gets its OldValue back, its pending markers are
    /// removed, and change notification is raised so bound cells update.
    /// </summary>
    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        foreach (var change in _pendingChanges.Values)
        {
            change.Row[change.Field] = change.OldValue;
            change.Row.PendingFields.Remove(change.Field);
            change.Row.PendingOriginalValues.Remove(change.Field);
            change.Row.PendingSources.Remove(change.Field);
            change.Row.NotifyFieldChanged(change.Field);
        }

        // Captured before Clear, which would otherwise report 0.
        var discarded = _pendingChanges.Count;
        _pendingChanges.Clear();
        // The refresh redraws the rows so that restored values and the cleared pending styling
        // appear.
        RowsGrid.Items.Refresh();
        UpdatePendingButtonState();
        StatusText.Text = $"{discarded:n0} pending change(s) discarded. No drawing or project data was changed.";
    }

    /// <summary>
    /// Returns true when the caller must abort the load; the status text then explains why. With no
    /// pending changes it returns false and changes nothing.
    /// </summary>
    private bool BlockLoadForPendingChanges()
    {
        if (_pendingChanges.Count == 0)
            return false;

        StatusText.Text = $"{_pendingChanges.Count:n0} change(s) are pending. Accept or Discard them before changing scope or refreshing.";
        return true;
    }

    /// <summary>
    /// Needs at least one selected row. The wait cursor is reset in finally even when navigation
    /// throws, and exceptions go only to the status text.
    /// </summary>
    private void ZoomLines_Click(object sender, RoutedEventArgs e)
    {
        var rows = SelectedRowsForAction();
        if (rows.Count == 0)
        {
            StatusText.Text = "Select one or more cells first.";
            return;
        }

        try
        {
            Cursor = Cursors.Wait;
            StatusText.Text = $"Opening and zooming {rows.Count:n0} selected pipeline group(s)...";
            var navigation = Core.DrawingNavigationService.OpenAndZoomToAffectedLines(rows, CurrentZoomFactor());
            // A null Message falls back to a generic text chosen by Success. The warning dialog is
            // shown only on failure.
            StatusText.Text = navigation.Message ?? (navigation.Success ? "Zoom complete." : "Could not zoom selected lines.");
            if (!navigation.Success)
                MessageBox.Show(navigation.Message ?? "Could not zoom selected lines.", "Pipeline Groups Data Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Zoom failed: " + ex.Message;
        }
        finally
        {
            Cursor = null;
        }
    }

    /// <summary>
    /// Returns early while the button is null. The button is enabled only in pipeline-groups mode,
    /// when not loading, and when an explicitly selected row has a duplicate tag in at least one
    /// other drawing.
    /// </summary>
    private void UpdateOpenOtherDrawingsButtonState()
    {
        if (OpenOtherDrawingsButton == null)
            return;

        if (!_pipelineGroupsOnly)
        {
            OpenOtherDrawingsButton.IsEnabled = false;
            return;
        }

        var rows = ExplicitlySelectedRows();
        var hasDuplicates = rows.Count > 0
            && rows.Any(row => row.HasDuplicateTag && row.DuplicateInDrawings.Count > 0);
        OpenOtherDrawingsButton.IsEnabled = !_loading && hasDuplicates;
        OpenOtherDrawingsButton.ToolTip = hasDuplicates
            ? "Open every other drawing that shares this pipeline group and zoom to the matching lines. No database changes are made."
            : "Select a pipeline group that spans more than one drawing.";
    }

    private async void DuplicatesOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;

        // Only turning the option on while scoped to the current drawing forces a scope change,
        // because duplicate tags across drawings need the full project loaded.
        if (DuplicatesOnlyCheckBox.IsChecked == true && CurrentLoadScope() == DataManagerLoadScope.CurrentDrawing)
        {
            if (BlockLoadForPendingChanges())
            {
                _loading = true;
                DuplicatesOnlyCheckBox.IsChecked = false;
                _loading = false;
                return;
            }

            StatusText.Text = "Switching to Full project mode to detect duplicate pipeline group tags across drawings...";
            // The scope is selected and persisted before loading, so the load reads the new scope.
            SelectLoadScope(DataManagerLoadScope.FullProject);
            SaveScopeSettings();

            // When full-project data is already active and no selection overlay is showing,
            // refiltering is enough; otherwise the full project is reloaded.
            if (_activeWorkspaceKey is { } activeKey
                && activeKey.LoadScope == DataManagerLoadScope.FullProject
                && LoadSelectionOverlay.Visibility != Visibility.Visible)
            {
                // Full-project data is already loaded, so duplicate tags can be evaluated locally.
                ApplyFilters();
            }
            else
            {
                await LoadSelectedScopeAsync(false);
                // Stopped after the load so that a search tick queued during the await does not
                // fire again.
                _searchDebounceTimer.Stop();
            }
        }
        else
        {
            // Unchecking, or checking while already in full-project scope, filters at once and
            // cancels any pending debounced search.
            _searchDebounceTimer.Stop();
            ApplyFilters();
        }
    }

    private void OpenOtherDrawings_Click(object sender, RoutedEventArgs e)
    {
        var rows = SelectedRowsForAction();
        if (rows.Count == 0)
        {
            StatusText.Text = "Select a pipeline group row first.";
            return;
        }

        // Duplicate drawings from all selected rows are merged by path, case-insensitive, keeping
        // the first entry. Two rows that both list the same drawing produce one option, and
        // entries with a blank path are skipped.
        var drawings = rows
            .Where(row => row.HasDuplicateTag)
            .SelectMany(row => row.DuplicateInDrawings)
            .Where(drawing => !string.IsNullOrWhiteSpace(drawing.DrawingPath))
            .GroupBy(drawing => drawing.DrawingPath!, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        if (drawings.Count == 0)
        {
            StatusText.Text = "No other drawings were found for the selected pipeline group(s).";
            return;
        }

        // A non-empty drawings list means at least one row has HasDuplicateTag, so this First call
        // finds a match.
        var dialog = new DuplicateDrawingPickerWindow(rows.First(row => row.HasDuplicateTag).DisplayTag, drawings)
        {
            Owner = Window.GetWindow(this)
        };
        // Closing the dialog without OK, or confirming with nothing chosen, both count as a
        // cancel.
        if (dialog.ShowDialog() != true || dialog.SelectedOptions.Count == 0)
        {
            StatusText.Text = "Open Other Drawings cancelled.";
            return;
        }

        // Each chosen option is reduced to its path, tag, row id and project part key for the
        // navigation service.
        var targets = dialog.SelectedOptions
            .Select(option => (option.Path, option.Tag, option.RowId, option.ProjectPartKey))
            .ToList();

        try
        {
            Cursor = Cursors.Wait;
            StatusText.Text = $"Opening {targets.Count:n0} drawing(s) and zooming...";
            var result = Core.DrawingNavigationService.OpenAndZoomToDuplicateDrawings(rows, targets, CurrentZoomFactor());
            StatusText.Text = result.Message ?? (result.Success ? "Opened and zoomed to matching pipelines." : "Could not open other drawings.");
            if (!result.Success)
                MessageBox.Show(result.Message ?? "Could not open other drawings.", "Pipeline Groups Data Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Open Other Drawings failed: " + ex.Message;
        }
        finally
        {
            Cursor = null;
        }
    }

    /// <summary>
    /// Assigns the next tag number to each selected row in its own drawing. A failure on one row is
    /// recorded and does not stop the others.
    /// </summary>
    private void AssignNextTag_Click(object sender, RoutedEventArgs e)
    {
        var rows = SelectedRowsForAction();
        if (rows.Count == 0)
        {
            StatusText.Text = "Select one or more pipeline group cells first.";
            return;
        }

        try
        {
            Cursor = Cursors.Wait;
            // Commits any cell or row still being edited so typed values reach the rows before
            // drawings are written.
            RowsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            RowsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            StatusText.Text = $"Opening affected drawings for {rows.Count:n0} pipeline group(s)...";
            // If the affected drawings cannot be made ready, nothing is assigned for any row.
            var opened = DataManagerWriter.EnsureAffectedDrawingsReady(rows);
            if (!opened.Success)
            {
                StatusText.Text = opened.Message ?? "Could not open affected drawings.";
                MessageBox.Show(opened.Message ?? "Could not open affected drawings.", "Pipeline Groups Data Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var applied = 0;
            var failures = new List<string>();
            foreach (var row in rows)
            {
                var result = DataManagerWriter.ExecuteInAffectedDrawing(row,
                    gatewayObjectId => AutoAssignNextNumberService.Assign(gatewayObjectId));
                if (!result.Success)
                {
                    failures.Add($"{row.DisplayTag} #{row.RowId}: {result.Message}");
                    continue;
                }

                // Only successful results update the row; applied counts those rows.
                ApplyAssignedTagResult(row, result);
                applied++;
            }

            RowsGrid.Items.Refresh();
            var message = applied > 0
                ? $"{applied:n0} pipeline group tag(s) applied to open drawing(s). Save and check in the drawing(s) to publish the changes."
                : "No pipeline group tags were assigned.";
            // Failures are de-duplicated for both the count and the list. For example, 3 rows with
            // 1 failure gives "2 ... applied ... 1 problem(s)."
            if (failures.Count > 0)
                message += $" {failures.Distinct().Count():n0} problem(s).";
            StatusText.Text = message;
            if (failures.Count > 0)
                MessageBox.Show(message + "\n\n" + string.Join("\n", failures.Distinct()), "Pipeline Groups Data Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Assign next tag failed: " + ex.Message;
        }
        finally
        {
            Cursor = null;
        }
    }

    /// <summary>
    /// Only the pending class selection changes; no data loads until Save View or Refresh Data.
    /// </summary>
    private void SelectAllClasses_Click(object sender, RoutedEventArgs e)
    {
        if (_classTreeRoot == null)
            return;

        _selectedClassNames = _classTreeRoot.ClassNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        RebuildClassTree();
        ShowPendingClassSelection("All available classes are selected. Click Save View to apply the selection, or Refresh Data to reload it from Plant.");
    }

    private void ClearClasses_Click(object sender, RoutedEventArgs e)
    {
        // In pipeline-groups-only piping mode, clearing resets the selection to the available
        // classes instead of emptying it.
        if (_pipingPipelineGroupsOnly)
        {
            _selectedClassNames = AvailableClassNames();
            RebuildClassTree();
            ShowPendingClassSelection("3D Pipeline Group is always selected in Pipeline Manager.");
            return;
        }

        _selectedClassNames.Clear();
        RebuildClassTree();
        ShowPendingClassSelection("No classes are selected. Select one or more classes, then click Save View or Refresh Data.");
    }

    /// <summary>
    /// Checks only the options VisibleOptions returns from _fields; other fields keep their state.
    /// </summary>
    private void SelectAllFields_Click(object sender, RoutedEventArgs e)
    {
        foreach (var field in VisibleOptions(_fields))
            field.IsChecked = true;
    }

    private void ClearFields_Click(object sender, RoutedEventArgs e)
    {
        foreach (var field in VisibleOptions(_fields))
            field.IsChecked = false;
    }

    /// <summary>
    /// Columns are rebuilt from the checked fields, then the scope's stored column layout is
    /// reapplied over them before filtering.
    /// </summary>
    private void ApplyFields_Click(object sender, RoutedEventArgs e)
    {
        BuildGridColumns();
        if (_currentContext != null)
            ApplyColumnLayout(_settings.For(_currentContext.Scope).Columns);
        ApplyFilters();
    }

    /// <summary>
    /// The trimmed combo text is the view name. The default name is refused, case-insensitively,
    /// and after saving the view becomes active and the view list is reloaded.
    /// </summary>
    private void SaveView_Click(object sender, RoutedEventArgs e)
    {
        if (_currentContext == null)
            return;

        var name = ViewsCombo.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Type a view name first.";
            return;
        }

        if (IsDefaultViewName(name))
        {
            StatusText.Text = "Default is built in. Type another name to save a custom view.";
            return;
        }

        var scopeSettings = _settings.For(_currentContext.Scope);
        var view = CaptureCurrentView(name, scopeSettings);
        DataManagerViewStore.Save(_currentContext.Scope, view);
        scopeSettings.ActiveView = name;
        LoadViewOptions(scopeSettings);
        StatusText.Text = $"View '{name}' saved.";
    }

    /// <summary>
    /// Stored as version 2 with classes sorted by name. HiddenFamilies is always empty, and
    /// HiddenClasses is empty in pipeline-groups-only piping mode.
    /// </summary>
    private DataManagerViewSettings CaptureCurrentView(string name, ScopeSettings scopeSettings) => new()
    {
        Version = 2,
        Name = name,
        SelectedClasses = SelectedClassNames()
            .OrderBy(className => className, StringComparer.OrdinalIgnoreCase)
            .ToList(),
        SelectedFields = SelectedFields().ToList(),
        HiddenFamilies = [],
        HiddenClasses = _pipingPipelineGroupsOnly
            ? []
            : CaptureHiddenClasses(scopeSettings.HiddenClasses, null).ToList(),
        Columns = CaptureColumnLayout(),
        HiddenDefaultColumns = _hiddenDefaultColumns.ToList()
    };

    /// <summary>
    /// Ignored while loading, without a context, or when the selected item is not a saved view.
    /// </summary>
    private void ViewsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _currentContext == null || ViewsCombo.SelectedItem is not DataManagerViewSettings view)
            return;

        ApplySavedView(view);
    }

    /// <summary>
    /// _appliedClassNames is set before the columns are built. The overlay then depends on whether
    /// the view's classes are already loaded: with {A, B} loaded, a view of {A} hides it, while {A,
    /// C} asks for a load.
    /// </summary>
    private void ApplySavedView(DataManagerViewSettings view)
    {
        if (_currentContext == null)
            return;

        ApplyViewSelections(view);
        _appliedClassNames = _selectedClassNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        BuildGridColumns();
        ApplyColumnLayout(view.Columns);
        _settings.For(_currentContext.Scope).ActiveView = view.Name;
        ApplyFilters();

        if (_selectedClassNames.Count == 0)
        {
            ShowSelectionOverlay("Select at least one class in the class tree before loading data.");
        }
        else if (_selectedClassNames.IsSubsetOf(_loadedClassNames))
        {
            HideSelectionOverlay();
        }
        else
        {
            ShowSelectionOverlay($"View '{view.Name}' selects a different class set. Load the selected data to update the grid.");
        }

        UpdateDataFreshnessState();
    }

    /// <summary>
    /// Exactly the view's fields end up checked, matched case-insensitively; fields the view omits
    /// are unchecked.
    /// </summary>
    private void ApplyViewSelections(DataManagerViewSettings view, bool applyClassSelection = true)
    {
        var fields = view.SelectedFields.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var field in _fields)
            field.IsChecked = fields.Contains(field.Name);

        if (applyClassSelection)
        {
            _selectedClassNames = ResolveViewSelectedClasses(view);
            RebuildClassTree();
        }
        _hiddenDefaultColumns = LoadHiddenDefaultColumns(view.HiddenDefaultColumns, view.Columns);
    }

    /// <summary>
    /// Null inputs are treated as empty. Each initially hidden iso column is added to the hidden
    /// set unless the view already hides it or its saved layout includes it, so a column present in
    /// the layout stays visible.
    /// </summary>
    private static HashSet<string> LoadHiddenDefaultColumns(IEnumerable<string>? hiddenColumns, IEnumerable<ColumnLayoutSettings>? savedLayout)
    {
        var hidden = (hiddenColumns ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var savedColumns = (savedLayout ?? []).Select(column => column.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var isoColumn in InitiallyHiddenIsoColumns)
        {
            if (!hidden.Contains(isoColumn) && !savedColumns.Contains(isoColumn))
                hidden.Add(isoColumn);
        }
        return hidden;
    }

    /// <summary>
    /// Builds the view from copies of the scope's stored lists.
    /// </summary>
    private static DataManagerViewSettings CreateDefaultView(ScopeSettings scopeSettings) => new()
    {
        Version = 2,
        Name = DefaultViewName,
        SelectedClasses = scopeSettings.SelectedClasses.ToList(),
        SelectedFields = scopeSettings.SelectedFields.ToList(),
        HiddenFamilies = scopeSettings.HiddenFamilies.ToList(),
        HiddenClasses = scopeSettings.HiddenClasses.ToList(),
        Columns = scopeSettings.Columns.ToList(),
        HiddenDefaultColumns = scopeSettings.HiddenDefaultColumns.ToList()
    };

    /// <summary>
    /// The name is trimmed and compared case-insensitively.
    /// </summary>
    private static bool IsDefaultViewName(string? name)
        => string.Equals(name?.Trim(), DefaultViewName, StringComparison.OrdinalIgnoreCase);
}
