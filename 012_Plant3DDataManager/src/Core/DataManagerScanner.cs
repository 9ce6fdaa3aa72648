/*
 * Finds the P&ID and 3D piping parts of the current Plant project and loads their database rows
 * into one flat result, where each row carries its values, per-column edit access and affected
 * drawings. GetAvailableContexts builds one ProjectPartContext per reachable part. LoadAsync then
 * reads the drawing table, narrows it to the active drawing when asked, walks PnPDataLinks to turn
 * each linked object row into a DataManagerRow, and appends pipeline group rows whose drawings
 * come from a prebuilt reference index or per-group relationship queries. Each load creates its
 * own caches, field statistics and origin paths, which the helpers share, and
 * CompleteResultMetadata runs last to order fields, families and classes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DDataManager.Models;
using Plant3DQuickEdit.Plant;
using PlantApp = Autodesk.ProcessPower.PlantInstance.PlantApplication;

namespace Plant3DDataManager.Core;

/// <summary>
/// Holds no static state, so separate loads share nothing except the Plant project objects they
/// read.
/// </summary>
internal static class DataManagerScanner
{
    /// <summary>
    /// Returns P&amp;ID before 3D. With pipelineGroupsOnly it returns only the group scopes. A part
    /// that cannot be opened is left out, and an exception part-way keeps the contexts already
    /// added, so the list can be empty or partial but is never null.
    /// </summary>
    public static IReadOnlyList<ProjectPartContext> GetAvailableContexts(bool pipelineGroupsOnly = false)
    {
        var contexts = new List<ProjectPartContext>();
        try
        {
            var current = PlantApp.CurrentProject;
            // Without a loaded project there are no parts, so the caller gets an empty list rather
            // than an exception.
            if (current?.ProjectParts == null) return contexts;

            // The group scopes reuse the part keys "PnId" and "Piping", so a group context and a
            // plain context for the same part point at the same database and differ only in Scope.
            if (pipelineGroupsOnly)
            {
                TryAddContext(current, ProjectScope.PnIdPipelineGroups, "PnId", "P&ID Pipeline Groups", contexts);
                TryAddContext(current, ProjectScope.PipingPipelineGroups, "Piping", "3D Pipeline Groups", contexts);
                return contexts;
            }

            TryAddContext(current, ProjectScope.PnId, "PnId", "P&ID", contexts);
            TryAddContext(current, ProjectScope.Piping, "Piping", "3D Piping", contexts);
        }
        catch
        {
            // Plant project can be unavailable before a project is loaded.
        }

        return contexts;
    }

    /// <summary>
    /// Tries three checks in order: any Plant-linked object in the drawing, then the drawing's path
    /// in a part's drawing table, then the only available part. For example, if only the 3D part
    /// opens and neither check matches, Piping is returned; with both parts open and no match, the
    /// result is null.
    /// </summary>
    public static ProjectScope? ResolveProjectScopeForDocument(Document doc)
    {
        if (doc == null) return null;

        // Uses the plain contexts, so the answer is only ever PnId or Piping, never a group scope.
        var contexts = GetAvailableContexts();
        if (contexts.Count == 0) return null;

        var scopeByLinkedObjects = ResolveScopeByLinkedObjects(doc, contexts);
        if (scopeByLinkedObjects != null) return scopeByLinkedObjects;

        var scopeByDrawingPath = ResolveScopeByDrawingPath(doc, contexts);
        if (scopeByDrawingPath != null) return scopeByDrawingPath;

        return contexts.Count == 1 ? contexts[0].Scope : null;
    }

    /// <summary>
    /// Convenience overload with defaults: full project, no active document, no progress, no class
    /// filter.
    /// </summary>
    public static DataManagerResult Load(
        ProjectPartContext context,
        DataManagerLoadScope loadScope = DataManagerLoadScope.FullProject,
        Document? currentDocument = null,
        Action<DataManagerLoadProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        return Load(context, loadScope, currentDocument, progress, cancellationToken, null);
    }

    /// <summary>
    /// Blocks the calling thread until LoadAsync finishes. No checkpoint is passed, so the async
    /// method never yields on purpose, and GetAwaiter().GetResult() rethrows the original
    /// exception, including OperationCanceledException, rather than an AggregateException.
    /// </summary>
    public static DataManagerResult Load(
        ProjectPartContext context,
        DataManagerLoadScope loadScope,
        Document? currentDocument,
        Action<DataManagerLoadProgress>? progress,
        System.Threading.CancellationToken cancellationToken,
        IReadOnlySet<string>? classFilter)
    {
        return LoadAsync(
            context,
            loadScope,
            currentDocument,
            progress,
            cancellationToken,
            classFilter).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Cancellation is checked and the optional checkpoint is awaited between phases and once per
    /// data link or row, so the caller can yield or stop at each of those points. A canceled load
    /// throws instead of returning a partial result. Group scopes take a separate path; all other
    /// scopes walk PnPDataLinks and then append pipeline groups into the same result.
    /// </summary>
    public static async System.Threading.Tasks.Task<DataManagerResult> LoadAsync(
        ProjectPartContext context,
        DataManagerLoadScope loadScope,
        Document? currentDocument,
        Action<DataManagerLoadProgress>? progress,
        System.Threading.CancellationToken cancellationToken,
        IReadOnlySet<string>? classFilter,
        Func<System.Threading.Tasks.Task>? checkpoint = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();

        // One snapshot serves the whole load (class rows, data links, group tables and
        // relationships) and is disposed when this method returns, so nothing read through it
        // outlives the call.
        using var snapshot = new DataManagerReadSnapshot(cancellationToken);
        ReportProgress(progress, "Preparing project data", 0, 0, context.DisplayName);
        // Group scopes skip the data-link walk entirely and load only group tables.
        if (context.Scope.IsPipelineGroupScope())
        {
            return await LoadPipelineGroupsAsync(
                context,
                snapshot,
                loadScope,
                currentDocument,
                progress,
                cancellationToken,
                classFilter,
                checkpoint);
        }

        var result = new DataManagerResult();
        ReportProgress(progress, "Loading drawings", 0, 0, context.DisplayName);
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();
        var drawings = LoadDrawings(context.Database);
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();
        // Null means no drawing filter. An empty set means current-drawing mode found no match and
        // has already added a warning, so the result returns with warnings and without rows or
        // field metadata.
        var visibleDrawingIds = ResolveVisibleDrawingIds(context, drawings, loadScope, currentDocument, result);
        if (visibleDrawingIds != null && visibleDrawingIds.Count == 0) return result;

        ReportProgress(progress, "Reading data links", 0, 0, context.DisplayName);
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();
        PnPTable? dataLinks = null;
        // A missing table may show up as an exception or as null; both end in the warning below.
        try { dataLinks = context.Database.Tables["PnPDataLinks"]; }
        catch { }

        if (dataLinks == null)
        {
            result.Warnings.Add("PnPDataLinks was not found in the active project part.");
            return result;
        }

        PnPRow[] links;
        try
        {
            // Reads every data link at once through the snapshot. Cancellation is rethrown so it
            // is not mistaken for a read failure and sent down the fallback path.
            links = snapshot.ReadTable(dataLinks);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            try
            {
                // The fallback asks Plant for all links with a positive RowId. Drawing visibility
                // is then applied per link in the loop below, as the warning text says.
                links = dataLinks.Select("RowId>0");
                result.Warnings.Add("Bulk data link read failed. Used Plant's row filter and filtered drawings in memory.");
            }
            catch (Exception fallbackEx)
            {
                result.Warnings.Add("Could not read project data links: " + fallbackEx.Message);
                return result;
            }
        }

        // seen keeps each object row to one grid row. A row linked from several drawings is
        // attributed to the first visible link met, e.g. RowId 42 linked from drawings 7 and 9
        // gives one row with drawing 7 if that link comes first.
        var seen = new HashSet<int>();
        // These accumulators and caches are handed on to AppendPipelineGroupsAsync, so class rows
        // and group rows build one combined field list, one set of statistics and one set of
        // origins.
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Counts, per column name, how many loaded row cells had each access kind;
        // AddFieldSummaries turns these into FieldSummaries.
        var fieldStats = new Dictionary<string, FieldStats>(StringComparer.OrdinalIgnoreCase);
        // Origin strings per column name, in a case-insensitive sorted set so the same table and
        // column appears once however many rows use it.
        var fieldOrigins = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        var tableOriginPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Both caches are keyed by table name and column name, so value lists and access rules are
        // worked out once per table column per load, not once per row.
        var valueListCache = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var fieldAccessCache = new Dictionary<string, FieldAccess>(StringComparer.OrdinalIgnoreCase);
        // selectedRows maps PnPID to a row pre-read from the class tables. candidateRowIds is
        // non-null only when a class filter was given and every filtered class table was read.
        var (selectedRows, candidateRowIds) = await LoadClassRowsAsync(
            context,
            snapshot,
            classFilter,
            progress,
            cancellationToken,
            checkpoint);
        // Caches class-name-to-table lookups across links. A class whose table comes back null is
        // not stored and is looked up again on its next link.
        var classTables = new Dictionary<string, PnPTable>(StringComparer.OrdinalIgnoreCase);
        int totalLinks = links.Length;
        int processedLinks = 0;
        int loadedRows = 0;

        foreach (var link in links)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (checkpoint != null) await checkpoint();
            processedLinks++;
            // ShouldReport throttles progress, so large tables do not raise one callback per link.
            if (ShouldReport(processedLinks, totalLinks))
                ReportProgress(progress, "Loading rows", processedLinks, totalLinks, $"{loadedRows:n0} row(s) loaded");

            int rowId = (int)ReadLong(link, "RowId");
            long drawingId = ReadLong(link, "DwgId");
            // The visibility test runs before seen.Add, so a link to a hidden drawing does not use
            // up the row. Example: row 42 on hidden drawing 3 and visible drawing 7 still loads
            // through the drawing 7 link.
            if (rowId <= 0) continue;
            if (visibleDrawingIds != null && !visibleDrawingIds.Contains(drawingId)) continue;
            if (!seen.Add(rowId)) continue;
            // With a complete class filter, rows outside the filtered classes are dropped here,
            // before any per-row class lookup.
            if (candidateRowIds != null && !candidateRowIds.Contains(rowId)) continue;

            string className;
            PnPTable table;
            PnPRow row;
            try
            {
                // A pre-read row already supplies its class name. Otherwise the class is asked of
                // the DataLinksManager, which is slower and is counted as a fallback on the
                // snapshot.
                if (selectedRows.TryGetValue(rowId, out row!))
                {
                    className = row.ClassName;
                }
                else
                {
                    snapshot.RecordClassFallback();
                    className = context.DataLinksManager.GetObjectClassname(rowId);
                }
                if (string.IsNullOrWhiteSpace(className)) continue;
                // Still needed when candidateRowIds is null, because then nothing upstream has
                // removed rows of other classes.
                if (classFilter != null && !classFilter.Contains(className)) continue;
                if (!classTables.TryGetValue(className, out table!))
                {
                    table = context.Database.Tables[className];
                    if (table != null)
                        classTables[className] = table;
                }
                if (table == null) continue;
                // A pre-read row is kept only if the snapshot confirms a concrete-class row for
                // this id. Otherwise it is dropped and counted as a fallback, so the next line
                // selects it from the class table by PnPID.
                if (row != null && !snapshot.HasConcreteClassRow(rowId))
                {
                    snapshot.RecordClassFallback();
                    row = null;
                }
                // Queries Plant only when no usable row came from the snapshot.
                row ??= table.Select($"PnPID={rowId}").FirstOrDefault();
                if (row == null) continue;
            }
            catch
            {
                // Any failure while resolving class, table or row skips this link alone, and the
                // load continues.
                continue;
            }

            // A link whose drawing id is not in the drawing map still loads, with an empty drawing
            // name and path and no affected drawing.
            drawings.TryGetValue(drawingId, out var drawing);
            var item = new DataManagerRow
            {
                Context = context,
                RowId = rowId,
                ClassName = className,
                FamilyName = ResolveFamilyName(table),
                DrawingName = drawing?.Name ?? "",
                DrawingPath = drawing?.Path ?? ""
            };
            if (drawing != null) item.AffectedDrawings.Add(drawing);

            // Missing or null cells are stored as empty strings. Access comes from the per-load
            // cache, so each table column is classified once and then reused for every row of that
            // table.
            foreach (PnPColumn column in table.AllColumns)
            {
                string columnName = column.Name;
                string? value = ReadString(row, columnName) ?? "";
                item.Values[columnName] = value;

                var access = ResolveAccess(context, table, columnName, valueListCache, fieldAccessCache);
                item.Fields[columnName] = access;
                if (access.IsEditable)
                    item.EditableFields.Add(columnName);
                fields.Add(columnName);
                AddFieldStat(fieldStats, access);
                AddFieldOrigin(fieldOrigins, tableOriginPaths, columnName, context, table);
                CaptureColumnDisplayName(result, table, columnName);
            }

            // Only rows that produced at least one column are added, and loadedRows counts exactly
            // those.
            if (item.Fields.Count > 0)
            {
                result.Rows.Add(item);
                loadedRows++;
            }
        }

        ReportProgress(progress, "Loading pipeline groups", 0, 0, $"{result.Rows.Count:n0} row(s) loaded");
        // Group rows go into the same result and accumulators, under the same drawing filter and
        // class filter.
        await AppendPipelineGroupsAsync(
            context,
            snapshot,
            drawings,
            result,
            fields,
            fieldStats,
            fieldOrigins,
            tableOriginPaths,
            valueListCache,
            fieldAccessCache,
            visibleDrawingIds,
            progress,
            cancellationToken,
            classFilter,
            checkpoint);
        ReportProgress(progress, "Preparing result metadata", 0, 0, $"{result.Rows.Count:n0} row(s) loaded");
        var metadataTimer = Stopwatch.StartNew();
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();
        // Without a checkpoint the metadata is built inline. With one, Task.Run moves the sorting
        // and grouping to a thread-pool thread, so the checkpoint's context is not occupied by it.
        if (checkpoint == null)
            CompleteResultMetadata(result, fields, fieldStats, fieldOrigins);
        else
            await System.Threading.Tasks.Task.Run(
                () => CompleteResultMetadata(
                    result,
                    fields,
                    fieldStats,
                    fieldOrigins), cancellationToken);
        metadataTimer.Stop();
        // Reports the final phase as 1 of 1 with the elapsed metadata time, e.g. "0.125s".
        ReportProgress(
            progress,
            "Result metadata ready",
            1,
            1,
            $"{metadataTimer.Elapsed.TotalSeconds:0.000}s");

        return result;
    }

    /// <summary>
    /// Pre-reads class tables into the snapshot. With no filter, every table is read except names
    /// starting with "PnP" or ending with "Relationship", which drops PnPDataLinks, PnPDrawings and
    /// P3dLineGroupPartRelationship. Tables are read in case-insensitive name order, and a table
    /// that is missing or fails to read marks the set as incomplete.
    /// </summary>
    private static async System.Threading.Tasks.Task<(
        Dictionary<int, PnPRow> RowsById,
        HashSet<int>? CandidateRowIds)> LoadClassRowsAsync(
        ProjectPartContext context,
        DataManagerReadSnapshot snapshot,
        IReadOnlySet<string>? classFilter,
        Action<DataManagerLoadProgress>? progress,
        System.Threading.CancellationToken cancellationToken,
        Func<System.Threading.Tasks.Task>? checkpoint)
    {
        var rowsById = new Dictionary<int, PnPRow>();
        HashSet<int>? candidateRowIds = null;
        // A filter list is used as given, without checking it against the database's table names.
        var classNames = classFilter?.ToList() ?? context.Database.Tables.Cast<PnPTable>()
            .Select(table => table.Name)
            .Where(name => !name.StartsWith("PnP", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith("Relationship", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var candidates = new HashSet<int>();
        bool complete = true;
        int classIndex = 0;

        foreach (var className in classNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (checkpoint != null) await checkpoint();
            classIndex++;
            ReportProgress(progress, "Reading classes into local snapshot", classIndex, classNames.Count, className);
            try
            {
                var table = context.Database.Tables[className];
                if (table == null)
                {
                    complete = false;
                    continue;
                }

                // Adds the table's rows to rowsById by id and records their ids in candidates,
                // which LoadAsync later uses to reject rows outside the filter.
                await snapshot.IndexClassRowsAsync(table, rowsById, candidates, checkpoint);
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole load. Any other failure only marks the candidate
                // set as incomplete.
                throw;
            }
            catch
            {
                complete = false;
            }
        }

        // An incomplete read returns no candidate set, so LoadAsync does not reject rows whose
        // tables could not be read; without a filter there is also no candidate set.
        if (complete && classFilter != null)
            candidateRowIds = candidates;
        return (rowsById, candidateRowIds);
    }

    /// <summary>
    /// Same drawing and visibility steps as LoadAsync, but the data-link walk is skipped and only
    /// group tables are loaded into a fresh set of accumulators.
    /// </summary>
    private static async System.Threading.Tasks.Task<DataManagerResult> LoadPipelineGroupsAsync(
        ProjectPartContext context,
        DataManagerReadSnapshot snapshot,
        DataManagerLoadScope loadScope = DataManagerLoadScope.FullProject,
        Document? currentDocument = null,
        Action<DataManagerLoadProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default,
        IReadOnlySet<string>? classFilter = null,
        Func<System.Threading.Tasks.Task>? checkpoint = null)
    {
        var result = new DataManagerResult();
        ReportProgress(progress, "Loading drawings", 0, 0, context.DisplayName);
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();
        var drawings = LoadDrawings(context.Database);
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();
        var visibleDrawingIds = ResolveVisibleDrawingIds(context, drawings, loadScope, currentDocument, result);
        // As in LoadAsync, an empty visible set means a warning was added and nothing is loaded.
        if (visibleDrawingIds != null && visibleDrawingIds.Count == 0) return result;

        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fieldStats = new Dictionary<string, FieldStats>(StringComparer.OrdinalIgnoreCase);
        var fieldOrigins = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        var tableOriginPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var valueListCache = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        var fieldAccessCache = new Dictionary<string, FieldAccess>(StringComparer.OrdinalIgnoreCase);
        await AppendPipelineGroupsAsync(
            context,
            snapshot,
            drawings,
            result,
            fields,
            fieldStats,
            fieldOrigins,
            tableOriginPaths,
            valueListCache,
            fieldAccessCache,
            visibleDrawingIds,
            progress,
            cancellationToken,
            classFilter,
            checkpoint);
        ReportProgress(progress, "Preparing result metadata", 0, 0, $"{result.Rows.Count:n0} row(s) loaded");
        var metadataTimer = Stopwatch.StartNew();
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();
        if (checkpoint == null)
            CompleteResultMetadata(result, fields, fieldStats, fieldOrigins);
        else
            await System.Threading.Tasks.Task.Run(
                () => CompleteResultMetadata(
                    result,
                    fields,
                    fieldStats,
                    fieldOrigins), cancellationToken);
        metadataTimer.Stop();
        ReportProgress(
            progress,
            "Result metadata ready",
            1,
            1,
            $"{metadataTimer.Elapsed.TotalSeconds:0.000}s");

        return result;
    }

    /// <summary>
    /// Works in phases: pick the group tables for the scope, narrow them by the class filter,
    /// collect every positive group PnPID, build one reference index, then turn each group row into
    /// a DataManagerRow. A group whose members appear on no loaded or visible drawing is left out.
    /// Group rows, their fields, statistics and origins go into the caller's result and
    /// accumulators.
    /// </summary>
    private static async System.Threading.Tasks.Task AppendPipelineGroupsAsync(
        ProjectPartContext context,
        DataManagerReadSnapshot snapshot,
        Dictionary<long, DrawingInfo> drawings,
        DataManagerResult result,
        HashSet<string> fields,
        Dictionary<string, FieldStats> fieldStats,
        Dictionary<string, SortedSet<string>> fieldOrigins,
        Dictionary<string, string> tableOriginPaths,
        Dictionary<string, IReadOnlyList<string>> valueListCache,
        Dictionary<string, FieldAccess> fieldAccessCache,
        HashSet<long>? visibleDrawingIds = null,
        Action<DataManagerLoadProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default,
        IReadOnlySet<string>? classFilter = null,
        Func<System.Threading.Tasks.Task>? checkpoint = null)
    {
        var tables = new List<PnPTable>();
        ReportProgress(progress, "Finding pipeline group tables", 0, 0, "");
        cancellationToken.ThrowIfCancellationRequested();
        if (checkpoint != null) await checkpoint();
        try
        {
            // If enumeration throws, the tables found before the failure are still used.
            foreach (PnPTable table in context.Database.Tables)
            {
                if (IsPipelineGroupTableForScope(context.Scope, table))
                    tables.Add(table);
            }
        }
        catch
        {
            // Some project families may not expose group tables.
        }

        // Only group scopes warn here. A plain load of a database without group tables just adds
        // no group rows.
        if (tables.Count == 0)
        {
            if (context.Scope.IsPipelineGroupScope())
                result.Warnings.Add("No PipeLineGroup/P3dLineGroup table was found in the " + context.DisplayName + " project database.");
            return;
        }

        if (classFilter != null)
        {
            // Compares by table name, so a filter of plain class names removes every group table
            // and the method returns below.
            tables = tables.Where(table => classFilter.Contains(table.Name)).ToList();
        }

        if (tables.Count == 0)
        {
            return;
        }

        var groupIds = new HashSet<int>();
        // Group ids are collected from every table before the index is built, so one index covers
        // all tables. A table whose snapshot read fails adds no ids, and its groups later fall
        // back to per-group queries.
        foreach (PnPTable table in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (checkpoint != null) await checkpoint();
            try
            {
                foreach (PnPRow row in snapshot.ReadTable(table))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (checkpoint != null) await checkpoint();
                    int id = (int)ReadLong(row, "PnPID");
                    if (id > 0)
                        groupIds.Add(id);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }

        // Builds the reference index once for all groups instead of querying relationships for
        // each group.
        ReportProgress(progress, "Reading pipeline relationships into local snapshot", 0, 0, "");
        var referenceIndex = await BuildPipelineGroupReferenceIndexAsync(
            context,
            snapshot,
            drawings,
            groupIds,
            cancellationToken,
            checkpoint);

        foreach (PnPTable table in tables.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (checkpoint != null) await checkpoint();
            if (classFilter != null && !classFilter.Contains(table.Name))
            {
                continue;
            }

            ReportProgress(progress, "Reading pipeline groups", 0, 0, table.Name);
            PnPRow[] rows;
            try
            {
                // As for data links, cancellation is rethrown and any other failure falls back to
                // the table's own Select. If that also throws, the table is skipped.
                rows = snapshot.ReadTable(table);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                try { rows = table.Select(""); }
                catch { continue; }
            }

            int totalRows = rows.Length;
            int processedRows = 0;
            foreach (PnPRow row in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (checkpoint != null) await checkpoint();
                processedRows++;
                if (ShouldReport(processedRows, totalRows))
                    ReportProgress(progress, "Loading pipeline groups", processedRows, totalRows, table.Name);
                int rowId = (int)ReadLong(row, "PnPID");
                if (rowId <= 0) continue;

                PipelineGroupReferences references;
                // The index answers first. If it is not complete for this group, that answer is
                // replaced by per-group queries, which still use the index to find drawings for
                // each linked row.
                if (referenceIndex != null)
                {
                    references = referenceIndex.Resolve(rowId);
                    if (!referenceIndex.IsCompleteFor(rowId))
                    {
                        snapshot.RecordRelationshipFallback();
                        references = ResolvePipelineGroupReferences(
                            context,
                            rowId,
                            drawings,
                            referenceIndex);
                    }
                }
                else
                {
                    // Without an index, every lookup for this group queries Plant directly.
                    snapshot.RecordRelationshipFallback();
                    references = ResolvePipelineGroupReferences(context, rowId, drawings);
                }

                var referencedDrawings = references.Drawings;
                // In current-drawing mode a group shows when any of its drawings is the active
                // one. Example: drawings 4, 7 and 9 with only 7 visible keep the group, with
                // drawing 7 alone.
                if (visibleDrawingIds != null)
                    referencedDrawings = referencedDrawings.Where(d => visibleDrawingIds.Contains(d.Id)).ToList();
                if (referencedDrawings.Count == 0) continue;

                // Drawings arrive sorted by name and then path, so DrawingPath is the first
                // drawing in that order and DrawingName lists up to three names.
                var item = new DataManagerRow
                {
                    Context = context,
                    RowId = rowId,
                    ClassName = table.Name,
                    FamilyName = "PipelineGroups",
                    DrawingName = FormatDrawingNames(referencedDrawings),
                    DrawingPath = referencedDrawings.FirstOrDefault()?.Path ?? "",
                    IsPipelineGroup = true
                };
                item.AffectedDrawings.AddRange(referencedDrawings);
                // AffectedRowIds lists the group row and member rows that have at least one
                // drawing link.
                item.AffectedRowIds.AddRange(references.RowIds);

                foreach (PnPColumn column in table.AllColumns)
                {
                    string columnName = column.Name;
                    string? value = ReadString(row, columnName) ?? "";
                    item.Values[columnName] = value;

                    // Group columns go through ResolvePipelineGroupAccess, which can unlock some
                    // columns that the plain rule locks.
                    var access = ResolvePipelineGroupAccess(context, table, columnName, valueListCache, fieldAccessCache);
                    item.Fields[columnName] = access;
                    if (access.IsEditable)
                        item.EditableFields.Add(columnName);
                    fields.Add(columnName);
                    AddFieldStat(fieldStats, access);
                    AddFieldOrigin(fieldOrigins, tableOriginPaths, columnName, context, table);
                    CaptureColumnDisplayName(result, table, columnName);
                }

                // Group rows are added without the non-empty field check that class rows go
                // through.
                result.Rows.Add(item);
            }
        }

    }

    /// <summary>
    /// Tag-like columns become TagCommand. Otherwise ColumnPolicy decides: no reason gives Editable
    /// with a value list, and a reason gives Locked with that reason. Results are cached under the
    /// table and column key when a cache is given.
    /// </summary>
    private static FieldAccess ResolveAccess(
        ProjectPartContext context,
        PnPTable table,
        string columnName,
        Dictionary<string, IReadOnlyList<string>>? valueListCache = null,
        Dictionary<string, FieldAccess>? fieldAccessCache = null)
    {
        // The table and column names are joined with a control character, so a table-and-column
        // pair forms a single dictionary key.
        string cacheKey = table.Name + "\u001F" + columnName;
        // The "== true" comparison turns a null cache into a plain miss.
        if (fieldAccessCache?.TryGetValue(cacheKey, out var cached) == true)
            return cached;

        FieldAccess access;
        if (IsTagField(columnName))
        {
            access = new FieldAccess
            {
                Name = columnName,
                Kind = FieldAccessKind.TagCommand,
                Reason = context.Scope is ProjectScope.Piping or ProjectScope.PipingPipelineGroups
                    ? "Use Plant 3D PLANTTAG"
                    : "Use Plant 3D ASSIGNTAG"
            };
            if (fieldAccessCache != null)
                fieldAccessCache[cacheKey] = access;
            return access;
        }

        // A non-null reason locks the column and becomes the reason shown for it.
        string? reason = ColumnPolicy.GetReadOnlyReason(
            context.Project,
            table,
            columnName);

        if (reason == null)
        {
            access = new FieldAccess
            {
                Name = columnName,
                Kind = FieldAccessKind.Editable,
                Reason = "Editable",
                ValueList = ResolveValueList(context, table, columnName, valueListCache)
            };
            if (fieldAccessCache != null)
                fieldAccessCache[cacheKey] = access;
            return access;
        }

        access = new FieldAccess
        {
            Name = columnName,
            Kind = FieldAccessKind.Locked,
            Reason = reason
        };
        if (fieldAccessCache != null)
            fieldAccessCache[cacheKey] = access;
        return access;
    }

    /// <summary>
    /// Only called for editable columns, so locked and tag columns carry no value list. It uses the
    /// same key format as the access cache but a separate dictionary.
    /// </summary>
    private static IReadOnlyList<string> ResolveValueList(
        ProjectPartContext context,
        PnPTable table,
        string columnName,
        Dictionary<string, IReadOnlyList<string>>? cache)
    {
        string key = table.Name + "\u001F" + columnName;
        if (cache != null && cache.TryGetValue(key, out var cached))
            return cached;

        var values = ValueListResolver.GetValueList(context.Database, table, columnName);
        if (cache != null)
            cache[key] = values;
        return values;
    }

    /// <summary>
    /// Exact case-insensitive matches with no normalization: "TAG NO" matches, while "Tag_No" and
    /// "Tag-Number" do not.
    /// </summary>
    private static bool IsTagField(string columnName)
    {
        return columnName.Equals("Tag", StringComparison.OrdinalIgnoreCase)
            || columnName.Equals("TagNo", StringComparison.OrdinalIgnoreCase)
            || columnName.Equals("Tag No", StringComparison.OrdinalIgnoreCase)
            || columnName.Equals("TagNumber", StringComparison.OrdinalIgnoreCase)
            || columnName.Equals("Tag Number", StringComparison.OrdinalIgnoreCase)
            || columnName.Equals("TagValue", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fields are ordered by FieldRank and then by name. Families are ordered by row count, highest
    /// first, then by name, e.g. 120 "PipeRunComponent" rows before 30 rows of another family.
    /// Classes are distinct and sorted, ignoring case.
    /// </summary>
    private static void CompleteResultMetadata(
        DataManagerResult result,
        HashSet<string> fields,
        Dictionary<string, FieldStats> fieldStats,
        Dictionary<string, SortedSet<string>> fieldOrigins)
    {
        // Example: {"Description", "Tag", "Size", "Alpha"} becomes Tag (0), Size (5), Description
        // (9), then Alpha (50).
        result.Fields.AddRange(fields.OrderBy(FieldRank).ThenBy(f => f, StringComparer.OrdinalIgnoreCase));
        AddFieldSummaries(result, fieldStats, fieldOrigins);
        result.Families.AddRange(result.Rows
            .GroupBy(r => r.FamilyName, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Key));
        result.Classes.AddRange(result.Rows
            .Select(r => r.ClassName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies the per-column counters into FieldSummaries and the sorted origin sets into
    /// FieldOrigins, both keyed by column name.
    /// </summary>
    private static void AddFieldSummaries(
        DataManagerResult result,
        Dictionary<string, FieldStats> fieldStats,
        Dictionary<string, SortedSet<string>> fieldOrigins)
    {
        // Counts are row cells, not tables. Example: a Size column editable in 10 class rows and
        // locked in 2 group rows gives Count 12, EditableCount 10, LockedCount 2.
        foreach (var (name, stats) in fieldStats)
        {
            result.FieldSummaries[name] = new FieldSummary
            {
                Name = name,
                Count = stats.Count,
                EditableCount = stats.EditableCount,
                LockedCount = stats.LockedCount,
                TagCommandCount = stats.TagCommandCount
            };
        }

        // The lists keep the sorted set's case-insensitive order.
        foreach (var (name, origins) in fieldOrigins)
            result.FieldOrigins[name] = origins.ToList();
    }

    /// <summary>
    /// Reports the first item, the last item, every 50th item and every one-percent step. For
    /// 10,000 items the step is 100, giving 1, 50, 100, 150, ... 10,000. For fewer than 100 items
    /// total / 100 is 0, Math.Max turns it into 1, and every item reports.
    /// </summary>
    private static bool ShouldReport(int current, int total)
    {
        return current == 1
            || current == total
            || current % 50 == 0
            || (total > 0 && current % Math.Max(1, total / 100) == 0);
    }

    /// <summary>
    /// Does nothing when no callback is given. Otherwise the callback runs synchronously on the
    /// thread doing the load.
    /// </summary>
    private static void ReportProgress(
        Action<DataManagerLoadProgress>? progress,
        string phase,
        int current,
        int total,
        string detail = "")
    {
        progress?.Invoke(new DataManagerLoadProgress(phase, current, total, detail));
    }

    /// <summary>
    /// Records where a column comes from, as "&lt;part&gt; database &gt; &lt;table chain&gt; &gt;
    /// &lt;column&gt;", e.g. "3D Piping database &gt; A inherits B &gt; Size". Each table's path is
    /// built once per part and then reused.
    /// </summary>
    private static void AddFieldOrigin(
        Dictionary<string, SortedSet<string>> origins,
        Dictionary<string, string> tableOriginPaths,
        string columnName,
        ProjectPartContext context,
        PnPTable table)
    {
        if (!origins.TryGetValue(columnName, out var set))
        {
            set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            origins[columnName] = set;
        }

        // The key includes PartKey, so tables with the same name in P&ID and 3D keep separate
        // paths.
        string tableKey = $"{context.PartKey}:{table.Name}";
        if (!tableOriginPaths.TryGetValue(tableKey, out string? tablePath))
        {
            tablePath = $"{context.DisplayName} database > {BuildTablePath(table)}";
            tableOriginPaths[tableKey] = tablePath;
        }

        set.Add(tablePath + " > " + columnName);
    }

    /// <summary>
    /// Joins the table and its base tables, nearest first, with " inherits ". If walking the chain
    /// throws, the names read so far are kept.
    /// </summary>
    private static string BuildTablePath(PnPTable table)
    {
        var chain = new List<string>();
        try
        {
            PnPTable? current = table;
            while (current != null)
            {
                chain.Add(current.Name);
                current = current.BaseTable;
            }
        }
        catch
        {
            // Keep the direct table name if the Plant table inheritance
            // chain is unavailable.
        }

        return chain.Count == 0 ? table.Name : string.Join(" inherits ", chain);
    }

    /// <summary>
    /// The first table that gives a column a display name sets it for the whole result. A display
    /// name that is blank or equal to the column name, ignoring case, is not stored.
    /// </summary>
    private static void CaptureColumnDisplayName(
        DataManagerResult result,
        PnPTable table,
        string columnName)
    {
        // Only stored names skip the query, so columns without a distinct display name are queried
        // again each time they appear.
        if (result.FieldDisplayNames.ContainsKey(columnName))
            return;

        try
        {
            string? displayName = table.GetColumnAttribute(columnName, "DisplayName");
            if (!string.IsNullOrWhiteSpace(displayName)
                && !string.Equals(displayName, columnName, StringComparison.OrdinalIgnoreCase))
            {
                result.FieldDisplayNames[columnName] = displayName;
            }
        }
        catch
        {
            // Display names are optional; the raw Plant column name remains
            // the stable fallback shown in the UI.
        }
    }

    /// <summary>
    /// Keyed by access.Name, which ResolveAccess and ResolvePipelineGroupAccess set to the column
    /// name.
    /// </summary>
    private static void AddFieldStat(Dictionary<string, FieldStats> stats, FieldAccess access)
    {
        if (!stats.TryGetValue(access.Name, out var item))
        {
            item = new FieldStats();
            stats[access.Name] = item;
        }

        item.Count++;
        switch (access.Kind)
        {
            case FieldAccessKind.Editable:
                item.EditableCount++;
                break;
            case FieldAccessKind.TagCommand:
                item.TagCommandCount++;
                break;
            // Every kind other than Editable and TagCommand counts as locked.
            default:
                item.LockedCount++;
                break;
        }
    }

    /// <summary>
    /// Mutable per-column counters, filled row by row during a load and read once by
    /// AddFieldSummaries.
    /// </summary>
    private sealed class FieldStats
    {
        public int Count { get; set; }
        public int EditableCount { get; set; }
        public int LockedCount { get; set; }
        public int TagCommandCount { get; set; }
    }

    /// <summary>
    /// Adds a context only when the part exists and its DataLinksManager returns a database. Any
    /// exception leaves the list unchanged, so a missing P&amp;ID part does not stop the 3D part
    /// from loading.
    /// </summary>
    private static void TryAddContext(
        Autodesk.ProcessPower.ProjectManager.PlantProject current,
        ProjectScope scope,
        string partKey,
        string displayName,
        List<ProjectPartContext> result)
    {
        try
        {
            Project? project = current.ProjectParts?[partKey];
            if (project == null) return;
            DataLinksManager manager = project.DataLinksManager;
            PnPDatabase? database = manager.GetPnPDatabase();
            if (database == null) return;
            result.Add(new ProjectPartContext(scope, partKey, displayName, project, manager, database));
        }
        catch
        {
            // The P&ID project can be absent while 3D remains available.
        }
    }

    /// <summary>
    /// Maps PnPID to name and resolved path for DWG rows. If the type filter fails, it falls back
    /// to every positive PnPID, and if both fail it returns an empty map. A missing drawing table
    /// also gives an empty map.
    /// </summary>
    private static Dictionary<long, DrawingInfo> LoadDrawings(PnPDatabase db)
    {
        var result = new Dictionary<long, DrawingInfo>();
        PnPTable? drawings = null;
        try { drawings = db.Tables["PnPDrawings"]; } catch { }
        if (drawings == null) return result;

        string projectFolder = "";
        try { projectFolder = PlantApp.CurrentProject?.ProjectFolderPath ?? ""; } catch { }

        PnPRow[] rows;
        try { rows = drawings.Select("PnPType='DWG'"); }
        catch { try { rows = drawings.Select("PnPID>0"); } catch { return result; } }

        foreach (PnPRow row in rows)
        {
            long id = ReadLong(row, "PnPID");
            if (id <= 0) continue;
            string absolute = ReadString(row, "Path") ?? "";
            string relative = ReadString(row, "PnPRelativePath") ?? "";
            // Name precedence: "Dwg Name", then "PnID", then the file name of the absolute path,
            // then the file name of the relative path, then "Drawing #id". Example: both name
            // columns empty and Path ending in "Area1.dwg" gives "Area1".
            string name = FirstNonEmpty(
                ReadString(row, "Dwg Name"),
                ReadString(row, "PnID"),
                Path.GetFileNameWithoutExtension(absolute),
                Path.GetFileNameWithoutExtension(relative),
                $"Drawing #{id}");
            // A repeated PnPID replaces the earlier entry.
            result[id] = new DrawingInfo
            {
                Id = id,
                Name = name,
                Path = ResolveDwgPath(absolute, relative, projectFolder)
            };
        }

        return result;
    }

    /// <summary>
    /// Returns null for full-project loads. Otherwise it returns drawings matched by path, then
    /// drawings found from the active document's linked objects, and failing both an empty set plus
    /// a warning, so current-drawing mode never quietly loads the whole project.
    /// </summary>
    private static HashSet<long>? ResolveVisibleDrawingIds(
        ProjectPartContext context,
        Dictionary<long, DrawingInfo> drawings,
        DataManagerLoadScope loadScope,
        Document? currentDocument,
        DataManagerResult result)
    {
        if (loadScope != DataManagerLoadScope.CurrentDrawing) return null;

        string documentPath;
        try
        {
            // GetFullPath normalizes the path for comparison. If it throws, the raw document name
            // is used instead.
            documentPath = currentDocument != null
                ? Path.GetFullPath(currentDocument.Name)
                : "";
        }
        catch
        {
            documentPath = currentDocument?.Name ?? "";
        }

        if (string.IsNullOrWhiteSpace(documentPath))
        {
            result.Warnings.Add("Current drawing mode is selected, but no active drawing path was available. Choose Full project to load every row.");
            return new HashSet<long>();
        }

        // Several drawing rows can share a path, so this can return more than one id.
        var byPath = drawings
            .Where(kv => PathsEqual(kv.Value.Path, documentPath))
            .Select(kv => kv.Key)
            .ToHashSet();
        if (byPath.Count > 0) return byPath;

        var byLinkedObjects = ResolveDrawingIdsFromActiveDocumentLinks(context, currentDocument);
        if (byLinkedObjects.Count > 0) return byLinkedObjects;

        string name = Path.GetFileName(documentPath);
        result.Warnings.Add($"{name} was not matched to a Plant drawing id. Current drawing mode did not load the full project. Choose Full project to load every row.");
        return new HashSet<long>();
    }

    /// <summary>
    /// Collects the row ids of Plant-linked objects in the active document, then returns every
    /// drawing id that PnPDataLinks lists for those rows. That can include other drawings that
    /// share a linked row.
    /// </summary>
    private static HashSet<long> ResolveDrawingIdsFromActiveDocumentLinks(
        ProjectPartContext context,
        Document? doc)
    {
        var rowIds = new HashSet<int>();
        var result = new HashSet<long>();
        if (doc == null) return result;

        try
        {
            // The document lock is held and an open-close transaction used only while reading.
            using (doc.LockDocument())
            using (Transaction transaction = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(
                    doc.Database.BlockTableId,
                    OpenMode.ForRead);
                foreach (ObjectId blockId in blockTable)
                {
                    if (transaction.GetObject(blockId, OpenMode.ForRead) is not BlockTableRecord record)
                        continue;
                    if (record.IsFromExternalReference)
                        continue;
                    // Layout records are always scanned. Other anonymous block definitions and
                    // external references are skipped.
                    if (!record.IsLayout && record.IsAnonymous)
                        continue;

                    foreach (ObjectId objectId in record)
                    {
                        if (objectId.IsNull || objectId.IsErased) continue;
                        try
                        {
                            // Only positive row ids count as linked here.
                            int rowId = context.DataLinksManager.FindAcPpRowId(objectId);
                            if (rowId > 0) rowIds.Add(rowId);
                        }
                        catch
                        {
                            // Not every block object participates in Plant data links.
                        }
                    }
                }

                // Commit ends the transaction; nothing was opened for write.
                transaction.Commit();
            }
        }
        catch
        {
            // Use the linked rows collected before the scan stopped.
        }

        if (rowIds.Count == 0) return result;

        PnPTable? dataLinks = null;
        try { dataLinks = context.Database.Tables["PnPDataLinks"]; }
        catch { }
        if (dataLinks == null) return result;

        // One Plant query per collected row, so the time grows with the number of linked objects
        // in the drawing. A failed query skips only its own row.
        foreach (int rowId in rowIds)
        {
            try
            {
                foreach (PnPRow link in dataLinks.Select($"RowId={rowId}"))
                {
                    long drawingId = ReadLong(link, "DwgId");
                    if (drawingId > 0)
                        result.Add(drawingId);
                }
            }
            catch
            {
                // Keep scanning the remaining linked objects if one row query fails.
            }
        }

        return result;
    }

    private static string BuildDataLinksFilter(HashSet<long>? visibleDrawingIds)
    {
        if (visibleDrawingIds == null || visibleDrawingIds.Count == 0)
            return "RowId>0";

        string drawingFilter = string.Join(" OR ", visibleDrawingIds
            .OrderBy(id => id)
            .Select(id => $"DwgId={id}"));

        return "RowId>0 AND (" + drawingFilter + ")";
    }

    /// <summary>
    /// Returns the scope of the first context whose DataLinksManager reports a row id of zero or
    /// more for any object. Contexts are tried in GetAvailableContexts order (P&amp;ID before 3D)
    /// for each object, and the scan stops at the first hit.
    /// </summary>
    private static ProjectScope? ResolveScopeByLinkedObjects(
        Document doc,
        IReadOnlyList<ProjectPartContext> contexts)
    {
        try
        {
            using (doc.LockDocument())
            using (Transaction transaction = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(
                    doc.Database.BlockTableId,
                    OpenMode.ForRead);
                foreach (ObjectId blockId in blockTable)
                {
                    if (transaction.GetObject(blockId, OpenMode.ForRead) is not BlockTableRecord record)
                        continue;
                    if (record.IsFromExternalReference)
                        continue;
                    if (!record.IsLayout && record.IsAnonymous)
                        continue;

                    foreach (ObjectId objectId in record)
                    {
                        if (objectId.IsNull || objectId.IsErased)
                            continue;

                        foreach (ProjectPartContext context in contexts)
                        {
                            try
                            {
                                if (context.DataLinksManager.FindAcPpRowId(objectId) >= 0)
                                {
                                    return context.Scope;
                                }
                            }
                            catch
                            {
                                // Some objects are not Plant-linked. Keep checking the remaining objects/contexts.
                            }
                        }
                    }
                }

                // Not reached on an early return; the using block still disposes the transaction.
                transaction.Commit();
            }
        }
        catch
        {
            // The P&ID manager can still use a conservative fallback if this lightweight scan fails.
        }

        return null;
    }

    /// <summary>
    /// Reloads each part's drawing table and returns the first part that lists the document's full
    /// path, ignoring case.
    /// </summary>
    private static ProjectScope? ResolveScopeByDrawingPath(
        Document doc,
        IReadOnlyList<ProjectPartContext> contexts)
    {
        string docPath;
        try
        {
            docPath = Path.GetFullPath(doc.Name);
        }
        catch
        {
            docPath = doc.Name;
        }

        if (string.IsNullOrWhiteSpace(docPath)) return null;

        foreach (ProjectPartContext context in contexts)
        {
            var drawings = LoadDrawings(context.Database);
            if (drawings.Values.Any(d => PathsEqual(d.Path, docPath)))
                return context.Scope;
        }

        return null;
    }

    /// <summary>
    /// Combines three sources: data links give the drawings of every linked row,
    /// P3dLineGroupPartRelationship (3D scopes only) gives the parts of each group, and the
    /// snapshot's relationship read adds more parts. It returns null when there are no group ids,
    /// no data-link table, or the data-link read fails. A missing column or a failed relationship
    /// read marks the index incomplete instead.
    /// </summary>
    private static async System.Threading.Tasks.Task<PipelineGroupReferenceIndex?> BuildPipelineGroupReferenceIndexAsync(
        ProjectPartContext context,
        DataManagerReadSnapshot snapshot,
        Dictionary<long, DrawingInfo> drawings,
        HashSet<int> groupIds,
        System.Threading.CancellationToken cancellationToken,
        Func<System.Threading.Tasks.Task>? checkpoint)
    {
        if (groupIds.Count == 0)
            return null;

        PnPTable? dataLinks = null;
        try { dataLinks = context.Database.Tables["PnPDataLinks"]; }
        catch { }
        if (dataLinks == null)
            return null;

        var drawingsByRowId = new Dictionary<int, Dictionary<long, DrawingInfo>>();

        try
        {
            foreach (PnPRow link in snapshot.ReadTable(dataLinks))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (checkpoint != null) await checkpoint();
                int rowId = (int)ReadLong(link, "RowId");
                long drawingId = ReadLong(link, "DwgId");
                // Links to drawings outside the loaded drawing map are ignored, so the index knows
                // only drawings with a DrawingInfo.
                if (rowId <= 0 || !drawings.TryGetValue(drawingId, out DrawingInfo? drawing))
                    continue;

                if (!drawingsByRowId.TryGetValue(rowId, out var drawingSet))
                {
                    drawingSet = new Dictionary<long, DrawingInfo>();
                    drawingsByRowId[rowId] = drawingSet;
                }

                // TryAdd keeps one entry per drawing when a row has several links to the same
                // drawing.
                drawingSet.TryAdd(drawing.Id, drawing);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }

        var partRowIdsByGroupId = new Dictionary<int, HashSet<int>>();
        bool complete = true;

        try
        {
            // P&ID scopes have no such table. Skipping it leaves the index complete, and the
            // snapshot relationships below are still read.
            PnPTable? relationshipTable = context.Scope is ProjectScope.Piping or ProjectScope.PipingPipelineGroups
                ? context.Database.Tables["P3dLineGroupPartRelationship"]
                : null;
            if (relationshipTable != null)
            {
                // FindColumnName returns the column's real spelling, which the row reads below
                // use.
                string? groupColumn = FindColumnName(relationshipTable, "LineGroup");
                string? partColumn = FindColumnName(relationshipTable, "Part");
                if (groupColumn != null && partColumn != null)
                {
                    foreach (PnPRow link in snapshot.ReadTable(relationshipTable))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (checkpoint != null) await checkpoint();
                        int groupId = (int)ReadLong(link, groupColumn);
                        int partId = (int)ReadLong(link, partColumn);
                        if (groupId <= 0 || partId <= 0)
                            continue;

                        if (!partRowIdsByGroupId.TryGetValue(groupId, out var partIds))
                        {
                            partIds = new HashSet<int>();
                            partRowIdsByGroupId[groupId] = partIds;
                        }

                        partIds.Add(partId);
                    }
                }
                else
                {
                    complete = false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            complete = false;
        }

        // A null answer means the snapshot could not read the relationships, so the index is
        // marked incomplete.
        var relationshipPartsByGroup = await snapshot.ReadRelationshipsAsync(
            context.Database,
            groupIds,
            checkpoint);
        if (relationshipPartsByGroup == null)
        {
            complete = false;
        }
        else
        {
            // Parts from both sources are unioned per group, so a part listed in both appears
            // once.
            foreach (var (groupId, partIds) in relationshipPartsByGroup)
            {
                if (!partRowIdsByGroupId.TryGetValue(groupId, out var indexed))
                    partRowIdsByGroupId[groupId] = indexed = new HashSet<int>();
                indexed.UnionWith(partIds);
            }
        }

        // The collected group ids become the indexed set. IsCompleteFor needs both the complete
        // flag and membership in that set.
        return new PipelineGroupReferenceIndex(drawingsByRowId, partRowIdsByGroupId, groupIds, complete);
    }

    /// <summary>
    /// An in-memory view of data links and group-to-part relationships that answers drawing lookups
    /// without further Plant queries.
    /// </summary>
    private sealed class PipelineGroupReferenceIndex
    {
        private readonly Dictionary<int, Dictionary<long, DrawingInfo>> _drawingsByRowId;
        private readonly Dictionary<int, HashSet<int>> _partRowIdsByGroupId;
        private readonly HashSet<int> _indexedGroupIds;
        private readonly bool _isComplete;

        public PipelineGroupReferenceIndex(
            Dictionary<int, Dictionary<long, DrawingInfo>> drawingsByRowId,
            Dictionary<int, HashSet<int>> partRowIdsByGroupId,
            HashSet<int> indexedGroupIds,
            bool isComplete)
        {
            _drawingsByRowId = drawingsByRowId;
            _partRowIdsByGroupId = partRowIdsByGroupId;
            _indexedGroupIds = indexedGroupIds;
            _isComplete = isComplete;
        }

        /// <summary>
        /// Example: with the flag set, a group read in the id pass returns true. A group from a
        /// table whose id read failed is absent from the set and returns false, which sends it to
        /// per-group queries.
        /// </summary>
        public bool IsCompleteFor(int groupId)
        {
            return _isComplete && _indexedGroupIds.Contains(groupId);
        }

        /// <summary>
        /// Returns a new list on each call, empty for rows without links to known drawings.
        /// </summary>
        public List<DrawingInfo> LinkedDrawings(int rowId)
        {
            return _drawingsByRowId.TryGetValue(rowId, out var drawings)
                ? drawings.Values.ToList()
                : new List<DrawingInfo>();
        }

        /// <summary>
        /// Merges the group's own drawings with each part's drawings. Rows without drawings are
        /// left out of RowIds. Example: group 10 on drawing A, part 11 on B and part 12 unlinked
        /// give drawings A and B and row ids [10, 11].
        /// </summary>
        public PipelineGroupReferences Resolve(int groupRowId)
        {
            var drawings = new Dictionary<long, DrawingInfo>();
            var rowIds = new HashSet<int>();

            if (_drawingsByRowId.TryGetValue(groupRowId, out var groupDrawings))
            {
                rowIds.Add(groupRowId);
                foreach (var (drawingId, drawing) in groupDrawings)
                    drawings.TryAdd(drawingId, drawing);
            }

            if (_partRowIdsByGroupId.TryGetValue(groupRowId, out var partIds))
            {
                foreach (int partId in partIds)
                {
                    if (!_drawingsByRowId.TryGetValue(partId, out var partDrawings))
                        continue;

                    rowIds.Add(partId);
                    foreach (var (drawingId, drawing) in partDrawings)
                        drawings.TryAdd(drawingId, drawing);
                }
            }

            return new PipelineGroupReferences(
                drawings.Values
                    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(d => d.Path, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                rowIds.OrderBy(id => id).ToList());
        }
    }

    private sealed record PipelineGroupReferences(List<DrawingInfo> Drawings, List<int> RowIds);

    /// <summary>
    /// Queries Plant for a single group: its own data links, its line-group parts on 3D scopes, its
    /// generic row relationships, and each relationship type's rows for it. Drawings of linked rows
    /// come from the index when one is given, otherwise from live data-link queries. Output is
    /// sorted the same way as the index's Resolve.
    /// </summary>
    private static PipelineGroupReferences ResolvePipelineGroupReferences(
        ProjectPartContext context,
        int groupRowId,
        Dictionary<long, DrawingInfo> drawings,
        PipelineGroupReferenceIndex? referenceIndex = null)
    {
        var result = new Dictionary<long, DrawingInfo>();
        var rowIds = new HashSet<int>();
        var groupDrawings = ResolveDrawingsForLinkedRow(context.Database, groupRowId, drawings, referenceIndex);
        if (groupDrawings.Count > 0)
            rowIds.Add(groupRowId);

        foreach (DrawingInfo drawing in groupDrawings)
            result.TryAdd(drawing.Id, drawing);

        if (context.Scope is ProjectScope.Piping or ProjectScope.PipingPipelineGroups)
            AddP3dLineGroupPartReferences(context, groupRowId, drawings, result, rowIds, referenceIndex);

        try
        {
            // If this call throws, the typed relationship pass below is skipped too, but drawings
            // already found are kept.
            PnPRelationship[] relationships = context.Database.SelectRowRelationships(groupRowId);
            AddReferencesFromRelationships(context, relationships, groupRowId, drawings, result, rowIds, referenceIndex);

            foreach (PnPRelationshipType relationshipType in context.Database.RelationshipTypes)
            {
                PnPRelationship[]? typedRelationships = null;
                // A failed typed query leaves null, which AddReferencesFromRelationships ignores.
                try { typedRelationships = relationshipType.SelectHasRowId(groupRowId); }
                catch { }
                AddReferencesFromRelationships(context, typedRelationships, groupRowId, drawings, result, rowIds, referenceIndex);
            }
        }
        catch
        {
            // Keep rows with no type-specific references hidden.
        }

        return new PipelineGroupReferences(
            result.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.Path, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            rowIds.OrderBy(id => id).ToList());
    }

    /// <summary>
    /// Selects the relationship rows for one group with a filter such as "LineGroup=25" and adds
    /// each positive part's drawings. Parts without drawings are not added to rowIds, and any
    /// failure leaves what was added so far.
    /// </summary>
    private static void AddP3dLineGroupPartReferences(
        ProjectPartContext context,
        int groupRowId,
        Dictionary<long, DrawingInfo> drawings,
        Dictionary<long, DrawingInfo> result,
        HashSet<int> rowIds,
        PipelineGroupReferenceIndex? referenceIndex)
    {
        try
        {
            PnPTable? relationships = context.Database.Tables["P3dLineGroupPartRelationship"];
            if (relationships == null) return;

            string? groupColumn = FindColumnName(relationships, "LineGroup");
            string? partColumn = FindColumnName(relationships, "Part");
            if (groupColumn == null || partColumn == null) return;

            foreach (PnPRow link in relationships.Select($"{groupColumn}={groupRowId}"))
            {
                int partRowId = (int)ReadLong(link, partColumn);
                if (partRowId <= 0) continue;

                var objectDrawings = ResolveDrawingsForLinkedRow(context.Database, partRowId, drawings, referenceIndex);
                if (objectDrawings.Count > 0)
                    rowIds.Add(partRowId);
                foreach (DrawingInfo drawing in objectDrawings)
                    result.TryAdd(drawing.Id, drawing);
            }
        }
        catch
        {
            // The relationship table naming appears consistent, but fall back for odd project templates.
        }
    }

    /// <summary>
    /// Reads every role of each relationship as a row id. Values of zero or less (including the -1
    /// from a failed read) and the group's own id are skipped. A relationship whose type cannot be
    /// read is skipped as a whole.
    /// </summary>
    private static void AddReferencesFromRelationships(
        ProjectPartContext context,
        PnPRelationship[]? relationships,
        int groupRowId,
        Dictionary<long, DrawingInfo> drawings,
        Dictionary<long, DrawingInfo> result,
        HashSet<int> rowIds,
        PipelineGroupReferenceIndex? referenceIndex)
    {
        if (relationships == null || relationships.Length == 0) return;

        foreach (PnPRelationship relationship in relationships)
        {
            PnPRelationshipType? type = null;
            try { type = relationship.RelationshipType; }
            catch { }
            if (type == null) continue;

            foreach (PnPRoleType role in type.RoleTypes)
            {
                int linkedRowId = ReadRelationshipRoleValue(relationship, role.Name);
                if (linkedRowId <= 0 || linkedRowId == groupRowId) continue;

                var linkedDrawings = ResolveDrawingsForLinkedRow(context.Database, linkedRowId, drawings, referenceIndex);
                if (linkedDrawings.Count > 0)
                    rowIds.Add(linkedRowId);
                foreach (DrawingInfo drawing in linkedDrawings)
                    result.TryAdd(drawing.Id, drawing);
            }
        }
    }

    /// <summary>
    /// When an index is given it answers completely, and a row it does not know gets an empty list
    /// with no live query. Otherwise the row's links are selected from PnPDataLinks and kept only
    /// for drawings in the map, one entry per drawing.
    /// </summary>
    private static List<DrawingInfo> ResolveDrawingsForLinkedRow(
        PnPDatabase db,
        int rowId,
        Dictionary<long, DrawingInfo> drawings,
        PipelineGroupReferenceIndex? referenceIndex)
    {
        if (referenceIndex != null)
            return referenceIndex.LinkedDrawings(rowId);

        var result = new Dictionary<long, DrawingInfo>();

        PnPTable? dataLinks = null;
        try { dataLinks = db.Tables["PnPDataLinks"]; }
        catch { }
        if (dataLinks == null) return new List<DrawingInfo>();

        try
        {
            foreach (PnPRow link in dataLinks.Select($"RowId={rowId}"))
            {
                long drawingId = ReadLong(link, "DwgId");
                if (drawings.TryGetValue(drawingId, out DrawingInfo? drawing))
                    result.TryAdd(drawing.Id, drawing);
            }
        }
        catch
        {
        }

        return result.Values.ToList();
    }

    /// <summary>
    /// Lists at most three names and counts the rest, e.g. A, B, C, D, E gives "A, B, C +2".
    /// </summary>
    private static string FormatDrawingNames(IReadOnlyList<DrawingInfo> drawings)
    {
        if (drawings.Count == 0) return "";
        if (drawings.Count <= 3) return string.Join(", ", drawings.Select(d => d.Name));
        return $"{drawings[0].Name}, {drawings[1].Name}, {drawings[2].Name} +{drawings.Count - 3}";
    }

    /// <summary>
    /// A role that cannot be read returns -1, which callers treat as no link.
    /// </summary>
    private static int ReadRelationshipRoleValue(PnPRelationship relationship, string roleName)
    {
        try { return relationship[roleName]; }
        catch { return -1; }
    }

    /// <summary>
    /// Searches Columns case-insensitively and returns the name in its stored spelling, or null
    /// when absent.
    /// </summary>
    private static string? FindColumnName(PnPTable table, string expectedName)
    {
        foreach (PnPColumn column in table.Columns)
        {
            if (string.Equals(column.Name, expectedName, StringComparison.OrdinalIgnoreCase))
                return column.Name;
        }

        return null;
    }

    /// <summary>
    /// Walks from the table through its base tables. A PipeRunComponent or PipeRunComponents entry
    /// anywhere in the chain wins. Otherwise the immediate base table is used unless it is PnPBase.
    /// Examples: [X, PipeRunComponent, PnPBase] gives "PipeRunComponent", [X, Y, PnPBase] gives
    /// "Y", and [X, PnPBase] or [X] gives "X".
    /// </summary>
    private static string ResolveFamilyName(PnPTable table)
    {
        var chain = new List<string>();
        try
        {
            PnPTable? current = table;
            while (current != null)
            {
                chain.Add(current.Name);
                current = current.BaseTable;
            }
        }
        catch
        {
            // Keep whatever part of the inheritance chain could be read.
        }

        if (chain.Count == 0)
            return table.Name;

        string directTable = chain[0];
        var mostSpecificNamedFamily = chain.FirstOrDefault(
            static name => name.Equals("PipeRunComponent", StringComparison.OrdinalIgnoreCase)
                || name.Equals("PipeRunComponents", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(mostSpecificNamedFamily))
            return mostSpecificNamedFamily;

        if (chain.Count == 1)
            return directTable;

        string root = chain[1];
        if (!root.Equals("PnPBase", StringComparison.OrdinalIgnoreCase))
            return root;

        return directTable;
    }

    /// <summary>
    /// Example: "Line_Number" normalizes to "linenumber" and ranks 3, after Tag, TagNumber and
    /// Number.
    /// </summary>
    private static int FieldRank(string field)
    {
        string n = Normalize(field).ToLowerInvariant();
        // Well-known identifying fields come first in this order and all others rank 50 and sort
        // by name; names are compared after removing spaces and underscores, ignoring case.
        return n switch
        {
            "tag" => 0,
            "tagnumber" => 1,
            "number" => 2,
            "linenumber" => 3,
            "linegroup" => 4,
            "size" => 5,
            "spec" => 6,
            "service" => 7,
            "status" => 8,
            "description" => 9,
            _ => 50
        };
    }

    /// <summary>
    /// Accepts the P&amp;ID and 3D group names after spaces and underscores are removed, e.g.
    /// "PipeLine Group" or "P3d_LineGroup".
    /// </summary>
    private static bool IsPipelineGroupTable(PnPTable table)
    {
        string name = Normalize(table.Name ?? "");
        return name.Equals("pipelinegroup", StringComparison.OrdinalIgnoreCase)
            || name.Equals("pipelinegroups", StringComparison.OrdinalIgnoreCase)
            || name.Equals("p3dlinegroup", StringComparison.OrdinalIgnoreCase)
            || name.Equals("p3dlinegroups", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Caches under a separate prefixed key, so this group result does not replace the plain
    /// ResolveAccess entry for the same table column. Only the exact reason "Read-only by SDK" is
    /// turned into Editable with a value list; every other locked reason stays locked.
    /// </summary>
    private static FieldAccess ResolvePipelineGroupAccess(
        ProjectPartContext context,
        PnPTable table,
        string columnName,
        Dictionary<string, IReadOnlyList<string>>? valueListCache = null,
        Dictionary<string, FieldAccess>? fieldAccessCache = null)
    {
        string cacheKey = "pipeline-group\u001F" + table.Name + "\u001F" + columnName;
        if (fieldAccessCache?.TryGetValue(cacheKey, out var cached) == true)
            return cached;

        FieldAccess access = ResolveAccess(context, table, columnName, valueListCache, fieldAccessCache);
        if (access.Kind == FieldAccessKind.Locked
            && access.Reason.Equals("Read-only by SDK", StringComparison.OrdinalIgnoreCase))
        {
            access = new FieldAccess
            {
                Name = columnName,
                Kind = FieldAccessKind.Editable,
                Reason = "Editable through a member object in the affected drawing",
                ValueList = ResolveValueList(context, table, columnName, valueListCache)
            };
        }

        if (fieldAccessCache != null)
            fieldAccessCache[cacheKey] = access;
        return access;
    }

    /// <summary>
    /// Group scopes accept only their own part's table names. Every other scope accepts all four
    /// names, so plain loads append whichever group tables the database has.
    /// </summary>
    private static bool IsPipelineGroupTableForScope(ProjectScope scope, PnPTable table)
    {
        string name = Normalize(table.Name ?? "");
        return scope switch
        {
            ProjectScope.PnIdPipelineGroups => name.Equals("pipelinegroup", StringComparison.OrdinalIgnoreCase)
                || name.Equals("pipelinegroups", StringComparison.OrdinalIgnoreCase),
            ProjectScope.PipingPipelineGroups => name.Equals("p3dlinegroup", StringComparison.OrdinalIgnoreCase)
                || name.Equals("p3dlinegroups", StringComparison.OrdinalIgnoreCase),
            _ => IsPipelineGroupTable(table)
        };
    }

    /// <summary>
    /// Returns null for a missing column, DBNull, null or a failed read, which callers turn into an
    /// empty string.
    /// </summary>
    private static string? ReadString(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            if (value == null || ReferenceEquals(value, DBNull.Value)) return null;
            return value.ToString() ?? "";
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns long and int values as they are and parses anything else as text, e.g. "123" gives
    /// 123, while "12.5", null or a failed read give 0.
    /// </summary>
    private static long ReadLong(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            if (value == null || ReferenceEquals(value, DBNull.Value)) return 0;
            if (value is long l) return l;
            if (value is int i) return i;
            return long.TryParse(value.ToString(), out long parsed) ? parsed : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// A rooted relative path is used as is, and an unrooted one is joined to the project folder,
    /// e.g. folder P with "Dwgs\A.dwg" gives "P\Dwgs\A.dwg". With no relative path the absolute
    /// path is used, and with neither the empty relative value is returned.
    /// </summary>
    private static string ResolveDwgPath(string absolutePath, string relativePath, string projectFolder)
    {
        if (!string.IsNullOrWhiteSpace(relativePath))
        {
            if (Path.IsPathRooted(relativePath)) return relativePath;
            if (!string.IsNullOrWhiteSpace(projectFolder)) return Path.Combine(projectFolder, relativePath);
        }
        if (!string.IsNullOrWhiteSpace(absolutePath)) return absolutePath;
        return relativePath;
    }

    /// <summary>
    /// Whitespace-only values count as empty, and the result is "" when every value is empty.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    }

    /// <summary>
    /// Compares normalized full paths, ignoring case. A path that cannot be normalized is compared
    /// as given, and a blank side never matches.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try { left = Path.GetFullPath(left); } catch { }
        try { right = Path.GetFullPath(right); } catch { }
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes spaces and underscores only, e.g. "P3d_Line Group" becomes "P3dLineGroup". Case is
    /// kept, and callers compare ignoring case.
    /// </summary>
    private static string Normalize(string name)
    {
        return name.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
                   .Replace("_", "", StringComparison.OrdinalIgnoreCase);
    }
}
