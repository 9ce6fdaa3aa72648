using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.UI;

// Read-only mode uses a light text block. Edit mode swaps in an editable
// ComboBox when the field has a value list; ordinary freetext fields
// remain a conventional TextBox. All of them bind the row's indexer for Field.
internal sealed class DataManagerValueColumn : DataGridBoundColumn
{
    public required string Field { get; init; }

    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        TextBlock text = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindingOperations.SetBinding(text, TextBlock.TextProperty, CreateValueBinding());
        return text;
    }

    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
    {
        // The ComboBox is used only when the row has the field with a non-empty value list; every
        // other case gets a plain TextBox.
        if (dataItem is DataManagerRow row &&
            row.Fields.TryGetValue(Field, out FieldAccess? access) &&
            access.ValueList is IReadOnlyList<string> choices &&
            choices.Count > 0)
        {
            // Editable, so values outside the list can still be typed.
            ComboBox combo = new()
            {
                IsEditable = true,
                IsTextSearchEnabled = true,
                StaysOpenOnEdit = true,
                ItemsSource = choices,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            BindingOperations.SetBinding(combo, ComboBox.TextProperty, CreateValueBinding());
            return combo;
        }

        TextBox edit = new() { VerticalContentAlignment = VerticalAlignment.Center };
        BindingOperations.SetBinding(edit, TextBox.TextProperty, CreateValueBinding());
        return edit;
    }

    // Edits reach the row only when the grid commits the cell.
    private Binding CreateValueBinding() => new($"[{Field}]")
    {
        Mode = BindingMode.TwoWay,
        UpdateSourceTrigger = UpdateSourceTrigger.Explicit
    };
}
