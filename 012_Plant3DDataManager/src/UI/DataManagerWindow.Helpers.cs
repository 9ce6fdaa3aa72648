using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Plant3DToolkit.UI;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow
{
    /// <summary>
    /// Fills the view combo, the field list and the class tree for a freshly loaded result, then
    /// applies the filters of the field and class lists.
    /// </summary>
    private void PrepareViewAndFieldOptions(ScopeSettings scopeSettings)
    {
        LoadViewOptions(scopeSettings);
        LoadClassTreeOptions(scopeSettings);
        LoadFieldOptions(scopeSettings);
        if (ViewsCombo.SelectedItem is DataManagerViewSettings view)
        {
            ApplyViewSelections(view);
        }
        else
        {
            _hiddenDefaultColumns = LoadHiddenDefaultColumns(
                scopeSettings.HiddenDefaultColumns,
                scopeSettings.Columns);
        }

        ApplyOptionFilters();
    }

    /// <summary>
    /// Builds the grid columns and applies the selected view's column layout, or the scope's own
    /// layout when no view is selected.
    /// </summary>
    private void RenderColumns(DataManagerViewSettings? selectedView)
    {
        BuildGridColumns();
        ApplyColumnLayout(selectedView?.Columns
            ?? (_currentContext is null ? [] : _settings.For(_currentContext.Scope).Columns));
    }

    /// <summary>
    /// Drops the stored session of a workspace whose rows were replaced.
    /// </summary>
    private void InvalidateWorkspaceSession(DataManagerWorkspaceKey? key)
    {
        if (key is { } workspaceKey)
        {
            _workspaceSessions.Remove(workspaceKey);
        }
    }

    /// <summary>
    /// Restores the grid's scroll position after a workspace was restored, unless another
    /// workspace became active in the meantime.
    /// </summary>
    private void ApplyScrollOffsets(DataManagerWorkspaceKey key, double verticalOffset, double horizontalOffset)
    {
        if (_activeWorkspaceKey != key)
        {
            return;
        }

        var scrollViewer = FindVisualChild<ScrollViewer>(RowsGrid);
        scrollViewer?.ScrollToVerticalOffset(verticalOffset);
        scrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
    }

    /// <summary>
    /// Every value a free search term is matched against: the visible built-in columns and the
    /// selected property columns, one per line.
    /// </summary>
    private static string ActiveSearchValues(DataManagerRow row, GridSearchScope searchScope)
    {
        var values = new List<string>();
        foreach (var key in new[]
        {
            "Row", "Tag", "Drawing", "Class", "Family", "Duplicate", "WeldStatus", "LocationPoint", "FloorSymbol",
            "FlowArrow", "InsulationSymbol", "BreakPoint", "OpenEndComment"
        })
        {
            if (IsSearchFieldActive(key, searchScope))
                values.AddRange(FieldSearchValues(row, key, searchScope));
        }

        foreach (var pair in row.Values)
        {
            if (IsSearchFieldActive(pair.Key, searchScope))
                values.Add(pair.Value ?? "");
        }

        return string.Join("\n", values);
    }

    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null)
        {
            return null;
        }

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var nested = FindVisualChild<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        var current = child;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            // Text runs and other content elements are not visuals; their logical parent leads
            // back into the visual tree.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// The text box inside an editable combo box's template; false until the template is applied.
    /// </summary>
    private static bool TryGetEditableComboBoxTextBox(ComboBox comboBox, out TextBox textBox)
    {
        comboBox.ApplyTemplate();
        textBox = comboBox.Template?.FindName("PART_EditableTextBox", comboBox) as TextBox;
        return textBox is not null;
    }

    private static void SelectEditableText(ComboBox comboBox)
    {
        if (TryGetEditableComboBoxTextBox(comboBox, out var textBox))
        {
            textBox.Focus();
            textBox.SelectAll();
        }
        else
        {
            comboBox.Focus();
        }
    }
}
