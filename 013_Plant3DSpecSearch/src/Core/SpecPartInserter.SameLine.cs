using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DSpecSearch.Core
{
    internal static partial class SpecPartInserter
    {
        /// <summary>
        /// True when the placement target's Piping row is related to one of the picked component's
        /// line-group rows; an unlinked target or no project is never on the same line.
        /// </summary>
        private static bool OnSameLine(ObjectId targetId, IReadOnlyCollection<int> lineGroupRowIds)
        {
            if (targetId.IsNull || lineGroupRowIds.Count == 0)
                return false;
            var dataLinks = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectParts?["Piping"]?.DataLinksManager;
            if (dataLinks is null)
                return false;
            int rowId = dataLinks.FindAcPpRowId(targetId);
            return rowId > 0 && (lineGroupRowIds.Contains(rowId) || dataLinks.GetRelatedRowIds(rowId).Any(lineGroupRowIds.Contains));
        }
    }
}
