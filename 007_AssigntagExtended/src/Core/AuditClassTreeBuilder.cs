/*
 * Turns a flat list of audit class options into a tree for choosing which classes to show.
 * Category entries are skipped and only the first option per class name is kept. Each class is
 * placed along its ancestor chain, with nodes shared through a name-keyed dictionary so common
 * ancestors appear once. Every node on a class's path records that class name, so each node lists
 * all option classes beneath it, and children are finally sorted recursively.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using AssigntagExtended.Models;
using AssigntagExtended.Plant;

namespace AssigntagExtended.Core;

internal static class AuditClassTreeBuilder
{
    public static AuditClassTreeNode Build(IEnumerable<AuditClassVisibilityOption> options)
    {
        var root = new AuditClassTreeNode
        {
            Name = "Tag Audit",
            DisplayName = "Tag Audit",
            Label = "Tag Audit",
            IsExpanded = true
        };

        // Lookup is case-insensitive and seeded with the root, so a chain entry named "Tag Audit"
        // resolves to the root node.
        var nodesByClass = new Dictionary<string, AuditClassTreeNode>(StringComparer.OrdinalIgnoreCase)
        {
            [root.Name] = root,
        };

        var included = options
            .Where(o => !string.IsNullOrWhiteSpace(o.ClassName)
                && !o.ClassName.StartsWith("category:", StringComparison.OrdinalIgnoreCase))
            .GroupBy(o => o.ClassName, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (AuditClassVisibilityOption option in included)
        {
            IReadOnlyList<string> chain = PlantClassProvider.GetClassChain(option.ClassName);
            if (chain.Count == 0)
                chain = [option.ClassName];

            AuditClassTreeNode parent = root;
            // Walking the reversed chain makes each kept name a child of the node reached before
            // it; a node is attached only when first created, and later paths reuse it where it
            // already sits.
            foreach (string className in chain.Reverse())
            {
                // PnP and ACP base classes get no node, so their descendants attach to the nearest
                // kept ancestor or to the root.
                if (className.StartsWith("PnP", StringComparison.OrdinalIgnoreCase)
                    || className.StartsWith("ACP", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!nodesByClass.TryGetValue(className, out AuditClassTreeNode? node))
                {
                    // Only the option's own class uses the option's display name; ancestors read
                    // DisplayName from their Plant table, or fall back to the class name.
                    string displayName = string.Equals(className, option.ClassName, StringComparison.OrdinalIgnoreCase)
                        ? option.DisplayName
                        : ResolveDisplayName(className);
                    node = new AuditClassTreeNode
                    {
                        Name = className,
                        DisplayName = displayName,
                        Label = FormatLabel(className, displayName)
                    };
                    nodesByClass[className] = node;
                    parent.AddChild(node);
                }
                parent = node;
            }

            // The loop variable now holds the deepest node on the path, or the root if every chain
            // entry was skipped; a leaf two levels deep adds its class name to itself, its parent
            // and the root.
            foreach (AuditClassTreeNode ancestor in AncestorsAndSelf(parent))
                ancestor.ClassNames.Add(option.ClassName);
        }

        SortChildren(root);
        return root;
    }

    private static IEnumerable<AuditClassTreeNode> AncestorsAndSelf(AuditClassTreeNode? node)
    {
        AuditClassTreeNode? current = node;
        while (current is not null)
        {
            yield return current;
            current = current.Parent;
        }
    }

    private static string ResolveDisplayName(string className)
    {
        (Project Project, PnPTable Table)? resolved = PlantClassProvider.FindTable(className);
        if (resolved is null) return className;
        try { return resolved.Value.Table.GetTableAttributeValue("DisplayName") ?? className; }
        catch { return className; }
    }

    /// <summary>
    /// A class "CentrifugalPump" shown as "Centrifugal Pump" gets the label "Centrifugal Pump
    /// (CentrifugalPump)"; an equal or blank display name leaves just the class name.
    /// </summary>
    private static string FormatLabel(string className, string displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName)
            && !string.Equals(className, displayName, StringComparison.OrdinalIgnoreCase))
            return displayName + " (" + className + ")";
        return className;
    }

    /// <summary>
    /// Rebuilds each child list in order by display name, then name, before recursing.
    /// </summary>
    private static void SortChildren(AuditClassTreeNode node)
    {
        var sorted = node.Children
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        node.Children.Clear();
        foreach (AuditClassTreeNode child in sorted)
        {
            node.Children.Add(child);
            SortChildren(child);
        }
    }
}
