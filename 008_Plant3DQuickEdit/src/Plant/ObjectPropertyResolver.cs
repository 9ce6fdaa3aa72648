/*
 * Finds the Plant project data row behind a selected drawing object, switches to the row that is
 * meant to be edited, and returns that row's properties with their read-only, value-list and
 * acquisition details. GetActiveProjectContexts builds one context per available project part.
 * ResolveOne tries those contexts in order, then takes one of three routes: for Plant3D it may
 * redirect to a linked weld row or line group row, while for PnID it keeps the row and attaches
 * its line group as a related object. Most failures in Plant library calls are caught and become
 * -1, null, false or an empty list, so one bad lookup skips only that step. The metadata cache is
 * keyed by context and table name, so a single instance can be shared across many ResolveOne
 * calls.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;

namespace Plant3DQuickEdit.Plant
{
    /// <summary>
    /// Most lookups against the Plant data layer here catch their own exceptions and return a
    /// sentinel. The class-chain calls and the metadata cache call are not wrapped this way.
    /// </summary>
    public static class ObjectPropertyResolver
    {
        /// <summary>
        /// Walk the active project's parts and return a context for each (PnID + Plant3D).
        /// Each part is allowed to be missing (e.g. PnID-only project).
        /// </summary>
        public static List<ProjectContext> GetActiveProjectContexts()
        {
            // The list is returned even when empty, so callers never get null. This covers the
            // case of no open project.
            var list = new List<ProjectContext>();

            try
            {
                // CurrentProject or its parts may be null when no project is open. The
                // null-conditional check then returns the empty list.
                var current = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
                if (current?.ProjectParts == null) return list;

                // The order of these calls sets the order of the contexts: PnID comes before
                // Plant3D. This matters because ResolveOne takes the first context that recognises
                // the object.
                TryAddPart(current, "PnId",   ClassScope.PnID,    list);
                TryAddPart(current, "Piping", ClassScope.Plant3D, list);
            }
            catch { }

            return list;
        }

        private static void TryAddPart(
            Autodesk.ProcessPower.ProjectManager.PlantProject current,
            string partKey,
            ClassScope scope,
            List<ProjectContext> list)
        {
            try
            {
                // A part that is missing, whether it comes back null or the lookup throws, leaves
                // the list unchanged. A PnID-only project therefore yields a single context.
                var part = current.ProjectParts?[partKey];
                if (part == null) return;

                var dlm = part.DataLinksManager;
                var db  = dlm.GetPnPDatabase();
                // A context is added only after both the links manager and its database have been
                // obtained without throwing.
                list.Add(new ProjectContext(scope, part, dlm, db));
            }
            catch { }
        }

        /// <summary>Resolve a single ObjectId against the supplied project contexts.</summary>
        public static ResolvedObject ResolveOne(ObjectId id, IReadOnlyList<ProjectContext> contexts)
        {
            // This public overload creates a fresh cache on every call, so column metadata is not
            // reused between calls. To share metadata across a batch, use the internal overload
            // with one cache.
            return ResolveOne(id, contexts, new PropertyMetadataCache());
        }

        internal static ResolvedObject ResolveOne(
            ObjectId id,
            IReadOnlyList<ProjectContext> contexts,
            PropertyMetadataCache metadataCache)
        {
            // Null and -1 act as sentinels meaning no context has yet recognised the object.
            ProjectContext ctx = null;
            int rowId = -1;

            // First context that knows this object wins.
            foreach (var c in contexts)
            {
                try
                {
                    // A result of -1, or an exception, means this context has no row for the
                    // object, and the loop moves on to the next context.
                    int candidate = c.Dlm.FindAcPpRowId(id);
                    if (candidate != -1) { ctx = c; rowId = candidate; break; }
                }
                catch { /* try next context */ }
            }

            // Objects with no data row in any context produce null rather than a ResolvedObject.
            if (ctx == null || rowId == -1) return null;

            string sourceClassName;
            // This is the class of the row linked directly to the object. If it cannot be read,
            // the whole resolution is abandoned.
            try { sourceClassName = ctx.Dlm.GetObjectClassname(rowId); }
            catch { return null; }

            var relatedObjects = new List<ResolvedRelatedObject>();
            // PnID rows are edited as they are. Plant3D rows may be redirected to a weld row or
            // line group row; when no redirect applies, the original row is kept.
            int resolvedRowId = ctx.Scope == ClassScope.PnID
                ? rowId
                : ResolveEditableRowId(ctx, id, rowId, sourceClassName);

            string className = sourceClassName;
            // When the class lookup for the redirected row fails, both the row id and the class
            // name fall back to the source row. This keeps them consistent with each other.
            if (resolvedRowId != rowId)
            {
                try { className = ctx.Dlm.GetObjectClassname(resolvedRowId); }
                catch { resolvedRowId = rowId; className = sourceClassName; }
            }

            PnPTable table = null;
            // The table is looked up by the class name. A missing table, or an indexer that
            // throws, yields null for the whole object.
            try { table = ctx.Db.Tables[className]; } catch { }
            if (table == null) return null;

            // The directly linked row is read through the object's data link. A redirected row is
            // read from its class table by PnPID instead.
            var rawProps = resolvedRowId == rowId
                ? ReadObjectProperties(ctx.Dlm, id)
                : ReadRowProperties(table, resolvedRowId);

            // Null is returned when no raw properties were read. The resulting dictionary can
            // still be empty if every column is system-managed.
            if (rawProps.Count == 0) return null;

            var stateDict =
                BuildPropertyStates(ctx, table, resolvedRowId, rawProps, metadataCache);

            // A Plant3D redirect hides the segment's own row, so that row is attached separately.
            // This happens only when the source class is a line segment; a weld redirect from a
            // non-line class attaches nothing.
            if (ctx.Scope == ClassScope.Plant3D && resolvedRowId != rowId)
            {
                var relatedSourceLine =
                    ResolveRelatedSourceLine(ctx, id, rowId, sourceClassName, metadataCache);
                if (relatedSourceLine != null)
                    relatedObjects.Add(relatedSourceLine);
            }

            // PnID selections often bind to the visible line segment, while the editable group data
            // stays on the line group row.
            if (ctx.Scope == ClassScope.PnID)
            {
                // The attached line group is found from the source row. It is null when the
                // selection is not a line segment or when no group is linked.
                var relatedLineGroup =
                    ResolveRelatedLineGroup(ctx, id, rowId, sourceClassName, metadataCache);
                if (relatedLineGroup != null)
                    relatedObjects.Add(relatedLineGroup);
            }

            // SourceRowId receives the row found for the object, and RowId receives the row whose
            // properties were read.
            return new ResolvedObject(
                id, ctx, rowId, resolvedRowId, className,
                stateDict, relatedObjects);
        }

        private static Dictionary<string, PropertyState> BuildPropertyStates(
            ProjectContext ctx,
            PnPTable table,
            int rowId,
            IEnumerable<KeyValuePair<string, string>> rawProps,
            PropertyMetadataCache metadataCache)
        {
            // Names are compared case-insensitively. If two raw names differ only in case, the
            // later one overwrites the earlier.
            var state = new Dictionary<string, PropertyState>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var kv in rawProps)
            {
                string name = kv.Key;
                // System-managed columns are dropped here. This is why a non-empty raw list can
                // still produce an empty state.
                if (ColumnPolicy.SystemManagedColumns.Contains(name)) continue;

                // Metadata is computed once per context, table and property, then reused from the
                // cache.
                var metadata = metadataCache.Get(ctx, table, name);
                var roReason = metadata.ReadOnlyReason;
                string acquiredFrom = null;
                bool isAcquired    = false;
                bool isOverridden  = false;
                bool canOverride   = false;

                // Only properties whose read-only reason is acquisition get inheritance flags. All other properties keep IsAcquired, IsOverridden and
                // CanOverrideAcquisition false and AcquiredFromClass null.
                if (roReason != null && roReason.Kind == ReadOnlyKind.Acquired)
                {
                    acquiredFrom = roReason.SourceClass;
                    // The status is null when the acquisition lookup throws.
                    var acqStatus = GetAcquisitionStatus(ctx.Project, rowId, name);

                    // Worked cases: AcquiredOverride gives overridden=true, acquired=false,
                    // canOverride=false. Overridden gives acquired=true and canOverride=false.
                    // Null or any other status gives acquired=true and canOverride=true.
                    isOverridden = acqStatus == Autodesk.ProcessPower.ProjectManager.AcquisitionStatus.AcquiredOverride;
                    isAcquired = !isOverridden;
                    canOverride = !isOverridden &&
                                  acqStatus != Autodesk.ProcessPower.ProjectManager.AcquisitionStatus.Overridden;
                }

                state[name] = new PropertyState
                {
                    Name             = name,
                    Value            = kv.Value ?? "",
                    IsAcquired       = isAcquired,
                    IsOverridden     = isOverridden,
                    CanOverrideAcquisition = canOverride,
                    AcquiredFromClass = acquiredFrom,
                    ReadOnly         = roReason,
                    ValueList        = metadata.ValueList
                };
            }

            return state;
        }

        private static Autodesk.ProcessPower.ProjectManager.AcquisitionStatus? GetAcquisitionStatus(
            Autodesk.ProcessPower.ProjectManager.Project project,
            int rowId,
            string propertyName)
        {
            try
            {
                // This wrapper turns any exception from the project lookup into null, which
                // BuildPropertyStates treats as an ordinary, non-overridden status.
                return project.GetAcquisitionStatus(rowId, propertyName);
            }
            catch
            {
                return null;
            }
        }

        private static List<KeyValuePair<string, string>> ReadObjectProperties(
            Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
            ObjectId id)
        {
            // A null result or an exception becomes an empty list. ResolveOne then returns null
            // for the object.
            try { return dlm.GetAllProperties(id, true) ?? new List<KeyValuePair<string, string>>(); }
            catch { return new List<KeyValuePair<string, string>>(); }
        }

        private static List<KeyValuePair<string, string>> ReadRowProperties(PnPTable table, int rowId)
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                // The row is found by filtering on PnPID, and only the first matching row is used.
                var rows = table.Select("PnPID=" + rowId);
                if (rows.Length == 0) return list;
                var row = rows[0];

                // Every column is listed, including system-managed ones, which are filtered out
                // later. A column whose value is null, DBNull or unreadable is still added with an
                // empty string, so one bad column does not drop the row.
                foreach (PnPColumn col in table.AllColumns)
                {
                    string val = "";
                    try
                    {
                        var v = row[col.Name];
                        val = (v != null && v != System.DBNull.Value) ? (v.ToString() ?? "") : "";
                    }
                    catch { }
                    list.Add(new KeyValuePair<string, string>(col.Name, val));
                }
            }
            catch { }
            return list;
        }

        private static int ResolveEditableRowId(
            ProjectContext ctx,
            ObjectId objectId,
            int rowId,
            string className)
        {
            // The chain is a list of class names tied to this class in this scope. It is matched
            // case-insensitively against fixed names below.
            var chain = ClassMembershipResolver.GetChain(className, ctx.Scope);

            // Weld data takes priority over line groups. The helper returns -1 outside Plant3D or
            // when no weld row is found.
            int weldRowId = ResolveWeldDataRowId(ctx, rowId, className);
            if (weldRowId > 0) return weldRowId;

            // Classes that are not line segments keep their own row.
            if (!IsLineSegmentClass(className, chain)) return rowId;

            if (ctx.Scope == ClassScope.Plant3D)
            {
                try
                {
                    // For Plant3D, a line group id is derived from the object id. It is used only
                    // if that row really belongs to P3dLineGroup; otherwise the next strategy
                    // runs.
                    int directLineGroupId =
                        Autodesk.ProcessPower.PnP3dTagUtil.PnP3dTagFormat.lineGroupIdFromObjId(objectId);
                    if (IsRowOfClass(ctx.Dlm, directLineGroupId, "P3dLineGroup"))
                        return directLineGroupId;
                }
                catch { }
            }

            // Signal-line segments are looked up through the signal line group relationship table
            // first.
            if (chain.Contains("SignalLines", System.StringComparer.OrdinalIgnoreCase))
            {
                int signalGroupId = FindRelatedRowByRelationshipTable(
                    ctx.Dlm,
                    rowId,
                    "SignalLineGroupRelationship",
                    "SignalLine",
                    "SignalLineGroup");
                if (signalGroupId >= 0) return signalGroupId;
            }

            // Pipe-like segments are looked up through the pipe line group relationship table. A
            // result of 0 or more is accepted.
            if (chain.Contains("PipeLines", System.StringComparer.OrdinalIgnoreCase) ||
                chain.Contains("Line", System.StringComparer.OrdinalIgnoreCase) ||
                chain.Contains("Lines", System.StringComparer.OrdinalIgnoreCase))
            {
                int pipeGroupId = FindRelatedRowByRelationshipTable(
                    ctx.Dlm,
                    rowId,
                    "PipeLineGroupRelationship",
                    "PipeLine",
                    "PipeLineGroup");
                if (pipeGroupId >= 0) return pipeGroupId;
            }

            // As a fallback, the generic related rows are checked for PipeLineGroup, then
            // SignalLineGroup, then P3dLineGroup. The first hit wins.
            int linked = FindRelatedRowOfClass(ctx.Dlm, rowId, "PipeLineGroup");
            if (linked >= 0) return linked;

            linked = FindRelatedRowOfClass(ctx.Dlm, rowId, "SignalLineGroup");
            if (linked >= 0) return linked;

            linked = FindRelatedRowOfClass(ctx.Dlm, rowId, "P3dLineGroup");
            if (linked >= 0) return linked;

            // If no group is found, the segment row itself stays the editable row.
            return rowId;
        }

        private static int ResolveWeldDataRowId(ProjectContext ctx, int rowId, string className)
        {
            // Weld redirection applies only in Plant3D scope, so PnID always gets -1.
            if (ctx.Scope != ClassScope.Plant3D) return -1;

            // A row that is already a weld class is edited directly.
            if (IsWeldDataClass(className)) return rowId;

            // Links through shared drawing handles are tried first. The relationship model is used
            // only when those yield no positive row.
            int linked = FindLinkedWeldRow(ctx, rowId);
            if (linked > 0) return linked;

            return FindRelatedWeldRow(ctx, rowId);
        }

        private static int FindLinkedWeldRow(ProjectContext ctx, int rowId)
        {
            var candidates = new List<(int rowId, string className)>();

            try
            {
                // Without the PnPDataLinks table there is no way to find co-linked rows, so -1 is
                // returned.
                var dataLinks = ctx.Db.Tables["PnPDataLinks"];
                if (dataLinks == null) return -1;

                // Each data-link entry for this row gives a drawing handle triple. Any other entry
                // with the same triple is linked to the same drawing object. A missing value
                // becomes -1 inside the filter.
                var sourceRows = dataLinks.Select($"RowId={rowId}");
                foreach (var sourceRow in sourceRows)
                {
                    long dwgHandleHigh = ReadLong(sourceRow, "DwgHandleHigh");
                    long dwgHandleLow = ReadLong(sourceRow, "DwgHandleLow");
                    long dwgId = ReadLong(sourceRow, "DwgId");

                    var linkedRows = dataLinks.Select(
                        $"DwgHandleHigh={dwgHandleHigh} AND DwgHandleLow={dwgHandleLow} AND DwgId={dwgId}");
                    foreach (var linkedRow in linkedRows)
                    {
                        int linkedRowId = (int)ReadLong(linkedRow, "RowId");
                        // The row itself and non-positive ids are skipped, so a row never
                        // redirects to itself.
                        if (linkedRowId <= 0 || linkedRowId == rowId) continue;

                        var linkedClassName = ReadString(linkedRow, "RowClassName") ?? "";
                        if (IsWeldDataClass(linkedClassName))
                            candidates.Add((linkedRowId, linkedClassName));
                    }
                }
            }
            catch { }

            // Candidates collected before an exception are still ranked. Example: (12,"TapWeld"),
            // (8,"Weld") and (15,"Butt Weld") get keys 1, 2 and 0, so row 15 wins. Equal keys fall
            // back to the lowest row id, and an empty list gives -1.
            return candidates
                .OrderBy(c => WeldClassSortKey(c.className))
                .ThenBy(c => c.rowId)
                .Select(c => c.rowId)
                .FirstOrDefault(-1);
        }

        private static int FindRelatedWeldRow(ProjectContext ctx, int rowId)
        {
            try
            {
                // Every role value of every relationship on the row counts as a candidate. This
                // finds welds that share no drawing handle with the row.
                var relationships = ctx.Db.SelectRowRelationships(rowId);
                if (relationships == null) return -1;

                var candidates = new List<(int rowId, string className)>();

                foreach (var relationship in relationships)
                {
                    PnPRelationshipType relationshipType = null;
                    try { relationshipType = relationship.RelationshipType; }
                    catch { }
                    if (relationshipType == null) continue;

                    foreach (PnPRoleType role in relationshipType.RoleTypes)
                    {
                        int targetRowId = ReadRelationshipRoleValue(relationship, role.Name);
                        // A role that cannot be read gives -1 and is skipped, as is a role
                        // pointing back at the row itself.
                        if (targetRowId <= 0 || targetRowId == rowId) continue;

                        string targetClassName;
                        try { targetClassName = ctx.Dlm.GetObjectClassname(targetRowId); }
                        catch { continue; }

                        if (IsWeldDataClass(targetClassName))
                            candidates.Add((targetRowId, targetClassName));
                    }
                }

                // Ranking matches FindLinkedWeldRow: butt welds first, then tap welds, then
                // others, with the lowest row id breaking ties.
                return candidates
                    .OrderBy(c => WeldClassSortKey(c.className))
                    .ThenBy(c => c.rowId)
                    .Select(c => c.rowId)
                    .FirstOrDefault(-1);
            }
            catch { }

            return -1;
        }

        private static bool IsWeldDataClass(string className)
        {
            // After normalisation, any class whose name contains "weld" qualifies. For example,
            // "Pipe_Weld" becomes "pipeweld" and matches.
            var normalized = NormalizeClassName(className);
            return normalized.Contains("weld");
        }

        private static int WeldClassSortKey(string className)
        {
            // Ranks butt welds 0, tap welds 1 and every other weld class 2. Only exact normalised
            // names get the lower keys.
            var normalized = NormalizeClassName(className);
            if (normalized == "buttweld") return 0;
            if (normalized == "tapweld") return 1;
            return 2;
        }

        private static ResolvedRelatedObject ResolveRelatedSourceLine(
            ProjectContext ctx,
            ObjectId objectId,
            int sourceRowId,
            string sourceClassName,
            PropertyMetadataCache metadataCache)
        {
            var chain = ClassMembershipResolver.GetChain(sourceClassName, ctx.Scope);
            // Only line-segment sources produce this entry. Other classes return null.
            if (!IsLineSegmentClass(sourceClassName, chain)) return null;

            PnPTable table = null;
            try { table = ctx.Db.Tables[sourceClassName]; } catch { }
            if (table == null) return null;

            // The segment row is read from its own table because the main result shows the
            // redirected row.
            var rawProps = ReadRowProperties(table, sourceRowId);
            if (rawProps.Count == 0) return null;

            // The header is chosen from the chain entries only. Any pipe-like entry gives "Pipe";
            // everything else gives "Line Segment".
            string header =
                chain.Contains("Pipe", System.StringComparer.OrdinalIgnoreCase) ||
                chain.Contains("Pipes", System.StringComparer.OrdinalIgnoreCase) ||
                chain.Contains("PipeLineSegment", System.StringComparer.OrdinalIgnoreCase) ||
                chain.Contains("P3dLineSegment", System.StringComparer.OrdinalIgnoreCase)
                    ? "Pipe"
                    : "Line Segment";

            // The same id is passed as both SourceRowId and RowId because this entry is the source
            // row itself.
            return new ResolvedRelatedObject(
                objectId,
                sourceRowId,
                sourceRowId,
                sourceClassName,
                ctx.Scope,
                header,
                ctx.Dlm,
                BuildPropertyStates(ctx, table, sourceRowId, rawProps, metadataCache));
        }

        private static ResolvedRelatedObject ResolveRelatedLineGroup(
            ProjectContext ctx,
            ObjectId objectId,
            int rowId,
            string className,
            PropertyMetadataCache metadataCache)
        {
            var chain = ClassMembershipResolver.GetChain(className, ctx.Scope);
            if (!IsLineSegmentClass(className, chain)) return null;

            // Signal-line segments look for SignalLineGroup; every other line segment looks for
            // PipeLineGroup.
            string[] groupClassNames = chain.Contains("SignalLines", System.StringComparer.OrdinalIgnoreCase)
                ? new[] { "SignalLineGroup" }
                : new[] { "PipeLineGroup" };

            // Lookups run in this order: the relationship model, then the signal relationship
            // table (for signal groups only), then the pipe relationship table, then the generic
            // related rows. Each runs only if the previous one gave a negative result.
            int relatedRowId = FindRelatedRowByRelationshipModel(ctx, rowId, groupClassNames);
            if (relatedRowId < 0 && groupClassNames.Contains("SignalLineGroup", System.StringComparer.OrdinalIgnoreCase))
            {
                relatedRowId = FindRelatedRowByRelationshipTable(
                    ctx.Dlm,
                    rowId,
                    "SignalLineGroupRelationship",
                    "SignalLine",
                    "SignalLineGroup");
            }
            if (relatedRowId < 0)
            {
                // The pipe relationship table is also tried for signal lines once the signal
                // lookups have failed.
                relatedRowId = FindRelatedRowByRelationshipTable(
                    ctx.Dlm,
                    rowId,
                    "PipeLineGroupRelationship",
                    "PipeLine",
                    "PipeLineGroup");
            }
            if (relatedRowId < 0)
            {
                foreach (var groupClassName in groupClassNames)
                {
                    relatedRowId = FindRelatedRowOfClass(ctx.Dlm, rowId, groupClassName);
                    if (relatedRowId >= 0) break;
                }
            }
            if (relatedRowId < 0) return null;

            string relatedClassName;
            try { relatedClassName = ctx.Dlm.GetObjectClassname(relatedRowId); }
            catch { return null; }

            PnPTable table = null;
            try { table = ctx.Db.Tables[relatedClassName]; } catch { }
            if (table == null) return null;

            var rawProps = ReadRowProperties(table, relatedRowId);
            if (rawProps.Count == 0) return null;

            // The header comes from the class of the row actually found, not from the class that
            // was requested.
            string header = IsRowOfClass(ctx.Dlm, relatedRowId, "SignalLineGroup")
                ? "Signal Line Group"
                : "Pipeline Group";
            // SourceRowId is the segment row and RowId is the group row whose properties are
            // included.
            return new ResolvedRelatedObject(
                objectId,
                rowId,
                relatedRowId,
                relatedClassName,
                ctx.Scope,
                header,
                ctx.Dlm,
                BuildPropertyStates(ctx, table, relatedRowId, rawProps, metadataCache));
        }

        /// <summary>
        /// Returns the first role value, in relationship order, whose row belongs to any of the
        /// target classes. Self references and non-positive values are skipped, and the result is
        /// -1 when nothing matches or an exception occurs.
        /// </summary>
        private static int FindRelatedRowByRelationshipModel(
            ProjectContext ctx,
            int sourceRowId,
            IReadOnlyList<string> targetClassNames)
        {
            try
            {
                var relationships = ctx.Db.SelectRowRelationships(sourceRowId);
                if (relationships == null) return -1;

                foreach (var relationship in relationships)
                {
                    PnPRelationshipType relationshipType = null;
                    try { relationshipType = relationship.RelationshipType; }
                    catch { }
                    if (relationshipType == null) continue;

                    foreach (PnPRoleType role in relationshipType.RoleTypes)
                    {
                        int targetRowId = ReadRelationshipRoleValue(relationship, role.Name);
                        if (targetRowId <= 0 || targetRowId == sourceRowId) continue;

                        foreach (var targetClassName in targetClassNames)
                        {
                            if (IsRowOfClass(ctx.Dlm, targetRowId, targetClassName))
                                return targetRowId;
                        }
                    }
                }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// A match on the class name itself or on any chain entry counts, case-insensitively.
        /// "Primary" and "Secondary" are included alongside the line and pipe names.
        /// </summary>
        private static bool IsLineSegmentClass(string className, IReadOnlyList<string> chain)
        {
            var lineSegmentClasses = new[]
            {
                "Line", "Lines",
                "PipeLine", "PipeLines",
                "PipeLineSegment", "PipeLineSegments",
                "SignalLine", "SignalLines",
                "Primary", "Secondary",
                "Pipe", "Pipes", "PipeSegment", "PipeSegments", "P3dLineSegment", "P3dLineSegments"
            };

            if (lineSegmentClasses.Contains(className, System.StringComparer.OrdinalIgnoreCase)) return true;

            return chain.Any(c => lineSegmentClasses.Contains(c, System.StringComparer.OrdinalIgnoreCase));
        }

        private static int FindRelatedRowOfClass(
            Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
            int rowId,
            string targetClassName)
        {
            try
            {
                // The first related row of the target class is returned, skipping the row itself.
                // A null list or an exception gives -1.
                var relatedRowIds = dlm.GetRelatedRowIds(rowId);
                if (relatedRowIds == null) return -1;

                foreach (int relatedRowId in relatedRowIds)
                {
                    if (relatedRowId == rowId) continue;
                    if (IsRowOfClass(dlm, relatedRowId, targetClassName))
                        return relatedRowId;
                }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// The source role column is searched first and the target role value is returned; if that
        /// finds nothing, the lookup runs in reverse. Example: with a row PipeLine=42 and
        /// PipeLineGroup=7, rowId 42 gives 7 and rowId 7 gives 42. Unlike the weld lookups, 0 is
        /// accepted here.
        /// </summary>
        private static int FindRelatedRowByRelationshipTable(
            Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
            int rowId,
            string relationshipType,
            string sourceRole,
            string targetRole)
        {
            try
            {
                // The database is fetched again from the manager, and a missing relationship table
                // gives -1.
                var relationshipTable = dlm.GetPnPDatabase()?.Tables[relationshipType];
                if (relationshipTable == null) return -1;

                PnPRow[] rows = null;
                // A Select that throws is treated the same as one that returns no rows.
                try { rows = relationshipTable.Select($"{sourceRole}={rowId}"); }
                catch { }
                if (rows == null || rows.Length == 0)
                {
                    try { rows = relationshipTable.Select($"{targetRole}={rowId}"); }
                    catch { }
                    if (rows == null || rows.Length == 0) return -1;

                    foreach (var row in rows)
                    {
                        int candidate = ReadInt(row, sourceRole);
                        if (candidate >= 0 && candidate != rowId) return candidate;
                    }
                    return -1;
                }

                foreach (var row in rows)
                {
                    int candidate = ReadInt(row, targetRole);
                    if (candidate >= 0 && candidate != rowId) return candidate;
                }
            }
            catch { }

            return -1;
        }

        private static bool IsRowOfClass(
            Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
            int rowId,
            string targetClassName)
        {
            // Negative ids are rejected before any lookup, which is why callers can pass -1
            // straight through.
            if (rowId < 0) return false;

            try
            {
                string rowClassName = dlm.GetObjectClassname(rowId);
                if (string.IsNullOrWhiteSpace(rowClassName)) return false;
                if (string.Equals(rowClassName, targetClassName, System.StringComparison.OrdinalIgnoreCase))
                    return true;

                // Both the PnID and the Plant3D chains are checked, whatever the caller's scope,
                // so one call covers classes from either part.
                return ClassMembershipResolver.GetChain(rowClassName, ClassScope.PnID)
                    .Concat(ClassMembershipResolver.GetChain(rowClassName, ClassScope.Plant3D))
                    .Contains(targetClassName, System.StringComparer.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Converts a cell to an int. An int is returned as is, a long is narrowed only if it fits,
        /// and anything else is parsed from its text. Null, DBNull, a failed parse or an exception
        /// gives -1; for example, a long of 3000000000 does not fit and fails to parse, so it gives
        /// -1.
        /// </summary>
        private static int ReadInt(PnPRow row, string columnName)
        {
            try
            {
                object value = row[columnName];
                if (value == null || value == System.DBNull.Value) return -1;
                if (value is int intValue) return intValue;

                if (value is long longValue &&
                    longValue <= int.MaxValue &&
                    longValue >= int.MinValue)
                {
                    return (int)longValue;
                }

                return int.TryParse(value.ToString(), out int parsed) ? parsed : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Accepts a long or an int directly and otherwise parses the text. Null, DBNull, a failed
        /// parse or an exception gives -1.
        /// </summary>
        private static long ReadLong(PnPRow row, string columnName)
        {
            try
            {
                object value = row[columnName];
                if (value == null || value == System.DBNull.Value) return -1L;
                if (value is long longValue) return longValue;
                if (value is int intValue) return intValue;

                return long.TryParse(value.ToString(), out long parsed) ? parsed : -1L;
            }
            catch { return -1L; }
        }

        private static string ReadString(PnPRow row, string columnName)
        {
            try
            {
                object value = row[columnName];
                // Null and DBNull both become null. Callers using this for class names substitute
                // an empty string.
                return value == null || value == System.DBNull.Value ? null : value.ToString();
            }
            catch { return null; }
        }

        private static int ReadRelationshipRoleValue(PnPRelationship relationship, string roleName)
        {
            // The relationship indexer yields an int row id for the role. Any exception becomes
            // -1, which callers skip.
            try { return relationship[roleName]; }
            catch { return -1; }
        }

        private static string NormalizeClassName(string value)
        {
            // Keeps only letters and digits, in lower case. For example, "Butt_Weld" becomes
            // "buttweld", and null becomes an empty string.
            return new string((value ?? "")
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        }

        /// <summary>
        /// Column metadata is cached per (context, table name) and then per property name,
        /// case-insensitively. Entries are never removed, so results reflect the metadata as it was
        /// first read for the life of the instance.
        /// </summary>
        internal sealed class PropertyMetadataCache
        {
            private readonly Dictionary<(ProjectContext, string), Dictionary<string, (ReadOnlyReason ReadOnlyReason, IReadOnlyList<string> ValueList)>>
                _classes = new();

            internal (ReadOnlyReason ReadOnlyReason, IReadOnlyList<string> ValueList) Get(
                ProjectContext context,
                PnPTable table,
                string propertyName)
            {
                // The table key is its Name. Two tables with the same name under the same context
                // share one entry.
                var key = (context, table.Name);
                if (!_classes.TryGetValue(key, out var propertyCache))
                    _classes[key] = propertyCache =
                        new Dictionary<string, (ReadOnlyReason ReadOnlyReason, IReadOnlyList<string> ValueList)>(
                            System.StringComparer.OrdinalIgnoreCase);

                if (propertyCache.TryGetValue(propertyName, out var cached))
                    return cached;

                // The read-only reason is computed once here, and BuildPropertyStates reuses it
                // for its acquisition flags.
                var roReason = ColumnPolicy.GetReadOnlyReason(context.Project, table, propertyName);
                // A value list is fetched only for editable properties, acquired properties and
                // AttributeReadOnly properties. Every other read-only kind caches a null list.
                var valueList = roReason == null || roReason.Kind == ReadOnlyKind.Acquired ||
                    roReason.Kind == ReadOnlyKind.AttributeReadOnly
                        ? ValueListResolver.GetValueList(context.Db, table, propertyName)
                        : null;

                cached = (roReason, valueList);
                propertyCache[propertyName] = cached;
                return cached;
            }
        }
    }

    /// <summary>One selected object's resolved state.</summary>
    public sealed class ResolvedObject
    {
        public ObjectId ObjectId { get; }
        public ProjectContext Context { get; }
        /// <summary>
        /// SourceRowId is the row linked to the selected object. RowId is the row whose properties
        /// are held, which may be a weld row or line group row.
        /// </summary>
        public int SourceRowId { get; }
        public int RowId { get; }
        public string ClassName { get; }
        /// <summary>
        /// Keyed case-insensitively by property name, with system-managed columns already removed.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, Plant.PropertyState> Properties { get; }
        public System.Collections.Generic.IReadOnlyList<ResolvedRelatedObject> RelatedObjects { get; }

        public ResolvedObject(
            ObjectId id, ProjectContext context,
            int sourceRowId, int rowId, string className,
            System.Collections.Generic.Dictionary<string, Plant.PropertyState> properties,
            System.Collections.Generic.IReadOnlyList<ResolvedRelatedObject> relatedObjects)
        {
            ObjectId       = id;
            Context        = context;
            SourceRowId    = sourceRowId;
            RowId          = rowId;
            ClassName      = className;
            Properties     = properties;
            RelatedObjects = relatedObjects;
        }
    }

    /// <summary>
    /// Keeps the Scope and links manager of the context it came from. OwnerObjectId is the selected
    /// object that led to this row.
    /// </summary>
    public sealed class ResolvedRelatedObject
    {
        public ObjectId OwnerObjectId { get; }
        public int SourceRowId { get; }
        public int RowId { get; }
        public string ClassName { get; }
        public ClassScope Scope { get; }
        /// <summary>
        /// In this resolver, Header is set to "Pipe", "Line Segment", "Signal Line Group" or
        /// "Pipeline Group".
        /// </summary>
        public string Header { get; }
        public Autodesk.ProcessPower.DataLinks.DataLinksManager Dlm { get; }
        public System.Collections.Generic.Dictionary<string, PropertyState> Properties { get; }

        public ResolvedRelatedObject(
            ObjectId ownerObjectId,
            int sourceRowId,
            int rowId,
            string className,
            ClassScope scope,
            string header,
            Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
            System.Collections.Generic.Dictionary<string, PropertyState> properties)
        {
            OwnerObjectId = ownerObjectId;
            SourceRowId = sourceRowId;
            RowId = rowId;
            ClassName = className;
            Scope = scope;
            Header = header;
            Dlm = dlm;
            Properties = properties;
        }
    }
}
