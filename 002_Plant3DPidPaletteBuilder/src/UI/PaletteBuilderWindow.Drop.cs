using System.Windows;
using System.Windows.Media;
using Plant3DPidPaletteBuilder.Models;

namespace Plant3DPidPaletteBuilder.UI;

public partial class PaletteBuilderWindow
{
    /// <summary>
    /// Ends a palette drag on the item list: project symbols are added at the insertion line
    /// (skipping those already in the palette), palette items are moved there in display order.
    /// </summary>
    private void PaletteItems_Drop(object sender, DragEventArgs e)
    {
        _dragAdorner?.SetInsertion(null);
        e.Handled = true;
        if (PaletteList.SelectedItem is not PaletteConfig palette) return;
        int index = DropPlacement(e.GetPosition(PaletteItemsList)).Index;
        if (e.Data.GetData(typeof(PidSymbol[])) is PidSymbol[] symbols)
        {
            AddSymbols(palette, symbols, index);
            return;
        }
        if (e.Data.GetData(typeof(PaletteItemConfig[])) is not PaletteItemConfig[] items) return;
        var moved = items.Where(palette.Items.Contains).ToArray();
        if (moved.Length == 0) return;
        // The removed items above the insertion point shift it up by one each.
        index -= moved.Count(item => palette.Items.IndexOf(item) < index);
        foreach (var item in moved) palette.Items.Remove(item);
        foreach (var item in moved) palette.Items.Insert(index++, item);
        SelectPaletteItems(moved);
        StatusText.Text = $"Moved {moved.Length:n0} palette item(s) in {palette.Name}.";
    }

    /// <summary>The first descendant of the given type, depth first; null when there is none.</summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (FindVisualChild<T>(child) is { } nested) return nested;
        }
        return null;
    }
}
