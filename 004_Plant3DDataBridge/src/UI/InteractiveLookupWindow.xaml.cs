/*
 * Lets the user pick one external row for each component group before property writes. Selecting a
 * group rebuilds its user-choice filter combos, refreshes the candidate grid from that group's
 * rows narrowed by those combos and the search box, and updates the progress text. Selecting a row
 * fills a preview of what each property mapping would write. Assigning stores the row on the group
 * and jumps to the next unassigned group. Apply becomes possible only when every group has a row.
 * It then sets DialogResult, and the choices are read back through Groups.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.Sync;

namespace Plant3DDataBridge.UI;

/// <summary>
/// Resolves external-system ambiguity once for the selected components before
/// Plant 3D property writes, so write-capture events remain unambiguous.
/// </summary>
public partial class InteractiveLookupWindow : Window
{
    private readonly BridgeConfiguration _profile;
    private readonly List<string> _displayColumns;
    private readonly List<InteractiveLookupGroup> _groups;
    /// <summary>
    /// Set while UpdateUserFilterOptions rewrites combo items. Combo selection events fired during
    /// that rewrite are ignored instead of re-entering it.
    /// </summary>
    private bool _updatingUserFilters;
    /// <summary>
    /// The materialized rows currently bound to CandidateGrid. Keeping a list gives stable Count
    /// and Contains checks when the selection is restored.
    /// </summary>
    private List<IReadOnlyDictionary<string, object?>> _visibleRows = new();

    /// <summary>
    /// After the dialog succeeds, each group's SelectedRow holds the chosen row.
    /// </summary>
    public IReadOnlyList<InteractiveLookupGroup> Groups => _groups;

    public InteractiveLookupWindow(
        BridgeConfiguration profile,
        IEnumerable<InteractiveLookupGroup> groups,
        IEnumerable<string> displayColumns)
    {
        Plant3DToolkit.UI.WindowPlacementStore.Attach(this, "Plant3DDataBridge.InteractiveLookupWindow");
        InitializeComponent();
        _profile = profile;
        _groups = groups.ToList();
        _displayColumns = displayColumns.ToList();

        TitleText.Text = profile.Name;
        SubtitleText.Text = "Choose one external row for each compatible component group.";
        GroupList.ItemsSource = _groups;
        // Columns, profile and display columns must be ready before SelectedIndex is set below.
        // Setting it fires GroupList_SelectionChanged, which filters and binds rows against them.
        BuildCandidateColumns();

        if (_groups.Count > 0)
        {
            GroupList.SelectedIndex = 0;
        }

        // Runs even with no groups, so the text reads "0 of 0" and Apply stays disabled.
        UpdateProgress();
    }

    /// <summary>
    /// Null when the list has no selection. Every handler below then does nothing, or clears its
    /// grid.
    /// </summary>
    private InteractiveLookupGroup? CurrentGroup => GroupList.SelectedItem as InteractiveLookupGroup;

    private void BuildCandidateColumns()
    {
        CandidateGrid.Columns.Clear();
        foreach (var column in _displayColumns)
        {
            // The "[column]" path binds through the row dictionary's indexer. TargetNullValue
            // shows null values as blank cells.
            CandidateGrid.Columns.Add(new DataGridTextColumn
            {
                Header = column,
                Binding = new System.Windows.Data.Binding($"[{column}]") { TargetNullValue = "" },
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 100
            });
        }
    }

    private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        BuildUserFilters();
        RefreshCandidates();
        UpdateProgress();
    }

    private void BuildUserFilters()
    {
        UserFilterPanel.Children.Clear();
        var group = CurrentGroup;
        if (group is null)
        {
            return;
        }

        // Only UserChoice filters get a combo here. Filters from other sources are not handled in
        // this window.
        foreach (var filter in _profile.InteractiveFilters.Where(f => f.Source == InteractiveFilterSource.UserChoice))
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 12, 0), MinWidth = 170 };
            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(filter.Label) ? filter.ExternalColumn : filter.Label,
                Foreground = System.Windows.Media.Brushes.DimGray,
                FontSize = 11
            });

            // The filter rides on Tag so later passes can find its external column from the combo
            // alone.
            var combo = new ComboBox { Tag = filter, MinWidth = 160 };
            combo.Items.Add("(All)");
            combo.SelectedIndex = 0;
            combo.SelectionChanged += UserFilter_SelectionChanged;
            stack.Children.Add(combo);
            UserFilterPanel.Children.Add(stack);
        }

        // The combos start with just "(All)". This fills in the real options.
        UpdateUserFilterOptions();
    }

    private void UserFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingUserFilters)
        {
            return;
        }

        UpdateUserFilterOptions();
        RefreshCandidates();
    }

    private void UpdateUserFilterOptions()
    {
        var group = CurrentGroup;
        if (group is null)
        {
            return;
        }

        _updatingUserFilters = true;
        try
        {
            // Filters cascade in panel order. Each combo offers only values from rows left after
            // the combos before it. For example, if the first combo picks "X", the second lists
            // only values found in rows whose first column is "X". Later combos never narrow
            // earlier ones.
            IEnumerable<IReadOnlyDictionary<string, object?>> candidates = group.Candidates;
            foreach (var child in UserFilterPanel.Children.OfType<StackPanel>())
            {
                var combo = child.Children.OfType<ComboBox>().FirstOrDefault();
                if (combo?.Tag is not InteractiveFilter filter)
                {
                    continue;
                }

                // Index 0 is "(All)", which counts as no choice.
                var previousChoice = combo.SelectedIndex <= 0 ? "" : combo.SelectedItem?.ToString() ?? "";
                var options = candidates
                    .Select(r => ReadValue(r, filter.ExternalColumn))
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                combo.Items.Clear();
                combo.Items.Add("(All)");
                foreach (var option in options)
                {
                    combo.Items.Add(option);
                }

                // The old choice is looked up in the new options. The +1 skips "(All)", so a match
                // at option 2 becomes combo index 3. A vanished choice gives -1 + 1 = 0, which
                // falls back to "(All)".
                var selectedIndex = string.IsNullOrEmpty(previousChoice)
                    ? 0
                    : options.FindIndex(v => string.Equals(v, previousChoice, StringComparison.OrdinalIgnoreCase)) + 1;
                combo.SelectedIndex = selectedIndex > 0 ? selectedIndex : 0;

                if (combo.SelectedIndex > 0)
                {
                    var selectedValue = combo.SelectedItem?.ToString() ?? "";
                    // This narrows the row set used for the next combo's options. The query is
                    // deferred, so it is evaluated as later combos enumerate it.
                    candidates = candidates.Where(r => string.Equals(ReadValue(r, filter.ExternalColumn), selectedValue, StringComparison.OrdinalIgnoreCase));
                }
            }
        }
        finally
        {
            _updatingUserFilters = false;
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshCandidates();
    }

    private void RefreshCandidates()
    {
        var group = CurrentGroup;
        if (group is null)
        {
            CandidateGrid.ItemsSource = null;
            return;
        }

        // The same combo filters as in UpdateUserFilterOptions are applied again here. Then the
        // search text is applied as a case-insensitive substring match against the displayed
        // columns only.
        IEnumerable<IReadOnlyDictionary<string, object?>> rows = group.Candidates;
        foreach (var child in UserFilterPanel.Children.OfType<StackPanel>())
        {
            var combo = child.Children.OfType<ComboBox>().FirstOrDefault();
            if (combo?.Tag is InteractiveFilter filter && combo.SelectedIndex > 0)
            {
                var wanted = combo.SelectedItem?.ToString() ?? "";
                rows = rows.Where(r => string.Equals(ReadValue(r, filter.ExternalColumn), wanted, StringComparison.OrdinalIgnoreCase));
            }
        }

        var search = SearchBox.Text.Trim();
        if (search.Length > 0)
        {
            rows = rows.Where(r => _displayColumns.Any(c => ReadValue(r, c).Contains(search, StringComparison.OrdinalIgnoreCase)));
        }

        _visibleRows = rows.ToList();
        CandidateGrid.ItemsSource = _visibleRows;
        MatchCountText.Text = $"{_visibleRows.Count} matching row(s)";
        // The preview is cleared here. It is rebuilt only when the selection assignment below
        // raises CandidateGrid_SelectionChanged.
        PreviewGrid.ItemsSource = null;

        // Auto-select a decisive single match; the explicit button still commits.
        CandidateGrid.SelectedItem = group.SelectedRow is not null && _visibleRows.Contains(group.SelectedRow)
            ? group.SelectedRow
            : _visibleRows.Count == 1 ? _visibleRows[0] : null;
        // The selection just made prefers the group's earlier assignment while it survives the
        // filters. Otherwise it picks a lone match, or nothing. The button follows whatever was
        // selected.
        AssignGroupButton.IsEnabled = CandidateGrid.SelectedItem is not null;

        // The first case tests the group's full candidate list, not the filtered rows. An empty
        // grid caused only by the user's filters or search still gets the general hint.
        HintText.Text = group.Candidates.Count == 0
            ? "No external rows match this group's fixed and component-property filters."
            : _visibleRows.Count == 1
                ? "The only matching row is selected automatically. Click 'Use row for this group' to continue."
                : "Select a row to preview its mapped changes. Blank source values leave existing properties unchanged.";
    }

    private void CandidateGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AssignGroupButton.IsEnabled = CandidateGrid.SelectedItem != null;
        BuildPreview(CandidateGrid.SelectedItem as IReadOnlyDictionary<string, object?>);
    }

    private void BuildPreview(IReadOnlyDictionary<string, object?>? row)
    {
        var group = CurrentGroup;
        if (group is null || row is null)
        {
            PreviewGrid.ItemsSource = null;
            return;
        }

        var lines = new List<InteractivePreviewLine>();
        foreach (var mapping in _profile.PropertyMappings)
        {
            var current = group.GetCurrentValue(mapping.LocalProperty);
            // A non-empty StaticValue overrides the row. Otherwise the external column is
            // formatted, and a missing column gives null.
            var incoming = string.IsNullOrEmpty(mapping.StaticValue)
                ? (row.TryGetValue(mapping.ExternalColumn, out var value) ? SyncEngine.FormatExternalValue(value) : null)
                : mapping.StaticValue;

            // Properties with no status entry count as writable.
            var status = group.MappingStatus.GetValueOrDefault(mapping.LocalProperty, "Writable");
            string result;
            string newValue;
            // For a non-writable property the status text itself becomes the result, so the user
            // sees why nothing is written.
            if (!string.Equals(status, "Writable", StringComparison.OrdinalIgnoreCase))
            {
                result = status;
                newValue = "(not written)";
            }
            else if (string.IsNullOrWhiteSpace(incoming))
            {
                result = "No change";
                newValue = "(source is empty)";
            }
            else
            {
                // The comparison is ordinal and case-sensitive. A current "abc" against an
                // incoming "ABC" shows as Overwrite.
                result = string.Equals(current, incoming, StringComparison.Ordinal) ? "Unchanged" : "Overwrite";
                newValue = incoming!;
            }

            lines.Add(new InteractivePreviewLine(mapping.LocalProperty, current, newValue, result));
        }

        PreviewGrid.ItemsSource = lines;
    }

    private void CandidateGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (CandidateGrid.SelectedItem is not null)
        {
            AssignCurrentGroup();
        }
    }

    private void AssignGroup_Click(object sender, RoutedEventArgs e)
    {
        AssignCurrentGroup();
    }

    /// <summary>
    /// Stores the row, then moves to the first unassigned group after the current one, wrapping to
    /// the start. For example, with four groups, assigning index 2 while 3 is done and 0 is not
    /// moves to 0. When all groups are assigned, the selection stays where it is.
    /// </summary>
    private void AssignCurrentGroup()
    {
        if (CurrentGroup is null || CandidateGrid.SelectedItem is not IReadOnlyDictionary<string, object?> row)
        {
            return;
        }

        CurrentGroup.SelectedRow = row;
        // Refresh makes the list re-read its items so the new assignment is shown.
        GroupList.Items.Refresh();

        var index = GroupList.SelectedIndex;
        var nextUnassigned = _groups.FindIndex(index + 1, g => g.SelectedRow is null);
        if (nextUnassigned < 0)
        {
            nextUnassigned = _groups.FindIndex(g => g.SelectedRow is null);
        }

        if (nextUnassigned >= 0)
        {
            // Changing the selection rebuilds filters and candidates for the new group through
            // GroupList_SelectionChanged.
            GroupList.SelectedIndex = nextUnassigned;
        }

        UpdateProgress();
    }

    private void UpdateProgress()
    {
        var assigned = _groups.Count(g => g.SelectedRow is not null);
        ProgressText.Text = $"{assigned} of {_groups.Count} groups ready";
        // An empty group list keeps Apply disabled, even though the assigned count of 0 equals the
        // group count of 0.
        ApplyAllButton.IsEnabled = _groups.Count > 0 && assigned == _groups.Count;
    }

    private void ApplyAll_Click(object sender, RoutedEventArgs e)
    {
        // This repeats the progress check in case the button is triggered while a group still
        // lacks a row.
        if (_groups.Any(g => g.SelectedRow is null))
        {
            return;
        }

        DialogResult = true;
    }

    private static string ReadValue(IReadOnlyDictionary<string, object?> row, string column)
    {
        // A missing column, or a null formatted value, yields "". Values are trimmed, so filters
        // and search compare trimmed text, while BuildPreview shows the untrimmed formatted value.
        return row.TryGetValue(column, out var value) ? SyncEngine.FormatExternalValue(value)?.Trim() ?? "" : "";
    }
}

/// <summary>
/// One preview grid row. Result holds a mapping status text, "No change", "Unchanged" or
/// "Overwrite".
/// </summary>
public sealed record InteractivePreviewLine(string Property, string CurrentValue, string NewValue, string Result);
