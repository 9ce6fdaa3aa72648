/*
 * Audits the tags of every taggable object in the active Plant 3D drawing. Scan resolves the
 * project context, then walks layout blocks and named block definitions inside a document lock and
 * read-only transaction. Each entity is resolved to its tag row, and one item is kept per tag row
 * unless the configured hidden sources or classes exclude it. Each kept item gets tag-format and
 * configured extra property values plus its base problems. After the transaction, drawing-wide and
 * project-wide duplicate checks run and statuses are set, and the items come back with problem
 * items first.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using AssigntagExtended.Config;
using AssigntagExtended.Models;
using AssigntagExtended.Plant;

namespace AssigntagExtended.Core;

internal static class ActiveDrawingTagScanner
{
    public static TagScanResult Scan(Document doc, ExtendedConfig config)
    {
        // A null context means the drawing is not a Plant P&ID or piping drawing, so the scan
        // stops with an empty, unsuccessful result.
        PlantProjectPartContext? ctx = PlantProjectPartResolver.ResolveForDocument(doc);
        if (ctx is null)
            return new([], "No Plant 3D P&ID or 3D piping drawing active.", false);

        Project project = ctx.Project;
        DataLinksManager linksManager = ctx.DataLinksManager;
        // Keyed by tag row id so that several entities pointing at the same tag row produce only
        // one audit item.
        var items = new Dictionary<int, TagAuditItem>();
        var hiddenSources = config.HiddenAuditSourceSet();
        var hiddenClasses = config.HiddenAuditClassSet();

        // The lock and open-close transaction cover every read of block table records and
        // entities; nothing is written, so Commit only ends the transaction.
        using (doc.LockDocument())
        using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);

            foreach (ObjectId btrId in bt)
            {
                if (tr.GetObject(btrId, OpenMode.ForRead) is not BlockTableRecord owner) continue;
                if (owner.IsFromExternalReference) continue;
                // Layout blocks (model and paper space) are always scanned; other blocks are
                // scanned only when they are not anonymous.
                if (!(owner.IsLayout || !owner.IsAnonymous)) continue;

                foreach (ObjectId objectId in owner)
                {
                    if (objectId.IsNull || objectId.IsErased) continue;

                    TagTarget? target = TagTargetResolver.Resolve(
                        objectId,
                        project,
                        linksManager,
                        ctx.PartKey);
                    if (target is null) continue;

                    // The first entity seen for a tag row wins; later entities linked to the same
                    // row are skipped before any data is read.
                    if (items.ContainsKey(target.TagRowId)) continue;

                    TagAuditItem item = BuildItem(target, config);
                    if (IsHidden(item, hiddenSources, hiddenClasses))
                        continue;

                    // Hidden items are never stored, so another entity with the same tag row is
                    // rebuilt and tested again.
                    items[target.TagRowId] = item;
                }
            }

            tr.Commit();
        }

        // Both duplicate checks run after the transaction has closed because they read only the
        // Plant data tables, not drawing entities.
        var results = items.Values.ToList();
        MarkDuplicateTags(results);
        MarkProjectDuplicates(results);
        foreach (TagAuditItem item in results)
            FinalizeStatus(item);

        // OrderByDescending on the bool puts items with problems first, then sorts by class
        // display name, tag and row id.
        return new(
            results
                .OrderByDescending(i => i.HasProblems)
                .ThenBy(i => i.DisplayClassName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Tag, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.TagRowId)
                .ToList(),
            $"{results.Count} taggable item(s) found in {ctx.DisplayName} drawing {System.IO.Path.GetFileName(doc.Name)}.",
            true);
    }

    /// <summary>
    /// The source category is checked first; the class set then matches either the raw tag class
    /// name or its display name.
    /// </summary>
    private static bool IsHidden(TagAuditItem item, HashSet<string> hiddenSources, HashSet<string> hiddenClasses)
    {
        if (AuditSourceCategoryService.IsHidden(item.SourceClassName, hiddenSources))
            return true;
        if (hiddenClasses.Count == 0) return false;
        return hiddenClasses.Contains(item.TagClassName) || hiddenClasses.Contains(item.DisplayClassName);
    }

    private static TagAuditItem BuildItem(
        TagTarget target,
        ExtendedConfig config)
    {
        string? tag = ReadString(target.Table, target.TagRowId, "Tag");
        // The display name falls back from the tag format owner's name, to the table's DisplayName
        // attribute, to the raw tag class name.
        string displayClassName = TagFormatReader.GetFormatOwnerDisplayName(target.Table) ?? SafeDisplayName(target.Table) ?? target.TagClassName;

        AuditSourceCategory sourceCategory = AuditSourceCategoryService.Resolve(target.SourceClassName);

        var item = new TagAuditItem
        {
            ObjectId = target.ObjectId,
            SourceRowId = target.SourceRowId,
            SourceClassName = target.SourceClassName,
            AuditSourceKey = sourceCategory.Key,
            AuditSourceDisplayName = sourceCategory.DisplayName,
            TagRowId = target.TagRowId,
            TagClassName = target.TagClassName,
            DisplayClassName = displayClassName,
            PartKey = target.PartKey,
            Project = target.Project,
            DataLinksManager = target.DataLinksManager,
            Table = target.Table,
            Handle = target.ObjectId.Handle.ToString(),
            Tag = tag ?? "",
        };

        // Order matters: format placeholder columns are added first so configured extras with the
        // same column are skipped, and the "Tag owner" entry from AddBaseProblems is inserted last
        // at index 0.
        AddTagFormatProperties(item, target);
        AddConfiguredExtraProperties(item, target, config);
        AddBaseProblems(item);
        return item;
    }

    /// <summary>
    /// Adds one property per placeholder column of the class's tag format, named by the raw column
    /// name; if the format cannot be read, no properties are added.
    /// </summary>
    private static void AddTagFormatProperties(TagAuditItem item, TagTarget target)
    {
        IReadOnlyList<string> columns;
        try
        {
            columns = TagFormatReader.GetPlaceholderColumns(
                TagFormatReader.GetFormatTokens(target.Project, target.Table));
        }
        catch { columns = []; }

        foreach (string columnName in columns)
        {
            string value = ReadString(target.Table, target.TagRowId, columnName) ?? "";
            item.ExtraProperties.Add(new TagAuditPropertyValue { Name = columnName, Value = value });
        }
    }

    private static void AddConfiguredExtraProperties(
        TagAuditItem item,
        TagTarget target,
        ExtendedConfig config)
    {
        AssignTagClassScope scope = PlantClassProvider.ScopeFromPartKey(target.PartKey);
        IReadOnlyList<string> chain = PlantClassProvider.GetClassChain(scope, target.TagClassName);
        // When the provider knows no chain, the tag class alone is used so class-specific extras
        // still resolve.
        if (chain.Count == 0)
            chain = [target.TagClassName];

        HashSet<string> existingNames = item.ExtraProperties
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (ResolvedExtra extra in config.ResolveExtras(scope, chain))
        {
            // Deduplication is by column name, case-insensitive, against both format columns and
            // extras already added, even though extras are stored under their display names.
            if (!existingNames.Add(extra.ColumnName))
                continue;

            string displayName = config.ResolveDisplayName(scope, extra.ColumnName, chain);
            string value = ReadString(target.Table, target.TagRowId, extra.ColumnName) ?? "";
            item.ExtraProperties.Add(new TagAuditPropertyValue { Name = displayName, Value = value });
        }
    }

    private static void AddBaseProblems(TagAuditItem item)
    {
        // An empty tag is reported as "Unassigned"; a tag such as "P-?-001" adds "Contains ?".
        if (string.IsNullOrWhiteSpace(item.Tag))
            AddProblem(item, "Unassigned");
        if (item.Tag.Contains('?'))
            AddProblem(item, "Contains ?");
        // When the entity's own row differs from the row holding the tag, the owning class and row
        // are shown first in the property list.
        if (item.IsRowRedirected)
        {
            item.ExtraProperties.Insert(0, new TagAuditPropertyValue
            {
                Name = "Tag owner",
                Value = $"{item.TagClassName} #{item.TagRowId}"
            });
        }
    }

    /// <summary>
    /// Groups non-empty tags by trimmed, case-insensitive text, so "P-101" and " p-101" form a
    /// group of two and both get the problem. Pipeline items are left out because they may share
    /// tags.
    /// </summary>
    private static void MarkDuplicateTags(IReadOnlyList<TagAuditItem> items)
    {
        IEnumerable<IGrouping<string, TagAuditItem>> groups = items
            .Where(i => !string.IsNullOrWhiteSpace(i.Tag))
            .Where(i => !AllowsDuplicateTags(i))
            .GroupBy(i => i.Tag.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1);

        foreach (IGrouping<string, TagAuditItem> group in groups)
            foreach (TagAuditItem item in group)
                AddProblem(item, "Duplicate in drawing");
    }

    /// <summary>
    /// Queries the tag class table for any other row holding the same tag; items without a table or
    /// with an empty tag are skipped.
    /// </summary>
    private static void MarkProjectDuplicates(IReadOnlyList<TagAuditItem> items)
    {
        foreach (TagAuditItem item in items.Where(i => !string.IsNullOrWhiteSpace(i.Tag)))
        {
            if (AllowsDuplicateTags(item)) continue;
            if (item.Table is null) continue;

            int matches = CountProjectTagMatches(item.Table, item.Tag, item.TagRowId);
            if (matches > 0)
                AddProblem(item, "Duplicate in project");
        }
    }

    /// <summary>
    /// Counts rows whose Tag equals the given value, excluding the item's own row and rows without
    /// a positive PnPID. A missing Tag column or any query error yields 0, so no problem is
    /// reported.
    /// </summary>
    private static int CountProjectTagMatches(PnPTable table, string tag, int ownRowId)
    {
        if (!HasColumn(table, "Tag"))
            return 0;

        try
        {
            // Single quotes are doubled for the filter, so O'Neil becomes Tag='O''Neil'.
            PnPRow[] rows = table.Select($"Tag='{EscapeFilterValue(tag)}'");
            int count = 0;
            foreach (PnPRow row in rows)
            {
                int id = ReadInt(row, "PnPID");
                if (id > 0 && id != ownRowId) count++;
            }
            return count;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Runs only after both duplicate checks so that their problems are reflected in the status.
    /// </summary>
    private static void FinalizeStatus(TagAuditItem item)
    {
        if (item.HasProblems)
        {
            item.Status = "Problem";
            item.StatusIcon = "!";
            return;
        }
        item.Status = "OK";
        item.StatusIcon = "OK";
    }

    /// <summary>
    /// Problems is a "; "-separated list with case-insensitive deduplication. For example,
    /// "Unassigned" followed by "Duplicate in drawing" gives "Unassigned; Duplicate in drawing",
    /// and adding "unassigned" again changes nothing.
    /// </summary>
    private static void AddProblem(TagAuditItem item, string problem)
    {
        if (string.IsNullOrWhiteSpace(problem)) return;
        if (item.Problems.Split(';').Select(p => p.Trim())
            .Contains(problem, StringComparer.OrdinalIgnoreCase)) return;
        item.Problems = string.IsNullOrWhiteSpace(item.Problems)
            ? problem : item.Problems + "; " + problem;
        item.HasProblems = true;
    }

    /// <summary>
    /// Pipeline-like items (by audit category, source class or tag class) are exempt from both
    /// duplicate checks.
    /// </summary>
    private static bool AllowsDuplicateTags(TagAuditItem item)
    {
        if (string.Equals(item.AuditSourceKey, "category:Pipelines", StringComparison.OrdinalIgnoreCase))
            return true;
        return IsPipelineClass(item.SourceClassName) || IsPipelineClass(item.TagClassName);
    }

    private static bool IsPipelineClass(string className)
    {
        if (string.IsNullOrWhiteSpace(className)) return false;

        // A class counts as a pipeline if its own name or any name in its class chain is in this
        // list, compared case-insensitively.
        string[] pipelineClasses =
        [
            "Line", "Lines", "PipeLine", "PipeLines",
            "PipeLineGroup", "PipeLineGroups", "PipeLineSegments",
            "P3dLineGroup", "P3dLineGroups", "Primary"
        ];

        if (pipelineClasses.Contains(className, StringComparer.OrdinalIgnoreCase))
            return true;

        return PlantClassProvider.GetClassChain(className)
            .Any(c => pipelineClasses.Contains(c, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when the column is missing, no row has this PnPID, the value is DBNull or
    /// empty, or the read throws; callers turn null into "".
    /// </summary>
    private static string? ReadString(PnPTable table, int rowId, string columnName)
    {
        if (!HasColumn(table, columnName)) return null;
        try
        {
            PnPRow[] rows = table.Select($"PnPID={rowId}");
            if (rows is null || rows.Length == 0) return null;
            object? value = rows[0][columnName];
            if (value is null || value == DBNull.Value) return null;
            string? text = value.ToString();
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch { return null; }
    }

    /// <summary>
    /// Column names match case-insensitively; an error while listing columns is treated as "no such
    /// column".
    /// </summary>
    private static bool HasColumn(PnPTable table, string columnName)
    {
        try
        {
            foreach (PnPColumn c in table.AllColumns)
                if (string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns -1 for null, DBNull, unparsable values or errors. A long outside the int range fails
    /// TryParse on its text, so it also gives -1.
    /// </summary>
    private static int ReadInt(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            if (value is null || value == DBNull.Value) return -1;
            if (value is int i) return i;
            if (value is long l && l <= int.MaxValue && l >= int.MinValue) return (int)l;
            return int.TryParse(value.ToString(), out int parsed) ? parsed : -1;
        }
        catch { return -1; }
    }

    private static string EscapeFilterValue(string value) => value.Replace("'", "''");

    private static string? SafeDisplayName(PnPTable table)
    {
        try { return table.GetTableAttributeValue("DisplayName"); }
        catch { return null; }
    }
}

/// <summary>
/// Success is false only when no Plant context was found; an empty drawing still succeeds with zero
/// items.
/// </summary>
internal sealed record TagScanResult(IReadOnlyList<TagAuditItem> Items, string Message, bool Success);
