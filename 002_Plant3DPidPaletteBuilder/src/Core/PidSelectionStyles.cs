using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Plant3DPidPaletteBuilder.Core;

/// <summary>The graphical styles of selected P&amp;ID objects, which RKPIDPALETTEFROMSELECTION seeds the builder with.</summary>
internal static class PidSelectionStyles
{
    internal static HashSet<string> StyleNames(Transaction transaction, SelectionSet selection)
    {
        // Ignores case, so many objects sharing a style add it only once.
        var styles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SelectedObject selected in selection)
        {
            if (selected is null || selected.ObjectId.IsNull) continue;
            DBObject item = transaction.GetObject(selected.ObjectId, OpenMode.ForRead, false);
            object? idValue = (item.GetType().GetProperty("StyleId")
                ?? item.GetType().GetProperty("StyleID"))?.GetValue(item);
            // Objects without a style are skipped here, whereas the pick command reports them
            // as an error.
            if (idValue is not ObjectId styleId || styleId.IsNull) continue;
            string name = Autodesk.ProcessPower.PnIDObjects.PnIDStyleUtils.GetStyleNameFromId(styleId);
            if (!string.IsNullOrWhiteSpace(name)) styles.Add(name);
        }
        return styles;
    }
}
