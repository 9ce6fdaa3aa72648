using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnP3dObjects;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

using edlm = Autodesk.ProcessPower.DataLinks.DataLinksManager;

namespace WeldManager.Core
{
    public static partial class WeldNumberLocker
    {
        // ─── Drawing scan ───────────────────────────────────────────────────────

        /// <summary>
        /// The confirmation step of LockCore: the preview window by default. Tests give their own
        /// answer, because the WPF window does not run there.
        /// </summary>
        internal static Func<IReadOnlyList<WeldNumberChange>, string, WeldPreviewDrawing, bool> ConfirmPlan =
            (plan, title, drawing) => WeldManager.UI.WeldPreviewWindow.Confirm(plan, title, drawing);

        static IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> ModelSpaceIds(Transaction tr, Database db)
        {
            ObjectId ms = ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
            return ((BlockTableRecord)tr.GetObject(ms, OpenMode.ForRead)).Cast<ObjectId>().ToList();
        }

        static int SafeRowId(edlm dlm, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            try
            {
                return dlm.FindAcPpRowId(id);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// The line groups that make up one pipeline: the selected group and every group with the
        /// same tag (P3dLineGroup Tag, else Number).
        /// </summary>
        static HashSet<int> MatchingLineGroups(PnPDatabase db, int groupId, string lineNumberTag)
        {
            List<(int ID, string LineTag)> groups = new();
            try
            {
                PnPTable table = db.Tables["P3dLineGroup"];
                string tagColumn = FindColumnName(table, "Tag");
                string numberColumn = FindColumnName(table, "Number");
                foreach (PnPRow row in table.Select("PnPID>0"))
                {
                    string tag = tagColumn == null ? "" : ReadString(row, tagColumn) ?? "";
                    if (string.IsNullOrWhiteSpace(tag) && numberColumn != null)
                        tag = ReadString(row, numberColumn) ?? "";
                    groups.Add(((int)ReadLong(row, "PnPID"), tag));
                }
            }
            catch
            {
            }
            return WeldPipelineRelationships.MatchingGroups(groups, groupId, lineNumberTag);
        }

        /// <summary>
        /// Collects the pipeline's parts in model space as a port graph, with its welds (parts whose
        /// row, or whose connector's sibling row, is a weld class with a WeldNumber property). A part
        /// is on the pipeline when its row is a member of one of the pipeline's line groups, when its
        /// own line group is one of them, or when its LineNumberTag is the pipeline's tag.
        /// </summary>
        static DrawingScan ScanActiveDrawing(
            Transaction tr,
            Database db,
            edlm dlm,
            PnPDatabase pnpDb,
            int lineGroupId,
            string lineNumberTag)
        {
            HashSet<int> groups = lineGroupId > 0 ? MatchingLineGroups(pnpDb, lineGroupId, lineNumberTag) : new HashSet<int>();
            HashSet<int> members = new();
            foreach (int group in groups)
                members.UnionWith(ReadPipelineMembers(pnpDb, group, true));

            List<PortNode> nodes = new();
            List<WeldTarget> welds = new();
            HashSet<int> weldRows = new();
            foreach (ObjectId id in ModelSpaceIds(tr, db))
            {
                if (tr.GetObject(id, OpenMode.ForRead, false) is not Part part)
                    continue;
                int rowId = SafeRowId(dlm, id);
                if (rowId <= 0)
                    continue;

                string className = SafeClassName(dlm, rowId, "");
                bool isConnector = className.Contains("connector", StringComparison.OrdinalIgnoreCase)
                    || part.GetType().Name.Contains("connector", StringComparison.OrdinalIgnoreCase);
                int weldRowId = IsWeldDataClass(pnpDb, className) ? rowId
                    : isConnector ? ResolveWeldDataRowId(dlm, pnpDb, rowId) : -1;

                bool onPipeline = members.Contains(rowId)
                    || (weldRowId > 0 && members.Contains(weldRowId))
                    || (groups.Count > 0 && groups.Contains(ResolveLineGroupId(dlm, id, rowId)))
                    || (weldRowId > 0 && weldRowId != rowId && groups.Contains(FindRelatedLineGroupRow(dlm, weldRowId)))
                    || PartMatchesLineNumberTag(dlm, pnpDb, id, rowId, lineNumberTag);
                if (!onPipeline)
                    continue;

                List<int> indexes = new();
                IReadOnlyList<Port> ports = ReadPorts(part);
                foreach (Port port in ports)
                {
                    indexes.Add(nodes.Count);
                    nodes.Add(new PortNode(nodes.Count, id, rowId, className, port.Name, port.Position, weldRowId > 0));
                }
                // A part without ports still takes part in the ordering at its position.
                if (ports.Count == 0 && (ReadPointProperty(part, "Position") ?? TryGetEntityExtentsCenter(part)) is Point3d position)
                {
                    indexes.Add(nodes.Count);
                    nodes.Add(new PortNode(nodes.Count, id, rowId, className, "", position, weldRowId > 0));
                }

                if (weldRowId <= 0 || !weldRows.Add(weldRowId))
                    continue;
                string weldClassName = weldRowId == rowId ? className : SafeClassName(dlm, weldRowId, className);
                string weldProperty = ResolveWeldNumberProperty(dlm, pnpDb, weldClassName, id, ReadAllProperties(dlm, id));
                if (weldProperty == null)
                {
                    weldRows.Remove(weldRowId);
                    continue;
                }
                welds.Add(new WeldTarget(id, weldRowId, weldClassName, weldProperty, indexes));
            }
            return new DrawingScan(nodes, BuildGraph(nodes), welds);
        }

        /// <summary>
        /// The ISO start point of a line group: the position of an object in model space linked to a
        /// start-point row (a class whose name holds "StartPoint") of that group; null when there is none.
        /// </summary>
        static Point3d? FindStartPoint(Transaction tr, Database db, edlm dlm, int lineGroupId)
        {
            foreach (ObjectId id in ModelSpaceIds(tr, db))
            {
                int rowId = SafeRowId(dlm, id);
                if (rowId <= 0
                    || !Normalize(SafeClassName(dlm, rowId, "")).Contains("startpoint", StringComparison.OrdinalIgnoreCase)
                    || ResolveLineGroupId(dlm, id, rowId) != lineGroupId)
                {
                    continue;
                }
                DBObject target = tr.GetObject(id, OpenMode.ForRead, false);
                Point3d? point = ReadPointProperty(target, "Position") ?? TryGetEntityExtentsCenter(target);
                if (point != null)
                    return point;
            }
            return null;
        }

        /// <summary>
        /// One object per pipeline in model space: parts are grouped by line group, else by tag; a
        /// tag-only pipeline whose tag is a line group's tag joins that group.
        /// </summary>
        static IEnumerable<PipelineTarget> FindPipelineTargetsInActiveDrawing(Database db, edlm dlm, PnPDatabase pnpDb)
        {
            Dictionary<string, (LockTarget Target, PipelineTarget Pipeline)> found = new();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in ModelSpaceIds(tr, db))
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Part)
                        continue;
                    LockTarget target = ResolveLockTarget(dlm, pnpDb, id);
                    if (target == null || (target.LineGroupId <= 0 && string.IsNullOrWhiteSpace(target.LineNumberTag)))
                        continue;
                    string key = AutomaticPipelineKey(target);
                    if (found.ContainsKey(key))
                        continue;
                    string tag = (target.LineNumberTag ?? "").Trim();
                    string display = target.LineGroupId <= 0 ? $"line '{tag}'"
                        : tag.Length > 0 ? $"{tag} (pipeline group {target.LineGroupId})"
                        : $"pipeline group {target.LineGroupId}";
                    string sort = tag.Length > 0 ? tag : target.LineGroupId.ToString("D10", CultureInfo.InvariantCulture);
                    found[key] = (target, new PipelineTarget(id, display, sort));
                }
                tr.Commit();
            }
            HashSet<string> groupTags = new(found.Values.Where(f => f.Target.LineGroupId > 0)
                .Select(f => (f.Target.LineNumberTag ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            return found.Values
                .Where(f => f.Target.LineGroupId > 0 || !groupTags.Contains(f.Target.LineNumberTag.Trim()))
                .Select(f => f.Pipeline)
                .ToList();
        }

        /// <summary>Every weld in model space that automatic numbering can resolve, by weld row.</summary>
        static Dictionary<int, (WeldTarget Weld, LockTarget Pipeline)> CaptureDrawingWeldTargets(Document doc, edlm dlm, PnPDatabase db)
        {
            Dictionary<int, (WeldTarget Weld, LockTarget Pipeline)> welds = new();
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in ModelSpaceIds(tr, doc.Database))
                {
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Part part)
                        continue;
                    (WeldTarget Weld, LockTarget Pipeline)? weld = ResolveAutomaticWeld(id, part, dlm, db, out _, out _);
                    if (weld != null && !welds.ContainsKey(weld.Value.Weld.RowId))
                        welds[weld.Value.Weld.RowId] = weld.Value;
                }
                tr.Commit();
            }
            return welds;
        }

        // ─── Property mapping: apply ────────────────────────────────────────────

        /// <summary>
        /// The mapped values for the pipeline's welds: for each mapping, the part joined at the weld's
        /// port of that side (1 = its first port, 2 = its second) gives the source value when its row
        /// is of the source class (or a class derived from it).
        /// </summary>
        static List<WeldPropertyChange> PlanPropertyMappings(
            PnPDatabase db,
            DrawingScan scan,
            IEnumerable<WeldTarget> welds,
            IReadOnlyList<WeldPropertyMapping> mappings)
        {
            List<WeldPropertyChange> changes = new();
            foreach (WeldTarget weld in welds)
                foreach (WeldPropertyMapping mapping in mappings.Where(m => string.Equals(m.WeldClass, weld.ClassName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (mapping.Side < 1 || mapping.Side > weld.NodeIndexes.Count)
                        continue;
                    int weldNode = weld.NodeIndexes[mapping.Side - 1];
                    PortNode source = scan.Adjacency[weldNode]
                        .Select(edge => scan.Nodes[edge.To])
                        .FirstOrDefault(node => node.ObjectId != weld.ObjectId && IsClassOrDerived(db, node.ClassName, mapping.SourceClass));
                    if (source == null)
                        continue;
                    string sourceColumn = FindTableColumn(db, mapping.SourceClass, mapping.SourceProperty);
                    string weldColumn = FindTableColumn(db, weld.ClassName, mapping.WeldProperty);
                    if (sourceColumn == null || weldColumn == null)
                        continue;
                    string value = ReadMappedValue(db, mapping.SourceClass, source.RowId, sourceColumn);
                    string old = ReadMappedValue(db, weld.ClassName, weld.RowId, weldColumn);
                    if (!string.Equals(old, value, StringComparison.Ordinal))
                        changes.Add(new WeldPropertyChange(weld.RowId, weld.ClassName, weldColumn, old, value,
                            $"side {mapping.Side}: {source.ClassName} {source.RowId}.{sourceColumn}"));
                }
            return changes;
        }

        static bool IsClassOrDerived(PnPDatabase db, string className, string baseClass)
        {
            try
            {
                for (PnPTable table = db.Tables[className]; table != null; table = table.BaseTable)
                    if (string.Equals(table.Name, baseClass, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Copies the configured mapped properties onto the pipeline's welds through their data
        /// links; returns a line for the command line, empty when no mapping applies.
        /// </summary>
        static string ApplyPropertyMappings(edlm dlm, PnPDatabase db, DrawingScan scan, IEnumerable<WeldTarget> welds)
        {
            List<WeldPropertyMapping> mappings = WeldSettings.Load().Mappings;
            if (mappings.Count == 0)
                return "";
            ValidateMappings(mappings);
            Dictionary<int, WeldTarget> byRow = welds.GroupBy(w => w.RowId).ToDictionary(g => g.Key, g => g.First());
            List<WeldPropertyChange> changes = PlanPropertyMappings(db, scan, byRow.Values, mappings);
            List<string> failures = new();
            foreach (WeldPropertyChange change in changes)
            {
                WeldTarget weld = byRow[change.RowId];
                try
                {
                    if (!TryResolveDrawingLinkedWeldObject(dlm, weld.ObjectId, weld.RowId, out PpObjectId linked))
                        throw new InvalidOperationException("the weld row has no object mapping in the current drawing");
                    dlm.SetProperties(linked, new StringCollection { change.Property }, new StringCollection { change.NewValue });
                }
                catch (Exception ex)
                {
                    failures.Add($"row {change.RowId} {change.Property}: {ex.Message}");
                }
            }
            if (changes.Count == 0)
                return "Mapped weld properties are up to date.";
            return $"{changes.Count - failures.Count:n0} mapped weld propert(ies) copied from connected parts."
                + (failures.Count > 0 ? $" {failures.Count:n0} failed: {string.Join("; ", failures)}" : "");
        }
    }
}
