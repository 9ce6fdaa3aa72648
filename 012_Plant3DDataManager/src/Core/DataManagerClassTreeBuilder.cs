/*
 * Builds a class hierarchy tree for one project part from the database's table list and a set of
 * loaded rows, and labels each node with the number of rows under it. Build reads each table's
 * name, base table and display name, then removes system tables along with every table derived
 * from them. It links each kept class under its base class through private ClassDescriptor
 * objects. BuildNode then turns each descriptor into a tree node recursively, dropping branches
 * with no class names and rolling class names and row counts upward. Row classes that reach no
 * root branch are gathered under a separate "Other database rows" node, and the root ends up
 * listing every class name found under its children.
 */
using Autodesk.ProcessPower.DataObjects;
using System.Linq;
using Plant3DDataManager.Models;
using DataManagerClassTreeNode = Plant3DDataValidator.Models.ValidationClassTreeNode;

namespace Plant3DDataManager.Core;

internal static class DataManagerClassTreeBuilder
{
    /// <summary>
    /// Tables with these names count as system classes whatever their suffix, so they and every
    /// table derived from them are left out; the comparison ignores case.
    /// </summary>
    private static readonly HashSet<string> SystemClassNames = new(
        new[]
        {
            "ColorSettings",
            "FileNameFormat",
            "LayerColorGlobalSetting",
            "LayerColorSchemeAssignment",
            "RepositoryDescriptor",
            "SteelStructure",
            "SteelStructures"
        },
        StringComparer.OrdinalIgnoreCase);

    public static DataManagerClassTreeNode Build(
        ProjectPartContext context,
        IEnumerable<DataManagerRow> rows,
        bool includeEmptyClasses = false)
    {
        // Counts rows per class name, ignoring case; for example rows of classes "Pipe", "pipe"
        // and "Valve" give Pipe=2 and Valve=1.
        var rowCounts = rows
            .GroupBy(row => row.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var tableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var baseNamesByTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var displayByTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Failures while enumerating tables are swallowed and whatever was collected before the
        // failure is kept, so a database that cannot be enumerated yields a tree built from the
        // rows alone.
        try
        {
            foreach (PnPTable table in context.Database.Tables)
            {
                tableNames.Add(table.Name);

                string baseName = "";
                // If reading the base table throws, the table is treated as having no parent.
                try
                {
                    baseName = table.BaseTable?.Name ?? "";
                }
                catch
                {
                }

                if (!string.IsNullOrWhiteSpace(baseName))
                {
                    baseNamesByTable[table.Name] = baseName;
                }

                string displayName = SafeGetDisplayName(table);
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    displayByTable[table.Name] = displayName;
                }
            }
        }
        catch
        {
        }

        // excludedTables removes tables from the tree (PnP or ACP prefixes, system names and
        // suffixes), while skippedSubtrees seeds the classes whose descendants are excluded as
        // well.
        var excludedTables = tableNames
            .Where(ShouldSkipTable)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var skippedSubtrees = tableNames
            .Where(ShouldSkipSubtree)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        bool addedSkippedChild;
        // Passes repeat until no new child joins the skipped set, because dictionary order can
        // visit a grandchild before its parent is marked. For example, with A skipped, B based on
        // A and C based on B, a pass that reaches C first adds only B, and the next pass adds C.
        // The loop ends because each repeated pass has added a name from the finite set of tables.
        do
        {
            addedSkippedChild = false;
            foreach (var pair in baseNamesByTable)
            {
                string childName = pair.Key;
                string baseName = pair.Value;
                if (!skippedSubtrees.Contains(baseName)) continue;

                if (skippedSubtrees.Add(childName))
                {
                    excludedTables.Add(childName);
                    addedSkippedChild = true;
                }
            }
        }
        while (addedSkippedChild);

        var includedClassNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string tableName in tableNames)
        {
            if (excludedTables.Contains(tableName)) continue;

            // When empty classes are requested in a pipeline group scope, only pipeline group
            // tables are taken up front; otherwise every table that is not excluded is a
            // candidate, and empty ones are filtered later in BuildNode.
            if (!includeEmptyClasses ||
                !context.Scope.IsPipelineGroupScope() ||
                IsPipelineGroupTable(tableName))
            {
                includedClassNames.Add(tableName);
            }
        }

