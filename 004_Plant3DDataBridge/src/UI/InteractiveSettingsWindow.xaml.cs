/*
 * Lets the user edit filter rows and choose and order display columns, working on copies so the
 * caller's objects are not changed. The constructor clones the filters and builds the column rows
 * with the chosen columns first. It then binds both grids and numbers the priorities; in read-only
 * mode it disables both grids and the editing buttons. Filter edits change a plain List and rebind
 * the grid by clearing and resetting ItemsSource, because a List raises no change notifications.
 * Column moves go through an observable collection and renumber the priorities. Ok_Click commits
 * any pending edit, then replaces Filters and DisplayColumns with the results.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.UI;

/// <summary>
/// Interactive setup dialog with two tables: filter rows and
/// the display-column list.
/// </summary>
public partial class InteractiveSettingsWindow : Window
{
    /// <summary>
    /// Rows of the column grid; their order becomes the output order of DisplayColumns, and each
    /// row's Priority mirrors its 1-based position.
    /// </summary>
    private readonly ObservableCollection<DisplayColumnOption> _displayOptions;
    /// <summary>
    /// Makes both move-button updaters return early, so read-only mode keeps those buttons
    /// disabled.
    /// </summary>
    private readonly bool _isReadOnly;
    /// <summary>
    /// Working copy that the grid edits in place; on OK it is replaced by a list without
    /// blank-column rows.
    /// </summary>
    public List<InteractiveFilter> Filters { get; private set; } = [];
    /// <summary>
    /// Holds the input columns unchanged, duplicates included, unless OK replaces it with the
    /// checked names in grid order.
    /// </summary>
    public List<string> DisplayColumns { get; private set; } = [];

    /// <summary>Choices of the filter grid's combo columns.</summary>
    public IReadOnlyList<string> ExternalColumnOptions { get; }
    /// <summary>
    /// Stored as given, with no sorting or de-duplication.
    /// </summary>
    public IReadOnlyList<string> PropertyOptions { get; }
    /// <summary>
    /// Three fixed entries, each pairing a filter source with its display text for the source
    /// combo.
    /// </summary>
    public IReadOnlyList<object> FilterSourceOptions { get; } =
    [
        new InteractiveFilterSourceOption(InteractiveFilterSource.UserChoice, "User choice"),
        new InteractiveFilterSourceOption(InteractiveFilterSource.ComponentProperty, "Component property"),
        new InteractiveFilterSourceOption(InteractiveFilterSource.FixedValue, "Fixed value"),
    ];

    /// <summary>
    /// Edits copies of the filters and display columns. The display grid lists the chosen columns
    /// first, in their order, then the source's other columns unchecked.
    /// </summary>
    public InteractiveSettingsWindow(
        IEnumerable<InteractiveFilter> filters,
        IEnumerable<string> displayColumns,
        IEnumerable<string> properties,
        IEnumerable<string> externalColumns,
        bool isReadOnly)
    {
        _isReadOnly = isReadOnly;
        // Clones each filter so grid edits never reach the caller's objects.
        Filters = filters.Select(CloneFilter).ToList();
        DisplayColumns = displayColumns.ToList();
        PropertyOptions = properties.ToList();
        ExternalColumnOptions = externalColumns.ToList();
        // Case-insensitive de-duplication keeps the first spelling, e.g. ["Tag","tag","Size"]
        // becomes ["Tag","Size"].
        var chosen = DisplayColumns.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Example: chosen ["Size"] with external ["Tag","Size","Desc"] gives Size checked, then
        // Tag and Desc unchecked; a chosen name absent from the external columns still appears,
        // checked.
        _displayOptions = new ObservableCollection<DisplayColumnOption>(
            chosen.Select(c => new DisplayColumnOption(c, true))
                .Concat(ExternalColumnOptions.Where(c => !chosen.Contains(c, StringComparer.OrdinalIgnoreCase))
                    .Select(c => new DisplayColumnOption(c, false))));
        // The grids and buttons exist only after InitializeComponent, so binding has to follow it.
        InitializeComponent();
        FilterGrid.ItemsSource = Filters;
        DisplayColumnGrid.ItemsSource = _displayOptions;
        // Numbers the rows 1..n so the initial order shows.
        RefreshColumnPriorities();
        if (isReadOnly)
        {
            Title += " (Read-only)";
            FilterGrid.IsReadOnly = true;
            DisplayColumnGrid.IsReadOnly = true;
            foreach (var button in new[] { AddFilterButton, RemoveFilterButton, MoveFilterUpButton, MoveFilterDownButton,
                SelectAllColumnsButton, SelectNoColumnsButton, MoveColumnUpButton, MoveColumnDownButton })
                button.IsEnabled = false;
        }
    }

    private static InteractiveFilter CloneFilter(InteractiveFilter filter) => new()
    {
        ExternalColumn = filter.ExternalColumn,
        Source = filter.Source,
        LocalProperty = filter.LocalProperty,
        FixedValue = filter.FixedValue,
        Label = filter.Label,
    };

    private void AddFilter_Click(object sender, RoutedEventArgs e)
    {
        // Commits an in-progress row edit before the list changes under the grid.
        FilterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Filters.Add(new InteractiveFilter());
        // Rebinding is how the grid picks up the change to the plain List.
        FilterGrid.ItemsSource = null;
        FilterGrid.ItemsSource = Filters;
        // Selects the new last row, so Move down ends up disabled.
        FilterGrid.SelectedIndex = Filters.Count - 1;
        UpdateFilterMoveButtons();
    }

    private void RemoveFilter_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no row, or a non-filter item, is selected.
        if (FilterGrid.SelectedItem is not InteractiveFilter filter)
            return;
        FilterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        Filters.Remove(filter);
        FilterGrid.ItemsSource = null;
        FilterGrid.ItemsSource = Filters;
        // Refreshes the move buttons for the selection left after rebinding.
        UpdateFilterMoveButtons();
    }

    private void FilterGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateFilterMoveButtons();

    private void MoveFilterUp_Click(object sender, RoutedEventArgs e)
        => MoveSelectedFilter(-1);

    private void MoveFilterDown_Click(object sender, RoutedEventArgs e)
        => MoveSelectedFilter(1);

    /// <summary>
    /// Offset -1 moves up and +1 moves down; a target outside the list does nothing, e.g. moving
    /// index 0 up gives target -1.
    /// </summary>
    private void MoveSelectedFilter(int offset)
    {
        if (FilterGrid.SelectedItem is not InteractiveFilter filter)
            return;
        FilterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var index = Filters.IndexOf(filter);
        var target = index + offset;
        if (target < 0 || target >= Filters.Count)
            return;
        // For [A,B,C], moving B down removes index 1 to get [A,C], then inserts at 2 to get
        // [A,C,B].
        Filters.RemoveAt(index);
        Filters.Insert(target, filter);
        FilterGrid.ItemsSource = null;
        FilterGrid.ItemsSource = Filters;
        // Restores the selection that was lost by rebinding.
        FilterGrid.SelectedItem = filter;
        FilterGrid.ScrollIntoView(filter);
        UpdateFilterMoveButtons();
    }

    /// <summary>
    /// Up needs a row above and down a row below; index -1 (no selection) disables both.
    /// </summary>
    private void UpdateFilterMoveButtons()
    {
        if (_isReadOnly)
            return;
        var index = FilterGrid.SelectedIndex;
        MoveFilterUpButton.IsEnabled = index > 0;
        MoveFilterDownButton.IsEnabled = index >= 0 && index < Filters.Count - 1;
    }

    private void SelectAllColumns_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _displayOptions)
            item.IsSelected = true;

        // DisplayColumnOption raises no change notifications, so the grid has to re-read
        // IsSelected.
        DisplayColumnGrid.Items.Refresh();
    }

    private void SelectNoColumns_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _displayOptions)
            item.IsSelected = false;

        DisplayColumnGrid.Items.Refresh();
    }

    private void DisplayColumnGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateMoveButtons();

    private void MoveColumnUp_Click(object sender, RoutedEventArgs e)
        => MoveSelectedColumn(-1);

    private void MoveColumnDown_Click(object sender, RoutedEventArgs e)
        => MoveSelectedColumn(1);

    /// <summary>
    /// Unlike the filter list, the observable collection notifies the grid itself, so no rebind is
    /// needed here.
    /// </summary>
    private void MoveSelectedColumn(int offset)
    {
        if (DisplayColumnGrid.SelectedItem is not DisplayColumnOption option)
            return;

        var index = _displayOptions.IndexOf(option);
        var target = index + offset;
        if (target < 0 || target >= _displayOptions.Count)
            return;

        _displayOptions.Move(index, target);
        // Renumbers after every move so that Priority matches the new positions.
        RefreshColumnPriorities();
        DisplayColumnGrid.SelectedItem = option;
        DisplayColumnGrid.ScrollIntoView(option);
        UpdateMoveButtons();
    }

    /// <summary>
    /// Example: after the third row moves to the top, it gets 1 and the former first two rows get 2
    /// and 3.
    /// </summary>
    private void RefreshColumnPriorities()
    {
        for (var i = 0; i < _displayOptions.Count; i++)
            _displayOptions[i].Priority = i + 1;

        // The null check skips the refresh if the grid has not been created yet.
        DisplayColumnGrid?.Items.Refresh();
    }

    private void UpdateMoveButtons()
    {
        if (_isReadOnly)
            return;

        var index = DisplayColumnGrid.SelectedIndex;
        MoveColumnUpButton.IsEnabled = index > 0;
        MoveColumnDownButton.IsEnabled = index >= 0 && index < _displayOptions.Count - 1;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Commits the edit still in progress so that a half-typed value is kept.
        FilterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Drops rows whose external column is null, empty or whitespace, such as an added row that
        // was never filled in.
        Filters = [.. Filters.Where(f => !string.IsNullOrWhiteSpace(f.ExternalColumn))];
        // Only checked rows, in grid order; an originally chosen column that is now unchecked is
        // dropped.
        DisplayColumns = [.. _displayOptions.Where(x => x.IsSelected).Select(x => x.Name)];
        DialogResult = true;
    }

    /// <summary>
    /// Value and label pair shown in the source combo.
    /// </summary>
    private sealed record InteractiveFilterSourceOption(
        InteractiveFilterSource Value,
        string Label);

    /// <summary>
    /// Plain row model without change notifications, hence the explicit Items.Refresh calls.
    /// </summary>
    private sealed class DisplayColumnOption
    {
        public string Name { get; }

        public bool IsSelected { get; set; }
        public int Priority { get; set; }

        public DisplayColumnOption(string name, bool isSelected)
        {
            Name = name;
            IsSelected = isSelected;
        }
    }
}
