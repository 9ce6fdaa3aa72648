/*
 * Writes everything the Plant 3D data layer holds for one selected pipe or member to a UTF-8 text
 * file in the temp folder, so it can be set against what the native Properties palette shows. Run
 * picks the object. BuildReport resolves the Piping project part's DataLinksManager and
 * PnPDatabase, finds the object's row id and line group id, then appends sections in a fixed
 * order. The sections are: data-link properties, a candidate-name lookup, raw table rows, column
 * metadata, line group part links and relationships. Each section catches its own exceptions and
 * writes an ERROR line, so one failed query does not stop the rest. The Safe helpers turn failures
 * into -1, an empty string, null or false, which later sections report as no row or no class.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.PnP3dTagUtil;

namespace Plant3DDataManager.Core;

internal static class PipelinePropertyDiagnostics
{
    /// <summary>
    /// Names used both for the GetProperties lookup and for the column metadata sections. Most
    /// entries come in an underscored and a joined spelling, so whichever form a table defines
    /// shows up. Case-insensitive duplicates are dropped before use, and list order sets report
    /// order.
    /// </summary>
    private static readonly string[] CandidatePropertyNames =
    [
        "PED_Branch_Welds_Visual",
        "PEDBranch_Welds_VisualTest",
        "PED_Category",
        "PEDCategory",
        "PED_Circumferential_Radiographic",
        "PEDCircumferential_RadiographicOrUltrasonicTest",
        "PED_Circumferential_Visual",
        "PEDCircumferential_VisualTest",
        "PED_Design_Pressure",
        "PEDDesign_Pressure",
        "PED_Design_Temperature",
        "PEDDesign_Temperature",
        "PED_Fluid_Group",
        "PEDFluid_Group",
        "PED_Module",
        "PEDModule",
        "PED_Test_Duration",
        "PEDTest_Duration",
        "Insulation Thickness",
        "InsulationThickness",
        "Service",
        "Tag",
        "Line Number Tag",
    ];

    /// <summary>
    /// Only a failure while building the report is caught; an error writing the file reaches the
    /// caller. The file name is stamped to the second, so two runs in the same second write the
    /// same file and the later one overwrites it.
    /// </summary>
    public static void Run(Editor editor)
    {
        // A null id means the prompt was cancelled or nothing was picked, and no file is written.
        ObjectId objectId = PromptForObject(editor);
        if (objectId.IsNull)
            return;

        string report;
        try
        {
            report = BuildReport(objectId);
        }
        catch (Exception ex)
        {
            editor.WriteMessage("\nP3DDM_PIPEPROPDIAG failed: " + ex.Message + "\n");
            return;
        }

        string fileName = Path.Combine(
            Path.GetTempPath(),
            $"GarmeVia-pipe-property-diag-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(fileName, report, Encoding.UTF8);
        editor.WriteMessage("\nP3DDM_PIPEPROPDIAG wrote:\n" + fileName + "\n");
    }

    private static ObjectId PromptForObject(Editor editor)
    {
        // A selection made before the command is used ahead of a prompt, but only its first id is
        // taken; any further selected objects are ignored.
        PromptSelectionResult implied = editor.SelectImplied();
        if (implied.Status == PromptStatus.OK &&
            implied.Value != null &&
            implied.Value.GetObjectIds() is { Length: > 0 } objectIds)
        {
            return objectIds[0];
        }

        PromptEntityOptions options = new("\nSelect the pipe/member shown in the native Properties palette: ");
        PromptEntityResult result = editor.GetEntity(options);
        // Any status other than OK becomes ObjectId.Null, which Run treats as cancel.
        return result.Status == PromptStatus.OK ? result.ObjectId : ObjectId.Null;
    }

    private static string BuildReport(ObjectId objectId)
    {
        StringBuilder sb = new();
        sb.AppendLine("GarmeVia Pipe Property Diagnostic");
        sb.AppendLine($"Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();

        Project? project = null;
        DataLinksManager? dlm = null;
        PnPDatabase? db = null;
        try
        {
            // Only the project part named Piping is used. A null anywhere in the chain leaves the
            // later values null instead of throwing, and a throwing step is noted in the report
            // before the null check below ends the report early.
            project = PlantApplication.CurrentProject?.ProjectParts?["Piping"];
            dlm = project?.DataLinksManager;
            db = dlm?.GetPnPDatabase();
        }
        catch (Exception ex)
        {
            sb.AppendLine($"Piping project resolve failed: {ex.Message}");
        }

        if (project == null || dlm == null || db == null)
        {
            sb.AppendLine("No active Piping project part was found.");
            return sb.ToString();
        }

        // A row id of 0 or less means no data row was found. The class name then stays empty, and
        // the later sections print no row or no class.
        int rowId = SafeFindRowId(dlm, objectId);
        string className = rowId > 0 ? SafeClassName(dlm, rowId) : "";
        // The line group is looked up even when the row id failed, because the tag-based path in
        // ResolveLineGroupId needs only the ObjectId.
        int lineGroupId = ResolveLineGroupId(dlm, objectId, rowId);
        string lineGroupClass = lineGroupId > 0 ? SafeClassName(dlm, lineGroupId) : "";

        sb.AppendLine("Selection");
        sb.AppendLine($"  ObjectId: {objectId}");
        sb.AppendLine($"  RowId: {rowId}");
        sb.AppendLine($"  Class: {className}");
        sb.AppendLine($"  P3dLineGroupId: {lineGroupId}");
        sb.AppendLine($"  P3dLineGroupClass: {lineGroupClass}");
        sb.AppendLine();

        // Each section writes its own title even when its input is missing, so every report has
        // the same layout and can be compared section by section.
        AppendObjectProperties(sb, dlm, objectId);
        AppendCandidateGetProperties(sb, dlm, objectId);
        AppendTableRow(sb, db, className, rowId, "Selected row table values");
        AppendTableRow(sb, db, lineGroupClass, lineGroupId, "Line group table values");
        AppendColumnMetadata(sb, project, db, className, "Selected row column metadata");
        AppendColumnMetadata(sb, project, db, lineGroupClass, "Line group column metadata");
        AppendLineGroupPartRelationship(sb, db, lineGroupId);
        AppendRelationships(sb, db, rowId, "Selected row relationships");
        AppendRelationships(sb, db, lineGroupId, "Line group relationships");

        return sb.ToString();
    }

    private static void AppendObjectProperties(StringBuilder sb, DataLinksManager dlm, ObjectId objectId)
    {
        sb.AppendLine("GetAllProperties(ObjectId, true)");
        try
        {
            List<KeyValuePair<string, string>> props = dlm.GetAllProperties(objectId, true);
            // Sorted case-insensitively by key so reports line up when compared. The count comes
            // from the unsorted list and includes any repeated keys.
            foreach (KeyValuePair<string, string> kvp in props.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToList())
                sb.AppendLine($"  {kvp.Key} = {kvp.Value}");
            sb.AppendLine($"  Count: {props.Count}");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  ERROR: {ex.Message}");
        }
        sb.AppendLine();
    }

    private static void AppendCandidateGetProperties(StringBuilder sb, DataLinksManager dlm, ObjectId objectId)
    {
        sb.AppendLine("GetProperties(ObjectId, candidate names, true)");
        StringCollection names = new();
        // The distinct names go into a StringCollection because GetProperties takes one, and its
        // results are read back by position.
        foreach (string name in CandidatePropertyNames.Distinct(StringComparer.OrdinalIgnoreCase))
            names.Add(name);

        try
        {
            StringCollection values = dlm.GetProperties(objectId, names, true);
            for (int i = 0; i < names.Count; i++)
            {
                // Values are matched to names by index. A null value prints empty, and names past
                // the end of the returned values print <missing>; with 23 names and 20 values, the
                // last 3 print <missing>.
                string value = i < values.Count ? values[i] ?? "" : "<missing>";
                sb.AppendLine($"  {names[i]} = {value}");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  ERROR: {ex.Message}");
        }
        sb.AppendLine();
    }

    private static void AppendTableRow(StringBuilder sb, PnPDatabase db, string className, int rowId, string title)
    {
        sb.AppendLine(title);
        // Both inputs are needed: the class name picks the table and the id picks the row by
        // PnPID.
        if (rowId <= 0 || string.IsNullOrWhiteSpace(className))
        {
            sb.AppendLine("  No row.");
            sb.AppendLine();
            return;
        }

        try
        {
            PnPTable? table = db.Tables[className];
            // The filter matches on PnPID, and only the first row it returns is printed.
            PnPRow? row = table?.Select($"PnPID={rowId}").FirstOrDefault();
            if (table == null || row == null)
            {
                sb.AppendLine("  Table or row not found.");
                sb.AppendLine();
                return;
            }

            // Every column in AllColumns is printed, sorted by name. ReadValue turns a single
            // unreadable cell into an error text, so the rest of the row still prints.
            foreach (PnPColumn column in table.AllColumns.Cast<PnPColumn>().OrderBy(static c => c.Name, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine($"  {column.Name} = {ReadValue(row, column.Name)}");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  ERROR: {ex.Message}");
        }
        sb.AppendLine();
    }

    private static void AppendColumnMetadata(StringBuilder sb, Project project, PnPDatabase db, string className, string title)
    {
        sb.AppendLine(title);
        if (string.IsNullOrWhiteSpace(className))
        {
            sb.AppendLine("  No class.");
            sb.AppendLine();
            return;
        }

        try
        {
            PnPTable? table = db.Tables[className];
            if (table == null)
            {
                sb.AppendLine("  Table not found.");
                sb.AppendLine();
                return;
            }

            // Every candidate name gets a line for this table, including those it lacks, which
            // shows which spellings the class defines.
            foreach (string columnName in CandidatePropertyNames.Distinct(StringComparer.OrdinalIgnoreCase))
                AppendOneColumnMetadata(sb, project, table, columnName);
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  ERROR: {ex.Message}");
        }
        sb.AppendLine();
    }

    private static void AppendOneColumnMetadata(StringBuilder sb, Project project, PnPTable table, string columnName)
    {
        PnPColumn? column = null;
        try
        {
            // An exception while enumerating the columns is swallowed and reported the same as a
            // missing column.
            column = table.AllColumns.Cast<PnPColumn>().FirstOrDefault(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
        }

        if (column == null)
        {
            sb.AppendLine($"  {columnName}: not on {table.Name}");
            return;
        }

        // Missing or unreadable attributes print as empty quotes. attrReadonly is the stored
        // column attribute, printed beside the IsReadOnly property so the two can be compared.
        string displayName = SafeColumnAttribute(table, column.Name, "DisplayName") ?? "";
        string attrReadOnly = SafeColumnAttribute(table, column.Name, "ISREADONLY") ?? "";
        bool acquired = SafeIsAcquisitionProperty(project, table, column.Name);

        sb.AppendLine(
            $"  {column.Name}: display='{displayName}', attrReadonly='{attrReadOnly}', " +
            $"sdkReadonly={column.IsReadOnly}, expression={column.IsExpression}, " +
            $"auto={column.IsAutogenerated}, counter={column.IsCounter}, system={column.IsSystem}, " +
            $"acquired={acquired}");
    }

    private static void AppendLineGroupPartRelationship(StringBuilder sb, PnPDatabase db, int lineGroupId)
    {
        sb.AppendLine("P3dLineGroupPartRelationship");
        if (lineGroupId <= 0)
        {
            sb.AppendLine("  No line group id.");
            sb.AppendLine();
            return;
        }

        try
        {
            PnPTable? table = db.Tables["P3dLineGroupPartRelationship"];
            if (table == null)
            {
                sb.AppendLine("  Table not found.");
                sb.AppendLine();
                return;
            }

            // Names are matched ignoring case, and the table's own spelling is returned, so the
            // filter below uses the real column name.
            string? groupColumn = FindColumnName(table, "LineGroup");
            string? partColumn = FindColumnName(table, "Part");
            sb.AppendLine($"  groupColumn={groupColumn}, partColumn={partColumn}");
            // Without a group column the rows cannot be filtered, so only the column-name line is
            // written.
            if (groupColumn == null)
            {
                sb.AppendLine();
                return;
            }

            // Each matching row prints every column from Columns as name=value pairs on one line.
            foreach (PnPRow row in table.Select($"{groupColumn}={lineGroupId}"))
            {
                List<string> pairs = new();
                foreach (PnPColumn column in table.Columns)
                    pairs.Add(column.Name + "=" + ReadValue(row, column.Name));
                sb.AppendLine("  " + string.Join(", ", pairs));
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  ERROR: {ex.Message}");
        }
        sb.AppendLine();
    }

    private static void AppendRelationships(StringBuilder sb, PnPDatabase db, int rowId, string title)
    {
        sb.AppendLine(title);
        if (rowId <= 0)
        {
            sb.AppendLine("  No row.");
            sb.AppendLine();
            return;
        }

        try
        {
            foreach (PnPRelationship relationship in db.SelectRowRelationships(rowId))
                AppendRelationship(sb, relationship);
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  ERROR: {ex.Message}");
        }
        sb.AppendLine();
    }

    private static void AppendRelationship(StringBuilder sb, PnPRelationship relationship)
    {
        try
        {
            // A relationship with no type prints <unknown> with no roles.
            PnPRelationshipType? relType = relationship.RelationshipType;
            string relTypeName = relType?.Name ?? "<unknown>";
            List<string> pairs = new();
            if (relType != null)
            {
                foreach (PnPRoleType role in relType.RoleTypes)
                {
                    int id;
                    try
                    {
                        // A role whose id cannot be read prints -1, so the other roles of the same
                        // relationship still appear.
                        id = relationship[role.Name];
                    }
                    catch
                    {
                        id = -1;
                    }
                    pairs.Add($"{role.Name}={id}");
                }
            }
            sb.AppendLine($"  {relTypeName}: {string.Join(", ", pairs)}");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  ERROR relationship: {ex.Message}");
        }
    }

    private static int SafeFindRowId(DataLinksManager dlm, ObjectId objectId)
    {
        // Returns -1 on failure, so the callers' rowId <= 0 checks treat it as no row.
        try { return dlm.FindAcPpRowId(objectId); }
        catch { return -1; }
    }

    private static int ResolveLineGroupId(DataLinksManager dlm, ObjectId objectId, int rowId)
    {
        try
        {
            // The tag-based id is tried first and kept only if positive. An exception falls
            // through to the related-rows search.
            int fromTag = PnP3dTagFormat.lineGroupIdFromObjId(objectId);
            if (fromTag > 0)
                return fromTag;
        }
        catch
        {
        }

        if (rowId <= 0)
            return -1;

        try
        {
            // Returns the first related row whose class normalizes to p3dlinegroup or
            // p3dlinegroups. For example, P3dLineGroup becomes p3dlinegroup and matches.
            foreach (int candidate in dlm.GetRelatedRowIds(rowId))
            {
                string candidateClass = Normalize(SafeClassName(dlm, candidate));
                if (candidateClass is "p3dlinegroup" or "p3dlinegroups")
                    return candidate;
            }
        }
        catch
        {
        }

        return -1;
    }

    private static string SafeClassName(DataLinksManager dlm, int rowId)
    {
        try { return dlm.GetObjectClassname(rowId) ?? ""; }
        catch { return ""; }
    }

    private static string ReadValue(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            // Null and DBNull both print as empty, so the report cannot tell them apart.
            return value == null || value == DBNull.Value ? "" : value.ToString() ?? "";
        }
        catch (Exception ex)
        {
            return "<error: " + ex.Message + ">";
        }
    }

    private static string? FindColumnName(PnPTable table, string expectedName)
    {
        foreach (PnPColumn column in table.Columns)
        {
            if (column.Name.Equals(expectedName, StringComparison.OrdinalIgnoreCase))
                return column.Name;
        }
        return null;
    }

    private static string? SafeColumnAttribute(PnPTable table, string columnName, string attributeName)
    {
        try
        {
            return table.GetColumnAttribute(columnName, attributeName);
        }
        catch
        {
            return null;
        }
    }

    private static bool SafeIsAcquisitionProperty(Project project, PnPTable table, string columnName)
    {
        try
        {
            // Walks from the table up through BaseTable, so a column flagged as acquired on a
            // parent class counts here too. The first match returns true, and any exception yields
            // false.
            PnPTable? current = table;
            while (current != null)
            {
                if (project.IsAcquisitionProperty(current.Name, columnName))
                    return true;
                current = current.BaseTable;
            }
        }
        catch
        {
        }
        return false;
    }

    private static string Normalize(string? value)
    {
        // Keeps only letters and digits, lowercased invariantly. For example, P3d Line_Group gives
        // p3dlinegroup, and null gives an empty string.
        return new string((value ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }
}
