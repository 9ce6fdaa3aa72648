/*
 * Audits tags across every drawing of the active Plant P&ID project and reports, per drawing, rows
 * whose tag is blank, contains '?', or repeats elsewhere in the project. Scan resolves the project
 * context and loads drawings from PnPDrawings. LoadAuditedRows then walks PnPDataLinks and uses
 * FindTagOwnerRow to move from each drawn row to the row that actually owns its tag, such as a
 * line segment's line group. Rows hidden by the config are filtered out before duplicates are
 * marked, so hidden rows neither count nor collide. Most database calls are wrapped so that a
 * failure skips the row or yields a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AssigntagExtended.Config;
using AssigntagExtended.Models;
using AssigntagExtended.Plant;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace AssigntagExtended.Core;

/// <summary>
/// Holds no state: every intermediate collection is a local value passed from one helper to the
/// next during a single Scan call.
/// </summary>
internal static class ProjectTagAuditScanner
{
    /// <summary>
    /// The trailing flag in each result is false when there is no project, the project is a piping
    /// project, or there is no database. It is true once drawings were queried, even if none were
    /// found.
    /// </summary>
    public static ProjectTagAuditResult Scan(ExtendedConfig config, Document? activeDocument)
    {
        PlantProjectPartContext? context = PlantProjectPartResolver.ResolveForDocument(activeDocument);
        if (context is null)
        {
            return new ProjectTagAuditResult(
                Array.Empty<ProjectTagAuditDrawing>(),
                Array.Empty<AuditClassVisibilityOption>(),
                Array.Empty<AuditClassVisibilityOption>(),
                "No Plant 3D P&ID or 3D piping project active.",
                false);
        }

        // Piping contexts are rejected, so everything past this point runs only for P&ID projects.
        if (context.IsPiping)
        {
            return new ProjectTagAuditResult(
                Array.Empty<ProjectTagAuditDrawing>(),
                Array.Empty<AuditClassVisibilityOption>(),
                Array.Empty<AuditClassVisibilityOption>(),
                "Project Tag Audit is disabled in 3D piping. Use Tag Audit for the active 3D drawing.",
                false);
        }

        Project project = context.Project;
        DataLinksManager dlm = context.DataLinksManager;
        PnPDatabase db = dlm.GetPnPDatabase();
        if (db is null)
        {
            return new ProjectTagAuditResult(
                Array.Empty<ProjectTagAuditDrawing>(),
                Array.Empty<AuditClassVisibilityOption>(),
                Array.Empty<AuditClassVisibilityOption>(),
                "Could not open Plant project database.",
                false);
        }

        // An empty folder, whether the value was null or the call threw, makes ResolveDwgPath skip
        // joining the folder and the relative path, and fall back to the stored absolute path.
        string projectFolder = "";
        try { projectFolder = PlantApplication.CurrentProject?.ProjectFolderPath ?? ""; }
        catch { projectFolder = ""; }

        Dictionary<long, DrawingInfo> drawings = LoadDrawings(db, projectFolder);
        if (drawings.Count == 0)
        {
            return new ProjectTagAuditResult(
                Array.Empty<ProjectTagAuditDrawing>(),
                Array.Empty<AuditClassVisibilityOption>(),
                Array.Empty<AuditClassVisibilityOption>(),
                "No " + context.DisplayName + " drawings found in the active project.",
                true);
        }

        HashSet<string> hiddenSources = config.HiddenAuditSourceSet();
        HashSet<string> hiddenClasses = config.HiddenAuditClassSet();
        // Passing the drawing ids restricts data links to rows that sit on the DWG drawings just
        // loaded; links to any other DwgId are ignored.
        List<RowAudit> all = LoadAuditedRows(project, dlm, db, drawings.Keys.ToHashSet());
        // Options are built from all rows, not the visible ones, so hidden categories and classes
        // still appear as toggles with IsVisible false and can be switched back on.
        IReadOnlyList<AuditClassVisibilityOption> sourceOptions = BuildSourceOptions(all, hiddenSources);
        IReadOnlyList<AuditClassVisibilityOption> classOptions = BuildClassOptions(all, hiddenClasses);
        List<RowAudit> visible = all.Where(r => !IsHidden(r, hiddenSources, hiddenClasses)).ToList();
        // Runs on visible rows only and adds to each row's Problems list in place;
        // BuildDrawingResults reads those lists next, so this call must come before it.
        MarkDuplicateTags(visible);

        IReadOnlyList<ProjectTagAuditDrawing> drawingResults = BuildDrawingResults(drawings, visible);
        // The totals are sums over drawings, so they equal the visible rows exactly once each,
        // because every audit row carries one DrawingId.
        int total = drawingResults.Sum(d => d.TotalCount);
        int errors = drawingResults.Sum(d => d.ErrorCount);
        return new ProjectTagAuditResult(
            drawingResults,
            sourceOptions,
            classOptions,
            $"{context.DisplayName}: {drawings.Count} drawing(s), {total} audited tag row(s), {errors} error(s).",
            true);
    }

    /// <summary>
    /// Returns drawings keyed by PnPID, or an empty map if the table is missing. If the PnPType
    /// filter throws, every row with a positive id is taken instead.
    /// </summary>
    private static Dictionary<long, DrawingInfo> LoadDrawings(PnPDatabase db, string projectFolder)
    {
        Dictionary<long, DrawingInfo> result = new();
        PnPTable? table = null;
        try { table = db.Tables["PnPDrawings"]; } catch { table = null; }
        if (table is null) return result;

        PnPRow[] rows;
        try { rows = table.Select("PnPType='DWG'"); }
        catch
        {
            try { rows = table.Select("PnPID>0"); }
            catch { return result; }
        }

        foreach (PnPRow row in rows)
        {
            long id = ReadLong(row, "PnPID");
            // A missing or unparseable PnPID reads as 0 in ReadLong and is skipped here.
            if (id <= 0) continue;

            string dwgPath = ReadString(row, "Path") ?? "";
            string relativePath = ReadString(row, "PnPRelativePath") ?? "";
            // Name preference: with no Dwg Name or PnID and a Path of "C:\p\A.dwg", the name is
            // "A.dwg". If every field is blank, id 7 becomes "Drawing #7".
            string name = FirstNonEmpty(
                ReadString(row, "Dwg Name"),
                ReadString(row, "PnID"),
                Path.GetFileName(dwgPath),
                Path.GetFileName(relativePath),
                $"Drawing #{id}");
            // Indexer assignment means a repeated PnPID keeps the last row read.
            result[id] = new DrawingInfo(id, name, ResolveDwgPath(dwgPath, relativePath, projectFolder));
        }

        return result;
    }

    /// <summary>
    /// Builds one RowAudit per distinct tag owner. Problems are filled here for blank tags and tags
    /// containing '?'.
    /// </summary>
    private static List<RowAudit> LoadAuditedRows(
        Project project,
        DataLinksManager dlm,
        PnPDatabase db,
        ISet<long> drawingIds)
    {
        List<RowAudit> result = new();
        PnPTable? dataLinks = null;
        try { dataLinks = db.Tables["PnPDataLinks"]; } catch { dataLinks = null; }
        if (dataLinks is null) return result;

        PnPRow[] links;
        try { links = dataLinks.Select("RowId>0"); }
        catch { return result; }

        // seenLinked keeps only the first link to each linked row, so an object linked from two
        // drawings is counted once, on whichever drawing's link comes first. seenAudit does the
        // same for tag owners, so three segments of one line group yield a single row, assigned to
        // the first segment's drawing.
        HashSet<int> seenLinked = new();
        HashSet<int> seenAudit = new();
        foreach (PnPRow linkRow in links)
        {
            // RowId is narrowed to int because the DataLinksManager calls below take int row ids.
            int linkedRowId = (int)ReadLong(linkRow, "RowId");
            long drawingId = ReadLong(linkRow, "DwgId");
            if (linkedRowId <= 0 || drawingId <= 0 || !drawingIds.Contains(drawingId)) continue;
            if (!seenLinked.Add(linkedRowId)) continue;

            string linkedClass;
            PnPTable? linkedTable;
            try
            {
                linkedClass = dlm.GetObjectClassname(linkedRowId);
                // A blank class name, a missing class table, or any exception skips the link
                // entirely without marking the tag owner as seen.
                if (string.IsNullOrWhiteSpace(linkedClass)) continue;
                linkedTable = db.Tables[linkedClass];
                if (linkedTable is null) continue;
            }
            catch { continue; }

            int tagOwnerRowId = FindTagOwnerRow(project, dlm, linkedRowId, linkedClass, linkedTable);
            string tagOwnerClass = linkedClass;
            PnPTable? tagOwnerTable = linkedTable;
            // When the owner is a different row, its class and table are looked up. If that lookup
            // throws, the audit quietly falls back to the linked row itself.
            if (tagOwnerRowId != linkedRowId)
            {
                try
                {
                    tagOwnerClass = dlm.GetObjectClassname(tagOwnerRowId);
                    tagOwnerTable = db.Tables[tagOwnerClass];
                }
                catch
                {
                    tagOwnerRowId = linkedRowId;
                    tagOwnerClass = linkedClass;
                    tagOwnerTable = linkedTable;
                }
            }

            // Short-circuit order matters: an owner is marked seen only when its table exists.
            // Once marked, it stays marked even if the taggable check below rejects it.
            if (tagOwnerTable is null || !seenAudit.Add(tagOwnerRowId)) continue;
            // Display name is tried from the tag format owner, then the table's DisplayName
            // attribute, then the raw class name.
            string displayClass = TagFormatReader.GetFormatOwnerDisplayName(tagOwnerTable) ?? SafeDisplayName(tagOwnerTable) ?? tagOwnerClass;

            if (!LooksTaggable(project, tagOwnerTable)) continue;
            // The source category comes from the linked (drawn) class, while ClassName holds the
            // owner class. A segment rolled up to its group therefore keeps the segment's category
            // but reports the group's class.
            AuditSourceCategory sourceCategory = AuditSourceCategoryService.Resolve(linkedClass);
            // The tag is read by querying the owner table for its PnPID. A missing column, row or
            // value all become "", which is then flagged as Unassigned.
            string tag = ReadString(tagOwnerTable, tagOwnerRowId, "Tag") ?? "";
            RowAudit row = new()
            {
                DrawingId = drawingId,
                RowId = tagOwnerRowId,
                ClassName = tagOwnerClass,
                SourceCategoryKey = sourceCategory.Key,
                SourceCategoryDisplayName = sourceCategory.DisplayName,
                DisplayClassName = displayClass,
                Tag = tag,
            };

            if (string.IsNullOrWhiteSpace(tag)) row.Problems.Add("Unassigned");
            if (tag.Contains('?')) row.Problems.Add("Contains ?");
            result.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Builds one toggle per category key, ignoring case. The first row in each group supplies the
    /// display name and decides visibility. Because IsHiddenSource also matches ClassName, the
    /// toggle can depend on that first row's class.
    /// </summary>
    private static IReadOnlyList<AuditClassVisibilityOption> BuildSourceOptions(
        IReadOnlyList<RowAudit> rows,
        HashSet<string> hiddenSources)
    {
        return rows
            .GroupBy(r => r.SourceCategoryKey, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                RowAudit first = g.First();
                return new AuditClassVisibilityOption
                {
                    ClassName = first.SourceCategoryKey,
                    DisplayName = first.SourceCategoryDisplayName,
                    IsVisible = !IsHiddenSource(first, hiddenSources),
                };
            })
            .OrderBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds one toggle per owner class name, ignoring case. The display name and visibility are
    /// taken from the group's first row.
    /// </summary>
    private static IReadOnlyList<AuditClassVisibilityOption> BuildClassOptions(
        IReadOnlyList<RowAudit> rows,
        HashSet<string> hiddenClasses)
    {
        return rows
            .GroupBy(r => r.ClassName, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                RowAudit first = g.First();
                return new AuditClassVisibilityOption
                {
                    ClassName = first.ClassName,
                    DisplayName = first.DisplayClassName,
                    IsVisible = !IsHiddenClass(first, hiddenClasses),
                };
            })
            .OrderBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsHidden(RowAudit row, HashSet<string> hiddenSources, HashSet<string> hiddenClasses)
    {
        // A row is dropped if either filter matches. Source and class settings therefore combine
        // as an OR of exclusions.
        return IsHiddenSource(row, hiddenSources) || IsHiddenClass(row, hiddenClasses);
    }

    private static bool IsHiddenSource(RowAudit row, HashSet<string> hiddenSources)
    {
        // A source entry hides a row when it equals the category key, the category display name,
        // or the class name. Case sensitivity depends on the comparer of the set the config
        // returns.
        return hiddenSources.Contains(row.SourceCategoryKey) ||
               hiddenSources.Contains(row.SourceCategoryDisplayName) ||
               hiddenSources.Contains(row.ClassName);
    }

    private static bool IsHiddenClass(RowAudit row, HashSet<string> hiddenClasses)
    {
        // A class entry may be stored either as the internal class name or as its display name.
        return hiddenClasses.Contains(row.ClassName) || hiddenClasses.Contains(row.DisplayClassName);
    }

    /// <summary>
    /// Groups non-blank tags after trimming, ignoring case. For example, "P-101" and " p-101 "
    /// collide, and both rows get the problem. Two colliding rows therefore add two errors, and the
    /// rows may sit on different drawings.
    /// </summary>
    private static void MarkDuplicateTags(IReadOnlyList<RowAudit> rows)
    {
        foreach (IGrouping<string, RowAudit> group in rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Tag) && !AllowsDuplicateTags(r))
            .GroupBy(r => r.Tag.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1))
        {
            foreach (RowAudit row in group)
                row.Problems.Add("Duplicate in project");
        }
    }

    /// <summary>
    /// Duplicates are allowed when either the source category key is the pipelines category or the
    /// owner class, or one of its ancestors, is a pipeline class.
    /// </summary>
    private static bool AllowsDuplicateTags(RowAudit row)
    {
        if (string.Equals(row.SourceCategoryKey, "category:Pipelines", StringComparison.OrdinalIgnoreCase))
            return true;

        return IsPipelineClass(row.ClassName);
    }

    private static bool IsPipelineClass(string className)
    {
        if (string.IsNullOrWhiteSpace(className)) return false;

        string[] pipelineClasses =
        {
            "Line",
            "Lines",
            "PipeLine",
            "PipeLines",
            "PipeLineGroup",
            "PipeLineGroups",
            "PipeLineSegments",
            "P3dLineGroup",
            "P3dLineGroups",
            "Primary",
        };

        if (pipelineClasses.Contains(className, StringComparer.OrdinalIgnoreCase))
            return true;

        // A class not in the list still counts as a pipeline class if any class in its chain from
        // PlantClassProvider is in the list.
        return PlantClassProvider.GetClassChain(className)
            .Any(c => pipelineClasses.Contains(c, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every loaded drawing gets an entry, including ones with no audited rows, which report zero
    /// counts and empty summaries. The list is ordered by error count, highest first, then by name
    /// ignoring case.
    /// </summary>
    private static IReadOnlyList<ProjectTagAuditDrawing> BuildDrawingResults(
        Dictionary<long, DrawingInfo> drawings,
        IReadOnlyList<RowAudit> rows)
    {
        Dictionary<long, List<RowAudit>> byDrawing = rows
            .GroupBy(r => r.DrawingId)
            .ToDictionary(g => g.Key, g => g.ToList());

        List<ProjectTagAuditDrawing> result = new();
        foreach (DrawingInfo drawing in drawings.Values)
        {
            // TryGetValue leaves drawingRows null for drawings without rows, and the next line
            // replaces that with an empty list.
            byDrawing.TryGetValue(drawing.Id, out List<RowAudit>? drawingRows);
            drawingRows ??= new List<RowAudit>();
            // A row with several problems still counts as a single error here.
            int errorCount = drawingRows.Count(r => r.HasProblems);
            int okCount = drawingRows.Count - errorCount;
            string sources = BuildSourceSummary(drawingRows);
            string summary = BuildSummary(drawingRows);
            result.Add(new ProjectTagAuditDrawing
            {
                DrawingId = drawing.Id,
                DrawingName = drawing.Name,
                DrawingPath = drawing.Path,
                TotalCount = drawingRows.Count,
                OkCount = okCount,
                ErrorCount = errorCount,
                Sources = sources,
                Summary = summary,
            });
        }

        return result
            .OrderByDescending(d => d.ErrorCount)
            .ThenBy(d => d.DrawingName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// For example, three rows in category A and one in B give "A: 3; B: 1". Equal counts are
    /// ordered by name, ignoring case.
    /// </summary>
    private static string BuildSourceSummary(IReadOnlyList<RowAudit> rows)
    {
        List<string> parts = rows
            .GroupBy(r => r.SourceCategoryDisplayName, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => $"{g.Key}: {g.Count()}")
            .ToList();
        return parts.Count == 0 ? "" : string.Join("; ", parts);
    }

    /// <summary>
    /// Counts problem labels, not rows. A row with two labels contributes to two entries, so these
    /// figures can add up to more than ErrorCount.
    /// </summary>
    private static string BuildSummary(IReadOnlyList<RowAudit> rows)
    {
        List<string> parts = rows
            .SelectMany(r => r.Problems)
            .GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => $"{g.Key}: {g.Count()}")
            .ToList();
        return parts.Count == 0 ? "" : string.Join("; ", parts);
    }

    private static bool LooksTaggable(Project project, PnPTable? table)
    {
        // A table counts as taggable if it has a Tag column. Failing that, it counts if its tag
        // format contains at least one placeholder token; a null table or a throwing format read
        // gives false.
        if (HasColumn(table, "Tag")) return true;
        try
        {
            return TagFormatReader.GetFormatTokens(project, table)
                .Any(t => t.IsPlaceholder);
        }
        catch { return false; }
    }

    /// <summary>
    /// Tries the line-group owner first, then the owner named by the tag format's class prefix. If
    /// neither gives a non-negative id, the row owns its own tag.
    /// </summary>
    private static int FindTagOwnerRow(Project project, DataLinksManager dlm,
        int rowId, string className, PnPTable table)
    {
        int lineGroupRow = FindLineGroupRow(dlm, rowId, className);
        if (lineGroupRow >= 0) return lineGroupRow;

        int prefixedRow = FindPrefixedTagOwner(project, dlm, rowId, className, table);
        if (prefixedRow >= 0) return prefixedRow;

        return rowId;
    }

    /// <summary>
    /// Returns -1 at once unless the row is a line segment. Otherwise it tries the signal-line
    /// relationship table, then the pipe-line table, then any related row of class PipeLineGroup,
    /// SignalLineGroup or P3dLineGroup, in that order.
    /// </summary>
    private static int FindLineGroupRow(DataLinksManager dlm, int rowId, string className)
    {
        IReadOnlyList<string> chain = PlantClassProvider.GetClassChain(className);
        if (!IsLineSegmentClass(className, chain)) return -1;

        if (chain.Contains("SignalLines", StringComparer.OrdinalIgnoreCase))
        {
            int row = FindRelatedRowByRelationshipTable(dlm, rowId,
                "SignalLineGroupRelationship", "SignalLine", "SignalLineGroup");
            if (row >= 0) return row;
        }

        if (chain.Contains("PipeLines", StringComparer.OrdinalIgnoreCase) ||
            chain.Contains("Line", StringComparer.OrdinalIgnoreCase) ||
            chain.Contains("Lines", StringComparer.OrdinalIgnoreCase))
        {
            int row = FindRelatedRowByRelationshipTable(dlm, rowId,
                "PipeLineGroupRelationship", "PipeLine", "PipeLineGroup");
            if (row >= 0) return row;
        }

        int pipeLineGroup = FindRelatedRowOfClass(dlm, rowId, "PipeLineGroup");
        if (pipeLineGroup >= 0) return pipeLineGroup;
        int signalLineGroup = FindRelatedRowOfClass(dlm, rowId, "SignalLineGroup");
        if (signalLineGroup >= 0) return signalLineGroup;
        return FindRelatedRowOfClass(dlm, rowId, "P3dLineGroup");
    }

    /// <summary>
    /// Matches either the class itself or any ancestor in the supplied chain against the segment
    /// list, ignoring case.
    /// </summary>
    private static bool IsLineSegmentClass(string className, IReadOnlyList<string> chain)
    {
        string[] lineSegmentClasses =
        {
            "Line",
            "Lines",
            "PipeLine",
            "PipeLines",
            "PipeLineSegment",
            "PipeLineSegments",
            "SignalLine",
            "SignalLines",
            "Primary",
            "Secondary",
            "Pipe",
            "Pipes",
            "PipeSegment",
            "PipeSegments",
            "P3dLineSegment",
            "P3dLineSegments",
        };

        if (lineSegmentClasses.Contains(className, StringComparer.OrdinalIgnoreCase))
            return true;

        return chain.Any(c => lineSegmentClasses.Contains(c, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The class prefix shared by the tag format tokens names the class whose related row owns the
    /// tag. A line-group prefix is honoured only for segment rows; any other row with such a prefix
    /// keeps its own tag.
    /// </summary>
    private static int FindPrefixedTagOwner(Project project, DataLinksManager dlm,
        int rowId, string className, PnPTable table)
    {
        try
        {
            IReadOnlyList<TagFormatReader.Token> tokens = TagFormatReader.GetFormatTokens(project, table);
            string prefix = TagFormatReader.GetCommonClassPrefix(tokens);
            if (string.IsNullOrWhiteSpace(prefix)) return -1;

            IReadOnlyList<string> chain = PlantClassProvider.GetClassChain(className);
            if (IsLineGroupClass(prefix) && !IsLineSegmentClass(className, chain))
                return -1;

            int related = FindRelatedRowOfClass(dlm, rowId, prefix);
            if (related >= 0) return related;

            // If no related row of the prefix class is found, only the two line-group prefixes
            // fall back to their relationship tables; any other prefix gives -1.
            if (string.Equals(prefix, "PipeLineGroup", StringComparison.OrdinalIgnoreCase))
                return FindRelatedRowByRelationshipTable(
                    dlm, rowId, "PipeLineGroupRelationship", "PipeLine", "PipeLineGroup");
            if (string.Equals(prefix, "SignalLineGroup", StringComparison.OrdinalIgnoreCase))
                return FindRelatedRowByRelationshipTable(
                    dlm, rowId, "SignalLineGroupRelationship", "SignalLine", "SignalLineGroup");
        }
        catch { }

        return -1;
    }

    /// <summary>
    /// Matches the class itself or any class in its chain against the line-group names.
    /// </summary>
    private static bool IsLineGroupClass(string className)
    {
        string[] lineGroupClasses =
        {
            "PipeLineGroup",
            "PipeLineGroups",
            "SignalLineGroup",
            "SignalLineGroups",
            "P3dLineGroup",
            "P3dLineGroups",
            "LineGroup",
            "LineGroups",
        };

        if (lineGroupClasses.Contains(className, StringComparer.OrdinalIgnoreCase))
            return true;

        return PlantClassProvider.GetClassChain(className)
            .Any(c => lineGroupClasses.Contains(c, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the first related row, other than the row itself, whose class or ancestor chain
    /// matches the target, in the order GetRelatedRowIds yields them. It returns -1 when there is
    /// no match or on any exception.
    /// </summary>
    private static int FindRelatedRowOfClass(DataLinksManager dlm, int rowId, string targetClassName)
    {
        try
        {
            var related = dlm.GetRelatedRowIds(rowId);
            if (related is null) return -1;

            foreach (int relatedId in related)
            {
                if (relatedId == rowId) continue;
                if (IsRowOfClass(dlm, relatedId, targetClassName))
                    return relatedId;
            }
        }
        catch { }

        return -1;
    }

    /// <summary>
    /// First looks for relationship rows where the source-role column equals rowId and returns
    /// their target-role value. If that lookup finds nothing or throws, it searches the target role
    /// and returns the source-role value. For example, a row holding PipeLine=42 and
    /// PipeLineGroup=77 maps 42 to 77.
    /// </summary>
    private static int FindRelatedRowByRelationshipTable(DataLinksManager dlm, int rowId,
        string relationshipType, string sourceRole, string targetRole)
    {
        try
        {
            PnPTable? relationshipTable = dlm.GetPnPDatabase()?.Tables[relationshipType];
            if (relationshipTable is null) return -1;

            PnPRow[]? rows = null;
            try { rows = relationshipTable.Select($"{sourceRole}={rowId}"); }
            catch { }

            if (rows is null || rows.Length == 0)
            {
                try { rows = relationshipTable.Select($"{targetRole}={rowId}"); }
                catch { }
                if (rows is null || rows.Length == 0) return -1;

                foreach (PnPRow relRow in rows)
                {
                    int related = ReadInt(relRow, sourceRole);
                    // Values equal to rowId are skipped, so a relationship pointing back at the
                    // same row is never returned.
                    if (related >= 0 && related != rowId) return related;
                }
                return -1;
            }

            foreach (PnPRow relRow in rows)
            {
                int related = ReadInt(relRow, targetRole);
                if (related >= 0 && related != rowId) return related;
            }
        }
        catch { }

        return -1;
    }

    /// <summary>
    /// True when the row's class equals the target or the target appears among that class's
    /// ancestors. Negative ids, blank class names and exceptions all give false.
    /// </summary>
    private static bool IsRowOfClass(DataLinksManager dlm, int rowId, string targetClassName)
    {
        if (rowId < 0) return false;
        try
        {
            string className = dlm.GetObjectClassname(rowId);
            if (string.IsNullOrWhiteSpace(className)) return false;
            if (string.Equals(className, targetClassName, StringComparison.OrdinalIgnoreCase)) return true;
            return PlantClassProvider.GetClassChain(className)
                .Contains(targetClassName, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Column names are compared ignoring case. A null table raises inside the try block and so
    /// yields false.
    /// </summary>
    private static bool HasColumn(PnPTable? table, string columnName)
    {
        try
        {
            foreach (PnPColumn column in table!.AllColumns)
            {
                if (string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Null, DBNull, whitespace-only text and a missing column all come back as null, which callers
    /// treat as "no value".
    /// </summary>
    private static string? ReadString(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            if (value is null || value == DBNull.Value) return null;
            string text = value.ToString() ?? "";
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch { return null; }
    }

    /// <summary>
    /// Checks that the column exists before querying, then looks up the row by PnPID and reads the
    /// first match only.
    /// </summary>
    private static string? ReadString(PnPTable table, int rowId, string columnName)
    {
        if (!HasColumn(table, columnName)) return null;
        try
        {
            PnPRow[] rows = table.Select($"PnPID={rowId}");
            if (rows is null || rows.Length == 0) return null;
            return ReadString(rows[0], columnName);
        }
        catch { return null; }
    }

    /// <summary>
    /// Accepts long, int or any value whose text parses as a long. Anything else, including null
    /// and read errors, gives 0, which callers treat as an invalid id.
    /// </summary>
    private static long ReadLong(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            if (value is null || value == DBNull.Value) return 0L;
            if (value is long longValue) return longValue;
            if (value is int intValue) return intValue;
            return long.TryParse(value.ToString(), out long parsed) ? parsed : 0L;
        }
        catch { return 0L; }
    }

    /// <summary>
    /// Values outside the int range become -1, so 3000000000 reads as -1 and fails the non-negative
    /// checks in the relationship lookup.
    /// </summary>
    private static int ReadInt(PnPRow row, string columnName)
    {
        long value = ReadLong(row, columnName);
        return value is >= int.MinValue and <= int.MaxValue ? (int)value : -1;
    }

    /// <summary>
    /// Returns "" only when every candidate is null or whitespace.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Prefers the project folder joined with the relative path when that file exists. Next it uses
    /// the stored absolute path, then the joined path even if it is missing, and finally the bare
    /// relative path, which may be "". For example, with folder "D:\Proj" and an existing
    /// "PID\A.dwg", the result is "D:\Proj\PID\A.dwg".
    /// </summary>
    private static string ResolveDwgPath(string absolutePath, string relativePath, string projectFolder)
    {
        if (!string.IsNullOrWhiteSpace(relativePath) && !string.IsNullOrWhiteSpace(projectFolder))
        {
            string combined = Path.Combine(projectFolder, relativePath);
            if (File.Exists(combined)) return combined;
        }
        if (!string.IsNullOrWhiteSpace(absolutePath)) return absolutePath;
        if (!string.IsNullOrWhiteSpace(relativePath) && !string.IsNullOrWhiteSpace(projectFolder))
            return Path.Combine(projectFolder, relativePath);
        return relativePath;
    }

    private static string? SafeDisplayName(PnPTable table)
    {
        try { return table.GetTableAttributeValue("DisplayName"); }
        catch { return null; }
    }

    /// <summary>
    /// The drawing's id, name and resolved path, used only to build the per-drawing results.
    /// </summary>
    private sealed record DrawingInfo(long Id, string Name, string Path);

    /// <summary>
    /// One audited tag owner. Problems starts empty, is filled during loading and by
    /// MarkDuplicateTags, and HasProblems drives the per-drawing error count.
    /// </summary>
    private sealed class RowAudit
    {
        public long DrawingId { get; init; }
        public int RowId { get; init; }
        public string ClassName { get; init; } = "";
        public string SourceCategoryKey { get; init; } = "";
        public string SourceCategoryDisplayName { get; init; } = "";
        public string DisplayClassName { get; init; } = "";
        public string Tag { get; init; } = "";
        public List<string> Problems { get; } = new();
        public bool HasProblems => Problems.Count > 0;
    }
}
