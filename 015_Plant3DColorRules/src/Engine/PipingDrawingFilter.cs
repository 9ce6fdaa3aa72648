/*
 * Works out which project part (Piping, PnId or Ortho) an open drawing belongs to, and offers
 * helpers that list a host drawing's resolved xref databases and give a database a short name. The
 * constructor reads each part's PnPDrawings index once and stores it in two lists, full paths and
 * file names, with one entry per part. Classify tries an exact full-path match first, then a
 * file-name match, then a scan of the model-space object classes. The helpers are static and share
 * no state with the index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.ProjectManager;
#nullable enable

namespace Plant3DColorRules.Engine
{
    /// <summary>
    /// Decides which part of the active project an open drawing belongs to, using each part's own
    /// drawing index (PnPDrawings).
    /// Path match first; a file-name match covers open copies kept outside the project folder;
    /// the drawing's own content (3D-piping entities vs other Plant entities) is the fallback.
    /// </summary>
    internal sealed class PipingDrawingFilter
    {
        /// <summary>
        /// Order matters: Classify returns the first part that matches, so Piping wins when several
        /// parts index the same drawing.
        /// </summary>
        private static readonly string[] PartKeys = { "Piping", "PnId", "Ortho" };

        private readonly List<KeyValuePair<string, List<string>>> _partPaths;    // kind -> full paths
        private readonly List<KeyValuePair<string, HashSet<string>>> _partNames; // kind -> file names

        public PipingDrawingFilter()
        {
            _partPaths = new List<KeyValuePair<string, List<string>>>();
            _partNames = new List<KeyValuePair<string, HashSet<string>>>();

            PlantProject? project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
            string projectFolder = "";
            // If the folder can't be read it stays empty, and rows then contribute no
            // relative-path entries.
            try
            {
                projectFolder = project?.ProjectFolderPath ?? "";
            }
            catch
            {
            }

            foreach (string partKey in PartKeys)
            {
                List<string> paths = new();
                HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // A null anywhere in this chain (no project, no such part, no data links or
                    // database) leaves the part with empty collections.
                    Autodesk.ProcessPower.DataObjects.PnPTable? drawings =
                        project?.ProjectParts[partKey]?.DataLinksManager?.GetPnPDatabase()?.Tables["PnPDrawings"];
                    if (drawings != null)
                        foreach (Autodesk.ProcessPower.DataObjects.PnPRow row in drawings.Select())
                        {
                            string path = Str(row, "Path");
                            string relative = Str(row, "PnPRelativePath");
                            // One row can add two paths, the relative path resolved against the
                            // project folder and the stored absolute Path, and either may match
                            // later.
                            if (relative.Length > 0 && projectFolder.Length > 0)
                                paths.Add(Full(Path.Combine(projectFolder, relative)));
                            if (path.Length > 0)
                                paths.Add(Full(path));
                            // The name comes from Path when present, otherwise from the relative
                            // path; for example "C:\P\Area1\A.dwg" gives "A.dwg".
                            string name = Path.GetFileName(path.Length > 0 ? path : relative);
                            if (name.Length > 0)
                                names.Add(name);
                        }
                }
                catch
                {
                    // Part without a readable drawing index — just skipped.
                }
                // These entries are added even when empty, so both lists always hold one entry per
                // part key in PartKeys order.
                _partPaths.Add(new KeyValuePair<string, List<string>>(partKey, paths));
                _partNames.Add(new KeyValuePair<string, HashSet<string>>(partKey, names));
            }
        }

        /// <summary>Describes which Plant part the drawing belongs to and how that was found.</summary>
        public string Classify(Document doc)
        {
            string path = "";
            try
            {
                path = doc.Database.Filename;
            }
            catch
            {
            }
            // Fall back to the document name when the database filename is empty or can't be read.
            if (string.IsNullOrEmpty(path))
                path = doc.Name ?? "";
            // Both sides are normalised with Full and compared case-insensitively, so differences
            // in casing or relative segments don't block a match.
            string full = Full(path);

            foreach (KeyValuePair<string, List<string>> part in _partPaths)
                foreach (string p in part.Value)
                    if (string.Equals(p, full, StringComparison.OrdinalIgnoreCase))
                        return part.Key + " (project drawing)";

            // This catches a copy opened from outside the project, such as D:\Temp\A.dwg against
            // an indexed A.dwg.
            string name = Path.GetFileName(path);
            foreach (KeyValuePair<string, HashSet<string>> part in _partNames)
                if (name.Length > 0 && part.Value.Contains(name))
                    return part.Key + " (file name match)";

            try
            {
                Database db = doc.Database;
                using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
                BlockTableRecord modelSpace =
                    (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                int scanned = 0;
                foreach (ObjectId id in modelSpace)
                {
                    // The scan gives up after 20000 objects; if no AcPp class has turned up by
                    // then, the result is "not a Plant drawing".
                    if (++scanned > 20000)
                        break;
                    string cls = id.ObjectClass.Name;
                    // This test must come before the broader AcPp test, because every AcPpDb3d
                    // name also starts with AcPp. The first Plant object found decides the result.
                    if (cls.StartsWith("AcPpDb3d", StringComparison.Ordinal))
                        return "Piping (by content)";
                    if (cls.StartsWith("AcPp", StringComparison.Ordinal))
                        return "non-3D Plant drawing (by content, " + cls + ")";
                }
            }
            catch (Exception ex)
            {
                return "unknown (" + ex.GetType().Name + ")";
            }
            return "not a Plant drawing";
        }

        /// <summary>
        /// This matches every Piping result from Classify, whether found by path, by file name or
        /// by content.
        /// </summary>
        public static bool IsPiping(string kind) => kind.StartsWith("Piping", StringComparison.Ordinal);

        /// <summary>The host drawing plus everything it references (xref tree), host first.</summary>
        public static List<Database> HostAndXrefDatabases(Database host, List<string> notes)
        {
            // The host is always first and is returned alone when the graph can't be built, with
            // the reason added to notes.
            List<Database> dbs = new() { host };
            XrefGraph? graph = null;
            try
            {
                graph = host.GetHostDwgXrefGraph(true);
            }
            catch (Exception ex)
            {
                notes.Add("Xref graph unavailable: " + ex.Message);
            }
            if (graph == null)
                return dbs;
            // Node 0 is the host drawing, already in the list. A database reached through several
            // xref paths is added only once.
            for (int i = 1; i < graph.NumNodes; i++)
            {
                XrefGraphNode node = graph.GetXrefNode(i);
                if (node.XrefStatus == XrefStatus.Resolved && node.Database != null)
                {
                    if (!dbs.Contains(node.Database))
                        dbs.Add(node.Database);
                }
                else
                {
                    notes.Add($"Xref '{node.Name}' skipped ({node.XrefStatus}).");
                }
            }
            return dbs;
        }

        public static string Describe(Database db)
        {
            string path = "";
            try
            {
                path = db.Filename;
            }
            catch
            {
            }
            return string.IsNullOrEmpty(path) ? "(unnamed drawing)" : Path.GetFileName(path);
        }

        private static string Str(Autodesk.ProcessPower.DataObjects.PnPRow row, string col)
        {
            try
            {
                object val = row[col];
                // A missing column, null or DBNull all become "", which callers treat as absent
                // through their Length checks.
                return val == null || val == DBNull.Value ? "" : val.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string Full(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                // An invalid path is returned unchanged, so it can still be compared as raw text.
                return path;
            }
        }
    }
}
