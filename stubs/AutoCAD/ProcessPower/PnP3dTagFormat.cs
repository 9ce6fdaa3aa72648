// Stand-in for the host's 3D tag API (Autodesk.ProcessPower.PnP3dTagUtil): the line group a 3D object
// belongs to, read from the current project's Piping part (the object's data-link row and the
// relationships of that row).
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.PnP3dTagUtil
{
    public static class PnP3dTagFormat
    {
        /// <summary>The row id of the P3dLineGroup related to the object's row; -1 when there is none.</summary>
        public static int lineGroupIdFromObjId(ObjectId objectId)
        {
            var part = PlantApplication.CurrentProject?.ProjectParts["Piping"]
                ?? throw new InvalidOperationException("No Piping project part is open.");
            var dlm = part.DataLinksManager;
            int rowId = dlm.FindAcPpRowId(objectId);
            if (rowId <= 0) return -1;
            return dlm.GetRelatedRowIds(rowId)
                .FirstOrDefault(id => string.Equals(dlm.GetObjectClassname(id), "P3dLineGroup", StringComparison.OrdinalIgnoreCase), -1);
        }
    }
}
