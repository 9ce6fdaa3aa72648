namespace Plant3DPidPaletteBuilder.UI;

/// <summary>
/// Where a drop lands in the palette item list: before the first visible row whose upper half
/// holds the pointer, else after the last visible row.
/// </summary>
internal static class PaletteDropPlacement
{
    /// <param name="pointerY">The pointer's Y in list coordinates.</param>
    /// <param name="rows">The visible rows in list order: item index, top and height.</param>
    /// <param name="itemCount">How many items the palette has.</param>
    /// <param name="emptyLineY">The insertion line's Y when no row is visible.</param>
    /// <returns>The index to insert at and the Y of the insertion line.</returns>
    internal static (int Index, double LineY) Find(
        double pointerY, IReadOnlyList<(int Index, double Top, double Height)> rows, int itemCount, double emptyLineY)
    {
        // With no realised row (an empty palette) the drop appends.
        if (rows.Count == 0) return (itemCount, emptyLineY);
        foreach (var row in rows)
            if (pointerY < row.Top + row.Height / 2)
                return (row.Index, row.Top);
        var last = rows[rows.Count - 1];
        return (last.Index + 1, last.Top + last.Height);
    }
}
