using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using PIDConnectorHelper.Models;
using PlantObjectResolver = Plant3DDataManager.Core.PlantObjectResolver;

namespace PIDConnectorHelper.Core
{
    public static class ConnectorDirectionService
    {
        /// <summary>
        /// For any drawings currently open in AutoCAD, read actual OPC 
        /// flow directions from the drawing (entities may be intentionally 
        /// offset from their text, so rotation is what identifies the source).
        /// </summary>
        public static void UpdateOpenDrawingDirections(IEnumerable<OpcItem> connectors)
        {
            // Returns without touching any icon when no project is open or it has no "PnId" part;
            // every connector then keeps whatever icon it already carries.
            Project pidProject = PlantApplication.CurrentProject?.ProjectParts["PnId"];
            DataLinksManager dlm = pidProject?.DataLinksManager;
            if (dlm == null) return;
            
            // Grouping ignores case so one drawing spelled two ways is still looked up and locked
            // once.
            foreach (var byDrawing in connectors.GroupBy(c => c.DrawingPath,
                StringComparer.OrdinalIgnoreCase))
            {
                // Match an open document by NAME, not DatabaseName (DatabaseName is the 
                // drawing's full "\\...\drawings\..." path, which never equals a short key).
                Document doc = Application.DocumentManager.Cast<Document>().FirstOrDefault(d =>
                    string.Equals(d.Name, byDrawing.Key, StringComparison.OrdinalIgnoreCase));
                
                // Drawings that are not open are skipped; their icons come only from what was set
                // earlier.
                if (doc == null) continue; // not open now — icon already loaded from cache.
                UpdateDirectionsInDocument(dlm, doc, byDrawing);
            }
        }
        
        /// <summary>
        /// Update FlowDirectionIcon from a block reference's rotation. An OPC is 
        /// authored pointing away from connected pipework; the rotation, snapped to 
        /// the nearest quarter turn, is the reliable way to tell the source end from 
        /// the other end of a pair — geometry offsets vary.
        /// </summary>
        public static void UpdateDirectionIcon(OpcItem opc, Entity entity)
        {
            if (entity is not BlockReference br) return;
            
            // The icon is stored on the item and in FlowDirectionCache together, so a later load
            // of a closed drawing shows the same arrow.
            string icon = RotationToIcon(br.Rotation);
            opc.FlowDirectionIcon = icon;
            FlowDirectionCache.Set(opc.DrawingPath, opc.RowId, icon);
        }
        
        /// <summary>
        /// True only for a known arrow glyph (←↑→↓).
        /// </summary>
        public static bool IsKnownDirection(string icon) =>
            icon is "←" or "↑" or "→" or "↓";
        
        /// <summary>
        /// True when both icons are known AND opposite (←/→, ↑/↓). This is how 
        /// a valid OPC pair is identified independent of file identity / RowId — 
        /// used when the XML parse missed one half and we must synthesise it from 
        /// the jig-stamped ConnectedToRowId ↔ RowId link.
        /// </summary>
        public static bool AreCounterparts(string firstIcon, string secondIcon) =>
            IsKnownDirection(firstIcon) &&
            IsKnownDirection(secondIcon) &&
            OppositeDirection(firstIcon) == secondIcon;
        
        /// <summary>
        /// Anything other than the four arrows, including "?" and empty, maps to "", which never
        /// equals a known icon, so AreCounterparts stays false.
        /// </summary>
        public static string OppositeDirection(string icon) => icon switch
        {
            "←" => "→",
            "→" => "←",
            "↑" => "↓",
            "↓" => "↑",
            _ => ""
        };
        
        // Called only when the document is known to be open.
        private static void UpdateDirectionsInDocument(DataLinksManager dlm, Document doc, IEnumerable<OpcItem> connectors)
        {
            try
            {
                // The lock is required to read a document from outside its own command context; an
                // open-close transaction opens each object directly without the undo bookkeeping.
                using (doc.LockDocument())
                using (OpenCloseTransaction oct = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var opc in connectors)
                    {
                        var id = PlantObjectResolver.FindObjectId(dlm, opc.RowId, doc);
                        // Connectors whose RowId has no entity in this drawing keep their previous
                        // icon.
                        if (id.IsNull) continue;
                        
                        try
                        {
                            // A failure on one entity is swallowed so the remaining connectors in
                            // the drawing still get updated.
                            if (oct.GetObject(id, OpenMode.ForRead) is Entity ent)
                                UpdateDirectionIcon(opc, ent);
                        }
                        catch
                        {
                        }
                    }
                    
                    // Nothing is opened for write, so committing only ends the transaction.
                    oct.Commit();
                }
            }
            catch
            {
            }
        }
        
        private static string RotationToIcon(double rotation)
        {
            // Rotation arrives in radians; % keeps the sign, so -90° stays -90° until the next
            // line adds 360 to give 270°.
            var deg = rotation * 180.0 / Math.PI;
            deg %= 360.0;
            
            if (deg < 0) deg += 360.0;
            
            // Each arrow covers 90° centred on its axis, e.g. 100° gives "↑" and 300° gives "↓";
            // 315° up to 45° falls through to "→".
            if (deg >= 45 && deg < 135)  return "↑";
            if (deg >= 135 && deg < 225) return "←";
            if (deg >= 225 && deg < 315) return "↓";
            return "→";
        }
    }
}
