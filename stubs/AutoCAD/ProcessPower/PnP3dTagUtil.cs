// Stand-in for the host's plant API: Autodesk.ProcessPower.PnP3dTagUtil.PnP3dTagFormat (the line group of a 3D
// plant object). The stand-in reads it from the Piping part's data: the entity's linked row, then the
// P3dLineGroupPartRelationship row (LineGroup, Part) that holds that row as its part.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.PnP3dTagUtil
{
    public static class PnP3dTagFormat
    {
        /// <summary>The row id of the entity's line group; -1 when it has none.</summary>
        public static int lineGroupIdFromObjId(ObjectId objectId)
        {
            var dataLinks = PlantApplication.CurrentProject?.ProjectParts?["Piping"]?.DataLinksManager;
            if (dataLinks == null || objectId.IsNull) return -1;
            int rowId = dataLinks.FindAcPpRowId(objectId);
            var db = dataLinks.GetPnPDatabase();
            if (rowId <= 0 || !db.Tables.Contains("P3dLineGroupPartRelationship")) return -1;
            var row = db.Tables["P3dLineGroupPartRelationship"].Select("Part=" + rowId.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
            return row == null || row["LineGroup"] is null or DBNull ? -1 : Convert.ToInt32(row["LineGroup"], CultureInfo.InvariantCulture);
        }
    }
}
