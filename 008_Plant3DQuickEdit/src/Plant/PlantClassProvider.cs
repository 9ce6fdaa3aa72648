using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DToolkit.PlantSchema;

namespace Plant3DQuickEdit.Plant;

/// <summary>
/// Discovers class names for the selected Plant 3D or PnID project.
/// Tries live project introspection first, falls back to hardcoded defaults
/// when the DataLinks API isn't accessible.
/// </summary>
public static class PlantClassProvider
{
    /// <summary>
    /// Builds the class tree for the specified scope (Plant3D or PnID).
    /// Returns a tree of class groups containing class leaves.
    /// </summary>
    public static ClassTreeNode BuildTree(ClassScope scope)
    {
        // Any failure in the live lookup, including a missing project part or database, is
        // swallowed here and ends in the built-in default tree.
        try
        {
            // PnID scope reads the "PnId" project part, and every other scope reads "Piping".
            string projectName = scope == ClassScope.PnID ? "PnId" : "Piping";
            var project = PlantApplication.CurrentProject?.ProjectParts[projectName];
            if (project == null) return BuildDefaultTree(scope);

            var db = project.DataLinksManager.GetPnPDatabase();

            // Use live schema introspection to build the tree
            var root = new ClassTreeNode
            {
                Name = db.Name,
                DisplayName = db.Name,
            };

            // Only principal base tables become top-level groups, and derived tables hang beneath
            // them through BuildNodeFromTable.
            foreach (PnPTable table in db.Tables)
            {
                if (!table.IsPrincipalBase) continue;
                root.AddChild(BuildNodeFromTable(db, table));
            }

            // A schema with no principal base tables gives an empty root, so the defaults are used
            // instead of showing an empty tree.
            if (root.Children.Count > 0)
                return root;
        }
        catch
        {
            // Fall through to default
        }

        return BuildDefaultTree(scope);
    }

    /// <summary>
    /// Checks the current project's parts and returns which scope
    /// (Plant3D or PnID) is active.
    /// Returns null if undetermined.
    /// </summary>
    public static ClassScope? DetectActiveScope()
    {
        try
        {
            var project = PlantApplication.CurrentProject;
            if (project?.ProjectParts == null) return null;

            // Check which project has the Piping part active
            try
            {
                // Piping is checked first, so a project holding both parts is reported as Plant3D.
                var pipingPart = project.ProjectParts["Piping"];
                if (pipingPart != null) return ClassScope.Plant3D;
            }
            catch { }

            try
            {
                var pnIdPart = project.ProjectParts["PnId"];
                if (pnIdPart != null) return ClassScope.PnID;
            }
            catch { }
        }
        catch { }

        // Returned when there is no current project, neither part is present, or every lookup
        // threw.
        return null;
    }

    // ═══════════════════════ Introspection ═══════════════════════

    private static ClassTreeNode BuildNodeFromTable(PnPDatabase db, PnPTable table)
    {
        // DisplayName falls back to the table name when no friendly name resolves, so the label is
        // never null.
        var node = new ClassTreeNode
        {
            Name = table.Name,
            DisplayName = SafeGetDisplayName(table) ?? table.Name
        };

        // Add derived (child) tables
        if (table.HasDerivedTables)
        {
            // Recurses through the derived tables, so the tree depth follows the schema's
            // inheritance depth.
            foreach (string derivedName in table.DerivedTables)
            {
                // Blank entries are skipped rather than looked up as a table.
                if (string.IsNullOrEmpty(derivedName)) continue;
                var derivedTable = db.Tables[derivedName];
                if (derivedTable is not null)
                {
                    node.AddChild(BuildNodeFromTable(db, derivedTable));
                }
            }
        }

        return node;
    }

    internal static string? SafeGetDisplayName(PnPTable table)
    {
        return PlantDisplayNames.GetTableDisplayName(table);
    }

