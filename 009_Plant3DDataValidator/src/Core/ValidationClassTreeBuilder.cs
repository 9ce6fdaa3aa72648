/*
 * Builds a tree of class nodes for a validation data set, where each node holds the class names
 * beneath it and a row count summed from the data set's rows. Build gathers class names from the
 * data set's class list and from its rows. When the source definition is a project with a
 * database, BuildDescriptors links each table to its base table, and recursive BuildNode calls
 * turn the parentless descriptors into subtrees. Classes the hierarchy does not reach, or every
 * class when there is no project database, are listed flat by BuildFlatRoot. Most labels add a
 * formatted count only when the data set has rows and the count is above zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core
{
    internal static class ValidationClassTreeBuilder
    {
        public static ValidationClassTreeNode Build(ValidationDataSet dataSet)
        {
            // Class names are compared without regard to case throughout, so "Pipe" and "PIPE"
            // become one entry.
            var availableClasses = dataSet.Classes
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A row with a blank class name counts under its source name, and rows blank in both
            // are dropped.
            foreach (var className in dataSet.Rows
                         .Select(r => string.IsNullOrWhiteSpace(r.ClassName) ? r.SourceName : r.ClassName)
                         .Where(c => !string.IsNullOrWhiteSpace(c)))
            {
                availableClasses.Add(className);
            }

            // When no class was named anywhere, the source name becomes the only class, so the
            // tree is not left empty.
            if (availableClasses.Count == 0 && !string.IsNullOrWhiteSpace(dataSet.Source.Name))
            {
                availableClasses.Add(dataSet.Source.Name);
            }

            // Uses the same fallback as the loop above, so each class name has a matching count.
            // For example, rows with classes Pipe, pipe and Valve give Pipe 2 and Valve 1.
            var rowCounts = dataSet.Rows
                .Select(r => string.IsNullOrWhiteSpace(r.ClassName) ? r.SourceName : r.ClassName)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            // Without a Project definition there is no table hierarchy to follow, so a flat list
            // is returned.
            if (dataSet.Source.Definition is not Project project)
            {
                return BuildFlatRoot(dataSet.Source.Name, availableClasses, rowCounts, dataSet.Rows.Count > 0);
            }

            var db = project.DataLinksManager.GetPnPDatabase();
            if (db == null)
            {
                return BuildFlatRoot(dataSet.Source.Name, availableClasses, rowCounts, dataSet.Rows.Count > 0);
            }

            var descriptors = BuildDescriptors(db, availableClasses);
            // A descriptor is a root when its parent name is blank or missing from the dictionary.
            // Roots are ordered by display name, then by name.
            var roots = descriptors.Values
                .Where(d => string.IsNullOrWhiteSpace(d.ParentName) || !descriptors.ContainsKey(d.ParentName))
                .OrderBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var root = new ValidationClassTreeNode
            {
                Name = dataSet.Source.Name,
                Label = dataSet.Source.Name
            };

            foreach (var r in roots)
            {
                var child = BuildNode(r, availableClasses, rowCounts, dataSet.Rows.Count > 0);
                // Subtrees that contain no available class are dropped, so tables the data set
                // never mentions stay out of the tree.
                if (child.ClassNames.Count > 0)
                    root.AddChild(child);
            }

            var represented = root.Children
                .SelectMany(c => c.ClassNames)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Classes with no place in the hierarchy, such as names that match no table, are
            // collected here, sorted.
            var unmatched = availableClasses
                .Where(c => !represented.Contains(c))
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (unmatched.Count > 0)
            {
                var otherChildren = BuildFlatRoot("Other database rows", unmatched, rowCounts, dataSet.Rows.Count > 0);
                root.AddChild(otherChildren);
            }

            // The root's class names are the union of its children's, and Distinct lists a class
            // once even if more than one child holds it.
            foreach (var name in root.Children.SelectMany(c => c.ClassNames).Distinct(StringComparer.OrdinalIgnoreCase))
                root.ClassNames.Add(name);

            root.Count = root.ClassNames.Sum(c => rowCounts.TryGetValue(c, out var v) ? v : 0);
            // Unlike BuildNode, this label shows the count whenever the data set has rows, even
            // when the sum is zero.
            root.Label = dataSet.Rows.Count > 0 ? $"{dataSet.Source.Name} ({root.Count:n0})" : dataSet.Source.Name;
            return root;
        }

        /// <summary>
        /// Intermediate record keyed by table or class name. It links to its base-table parent and
        /// its derived children before the nodes are built.
        /// </summary>
        private sealed class ClassDescriptor
        {
            public ClassDescriptor(string name)
            {
                Name = name;
                DisplayName = name;
                ParentName = "";
                Children = new List<ClassDescriptor>();
            }

            public string Name { get; }
            public string DisplayName { get; init; }
            public string ParentName { get; set; }
            public List<ClassDescriptor> Children { get; }
        }

        private static Dictionary<string, ClassDescriptor> BuildDescriptors(PnPDatabase db, HashSet<string> availableClasses)
        {
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var baseByTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var displayByTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A failure while listing tables ends the scan silently and keeps what was gathered so
            // far. The available classes are still added below.
            try
            {
                foreach (var table in db.Tables)
                {
                    if (ShouldSkipTable(table.Name))
                        continue;

                    all.Add(table.Name);
                    string baseName = "";
                    // A base-table lookup that throws is treated as having no base.
                    try { baseName = table.BaseTable?.Name ?? ""; } catch {}
                    // A base table whose name starts with PnP is never recorded as a parent, so
                    // tables derived directly from one become roots.
                    if (!string.IsNullOrWhiteSpace(baseName) && !baseName.StartsWith("PnP", StringComparison.OrdinalIgnoreCase))
                        baseByTable[table.Name] = baseName;

                    var displayName = SafeGetDisplayName(table);
                    if (!string.IsNullOrWhiteSpace(displayName))
                        displayByTable[table.Name] = displayName;
                }
            }
            catch
            {
            }

            // Data set classes with no matching table still get descriptors, and having no parent,
            // they end up as roots.
            foreach (var className in availableClasses)
                all.Add(className);

            var descriptors = all.ToDictionary(
                name => name,
                name => new ClassDescriptor(name)
                {
                    DisplayName = displayByTable.TryGetValue(name, out var displayName) ? displayName : name
                },
                StringComparer.OrdinalIgnoreCase);

            foreach (var kv in baseByTable)
            {
                var child = kv.Key;
                var parent = kv.Value;

                if (!descriptors.TryGetValue(child, out var childDesc)) continue;

                // A parent that is not yet a descriptor gets one here so the chain stays linked.
                // Tables skipped by ShouldSkipTable, such as ones starting with ACP, are such
                // parents.
                if (!descriptors.TryGetValue(parent, out var parentDesc))
                {
                    parentDesc = new ClassDescriptor(parent)
                    {
                        DisplayName = displayByTable.TryGetValue(parent, out string displayName) ? displayName : parent
                    };
                    descriptors[parent] = parentDesc;
                }

                childDesc.ParentName = parent;
                parentDesc.Children.Add(childDesc);
            }

            return descriptors;
        }

        /// <summary>
        /// Builds a node depth-first. Its class names are its own name, if available, plus those of
        /// every kept descendant.
        /// </summary>
        private static ValidationClassTreeNode BuildNode(
            ClassDescriptor descriptor,
            HashSet<string> availableClasses,
            IReadOnlyDictionary<string, int> rowCounts,
            bool showCounts)
        {
            var node = new ValidationClassTreeNode
            {
                Name = descriptor.Name,
                DisplayName = descriptor.DisplayName
            };

            if (availableClasses.Contains(descriptor.Name))
                node.ClassNames.Add(descriptor.Name);

            foreach (var child in descriptor.Children
                         .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The recursion builds each child's whole subtree first, so an empty result means
                // no available class lies anywhere below it.
                var childNode = BuildNode(child, availableClasses, rowCounts, showCounts);
                if (childNode.ClassNames.Count == 0)
                    continue;

                node.AddChild(childNode);
                foreach (var className in childNode.ClassNames)
                    node.ClassNames.Add(className);
            }

            // Sums the counts of the collected class names, with a class that has no rows adding
            // zero.
            node.Count = node.ClassNames.Sum(c => rowCounts.TryGetValue(c, out var v) ? v : 0);
            var baseLabel = FormatClassLabel(descriptor.Name, descriptor.DisplayName);
            node.Label = showCounts && node.Count > 0 ? $"{baseLabel} ({node.Count:n0})" : baseLabel;

            return node;
        }

        /// <summary>
        /// Makes one child per class, sorted without regard to case, under a node named rootName.
        /// The result is either the whole tree or the leftover group.
        /// </summary>
        private static ValidationClassTreeNode BuildFlatRoot(
            string rootName,
            IEnumerable<string> classNames,
            IReadOnlyDictionary<string, int> rowCounts,
            bool showCounts)
        {
            var root = new ValidationClassTreeNode
            {
                Name = rootName,
                Label = rootName
            };

            foreach (var cls in classNames.OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
            {
                // A class with no rows keeps the default count of 0, so its label shows only the
                // name.
                rowCounts.TryGetValue(cls, out var count);
                var node = new ValidationClassTreeNode
                {
                    Name = cls,
                    Count = count,
                    Label = showCounts && count > 0 ? $"{cls} ({count:n0})" : cls
                };
                node.ClassNames.Add(cls);
                root.AddChild(node);
                root.ClassNames.Add(cls);
            }

            root.Count = root.ClassNames.Sum(c => rowCounts.TryGetValue(c, out var v) ? v : 0);
            root.Label = showCounts && root.Count > 0 ? $"{rootName} ({root.Count:n0})" : rootName;
            return root;
        }

        /// <summary>
        /// Leaves out blank names and tables starting with PnP or ACP, ignoring case.
        /// </summary>
        private static bool ShouldSkipTable(string tableName)
        {
            return string.IsNullOrWhiteSpace(tableName)
                || tableName.StartsWith("PnP", StringComparison.OrdinalIgnoreCase)
                || tableName.StartsWith("ACP", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null when reading the DisplayName attribute throws, which the caller treats as
        /// having no display name.
        /// </summary>
        private static string? SafeGetDisplayName(PnPTable table)
        {
            try { return table.GetTableAttributeValue("DisplayName"); }
            catch { return null; }
        }

        /// <summary>
        /// Prefers the display name only when it is set and differs from the class name ignoring
        /// case. For example, ("Pipe", "Pipe Run") gives "Pipe Run" and ("Pipe", "PIPE") gives
        /// "Pipe".
        /// </summary>
        private static string FormatClassLabel(string className, string displayName)
        {
            if (!string.IsNullOrWhiteSpace(displayName) &&
                !string.Equals(className, displayName, StringComparison.OrdinalIgnoreCase))
            {
                return displayName;
            }

            return className;
        }
    }
}
