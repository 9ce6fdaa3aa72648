using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;
using Plant3DColorRules.Models;
using Plant3DToolkit.PlantSchema;

namespace Plant3DColorRules.Plant
{
    /// <summary>A distinct property offered by the chooser dialog, with its display name.</summary>
    public sealed class PropertyCatalogItem
    {
        public string ColumnName { get; init; } = "";

        /// <summary>The optional friendly display name of the column.</summary>
        public string DisplayName { get; init; }

        public int ClassCount { get; init; }

        public string Label => PlantDisplayNames.FormatPropertyLabel(ColumnName, DisplayName);

        public string ListText => ClassCount == 1 ? $"{Label}   · 1 class" : $"{Label}   · {ClassCount} classes";

        public bool Matches(string filter) =>
            string.IsNullOrWhiteSpace(filter) || Label.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        public override string ToString() => Label;
    }

    /// <summary>
    /// Builds the list of piping properties that colour rules can be based on: the palette or user-facing
    /// columns of every principal catalogue table (or of the pipeline group table), de-duplicated across
    /// the whole class hierarchy.
    /// </summary>
    public static class PipingPropertyCatalog
    {
        public static IReadOnlyList<PropertyCatalogItem> Build(
            ColorPropertySource source = ColorPropertySource.Component)
        {
            Autodesk.ProcessPower.ProjectManager.Project pipingProject;
            try
            {
                // Any failure reaching the piping project part, such as no open project or no
                // Piping part, yields an empty catalogue rather than an error.
                pipingProject = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectParts["Piping"];
            }
            catch
            {
                pipingProject = null;
            }

            if (pipingProject == null)
            {
                return Array.Empty<PropertyCatalogItem>();
            }

            PnPDatabase db;
            try
            {
                db = pipingProject.DataLinksManager.GetPnPDatabase();
            }
            catch
            {
                return Array.Empty<PropertyCatalogItem>();
            }

            // Both the dictionary and the visited set ignore case, so "Size" and "SIZE" merge into
            // one entry.
            var byColumn = new Dictionary<string, (string column, string displayName, int count)>(
                StringComparer.OrdinalIgnoreCase);
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (PnPTable root in db.Tables)
                {
                    // The group source uses only the P3dLineGroup table; the component source
                    // starts from every principal base table and walks its descendants.
                    bool isSource = source == ColorPropertySource.PipelineGroup
                        ? string.Equals(root.Name, "P3dLineGroup", StringComparison.OrdinalIgnoreCase)
                        : root.IsPrincipalBase;
                    if (isSource)
                    {
                        Visit(db, root, visited, byColumn);
                    }
                }
            }
            catch
            {
                // An empty or partially loaded catalogue is an acceptable result: the user can type a name.
            }

            // Sorted by the label the user sees, using current-culture case-insensitive order.
            return byColumn.Values
                .Select(v => new PropertyCatalogItem
                {
                    ColumnName = v.column,
                    DisplayName = v.displayName,
                    ClassCount = v.count
                })
                .OrderBy(i => i.Label, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static void Visit(
            PnPDatabase db,
            PnPTable table,
            ISet<string> visited,
            IDictionary<string, (string, string, int)> byColumn)
        {
            // The visited set stops a table shared by several roots from being counted twice, and
            // it also stops cycles in the derived-table graph.
            if (!visited.Add(table.Name))
            {
                return;
            }

            // Palette columns where available; otherwise the safe user-facing filter.
            if (!PlantColumnRules.TryGetPaletteColumns(table, out var columns) || columns.Count == 0)
            {
                columns = PlantColumnRules.GetUserFacingColumns(table);
            }

            foreach (string column in columns)
            {
                // ClassCount counts the tables that expose a column. For example, a column seen in
                // a root and two of its derived tables gets 3.
                if (byColumn.TryGetValue(column, out var existing))
                {
                    // Keep the first display name found in the hierarchy.
                    string displayName = existing.Item2 ?? PlantDisplayNames.GetColumnDisplayName(table, column);
                    byColumn[column] = (existing.Item1, displayName, existing.Item3 + 1);
                }
                else
                {
                    byColumn[column] = (column, PlantDisplayNames.GetColumnDisplayName(table, column), 1);
                }
            }

            try
            {
                if (!table.HasDerivedTables)
                {
                    return;
                }

                // A failure here ends only this table's subtree; columns already gathered are
                // kept.
                foreach (string childName in table.DerivedTables)
                {
                    if (string.IsNullOrEmpty(childName))
                    {
                        continue;
                    }

                    PnPTable child = db.Tables[childName];
                    if (child != null)
                    {
                        Visit(db, child, visited, byColumn);
                    }
                }
            }
            catch
            {
                // A derived table can be missing from partial catalogues – never fatal.
            }
        }
    }
}
