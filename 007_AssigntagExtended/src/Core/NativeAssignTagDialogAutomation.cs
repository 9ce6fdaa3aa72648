/*
 * Maps AutoCAD Plant 3D data rows and drawings to project parts, and finds the drawing entity
 * linked to a given row id. PlantObjectResolver first calls DataLinksManager lookup methods found
 * by reflection, and only if those give nothing does it scan every block table record of the
 * document. PlantProjectPartResolver lists the P&ID and Piping parts of the current project as
 * contexts. It picks one for an object or a document by asking each part's DataLinksManager for a
 * row id, and for a document it can also match the drawing path against the part's PnPDrawings
 * table. Each context also supplies the native tagging command string for its part. Lookup
 * failures are swallowed throughout and treated as no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

#nullable enable

namespace AssigntagExtended.Core
{
    internal sealed record NativeAssignTagBatchSummary(int Processed, int Failed, int Skipped);

    internal static class PlantObjectResolver
    {
        /// <summary>
        /// Row ids of zero or less return ObjectId.Null at once. Otherwise the reflection lookup
        /// runs first, and the full-database scan is used only when that lookup gives a null id.
        /// </summary>
        public static ObjectId FindObjectId(DataLinksManager dlm, int rowId, Document doc)
        {
            if (rowId <= 0)
            {
                return ObjectId.Null;
            }

            ObjectId managerObjectId = FindViaDataLinksManager(dlm, rowId, doc);
            if (!managerObjectId.IsNull)
            {
                return managerObjectId;
            }

            return FindByScanningDatabase(dlm, rowId, doc);
        }

        private static ObjectId FindViaDataLinksManager(DataLinksManager dlm, int rowId, Document doc)
        {
            // Names are tried in this order and compared ignoring case. A hit from an earlier name
            // wins over any later name.
            string[] names = { "GetAcPpObjectIds", "FindAcPpObjectIds", "GetAcPpObjectId", "FindAcPpObjectId" };
            foreach (string name in names)
            {
                var methods = dlm.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                foreach (var method in methods)
                {
                    if (!method.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var parameters = method.GetParameters();
                    // Only public instance overloads taking exactly one int, long or short are
                    // invoked; every other signature is skipped.
                    if (parameters.Length != 1 || !IsIntegerType(parameters[0].ParameterType))
                    {
                        continue;
                    }

                    try
                    {
                        // The row id is converted so that the argument has the parameter's exact
                        // declared type before Invoke.
                        object rowArg = Convert.ChangeType(rowId, parameters[0].ParameterType);
                        // Any exception from conversion or invocation is caught below, so a
                        // failing overload just moves on to the next candidate.
                        object? result = method.Invoke(dlm, new[] { rowArg });
                        ObjectId objectId = ReadObjectIdResult(result, doc);
                        if (!objectId.IsNull)
                        {
                            return objectId;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Accepts either a single ObjectId or any enumerable. In the enumerable case the first
        /// ObjectId belonging to doc's database is returned and items of other types are ignored.
        /// Any other result gives ObjectId.Null.
        /// </summary>
        private static ObjectId ReadObjectIdResult(object? result, Document doc)
        {
            if (result is ObjectId id)
            {
                return IsInDocument(id, doc) ? id : ObjectId.Null;
            }

            if (result is System.Collections.IEnumerable enumerable)
            {
                foreach (object? item in enumerable)
                {
                    if (item is ObjectId candidate && IsInDocument(candidate, doc))
                    {
                        return candidate;
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Asks the DataLinksManager for the row id of every object in every block table record,
        /// layouts and block definitions alike, and returns the first object whose row id equals
        /// rowId. Objects that throw during the check are skipped. The document is locked for the
        /// whole walk.
        /// </summary>
        private static ObjectId FindByScanningDatabase(DataLinksManager dlm, int rowId, Document doc)
        {
            Database db = doc.Database;
            using (doc.LockDocument())
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    if (tr.GetObject(btrId, OpenMode.ForRead) is not BlockTableRecord recordForMatch)
                    {
                        continue;
                    }

                    foreach (ObjectId objId in recordForMatch)
                    {
                        try
                        {
                            DBObject dbObject = tr.GetObject(objId, OpenMode.ForRead);
                            int candidateRowId = dlm.FindAcPpRowId(objId);
                            if (candidateRowId == rowId)
                            {
                                // Commit is called before each return so the read-only transaction
                                // ends with Commit rather than being aborted on Dispose.
                                tr.Commit();
                                return objId;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                tr.Commit();
                return ObjectId.Null;
            }
        }

        private static bool IsInDocument(ObjectId id, Document doc)
        {
            // Null ids and ids that belong to another Database are rejected.
            return !id.IsNull && id.Database == doc.Database;
        }

        private static bool IsIntegerType(Type type)
        {
            return type == typeof(int) ||
                   type == typeof(long) ||
                   type == typeof(short);
        }
    }

    /// <summary>
    /// Bundles a part key with its display name, its Project and that project's DataLinksManager.
    /// </summary>
    internal sealed record PlantProjectPartContext(
        string PartKey,
        string DisplayName,
        Project Project,
        DataLinksManager DataLinksManager)
    {
        public bool IsPiping
        {
            // Compared ignoring case, so any casing of "Piping" counts as the piping part.
            get { return string.Equals(PartKey, PlantProjectPartResolver.PipingPartKey, StringComparison.OrdinalIgnoreCase); }
        }

        public string NativeAssignTagCommand
        {
            // The "_." prefix selects the global, non-redefined command name. The Piping part gets
            // PLANTTAG and every other part gets ASSIGNTAG.
            get { return IsPiping ? "_.PLANTTAG " : "_.ASSIGNTAG "; }
        }
    }

    internal static class PlantProjectPartResolver
    {
        public const string PnIdPartKey = "PnId";
        public const string PipingPartKey = "Piping";

        /// <summary>
        /// This order sets priority: every resolution below checks P&amp;ID before Piping.
        /// </summary>
        private static readonly string[] PartKeys = { PnIdPartKey, PipingPartKey };

        /// <summary>
        /// Returns the first available context whose DataLinksManager gives a row id of zero or
        /// more for the object. A null id, a negative row id or an exception all count as not
        /// linked.
        /// </summary>
        public static PlantProjectPartContext? ResolveForObject(ObjectId objectId)
        {
            if (objectId.IsNull)
            {
                return null;
            }

            foreach (PlantProjectPartContext context in GetAvailableContexts())
            {
                try
                {
                    int rowId = context.DataLinksManager.FindAcPpRowId(objectId);
                    if (rowId >= 0)
                    {
                        return context;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Tries linked entities first, then the drawing path. If neither matches, it falls back to
        /// the only context when exactly one exists. With both parts available and no match, the
        /// result is null.
        /// </summary>
        public static PlantProjectPartContext? ResolveForDocument(Document doc)
        {
            if (doc == null)
            {
                return null;
            }

            // Materialized once so the lazy enumeration is not re-run by each strategy below.
            var contexts = GetAvailableContexts().ToList();
            if (contexts.Count == 0)
            {
                return null;
            }

            PlantProjectPartContext? linked = ResolveByLinkedObjects(doc, contexts);
            if (linked != null)
            {
                return linked;
            }

            PlantProjectPartContext? byDrawing = ResolveByDrawingPath(doc, contexts);
            if (byDrawing != null)
            {
                return byDrawing;
            }

            return contexts.Count == 1 ? contexts[0] : null;
        }

        /// <summary>
        /// Yields lazily and yields nothing when there is no current project or it has no
        /// ProjectParts. A part is skipped when looking it up or reading its DataLinksManager
        /// throws or returns null.
        /// </summary>
        public static IEnumerable<PlantProjectPartContext> GetAvailableContexts()
        {
            PlantProject? currentProject = PlantApplication.CurrentProject;
            if (currentProject?.ProjectParts == null)
            {
                yield break;
            }

            foreach (string partKey in PartKeys)
            {
                // null! only silences the nullable warning; the null check below handles a failed
                // lookup.
                Project project = null!;
                try
                {
                    project = currentProject.ProjectParts[partKey];
                }
                catch
                {
                }

                if (project == null)
                {
                    continue;
                }

                DataLinksManager dataLinksManager = null!;
                try
                {
                    dataLinksManager = project.DataLinksManager;
                }
                catch
                {
                }

                if (dataLinksManager == null)
                {
                    continue;
                }

                yield return new PlantProjectPartContext(partKey, DisplayNameFor(partKey), project, dataLinksManager);
            }
        }

        /// <summary>
        /// Returns the part that claims the first linked entity found. Any failure, including one
        /// while locking or opening the table, ends the search with null.
        /// </summary>
        private static PlantProjectPartContext? ResolveByLinkedObjects(Document doc, IReadOnlyList<PlantProjectPartContext> contexts)
        {
            try
            {
                using (doc.LockDocument())
                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId blockId in blockTable)
                    {
                        if (tr.GetObject(blockId, OpenMode.ForRead) is not BlockTableRecord blockRecord)
                        {
                            continue;
                        }

                        // External references are skipped. Layout records are kept even when
                        // flagged anonymous, but anonymous non-layout blocks are skipped.
                        if (blockRecord.IsFromExternalReference || (!blockRecord.IsLayout && blockRecord.IsAnonymous))
                        {
                            continue;
                        }

                        foreach (ObjectId entityId in blockRecord)
                        {
                            if (entityId.IsNull || entityId.IsErased)
                            {
                                continue;
                            }

                            foreach (PlantProjectPartContext context in contexts)
                            {
                                try
                                {
                                    int rowId = context.DataLinksManager.FindAcPpRowId(entityId);
                                    if (rowId >= 0)
                                    {
                                        return context;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The first part with a PnPDrawings row whose resolved path equals the document's full
        /// path wins. Parts whose table is missing or whose query throws are passed over.
        /// </summary>
        private static PlantProjectPartContext? ResolveByDrawingPath(Document doc, IReadOnlyList<PlantProjectPartContext> contexts)
        {
            string docPath = "";
            try
            {
                // GetFullPath throws on invalid path strings, so the raw document name is used
                // instead.
                docPath = System.IO.Path.GetFullPath(doc.Name);
            }
            catch
            {
                docPath = doc.Name;
            }

            if (string.IsNullOrWhiteSpace(docPath))
            {
                return null;
            }

            string projectFolder = "";
            try
            {
                projectFolder = PlantApplication.CurrentProject?.ProjectFolderPath ?? "";
            }
            catch
            {
            }

            foreach (PlantProjectPartContext context in contexts)
            {
                try
                {
                    PnPTable table = context.DataLinksManager.GetPnPDatabase()?.Tables["PnPDrawings"];
                    if (table == null)
                    {
                        continue;
                    }

                    PnPRow[] rows;
                    try
                    {
                        // Filter expression that keeps only rows with a positive PnPID.
                        rows = table.Select("PnPID>0");
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (PnPRow row in rows)
                    {
                        string path = ReadString(row, "Path") ?? "";
                        string relative = ReadString(row, "PnPRelativePath") ?? "";
                        string candidate = ResolveDwgPath(path, relative, projectFolder);
                        if (PathsEqual(candidate, docPath))
                        {
                            return context;
                        }
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Any key other than Piping, compared ignoring case, is labelled "P&amp;ID".
        /// </summary>
        private static string DisplayNameFor(string partKey)
        {
            return string.Equals(partKey, PipingPartKey, StringComparison.OrdinalIgnoreCase)
                ? "3D piping"
                : "P&ID";
        }

        /// <summary>
        /// Returns null for a missing or unreadable column, a null or DBNull value, or text that is
        /// only whitespace.
        /// </summary>
        private static string? ReadString(PnPRow row, string columnName)
        {
            try
            {
                object? value = row[columnName];
                if (value == null || value == DBNull.Value)
                {
                    return null;
                }

                string text = value.ToString() ?? "";
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A relative path combined with the project folder is preferred. Failing that, the
        /// absolute path is used, and last the relative path on its own. For example, folder "Proj"
        /// with relative "Dwg\A.dwg" gives "Proj\Dwg\A.dwg", whatever the absolute path holds.
        /// </summary>
        private static string ResolveDwgPath(string absolutePath, string relativePath, string projectFolder)
        {
            if (!string.IsNullOrWhiteSpace(relativePath) && !string.IsNullOrWhiteSpace(projectFolder))
            {
                return System.IO.Path.Combine(projectFolder, relativePath);
            }

            return !string.IsNullOrWhiteSpace(absolutePath) ? absolutePath : relativePath;
        }

        /// <summary>
        /// Empty input on either side never matches. Each side is normalized with GetFullPath and
        /// kept as given if that throws, then the two are compared ignoring case. This way ".."
        /// segments or different letter case still match the same file.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            try
            {
                left = System.IO.Path.GetFullPath(left);
            }
            catch
            {
            }

            try
            {
                right = System.IO.Path.GetFullPath(right);
            }
            catch
            {
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
