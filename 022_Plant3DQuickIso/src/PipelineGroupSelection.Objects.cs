using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnP3dTagUtil;
using Plant3DQuickIso.ModelImages;

namespace Plant3DQuickIso
{
    internal static partial class PipelineGroupSelection
    {
        /// <summary>
        /// The model-space entities of a pipeline group: those linked to the group's own row or to
        /// one of its part rows, or that store the group themselves.
        /// </summary>
        private static List<ObjectId> FindObjectsInModelSpace(
            Database database,
            DataLinksManager dataLinksManager,
            int lineGroupId,
            HashSet<int> partRowIds)
        {
            List<ObjectId> objectIds = new();
            using var transaction = database.TransactionManager.StartOpenCloseTransaction();
            var modelSpace = (BlockTableRecord)transaction.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId objectId in modelSpace)
            {
                if (objectId.IsErased) continue;
                int rowId = FindRowId(dataLinksManager, objectId);
                // Unlinked entities (annotation, plain AutoCAD geometry) never belong to a group.
                if (rowId <= 0) continue;
                if (rowId == lineGroupId || partRowIds.Contains(rowId))
                {
                    objectIds.Add(objectId);
                    continue;
                }
                try
                {
                    if (PnP3dTagFormat.lineGroupIdFromObjId(objectId) == lineGroupId) objectIds.Add(objectId);
                }
                catch
                {
                    // Not every Plant 3D component stores the parent group on the AutoCAD entity.
                }
            }
            return objectIds;
        }

        /// <summary>
        /// The line of the first candidate that resolves to a pipeline group with components in
        /// this drawing; null when none does, so the caller falls back to the drawing name.
        /// </summary>
        internal static ModelImageLine ResolveModelImageLine(
            Database database,
            DataLinksManager dataLinksManager,
            ObjectId[] candidates)
        {
            PnPDatabase plantDatabase = dataLinksManager.GetPnPDatabase();
            foreach (ObjectId candidate in candidates)
            {
                int rowId = FindRowId(dataLinksManager, candidate);
                if (rowId <= 0) continue;
                int lineGroupId = ResolveLineGroupId(dataLinksManager, candidate, rowId);
                if (lineGroupId <= 0) continue;

                HashSet<int> partRowIds = FindPartRowIds(plantDatabase, lineGroupId);
                List<ObjectId> objectIds = FindObjectsInModelSpace(database, dataLinksManager, lineGroupId, partRowIds);
                if (objectIds.Count == 0) continue;

                string number = ReadGroupDisplayName(plantDatabase, lineGroupId);
                if (string.IsNullOrWhiteSpace(number)) number = lineGroupId.ToString();
                return new ModelImageLine(number, objectIds,
                    CountOtherDrawings(dataLinksManager, database, partRowIds.Append(lineGroupId)));
            }
            return null;
        }

        /// <summary>How many project drawings other than this one hold graphics of the rows.</summary>
        private static int CountOtherDrawings(DataLinksManager dataLinksManager, Database database, IEnumerable<int> rowIds)
        {
            int drawingId = dataLinksManager.GetDrawingId(database);
            HashSet<int> others = new();
            foreach (int rowId in rowIds)
            {
                try
                {
                    foreach (PpObjectId objectId in dataLinksManager.FindAcPpObjectIds(rowId))
                        if (objectId.DwgId > 0 && objectId.DwgId != drawingId) others.Add(objectId.DwgId);
                }
                catch { }
            }
            return others.Count;
        }
    }
}
