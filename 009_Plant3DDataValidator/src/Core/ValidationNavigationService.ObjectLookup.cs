using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core;

public static partial class ValidationNavigationService
{
    /// <summary>
    /// The drawing object of the row in this document: the data links of the row are tried first,
    /// then every block table record is scanned for an entity linked to the row. Null when the row
    /// has no data links manager, no positive row id or no object in this drawing.
    /// </summary>
    internal static ObjectId FindObjectId(ValidationRow row, Document document)
    {
        var dlm = row?.DataLinksManager;
        if (dlm == null || row!.RowId <= 0 || document == null) return ObjectId.Null;

        foreach (var ppId in dlm.FindAcPpObjectIds(row.RowId))
        {
            var id = dlm.MakeAcDbObjectId(ppId, document.Database);
            if (!id.IsNull && id.Database == document.Database) return id;
        }

        // Fallback: scan all block table records for an entity linked to the row id.
        using (document.LockDocument())
        using (var tr = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var bt = (BlockTable)tr.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                if (tr.GetObject(btrId, OpenMode.ForRead) is not BlockTableRecord btr) continue;
                foreach (ObjectId entId in btr)
                {
                    try
                    {
                        // An entity that throws while being looked up is skipped, so one bad entity
                        // does not stop the scan.
                        if (dlm.FindAcPpRowId(entId) == row.RowId)
                        {
                            tr.Commit();
                            return entId;
                        }
                    }
                    catch { }
                }
            }
            tr.Commit();
        }
        return ObjectId.Null;
    }
}