    /// <summary>
    /// v1.3.5 — returns the list of columns to show for a given class
    /// in QuickEdit.
    /// </summary>
    public static IReadOnlyList<string> GetUserFacingColumns(
        ClassScope scope, string className)
    {
        // A blank class name short-circuits to an empty list before any project access.
        if (string.IsNullOrWhiteSpace(className))
            return Array.Empty<string>();
        try
        {
            string projectName = scope == ClassScope.PnID ? "PnId" : "Piping";
            var project = PlantApplication.CurrentProject?.ProjectParts[projectName];
            if (project == null)
                return Array.Empty<string>();
            var db = project.DataLinksManager.GetPnPDatabase();
            var t = db.Tables[className];
            if (t == null) return Array.Empty<string>();
            // Every failure path gives an empty list rather than null, so callers can enumerate
            // the result directly.
            return ColumnPolicy.GetUserFacingColumns(t);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns the ordered property list PnP-UI exposes as tabs for a class.
    /// </summary>
    public static bool TryGetNativePaletteColumns(
        ClassScope scope, string className, out IReadOnlyList<string> columns)
    {
        // Columns are always set before any early return, so callers get an empty list on false.
        columns = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(className))
            return false;

        try
        {
            string projectName = scope == ClassScope.PnID ? "PnId" : "Piping";
            var project = PlantApplication.CurrentProject?.ProjectParts[projectName];
            if (project == null)
                return false;

            var db = project.DataLinksManager.GetPnPDatabase();
            var table = db.Tables[className];
            if (table == null)
                return false;

            return PlantColumnRules.TryGetPaletteColumns(table, out columns);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves the friendly DisplayName for a column on a class.
    /// Returns null if none can be resolved.
    /// </summary>
    public static string? GetColumnDisplayName(
        ClassScope scope, string className, string columnName)
    {
        // Both names are required, and a blank value in either gives null without touching the
        // project.
        if (string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(columnName))
            return null;
        try
        {
            string projectName = scope == ClassScope.PnID ? "PnId" : "Piping";
            var project = PlantApplication.CurrentProject?.ProjectParts[projectName];
            if (project == null)
                return null;
            var db = project.DataLinksManager.GetPnPDatabase();
            var t = db.Tables[className];
            if (t == null)
                return null;
            return PlantDisplayNames.GetColumnDisplayName(t, columnName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Combines a Name with an optional DisplayName into a PropertyGrid
    /// row label.
    /// </summary>
    public static string FormatPropertyLabel(string columnName, string? displayName)
        => PlantDisplayNames.FormatPropertyLabel(columnName, displayName);

    /// <summary>
    /// The display name is prefixed only when it differs from the class name ignoring case. For
    /// example, ("Pumps", "Pump Items") gives "Pump Items (Pumps)", and ("Pumps", "pumps") gives
    /// "Pumps".
    /// </summary>
    internal static string FormatClassLabel(string className, string? displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName)
            && !string.Equals(className, displayName, StringComparison.OrdinalIgnoreCase))
        {
            return displayName + " (" + className + ")";
        }
        return className;
    }

    // ═══════════════════════ Fallback defaults ═══════════════════════

    private static ClassTreeNode BuildDefaultTree(ClassScope scope)
    {
        // Default nodes use the same string for Name and DisplayName, so FormatClassLabel shows
        // only the name.
        ClassTreeNode Node(string name) => new() { Name = name, DisplayName = name };

        // This tree is used when no project part is open, when the schema read throws, or when the
        // schema yields no principal base tables.
        if (scope == ClassScope.PnID)
        {
            var root = Node("PnID Classes");

            var engineeringItems = Node("EngineeringItems");
            engineeringItems.AddChild(Node("Equipment"));
            engineeringItems.AddChild(Node("InLineAssets"));
            engineeringItems.AddChild(Node("Instrumentation"));
            engineeringItems.AddChild(Node("Lines"));
            engineeringItems.AddChild(Node("Nozzles"));
            root.AddChild(engineeringItems);

            var nonEngineering = Node("NonEngineeringItems");
            nonEngineering.AddChild(Node("Actuators"));
            nonEngineering.AddChild(Node("Annotation"));
            nonEngineering.AddChild(Node("Connectors"));
            nonEngineering.AddChild(Node("FlowArrow"));
            nonEngineering.AddChild(Node("Gap"));
            nonEngineering.AddChild(Node("LineBreakers"));
            root.AddChild(nonEngineering);

            root.AddChild(Node("PipeLineGroup"));
            root.AddChild(Node("SignalLineGroup"));

            return root;
        }

        {
            // This block is the fallback for every scope other than PnID.
            var root = Node("Plant 3D Classes");

            var pipingComp = Node("PipingComp");
            pipingComp.AddChild(Node("HandValves"));
            pipingComp.AddChild(Node("ReliefValves"));
            pipingComp.AddChild(Node("PipingFittings"));
            pipingComp.AddChild(Node("PipingSpecialtyItems"));
            root.AddChild(pipingComp);

            root.AddChild(Node("Equipment"));
            root.AddChild(Node("Nozzles"));
            root.AddChild(Node("PipeLines"));
            root.AddChild(Node("Instrumentation"));

            return root;
        }
    }
}
