// Stand-in for the host's API that adds plant parts to a drawing (Autodesk.ProcessPower.PnP3dObjects):
// the asset is appended to model space with its spec part's size properties, and linked to a new row
// of the part's class in the Piping database (holding the spec part's values for the class's
// columns), related to the line group when one is given and the project has that relationship.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnP3dDataLinks;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    public class PipingObjectAdder : IDisposable
    {
        internal const string LineGroupRelationship = "P3dLineGroupPartRelationship";
        private readonly DataLinksManager3d _dlm3d;
        private readonly Database _database;

        public PipingObjectAdder(DataLinksManager3d dlm3d, Database database)
        {
            _dlm3d = dlm3d;
            _database = database;
        }

        /// <summary>The line group row the added part joins; -1 (the default) for none.</summary>
        public int LineGroupId { get; set; } = -1;

        public void Add(SpecPart part, PipeInlineAsset asset)
        {
            var dlm = _dlm3d.DataLinksManager;
            var db = dlm.GetPnPDatabase();
            if (!db.Tables.Contains(part.Type)) throw new InvalidSpecPartException("The project has no class " + part.Type + ".");
            asset.PartSizeProperties = part.SizeProperties();
            var space = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(_database).GetObject(OpenMode.ForWrite);
            space.AppendEntity(asset);

            var table = db.Tables[part.Type];
            var row = table.NewRow();
            foreach (var column in table.AllColumns)
                if (!string.Equals(column.Name, "PnPID", StringComparison.OrdinalIgnoreCase) && part.Values.TryGetValue(column.Name, out var value))
                    row[column.Name] = value;
            if (table.AllColumns.Any(c => string.Equals(c.Name, "Spec", StringComparison.OrdinalIgnoreCase))) row["Spec"] = part.Spec;
            table.Add(row);
            dlm.Link(asset.ObjectId, row.RowId);
            if (LineGroupId >= 0 && db.Tables.Contains(LineGroupRelationship))
                db.Execute("INSERT INTO " + LineGroupRelationship + " (LineGroup, Part) VALUES (@g, @p)", ("@g", LineGroupId), ("@p", row.RowId));
        }

        /// <summary>Puts the new row in the line groups of the row it was copied from.</summary>
        internal static void RelateToLineGroups(DataLinksManager dlm, int fromRowId, int newRowId)
        {
            var db = dlm.GetPnPDatabase();
            if (!db.Tables.Contains(LineGroupRelationship)) return;
            foreach (var group in dlm.GetRelatedRowIds(LineGroupRelationship, "Part", fromRowId, "LineGroup"))
                db.Execute("INSERT INTO " + LineGroupRelationship + " (LineGroup, Part) VALUES (@g, @p)", ("@g", group), ("@p", newRowId));
        }

        public void Dispose() { }
    }
}

namespace Autodesk.ProcessPower.PnP3dDataLinks
{
    /// <summary>The 3D view of a project part's data links.</summary>
    public class DataLinksManager3d
    {
        private DataLinksManager3d(DataLinksManager dataLinksManager) { DataLinksManager = dataLinksManager; }
        public DataLinksManager DataLinksManager { get; }
        public static DataLinksManager3d Get3dManager(DataLinksManager dataLinksManager) => new DataLinksManager3d(dataLinksManager);
    }
}

namespace Autodesk.ProcessPower.AcPp3dObjectsUtils
{
    /// <summary>Opens a plant entity for change; the stand-in's entities need no lock, so it checks the id only.</summary>
    public class LockEntity
    {
        public LockEntity(ObjectId id, bool forWrite, bool lockConnections, bool lockRelations)
        {
            if (id.IsNull || !id.IsValid) throw new ArgumentException("The entity is not in the drawing.");
        }
    }

    /// <summary>The project's linear unit, from the current project's Piping part units (inches unless it says mm).</summary>
    public static class ProjectUnits
    {
        public static int CurrentLinearUnit => (int)(P3dUI.UISettings.ProjectUnitSetting == P3dUI.UISettings.ProjectUnit.MetricUnit
            ? PnP3dObjects.Units.Millimeter : PnP3dObjects.Units.Inch);
    }
}
