/*
 * Reads class definitions (tables) from the current Plant project's P&ID or piping part database
 * and answers questions about them: which concrete classes to offer, a class's inheritance chain,
 * its columns and display names, and which related drawing objects belong to classes that carry a
 * tag format. A scope maps to the project part key "PnId" or "Piping", and every lookup resolves
 * that part again from PlantApplication.CurrentProject, so no project data is kept between calls.
 * Plant API exceptions are swallowed throughout, so callers get an empty list, null or false
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace AssigntagExtended.Plant;

public static class PlantClassProvider
{
    /// <summary>
    /// Merges both scopes; when a class name exists in both (case-insensitively), the P&amp;ID
    /// entry wins because its list comes first and First() keeps it.
    /// </summary>
    public static IReadOnlyList<ClassInfo> GetClasses() =>
        GetClasses(AssignTagClassScope.PnId)
            .Concat(GetClasses(AssignTagClassScope.Plant3D))
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static IReadOnlyList<ClassInfo> GetClasses(AssignTagClassScope scope)
    {
        var results = new List<ClassInfo>();

        try
        {
            var plant = PlantApplication.CurrentProject;
            // No open project or no parts gives an empty list rather than an error.
            if (plant?.ProjectParts == null) return results;

            var partKey = PartKeyForScope(scope);
            Project? part = null;
            // The indexer may throw for an unknown part key; that ends the same way as a null
            // part.
            try { part = plant.ProjectParts[partKey]; } catch { }
            if (part == null) return results;

            try
            {
                var database = part.DataLinksManager.GetPnPDatabase();
                // Computed once over the whole table set, because exclusion follows inheritance
                // across tables rather than looking at one table alone.
                var excluded = ResolveExcludedTables(database);

                foreach (PnPTable table in database.Tables)
                {
                    if (table.IsAbstract) continue;
                    if (excluded.Contains(table.Name)) continue;
                    // Falls back to the raw table name when the DisplayName attribute is missing
                    // or unreadable.
                    var displayName = SafeGetDisplayName(table) ?? table.Name;
                    results.Add(new ClassInfo(table.Name, displayName));
                }
            }
            catch { }
        }
        catch { }

        // Deduplicates case-insensitively, keeping the first table seen, then sorts by display
        // name; anything collected before an exception is still returned.
        return results
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<string> GetClassChain(string className) =>
        GetClassChain(AssignTagClassScope.PnId, className);

    public static IReadOnlyList<string> GetClassChain(AssignTagClassScope scope, string className)
    {
        var chain = new List<string>();
        var found = FindTable(scope, className);
        if (found == null) return chain;

        try
        {
            PnPTable? current = found.Value.Table;
            int guard = 0;
            // Walks up through BaseTable, most-derived class first; the guard caps the walk at 64
            // entries so the loop ends even if the base chain never reaches null.
            while (current != null && guard++ < 64)
            {
                // Stops at an unnamed table or one whose name starts with PnPBase, so those roots
                // and anything above them stay out; e.g. A -> B -> PnPBase yields [A, B].
                if (string.IsNullOrEmpty(current.Name) ||
                    current.Name.StartsWith("PnPBase", StringComparison.OrdinalIgnoreCase))
                    break;
                chain.Add(current.Name);
                current = current.BaseTable;
            }
        }
        catch { }

        return chain;
    }

    /// <summary>
    /// Collects column names from the table and every base table, keeping the first occurrence of
    /// each name case-insensitively; a failure partway still returns what was gathered, sorted.
    /// </summary>
    public static IReadOnlyList<string> GetAllColumnNames(PnPTable table)
    {
        var columns = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var current = table;
            while (current != null)
            {
                foreach (PnPColumn column in current.AllColumns)
                {
                    if (string.IsNullOrEmpty(column.Name)) continue;
                    if (seen.Add(column.Name))
                        columns.Add(column.Name);
                }
                current = current.BaseTable;
            }
        }
        catch { }

        columns.Sort(StringComparer.OrdinalIgnoreCase);
        return columns;
    }

    /// <summary>
    /// Tries P&amp;ID first and only falls back to the 3D part when that returns null, so a name
    /// present in both resolves to P&amp;ID.
    /// </summary>
    public static (Project Project, PnPTable Table)? FindTable(string className)
    {
        return FindTable(AssignTagClassScope.PnId, className)
            ?? FindTable(AssignTagClassScope.Plant3D, className);
    }

    public static (Project Project, PnPTable Table)? FindTable(AssignTagClassScope scope, string className)
    {
        try
        {
            var plant = PlantApplication.CurrentProject;
            if (plant?.ProjectParts == null) return null;
            Project? part = null;
            try { part = plant.ProjectParts[PartKeyForScope(scope)]; } catch { }
            if (part == null) return null;
            try
            {
                var database = part.DataLinksManager.GetPnPDatabase();
                // A class the database lacks may come back null or throw; both end in a null
                // result.
                var table = database.Tables[className];
                if (table != null) return (part, table);
            }
            catch { }
        }
        catch { }
        return null;
    }

    private static string? SafeGetDisplayName(PnPTable table)
    {
        try
        {
            return table.GetTableAttributeValue("DisplayName");
        }
        catch
        {
            return null;
        }
    }

    public static string? GetColumnDisplayName(string className, string columnName) =>
        GetColumnDisplayName(AssignTagClassScope.PnId, className, columnName);

    public static string? GetColumnDisplayName(AssignTagClassScope scope, string className, string columnName)
    {
        if (string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(columnName))
            return null;

        var found = FindTable(scope, className);
        if (found == null) return null;

        try
        {
            var displayName = found.Value.Table.GetColumnAttribute(columnName, "DisplayName");
            // Null also covers a blank display name or one that only repeats the column name, so
            // null means there is nothing better than the column name to show.
            if (string.IsNullOrWhiteSpace(displayName) ||
                string.Equals(displayName, columnName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return displayName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds the column name in parentheses only when the display name differs; e.g. ("Size",
    /// "Nominal Size") gives "Nominal Size (Size)", while ("Tag", "tag") or ("Tag", null) gives
    /// "Tag".
    /// </summary>
    public static string FormatPropertyLabel(string columnName, string? displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName) &&
            !string.Equals(columnName, displayName, StringComparison.OrdinalIgnoreCase))
        {
            return $"{displayName} ({columnName})";
        }

        return columnName;
    }

    /// <summary>
    /// PnP project part keys: <c>PnId</c> (P&amp;ID) and <c>Piping</c> (3D plant).
    /// </summary>
    public static AssignTagClassScope ScopeFromPartKey(string partKey) =>
        string.Equals(partKey, "Piping", StringComparison.OrdinalIgnoreCase)
            ? AssignTagClassScope.Plant3D
            : AssignTagClassScope.PnId;

    /// <summary>
    /// Inverse of ScopeFromPartKey for the two scopes; any value other than Plant3D maps to PnId.
    /// </summary>
    public static string PartKeyForScope(AssignTagClassScope scope) =>
        scope == AssignTagClassScope.Plant3D ? "Piping" : "PnId";

    /// <summary>
    /// User-facing label for the scope, with the same fallback to P&amp;ID.
    /// </summary>
    public static string DisplayNameForScope(AssignTagClassScope scope) =>
        scope == AssignTagClassScope.Plant3D ? "3D Parts" : "P&ID";

    /// <summary>
    /// Finds related entities whose classes own a tag format, one per class.
    /// </summary>
    public static IReadOnlyList<RelatedEntity> FindRelatedTaggableEntities(
        DataLinksManager dlm,
        ObjectId objectId)
    {
        var results = new List<RelatedEntity>();
        // Keyed by handle value so an object listed more than once is examined only once.
        var visitedEntities = new HashSet<long>();
        var seenClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var related = dlm.GetRelatedAcDbObjectIds(objectId);
            if (related == null) return results;

            foreach (ObjectId id in related)
            {
                // The source object itself never appears in the result.
                if (id == objectId) continue;
                if (!visitedEntities.Add(id.Handle.Value)) continue;

                int rowId;
                string? className;
                try
                {
                    rowId = dlm.FindAcPpRowId(id);
                    // Objects with a negative row id are skipped, since no class name can be read
                    // for them.
                    if (rowId < 0) continue;
                    className = dlm.GetObjectClassname(rowId);
                    if (string.IsNullOrEmpty(className)) continue;
                }
                catch
                {
                    continue;
                }

                // Keeps only the first related object of each class that has a tag format, in the
                // order GetRelatedAcDbObjectIds returns them.
                if (!HasTagFormat(dlm, className)) continue;
                if (!seenClasses.Add(className)) continue;

                var displayName = SafeGetDisplayNameByClassName(dlm, className) ?? className;
                results.Add(new RelatedEntity(id, className, displayName));
            }
        }
        catch { }

        return results;
    }

    /// <summary>
    /// True when the class or any ancestor has a non-empty TagFormatName, so a format set on a base
    /// class counts for its subclasses; a failed read at one level just moves on to its base.
    /// </summary>
    private static bool HasTagFormat(DataLinksManager dlm, string className)
    {
        try
        {
            var database = dlm.GetPnPDatabase();
            var table = database?.Tables[className];
            if (table == null) return false;

            PnPTable? current = table;
            while (current != null)
            {
                string? fmt = null;
                try { fmt = current.GetTableAttributeValue("TagFormatName"); } catch { }
                if (!string.IsNullOrEmpty(fmt)) return true;
                current = current.BaseTable;
            }
        }
        catch { }

        return false;
    }

    private static string? SafeGetDisplayNameByClassName(DataLinksManager dlm, string className)
    {
        try
        {
            var database = dlm.GetPnPDatabase();
            var table = database?.Tables[className];
            return table != null ? SafeGetDisplayName(table) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Exact class names hidden together with every class derived from them.
    /// </summary>
    private static readonly HashSet<string> SystemClassNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ColorSettings",
        "FileNameFormat",
        "LayerColorGlobalSetting",
        "LayerColorSchemeAssignment",
        "RepositoryDescriptor",
        "SteelStructure",
        "SteelStructures"
    };

    /// <summary>
    /// Tables hidden on their own: blank names, PnP and ACP prefixes, plus every subtree root. Only
    /// subtree roots are propagated to derived tables, so a class deriving from a PnP-prefixed
    /// table is still listed.
    /// </summary>
    private static bool ShouldSkipTable(string tableName)
    {
        return string.IsNullOrWhiteSpace(tableName) ||
               tableName.StartsWith("PnP", StringComparison.OrdinalIgnoreCase) ||
               tableName.StartsWith("ACP", StringComparison.OrdinalIgnoreCase) ||
               ShouldSkipSubtree(tableName);
    }

    /// <summary>
    /// Subtree roots whose descendants are hidden too: the fixed names above and any name ending in
    /// Settings, Setting, Descriptor or Relationship.
    /// </summary>
    private static bool ShouldSkipSubtree(string tableName)
    {
        return SystemClassNames.Contains(tableName) ||
               tableName.EndsWith("Settings", StringComparison.OrdinalIgnoreCase) ||
               tableName.EndsWith("Setting", StringComparison.OrdinalIgnoreCase) ||
               tableName.EndsWith("Descriptor", StringComparison.OrdinalIgnoreCase) ||
               tableName.EndsWith("Relationship", StringComparison.OrdinalIgnoreCase);
    }

    private static HashSet<string> ResolveExcludedTables(PnPDatabase database)
    {
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var baseTableByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            foreach (PnPTable table in database.Tables)
            {
                if (!string.IsNullOrWhiteSpace(table.Name))
                {
                    // This set first holds every table name as the pool of candidates; the method
                    // returns allRoots, not this set.
                    excluded.Add(table.Name);
                    var baseName = "";
                    try { baseName = table.BaseTable?.Name ?? ""; }
                    catch { }

                    if (!string.IsNullOrWhiteSpace(baseName))
                        baseTableByName[table.Name] = baseName;
                }
            }
        }
        catch { }

        // Exclude known system subtree roots and everything that inherits from them.
        var allRoots = excluded.Where(ShouldSkipTable).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var subtreeRoots = excluded.Where(ShouldSkipSubtree).ToHashSet(StringComparer.OrdinalIgnoreCase);

        bool changed;
        // Repeats until a pass adds nothing, because a child may be visited before its parent
        // joins the set. Example: Foo derives from ColorSettings and Bar from Foo; if Bar is
        // visited first it is passed over, Foo is added, and the next pass adds Bar.
        do
        {
            changed = false;
            foreach (var (name, baseName) in baseTableByName)
            {
                if (subtreeRoots.Contains(baseName) && subtreeRoots.Add(name))
                {
                    allRoots.Add(name);
                    changed = true;
                }
            }
        }
        while (changed);

        return allRoots;
    }

    /// <summary>
    /// Name is the table name used for lookups; DisplayName is the label, which defaults to Name.
    /// </summary>
    public sealed record ClassInfo(string Name, string DisplayName);

    /// <summary>
    /// One entry per class, carrying the object id of the first related object found for it.
    /// </summary>
    public sealed record RelatedEntity(ObjectId ObjectId, string ClassName, string DisplayName);
}
