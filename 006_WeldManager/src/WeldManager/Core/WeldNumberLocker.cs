/*
 * Assigns, clears and audits weld numbers on Plant 3D piping welds in the active drawing. Each
 * graphical part is mapped to its data-links row and then to a pipeline identity: a line group id,
 * or a line-number tag when no group id is found. Entry points first resolve the Piping project's
 * DataLinksManager and PnPDatabase and pass them down. Locking scans the pipeline's welds, orders
 * them by graph distance from a start port, asks WeldNumberPlanning for changes and confirms them.
 * It then writes each change after re-reading the current value. All writes run inside an
 * open/close transaction on the drawing database.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

using Application   = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using edlm          = Autodesk.ProcessPower.DataLinks.DataLinksManager;
using ppCurrentProj = Autodesk.ProcessPower.ProjectManager.Project;

namespace WeldManager.Core
{
    public static partial class WeldNumberLocker
    {
        /// <summary>
        /// Ports of different parts closer than this distance, in drawing units, count as connected
        /// when BuildGraph asks WeldPortProximity.Pairs for touching port pairs.
        /// </summary>
        const double PortTolerance = 0.05;

        // ─── Automatic weld identification ──────────────────────────────────────

        static (WeldTarget Weld, LockTarget Pipeline)? ResolveAutomaticWeld(
            Autodesk.AutoCAD.DatabaseServices.ObjectId id,
            Part part,
            edlm dlm,
            PnPDatabase db,
            out bool retry,
            out string reason)
        {
            // Both out values stay at "not retryable, no reason" unless a not-yet-ready case below
            // sets them. A null result with retry false means the object is not a numberable weld.
            // A null result with retry true means it may become one once its data rows exist.
            retry = false;
            reason = "";
            // The row lookup is passed as a delegate, so FindAcPpRowId runs only if the helper
            // decides to call it. A row id of zero or less comes back with the helper's own Retry
            // flag and Reason, which are copied out unchanged.
            WeldAutomaticLinkResult link = WeldAutomaticLinkLookup.Resolve(
                part.GetType().Name,
                () => dlm.FindAcPpRowId(id));
            int rowId = link.RowId;
            if (rowId <= 0)
            {
                retry = link.Retry;
                reason = link.Reason;
                return null;
            }

            // The object counts as a weld when its data class is a weld data class, meaning the
            // name contains "weld" or the table has a WeldNumber column. It counts as a connector
            // when either the data class or the .NET part type name contains "connector", ignoring
            // case. Anything else, for example a plain pipe row, is dropped with retry false.
            string className = dlm.GetObjectClassname(rowId);
            bool isWeld = IsWeldDataClass(db, className);
            bool isConnector = className.Contains("connector", StringComparison.OrdinalIgnoreCase)
                || part.GetType().Name.Contains("connector", StringComparison.OrdinalIgnoreCase);
            if (!isWeld && !isConnector)
                return null;

            // A weld row is used directly. A connector's weld data is looked up through
            // ResolveWeldDataRowId: first linked sibling rows on the same drawing handle, then row
            // relationships, then the connector row itself if its class is weld data.
            int weldRowId = isWeld ? rowId : ResolveWeldDataRowId(dlm, db, rowId);
            if (weldRowId <= 0)
            {
                // With no weld row yet, the object is kept for another pass only when
                // IsWeldConnector finds weld evidence on the connector. A connector with no such
                // evidence is returned with retry false and so is never retried.
                retry = IsWeldConnector(
                    part,
                    className,
                    ReadAllProperties(dlm, id));
                if (retry)
                    reason = $"weld data row is not ready (connector row {rowId})";
                return null;
            }
            string weldClassName = dlm.GetObjectClassname(weldRowId);
            // FindTableColumn matches "WeldNumber" after spaces and underscores are removed from
            // the column name, so a column called "Weld Number" comes back under its real name.
            // Null means the weld table has no such column yet.
            string weldProperty = FindTableColumn(db, weldClassName, "WeldNumber");
            // The group-table fallback is allowed here, so the tag may come from the P3dLineGroup
            // row. A line group id of zero or less means neither the tag utility nor the connector
            // row's relationships produced one.
            LockTarget pipeline = ResolveLockTarget(dlm, db, id, true);
            if (pipeline != null && pipeline.LineGroupId <= 0)
            {
                // The weld data row gets its own relationship search, because it can carry a
                // line-group link that the connector row lacks. Only the group id is replaced
                // through the record's with-expression; the tag is kept.
                int relatedLineGroupId = FindRelatedLineGroupRow(dlm, weldRowId);
                if (relatedLineGroupId > 0)
                    pipeline = pipeline with { LineGroupId = relatedLineGroupId };
            }
            // A weld needs both a WeldNumber column and a pipeline identity (group id or nonblank
            // tag) to be grouped and numbered. Missing either is treated as a timing issue, so
            // retry is set and the reason names the weld row.
            if (weldProperty == null || pipeline == null
                || (pipeline.LineGroupId <= 0 && string.IsNullOrWhiteSpace(pipeline.LineNumberTag)))
            {
                retry = true;
                reason = weldProperty == null
                    ? $"WeldNumber property is unavailable (weld row {weldRowId})"
                    : $"pipeline identity is not ready (weld row {weldRowId})";
                return null;
            }
            // The target carries an empty node list because automatic numbering orders welds by
            // row id, not by graph position.
            return (
                new WeldTarget(id, weldRowId, weldClassName, weldProperty, new List<int>()),
                pipeline);
        }

        /// <summary>
        /// The grouping key prefers the line group id and falls back to the trimmed, upper-cased
        /// tag. The "id:" and "tag:" prefixes keep the two kinds from colliding. Example: group 42
        /// gives "id:42"; no group and tag " p-101 " gives "tag:P-101", so tags differing only in
        /// case or outer spaces share a group.
        /// </summary>
        static string AutomaticPipelineKey(LockTarget pipeline) =>
            pipeline.LineGroupId > 0
                ? $"id:{pipeline.LineGroupId}"
                : "tag:" + pipeline.LineNumberTag.Trim().ToUpperInvariant();

        // ─── Automatic weld numbering ───────────────────────────────────────────

        internal static HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> NumberNewWelds(
            Document doc,
            IReadOnlyCollection<Autodesk.AutoCAD.DatabaseServices.ObjectId> objects,
            bool reportFailure = true)
        {
            (edlm dlm, PnPDatabase db) = ResolvePipingContext()
                ?? throw new InvalidOperationException("No Piping project is loaded.");
            // Holds the ids that need no further attention: invalid or foreign ids, parts outside
            // model space, non-welds, welds already numbered or outside the rules, and welds
            // numbered successfully here. Ids absent from the returned set are still pending.
            HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> done = new();
            // Keyed by weld data row id, so two objects that resolve to the same weld row leave
            // only the last one as a candidate.
            Dictionary<int, (WeldTarget Weld, LockTarget Pipeline)> candidates = new();
            List<WeldNumberRule> rules = WeldSettings.Load().NumberRules;
            // Rules are loaded and validated before the transaction starts, so an exception from
            // validation leaves the drawing untouched.
            WeldNumberRule.Validate(rules);
            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // The model space record id is used to accept only parts owned directly by model
                // space. Parts nested in block definitions or in paper space are marked done and
                // never numbered.
                ObjectId ms = ((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
                foreach (ObjectId id in objects)
                {
                    // Null, erased, invalid or foreign-database ids can never be numbered, so they
                    // are finished immediately rather than retried.
                    if (id.IsNull || id.IsErased || !id.IsValid || id.Database != doc.Database)
                    {
                        done.Add(id);
                        continue;
                    }
                    // openErased is false, and anything that is not a Plant Part, or is owned by
                    // something other than model space, is finished without further lookups.
                    if (tr.GetObject(id, OpenMode.ForRead, false) is not Part part
                        || part.OwnerId != ms)
                    {
                        done.Add(id);
                        continue;
                    }
                    (WeldTarget Weld, LockTarget Pipeline)? automatic = ResolveAutomaticWeld(
                        id,
                        part,
                        dlm,
                        db,
                        out bool retry,
                        out string reason);
                    // A non-retryable miss is marked done. A retryable miss is left out of done so
                    // it is offered again, and its reason is printed only when reportFailure is
                    // set.
                    if (automatic == null)
                    {
                        if (!retry)
                        {
                            done.Add(id);
                        }
                        else if (reportFailure)
                        {
                            doc.Editor.WriteMessage(
                                $"\nAutomatic weld numbering: waiting for object {id.Handle} ({part.GetType().Name}): {reason}.\n");
                        }
                        continue;
                    }
                    // An empty rule list puts every weld class in scope; otherwise at least one
                    // rule must include the class. A weld outside the rules, or one whose current
                    // number is nonblank, is finished as is, so existing numbers are never
                    // overwritten here.
                    bool outsideRules = rules.Count > 0 && !rules.Any(rule => rule.Includes(automatic.Value.Weld.ClassName));
                    if (outsideRules || !string.IsNullOrWhiteSpace(
                        ReadProperty(dlm, db, id, automatic.Value.Weld.RowId, automatic.Value.Weld.ClassName, automatic.Value.Weld.WeldNumberProperty)))
                    {
                        done.Add(id);
                        continue;
                    }
                    candidates[automatic.Value.Weld.RowId] = automatic.Value;
                }
                if (candidates.Count == 0)
                {
                    return done;
                }
                // Every weld target in the drawing is captured so new numbers are planned against
                // numbers already used on the same pipeline. Candidate entries overwrite captured
                // entries with the same row id, so the freshly resolved pipeline identity wins.
                Dictionary<int, (WeldTarget Weld, LockTarget Pipeline)> welds = CaptureDrawingWeldTargets(doc, dlm, db);
                foreach (KeyValuePair<int, (WeldTarget Weld, LockTarget Pipeline)> candidate in candidates)
                    welds[candidate.Key] = candidate.Value;

                int assigned = 0;
                // Each pipeline key is planned on its own. Example: candidates on "id:7" and
                // "tag:P-101" produce two separate plans, each seeing only that pipeline's
                // existing numbers.
                foreach (IGrouping<string, (WeldTarget Weld, LockTarget Pipeline)> group in
                    welds.Values.GroupBy(item => AutomaticPipelineKey(item.Pipeline)))
                {
                    // Targets are sorted by row id before planning, which fixes the order in which
                    // the planner sees them and the order of writes below.
                    List<WeldTarget> targets = group
                        .Select(item => item.Weld)
                        .OrderBy(w => w.RowId)
                        .ToList();
                    // Only this pass's candidates may receive numbers; the group's other welds are
                    // passed to the planner so their existing numbers count. A group with no
                    // candidates is skipped before any values are read.
                    HashSet<int> eligible = targets
                        .Where(w => candidates.ContainsKey(w.RowId))
                        .Select(w => w.RowId)
                        .ToHashSet();
                    if (eligible.Count == 0)
                        continue;

                    List<WeldNumberSnapshot> snapshots =
                        ReadDrawingNumbers(dlm, db, targets);
                    // Renumbering is off, so the planner works only on eligible rows and existing
                    // numbers stay in place.
                    Dictionary<int, WeldNumberChange> changes =
                        WeldNumberPlanning.BuildForDrawing(
                            snapshots,
                            false,
                            eligible,
                            rules)
                        .ToDictionary(p => p.RowId);
                    foreach (WeldTarget target in targets.Where(w => eligible.Contains(w.RowId)))
                    {
                            // A candidate the planner chose not to change is finished, so it is
                            // not offered again on the next pass.
                            if (!changes.TryGetValue(target.RowId, out WeldNumberChange change))
                            {
                                done.Add(target.ObjectId);
                                continue;
                            }
                            string current = ReadProperty(
                                dlm,
                                db,
                                target.ObjectId,
                                target.RowId,
                                target.ClassName,
                                target.WeldNumberProperty);
                            // The value is re-read because it may have changed since the snapshot.
                            // On a mismatch the weld is neither written nor marked done, so it
                            // stays pending for a later pass rather than being overwritten.
                            if (!string.Equals(current, change.OldValue, StringComparison.Ordinal))
                                continue;
                            // A successful write finishes the weld and counts toward the summary.
                            // A failed write is only reported, and the weld stays out of done so
                            // it can be retried.
                            if (TrySetDrawingObjectProperty(
                                dlm,
                                db,
                                target.ObjectId,
                                target.RowId,
                                target.ClassName,
                                target.WeldNumberProperty,
                                change.NewValue,
                                out string error))
                            {
                                done.Add(target.ObjectId);
                                assigned++;
                            }
                            else if (reportFailure)
                            {
                                doc.Editor.WriteMessage($"\nAutomatic weld numbering: row {target.RowId}: {error}\n");
                            }
                    }
                }
                // Commit is reached only after all groups are processed; the summary line prints
                // only when at least one number was written.
                tr.Commit();
            if (assigned > 0)
                doc.Editor.WriteMessage($"\nAutomatic weld numbering: assigned {assigned} number(s) in the active DWG.\n");
            return done;
            }
        }

        /// <summary>
        /// Returns the names of tables that are weld data classes and have a "WeldNumber" or "Weld
        /// Number" column, de-duplicated ignoring case and sorted. It throws when no Piping project
        /// is loaded, so callers learn that before validating rules against it.
        /// </summary>
        public static IReadOnlyList<string> GetNumberingClasses()
        {
            (edlm dlm, PnPDatabase db) = ResolvePipingContext()
                ?? throw new InvalidOperationException("No Piping project is loaded.");
            return db.Tables.Cast<PnPTable>()
                .Where(t => IsWeldDataClass(db, t.Name)
                    && (FindColumnName(t, "WeldNumber") != null || FindColumnName(t, "Weld Number") != null))
                .Select(t => t.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// First applies the rule list's own validation, then requires every class named by any
        /// rule to be one of GetNumberingClasses, ignoring case. It throws on the first unknown
        /// class, naming both the rule and the class.
        /// </summary>
        public static void ValidateNumberRules(IReadOnlyList<WeldNumberRule> rules)
        {
            WeldNumberRule.Validate(rules);
            HashSet<string> available = GetNumberingClasses().ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (WeldNumberRule rule in rules)
                foreach (string className in rule.Classes)
                    if (!available.Contains(className))
                        throw new InvalidOperationException(rule.Name + ": weld class '" + className + "' is unavailable in this project.");
        }

        static bool CanEditWeldNumber(PnPDatabase db, string className, string propertyName, out string reason)
        {
            reason = "";
            // The indexer result is used with a null-conditional, so an unknown class falls
            // through to the "schema could not be resolved" reason instead of throwing here.
            PnPTable table = db.Tables[className];
            PnPColumn column = table?.AllColumns.Cast<PnPColumn>()
                .FirstOrDefault(c => Normalize(c.Name) == Normalize(propertyName));
            if (table == null || column == null)
            {
                reason = "WeldNumber schema could not be resolved; no data changed";
                return false;
            }
            if (column.IsReadOnly || column.IsExpression
                || column.IsAutogenerated || column.IsCounter || column.IsSystem)
            {
                reason = "WeldNumber is read-only or generated by Plant; manual entry is required";
                return false;
            }

            // Acquisition settings live on the Piping project part, so without it editability
            // cannot be proven and the write is refused.
            ppCurrentProj project = PlantApplication.CurrentProject?.ProjectParts?["Piping"];
            if (project == null)
            {
                reason = "Piping project settings are unavailable";
                return false;
            }
            // Walks from the weld class up through BaseTable, skipping tables whose columns do not
            // include this one. Example: if a base table marks the column ISREADONLY "1" (or
            // "true" in any case), the derived weld class is blocked even when its own column
            // flags allow edits.
            for (PnPTable current = table; current != null; current = current.BaseTable)
            {
                if (!current.AllColumns.Cast<PnPColumn>()
                    .Any(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                string readOnly = current.GetColumnAttribute(column.Name, "ISREADONLY");
                if (project.IsAcquisitionProperty(current.Name, column.Name)
                    || string.Equals(readOnly, "true", StringComparison.OrdinalIgnoreCase)
                    || readOnly == "1")
                {
                    reason = "WeldNumber is acquired or read-only in Project Setup; manual entry is required";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a multi-line text report for the selected object: its data row, class, line
        /// group, tag, the available weld tables, and the weld numbers on that pipeline in the
        /// active drawing, with duplicates listed. Lookup failures become placeholder values, and a
        /// failed drawing scan is reported in the text instead of being thrown.
        /// </summary>
        public static string Diagnose(Autodesk.AutoCAD.DatabaseServices.ObjectId selectedObjectId)
        {
            var ctx = ResolvePipingContext();
            if (ctx is not { dlm: var dlm, db: var db })
            {
                return "No loaded Plant 3D Piping project part was found.";
            }

            int selectedRowId;
            try
            {
                // A lookup exception is treated the same as an unlinked object: -1, after which
                // class, group and tag stay empty or -1.
                selectedRowId = dlm.FindAcPpRowId(selectedObjectId);
            }
            catch
            {
                selectedRowId = -1;
            }

            string selectedClass = selectedRowId > 0 ? SafeClassName(dlm, selectedRowId, "") : "";
            // Group id and tag are resolved only for a linked row. The drawing scan then uses -1
            // and "" for an unlinked selection.
            int lineGroupId = selectedRowId > 0 ? ResolveLineGroupId(dlm, selectedObjectId, selectedRowId) : -1;
            string lineNumberTag = selectedRowId > 0
                ? ResolveLineNumberTag(dlm, db, selectedObjectId, selectedRowId, lineGroupId, true)
                : "";
            List<WeldTableInfo> weldTables = FindWeldTables(db).ToList();
            List<WeldNumberRule> rules = WeldSettings.Load().NumberRules;
            WeldNumberRule.Validate(rules);
            List<WeldNumberSnapshot> snapshots = new List<WeldNumberSnapshot>();
            string drawingScanError = null;
            try
            {
                Document localDoc = Application.DocumentManager.MdiActiveDocument
                    ?? throw new InvalidOperationException("No active drawing.");
                using OpenCloseTransaction tr = localDoc.Database.TransactionManager.StartOpenCloseTransaction();
                DrawingScan scan = ScanActiveDrawing(tr, localDoc.Database, dlm, db, lineGroupId, lineNumberTag);
                snapshots = ReadDrawingNumbers(dlm, db, scan.Welds);
            }
            catch (Exception ex) { drawingScanError = ex.Message; }
            // Blank numbers are skipped; the rest are grouped by the planner's DuplicateKey, which
            // takes class and rules into account. Example: rows 10 and 14 both numbered "7" with
            // the same key produce "7: rows 10, 14".
            List<string> duplicates = snapshots.Where(n => !string.IsNullOrWhiteSpace(n.Number))
                .GroupBy(n => WeldNumberPlanning.DuplicateKey(n.ClassName, n.Number, rules))
                .Where(g => g.Count() > 1)
                .Select(g => g.First().Number + ": rows " + string.Join(", ", g.Select(n => n.RowId)))
                .ToList();
            List<string> matches = new List<string>();
            matches.AddRange(snapshots.Select(n => $"{n.ClassName} {n.RowId}:{n.Number}"));

            return "Weld Manager diagnostic:" +
                $"\nSelected row: {selectedRowId}" +
                $"\nSelected class: {selectedClass}" +
                $"\nResolved line group: {lineGroupId}" +
                $"\nResolved LineNumberTag: {lineNumberTag}" +
                "\nWeld tables: " + (weldTables.Count == 0 ? "<none>" : string.Join(", ", weldTables.Select(t => t.ClassName))) +
                $"\nMatching weld rows: {matches.Count}" +
                (drawingScanError == null
                    ? $"\nActive drawing pipeline numbers: {snapshots.Count}; duplicates: {(duplicates.Count==0 ? "none" : string.Join("; ", duplicates))}"
                    : "\nActive drawing scan unavailable: " + drawingScanError) +
                (matches.Count > 0 ? "\nRows: " + string.Join(", ", matches) : "");
        }

        /// <summary>
        /// Returns null instead of throwing when the project, its Piping part, the DataLinksManager
        /// or the PnPDatabase is missing or its lookup fails. Each caller turns that null into its
        /// own exception or failure message.
        /// </summary>
        static (edlm dlm, PnPDatabase db)? ResolvePipingContext()
        {
            try
            {
                ppCurrentProj? proj = PlantApplication.CurrentProject?.ProjectParts?["Piping"];
                edlm? dlm = proj?.DataLinksManager;
                PnPDatabase? db = dlm?.GetPnPDatabase();
                return (dlm != null && db != null) ? (dlm, db) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Blocks on the async version without a checkpoint.
        /// </summary>
        public static IReadOnlyDictionary<int, PipelineWeldNumberStatus> GetPipelineGroupWeldStatuses(
            IEnumerable<int> lineGroupIds)
            => GetPipelineGroupWeldStatusesAsync(lineGroupIds)
                .GetAwaiter().GetResult();

        /// <summary>
        /// Counts, for each requested line group, its welds, those with blank numbers, and those
        /// whose number repeats. A weld belongs to a group through a part-relationship row or
        /// through its line tag matching one of the group's tag columns. The optional checkpoint is
        /// awaited before each unit of work, so its exceptions end the count.
        /// </summary>
        public static async System.Threading.Tasks.Task<IReadOnlyDictionary<int, PipelineWeldNumberStatus>>
            GetPipelineGroupWeldStatusesAsync(
                IEnumerable<int> lineGroupIds,
                Func<System.Threading.Tasks.Task> checkpoint = null)
        {
            if (checkpoint != null)
                await checkpoint();
            // Ids of zero or less are ignored and duplicates collapse. An empty request returns an
            // empty dictionary, not one with zero entries.
            HashSet<int> requestedIds = lineGroupIds.Where(id => id > 0).Distinct().ToHashSet();
            var statuses = requestedIds.ToDictionary(id => id, _ => new MutableWeldStatus());
            if (requestedIds.Count == 0)
                return new Dictionary<int, PipelineWeldNumberStatus>();
            // Without a Piping project every requested group reports 0/0/0 rather than an error.
            if (ResolvePipingContext() is not { db: var db })
                return requestedIds.ToDictionary(id => id, _ => new PipelineWeldNumberStatus(0, 0, 0));

            List<WeldNumberRule> rules = WeldSettings.Load().NumberRules;
            WeldNumberRule.Validate(rules);
            Dictionary<int, HashSet<int>> groupsByPartRowId =
                await FindGroupsByPartRowIdAsync(db, requestedIds, checkpoint);
            Dictionary<string, HashSet<int>> groupsByLineTag =
                await FindGroupsByLineTagAsync(db, requestedIds, checkpoint);
            // Records (group, weld row) pairs already counted, so a weld reached through both the
            // part relationship and the tag adds to a group only once.
            HashSet<(int GroupId, int WeldRowId)> countedWelds = new HashSet<(int, int)>();

            foreach (WeldTableInfo weldTable in FindWeldTables(db))
            {
                if (checkpoint != null)
                    await checkpoint();
                PnPRow[] rows;
                try
                {
                    // The PnPID>0 filter is tried first. If the table rejects it, all rows are
                    // read, and if that also fails the table is skipped. Rows without a positive
                    // PnPID are dropped below either way.
                    rows = weldTable.Table.Select("PnPID>0");
                }
                catch
                {
                    try { rows = weldTable.Table.Select(""); }
                    catch { continue; }
                }
                foreach (PnPRow row in rows)
                {
                    if (checkpoint != null)
                        await checkpoint();
                    int weldRowId = (int)ReadLong(row, "PnPID");
                    if (weldRowId <= 0)
                        continue;
                    HashSet<int> memberships = new HashSet<int>();
                    if (groupsByPartRowId.TryGetValue(weldRowId, out HashSet<int> byPartRow))
                        memberships.UnionWith(byPartRow);

                    // A tag is read only when the weld table has a line tag column. It is trimmed,
                    // and the lookup map ignores case, so " p-101" matches a group tagged "P-101".
                    string lineTag = string.IsNullOrWhiteSpace(weldTable.LineTagColumn)
                        ? ""
                        : (ReadString(row, weldTable.LineTagColumn) ?? "").Trim();
                    if (lineTag.Length > 0
                        && groupsByLineTag.TryGetValue(lineTag, out HashSet<int> byTag))
                    {
                        memberships.UnionWith(byTag);
                    }

                    // A blank number counts as Missing and never enters Numbers, so blanks are
                    // never reported as duplicates of each other.
                    bool isMissingNumber = string.IsNullOrWhiteSpace(
                        ReadString(row, weldTable.WeldNumberColumn));
                    string numberKey = WeldNumberPlanning.DuplicateKey(
                        row.ClassName,
                        ReadString(row, weldTable.WeldNumberColumn) ?? "",
                        rules);
                    foreach (int groupId in memberships)
                    {
                        if (checkpoint != null)
                            await checkpoint();
                        if (!countedWelds.Add((groupId, weldRowId)))
                            continue;
                        statuses[groupId].Total++;
                        if (isMissingNumber)
                            statuses[groupId].Missing++;
                        else
                        {
                            // Tallies how often each duplicate key appears within the group; the
                            // missing-key read leaves occurrences at 0.
                            statuses[groupId].Numbers.TryGetValue(numberKey, out int occurrences);
                            statuses[groupId].Numbers[numberKey] = occurrences + 1;
                        }
                    }
                }
            }

            // The duplicate figure adds up the occurrences of every key seen more than once.
            // Example: numbers 1, 2, 2, 3, 3, 3 give 2 + 3 = 5; keys seen once add nothing.
            return statuses.ToDictionary(
                item => item.Key,
                item => new PipelineWeldNumberStatus(
                    item.Value.Total,
                    item.Value.Missing,
                    item.Value.Numbers.Values.Where(count => count > 1).Sum()));
        }

        /// <summary>
        /// Per-group accumulator for the status count. Numbers maps each duplicate key to its
        /// occurrence count, comparing keys ignoring case.
        /// </summary>
        private sealed class MutableWeldStatus
        {
            public int Total { get; set; }
            public int Missing { get; set; }
            public Dictionary<string, int> Numbers { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps part row id to the requested group ids containing it. The
        /// P3dLineGroupPartRelationship table is used when present; otherwise ReadPipelineMembers
        /// is asked per group. Cancellation is rethrown; any other failure returns whatever was
        /// gathered up to that point.
        /// </summary>
        static async System.Threading.Tasks.Task<Dictionary<int, HashSet<int>>> FindGroupsByPartRowIdAsync(
            PnPDatabase db,
            HashSet<int> requestedGroupIds,
            Func<System.Threading.Tasks.Task> checkpoint)
        {
            Dictionary<int, HashSet<int>> result = new Dictionary<int, HashSet<int>>();
            try
            {
                PnPTable table = db.Tables.Cast<PnPTable>().FirstOrDefault(t =>
                    t.Name.Equals("P3dLineGroupPartRelationship", StringComparison.OrdinalIgnoreCase));
                if (table == null)
                {
                    // In the fallback, ReadPipelineMembers throws for a group with no members. The
                    // outer catch then swallows it and returns the partial map, so later groups go
                    // unmapped.
                    foreach (int groupId in requestedGroupIds)
                    {
                        if (checkpoint != null)
                            await checkpoint();
                        foreach (int partRowId in ReadPipelineMembers(db, groupId))
                        {
                            if (checkpoint != null)
                                await checkpoint();
                            if (!result.TryGetValue(partRowId, out HashSet<int> groups))
                                result[partRowId] = groups = new HashSet<int>();
                            groups.Add(groupId);
                        }
                    }
                    return result;
                }

                string lineGroupColumn = FindColumnName(table, "LineGroup");
                string partColumn = FindColumnName(table, "Part");
                // Without both a group column and a part column no pairs can be read, so an empty
                // map is returned.
                if (string.IsNullOrWhiteSpace(lineGroupColumn) || string.IsNullOrWhiteSpace(partColumn))
                    return result;

                PnPRow[] rows;
                try { rows = table.Select(""); }
                catch { return result; }
                foreach (PnPRow row in rows)
                {
                    if (checkpoint != null)
                        await checkpoint();
                    // Rows for groups not requested, and rows without a part, are skipped.
                    // Example: a row (LineGroup 5, Part 88) with 5 requested gives result[88] =
                    // {5}, and a later row (LineGroup 9, Part 88) adds 9 only if 9 was requested.
                    int groupId = (int)ReadLong(row, lineGroupColumn);
                    int partRowId = (int)ReadLong(row, partColumn);
                    if (!requestedGroupIds.Contains(groupId) || partRowId <= 0)
                        continue;
                    if (!result.TryGetValue(partRowId, out HashSet<int> groups))
                        result[partRowId] = groups = new HashSet<int>();
                    groups.Add(groupId);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Maps each nonblank, trimmed value of a group's Tag, LineNumberTag, "Line Number Tag" and
        /// Number columns to that group, ignoring case. A missing column reads as "" and
        /// contributes nothing. Two groups sharing a value both receive welds carrying it.
        /// </summary>
        static async System.Threading.Tasks.Task<Dictionary<string, HashSet<int>>> FindGroupsByLineTagAsync(
            PnPDatabase db,
            HashSet<int> requestedGroupIds,
            Func<System.Threading.Tasks.Task> checkpoint)
        {
            Dictionary<string, HashSet<int>> result = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            string[] tagColumns = { "Tag", "LineNumberTag", "Line Number Tag", "Number" };
            foreach (int groupId in requestedGroupIds)
            {
                if (checkpoint != null)
                    await checkpoint();
                foreach (string column in tagColumns)
                {
                    if (checkpoint != null)
                        await checkpoint();
                    string tag = ReadAnyTableProperty(db, "P3dLineGroup", groupId, column).Trim();
                    if (tag.Length == 0)
                        continue;
                    if (!result.TryGetValue(tag, out HashSet<int> groups))
                        result[tag] = groups = new HashSet<int>();
                    groups.Add(groupId);
                }
            }
            return result;
        }

        // ─── Lock / Clear ──────────────────────────────────────────────────────

        public static WeldLockResult Lock(Autodesk.AutoCAD.DatabaseServices.ObjectId selectedObjectId) =>
            LockCore(selectedObjectId, null).Result;

        /// <summary>
        /// Runs the same path as Lock: numbers blank welds on the selected object's pipeline
        /// without renumbering, then regenerates when anything changed.
        /// </summary>
        public static WeldLockResult LockCurrentDrawingProperties(Autodesk.AutoCAD.DatabaseServices.ObjectId selectedObjectId) =>
            LockCore(selectedObjectId, null).Result;

        /// <summary>
        /// Resolves all targets before locking any, then locks each one with regeneration off and
        /// regenerates once at the end if any lock changed the drawing. The results list matches
        /// the input index for index, including failures for unlinked objects.
        /// </summary>
        public static IReadOnlyList<WeldLockResult> LockCurrentDrawingPropertiesBatch(
            IReadOnlyList<Autodesk.AutoCAD.DatabaseServices.ObjectId> selectedObjectIds)
        {
            if (selectedObjectIds.Count == 0)
                return Array.Empty<WeldLockResult>();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return RepeatFailure(selectedObjectIds.Count, "No active drawing.");
            if (ResolvePipingContext() is not var (dlm, db))
                return RepeatFailure(selectedObjectIds.Count, "No loaded Plant 3D Piping project part was found.");

            List<LockTarget?> targets = selectedObjectIds
                .Select(objectId => ResolveLockTarget(dlm, db, objectId))
                .ToList();
            List<WeldLockResult> results = new(selectedObjectIds.Count);
            bool anyChanged = false;
            foreach (LockTarget target in targets)
            {
                if (target == null)
                {
                    results.Add(WeldLockResult.Fail("The selected object is not linked to the Piping project."));
                    continue;
                }
                LockExecution execution = LockCore(target, null, doc, dlm, db, false);
                results.Add(execution.Result);
                anyChanged |= execution.Changed;
            }
            if (anyChanged)
            {
                // A regeneration failure is ignored; the results already describe what was
                // written.
                try { doc.Editor.Regen(); } catch { }
            }
            return results;
        }

        /// <summary>
        /// Giving a start point turns on renumbering: welds are ordered from the port nearest the
        /// point, and existing numbers may be replaced.
        /// </summary>
        public static WeldLockResult LockFromPoint(Autodesk.AutoCAD.DatabaseServices.ObjectId selectedObjectId, Point3d startPoint) =>
            LockCore(selectedObjectId, startPoint).Result;

        /// <summary>
        /// Locks every pipe line in the drawing in SortText order, each through the single-object
        /// path with its own transaction, preview and confirmation. The message lists every line's
        /// outcome, successes included. The overall result fails only when every line failed.
        /// </summary>
        public static WeldLockResult LockAllInDrawing()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return WeldLockResult.Fail("No active drawing.");
            if (ResolvePipingContext() is not var (dlm, db))
                return WeldLockResult.Fail("No loaded Plant 3D Piping project part was found.");

            List<PipelineTarget> pipelines = FindPipelineTargetsInActiveDrawing(doc.Database, dlm, db).ToList();
            if (pipelines.Count == 0)
                return WeldLockResult.Fail("No pipe lines linked to the Piping project were found in the active drawing.");

            int succeeded = 0;
            int failed = 0;
            List<string> failureDetails = new();
            foreach (PipelineTarget pipeline in pipelines.OrderBy(t => t.SortText, StringComparer.OrdinalIgnoreCase))
            {
                WeldLockResult result = LockCore(pipeline.ObjectId, null).Result;
                if (result.Success)
                    succeeded++;
                else
                    failed++;
                failureDetails.Add(pipeline.DisplayText + ": " + result.Message);
            }

            string message = $"Lock all weld numbers finished for {pipelines.Count:n0} pipe line(s): {succeeded:n0} succeeded, {failed:n0} failed.";
            if (failureDetails.Count > 0)
                message += "\n" + string.Join("\n", failureDetails);
            return failed == pipelines.Count
                ? WeldLockResult.Fail(message)
                : WeldLockResult.Ok(message);
        }

        /// <summary>
        /// Blanks every nonblank weld number on the selected object's pipeline in the active
        /// drawing. Welds already blank are counted as unchanged. Successful blanks are committed
        /// even when other rows fail, but the result is then reported as a failure.
        /// </summary>
        public static WeldLockResult Clear(Autodesk.AutoCAD.DatabaseServices.ObjectId selectedObjectId)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return WeldLockResult.Fail("No active drawing.");

            if (ResolvePipingContext() is not var (dlm, db))
                return WeldLockResult.Fail("No loaded Plant 3D Piping project part was found.");

            int selectedRowId;
            try
            {
                selectedRowId = dlm.FindAcPpRowId(selectedObjectId);
            }
            catch
            {
                selectedRowId = -1;
            }

            if (selectedRowId <= 0)
                return WeldLockResult.Fail("The selected object is not linked to the Piping project.");

            int lineGroupId = ResolveLineGroupId(dlm, selectedObjectId, selectedRowId);
            string lineNumberTag = ResolveLineNumberTag(dlm, db, selectedObjectId, selectedRowId, lineGroupId);
            // Clearing needs a pipeline identity: a positive group id or a nonblank tag.
            if (lineGroupId <= 0 && string.IsNullOrWhiteSpace(lineNumberTag))
                return WeldLockResult.Fail("Could not resolve a pipe line group or line number tag from the selected object.");

            using OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
            // The scan is limited to the resolved group or tag, so welds on other pipelines are
            // not touched.
            DrawingScan scan = ScanActiveDrawing(tr, doc.Database, dlm, db, lineGroupId, lineNumberTag);
            if (scan.Welds.Count == 0)
                return WeldLockResult.Fail(
                    string.IsNullOrWhiteSpace(lineNumberTag)
                        ? "No graphical weld rows with a WeldNumber property were found for the selected pipeline group."
                        : "No graphical weld rows with WeldNumber were found for line '" + lineNumberTag + "'.");

            int cleared = 0;
            int unchanged = 0;
            List<string> failures = new();
            // Row id order gives a repeatable write order and message content.
            foreach (WeldTarget weld in scan.Welds.OrderBy(w => w.RowId))
            {
                string current = ReadProperty(
                    dlm,
                    db,
                    weld.ObjectId,
                    weld.RowId,
                    weld.ClassName,
                    weld.WeldNumberProperty);
                if (string.IsNullOrWhiteSpace(current))
                {
                    unchanged++;
                    continue;
                }

                if (TrySetDrawingObjectProperty(
                    dlm,
                    db,
                    weld.ObjectId,
                    weld.RowId,
                    weld.ClassName,
                    weld.WeldNumberProperty,
                    "",
                    out string error))
                {
                    cleared++;
                }
                else
                {
                    failures.Add($"row {weld.RowId}: {error}");
                }
            }

            // The drawing is regenerated before the commit here, and a regeneration error does not
            // stop the commit.
            try
            {
                doc.Editor.Regen();
            }
            catch
            {
                // Non-fatal.
            }

            tr.Commit();

            // The message names the group when one is known, otherwise the tag it matched on.
            string scope = lineGroupId > 0
                ? $"pipeline group {lineGroupId}"
                : $"line '{lineNumberTag}'";
            string message = $"{cleared:n0} weld number(s) blanked on {scope}. {unchanged:n0} already blank.";
            if (failures.Count > 0)
                message += $" {failures.Count:n0} update problem(s): {string.Join("; ", failures.Distinct())}";
            if (cleared > 0)
                message += " Only graphical welds in the current drawing were considered. Changes are pending in the drawing; save/check in to keep them, or Undo/close without saving to discard them.";
            return failures.Count > 0
                ? WeldLockResult.Fail(message)
                : WeldLockResult.Ok(message);
        }

        /// <summary>
        /// Pipeline identity for a selected object: its data row plus a group id (zero or less when
        /// unknown) and a tag (possibly blank). LockCore requires at least one of the two.
        /// </summary>
        sealed record LockTarget(
            Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId,
            int SelectedRowId,
            int LineGroupId,
            string LineNumberTag);

        /// <summary>
        /// Resolves the document, project context and target, then runs the full LockCore with
        /// regeneration on. Each missing prerequisite becomes a failure message.
        /// </summary>
        static LockExecution LockCore(Autodesk.AutoCAD.DatabaseServices.ObjectId selectedObjectId, Point3d? userStartPoint)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return LockExecution.Fail("No active drawing.");

            if (ResolvePipingContext() is not var (dlm, db))
                return LockExecution.Fail("No loaded Plant 3D Piping project part was found.");

            LockTarget target = ResolveLockTarget(dlm, db, selectedObjectId);
            if (target == null)
                return LockExecution.Fail("The selected object is not linked to the Piping project.");

            return LockCore(target, userStartPoint, doc, dlm, db, true);
        }

        /// <summary>
        /// Returns null only when the object has no data-links row. Otherwise it returns a target
        /// whose group id may be unresolved and whose tag may be blank, leaving that check to the
        /// caller. allowGroupTableFallback decides whether the tag may come from the P3dLineGroup
        /// row.
        /// </summary>
        static LockTarget? ResolveLockTarget(
            edlm dlm,
            PnPDatabase db,
            Autodesk.AutoCAD.DatabaseServices.ObjectId selectedObjectId,
            bool allowGroupTableFallback = true)
        {
            int selectedRowId;
            try
            {
                selectedRowId = dlm.FindAcPpRowId(selectedObjectId);
            }
            catch
            {
                selectedRowId = -1;
            }

            if (selectedRowId <= 0)
                return null;

            int lineGroupId = ResolveLineGroupId(dlm, selectedObjectId, selectedRowId);
            string lineNumberTag = ResolveLineNumberTag(
                dlm,
                db,
                selectedObjectId,
                selectedRowId,
                lineGroupId,
                allowGroupTableFallback);
            return new LockTarget(selectedObjectId, selectedRowId, lineGroupId, lineNumberTag);
        }

        /// <summary>
        /// Locks or renumbers one pipeline. It scans its welds, orders them from a start port,
        /// checks rules and existing duplicates, plans changes, and asks for confirmation. It then
        /// applies property mappings and writes the numbers. A start point selects renumbering,
        /// which uses ApplyRenumberPlan; without one, only planned changes for blank numbers are
        /// written one by one.
        /// </summary>
        static LockExecution LockCore(
            LockTarget target,
            Point3d? userStartPoint,
            Document doc,
            edlm dlm,
            PnPDatabase db,
            bool regenerate,
            HashSet<int> eligibleRows = null)
        {
            int lineGroupId = target.LineGroupId;
            string lineNumberTag = target.LineNumberTag;
            // Without a group id or a tag, no weld in the drawing can be tied to the pipeline.
            if (lineGroupId <= 0 && string.IsNullOrWhiteSpace(lineNumberTag))
            {
                return LockExecution.Fail("Could not resolve a pipe line group or line number tag from the selected object.");
            }

            using OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
            DrawingScan scan = ScanActiveDrawing(
                tr,
                doc.Database,
                dlm,
                db,
                lineGroupId,
                lineNumberTag);
            if (scan.Welds.Count == 0)
            {
                return LockExecution.Fail(
                    string.IsNullOrWhiteSpace(lineNumberTag)
                        ? "No graphical weld rows with a WeldNumber property were found for the selected pipeline group."
                        : "No graphical weld rows with WeldNumber were found for line '" + lineNumberTag + "'.");
            }

            // A user point wins. Without one, FindStartPoint is tried for a known line group. A
            // null start leaves ResolveStartNode to pick an open end of the graph.
            Point3d? startPoint = userStartPoint ?? (lineGroupId > 0 ? FindStartPoint(tr, doc.Database, dlm, lineGroupId) : null);
            List<WeldTarget> ordered = OrderWelds(scan, startPoint).ToList();
            if (ordered.Count == 0)
            {
                return LockExecution.Fail("No weld connectors could be ordered for the selected pipeline group.");
            }

            // Renumbering happens only when the user picked a start point; plain locking keeps
            // existing numbers.
            bool renumber = userStartPoint != null;
            List<WeldNumberRule> rules = WeldSettings.Load().NumberRules;
            WeldNumberRule.Validate(rules);
            // Counts ordered welds whose class no rule includes. With an empty rule list nothing
            // is excluded, because every class is then in scope.
            int excludedByClass = rules.Count == 0 ? 0 : ordered.Count(w => !rules.Any(r => r.Includes(w.ClassName)));
            List<WeldNumberSnapshot> drawingNumbers = ReadDrawingNumbers(dlm, db, ordered);
            // Keys of length zero are ignored, and a group is a duplicate only when it spans more
            // than one distinct row. Example: rows 12 and 15 both "4" give "4 (rows 12, 15)"; the
            // same row read twice is not a duplicate.
            List<string> existingDuplicates = drawingNumbers
                .GroupBy(n => WeldNumberPlanning.DuplicateKey(n.ClassName, n.Number, rules))
                .Where(g => g.Key.Length > 0 && g.Select(n => n.RowId).Distinct().Count() > 1)
                .Select(g => g.First().Number + " (rows " + string.Join(", ", g.Select(n => n.RowId).Distinct()) + ")")
                .ToList();
            if (existingDuplicates.Count > 0)
            {
                doc.Editor.WriteMessage(
                    "\nDuplicate weld numbers on this pipeline: " + string.Join("; ", existingDuplicates) + ".\n");
            }
            // Highest positive integer among current numbers, or 0 when none parse. Example: "3",
            // "A1" and "12" give 12, since "A1" parses as 0 and is filtered out.
            int highestExisting = Math.Max(
                0,
                drawingNumbers.Select(n => ParsePositiveInt(n.Number)).Where(n => n > 0).DefaultIfEmpty(0).Max());
            List<WeldNumberChange> plan = WeldNumberPlanning.BuildForDrawing(drawingNumbers, renumber, eligibleRows, rules);
            if (plan.Count == 0)
            {
                return new LockExecution(
                    WeldLockResult.Ok(
                        $"No eligible weld numbers to assign. {excludedByClass} weld(s) excluded by class selection. Existing numbers are preserved."),
                    false);
            }
            // Nothing is written before confirmation. Declining returns while the transaction is
            // still uncommitted, so disposing it discards nothing written.
            if (!ConfirmPlan(
                plan,
                renumber ? "Renumber welds from point" : "Lock weld numbers",
                WeldPreviewDrawing.Resolve(doc, dlm, db)))
            {
                return LockExecution.Fail("Weld numbering cancelled; no numbers changed.");
            }
            // Property mappings run only after confirmation and before any number is written.
            // Their message is printed but does not stop numbering.
            string mappingMessage = ApplyPropertyMappings(dlm, db, scan, ordered);
            if (mappingMessage.Length > 0)
                doc.Editor.WriteMessage("\n" + mappingMessage + "\n");

            // Renumbering goes through ApplyRenumberPlan, which checks every planned row before
            // writing. The commit then follows, and regeneration happens only when something
            // changed and regeneration was requested.
            if (renumber)
            {
                LockExecution renumberResult = ApplyRenumberPlan(dlm, db, ordered, plan);
                tr.Commit();
                if (regenerate && renumberResult.Changed)
                    doc.Editor.Regen();
                return new LockExecution(
                    renumberResult.Result with
                    {
                        Message = renumberResult.Result.Message +
                            $" {excludedByClass} weld(s) excluded by class selection."
                    },
                    renumberResult.Changed);
            }

            Dictionary<int, WeldNumberChange> byRow = plan.ToDictionary(p => p.RowId);
            int assigned = 0;
            List<string> failures = new List<string>();
            List<string> assignedRows = new List<string>();
            foreach (WeldTarget w in ordered)
            {
                // Welds are visited in graph order, and only rows present in the plan are written.
                if (!byRow.TryGetValue(w.RowId, out WeldNumberChange change))
                    continue;
                string currentValue = ReadProperty(
                    dlm,
                    db,
                    w.ObjectId,
                    w.RowId,
                    w.ClassName,
                    w.WeldNumberProperty);
                // A value that changed after the preview is reported and left untouched rather
                // than overwritten.
                if (!string.Equals(currentValue, change.OldValue, StringComparison.Ordinal))
                {
                    failures.Add($"row {w.RowId}: value changed since preview");
                    continue;
                }
                string value = change.NewValue;
                if (TrySetDrawingObjectProperty(
                    dlm,
                    db,
                    w.ObjectId,
                    w.RowId,
                    w.ClassName,
                    w.WeldNumberProperty,
                    value,
                    out string error))
                {
                    // AssignedNumber records the written value as an integer, or 0 when the value
                    // does not parse as a positive integer.
                    w.AssignedNumber = ParsePositiveInt(value);
                    assignedRows.Add($"{w.ClassName} {w.RowId}={value}");
                    assigned++;
                }
                else
                {
                    failures.Add($"row {w.RowId}: {error}");
                }
            }

            // The commit keeps successful writes even when other rows failed.
            tr.Commit();
            if (regenerate && assigned > 0)
            {
                try
                {
                    doc.Editor.Regen();
                }
                catch
                {
                }
            }

            // Reports where ordering started: the user's point, the start point found for the
            // group, or an open end of the pipeline.
            string startPointMessage = userStartPoint != null
                ? "Used the selected start point."
                : startPoint == null
                    ? "No ISO start point was found; used one pipeline end."
                    : "Used the ISO start point.";
            string scope = lineGroupId > 0
                ? $"pipeline group {lineGroupId}"
                : $"line '{lineNumberTag}'";
            string verb = renumber ? "created/renumbered" : "assigned";
            string message;
            if (failures.Count > 0)
            {
                message = $"{assigned:n0} weld number(s) {verb} on {scope}, " +
                          $"but {failures.Count:n0} update(s) failed. {startPointMessage}";
            }
            else if (assigned == 0)
            {
                message = $"No blank weld numbers found on {scope}. Highest existing number is {highestExisting:n0}. {startPointMessage}";
            }
            else
            {
                message = $"{assigned:n0} weld number(s) {verb} on {scope}. {startPointMessage}";
            }

            if (assigned > 0 && assignedRows.Count > 0)
                message += " Rows: " + string.Join(", ", assignedRows) + ".";
            if (excludedByClass > 0)
                message += $" {excludedByClass} weld(s) excluded by class selection.";
            if (existingDuplicates.Count > 0)
                message += " Existing duplicate numbers in this drawing: " + string.Join("; ", existingDuplicates) + ". Run Check Weld Numbers to inspect.";
            if (failures.Count > 0)
                message += $" {failures.Count:n0} update problem(s): {string.Join("; ", failures.Distinct())}";
            if (assigned > 0)
                message += " Only graphical welds in the current drawing were considered. Changes are pending in the drawing; save/check in to keep them, or Undo/close without saving to discard them.";

            return new LockExecution(
                failures.Count > 0 ? WeldLockResult.Fail(message) : WeldLockResult.Ok(message),
                assigned > 0);
        }

        /// <summary>
        /// Pairs a user-facing result with whether the drawing was changed. Callers use the flag to
        /// decide on regeneration.
        /// </summary>
        sealed record LockExecution(WeldLockResult Result, bool Changed)
        {
            public static LockExecution Fail(string message) => new(WeldLockResult.Fail(message), false);
        }

        // ─── Pipeline membership ────────────────────────────────────────────────

        static bool PartMatchesLineNumberTag(
            edlm dlm,
            PnPDatabase pnpDb,
            Autodesk.AutoCAD.DatabaseServices.ObjectId objectId,
            int rowId,
            string lineNumberTag)
        {
            // A blank tag never matches, even against a part whose own tag is blank.
            if (string.IsNullOrWhiteSpace(lineNumberTag))
                return false;

            int lineGroupId = ResolveLineGroupId(dlm, objectId, rowId);
            string partTag = ResolveLineNumberTag(
                dlm,
                pnpDb,
                objectId,
                rowId,
                lineGroupId,
                true);
            // The part's tag is resolved with the group-table fallback and compared trimmed and
            // ignoring case.
            return string.Equals(partTag.Trim(), lineNumberTag.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// One port of a part in the ordering graph. Index is the node's key in the adjacency map
        /// and in each WeldTarget's NodeIndexes.
        /// </summary>
        sealed record PortNode(
            int Index,
            Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId,
            int RowId,
            string ClassName,
            string PortName,
            Point3d Position,
            bool IsWeld);

        sealed record GraphEdge(int To, double Weight);

        /// <summary>
        /// Builds an undirected weighted graph of ports. Ports of the same part are all joined,
        /// with the straight-line distance between them as the weight. Ports of different parts
        /// lying within PortTolerance of each other are joined with weight 0.001. Example: an elbow
        /// with ports 1.5 apart gets an edge of 1.5, and its port touching the next pipe gets
        /// 0.001.
        /// </summary>
        static Dictionary<int, List<GraphEdge>> BuildGraph(IReadOnlyList<PortNode> nodes)
        {
            var adjacency = nodes.ToDictionary(n => n.Index, _ => new List<GraphEdge>());
            foreach (IGrouping<Autodesk.AutoCAD.DatabaseServices.ObjectId, PortNode> partGroup in nodes.GroupBy(n => n.ObjectId))
            {
                List<PortNode> parts = partGroup.ToList();
                for (int i = 0; i < parts.Count; i++)
                    for (int j = i + 1; j < parts.Count; j++)
                    {
                        // The 0.001 floor keeps every edge positive, so coincident ports on one
                        // part still add a small step.
                        double weight = Math.Max(parts[i].Position.DistanceTo(parts[j].Position), 0.001);
                        AddEdge(adjacency, parts[i].Index, parts[j].Index, weight);
                    }
            }

            // Pairs returns positions in the node list, while edges use each node's Index, so
            // Index must equal the node's position in the list.
            foreach ((int firstIndex, int secondIndex) in WeldPortProximity.Pairs(
                nodes.Select(n => (n.Position.X, n.Position.Y, n.Position.Z)).ToList(),
                PortTolerance))
            {
                if (nodes[firstIndex].ObjectId != nodes[secondIndex].ObjectId)
                    AddEdge(adjacency, nodes[firstIndex].Index, nodes[secondIndex].Index, 0.001);
            }
            return adjacency;
        }

        /// <summary>
        /// Lookup order for the tag: for each of "Line Number Tag" and "LineNumberTag", the
        /// object's property then the row's property. Then, if the fallback is allowed, the group
        /// row's Tag and then its Number. The first nonblank value is returned untrimmed; "" means
        /// none was found.
        /// </summary>
        static string ResolveLineNumberTag(
            edlm dlm,
            PnPDatabase db,
            Autodesk.AutoCAD.DatabaseServices.ObjectId selectedObjectId,
            int selectedRowId,
            int lineGroupId,
            bool allowGroupTableFallback = true)
        {
            foreach (string propertyName in new[] { "Line Number Tag", "LineNumberTag" })
            {
                string objectValue = ReadPropertyByObjectId(dlm, selectedObjectId, propertyName);
                if (!string.IsNullOrWhiteSpace(objectValue))
                    return objectValue;

                string rowValue = ReadPropertyByRowId(dlm, selectedRowId, propertyName);
                if (!string.IsNullOrWhiteSpace(rowValue))
                    return rowValue;
            }

            if (!allowGroupTableFallback)
                return "";

            string tag = ReadAnyTableProperty(db, "P3dLineGroup", lineGroupId, "Tag");
            if (!string.IsNullOrWhiteSpace(tag))
                return tag;

            return ReadAnyTableProperty(db, "P3dLineGroup", lineGroupId, "Number");
        }

        /// <summary>
        /// Collects every table with a WeldNumber column, whatever its name, together with its line
        /// tag column or "" when it has none. An error while enumerating stops the scan but keeps
        /// the tables found so far. The result is sorted by class name, ignoring case.
        /// </summary>
        static IEnumerable<WeldTableInfo> FindWeldTables(PnPDatabase db)
        {
            List<WeldTableInfo> tables = new List<WeldTableInfo>();
            try
            {
                foreach (PnPTable table in db.Tables)
                {
                    string className = table.Name ?? "";
                    string weldNumberColumn = FindColumnName(table, "WeldNumber") ?? FindColumnName(table, "Weld Number");
                    string lineTagColumn = FindColumnName(table, "LineNumberTag") ?? FindColumnName(table, "Line Number Tag");
                    if (!string.IsNullOrWhiteSpace(className) && !string.IsNullOrWhiteSpace(weldNumberColumn))
                        tables.Add(new WeldTableInfo(table, className, weldNumberColumn, lineTagColumn ?? ""));
                }
            }
            catch
            {
            }
            return tables.OrderBy(t => t.ClassName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The name check ignores spaces, underscores and case. Example: "Butt_Weld" becomes
        /// "ButtWeld" and matches.
        /// </summary>
        static bool IsWeldDataClass(string className) =>
            Normalize(className).Contains("weld", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A table counts as weld data by name, or else by having a WeldNumber column. Any schema
        /// error means no.
        /// </summary>
        static bool IsWeldDataClass(PnPDatabase db, string className)
        {
            if (IsWeldDataClass(className))
                return true;
            try
            {
                PnPTable table = db.Tables[className];
                return table != null
                    && (FindColumnName(table, "WeldNumber") != null || FindColumnName(table, "Weld Number") != null);
            }
            catch
            {
                return false;
            }
        }

        // ─── Weld ordering ──────────────────────────────────────────────────────

        static IEnumerable<WeldTarget> OrderWelds(DrawingScan scan, Point3d? startPoint)
        {
            // Without port nodes, graph ordering is impossible and row id order is used.
            if (scan.Nodes.Count == 0)
                return scan.Welds.OrderBy(w => w.RowId);

            // Each weld's sort distance is the smallest graph distance of any of its ports from
            // the start node. A weld with no valid ports or with unreachable ports gets infinity
            // and sorts last. Ties break by the nearest port's X, Y and Z, then by row id.
            // SortDistance and SortPoint are written onto the shared WeldTarget objects.
            int startNode = ResolveStartNode(scan, startPoint);
            Dictionary<int, double> distances = ShortestDistances(scan.Adjacency, startNode);
            return scan.Welds
                .Select(weld =>
                {
                    List<int> indexes = weld.NodeIndexes
                        .Where(index => index >= 0 && index < scan.Nodes.Count)
                        .ToList();
                    double distance = indexes
                        .Select(index => distances.TryGetValue(index, out double d) ? d : double.PositiveInfinity)
                        .DefaultIfEmpty(double.PositiveInfinity)
                        .Min();
                    PortNode nearest = indexes
                        .Select(index => scan.Nodes[index])
                        .OrderBy(n => distances.TryGetValue(n.Index, out double d) ? d : double.PositiveInfinity)
                        .ThenBy(n => n.Position.X)
                        .ThenBy(n => n.Position.Y)
                        .ThenBy(n => n.Position.Z)
                        .FirstOrDefault();
                    weld.SortDistance = distance;
                    weld.SortPoint = nearest?.Position ?? Point3d.Origin;
                    return weld;
                })
                .OrderBy(w => w.SortDistance)
                .ThenBy(w => w.SortPoint.X)
                .ThenBy(w => w.SortPoint.Y)
                .ThenBy(w => w.SortPoint.Z)
                .ThenBy(w => w.RowId);
        }

        /// <summary>
        /// With a point, the node closest to it in a straight line wins, and ties go to the lower
        /// index. Without one, nodes with at most one edge (open ends) are tried first, and the
        /// lowest X, then Y, then Z wins. If there are none, as in a closed loop, the
        /// lowest-coordinate node is used. Callers must supply a non-empty node list.
        /// </summary>
        static int ResolveStartNode(DrawingScan scan, Point3d? startPoint)
        {
            if (startPoint.HasValue)
            {
                return scan.Nodes
                    .OrderBy(n => n.Position.DistanceTo(startPoint.Value))
                    .ThenBy(n => n.Index)
                    .First()
                    .Index;
            }

            PortNode end = scan.Nodes
                .Where(n => scan.Adjacency.TryGetValue(n.Index, out List<GraphEdge> edges) && edges.Count <= 1)
                .OrderBy(n => n.Position.X)
                .ThenBy(n => n.Position.Y)
                .ThenBy(n => n.Position.Z)
                .FirstOrDefault();
            if (end == null)
            {
                end = scan.Nodes
                    .OrderBy(n => n.Position.X)
                    .ThenBy(n => n.Position.Y)
                    .ThenBy(n => n.Position.Z)
                    .First();
            }
            return end.Index;
        }

        /// <summary>
        /// Dijkstra's algorithm with a priority queue and lazy deletion. A dequeued entry larger
        /// than the recorded distance is stale and skipped. Nodes that cannot be reached keep
        /// positive infinity. Every edge target must be a key in the adjacency map, which AddEdge
        /// guarantees.
        /// </summary>
        static Dictionary<int, double> ShortestDistances(Dictionary<int, List<GraphEdge>> adjacency, int startNode)
        {
            Dictionary<int, double> distances = adjacency.Keys.ToDictionary(k => k, _ => double.PositiveInfinity);
            distances[startNode] = 0d;
            PriorityQueue<int, double> queue = new PriorityQueue<int, double>();
            queue.Enqueue(startNode, 0d);
            while (queue.TryDequeue(out int node, out double distance))
            {
                if (distance > distances[node])
                    continue;
                foreach (GraphEdge edge in adjacency[node])
                {
                    double candidate = distance + edge.Weight;
                    if (candidate >= distances[edge.To])
                        continue;
                    distances[edge.To] = candidate;
                    queue.Enqueue(edge.To, candidate);
                }
            }
            return distances;
        }

        // ─── Row resolution ─────────────────────────────────────────────────────

        static int ResolveLineGroupId(edlm dlm, Autodesk.AutoCAD.DatabaseServices.ObjectId objectId, int rowId)
        {
            // The tag utility's group id is preferred; if it throws or returns zero or less, the
            // row's relationships are searched instead.
            try
            {
                int lineGroupId = Autodesk.ProcessPower.PnP3dTagUtil.PnP3dTagFormat.lineGroupIdFromObjId(objectId);
                if (lineGroupId > 0)
                    return lineGroupId;
            }
            catch
            {
            }
            return FindRelatedLineGroupRow(dlm, rowId);
        }

        /// <summary>
        /// Returns the fallback when the class name is blank or the lookup throws.
        /// </summary>
        static string SafeClassName(edlm dlm, int rowId, string fallback)
        {
            try
            {
                string className = dlm.GetObjectClassname(rowId);
                return string.IsNullOrWhiteSpace(className) ? fallback : className;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Search order for a connector's weld data row: sibling data links on the same drawing
        /// handle, then related rows of a weld data class, then the connector row itself. -1 means
        /// none was found.
        /// </summary>
        static int ResolveWeldDataRowId(edlm dlm, PnPDatabase db, int connectorRowId)
        {
            int linkedRowId = FindLinkedWeldRow(dlm, db, connectorRowId);
            if (linkedRowId > 0)
                return linkedRowId;

            try
            {
                // The first related row, other than the connector itself, whose class is weld data
                // is returned. A relationship whose type cannot be read is skipped.
                foreach (PnPRelationship relationship in db.SelectRowRelationships(connectorRowId))
                {
                    PnPRelationshipType relationshipType = null;
                    try
                    {
                        relationshipType = relationship.RelationshipType;
                    }
                    catch
                    {
                    }
                    if (relationshipType == null)
                        continue;
                    foreach (PnPRoleType role in relationshipType.RoleTypes)
                    {
                        int relatedRowId = ReadRelationshipRoleValue(relationship, role.Name);
                        if (relatedRowId <= 0 || relatedRowId == connectorRowId)
                            continue;
                        if (IsWeldDataClass(db, SafeClassName(dlm, relatedRowId, "")))
                            return relatedRowId;
                    }
                }
            }
            catch
            {
            }

            return IsWeldDataClass(db, SafeClassName(dlm, connectorRowId, "")) ? connectorRowId : -1;
        }

        /// <summary>
        /// The PnPDataLinks rows for the connector give its drawing id and handle pair. Any other
        /// row linked to the same object is a candidate, and the first of a weld data class is
        /// returned. Its class name comes from the link row, or from the DataLinksManager when the
        /// link row's value is blank. Any error returns -1.
        /// </summary>
        static int FindLinkedWeldRow(edlm dlm, PnPDatabase db, int connectorRowId)
        {
            try
            {
                PnPTable links = db.Tables["PnPDataLinks"];
                if (links == null)
                    return -1;
                foreach (PnPRow link in links.Select($"RowId={connectorRowId}"))
                {
                    long handleHigh = ReadLong(link, "DwgHandleHigh");
                    long handleLow = ReadLong(link, "DwgHandleLow");
                    long dwgId = ReadLong(link, "DwgId");
                    foreach (PnPRow sibling in links.Select($"DwgHandleHigh={handleHigh} AND DwgHandleLow={handleLow} AND DwgId={dwgId}"))
                    {
                        int rowId = (int)ReadLong(sibling, "RowId");
                        if (rowId <= 0 || rowId == connectorRowId)
                            continue;
                        string className = ReadString(sibling, "RowClassName") ?? "";
                        if (string.IsNullOrWhiteSpace(className))
                            className = SafeClassName(dlm, rowId, "");
                        if (IsWeldDataClass(db, className))
                            return rowId;
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Returns the first related row, other than the row itself, whose class
        /// WeldPipelineRelationships.IsLineGroup accepts. Unreadable relationships, roles and class
        /// names are skipped, and -1 means none was found.
        /// </summary>
        static int FindRelatedLineGroupRow(edlm dlm, int rowId)
        {
            try
            {
                foreach (PnPRelationship relationship in dlm.GetPnPDatabase().SelectRowRelationships(rowId))
                {
                    PnPRelationshipType relationshipType = null;
                    try
                    {
                        relationshipType = relationship.RelationshipType;
                    }
                    catch
                    {
                    }
                    if (relationshipType == null)
                        continue;
                    foreach (PnPRoleType role in relationshipType.RoleTypes)
                    {
                        int relatedRowId = ReadRelationshipRoleValue(relationship, role.Name);
                        if (relatedRowId <= 0 || relatedRowId == rowId)
                            continue;
                        try
                        {
                            if (IsLineGroupClass(dlm.GetObjectClassname(relatedRowId)))
                                return relatedRowId;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        static bool IsLineGroupClass(string className) =>
            WeldPipelineRelationships.IsLineGroup(className);

        /// <summary>
        /// Static ports are preferred. If there are none or reading them throws, all ports are
        /// read; an empty list results if that fails too.
        /// </summary>
        static IReadOnlyList<Port> ReadPorts(Part part)
        {
            try
            {
                PortCollection ports = part.GetPorts(PortType.Static);
                if (ports.Count > 0)
                    return ports.Cast<Port>().ToList();
            }
            catch
            {
            }
            try
            {
                return part.GetPorts(PortType.All).Cast<Port>().ToList();
            }
            catch
            {
                return Array.Empty<Port>();
            }
        }

        /// <summary>
        /// Looks for weld evidence on a connector, in order: a joint type mentioning weld, an item
        /// description mentioning weld, a sub-part whose type or size Type or Name mentions weld,
        /// and finally the data class or part type name. Anything that is not a connector returns
        /// false at once.
        /// </summary>
        static bool IsWeldConnector(
            Part part,
            string className,
            IReadOnlyList<KeyValuePair<string, string>> properties)
        {
            if (!className.Contains("connector", StringComparison.OrdinalIgnoreCase)
                && !part.GetType().Name.Contains("connector", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string jointType = ReadPropertyValue(properties, "JointType");
            if (jointType.Contains("weld", StringComparison.OrdinalIgnoreCase)
                || jointType.Equals("Buttweld", StringComparison.OrdinalIgnoreCase)
                || jointType.Equals("Butt weld", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (ReadPropertyValue(properties, "LBItemDescription").Contains("weld", StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (object subPart in ReadAllSubParts(part))
            {
                if (subPart.GetType().Name.Contains("Weld", StringComparison.OrdinalIgnoreCase))
                    return true;
                // Sub-part size properties are read by reflection, so a member that is missing or
                // null just yields "" and the check moves on.
                object sizeProperties = subPart.GetType().GetProperty("PartSizeProperties")?.GetValue(subPart);
                string type = sizeProperties?.GetType().GetProperty("Type")?.GetValue(sizeProperties)?.ToString() ?? "";
                string name = sizeProperties?.GetType().GetProperty("Name")?.GetValue(sizeProperties)?.ToString() ?? "";
                if (type.Contains("weld", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("weld", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return className.Contains("weld", StringComparison.OrdinalIgnoreCase)
                || part.GetType().Name.Contains("weld", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazily yields sub-parts from an AllSubParts property found by reflection. It yields
        /// nothing when the property is missing or is not enumerable.
        /// </summary>
        static IEnumerable<object> ReadAllSubParts(Part part)
        {
            if (part.GetType().GetProperty("AllSubParts")?.GetValue(part) is IEnumerable subParts)
            {
                foreach (object subPart in subParts)
                    yield return subPart;
            }
        }

        // ─── Property access ────────────────────────────────────────────────────

        static string ResolveWeldNumberProperty(
            edlm dlm,
            PnPDatabase db,
            string className,
            Autodesk.AutoCAD.DatabaseServices.ObjectId objectId,
            IReadOnlyList<KeyValuePair<string, string>> properties)
        {
            // Search order for the property name: a WeldNumber key among the object's properties,
            // then a column of the class table, both compared without spaces, underscores or case.
            // Then each common spelling is probed on the object.
            foreach (KeyValuePair<string, string> property in properties)
            {
                if (string.Equals(Normalize(property.Key), "weldnumber", StringComparison.OrdinalIgnoreCase))
                    return property.Key;
            }

            PnPTable table = null;
            try
            {
                table = db.Tables[className];
            }
            catch
            {
            }
            if (table != null)
            {
                foreach (PnPColumn column in table.AllColumns)
                {
                    if (string.Equals(Normalize(column.Name), "weldnumber", StringComparison.OrdinalIgnoreCase))
                        return column.Name;
                }
            }

            // The first spelling for which GetProperties returns any entry is taken; null means no
            // spelling worked.
            foreach (string candidate in new[] { "Weld Number", "WeldNumber", "Weld No", "WeldNo", "Weld Num", "WeldNum" })
            {
                try
                {
                    StringCollection names = new StringCollection { candidate };
                    if (dlm.GetProperties(objectId, names, true).Count > 0)
                        return candidate;
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Errors and a null result both become an empty list, so callers can scan the properties
        /// without null checks.
        /// </summary>
        static List<KeyValuePair<string, string>> ReadAllProperties(edlm dlm, Autodesk.AutoCAD.DatabaseServices.ObjectId objectId)
        {
            try
            {
                return dlm.GetAllProperties(objectId, true) ?? new List<KeyValuePair<string, string>>();
            }
            catch
            {
                return new List<KeyValuePair<string, string>>();
            }
        }

        /// <summary>
        /// Matches the key after removing spaces and underscores, case-sensitively. A missing key
        /// gives the default pair, whose null Value becomes "".
        /// </summary>
        static string ReadPropertyValue(IReadOnlyList<KeyValuePair<string, string>> properties, string propertyName)
        {
            string normalized = Normalize(propertyName);
            return properties.FirstOrDefault(p => Normalize(p.Key) == normalized).Value ?? "";
        }

        /// <summary>
        /// Tries each name from WeldNumberPropertyCandidates on three sources in turn: the drawing
        /// object, the data row, and the class table. The first nonblank value wins, and "" means
        /// blank everywhere. The table source always reads the table's Weld Number column, whatever
        /// the candidate name.
        /// </summary>
        static string ReadProperty(
            edlm dlm,
            PnPDatabase db,
            Autodesk.AutoCAD.DatabaseServices.ObjectId objectId,
            int rowId,
            string className,
            string propertyName)
        {
            foreach (string candidate in WeldNumberPropertyCandidates(propertyName))
            {
                string value = ReadPropertyByObjectId(dlm, objectId, candidate);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;

                value = ReadPropertyByRowId(dlm, rowId, candidate);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;

                value = ReadTableProperty(db, className, rowId, candidate);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return "";
        }

        /// <summary>
        /// Any failure, or a missing or null value, reads as "", so blank and unreadable look the
        /// same to callers.
        /// </summary>
        static string ReadPropertyByObjectId(edlm dlm, Autodesk.AutoCAD.DatabaseServices.ObjectId objectId, string propertyName)
        {
            try
            {
                StringCollection names = new StringCollection { propertyName };
                StringCollection values = dlm.GetProperties(objectId, names, true);
                return values.Count > 0 ? values[0] ?? "" : "";
            }
            catch
            {
                return "";
            }
        }

        static string ReadPropertyByRowId(edlm dlm, int rowId, string propertyName)
        {
            try
            {
                StringCollection names = new StringCollection { propertyName };
                StringCollection values = dlm.GetProperties(rowId, names, true);
                return values.Count > 0 ? values[0] ?? "" : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Writes a weld number through the data-links object for this weld row in this drawing. It
        /// first refuses a null object id and columns that fail CanEditWeldNumber. Each candidate
        /// name is then tried: set the value, read it back, and succeed on the first one that keeps
        /// the value. Otherwise every problem is returned, de-duplicated, in the error.
        /// </summary>
        static bool TrySetDrawingObjectProperty(
            edlm dlm,
            PnPDatabase db,
            Autodesk.AutoCAD.DatabaseServices.ObjectId objectId,
            int rowId,
            string className,
            string propertyName,
            string value,
            out string error)
        {
            if (objectId.IsNull)
            {
                error = "the weld has no graphical object in the current drawing";
                return false;
            }

            try
            {
                if (!CanEditWeldNumber(db, className, propertyName, out error))
                    return false;
            }
            catch (Exception ex)
            {
                error = "Cannot verify that WeldNumber allows manual entry: " + ex.Message;
                return false;
            }

            List<string> problems = new List<string>();
            foreach (string candidate in WeldNumberPropertyCandidates(propertyName))
            {
                try
                {
                    // The data-links object is resolved anew for each candidate. If it cannot be
                    // found, that candidate is recorded as a problem and the next is tried.
                    if (!TryResolveDrawingLinkedWeldObject(dlm, objectId, rowId, out PpObjectId linkedWeldObject))
                    {
                        problems.Add(candidate + ": the linked weld row has no object mapping in the current drawing");
                        continue;
                    }
                    StringCollection names = new StringCollection { candidate };
                    StringCollection values = new StringCollection { value };
                    dlm.SetProperties(linkedWeldObject, names, values);
                    // The read-back compares numbers when both sides parse as positive integers,
                    // so writing "7" and reading "007" counts as kept.
                    if (PropertyEquals(ReadProperty(dlm, db, objectId, rowId, className, candidate), value))
                    {
                        error = "";
                        return true;
                    }
                    problems.Add(candidate + " did not retain the assigned value on the drawing object");
                }
                catch (Exception ex)
                {
                    problems.Add(candidate + " via drawing object: " + ex.Message);
                }
            }

            error = problems.Count == 0
                ? "WeldNumber is not editable on the drawing object"
                : string.Join("; ", problems.Distinct());
            return false;
        }

        /// <summary>
        /// Finds the data-links object of the weld row that is the given drawing object. The first
        /// test is a matching drawing id and handle. The fallback converts each candidate back to
        /// an ObjectId in the drawing's database and compares. Any failure returns false with a
        /// default id.
        /// </summary>
        static bool TryResolveDrawingLinkedWeldObject(
            edlm dlm,
            Autodesk.AutoCAD.DatabaseServices.ObjectId drawingObjectId,
            int weldRowId,
            out PpObjectId linkedWeldObject)
        {
            linkedWeldObject = default;
            try
            {
                PpObjectId drawingObject = dlm.MakeAcPpObjectId(drawingObjectId);
                using (PpObjectIdArray candidates = dlm.FindAcPpObjectIds(weldRowId, true))
                {
                    foreach (PpObjectId candidate in candidates)
                    {
                        if (candidate.IsNull)
                            continue;
                        if (candidate.DwgId == drawingObject.DwgId && candidate.dbHandle == drawingObject.dbHandle)
                        {
                            linkedWeldObject = candidate;
                            return true;
                        }
                        try
                        {
                            if (dlm.MakeAcDbObjectId(candidate, drawingObjectId.Database) == drawingObjectId)
                            {
                                linkedWeldObject = candidate;
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the class table's weld number column for the row. A missing table, column or row,
        /// a null value, or an error all give "".
        /// </summary>
        static string ReadTableProperty(PnPDatabase db, string className, int rowId, string propertyName)
        {
            try
            {
                PnPRow row = FindTableRow(db, className, rowId, out string columnName);
                if (row == null || string.IsNullOrWhiteSpace(columnName))
                    return "";
                object value = row[columnName];
                return value != null && value != DBNull.Value ? value.ToString() ?? "" : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads one column from the first row whose PnPID matches. The column is found ignoring
        /// spaces and underscores, and any failure gives "".
        /// </summary>
        static string ReadAnyTableProperty(PnPDatabase db, string tableName, int rowId, string propertyName)
        {
            try
            {
                PnPTable table = db.Tables[tableName];
                if (table == null)
                    return "";
                string columnName = FindColumnName(table, propertyName);
                if (string.IsNullOrWhiteSpace(columnName))
                    return "";
                PnPRow[] rows = table.Select($"PnPID={rowId}");
                if (rows.Length == 0)
                    return "";
                object value = rows[0][columnName];
                return value != null && value != DBNull.Value ? value.ToString() ?? "" : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The table must have a weld number column, or null is returned and columnName stays
        /// unusable. The row is the first with the given PnPID.
        /// </summary>
        static PnPRow FindTableRow(PnPDatabase db, string className, int rowId, out string columnName)
        {
            columnName = null;
            PnPTable table = null;
            try
            {
                table = db.Tables[className];
            }
            catch
            {
            }
            if (table == null)
                return null;

            columnName = FindColumnName(table, "Weld Number");
            if (string.IsNullOrWhiteSpace(columnName))
                columnName = FindColumnName(table, "WeldNumber");
            if (string.IsNullOrWhiteSpace(columnName))
                return null;

            try
            {
                PnPRow[] rows = table.Select($"PnPID={rowId}");
                return rows.Length != 0 ? rows[0] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches after removing spaces and underscores but keeps case. "Weld_Number" matches
        /// "WeldNumber" while "weldnumber" does not. Null means no match or a schema error.
        /// </summary>
        static string FindColumnName(PnPTable table, string propertyName)
        {
            string normalized = Normalize(propertyName);
            try
            {
                foreach (PnPColumn column in table.AllColumns)
                {
                    if (Normalize(column.Name) == normalized)
                        return column.Name;
                }
            }
            catch
            {
            }
            return null;
        }

        static string FindTableColumn(PnPDatabase db, string tableName, string propertyName)
        {
            try
            {
                PnPTable table = db.Tables[tableName];
                return table == null ? null : FindColumnName(table, propertyName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Yields the given name, the name without spaces, then "Weld Number" and "WeldNumber",
        /// skipping blanks and case-insensitive repeats. Example: "Weld No" gives "Weld No",
        /// "WeldNo", "Weld Number", "WeldNumber"; "WeldNumber" gives "WeldNumber" and "Weld
        /// Number".
        /// </summary>
        static IEnumerable<string> WeldNumberPropertyCandidates(string propertyName)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in new[]
            {
                propertyName,
                propertyName.Replace(" ", "", StringComparison.OrdinalIgnoreCase),
                "Weld Number",
                "WeldNumber"
            })
            {
                if (!string.IsNullOrWhiteSpace(candidate) && seen.Add(candidate))
                    yield return candidate;
            }
        }

        /// <summary>
        /// Two positive integers compare as numbers. Otherwise the trimmed strings compare ignoring
        /// case. Example: "12" equals " 012"; "A1" equals "a1 "; "0" does not equal "00", because 0
        /// is not positive and the strings differ.
        /// </summary>
        static bool PropertyEquals(string actual, string expected)
        {
            int actualNumber = ParsePositiveInt(actual ?? "");
            int expectedNumber = ParsePositiveInt(expected ?? "");
            if (actualNumber > 0 && expectedNumber > 0)
                return actualNumber == expectedNumber;
            return string.Equals(actual?.Trim() ?? "", expected?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "12" gives 12, while " 0 ", "-3" and "A1" give 0. Callers treat 0 as "not a
        /// number".
        /// </summary>
        static int ParsePositiveInt(string value) =>
            int.TryParse(value.Trim(), out int number) && number > 0 ? number : 0;

        /// <summary>
        /// Returns the row id held by the role, or -1 when reading it throws.
        /// </summary>
        static int ReadRelationshipRoleValue(PnPRelationship relationship, string roleName)
        {
            try
            {
                return relationship[roleName];
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Null and DBNull both give null, as does a read error, so callers tell "no value" apart
        /// from "" only through this null.
        /// </summary>
        static string ReadString(PnPRow row, string columnName)
        {
            try
            {
                object value = row[columnName];
                if (value == null || value == DBNull.Value)
                    return null;
                return value.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// long and int values pass through, other values are parsed from their text, and anything
        /// else, including null and errors, gives 0.
        /// </summary>
        static long ReadLong(PnPRow row, string columnName)
        {
            try
            {
                object value = row[columnName];
                if (value == null || value == DBNull.Value)
                    return 0L;
                if (value is long longValue)
                    return longValue;
                if (value is int intValue)
                    return intValue;
                return long.TryParse(value.ToString(), out long parsed) ? parsed : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Returns the named property by reflection only when it is a Point3d; otherwise null.
        /// </summary>
        static Point3d? ReadPointProperty(object target, string propertyName)
        {
            try
            {
                if (target.GetType().GetProperty(propertyName)?.GetValue(target) is Point3d point)
                    return point;
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Centre of the entity's bounding box. Example: min (0,0,0) and max (4,2,6) give (2,1,3).
        /// Non-entities and extent errors give null.
        /// </summary>
        static Point3d? TryGetEntityExtentsCenter(object target)
        {
            try
            {
                if (target is not Entity entity)
                    return null;
                Extents3d extents = entity.GeometricExtents;
                return new Point3d(
                    (extents.MinPoint.X + extents.MaxPoint.X) / 2d,
                    (extents.MinPoint.Y + extents.MaxPoint.Y) / 2d,
                    (extents.MinPoint.Z + extents.MaxPoint.Z) / 2d);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adds the edge in both directions, so both node keys must already be in the map.
        /// </summary>
        static void AddEdge(Dictionary<int, List<GraphEdge>> adjacency, int from, int to, double weight)
        {
            adjacency[from].Add(new GraphEdge(to, weight));
            adjacency[to].Add(new GraphEdge(from, weight));
        }

        /// <summary>
        /// Removes spaces and underscores and keeps case. Example: "Line_Number Tag" becomes
        /// "LineNumberTag".
        /// </summary>
        static string Normalize(string name) =>
            name.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("_", "", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// One failure per selected object, so batch results keep the same length as the input.
        /// </summary>
        static IReadOnlyList<WeldLockResult> RepeatFailure(int count, string message) =>
            Enumerable.Range(0, count).Select(_ => WeldLockResult.Fail(message)).ToList();

        /// <summary>
        /// Snapshots each weld's current number in input order, with "" for a blank or unreadable
        /// value.
        /// </summary>
        static List<WeldNumberSnapshot> ReadDrawingNumbers(edlm dlm, PnPDatabase db, IReadOnlyList<WeldTarget> welds) =>
            welds
                .Select(w => new WeldNumberSnapshot(
                    w.RowId,
                    w.ClassName,
                    ReadProperty(dlm, db, w.ObjectId, w.RowId, w.ClassName, w.WeldNumberProperty)))
                .ToList();

        /// <summary>
        /// Finds a column ignoring spaces and underscores; unlike FindColumnName it lets schema
        /// errors propagate.
        /// </summary>
        static string FindRelationshipColumn(PnPTable table, string name) =>
            table.AllColumns.Cast<PnPColumn>()
                .FirstOrDefault(c => Normalize(c.Name) == Normalize(name))?.Name;

        /// <summary>
        /// Prefers the P3dLineGroupPartRelationship table and returns its part rows for the group
        /// when there are any. Otherwise it gathers members from the group's relationships through
        /// WeldPipelineRelationships.Members. It throws when that table lacks its columns, and when
        /// no members are found unless allowEmpty is set.
        /// </summary>
        static HashSet<int> ReadPipelineMembers(PnPDatabase db, int groupId, bool allowEmpty = false)
        {
            HashSet<int> members = new HashSet<int>();
            PnPTable table = db.Tables.Cast<PnPTable>().FirstOrDefault(t =>
                t.Name.Equals("P3dLineGroupPartRelationship", StringComparison.OrdinalIgnoreCase));
            if (table != null)
            {
                string groupColumn = FindRelationshipColumn(table, "LineGroup")
                    ?? throw new InvalidOperationException("Pipeline relationship group column is missing.");
                string partColumn = FindRelationshipColumn(table, "Part")
                    ?? throw new InvalidOperationException("Pipeline relationship part column is missing.");
                foreach (PnPRow row in table.Select($"{groupColumn}={groupId}"))
                {
                    int partRowId = Convert.ToInt32(row[partColumn], CultureInfo.InvariantCulture);
                    if (partRowId > 0)
                        members.Add(partRowId);
                }
                if (members.Count > 0)
                    return members;
            }

            foreach (PnPRelationship relationship in db.SelectRowRelationships(groupId))
            {
                PnPRelationshipType relationshipType = relationship.RelationshipType;
                List<(string, int)> roles = relationshipType.RoleTypes.Cast<PnPRoleType>()
                    .Select(role => (role.Name, relationship[role.Name]))
                    .ToList();
                members.UnionWith(WeldPipelineRelationships.Members(relationshipType.Name, roles, groupId));
            }
            if (members.Count == 0 && !allowEmpty)
                throw new InvalidOperationException(
                    $"Cannot resolve pipeline members for line group {groupId} through Plant relationships; numbering stopped.");
            return members;
        }

        /// <summary>
        /// Requires exactly one row with the PnPID, and throws for a missing table or for zero or
        /// several rows. A null value reads as "".
        /// </summary>
        static string ReadMappedValue(PnPDatabase db, string className, int rowId, string property)
        {
            PnPRow[] rows = (db.Tables[className]
                    ?? throw new InvalidOperationException("Weld table " + className + " is unavailable."))
                .Select($"PnPID={rowId}");
            if (rows.Length != 1)
                throw new InvalidOperationException($"Cannot uniquely resolve weld row {rowId}.");
            object value = rows[0][property];
            return value != null && value != DBNull.Value ? value.ToString() ?? "" : "";
        }

        // ─── Property mapping ───────────────────────────────────────────────────

        public static IReadOnlyDictionary<string, string[]> GetPropertySchema()
        {
            (edlm _, PnPDatabase db) = ResolvePipingContext()
                ?? throw new InvalidOperationException("No Piping project is loaded.");
            // Maps each table name to its sorted non-system column names, with keys compared
            // ignoring case, so a later table with a same-named key replaces the earlier one.
            SortedDictionary<string, string[]> schema = new SortedDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (PnPTable table in db.Tables)
            {
                schema[table.Name] = table.AllColumns.Cast<PnPColumn>()
                    .Where(c => !c.IsSystem)
                    .Select(c => c.Name)
                    .OrderBy(n => n)
                    .ToArray();
            }
            return schema;
        }

        /// <summary>
        /// Checks each mapping in turn and throws on the first problem. The side must be 1 or 2,
        /// every field must be filled, the source class and property must exist, and the target
        /// must be a mappable property of a weld data class. Targets must be unique across
        /// mappings, compared ignoring case.
        /// </summary>
        public static void ValidateMappings(IEnumerable<WeldPropertyMapping> mappings)
        {
            (edlm _, PnPDatabase db) = ResolvePipingContext()
                ?? throw new InvalidOperationException("No Piping project is loaded.");
            HashSet<string> targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (WeldPropertyMapping mapping in mappings)
            {
                if (mapping.Side != 1 && mapping.Side != 2)
                    throw new InvalidOperationException("Mapping side must be 1 or 2.");
                if (string.IsNullOrWhiteSpace(mapping.SourceClass) || string.IsNullOrWhiteSpace(mapping.WeldClass)
                    || string.IsNullOrWhiteSpace(mapping.SourceProperty) || string.IsNullOrWhiteSpace(mapping.WeldProperty))
                {
                    throw new InvalidOperationException("Complete all fields in every mapping row, or delete the row.");
                }

                PnPTable sourceTable = db.Tables[mapping.SourceClass]
                    ?? throw new InvalidOperationException("Unknown source class: " + mapping.SourceClass);
                if (FindColumnName(sourceTable, mapping.SourceProperty) == null)
                    throw new InvalidOperationException("Unknown source property: " + mapping.SourceClass + "." + mapping.SourceProperty);

                PnPTable weldTable = db.Tables[mapping.WeldClass]
                    ?? throw new InvalidOperationException("Unknown weld class: " + mapping.WeldClass);
                if (!IsWeldDataClass(db, mapping.WeldClass) || !CanMapProperty(weldTable, mapping.WeldProperty))
                    throw new InvalidOperationException("Target is missing or protected: " + mapping.WeldClass + "." + mapping.WeldProperty);

                if (!targets.Add(mapping.WeldClass + "." + mapping.WeldProperty))
                    throw new InvalidOperationException("Map each target weld property only once.");
            }
        }

        /// <summary>
        /// Refuses reserved names after removing spaces and underscores and lower-casing, and names
        /// starting with "PnP". It then refuses when the Piping project is missing, the column is
        /// flagged protected, or any table in the base chain marks it acquired or ISREADONLY
        /// "true". Example: "Line_Number Tag" becomes "linenumbertag" and is refused.
        /// </summary>
        static bool CanMapProperty(PnPTable table, string name)
        {
            bool reserved = Normalize(name).ToLowerInvariant() switch
            {
                "weldnumber" or "tag" or "number" or "linenumbertag" or "tagformatname"
                    or "class" or "classname" or "acpprowid" or "acquisitionproperties"
                    or "partfamilyid" or "sizerecordid" or "position" => true,
                _ => false
            };
            if (reserved || name.StartsWith("PnP", StringComparison.OrdinalIgnoreCase))
                return false;

            ppCurrentProj project = PlantApplication.CurrentProject?.ProjectParts?["Piping"];
            if (project == null)
                return false;

            PnPColumn column = table.AllColumns.Cast<PnPColumn>()
                .FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (column == null || column.IsReadOnly || column.IsExpression
                || column.IsAutogenerated || column.IsCounter || column.IsSystem)
            {
                return false;
            }

            for (PnPTable current = table; current != null; current = current.BaseTable)
            {
                if (project.IsAcquisitionProperty(current.Name, name))
                    return false;
                if (string.Equals(current.GetColumnAttribute(name, "ISREADONLY"), "true", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        // ─── Renumbering ────────────────────────────────────────────────────────

        static LockExecution ApplyRenumberPlan(
            edlm dlm,
            PnPDatabase db,
            IReadOnlyList<WeldTarget> welds,
            IReadOnlyList<WeldNumberChange> plan)
        {
            // Welds indexed by row id; every planned row must appear among the ordered welds.
            Dictionary<int, WeldTarget> targets = welds.ToDictionary(w => w.RowId);
            // Only rows whose value actually changes are written; unchanged plan rows are still
            // checked below.
            List<WeldNumberChange> changes = plan.Where(p => p.OldValue != p.NewValue).ToList();

            // Every planned row is checked for editability and for an unchanged current value
            // before any write. The first problem aborts with nothing written.
            foreach (WeldNumberChange change in plan)
            {
                WeldTarget target = targets[change.RowId];
                if (!CanEditWeldNumber(db, target.ClassName, target.WeldNumberProperty, out string reason))
                    return LockExecution.Fail($"Row {change.RowId}: {reason}. No numbers changed.");
                if (ReadProperty(dlm, db, target.ObjectId, target.RowId, target.ClassName, target.WeldNumberProperty) != change.OldValue)
                    return LockExecution.Fail($"Row {change.RowId} changed since preview; no numbers changed.");
            }

            List<WeldNumberChange> touched = new List<WeldNumberChange>();
            string failure = "";
            // All changed rows are blanked first and only then given new values. Example: in a
            // swap where row A goes 1 to 2 and row B goes 2 to 1, no moment has two rows holding
            // the same number.
            foreach (WeldNumberChange change in changes)
            {
                touched.Add(change);
                if (!SetNumber(change, "", out string error))
                {
                    failure = $"row {change.RowId}: {error}";
                    break;
                }
            }
            if (failure.Length == 0)
            {
                foreach (WeldNumberChange change in changes)
                {
                    if (!SetNumber(change, change.NewValue, out string error))
                    {
                        failure = $"row {change.RowId}: {error}";
                        break;
                    }
                }
            }
            if (failure.Length == 0)
            {
                return new LockExecution(
                    WeldLockResult.Ok($"Renumbered {changes.Count} weld(s) from the selected point in the active drawing."),
                    changes.Count > 0);
            }

            // Rollback blanks every touched row, including the one that failed, and then writes
            // back its old value. Rows that cannot be restored are listed so the drawing can be
            // checked before saving.
            List<string> restoreFailures = new List<string>();
            foreach (WeldNumberChange change in touched)
                SetNumber(change, "", out _);
            foreach (WeldNumberChange change in touched)
            {
                if (!SetNumber(change, change.OldValue, out string error))
                    restoreFailures.Add($"row {change.RowId}: {error}");
            }
            string restore = restoreFailures.Count == 0
                ? "Original numbers restored."
                : $"Could not restore {restoreFailures.Count} number(s): {string.Join("; ", restoreFailures)}. Inspect the drawing before saving.";
            // Changed is true whenever any row was touched, because even a rollback may have left
            // the drawing different.
            return new LockExecution(
                WeldLockResult.Fail("Renumbering failed: " + failure + ". " + restore),
                touched.Count > 0);

            // Writes one planned row through TrySetDrawingObjectProperty, using the weld's class
            // and property name.
            bool SetNumber(WeldNumberChange item, string value, out string problem)
            {
                WeldTarget weld = targets[item.RowId];
                return TrySetDrawingObjectProperty(
                    dlm,
                    db,
                    weld.ObjectId,
                    weld.RowId,
                    weld.ClassName,
                    weld.WeldNumberProperty,
                    value,
                    out problem);
            }
        }

        /// <summary>
        /// One weld-bearing table: its class name, its weld number column, and its line tag column,
        /// or "" when it has none.
        /// </summary>
        sealed record WeldTableInfo(PnPTable Table, string ClassName, string WeldNumberColumn, string LineTagColumn);

        /// <summary>
        /// One weld to number: its drawing object, data row, class and property name, and its port
        /// node indexes in the scan. SortDistance and SortPoint are filled by OrderWelds, and
        /// AssignedNumber by LockCore after a successful write.
        /// </summary>
        sealed class WeldTarget
        {
            public WeldTarget(
                Autodesk.AutoCAD.DatabaseServices.ObjectId objectId,
                int rowId,
                string className,
                string weldNumberProperty,
                List<int> nodeIndexes)
            {
                ObjectId = objectId;
                RowId = rowId;
                ClassName = className;
                WeldNumberProperty = weldNumberProperty;
                NodeIndexes = nodeIndexes;
            }

            public Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId { get; }
            public int RowId { get; }
            public string ClassName { get; }
            public string WeldNumberProperty { get; }
            public List<int> NodeIndexes { get; }
            public double SortDistance { get; set; }
            public Point3d SortPoint { get; set; }
            public int AssignedNumber { get; set; }
        }

        /// <summary>
        /// A pipe line found in the drawing: the object to lock from, a display label for messages,
        /// and the key used to order lines in LockAllInDrawing.
        /// </summary>
        sealed record PipelineTarget(
            Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId,
            string DisplayText,
            string SortText);

        /// <summary>
        /// Result of scanning one pipeline: port nodes whose Index values key Adjacency and
        /// WeldTarget.NodeIndexes, the port graph, and the welds found on that pipeline.
        /// </summary>
        sealed record DrawingScan(
            IReadOnlyList<PortNode> Nodes,
            Dictionary<int, List<GraphEdge>> Adjacency,
            IReadOnlyList<WeldTarget> Welds);

    }
}
