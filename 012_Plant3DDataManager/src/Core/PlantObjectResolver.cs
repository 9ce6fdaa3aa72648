/*
 * Maps a positive row id to an ObjectId in the given document. It first calls DataLinksManager
 * lookup methods, which it finds by reflection. It takes the first returned id whose database is
 * the document's. If none matches, it scans every entity of every block table record and compares
 * the row id FindAcPpRowId reports for each one. Any miss gives ObjectId.Null.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Plant3DDataManager.Core;

internal static class PlantObjectResolver
{
    public static ObjectId FindObjectId(DataLinksManager dlm, int rowId, Document doc)
    {
        // Zero or negative ids return Null at once, with no reflection or scan.
        if (rowId <= 0) return ObjectId.Null;

        ObjectId viaDataLinks = FindViaDataLinksManager(dlm, rowId, doc);
        if (!viaDataLinks.IsNull) return viaDataLinks;

        // Fallback: scan all BTRs for entities matching the RowId.
        return FindByScanningDatabase(dlm, rowId, doc);
    }

    private static ObjectId FindViaDataLinksManager(DataLinksManager dlm, int rowId, Document doc)
    {
        // The names are tried in this order, and the first non-null hit wins. Names matching no
        // public method are simply skipped.
        string[] methodNames = { "GetAcPpObjectIds", "FindAcPpObjectIds", "GetAcPpObjectId", "FindAcPpObjectId" };

        foreach (var name in methodNames)
        {
            foreach (var method in dlm.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!method.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                var parameters = method.GetParameters();
                // Only overloads taking exactly one int, long or short parameter are invoked.
                if (parameters.Length != 1) continue;
                if (!IsIntegerType(parameters[0].ParameterType)) continue;

                try
                {
                    // ChangeType narrows the id to the parameter type. For a short parameter, a
                    // row id of 40000 throws OverflowException, and the catch below moves on to
                    // the next overload.
                    object boxed = Convert.ChangeType(rowId, parameters[0].ParameterType);
                    object? result = method.Invoke(dlm, new[] { boxed });
                    ObjectId found = ReadObjectIdResult(result, doc);
                    if (!found.IsNull) return found;
                }
                catch { /* try next overload */ }
            }
        }

        return ObjectId.Null;
    }

    private static ObjectId ReadObjectIdResult(object? result, Document doc)
    {
        // A single returned id is kept only if it belongs to this document's database.
        if (result is ObjectId single)
        {
            if (IsInDocument(single, doc)) return single;
            return ObjectId.Null;
        }

        // For collections, the first ObjectId from this document wins, and non-ObjectId items are
        // ignored.
        if (result is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (item is ObjectId id && IsInDocument(id, doc)) return id;
            }
        }
        return ObjectId.Null;
    }

    private static ObjectId FindByScanningDatabase(DataLinksManager dlm, int rowId, Document doc)
    {
        // The document is locked and the scan runs in an open-close transaction that only opens
        // objects for read.
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            // Iterate all block table records (models + paperspace layouts).
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null) continue;
                foreach (ObjectId entId in btr)
                {
                    try
                    {
                        var ent = tr.GetObject(entId, OpenMode.ForRead);
                        // A null row id or an exception skips that entity and the scan continues.
                        int? rid = dlm.FindAcPpRowId(entId);
                        if (rid.HasValue && rid.Value == rowId)
                        {
                            tr.Commit();
                            return entId;
                        }
                    }
                    catch { /* ignore */ }
                }
            }
            tr.Commit();
        }
        return ObjectId.Null;
    }

    private static bool IsIntegerType(Type type) =>
        type == typeof(int) || type == typeof(long) || type == typeof(short);

    /// <summary>
    /// Rejects null ids and ids from other drawings' databases.
    /// </summary>
    private static bool IsInDocument(ObjectId id, Document doc) =>
        !id.IsNull && id.Database == doc.Database;
}