        // ShouldSkipTable is applied again because a row's class may not be among the enumerated
        // tables, and then it would never have entered excludedTables.
        var includedRowCounts = rowCounts
            .Where(item => !excludedTables.Contains(item.Key) && !ShouldSkipTable(item.Key))
            .ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);

        // Keep represented classes even if their native parent table exists in a way
        // PnPDatabase.Tables does not enumerate.
        foreach (string className in includedRowCounts.Keys)
        {
            includedClassNames.Add(className);
        }

        // Every included class is selectable and starts with its display name, or with its class
        // name when no display name was read.
        Dictionary<string, ClassDescriptor> descriptors = includedClassNames.ToDictionary(
            name => name,
            name => new ClassDescriptor(name)
            {
                DisplayName = displayByTable.TryGetValue(name, out string displayName) ? displayName : name,
                IsSelectable = true
            },
            StringComparer.OrdinalIgnoreCase);

        // Links each included child to its base class, and a child whose base is excluded stays
        // unlinked and becomes a root. A base that is not included gets a descriptor created here
        // that is not selectable, so it groups its children but never adds its own class name.
        foreach (var pair in baseNamesByTable)
        {
            string childName = pair.Key;
            string baseName = pair.Value;
            if (!descriptors.TryGetValue(childName, out ClassDescriptor child)) continue;
            if (excludedTables.Contains(baseName)) continue;

            if (!descriptors.TryGetValue(baseName, out ClassDescriptor baseDescriptor))
            {
                string displayName = displayByTable.TryGetValue(baseName, out string value) ? value : baseName;
                baseDescriptor = new ClassDescriptor(baseName)
                {
                    DisplayName = displayName
                };
                descriptors[baseName] = baseDescriptor;
            }

            child.ParentName = baseName;
            baseDescriptor.Children.Add(child);
        }

        // Roots are descriptors with no parent or with a parent that has no descriptor, sorted by
        // display name and then by name, ignoring case.
        var roots = descriptors.Values
            .Where(d => string.IsNullOrWhiteSpace(d.ParentName) || !descriptors.ContainsKey(d.ParentName))
            .OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var root = new DataManagerClassTreeNode
        {
            Name = context.DisplayName,
            Label = context.DisplayName
        };

        foreach (var descriptor in roots)
        {
            DataManagerClassTreeNode child = BuildNode(descriptor, includedRowCounts, includeEmptyClasses);
            // Branches where no node has rows, and none is a selectable empty class when empty
            // classes are requested, carry no class names and are omitted.
            if (child.ClassNames.Count > 0)
            {
                root.AddChild(child);
            }
        }

        // Classes with rows can still be missing from every branch, for example classes caught in
        // a loop of base-table links, where no member qualifies as a root.
        var represented = root.Children
            .SelectMany(child => child.ClassNames)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unrepresented = includedRowCounts.Keys
            .Where(name => !represented.Contains(name))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (unrepresented.Count > 0)
        {
            var other = new DataManagerClassTreeNode
            {
                Name = "Other database rows",
                Label = "Other database rows"
            };
            // The group total sums its leaves; for example leaves X (3) and Y (1200) give "Other
            // database rows (1,203)" under the culture's n0 format.
            int otherCount = 0;
            foreach (string className in unrepresented)
            {
                int count = includedRowCounts[className];
                otherCount += count;
                var leaf = new DataManagerClassTreeNode
                {
                    Name = className,
                    Count = count,
                    Label = $"{className} ({count:n0})"
                };
                leaf.ClassNames.Add(className);
                other.AddChild(leaf);
                other.ClassNames.Add(className);
            }
            other.Count = otherCount;
            other.Label = $"Other database rows ({otherCount:n0})";
            root.AddChild(other);
        }

        // The root collects the distinct union of its children's class names, so selecting the
        // root covers every class shown.
        foreach (string className in root.Children.SelectMany(child => child.ClassNames).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            root.ClassNames.Add(className);
        }

        return root;
    }

    /// <summary>
    /// Adds a node's own class when it has rows, or when empty classes are requested and the
    /// descriptor is selectable. Children are visited sorted by display name and then by name;
    /// empty child nodes are dropped, and the class names of the rest bubble up.
    /// </summary>
    private static DataManagerClassTreeNode BuildNode(
        ClassDescriptor descriptor,
        IReadOnlyDictionary<string, int> rowCounts,
        bool includeEmptyClasses)
    {
        rowCounts.TryGetValue(descriptor.Name, out int directCount);
        var node = new DataManagerClassTreeNode
        {
            Name = descriptor.Name,
            DisplayName = descriptor.DisplayName
        };

        if (directCount > 0 || (includeEmptyClasses && descriptor.IsSelectable))
        {
            node.ClassNames.Add(descriptor.Name);
        }

        foreach (ClassDescriptor child in descriptor.Children.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            DataManagerClassTreeNode childNode = BuildNode(child, rowCounts, includeEmptyClasses);
            if (childNode.ClassNames.Count > 0)
            {
                node.AddChild(childNode);
                foreach (string className in childNode.ClassNames)
                {
                    node.ClassNames.Add(className);
                }
            }
        }

        // The count covers every collected class name, so a parent with 5 rows and children with 2
        // and 3 rows shows 10.
        int totalCount = node.ClassNames.Sum(className => rowCounts.TryGetValue(className, out int value) ? value : 0);
        node.Count = totalCount;
        string label = FormatClassLabel(descriptor.Name, descriptor.DisplayName);
        // Nodes with a count of zero get no count suffix.
        node.Label = totalCount > 0 ? $"{label} ({totalCount:n0})" : label;
        return node;
    }

    /// <summary>
    /// Excludes blank names, names starting with PnP or ACP, and any name ShouldSkipSubtree
    /// matches.
    /// </summary>
    private static bool ShouldSkipTable(string tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName)) return true;

        if (tableName.StartsWith("PnP", StringComparison.OrdinalIgnoreCase) ||
            tableName.StartsWith("ACP", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ShouldSkipSubtree(tableName);
    }

    /// <summary>
    /// Matches SystemClassNames and names ending in Settings, Setting, Descriptor or Relationship,
    /// ignoring case; Build also excludes every descendant of a match.
    /// </summary>
    private static bool ShouldSkipSubtree(string tableName)
    {
        return SystemClassNames.Contains(tableName)
            || tableName.EndsWith("Settings", StringComparison.OrdinalIgnoreCase)
            || tableName.EndsWith("Setting", StringComparison.OrdinalIgnoreCase)
            || tableName.EndsWith("Descriptor", StringComparison.OrdinalIgnoreCase)
            || tableName.EndsWith("Relationship", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPipelineGroupTable(string tableName)
    {
        // Non-alphanumeric characters are removed before comparing, so "Pipe_Line_Group" and "pipe
        // line groups" both match.
        string normalized = new string(tableName.Where(char.IsLetterOrDigit).ToArray());
        return normalized.Equals("PipeLineGroup", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("PipeLineGroups", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("P3dLineGroup", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("P3dLineGroups", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when reading the DisplayName attribute throws, so one bad table does not stop
    /// the enumeration in Build.
    /// </summary>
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

    /// <summary>
    /// For example ("Pipe", "Pipes") gives "Pipes (Pipe)"; a blank display name, or one equal to
    /// the class name ignoring case, gives just the class name.
    /// </summary>
    private static string FormatClassLabel(string className, string displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName) && !string.Equals(className, displayName, StringComparison.OrdinalIgnoreCase))
        {
            return displayName + " (" + className + ")";
        }

        return className;
    }

    /// <summary>
    /// A mutable build-time record for one class: ParentName and Children are filled in when links
    /// are made, and IsSelectable marks classes that were included directly.
    /// </summary>
    private sealed class ClassDescriptor
    {
        public ClassDescriptor(string name)
        {
            Name = name;
            DisplayName = name;
            ParentName = "";
        }

        public string Name { get; }
        public string DisplayName { get; init; }
        public bool IsSelectable { get; init; }
        public string ParentName { get; set; }
        public List<ClassDescriptor> Children { get; } = new();
    }
}
