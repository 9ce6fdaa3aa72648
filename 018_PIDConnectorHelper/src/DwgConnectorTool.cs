/*
 * Provides AutoCAD Plant 3D commands that check a license first and then either open a manager
 * palette, run PDF hotspot diagnostics, or dump the live P&ID project database to the command
 * line. The dump runs through a fixed series of tables and uses the positive PnPID values from the
 * Connectors table as the key set for its row, data-link and relationship sections. Small helpers
 * turn lookup, filter and conversion failures into null, fallback or empty values, so most
 * sections report a short message instead of throwing. A separate extension application adds a
 * ribbon tab at load time, unless an assembly named GarmeVia is already loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Exception = System.Exception;

namespace PIDConnectorHelper;

public class Commands
{
    /// <summary>
    /// Any licensing message goes to the active document's editor; when no document is open, the
    /// null-conditional call drops the message. Each command returns at once when this returns
    /// false.
    /// </summary>
    private static bool CheckLicense()
    {
        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        return Plant3DToolkit.Licensing.FeatureLicenseGuard.EnsureLicensed(msg => ed?.WriteMessage("\n" + msg));
    }

    /// <summary>
    /// CommandFlags.Session runs the command in the application context rather than in a single
    /// document's context.
    /// </summary>
    [CommandMethod("PIDMANAGER", CommandFlags.Session)]
    public static void ShowManager()
    {
        if (!CheckLicense())
        {
            return;
        }

        UI.OpcManagerPaletteManager.GetOrCreate(false);
    }

    public static void DumpPdfHotspotCandidates()
    {
        if (!CheckLicense())
        {
            return;
        }

        Core.PdfHotspotDiagnostics.Run();
    }

    [CommandMethod("PIDMANAGER_DUMP")]
    public static void DumpSchema()
    {
        if (!CheckLicense())
        {
            return;
        }

        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;

        // The null-conditional yields null when no project is open, which leads to the message
        // below.
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectParts["PnId"];
        if (project is null)
        {
            ed.WriteMessage("\nNo PnId project part. Open a Plant 3D project first.\n");
            return;
        }

        // Most helpers catch their own errors, but an exception that escapes any section lands
        // here, prints its message and stack trace, and skips every later section.
        try
        {
            var db = project.DataLinksManager.GetPnPDatabase();
            ed.WriteMessage($"\n=== LIVE P&ID PROJECT DATABASE: {db.Name} ===\n");

            ed.WriteMessage("\n=== PnPBase COLUMNS ===\n");
            DumpColumns(db, "PnPBase", ed);

            ed.WriteMessage("\n\n=== PnPBase ROWS FOR CONNECTORS ===\n");
            // The limit of 5 counts connector ids, and each id prints at most one matching PnPBase
            // row.
            DumpRowsForConnectorIds(db, "PnPBase", ed, 5);

            ed.WriteMessage("\n\n=== ConnectorsRelationship COLUMNS ===\n");
            DumpColumns(db, "ConnectorsRelationship", ed);

            ed.WriteMessage("\n\n=== ConnectorsRelationship ROWS ===\n");
            DumpRows(db, "ConnectorsRelationship", ed, 20);

            ed.WriteMessage("\n\n=== PnPDrawings COLUMNS ===\n");
            DumpColumns(db, "PnPDrawings", ed);

            ed.WriteMessage("\n\n=== PnPDrawings ROWS ===\n");
            // If the table rejects this filter, SelectRows falls back to unfiltered rows, so
            // non-DWG drawings could then appear within the 30-row cap.
            DumpRows(db, "PnPDrawings", ed, 30, "PnPType='DWG'");

            ed.WriteMessage("\n\n=== LineOffPageConnector COLUMNS ===\n");
            DumpColumns(db, "LineOffPageConnector", ed);

            ed.WriteMessage("\n\n=== LineOffPageConnector ROWS ===\n");
            DumpRows(db, "LineOffPageConnector", ed, 10);

            ed.WriteMessage("\n\n=== PnPDataLinks COLUMNS ===\n");
            DumpColumns(db, "PnPDataLinks", ed);

            ed.WriteMessage("\n\n=== PnPDataLinks ROWS FOR CONNECTORS ===\n");
            DumpDataLinksForConnectorIds(db, ed, 10);

            ed.WriteMessage("\n\n=== RELATIONSHIP TYPES ===\n");
            DumpRelationshipTypes(db, ed);

            ed.WriteMessage("\n\n=== RELATIONSHIPS FOR CONNECTORS ===\n");
            DumpConnectorRelationships(db, ed, 20);

            ed.WriteMessage("\n\n=== PnIDMgd.dll EXPORTED TYPES ===\n");
            DumpPnIdMgdTypes(ed);

            ed.WriteMessage("\n\n=== DUMP COMPLETE ===\n");
        }
        catch (Exception ex)
        {
            ed.WriteMessage($"\nDUMP ERROR: {ex.Message}\n{ex.StackTrace}\n");
        }
    }

    private static void DumpColumns(PnPDatabase db, string tableName, Editor ed)
    {
        try
        {
            var table = GetTable(db, tableName);
            if (table is null)
            {
                ed.WriteMessage("\n  (table not found)");
                return;
            }

            foreach (var column in table.AllColumns)
            {
                ed.WriteMessage("\n  " + column.Name);
            }
        }
        catch (Exception ex)
        {
            ed.WriteMessage("\n  (error: " + ex.Message + ")");
        }
    }

    /// <summary>
    /// An empty filter selects every row, and Take(limit) caps the output. Rows are numbered from 1
    /// in the order the table returns them.
    /// </summary>
    private static void DumpRows(PnPDatabase db, string tableName, Editor ed, int limit, string filter = "")
    {
        try
        {
            var table = GetTable(db, tableName);
            if (table is null)
            {
                ed.WriteMessage("\n  (table not found)");
                return;
            }

            var count = 0;
            foreach (var row in SelectRows(table, filter).Take(limit))
            {
                count++;
                DumpRow(table, row, ed, count);
            }

            if (count == 0)
            {
                ed.WriteMessage("\n  (no rows)");
            }
        }
        catch (Exception ex)
        {
            ed.WriteMessage("\n  (error: " + ex.Message + ")");
        }
    }

    /// <summary>
    /// This runs one filtered query per connector id and keeps at most one row per query. It has no
    /// local catch, so an exception from the table or its columns reaches DumpSchema's handler.
    /// </summary>
    private static void DumpRowsForConnectorIds(PnPDatabase db, string tableName, Editor ed, int limit)
    {
        var table = GetTable(db, tableName);
        if (table is null)
        {
            ed.WriteMessage("\n  (table not found)");
            return;
        }

        var count = 0;
        foreach (var id in ConnectorIds(db).Take(limit))
        {
            foreach (var row in SelectRows(table, $"PnPID={id}").Take(1))
            {
                count++;
                DumpRow(table, row, ed, count);
            }
        }

        if (count == 0)
        {
            ed.WriteMessage("\n  (no rows)");
        }
    }

    private static void DumpDataLinksForConnectorIds(PnPDatabase db, Editor ed, int limit)
    {
        // The ids are collected into a set once, which enumerates ConnectorIds only a single time
        // and makes each membership test cheap. The limit caps both the ids gathered and the rows
        // printed.
        var ids = ConnectorIds(db).Take(limit).ToHashSet();
        var table = GetTable(db, "PnPDataLinks");
        if (table is null)
        {
            ed.WriteMessage("\n  (table not found)");
            return;
        }

        var count = 0;
        // A row matches when either its RowId or its PnPID is a connector id. Unreadable values
        // parse to 0, and 0 is never in the set because ConnectorIds yields only positive ids.
        foreach (var row in SelectRows(table, "RowId>0"))
        {
            var rowId = ReadLong(row, "RowId");
            var pnpId = ReadLong(row, "PnPID");
            if (!ids.Contains(rowId) && !ids.Contains(pnpId))
            {
                continue;
            }

            count++;
            DumpRow(table, row, ed, count);

            if (count >= limit)
            {
                break;
            }
        }

        if (count == 0)
        {
            ed.WriteMessage("\n  (no rows)");
        }
    }

    /// <summary>
    /// One catch covers the whole loop, so a failure partway through keeps the rows already
    /// printed; "(no rows)" appears only if none were printed before the failure.
    /// </summary>
    private static void DumpRelationshipTypes(PnPDatabase db, Editor ed)
    {
        var count = 0;
        try
        {
            foreach (var type in db.RelationshipTypes)
            {
                count++;
                ed.WriteMessage($"\n  Row {count}:");
                ed.WriteMessage("\n    Name = " + type.Name);
                ed.WriteMessage("\n    Roles = " + string.Join(", ", type.RoleTypes.Cast<PnPRoleType>().Select(r => r.Name)));
            }
        }
        catch (Exception ex)
        {
            ed.WriteMessage("\n  (error: " + ex.Message + ")");
        }

        if (count == 0)
        {
            ed.WriteMessage("\n  (no rows)");
        }
    }

    /// <summary>
    /// The limit applies twice: with 20, at most 20 connector ids are scanned, and the method
    /// returns as soon as the 20th relationship is printed. A connector whose query throws is
    /// skipped, and the scan moves on to the next one.
    /// </summary>
    private static void DumpConnectorRelationships(PnPDatabase db, Editor ed, int limit)
    {
        var count = 0;
        foreach (var id in ConnectorIds(db).Take(limit))
        {
            try
            {
                foreach (var relationship in db.SelectRowRelationships((int)id))
                {
                    // The pre-increment gives a 1-based row number before the limit is checked.
                    DumpRelationship(relationship, id, ed, ++count);
                    if (count >= limit)
                    {
                        return;
                    }
                }
            }
            catch
            {
                // Ignore connectors that do not expose relationship rows.
            }
        }

        if (count == 0)
        {
            ed.WriteMessage("\n  (no rows)");
        }
    }

    /// <summary>
    /// The header and source id are always printed. If the relationship type throws or is null,
    /// nothing more is written. Each role value is read by role name, and a failing role is skipped
    /// so the remaining roles still print.
    /// </summary>
    private static void DumpRelationship(PnPRelationship relationship, long sourceRowId, Editor ed, int row)
    {
        ed.WriteMessage($"\n  Row {row}:");
        ed.WriteMessage($"\n    SourceRowId = {sourceRowId}");
        PnPRelationshipType? type = null;
        try
        {
            type = relationship.RelationshipType;
        }
        catch
        {
        }

        if (type is null)
        {
            return;
        }

        ed.WriteMessage("\n    Type = " + type.Name);
        foreach (var role in type.RoleTypes)
        {
            try
            {
                ed.WriteMessage($"\n    {role.Name} = {relationship[role.Name]}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Only non-blank values are printed, so a row whose columns are all null, DBNull or unreadable
    /// shows just its header.
    /// </summary>
    private static void DumpRow(PnPTable table, PnPRow row, Editor ed, int rowNumber)
    {
        ed.WriteMessage($"\n  Row {rowNumber}:");
        foreach (var column in table.AllColumns)
        {
            var value = ReadString(row, column.Name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                ed.WriteMessage("\n    " + column.Name + " = " + value);
            }
        }
    }

    /// <summary>
    /// This is a lazy iterator, so every enumeration queries the table again. The id &gt; 0 check
    /// still holds when SelectRows has fallen back to all rows.
    /// </summary>
    private static IEnumerable<long> ConnectorIds(PnPDatabase db)
    {
        var table = GetTable(db, "Connectors");
        if (table is null)
        {
            yield break;
        }

        foreach (var row in SelectRows(table, "PnPID>0"))
        {
            var id = ReadLong(row, "PnPID");
            if (id > 0)
            {
                yield return id;
            }
        }
    }

    /// <summary>
    /// Any exception from the table indexer becomes null, which callers report as "(table not
    /// found)".
    /// </summary>
    private static PnPTable? GetTable(PnPDatabase db, string tableName)
    {
        try
        {
            return db.Tables[tableName];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This tries the given filter first, then an empty filter (all rows), and finally an empty
    /// array. A caller whose filter is rejected therefore receives unfiltered rows.
    /// </summary>
    private static IReadOnlyList<PnPRow> SelectRows(PnPTable table, string filter)
    {
        try
        {
            return table.Select(filter);
        }
        catch
        {
            try
            {
                return table.Select("");
            }
            catch
            {
                return Array.Empty<PnPRow>();
            }
        }
    }

    /// <summary>
    /// Null, DBNull and any exception from the indexer (for example, an unknown column) all become
    /// an empty string, so callers never see null.
    /// </summary>
    private static string ReadString(PnPRow row, string columnName)
    {
        try
        {
            var value = row[columnName];
            return value is null || value == DBNull.Value ? "" : value.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static long ReadLong(PnPRow row, string columnName)
    {
        // For example, "42" parses to 42, while "" or "abc" parse to 0; callers treat 0 as
        // missing.
        return long.TryParse(ReadString(row, columnName), out var value) ? value : 0;
    }

    /// <summary>
    /// The first candidate is the folder of the assembly that defines PnPDatabase. It becomes ""
    /// when no directory name can be taken from its location, and empty or missing directories are
    /// skipped.
    /// </summary>
    private static void DumpPnIdMgdTypes(Editor ed)
    {
        var candidates = new[]
        {
            Path.GetDirectoryName(typeof(PnPDatabase).Assembly.Location) ?? "",
            @"C:\Program Files\Autodesk\AutoCAD 2026",
            @"C:\Program Files\Autodesk\AutoCAD Plant 3D 2026",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "AutoCAD 2026")
        };

        string? dllPath = null;
        foreach (var directory in candidates)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                continue;
            }

            var direct = Path.Combine(directory, "PnIDMgd.dll");
            if (File.Exists(direct))
            {
                dllPath = direct;
                break;
            }

            // The search goes only one level below each candidate, and the first subdirectory that
            // holds the file wins, in whatever order the file system lists them.
            foreach (var subdirectory in Directory.EnumerateDirectories(directory))
            {
                var nested = Path.Combine(subdirectory, "PnIDMgd.dll");
                if (File.Exists(nested))
                {
                    dllPath = nested;
                    break;
                }
            }

            if (dllPath is not null)
            {
                break;
            }
        }

        // The failure message lists every candidate as it stands, including an empty first entry.
        if (dllPath is null)
        {
            ed.WriteMessage("\n  PnIDMgd.dll not found. Searched:");
            foreach (var directory in candidates)
            {
                ed.WriteMessage("\n    " + directory);
            }
            return;
        }

        ed.WriteMessage("\n  Found: " + dllPath);

        try
        {
            // LoadFrom loads the file into the current AppDomain. Load or type-resolution failures
            // are reported as a reflection error rather than thrown.
            var assembly = System.Reflection.Assembly.LoadFrom(dllPath);
            foreach (var type in assembly.GetExportedTypes().OrderBy(t => t.FullName))
            {
                ed.WriteMessage("\n  " + type.FullName);
            }
        }
        catch (Exception ex)
        {
            ed.WriteMessage("\n  (reflection error: " + ex.Message + ")");
        }
    }
}

/// <summary>
/// AutoCAD calls Initialize when the module loads. The ribbon tab is added only when no assembly
/// already loaded at that moment has the simple name GarmeVia, compared case-insensitively.
/// </summary>
public class Plugin : IExtensionApplication
{
    public void Initialize()
    {
        if (!IsToolkitHostLoaded())
        {
            Ribbon.RibbonSetup.AddTab();
        }
    }

    /// <summary>
    /// Nothing is undone on unload.
    /// </summary>
    public void Terminate()
    {
    }

    private static bool IsToolkitHostLoaded()
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .Any(a => string.Equals(a.GetName().Name, "GarmeVia", StringComparison.OrdinalIgnoreCase));
    }
}
