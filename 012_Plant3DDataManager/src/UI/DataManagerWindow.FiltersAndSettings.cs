/*
 * Filters the loaded rows, styles the grid's headers and duplicate cells, and saves per-scope view
 * settings. ApplyFilters is the central path: it narrows _orderedRows by applied classes, search
 * text, the duplicates-only checkbox and the selected-objects filter into _filteredRows. It then
 * puts a preview of those rows into the grid, updates the status text and toolbar buttons, and
 * saves settings. Duplicate flags set by ApplyDuplicateTagStatuses drive both the duplicates-only
 * filter and the cell style trigger bound to HasDuplicateTag. The header helpers read field
 * summaries and origins from _currentResult, so that result must be filled before headers are
 * built.
 */
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Plant3DToolkit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow : UserControl
{
    /// <summary>
    /// Flags pipeline-group rows whose tag occurs in more than one distinct drawing. Only rows that
    /// are pipeline groups in a pipeline-group scope are reset or re-evaluated; other rows keep
    /// their existing duplicate state.
    /// </summary>
    private static void ApplyDuplicateTagStatuses(IEnumerable<DataManagerRow> rows)
    {
        var dataRows = rows
            .Where(row => row.IsPipelineGroup && row.Context.Scope.IsPipelineGroupScope())
            .ToList();

        if (dataRows.Count == 0)
        {
            return;
        }

        // Every candidate row is cleared before any row is evaluated, so flags and drawing entries
        // from an earlier pass do not carry over into this one.
        foreach (var row in dataRows)
        {
            row.HasDuplicateTag = false;
            row.DuplicateInDrawings.Clear();
        }

        foreach (var row in dataRows)
        {
            // Blank paths are ignored and paths are compared without regard to case. For example,
            // "A.dwg", "a.dwg" and an empty path count as one drawing, so that row is not a
            // duplicate.
            var affectedDrawingCount = row.AffectedDrawings
                .Where(drawing => !string.IsNullOrWhiteSpace(drawing.Path))
                .Select(drawing => drawing.Path)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            if (affectedDrawingCount <= 1)
            {
                continue;
            }

            row.HasDuplicateTag = true;
            // The count above was deduplicated but this list is not, so two entries with the same
            // path in different case both appear here.
            foreach (var drawing in row.AffectedDrawings)
            {
                if (string.IsNullOrWhiteSpace(drawing.Path))
                {
                    continue;
                }

                row.DuplicateInDrawings.Add(new DuplicateTagDrawing
                {
                    Tag = row.DisplayTag,
                    RowId = row.RowId,
                    ProjectPartKey = row.Context.PartKey,
                    DrawingName = drawing.Name,
                    DrawingPath = drawing.Path
                });
            }
        }
    }

    /// <summary>
    /// Builds the grid cell style: base padding and a right/bottom border, then a data trigger that
    /// highlights rows with HasDuplicateTag and shows DuplicateTagStatusText as the tooltip.
    /// </summary>
    private static Style CreateDuplicateCellStyle()
    {
        var style = new Style(typeof(DataGridCell));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 1, 5, 1)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(198, 207, 217))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));

        var duplicateTrigger = new DataTrigger
        {
            Binding = new Binding("HasDuplicateTag"),
            Value = true
        };
        duplicateTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 230, 200))));
        duplicateTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(125, 43, 20))));
        duplicateTrigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        duplicateTrigger.Setters.Add(new Setter(ToolTipService.ToolTipProperty, new Binding("DuplicateTagStatusText")));
        style.Triggers.Add(duplicateTrigger);

        // The selection trigger is added after the duplicate trigger. In WPF the later trigger
        // wins where both set the same property, so a selected duplicate cell shows the selection
        // colours, not the duplicate colours.
        var selectedTrigger = new Trigger
        {
            Property = DataGridCell.IsSelectedProperty,
            Value = true
        };
        selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0, 120, 215))));
        selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        selectedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0, 84, 153))));
        selectedTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Triggers.Add(selectedTrigger);

        return style;
    }

    /// <summary>
    /// Plain bold header with a tooltip, for columns that have no access subtitle.
    /// </summary>
    private static TextBlock CreateStaticHeader(string title, string tooltip)
    {
        return new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 40, 51)),
            ToolTip = tooltip
        };
    }

    /// <summary>
    /// Title plus a small coloured subtitle: green for Editable, amber for TagCommand, and grey for
    /// every other kind. The tooltip is set on the panel, so hovering over either text block shows
    /// it.
    /// </summary>
    private static StackPanel CreateHeader(string title, string subtitle, FieldAccessKind kind, string tooltip)
    {
        var titleBlock = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(31, 40, 51))
        };
        var subtitleBlock = new TextBlock
        {
            Text = subtitle,
            FontSize = 10,
            Foreground = kind switch
            {
                FieldAccessKind.Editable => new SolidColorBrush(Color.FromRgb(47, 125, 86)),
                FieldAccessKind.TagCommand => new SolidColorBrush(Color.FromRgb(160, 91, 16)),
                _ => new SolidColorBrush(Color.FromRgb(105, 116, 130))
            }
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            ToolTip = tooltip
        };
        panel.Children.Add(titleBlock);
        panel.Children.Add(subtitleBlock);
        return panel;
    }

    /// <summary>
    /// With no recorded origins for the field, a generic source line is returned. Otherwise at most
    /// six origins are listed. For example, 9 origins give six lines and then "...and 3 more
    /// class/table source(s)."
    /// </summary>
    private string ColumnOriginTooltip(string field)
    {
        if (!_currentResult.FieldOrigins.TryGetValue(field, out var origins) || origins.Count == 0)
        {
            return "Source: " + field + " column in the selected Plant project part.";
        }

        var shown = origins.Take(6).ToList();
        var text = "Database source:\n" + string.Join("\n", shown);
        if (origins.Count > shown.Count)
        {
            text += $"\n...and {origins.Count - shown.Count:n0} more class/table source(s).";
        }
        return text;
    }

    /// <summary>
    /// Tag fields always resolve to TagCommand, whatever their summary says. A field with no
    /// summary is Locked. In both remaining branches, an EditableCount above zero gives Editable
    /// and zero or less gives Locked.
    /// </summary>
    private FieldAccessKind ResolveColumnKind(string field)
    {
        if (IsTagField(field))
        {
            return FieldAccessKind.TagCommand;
        }

        if (!_currentResult.FieldSummaries.TryGetValue(field, out var summary))
        {
            return FieldAccessKind.Locked;
        }

        if (_pipelineGroupsOnly && summary.EditableCount > 0)
        {
            return FieldAccessKind.Editable;
        }

        if (summary.EditableCount <= 0)
        {
            return FieldAccessKind.Locked;
        }

        return FieldAccessKind.Editable;
    }

    /// <summary>
    /// The display name is prefixed only when it is non-blank and differs from the field name
    /// ignoring case. For example, display "Line Number" for field "LINE_NUMBER" gives "Line Number
    /// (LINE_NUMBER)", while display "line_number" leaves just "LINE_NUMBER".
    /// </summary>
    private string FormatFieldLabel(string field)
    {
        if (_currentResult.FieldDisplayNames.TryGetValue(field, out var display)
            && !string.IsNullOrWhiteSpace(display)
            && !string.Equals(field, display, StringComparison.OrdinalIgnoreCase))
        {
            return display + " (" + field + ")";
        }
        return field;
    }

    /// <summary>
    /// Tag columns name the command used to edit them: PLANTTAG in piping scope, ASSIGNTAG
    /// otherwise, including when there is no current context.
    /// </summary>
    private string HeaderSubtitle(string field, FieldAccessKind kind)
    {
        if (kind == FieldAccessKind.TagCommand)
        {
            return IsPipingScope(_currentContext?.Scope) ? "PLANTTAG" : "ASSIGNTAG";
        }

        if (!_currentResult.FieldSummaries.TryGetValue(field, out var summary))
        {
            return kind == FieldAccessKind.Editable ? "Editable" : "Locked";
        }

        // Counts are shown only for mixed fields. For example, 12 editable and 3 locked values
        // give "Editable where available: 12 / locked 3".
        if (summary.EditableCount > 0 && summary.LockedCount > 0)
        {
            return $"Editable where available: {summary.EditableCount} / locked {summary.LockedCount}";
        }

        return kind == FieldAccessKind.Editable ? "Editable" : "Locked";
    }

    /// <summary>
    /// Stopping the debounce timer first keeps a pending search tick from running the same
    /// filtering again right after this call.
    /// </summary>
    private void ApplyFilters()
    {
        _searchDebounceTimer.Stop();
        var visibleClasses = AppliedClassNames();
        var searchText = SearchBox.Text?.Trim() ?? "";

        // The filters are composed lazily over the ordered rows and are evaluated once, by the
        // ToList below, so row order follows _orderedRows.
        IEnumerable<DataManagerRow> rows = _orderedRows
            .Where(r => visibleClasses.Contains(r.ClassName));

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var searchGroups = GridSearchHelper.ParseSearchQuery(searchText);
            var searchScope = CurrentSearchScope();
            rows = rows.Where(r => MatchesSearchQuery(r, searchGroups, searchScope));
        }

        // The duplicates-only filter applies only while its checkbox is visible, so a checkbox
        // left checked but hidden does not filter anything out.
        if (DuplicatesOnlyCheckBox.Visibility == Visibility.Visible && DuplicatesOnlyCheckBox.IsChecked == true)
        {
            rows = rows.Where(r => r.HasDuplicateTag);
        }

        DataManagerSelectionResult? appliedSelection = null;
        if (_selectedObjectsFilterActive)
        {
            appliedSelection = _lastSelectionFilterResult;
            // An empty selection id set yields no rows at all rather than every row, which matches
            // "no objects selected" in the status text.
            rows = _selectedObjectFilterRowIds.Count == 0
                ? []
                : rows.Where(r => RowMatchesSelection(r, _selectedObjectFilterRowIds));
        }

        _filteredRows = rows.ToList();
        ApplyGridPreview();
        StatusText.Text = GridPreviewStatusText(appliedSelection);
        UpdatePlantVisibilityButtons();
        SaveScopeSettings();
    }

    /// <summary>
    /// A row matches if its own id is selected or if any of its affected row ids is selected, so a
    /// grouped row appears when any member it covers is selected.
    /// </summary>
    private static bool RowMatchesSelection(DataManagerRow row, HashSet<int> selectedRowIds)
    {
        return selectedRowIds.Contains(row.RowId) || row.AffectedRowIds.Any(selectedRowIds.Contains);
    }

    /// <summary>
    /// Only resets the filter state and buttons; the grid does not change until ApplyFilters runs
    /// again.
    /// </summary>
    private void ClearSelectedObjectsFilter()
    {
        _selectedObjectsFilterActive = false;
        _selectedObjectFilterRowIds = [];
        _lastSelectionFilterResult = null;
        UpdateSelectedObjectsResetButton();
    }

    /// <summary>
    /// The null checks let this run when these toolbar controls are not present; the button Tag
    /// holds "Active" while the selected-objects filter is on.
    /// </summary>
    private void UpdateSelectedObjectsResetButton()
    {
        if (ShowSelectedObjectsButton != null)
        {
            ShowSelectedObjectsButton.Tag = _selectedObjectsFilterActive ? "Active" : null;
        }
        if (ResetSelectedObjectsButton != null)
        {
            ResetSelectedObjectsButton.Visibility = _selectedObjectsFilterActive ? Visibility.Visible : Visibility.Collapsed;
        }
        QueueToolbarLayoutUpdate();
    }

    /// <summary>
    /// Show All appears whenever the scope is piping. Hide Others also requires matching rows
    /// together with either non-blank search text or an active selected-objects filter.
    /// </summary>
    private void UpdatePlantVisibilityButtons()
    {
        var isPiping = IsPipingScope(_currentContext?.Scope);
        var hasResults = _filteredRows.Count > 0;
        var hasSearch = !string.IsNullOrWhiteSpace(SearchBox?.Text) && hasResults;
        var hasSelection = _selectedObjectsFilterActive && hasResults;

        if (HideOthersButton != null)
        {
            HideOthersButton.Visibility = isPiping && (hasSearch || hasSelection) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (ShowAllButton != null)
        {
            ShowAllButton.Visibility = isPiping ? Visibility.Visible : Visibility.Collapsed;
        }

        QueueToolbarLayoutUpdate();
    }

    /// <summary>
    /// The zoom panel shows only in P&amp;ID scope, and the factor box is enabled only when that
    /// scope is active and the zoom checkbox is checked.
    /// </summary>
    private void UpdateZoomFactorVisibility()
    {
        var isPnId = IsPnIdScope(_currentContext?.Scope);
        if (ZoomFactorPanel != null)
        {
            ZoomFactorPanel.Visibility = isPnId ? Visibility.Visible : Visibility.Collapsed;
        }
        if (ZoomFactorBox != null)
        {
            ZoomFactorBox.IsEnabled = isPnId && ZoomCheckBox?.IsChecked == true;
        }
        QueueToolbarLayoutUpdate();
    }

    /// <summary>
    /// A limit of 0 means no limit, so the grid binds to _filteredRows itself; any other limit
    /// binds to a copied prefix of that list.
    /// </summary>
    private void ApplyGridPreview()
    {
        var previewRowLimit = CurrentPreviewRowLimitSetting();
        RowsGrid.ItemsSource = previewRowLimit == 0
            ? _filteredRows
            : _filteredRows.Take(previewRowLimit).ToList();
    }

    /// <summary>
    /// Falls back to the last selection result when none is passed. For example, 2,500 matching
    /// rows with a limit of 1,000 gives "Showing first 1,000 of 2,500 matching row(s)..."; a limit
    /// of 0 with 40 rows gives "Showing all 40 matching row(s)."
    /// </summary>
    private string GridPreviewStatusText(DataManagerSelectionResult? selectedObjects = null)
    {
        selectedObjects ??= _lastSelectionFilterResult;
        var matchingRows = _filteredRows.Count;
        var previewRowLimit = CurrentPreviewRowLimitSetting();
        var shownRows = previewRowLimit == 0
            ? matchingRows
            : Math.Min(matchingRows, previewRowLimit);
        var selectionText = "";

        if (_selectedObjectsFilterActive)
        {
            // Matched Plant rows are reported first, then selected objects that matched nothing in
            // this part, then an empty selection.
            var matchedRows = selectedObjects?.RowIds.Count ?? 0;
            var selectedObjectCount = selectedObjects?.SelectedObjectCount ?? 0;
            selectionText = matchedRows != 0
                ? $"Selected objects only: {matchedRows:n0} Plant row(s). "
                : selectedObjectCount != 0
                    ? $"Selected objects only: {selectedObjectCount:n0} object(s) selected, but none matched {_currentContext?.DisplayName ?? "this project part"}. "
                    : "Selected objects only: no objects selected. ";
        }

        if (matchingRows > shownRows)
        {
            return $"{selectionText}Showing first {shownRows:n0} of {matchingRows:n0} matching row(s). Search, Excel export, and Hide Others use all matching rows.";
        }

        var shownLabel = previewRowLimit == 0 && matchingRows > 0 ? " all" : "";
        return $"{selectionText}Showing{shownLabel} {shownRows:n0} matching row(s).";
    }

    /// <summary>
    /// Skipped during loading or without a context, so restoring controls does not overwrite the
    /// stored settings with partial state.
    /// </summary>
    private void SaveScopeSettings()
    {
        if (_currentContext == null || _loading)
        {
            return;
        }

        // In the piping pipeline-groups-only mode the class selection is forced to every available
        // class, and the hidden classes are saved as empty.
        if (_pipingPipelineGroupsOnly)
        {
            _selectedClassNames = AvailableClassNames();
            _appliedClassNames = new HashSet<string>(_selectedClassNames, StringComparer.OrdinalIgnoreCase);
        }

        var scopeSettings = _settings.For(_currentContext.Scope);
        scopeSettings.SelectedClasses = [.. _appliedClassNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)];
        scopeSettings.SelectedFields = [.. SelectedFields()];
        // HiddenFamilies is always stored empty.
        scopeSettings.HiddenFamilies = [];
        scopeSettings.HiddenClasses = _pipingPipelineGroupsOnly
            ? []
            : [.. CaptureHiddenClasses(scopeSettings.HiddenClasses, _appliedClassNames.AsReadOnlySet())];
        scopeSettings.Columns = CaptureColumnLayout();
        scopeSettings.SearchText = SearchBox.Text?.Trim() ?? "";
        // A value in the zoom box that cannot be parsed falls back to the previously saved factor,
        // clamped.
        scopeSettings.ZoomFactor = ReadZoomFactor(scopeSettings.ZoomFactor);
        scopeSettings.LoadScope = CurrentLoadScope();
        scopeSettings.PreviewRowLimit = CurrentPreviewRowLimitSetting();
        scopeSettings.HiddenDefaultColumns = [.. _hiddenDefaultColumns];
        // Records which scope was saved last, alongside that scope's own settings.
        _settings.LastScope = _currentContext.Scope.ToString();
        DataManagerSettingsStore.Save(ActiveDocument(), _settings);
    }

    private double CurrentZoomFactor()
    {
        if (_currentContext == null)
        {
            return DataManagerSettings.DefaultZoomFactor;
        }
        return ReadZoomFactor(_settings.For(_currentContext.Scope).ZoomFactor);
    }

    /// <summary>
    /// Tries the current culture first, then invariant. For example, "1.5" in a comma-decimal
    /// culture fails the first parse, because Float does not allow group separators, and then gives
    /// 1.5 invariantly. Both the parsed value and the fallback are clamped.
    /// </summary>
    private double ReadZoomFactor(double fallback)
    {
        var text = ZoomFactorBox.Text?.Trim() ?? "";
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return DataManagerSettingsStore.ClampZoomFactor(value);
        }

        return DataManagerSettingsStore.ClampZoomFactor(fallback);
    }

    private static string FormatZoomFactor(double value)
    {
        // Clamps and then formats with up to two decimals, so 2.5 becomes "2.5" and 3 becomes "3".
        return DataManagerSettingsStore.ClampZoomFactor(value).ToString("0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The piping pipeline-groups-only label takes precedence over the pipeline-groups-only label.
    /// A refresh time, when present, is appended to the title, which is raised through
    /// TitleChanged.
    /// </summary>
    private void SetWindowTitle(DateTimeOffset? refreshedAt)
    {
        var scopeLabel = _pipingPipelineGroupsOnly
            ? "PipeLine Manager by GarmeVia"
            : _pipelineGroupsOnly ? "Pipeline Groups Data Manager by GarmeVia" : "Data Manager by GarmeVia";
        var title = refreshedAt.HasValue
            ? scopeLabel + " - refreshed " + DataManagerCacheStore.FormatRefreshedAt(refreshedAt.Value)
            : scopeLabel;
        TitleChanged?.Invoke(title);
    }

    /// <summary>
    /// The checks run in order and the first that applies wins: selection differs from applied,
    /// applied classes not all loaded, never refreshed, and then the refresh age compared with
    /// StaleDataThreshold.
    /// </summary>
    private void UpdateDataFreshnessState()
    {
        if (!_appliedClassNames.SetEquals(_selectedClassNames))
        {
            RefreshDataButton.Tag = "Stale";
            RefreshDataButton.ToolTip = "The class selection has changed. Click Refresh Data to load the selected classes from Plant.";
            return;
        }

        if (!_appliedClassNames.IsSubsetOf(_loadedClassNames))
        {
            RefreshDataButton.Tag = "Stale";
            RefreshDataButton.ToolTip = "The applied view includes classes that are not loaded. Click Refresh Data to load them from Plant.";
            return;
        }

        if (!_lastDataRefresh.HasValue)
        {
            RefreshDataButton.Tag = null;
            RefreshDataButton.ToolTip = "Refresh Data from Plant.";
            return;
        }

        // The refresh time is converted to UTC before it is subtracted from UtcNow, so a value
        // stored with a local offset is still compared correctly.
        var isStale = DateTimeOffset.UtcNow - _lastDataRefresh.Value.ToUniversalTime() > StaleDataThreshold;
        RefreshDataButton.Tag = isStale ? "Stale" : null;
        RefreshDataButton.ToolTip = isStale
            ? "Data is more than one hour old. Last refreshed " + DataManagerCacheStore.FormatRefreshedAt(_lastDataRefresh.Value) + "."
            : "Last refreshed " + DataManagerCacheStore.FormatRefreshedAt(_lastDataRefresh.Value) + ".";
    }

    /// <summary>
    /// Defaults to CurrentDrawing when no option is selected.
    /// </summary>
    private DataManagerLoadScope CurrentLoadScope()
    {
        return LoadScopeCombo.SelectedItem is LoadScopeOption option
            ? option.Scope
            : DataManagerLoadScope.CurrentDrawing;
    }

    /// <summary>
    /// The chosen limit is normalised; with no selected option the default limit is used.
    /// </summary>
    private int CurrentPreviewRowLimitSetting()
    {
        return PreviewRowLimitCombo.SelectedItem is PreviewRowLimitOption option
            ? DataManagerSettingsStore.NormalizePreviewRowLimit(option.Limit)
            : DataManagerSettings.DefaultPreviewRowLimit;
    }

    /// <summary>
    /// Falls back to the first option when no item has the requested scope.
    /// </summary>
    private void SelectLoadScope(DataManagerLoadScope scope)
    {
        foreach (var item in LoadScopeCombo.Items.OfType<LoadScopeOption>())
        {
            if (item.Scope == scope)
            {
                LoadScopeCombo.SelectedItem = item;
                return;
            }
        }
        LoadScopeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// The limit is normalised before matching so that a stored value lines up with an option's
    /// limit; with no match the first option is used.
    /// </summary>
    private void SelectPreviewRowLimit(int limit)
    {
        limit = DataManagerSettingsStore.NormalizePreviewRowLimit(limit);
        foreach (var item in PreviewRowLimitCombo.Items.OfType<PreviewRowLimitOption>())
        {
            if (item.Limit == limit)
            {
                PreviewRowLimitCombo.SelectedItem = item;
                return;
            }
        }
        PreviewRowLimitCombo.SelectedIndex = 0;
    }

    private IEnumerable<string> SelectedFields()
        => _fields.Where(f => f.IsChecked).Select(f => f.Name);

    private GridSearchScope CurrentSearchScope()
    {
        var visibleFields = RowsGrid.Columns
            .Where(column => column.Visibility == Visibility.Visible)
            .Where(_columnFields.ContainsKey)
            .Select(column => _columnFields[column])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scopeKey = string.Join("\u001F", visibleFields.OrderBy(key => key, StringComparer.OrdinalIgnoreCase));

        return new GridSearchScope(
            visibleFields,
            new Dictionary<string, string>(_currentResult.FieldDisplayNames, StringComparer.OrdinalIgnoreCase),
            scopeKey);
    }

    /// <summary>
    /// Each call builds a new case-insensitive set, so callers can change the result without
    /// touching the stored class names.
    /// </summary>
    private HashSet<string> SelectedClassNames() => new(_selectedClassNames, StringComparer.OrdinalIgnoreCase);
    private HashSet<string> AppliedClassNames() => new(_appliedClassNames, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns an empty set when the class tree has not been built.
    /// </summary>
    private HashSet<string> AvailableClassNames() => _classTreeRoot?.ClassNames.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
}
