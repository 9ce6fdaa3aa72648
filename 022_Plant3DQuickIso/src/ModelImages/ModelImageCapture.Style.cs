using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DQuickIso.ModelImages;

internal static partial class ModelImageCapture
{
    /// <summary>
    /// The visual style of a capture: the shaded "Realistic" style (else "Shaded"), or, while
    /// Clipper's clipping is active, the viewport's own style so the capture shows the clipped
    /// model as it is on screen. Falls back to the viewport's style, then to none.
    /// </summary>
    private static ObjectId FindCaptureStyle(Database database, bool clippingActive)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        ObjectId current = transaction.GetObject(database.CurrentViewportTableRecordId, OpenMode.ForRead) is ViewportTableRecord viewport
            ? viewport.VisualStyleId
            : ObjectId.Null;
        if (clippingActive && !current.IsNull)
            return current;

        var styles = (DBDictionary)transaction.GetObject(database.VisualStyleDictionaryId, OpenMode.ForRead);
        foreach (string name in new[] { "Realistic", "Shaded" })
        {
            if (styles.Contains(name))
                return styles.GetAt(name);
        }
        return current;
    }
}
