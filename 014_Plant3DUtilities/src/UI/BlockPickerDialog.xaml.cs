/*
 * Shows the given block choices in a grid and filters the grid's default collection view by the
 * search text, matching the block name or the attribute-tag preview. After each filter change it
 * keeps a row selected and updates the count text. A pick by button or double-click stores the row
 * in SelectedChoice and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Plant3DUtilities.Core;

namespace Plant3DUtilities.UI;

/// <summary>
/// Lets the user pick a block name from a searchable grid sourced from the first
/// DWG.
/// </summary>
public partial class BlockPickerDialog : Window
{
    /// <summary>
    /// ToList makes the dialog's own list, so the grid, the filter view and the count all use this
    /// copy.
    /// </summary>
    private readonly List<BlockChoice> _choices;

    /// <summary>
    /// Stays null unless a row is picked and the dialog closes with true.
    /// </summary>
    public BlockChoice? SelectedChoice { get; private set; }

    public BlockPickerDialog(string fileName, IReadOnlyList<BlockChoice> choices)
    {
        InitializeComponent();
        FileHeaderText.Text = $"Source file: {fileName}";
        _choices = choices.ToList();
        ChoicesGrid.ItemsSource = _choices;
        // The filter is set on the default view of the same list used as ItemsSource, so the grid
        // shows only matching rows.
        CollectionViewSource.GetDefaultView(_choices).Filter = MatchesFilter;

        if (_choices.Count > 0)
            ChoicesGrid.SelectedIndex = 0;

        UpdateCountText();

        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>
    /// A blank query keeps every row. Otherwise the match is a case-insensitive substring test, so
    /// "valve" matches a block named GATE_VALVE.
    /// </summary>
    private bool MatchesFilter(object item)
    {
        var query = SearchBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(query))
            return true;

        if (item is not BlockChoice choice)
            return false;

        return choice.BlockName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || choice.AttributeTagsPreview.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        CollectionViewSource.GetDefaultView(_choices).Refresh();
        // Refreshing can filter out the selected row and leave the index at -1; selecting the
        // first visible row gives Pick a target.
        if (ChoicesGrid.Items.Count > 0 && ChoicesGrid.SelectedIndex < 0)
            ChoicesGrid.SelectedIndex = 0;
        UpdateCountText();
    }

    private void UpdateCountText()
    {
        var shown = ChoicesGrid.Items.Count;
        // For example, 7 matches out of 120 blocks shows "7 of 120 block(s) shown."
        CountText.Text = shown == _choices.Count
            ? $"{_choices.Count:n0} unique block(s) found in the first DWG."
            : $"{shown:n0} of {_choices.Count:n0} block(s) shown.";
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        if (ChoicesGrid.SelectedItem is not BlockChoice selected)
        {
            MessageBox.Show(this, "Select a block from the list first.", "Pick Block",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedChoice = selected;
        DialogResult = true;
        Close();
    }

    private void ChoicesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no row selected does nothing; otherwise it goes through the same
        // pick path as the button.
        if (ChoicesGrid.SelectedItem is BlockChoice)
            Pick_Click(sender, new RoutedEventArgs());
    }
}
