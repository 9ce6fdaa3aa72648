// Stand-in for the host's plant data-link API (Autodesk.ProcessPower.DataLinks): links between a
// drawing's entities and a project part's rows. A drawing is a PnPDrawings row (PnPID, Path,
// PnPRelativePath, Dwg) whose path names the drawing file; a link is a PnPDataLinks row (RowId,
// DwgId, DwgHandleLow, DwgHandleHigh) naming the row, the drawing and the entity's handle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.DataLinks
{
    /// <summary>An entity in a project drawing: the drawing's id and the entity's handle.</summary>
    public struct PpObjectId : IEquatable<PpObjectId>
    {
        public PpObjectId(int dwgId, long handle) { DwgId = dwgId; Handle = handle; }
        public int DwgId { get; }
        public long Handle { get; }
        public bool IsNull => DwgId <= 0 || Handle == 0;
        public bool Equals(PpObjectId other) => DwgId == other.DwgId && Handle == other.Handle;
        public override bool Equals(object? obj) => obj is PpObjectId other && Equals(other);
        public override int GetHashCode() => DwgId * 397 ^ Handle.GetHashCode();
        public static bool operator ==(PpObjectId a, PpObjectId b) => a.Equals(b);
        public static bool operator !=(PpObjectId a, PpObjectId b) => !a.Equals(b);
        /// <summary>The entity's handle (the host's name for Handle).</summary>
        /// <summary>The entity's handle, under the name 006 and 008 read it by.</summary>
        public long dbHandle => Handle;
    }

    public sealed class PpObjectIdArray : IEnumerable<PpObjectId>, IDisposable
    {
        private readonly List<PpObjectId> _ids;
        public PpObjectIdArray(IEnumerable<PpObjectId> ids) { _ids = ids.ToList(); }
        public int Count => _ids.Count;
        public PpObjectId this[int index] => _ids[index];
        public IEnumerator<PpObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _ids.GetEnumerator();
        public void Dispose() { }
    }

    public partial class DataLinksManager
    {
        private static string Text(object? value) => value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        /// <summary>The PnPDrawings id of the drawing open in database; 0 when it is not a drawing of this part.</summary>
        public int GetDrawingId(Database database)
        {
            var file = database?.Filename;
            if (string.IsNullOrEmpty(file)) return 0;
            var full = Path.GetFullPath(file);
            var db = GetPnPDatabase();
            if (!db.Tables.Contains("PnPDrawings")) return 0;
            foreach (var row in db.Tables["PnPDrawings"].Select())
                foreach (var column in new[] { "Path", "PnPRelativePath", "Dwg" })
                {
                    string candidate;
                    try { candidate = Text(row[column]); } catch (ArgumentException) { continue; }
                    if (candidate.Length == 0) continue;
                    candidate = candidate.Replace('\\', Path.DirectorySeparatorChar);
                    foreach (var folder in new[] { Path.GetDirectoryName(Project.ProjectXmlPath) ?? "", Project.ProjectFolderPath, PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath ?? "" })
                        if (string.Equals(Path.GetFullPath(Path.Combine(folder, candidate)), full, StringComparison.OrdinalIgnoreCase))
                            return row.RowId;
                }
            return 0;
        }

        public PpObjectId MakeAcPpObjectId(ObjectId objectId) =>
            objectId.IsNull ? default : new PpObjectId(GetDrawingId(objectId.Database), objectId.Handle.Value);

        public ObjectId MakeAcDbObjectId(PpObjectId ppObjectId, Database database)
        {
            if (ppObjectId.IsNull || database == null || GetDrawingId(database) != ppObjectId.DwgId) return ObjectId.Null;
            return database.TryGetObjectId(new Handle(ppObjectId.Handle), out var id) ? id : ObjectId.Null;
        }

        private IEnumerable<PnPRow> Links(string filter)
        {
            var db = GetPnPDatabase();
            return db.Tables.Contains("PnPDataLinks") ? db.Tables["PnPDataLinks"].Select(filter) : Enumerable.Empty<PnPRow>();
        }

        /// <summary>The row linked to the entity; -1 when it has none (the callers, 004, 007 and 008, test for a negative id).</summary>
        public int FindAcPpRowId(PpObjectId ppObjectId)
        {
            if (ppObjectId.IsNull) return -1;
            var link = Links("DwgId=" + ppObjectId.DwgId.ToString(CultureInfo.InvariantCulture) + " AND DwgHandleLow=" + ppObjectId.Handle.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
            return link == null ? -1 : Convert.ToInt32(link["RowId"], CultureInfo.InvariantCulture);
        }

        public int FindAcPpRowId(ObjectId objectId) => FindAcPpRowId(MakeAcPpObjectId(objectId));

        public PpObjectIdArray FindAcPpObjectIds(int rowId, bool includeAll = true) =>
            new PpObjectIdArray(Links("RowId=" + rowId.ToString(CultureInfo.InvariantCulture))
                .Select(l => new PpObjectId(Convert.ToInt32(l["DwgId"], CultureInfo.InvariantCulture), Convert.ToInt64(l["DwgHandleLow"], CultureInfo.InvariantCulture))));

        /// <summary>Stand-in only: links an entity of a project drawing to a row (as the host does when it creates a plant object).</summary>
        public void Link(ObjectId objectId, int rowId)
        {
            var id = MakeAcPpObjectId(objectId);
            if (id.IsNull) throw new InvalidOperationException("The entity's drawing is not a drawing of project part " + Project.Name + ".");
            GetPnPDatabase().Tables["PnPDataLinks"].Add(Row("PnPDataLinks", ("RowId", rowId), ("DwgId", id.DwgId), ("DwgHandleLow", id.Handle), ("DwgHandleHigh", 0)));
        }

        private PnPRow Row(string table, params (string Name, object Value)[] values)
        {
            var row = GetPnPDatabase().Tables[table].NewRow();
            foreach (var (name, value) in values) row[name] = value;
            return row;
        }

        private int RowOf(ObjectId objectId)
        {
            var rowId = FindAcPpRowId(objectId);
            if (rowId <= 0) throw new ArgumentException("The object is not linked to the project.");
            return rowId;
        }

        public List<KeyValuePair<string, string>> GetAllProperties(ObjectId objectId, bool includeEmpty) => GetAllProperties(RowOf(objectId), includeEmpty);
        public StringCollection GetProperties(ObjectId objectId, StringCollection names, bool includeEmpty) => GetProperties(RowOf(objectId), names, includeEmpty);
        public void SetProperties(ObjectId objectId, StringCollection names, StringCollection values) => SetProperties(RowOf(objectId), names, values);
        public void SetProperties(PpObjectId ppObjectId, StringCollection names, StringCollection values) => SetProperties(FindAcPpRowId(ppObjectId), names, values);

        /// <summary>The entities of the same drawing whose rows are related to the entity's row.</summary>
        public ObjectIdCollection GetRelatedAcDbObjectIds(ObjectId objectId)
        {
            var result = new ObjectIdCollection();
            var rowId = FindAcPpRowId(objectId);
            if (rowId <= 0) return result;
            foreach (var related in GetRelatedRowIds(rowId))
                foreach (var pp in FindAcPpObjectIds(related))
                {
                    var id = MakeAcDbObjectId(pp, objectId.Database);
                    if (!id.IsNull) result.Add(id);
                }
            return result;
        }
    }
}
