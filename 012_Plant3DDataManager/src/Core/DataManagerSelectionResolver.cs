/*
 * Turns the active drawing's preselected (implied) entities into a set of attribute row ids.
 * Resolve gets the active document and reads its editor's implied selection. It then asks the
 * context's data links manager for the row id of each live object id and keeps only positive ids.
 * If the document or the selection cannot be obtained, the result is an empty set with a count of
 * zero.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Plant3DDataManager.Models;
using System.Collections.Generic;

namespace Plant3DDataManager.Core
{
    /// <summary>
    /// Reads the AutoCAD implied selection and maps those entities to PnP
    /// attribute row ids, returning all matching row ids for multi-select.
    /// </summary>
    internal static class DataManagerSelectionResolver
    {
        public static DataManagerSelectionResult Resolve(ProjectPartContext context)
        {
            HashSet<int> rowIds = new HashSet<int>();
            Document? doc = null;
            try
            {
                doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            }
            catch
            {
            }

            if (doc is null)
                return new DataManagerSelectionResult(rowIds, 0);

            PromptSelectionResult selection;
            try
            {
                selection = doc.Editor.SelectImplied();
            }
            catch
            {
                return new DataManagerSelectionResult(rowIds, 0);
            }

            if (selection is null || selection.Status != PromptStatus.OK || selection.Value is null)
                return new DataManagerSelectionResult(rowIds, 0);

            ObjectId[] ids = selection.Value.GetObjectIds();
            if (ids.Length == 0)
                return new DataManagerSelectionResult(rowIds, 0);

            // Each entity's lookup fails on its own, so one entity without a row does not stop the
            // rest. Entities that map to the same row collapse to one id in the set.
            foreach (ObjectId objectId in ids)
            {
                if (objectId.IsNull || objectId.IsErased)
                    continue;

                try
                {
                    int rowId = context.DataLinksManager.FindAcPpRowId(objectId);
                    if (rowId > 0)
                        rowIds.Add(rowId);
                }
                catch
                {
                    // Continue: selection may include non-PnP entities.
                }
            }

            return new DataManagerSelectionResult(rowIds, ids.Length);
        }
    }

    /// <summary>
    /// SelectedObjectCount counts every selected id, including erased and unmatched ones. For
    /// example, three selected entities of which one maps give RowIds.Count 1 and
    /// SelectedObjectCount 3.
    /// </summary>
    internal sealed record DataManagerSelectionResult(HashSet<int> RowIds, int SelectedObjectCount);
}
