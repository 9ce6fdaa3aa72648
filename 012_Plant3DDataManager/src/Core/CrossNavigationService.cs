/*
 * Finds the counterpart of a selected Plant 3D or P&ID component in the other project part, then
 * opens its drawing and zooms to it. FindOppositeAndZoom turns the user's selection into a
 * normalized scope and row id, promoting a line segment to its line group when one is found.
 * FindOpposite reads that row through the matching toolkit, runs a project scan, evaluates the
 * match and lets the user pick among candidates. It then resolves the target's project part and
 * hands a DataManagerRow to DrawingNavigationService. The project path is captured before the scan
 * and rechecked after it and after the pick, so a project switch during either modal step cancels
 * navigation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Autodesk.ProcessPower.DataObjects;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DDataManager.Core;

internal static class CrossNavigationService
{
    /// <summary>
    /// Entry point; every failure comes back as an error OperationResult with a user-facing message
    /// rather than an exception.
    /// </summary>
    public static OperationResult FindOppositeAndZoom()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return OperationResult.Error("No active drawing.");

        if (!TryResolveSelectedSource(doc, out SelectedSource source))
            return OperationResult.Error("Select one Plant 3D or P&ID component first.");

        return FindOpposite(source);
    }

    /// <summary>
    /// Prefers the implied (pickfirst) selection and prompts for one entity only when none exists.
    /// It then asks each available context's data links manager for a row id, and the first context
    /// returning a positive id wins. A context that throws is skipped and the next one tried. It
    /// returns false when the prompt is cancelled or no context knows the object.
    /// </summary>
    private static bool TryResolveSelectedSource(Document doc, out SelectedSource source)
    {
        source = default;
        ObjectId selectedId = ObjectId.Null;
        Editor editor = doc.Editor;
        PromptSelectionResult preselection = editor.SelectImplied();
        if (preselection.Status == PromptStatus.OK && preselection.Value != null)
            selectedId = preselection.Value.GetObjectIds().FirstOrDefault();

        if (selectedId.IsNull)
        {
            PromptEntityResult entity = editor.GetEntity("\nSelect Plant 3D or P&ID component: ");
            if (entity.Status != PromptStatus.OK) return false;
            selectedId = entity.ObjectId;
        }

        foreach (Plant3DDataManager.Models.ProjectPartContext context in DataManagerScanner.GetAvailableContexts(false))
        {
            try
            {
                int selectedRowId = context.DataLinksManager.FindAcPpRowId(selectedId);
                if (selectedRowId <= 0) continue;

                // Normalizing here lets later scope comparisons treat any PnId-like or Piping-like
                // scope name as a single value.
                string scope = NormalizeScope(context.Scope.ToString());
                string className = ResolveClassName(context, selectedRowId);
                // Segments are matched through their line group; if no group row is found, the
                // segment's own row is used below.
                if (IsLineSegment(context, className))
                {
                    int lineGroupRowId = FindRelatedLineGroupRow(context, selectedRowId);
                    if (lineGroupRowId > 0)
                    {
                        source = new SelectedSource(scope, lineGroupRowId);
                        return true;
                    }
                }

                source = new SelectedSource(scope, selectedRowId);
                return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Runs read, class check, scan, completeness check, project check, evaluation, pick, second
    /// project check and navigation strictly in that order, each failing step returning early. Any
    /// exception thrown along the way is reported with its message instead of propagating.
    /// </summary>
    private static OperationResult FindOpposite(SelectedSource source)
    {
        try
        {
            // Captured before the modal scan so IsCurrent can detect that the user switched
            // projects meanwhile.
            string projectPath = Plant3DToolkit.Matching.Plant.MatchingProject.CurrentProjectPath();
            Plant3DToolkit.Matching.MatchObject? selected = Plant3DToolkit.Matching.Plant.MatchingProjectScanner.ReadNavigationSource(source.Scope, source.RowId);
            if (selected is null) return OperationResult.Error("Selected object could not be read from the current project.");
            // Classes the automatic matcher does not cover are rejected before the costly scan
            // runs.
            if (!Plant3DToolkit.Matching.AutomaticMatching.CoversClass(selected))
                return OperationResult.Error("Nozzles and 3D supports have no counterpart found by tag. Select the equipment or the line instead.");
            Plant3DToolkit.Matching.Plant.MatchingProjectSnapshot? scan = UI.CrossNavigationScanWindow.Scan(selected);
            if (scan is null || scan.Cancelled)
                return OperationResult.Error("Finding a corresponding component was cancelled. Your selected component is unchanged.");
            // Partial scan data could produce false matches or misses, so it is refused; issues
            // are joined with "; ".
            if (!scan.Data.IsComplete)
                return OperationResult.Error("The project could not be read completely. Try again after resolving: " + string.Join("; ", scan.Data.Issues));
            if (!Plant3DToolkit.Matching.Plant.MatchingProject.IsCurrent(projectPath))
                return OperationResult.Error("Project changed during matching. Try again in the current project.");
            Plant3DToolkit.Matching.MatchResult matched = Plant3DToolkit.Matching.MatchingEvaluator.Evaluate(selected, scan.Data);
            // Only Unique and Ambiguous continue; every other status ends here with its reasons
            // appended to the message.
            if (matched.Status != Plant3DToolkit.Matching.MatchStatus.Unique && matched.Status != Plant3DToolkit.Matching.MatchStatus.Ambiguous)
            {
                string prefix = matched.Status == Plant3DToolkit.Matching.MatchStatus.InsufficientIdentity
                    ? "The selected component has no complete tag yet, so its counterpart cannot be identified. "
                    : matched.Status == Plant3DToolkit.Matching.MatchStatus.NoCounterpart
                        ? "No corresponding component was found. Check that both sides have the same tag, or that the tag values agree. "
                        : "Matching could not be completed. ";
                return OperationResult.Error(prefix + string.Join("; ", matched.Reasons));
            }

            // Each candidate's affected drawings and related rows are looked up in the scan by the
            // key "Scope:RowId", for example scope X and row 42 give "X:42", with empty lists when
            // absent. IsPipelineGroup is set when the class name contains "LineGroup" in any case,
            // such as "P3dLineGroup", and the family is the first ancestor class or "".
            CrossNavigationItem? target = ChooseTarget(matched.Candidates.Select(o => new CrossNavigationItem
            {
                Scope = o.Scope,
                RowId = o.RowId,
                ClassName = o.ClassName,
                FamilyName = o.AncestorClasses.FirstOrDefault() ?? "",
                Tag = o.Tag,
                DrawingPath = o.DrawingPath,
                DrawingName = Path.GetFileName(o.DrawingPath),
                IsPipelineGroup = o.ClassName.IndexOf("LineGroup", StringComparison.OrdinalIgnoreCase) >= 0,
                Values = o.Values,
                AffectedDrawings = scan.DrawingPaths.TryGetValue(o.Scope + ":" + o.RowId, out List<string>? paths)
                    ? paths.Select(p => new CrossNavigationDrawing { Path = p, Name = Path.GetFileName(p) }).ToList()
                    : [],
                AffectedRowIds = scan.RelatedRowIds.TryGetValue(o.Scope + ":" + o.RowId, out List<int>? ids) ? ids : []
            }).ToList());
            if (target is null) return OperationResult.Error("Matching component selection cancelled.");
            // Checked again because the candidate window is modal and the project may have changed
            // while it was open.
            if (!Plant3DToolkit.Matching.Plant.MatchingProject.IsCurrent(projectPath)) return OperationResult.Error("Project changed. Navigation cancelled.");
            Plant3DDataManager.Models.ProjectPartContext? context = ResolveContextForItem(target);
            return context is null
                ? OperationResult.Error("Could not resolve the matching project part.")
                : DrawingNavigationService.OpenAndZoomTo(ToDataManagerRow(target, context), DataManagerSettings.DefaultZoomFactor);
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"Finding the corresponding component failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies a chosen candidate into the row shape DrawingNavigationService expects. A blank
    /// family becomes "PipelineGroups" for pipeline groups and stays blank otherwise. Tag is
    /// written first and Values are copied afterwards, so a "Tag" entry in Values replaces it.
    /// </summary>
    private static Plant3DDataManager.Models.DataManagerRow ToDataManagerRow(CrossNavigationItem item, Plant3DDataManager.Models.ProjectPartContext context)
    {
        Plant3DDataManager.Models.DataManagerRow row = new()
        {
            Context = context,
            RowId = item.RowId,
            ClassName = item.ClassName,
            FamilyName = string.IsNullOrWhiteSpace(item.FamilyName) ? item.IsPipelineGroup ? "PipelineGroups" : "" : item.FamilyName,
            DrawingName = item.DrawingName,
            DrawingPath = item.DrawingPath,
            IsPipelineGroup = item.IsPipelineGroup
        };
        row.Values["Tag"] = item.Tag;
        foreach (KeyValuePair<string, string> value in item.Values) row.Values[value.Key] = value.Value;
        foreach (CrossNavigationDrawing drawing in item.AffectedDrawings)
            row.AffectedDrawings.Add(new Plant3DDataManager.Models.DrawingInfo
            {
                Id = drawing.Id,
                Name = drawing.Name,
                Path = drawing.Path
            });
        // Non-positive ids are dropped so only real row ids reach navigation.
        row.AffectedRowIds.AddRange(item.AffectedRowIds.Where(id => id > 0));
        return row;
    }

    /// <summary>
    /// Returns the first context whose normalized scope equals the item's, or null; IsPipelineGroup
    /// is passed through to the context query.
    /// </summary>
    private static Plant3DDataManager.Models.ProjectPartContext? ResolveContextForItem(CrossNavigationItem item)
    {
        string target = NormalizeScope(item.Scope);
        return DataManagerScanner.GetAvailableContexts(item.IsPipelineGroup)
            .FirstOrDefault(c => ScopeMatches(c.Scope.ToString(), target));
    }


    /// <summary>
    /// A single candidate is returned without UI; otherwise the modal picker decides, and a null
    /// Selected is reported by the caller as a cancelled selection.
    /// </summary>
    private static CrossNavigationItem? ChooseTarget(IReadOnlyList<CrossNavigationItem> matches)
    {
        if (matches.Count == 1) return matches[0];

        UI.CrossNavigationCandidatesWindow window = new(matches);
        Application.ShowModalWindow(window);
        return window.Selected;
    }

    private static bool IsLineSegment(Plant3DDataManager.Models.ProjectPartContext context, string className)
    {
        // The fixed name list is checked first; the table walk below starts at the class table's
        // base, so the class table's own name is never compared.
        if (IsLineSegmentClass(className)) return true;

        try
        {
            PnPTable? table = context.Database.Tables[className]?.BaseTable;
            while (table != null)
            {
                // Any ancestor table named "Lines" marks the class as a line segment; lookup
                // failures end the walk and give false.
                if (string.Equals(table.Name, "Lines", StringComparison.OrdinalIgnoreCase)) return true;
                table = table.BaseTable;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Group classes depend on the scope: PnId parts look for pipe and signal line groups, others
    /// for P3d and pipe line groups. Three strategies run in order (relationship model, known
    /// relationship tables, generic related rows of a group class), and the first positive row id
    /// wins. It returns -1 when all three fail.
    /// </summary>
    private static int FindRelatedLineGroupRow(Plant3DDataManager.Models.ProjectPartContext context, int rowId)
    {
        IReadOnlyList<string> candidateClasses = ScopeMatches(context.Scope.ToString(), "PnId")
            ? ["PipeLineGroup", "PipeLineGroups", "SignalLineGroup", "SignalLineGroups"]
            : ["P3dLineGroup", "P3dLineGroups", "PipeLineGroup", "PipeLineGroups"];

        int related = FindRelatedRowByRelationshipModel(context, rowId, candidateClasses);
        if (related > 0) return related;

        (string RelationshipType, string SourceRole, string TargetRole)[] knownRelations =
        [
            ("P3dLineGroupPartRelationship", "Part", "LineGroup"),
            ("P3dLineGroupRelationship", "P3dLine", "P3dLineGroup"),
            ("P3dLineGroupRelationship", "Pipe", "P3dLineGroup"),
            ("PipeLineGroupRelationship", "PipeLine", "PipeLineGroup"),
            ("PipeLineGroupRelationship", "Pipe", "PipeLineGroup"),
            ("PipeLineGroupRelationship", "Line", "PipeLineGroup"),
            ("SignalLineGroupRelationship", "SignalLine", "SignalLineGroup"),
            ("SignalLineGroupRelationship", "Line", "SignalLineGroup")
        ];

        // Each tuple names a relationship table, the column holding the segment's row id and the
        // column holding the group's row id.
        foreach ((string relationshipType, string sourceRole, string targetRole) in knownRelations)
        {
            related = FindRelatedRowByRelationshipTable(context, rowId, relationshipType, sourceRole, targetRole);
            if (related > 0) return related;
        }

        foreach (string className in candidateClasses)
        {
            related = FindRelatedRowOfClass(context, rowId, className);
            if (related > 0) return related;
        }

        return -1;
    }

    /// <summary>
    /// Walks every relationship of the source row and every role of its type, skipping non-positive
    /// ids and the source itself. It returns the first other row whose class is one of the targets,
    /// checked in relationship, role and class order. A relationship whose type cannot be read is
    /// skipped, and any other failure gives -1.
    /// </summary>
    private static int FindRelatedRowByRelationshipModel(
        Plant3DDataManager.Models.ProjectPartContext context,
        int sourceRowId,
        IReadOnlyList<string> targetClassNames)
    {
        try
        {
            PnPRelationship[] relationships = context.Database.SelectRowRelationships(sourceRowId);
            if (relationships is null) return -1;

            foreach (PnPRelationship relationship in relationships)
            {
                PnPRelationshipType? relationshipType = null;
                try { relationshipType = relationship.RelationshipType; } catch { }
                if (relationshipType is null) continue;

                foreach (PnPRoleType role in relationshipType.RoleTypes)
                {
                    int otherRowId = ReadRelationshipRoleValue(relationship, role.Name);
                    if (otherRowId <= 0 || otherRowId == sourceRowId) continue;

                    foreach (string className in targetClassNames)
                    {
                        if (IsRowOfClass(context, otherRowId, className)) return otherRowId;
                    }
                }
            }
        }
        catch
        {
        }

        return -1;
    }

    /// <summary>
    /// Filters the relationship table on the source role column, for example role "Pipe" and row 57
    /// give "Pipe=57". It returns the first positive target-role value that differs from the row
    /// itself. A missing table, failed query or empty result gives -1.
    /// </summary>
    private static int FindRelatedRowByRelationshipTable(
        Plant3DDataManager.Models.ProjectPartContext context,
        int rowId,
        string relationshipType,
        string sourceRole,
        string targetRole)
    {
        try
        {
            PnPTable table = context.Database.Tables[relationshipType];
            if (table is null) return -1;

            PnPRow[]? matches = null;
            try { matches = table.Select($"{sourceRole}={rowId}"); } catch { }
            if (matches is null || matches.Length == 0) return -1;

            foreach (PnPRow match in matches)
            {
                int relatedRowId = ReadInt(match, targetRole);
                if (relatedRowId > 0 && relatedRowId != rowId) return relatedRowId;
            }
        }
        catch
        {
        }

        return -1;
    }

    /// <summary>
    /// Fallback using the data links manager's generic related rows; the first related row of the
    /// exact target class is returned, otherwise -1.
    /// </summary>
    private static int FindRelatedRowOfClass(
        Plant3DDataManager.Models.ProjectPartContext context,
        int rowId,
        string targetClassName)
    {
        try
        {
            var relatedIds = context.DataLinksManager.GetRelatedRowIds(rowId);
            if (relatedIds is null) return -1;

            foreach (int relatedRowId in relatedIds)
            {
                if (relatedRowId == rowId) continue;
                if (IsRowOfClass(context, relatedRowId, targetClassName)) return relatedRowId;
            }
        }
        catch
        {
        }

        return -1;
    }

    /// <summary>
    /// Class names are compared whole and case-insensitively; a failed lookup counts as not
    /// matching.
    /// </summary>
    private static bool IsRowOfClass(Plant3DDataManager.Models.ProjectPartContext context, int rowId, string targetClassName)
    {
        try
        {
            return string.Equals(
                context.DataLinksManager.GetObjectClassname(rowId),
                targetClassName,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Singular and plural spellings are both listed, compared case-insensitively.
    /// </summary>
    private static bool IsLineSegmentClass(string className) =>
        new[]
        {
            "Line", "Lines", "PipeLine", "PipeLines", "PipeLineSegment", "PipeLineSegments",
            "Pipe", "Pipes", "PipeSegment", "PipeSegments", "P3dLineSegment", "P3dLineSegments"
        }.Contains(className, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null and DBNull give -1, an int is returned as is, and a long is cast only when it fits in
    /// an int. Anything else is parsed from its text, so 3000000000 fails both checks and yields
    /// -1.
    /// </summary>
    private static int ReadInt(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            if (value is null || value == DBNull.Value) return -1;
            if (value is int intValue) return intValue;
            if (value is long longValue && longValue <= int.MaxValue && longValue >= int.MinValue)
                return (int)longValue;
            return int.TryParse(value.ToString(), out int parsed) ? parsed : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// A role that cannot be read yields -1, which callers skip as no row.
    /// </summary>
    private static int ReadRelationshipRoleValue(PnPRelationship relationship, string roleName)
    {
        try { return relationship[roleName]; }
        catch { return -1; }
    }

    private static bool ScopeMatches(string left, string right) =>
        string.Equals(NormalizeScope(left), NormalizeScope(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "PnId" is tested before "Piping", so a name containing both maps to "PnId"; names containing
    /// neither pass through unchanged.
    /// </summary>
    private static string NormalizeScope(string scope) =>
        scope.Contains("PnId", StringComparison.OrdinalIgnoreCase)
            ? "PnId"
            : scope.Contains("Piping", StringComparison.OrdinalIgnoreCase)
                ? "Piping"
                : scope;

    /// <summary>
    /// The row that matching reads; for a line segment this may be its line group row rather than
    /// the picked object's row.
    /// </summary>
    private readonly record struct SelectedSource(string Scope, int RowId);

    /// <summary>
    /// Returns "" on null or failure; "" is not a segment name, and the table lookup in
    /// IsLineSegment is guarded.
    /// </summary>
    private static string ResolveClassName(Plant3DDataManager.Models.ProjectPartContext context, int rowId)
    {
        try
        {
            return context.DataLinksManager.GetObjectClassname(rowId) ?? "";
        }
        catch
        {
            return "";
        }
    }
}
