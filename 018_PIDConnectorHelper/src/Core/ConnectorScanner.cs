/*
 * Reads connector rows from the current project's P&ID database and turns them into drawing nodes
 * whose OPC items carry tags, connection partners, line labels, pipeline data and a flat property
 * bag. GetProjectPaths returns a marker string instead of a file path, and the public scan methods
 * do work only when they get that marker back. A full scan loads drawings and data links, then
 * connections, then connector items, then the connector-to-line map. The later Apply steps must
 * run in a fixed order because SetProperty keeps the first non-blank value written for a key. A
 * header scan stops after the link lookup and builds one placeholder per drawing, and database
 * failures are swallowed and become empty results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower;
using Autodesk.ProcessPower.DataObjects;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.Core;

/// <summary>
/// Holds no state of its own, so each scan reopens the database and rebuilds every lookup from
/// scratch.
/// </summary>
public static class ConnectorScanner
{
    /// <summary>
    /// Sentinel handed out as the data-source path. IsLiveProject compares it ordinally, so any
    /// other string, including a real file path or different casing, yields an empty scan.
    /// </summary>
    private const string LiveProjectMarker = "__GARMEVIA_LIVE_PNID_PROJECT__";

    /// <summary>
    /// Returns ("", "") when there is no current project or no part under the PnId key. Otherwise
    /// it returns the marker plus the project folder, and the folder may itself be empty.
    /// </summary>
    public static (string DcfPath, string ProjectFolder) GetProjectPaths()
    {
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
        var pnidProject = project?.ProjectParts["PnId"];
        if (pnidProject == null)
            return ("", "");

        string folder = project?.ProjectFolderPath ?? "";
        return (LiveProjectMarker, folder);
    }

    /// <summary>
    /// Full scan of every drawing; the null set turns path filtering off.
    /// </summary>
    public static List<DrawingNode> ScanFromPath(string dcfPath, string projectFolder)
        => ScanFromPath(dcfPath, projectFolder, null);

    /// <summary>
    /// drawingPaths limits the scan to connectors whose resolved drawing path is in the set, using
    /// the set's own comparer. Connectors with no linked drawing have the path "" and pass only if
    /// the set contains "".
    /// </summary>
    public static List<DrawingNode> ScanFromPath(
        string dcfPath,
        string projectFolder,
        ISet<string>? drawingPaths)
    {
        if (!IsLiveProject(dcfPath)) return [];
        return ScanLiveProject(projectFolder, drawingPaths, headersOnly: false);
    }

    /// <summary>
    /// Returns one header node per drawing that actually contains Connectors, with a single
    /// placeholder OPC item per drawing. Fast enough to populate the tree before any Connector
    /// row data has been read. Use ScanFromPath for the full per-drawing load.
    /// </summary>
    public static List<DrawingNode> ScanDrawingHeadersFromPath(string dcfPath, string projectFolder)
    {
        // Passes no path filter, since header mode reads no per-connector data that a filter would
        // save.
        if (!IsLiveProject(dcfPath)) return [];
        return ScanLiveProject(projectFolder, null, headersOnly: true);
    }

    private static bool IsLiveProject(string dataSource) =>
        string.Equals(dataSource, LiveProjectMarker, StringComparison.Ordinal);

    /// <summary>
    /// Returns an empty list instead of throwing whenever the PnId part or its database cannot be
    /// obtained.
    /// </summary>
    private static List<DrawingNode> ScanLiveProject(
        string projectFolder,
        ISet<string>? drawingPaths,
        bool headersOnly)
    {
        Autodesk.ProcessPower.ProjectManager.Project? pnidProject;
        try
        {
            pnidProject = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectParts["PnId"];
        }
        catch
        {
            return [];
        }
        if (pnidProject == null) return [];

        PnPDatabase? db;
        try
        {
            db = pnidProject.DataLinksManager.GetPnPDatabase();
        }
        catch
        {
            return [];
        }
        if (db == null) return [];

        // A blank folder is refilled from the current project, so relative drawing paths can still
        // be resolved and the flow cache has a folder to load.
        if (string.IsNullOrWhiteSpace(projectFolder))
        {
            try
            {
                projectFolder = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath ?? "";
            }
            catch { }
        }

        // Called before ApplyFlowDirectionsFromCache, so the lookups there run against this
        // project folder.
        FlowDirectionCache.EnsureLoaded(projectFolder);

        var drawings = LoadDrawings(db, projectFolder);
        var linksByRowId = LoadDataLinks(db);

        // Header mode skips connections, line lookups and all properties.
        if (headersOnly)
            return LoadDrawingHeaders(db, drawings, linksByRowId);

        // The number and title maps are keyed by drawing id; ResolveDrawingNumber and
        // ResolveDrawingTitle treat id 0 as unlinked.
        var drawingNumbers = drawings.ToDictionary(kv => kv.Key, kv => kv.Value.Number);
        var drawingTitles = drawings.ToDictionary(kv => kv.Key, kv => kv.Value.Title);
        var connections = LoadConnections(db);
        var items = LoadOpcItems(db, drawings, drawingNumbers, drawingTitles, linksByRowId, connections, drawingPaths);
        // Only ids of items that survived the drawingPaths filter are looked up, so a filtered
        // scan queries fewer relationships.
        var lineIdsByConnector = LoadLineIdsByConnector(db, items.Select(i => (long)i.RowId).ToHashSet());
        // The line and pipeline steps share one connector-to-line map. ApplyBuiltInProperties runs
        // last because it reads LineNumber and FlowDirectionIcon set here. Since SetProperty never
        // overwrites, a table column already named Line, Status and so on keeps its table value.
        ApplyLineNumbers(db, items, lineIdsByConnector);
        ApplyPipelineProperties(db, items, lineIdsByConnector);
        ApplyFlowDirectionsFromCache(items);
        ApplyBuiltInProperties(items);

        // Groups by drawing path without regard to case and sorts items inside a drawing naturally
        // by DisplayTitle. The empty-path group of unlinked connectors goes after all named
        // drawings, and names such as P-2 and P-10 come out as P-2, P-10.
        return items
            .GroupBy(i => i.DrawingPath ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => new DrawingNode(g.Key, g.FirstOrDefault()?.DrawingDisplayName ?? "", g.OrderBy(o => o.DisplayTitle, NaturalStringComparer.Instance)))
            .OrderBy(n => string.IsNullOrEmpty(n.Path) ? 1 : 0)
            .ThenBy(n => n.Name, NaturalStringComparer.Instance)
            .ToList();
    }

    // Builds one placeholder node per drawing that has at least one Connector row. No data is parsed
    // from Connector rows themselves (connections, tags, properties), so this is fast even for
    // huge drawings.
    private static List<DrawingNode> LoadDrawingHeaders(
        PnPDatabase db,
        Dictionary<long, DrawingInfo> drawings,
        Dictionary<long, long> linksByRowId)
    {
        // Keyed by path without regard to case, the same grouping the full scan uses.
        var nodesByPath = new Dictionary<string, DrawingNode>(StringComparer.OrdinalIgnoreCase);
        var connectorsTable = TryGetTable(db, "Connectors");
        if (connectorsTable == null) return [];

        foreach (var row in SelectRows(connectorsTable, "PnPID>0"))
        {
            var rowId = ReadLong(row, "PnPID");
            if (rowId <= 0) continue;

            // A connector with no data link leaves dwgId at 0, which finds no drawing, so all
            // unlinked connectors land in one node with an empty path.
            linksByRowId.TryGetValue(rowId, out long dwgId);
            drawings.TryGetValue(dwgId, out var drawing);
            string path = drawing?.Path ?? "";
            // Only the first connector of each drawing builds its node; later ones are skipped
            // without further reads.
            if (nodesByPath.ContainsKey(path)) continue;

            string number = drawing?.Number ?? "";
            var placeholder = new OpcItem
            {
                IsPlaceholder = true,
                Tag = "(expand to scan)",
                DrawingPath = path,
                DrawingNumber = number
            };
            // The node name is the placeholder's DrawingDisplayName, the same property the full
            // scan takes its drawing names from.
            nodesByPath[path] = new DrawingNode(path, placeholder.DrawingDisplayName, new[] { placeholder });
        }

        return nodesByPath.Values
            .OrderBy(n => string.IsNullOrEmpty(n.Path) ? 1 : 0)
            .ThenBy(n => n.Name, NaturalStringComparer.Instance)
            .ToList();
    }

    /// <summary>
    /// Reads only rows typed DWG. If that filter fails, SelectRows falls back to all rows, and the
    /// id check below still drops rows without a positive PnPID.
    /// </summary>
    private static Dictionary<long, DrawingInfo> LoadDrawings(PnPDatabase db, string projectFolder)
    {
        var result = new Dictionary<long, DrawingInfo>();
        var drawingsTable = TryGetTable(db, "PnPDrawings");
        if (drawingsTable == null) return result;

        foreach (var row in SelectRows(drawingsTable, "PnPType='DWG'"))
        {
            var id = ReadLong(row, "PnPID");
            if (id <= 0) continue;

            string path = ReadString(row, "Path");
            string rel = ReadString(row, "PnPRelativePath");
            string resolvedPath = ResolveDwgPath(path, rel, projectFolder);
            string dwgName = ReadString(row, "Dwg Name");
            // The number falls back in this order: any number-like column, PnID, Dwg Name, the
            // file name of the resolved path, then "Drawing #id". For example, with only Path
            // C:\P\PID-100.dwg set, the number becomes PID-100.
            string number = FirstNonEmpty(
                ReadFirstColumnValue(drawingsTable, row, IsDrawingNumberColumn),
                ReadString(row, "PnID"),
                dwgName,
                System.IO.Path.GetFileNameWithoutExtension(resolvedPath),
                $"Drawing #{id}");
            // The title has no made-up fallback and can end up empty.
            string title = FirstNonEmpty(
                ReadFirstColumnValue(drawingsTable, row, IsDrawingTitleColumn),
                ReadString(row, "Title"),
                dwgName);

            result[id] = new DrawingInfo(id, resolvedPath, number, title, dwgName);
        }
        return result;
    }

    /// <summary>
    /// Maps each linked row id to its drawing id. If a row id appears more than once, the last link
    /// read wins, and a missing DwgId is stored as 0.
    /// </summary>
    private static Dictionary<long, long> LoadDataLinks(PnPDatabase db)
    {
        var result = new Dictionary<long, long>();
        var linksTable = TryGetTable(db, "PnPDataLinks");
        if (linksTable == null) return result;

        foreach (var row in SelectRows(linksTable, "RowId>0"))
        {
            var key = ReadLong(row, "RowId");
            var value = ReadLong(row, "DwgId");
            if (key > 0)
                result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// Tries the relationship table first. Only when that table is absent, lacks a role column or
    /// yields no pairs does it query relationships one connector at a time, which costs several
    /// database calls per connector.
    /// </summary>
    private static Dictionary<long, ConnectionInfo> LoadConnections(PnPDatabase db)
    {
        var map = new Dictionary<long, ConnectionInfo>();
        if (TryLoadConnectionsFromRelationshipTable(db, map))
            return map;

        var connectorsTable = TryGetTable(db, "Connectors");
        if (connectorsTable == null) return map;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in SelectRows(connectorsTable, "PnPID>0"))
        {
            var rowId = ReadLong(row, "PnPID");
            if (rowId <= 0) continue;

            foreach (var relationship in SelectNamedRelationships(db, rowId, "ConnectorsRelationship"))
            {
                var c1 = ReadRelationshipRoleValue(relationship, "Connector1");
                var c2 = ReadRelationshipRoleValue(relationship, "Connector2");
                if (c1 <= 0 || c2 <= 0)
                    continue;

                // The key ignores order, so a pair seen as 12/7 and again as 7/12 is recorded
                // once. For example, Connector1=12 and Connector2=7 give the key 7:12, map[12] =
                // (7, target) and map[7] = (12, not target).
                string key = c1 < c2 ? $"{c1}:{c2}" : $"{c2}:{c1}";
                if (!seen.Add(key))
                    continue;

                // A connector found in more than one pair keeps whichever pair was written last.
                map[c1] = new ConnectionInfo(c2, IsTarget: true);
                map[c2] = new ConnectionInfo(c1, IsTarget: false);
            }
        }
        return map;
    }

    /// <summary>
    /// Returning false makes the caller fall back whenever this path produced nothing usable.
    /// </summary>
    private static bool TryLoadConnectionsFromRelationshipTable(PnPDatabase db, Dictionary<long, ConnectionInfo> map)
    {
        var table = TryGetTable(db, "ConnectorsRelationship");
        if (table == null)
            return false;

        var columns = GetColumns(table);
        var hasConnector1 = columns.Any(c => c.Equals("Connector1", StringComparison.OrdinalIgnoreCase));
        var hasConnector2 = columns.Any(c => c.Equals("Connector2", StringComparison.OrdinalIgnoreCase));
        if (!hasConnector1 || !hasConnector2)
            return false;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        // An empty filter reads every row of the table.
        foreach (var row in SelectRows(table, ""))
        {
            var c1 = ReadLong(row, "Connector1");
            var c2 = ReadLong(row, "Connector2");
            if (c1 <= 0 || c2 <= 0)
                continue;

            string key = c1 < c2 ? $"{c1}:{c2}" : $"{c2}:{c1}";
            if (!seen.Add(key))
                continue;

            map[c1] = new ConnectionInfo(c2, IsTarget: true);
            map[c2] = new ConnectionInfo(c1, IsTarget: false);
        }
        return map.Count > 0;
    }

    /// <summary>
    /// Returns connector id to line id. An empty id set returns at once without touching the
    /// database.
    /// </summary>
    private static Dictionary<long, long> LoadLineIdsByConnector(PnPDatabase db, HashSet<long> connectorIds)
    {
        var map = new Dictionary<long, long>();
        if (connectorIds.Count == 0)
            return map;

        LoadLineIdsFromRelationshipTable(db, connectorIds, map);

        // Map keys only ever come from connectorIds, so reaching its count means every connector
        // already has a line, and the slower per-connector queries are skipped.
        if (map.Count >= connectorIds.Count)
            return map;

        foreach (var connectorId in connectorIds.Where(id => !map.ContainsKey(id)))
        {
            foreach (var relationship in SelectNamedRelationships(db, connectorId, "LineOffPageConnector"))
            {
                var lineId = ReadRelationshipRoleValue(relationship, "Line");
                var connectorRowId = ReadRelationshipRoleValue(relationship, "OffPageConnector");
                // The role check keeps only relationships where this connector fills the off-page
                // role.
                if (lineId > 0 && connectorRowId > 0 && connectorRowId == connectorId)
                    map[connectorId] = lineId;
            }
        }
        return map;
    }

    /// <summary>
    /// Column names are not assumed here. Each row is read as all of its integer-valued columns,
    /// and any value matching a requested connector id marks that connector as present in the row.
    /// </summary>
    private static void LoadLineIdsFromRelationshipTable(PnPDatabase db, HashSet<long> connectorIds, Dictionary<long, long> map)
    {
        var lineOffPageTable = TryGetTable(db, "LineOffPageConnector");
        if (lineOffPageTable == null) return;

        foreach (var row in SelectRows(lineOffPageTable, ""))
        {
            var values = ReadNumericValues(lineOffPageTable, row);
            foreach (var connectorId in values.Select(v => v.Value).Where(connectorIds.Contains))
            {
                // The first row that maps a connector wins.
                if (map.ContainsKey(connectorId))
                    continue;

                var lineId = ResolveLineIdFromRelationshipRow(values, connectorId);
                if (lineId != 0)
                    map[connectorId] = lineId;
            }
        }
    }

    /// <summary>
    /// Filters to one relationship type and drops repeats, since SelectRelationshipsForRow gathers
    /// the same relationship from two separate queries.
    /// </summary>
    private static IEnumerable<PnPRelationship> SelectNamedRelationships(PnPDatabase db, long rowId, string relationshipTypeName)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var relationship in SelectRelationshipsForRow(db, rowId))
        {
            if (!IsRelationshipType(relationship, relationshipTypeName))
                continue;

            var key = BuildRelationshipKey(relationship);
            if (!seen.Add(key))
                continue;

            yield return relationship;
        }
    }

    /// <summary>
    /// Combines the row-level query with a HasRowId query per relationship type. Each call is
    /// guarded on its own, so one failing type does not lose the others.
    /// </summary>
    private static IEnumerable<PnPRelationship> SelectRelationshipsForRow(PnPDatabase db, long rowId)
    {
        var results = new List<PnPRelationship>();

        try
        {
            results.AddRange(db.SelectRowRelationships((int)rowId));
        }
        catch { }

        try
        {
            foreach (var relationshipType in db.RelationshipTypes)
            {
                PnPRelationship[]? relationships = null;
                try
                {
                    relationships = relationshipType.SelectHasRowId((int)rowId);
                }
                catch { }

                if (relationships != null)
                    results.AddRange(relationships);
            }
        }
        catch { }

        return results;
    }

    /// <summary>
    /// A relationship whose type cannot be read counts as not matching.
    /// </summary>
    private static bool IsRelationshipType(PnPRelationship relationship, string relationshipTypeName)
    {
        try
        {
            return string.Equals(relationship.RelationshipType?.Name, relationshipTypeName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 0 stands for a missing or unreadable role, and callers treat values of 0 or below as absent.
    /// </summary>
    private static long ReadRelationshipRoleValue(PnPRelationship relationship, string roleName)
    {
        try
        {
            return relationship[roleName];
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A relationship is identified by its type name plus its sorted role=value pairs, for example
    /// ConnectorsRelationship|Connector1=12|Connector2=7, so two separately fetched objects for the
    /// same link match. If these cannot be read, the object's hash code text is used instead.
    /// </summary>
    private static string BuildRelationshipKey(PnPRelationship relationship)
    {
        try
        {
            var roleValues = relationship.RelationshipType.RoleTypes.Cast<PnPRoleType>()
                .Select(role => $"{role.Name}={ReadRelationshipRoleValue(relationship, role.Name)}")
                .OrderBy(v => v, StringComparer.Ordinal);
            return $"{relationship.RelationshipType.Name}|{string.Join("|", roleValues)}";
        }
        catch
        {
            return relationship.GetHashCode().ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Builds a source-to-target id map and keeps the first target for each source. With a table of
    /// that name it reads the two columns directly. Otherwise it collects source ids from tables
    /// named after the source column with and without a trailing s (PipeLines and PipeLine) and
    /// queries each row's relationships of the named type.
    /// </summary>
    private static Dictionary<long, long> LoadNamedRelationship(
        PnPDatabase db,
        string tableName,
        string sourceColumn,
        string targetColumn)
    {
        var map = new Dictionary<long, long>();
        var table = TryGetTable(db, tableName);
        if (table != null)
        {
            foreach (var row in SelectRows(table, ""))
            {
                var source = ReadLong(row, sourceColumn);
                var target = ReadLong(row, targetColumn);
                if (source <= 0 || target <= 0)
                    continue;

                if (!map.ContainsKey(source))
                    map[source] = target;
            }
            return map;
        }

        var candidateSourceIds = LoadRowsById(db, sourceColumn + "s").Keys
            .Concat(LoadRowsById(db, sourceColumn).Keys)
            .Distinct()
            .ToList();

        foreach (var sourceRowId in candidateSourceIds)
        {
            foreach (var relationship in SelectNamedRelationships(db, sourceRowId, tableName))
            {
                var target = ReadRelationshipRoleValue(relationship, targetColumn);
                if (sourceRowId > 0 && target > 0 && !map.ContainsKey(sourceRowId))
                    map[sourceRowId] = target;
            }
        }

        return map;
    }

    /// <summary>
    /// Builds one OpcItem per connector row that passes the drawing filter, then resolves
    /// connection partners in a second pass.
    /// </summary>
    private static List<OpcItem> LoadOpcItems(
        PnPDatabase db,
        Dictionary<long, DrawingInfo> drawings,
        Dictionary<long, string> drawingNumbers,
        Dictionary<long, string> drawingTitles,
        Dictionary<long, long> linksByRowId,
        Dictionary<long, ConnectionInfo> connections,
        ISet<string>? drawingPaths)
    {
        var items = new List<OpcItem>();
        var connectorsTable = TryGetTable(db, "Connectors");
        if (connectorsTable == null) return items;

        // Both maps are keyed by PnPID, so a connector's flow-arrow and base rows are found
        // through the connector's own row id.
        var originDestRows = LoadRowsById(db, "InletOutletFlowArrow");
        var pnpBaseRows = LoadRowsById(db, "PnPBase");

        var byRowId = new Dictionary<long, OpcItem>();
        foreach (var row in SelectRows(connectorsTable, "PnPID>0"))
        {
            var rowId = ReadLong(row, "PnPID");
            if (rowId <= 0) continue;

            linksByRowId.TryGetValue(rowId, out var dwgId);
            drawings.TryGetValue(dwgId, out var drawing);
            string drawingPath = drawing?.Path ?? "";
            if (drawingPaths != null && !drawingPaths.Contains(drawingPath))
                continue;

            originDestRows.TryGetValue(rowId, out var odRow);
            string connectorNumber = ReadString(row, "ConnectorNumber");
            string origin = ReadString(odRow?.Row, "OriginOrDestination");
            // The tag prefers the origin/destination text, then the connector number, then OPC-id,
            // so row 42 with neither set becomes OPC-42.
            string tag = FirstNonEmpty(origin, connectorNumber, $"OPC-{rowId}");
            var drawingNumber = ResolveDrawingNumber(drawingNumbers, dwgId);

            connections.TryGetValue(rowId, out var conn);
            long connectedId = conn?.ConnectedId ?? 0;
            bool isConnected = connectedId != 0;

            // ConnectedToTag holds "#partnerId" as a marker until the second pass below can
            // replace it.
            var opc = new OpcItem
            {
                RowId = (int)rowId,
                Tag = tag,
                ConnectorNumber = connectorNumber,
                OriginOrDestination = origin,
                DrawingPath = drawingPath,
                DrawingNumber = drawingNumber,
                IsConnected = isConnected,
                ConnectedToRowId = isConnected ? (int)connectedId : (int?)null,
                IsConnectionTarget = conn?.IsTarget ?? false,
                ConnectedToTag = isConnected ? $"#{connectedId}" : null
            };

            // These explicit keys are written before any table columns, so with first-write-wins
            // they beat same-named columns such as Tag or ConnectorNumber.
            SetProperty(opc, "RowId", rowId.ToString());
            SetProperty(opc, "Tag", tag);
            SetProperty(opc, "ConnectorNumber", connectorNumber);
            SetProperty(opc, "OriginOrDestination", origin);
            SetProperty(opc, "Drawing", opc.DrawingDisplayName);
            SetProperty(opc, "DrawingNumber", opc.DrawingNumber);
            SetProperty(opc, "DwgTitle", ResolveDrawingTitle(drawingTitles, dwgId));
            SetProperty(opc, "DwgName", drawing?.DwgName ?? "");
            // For bare column names, table order sets precedence: PnPBase first, then Connectors,
            // then InletOutletFlowArrow. The table-qualified keys keep every table's value.
            LoadPropertiesFromRow(opc, "PnPBase", pnpBaseRows.TryGetValue(rowId, out var pnpRow) ? pnpRow : null);
            LoadPropertiesFromRow(opc, "Connectors", new RowInfo(connectorsTable, row));
            LoadPropertiesFromRow(opc, "InletOutletFlowArrow", odRow);

            items.Add(opc);
            byRowId[rowId] = opc;
        }

        // A second pass is needed because a partner may come later in the table. A partner that
        // was not loaded, for instance one on a drawing excluded by drawingPaths, keeps its "#id"
        // tag.
        foreach (var opc in items.Where(o => o.ConnectedToTag?.StartsWith("#", StringComparison.Ordinal) ?? false))
        {
            if (long.TryParse(opc.ConnectedToTag!.Substring(1), out var id) && byRowId.TryGetValue(id, out var target))
            {
                opc.ConnectedToTag = target.DrawingDisplayName;
                opc.ConnectedToRowId = target.RowId;
                opc.ConnectedToDrawingPath = target.DrawingPath;
                opc.ConnectedToDrawingDisplayName = target.DrawingDisplayName;
            }
        }

        return items;
    }

    /// <summary>
    /// A null row, meaning no matching row in that table, adds nothing. Blank values are skipped so
    /// they never claim a key.
    /// </summary>
    private static void LoadPropertiesFromRow(OpcItem opc, string tableName, RowInfo? row)
    {
        if (row == null) return;
        foreach (var col in GetColumns(row.Table))
        {
            var value = ReadString(row.Row, col);
            if (string.IsNullOrWhiteSpace(value)) continue;
            SetProperty(opc, $"{tableName}.{col}", value);
            SetProperty(opc, col, value);
        }
    }

    /// <summary>
    /// Builds the resolver once, indexing every table that has PnPID, and shares one label cache,
    /// so connectors on the same line resolve it only once. Connectors with no mapped line keep
    /// their LineNumber unchanged.
    /// </summary>
    private static void ApplyLineNumbers(
        PnPDatabase db,
        List<OpcItem> items,
        IReadOnlyDictionary<long, long> lineIdsByConnector)
    {
        if (items.Count == 0)
            return;

        var resolver = new LineLabelResolver(db);
        var cache = new Dictionary<long, string>();
        foreach (var item in items)
        {
            if (!lineIdsByConnector.TryGetValue(item.RowId, out var lineId))
                continue;

            item.LineNumber = ResolveLineLabel(db, lineId, cache, resolver);
        }
    }

    private static void ApplyPipelineProperties(
        PnPDatabase db,
        List<OpcItem> items,
        IReadOnlyDictionary<long, long> connectorToLine)
    {
        if (items.Count == 0) return;

        var pipeLineRows = LoadRowsById(db, "PipeLines");
        var pipeLineGroupRows = LoadRowsById(db, "PipeLineGroup");
        // Links each pipeline row to its group row, read from the group relationship table or from
        // the relationships of PipeLine/PipeLines rows.
        var pipeLineToGroup = LoadNamedRelationship(db, "PipeLineGroupRelationship", "PipeLine", "PipeLineGroup");

        foreach (var item in items)
        {
            if (!connectorToLine.TryGetValue(item.RowId, out var lineId)) continue;

            string pipeSize = "";
            string pipeTag = "";
            string pipeSpec = "";
            // Copies every non-blank pipeline column as PipeLine.col and also picks out Size, Tag
            // and Spec for the summary keys below.
            if (pipeLineRows.TryGetValue(lineId, out var plRow))
            {
                foreach (var col in GetColumns(plRow.Table))
                {
                    if (col.Equals("PnPID", StringComparison.OrdinalIgnoreCase)) continue;
                    var value = ReadString(plRow.Row, col);
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    SetProperty(item, $"PipeLine.{col}", value);
                    if (col.Equals("Size", StringComparison.OrdinalIgnoreCase))
                        pipeSize = value;
                    else if (col.Equals("Tag", StringComparison.OrdinalIgnoreCase))
                        pipeTag = value;
                    else if (col.Equals("Spec", StringComparison.OrdinalIgnoreCase))
                        pipeSpec = value;
                }
            }

            string groupSize = "";
            string groupTag = "";
            string groupSpec = "";
            // A group is used only when both the link and the group row exist; NominalSize, Tag
            // and NominalSpec feed the summary keys.
            if (pipeLineToGroup.TryGetValue(lineId, out var groupId) && pipeLineGroupRows.TryGetValue(groupId, out var pgRow))
            {
                foreach (var col in GetColumns(pgRow.Table))
                {
                    if (col.Equals("PnPID", StringComparison.OrdinalIgnoreCase)) continue;
                    var value = ReadString(pgRow.Row, col);
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    SetProperty(item, $"PipeLineGroup.{col}", value);
                    if (col.Equals("NominalSize", StringComparison.OrdinalIgnoreCase))
                        groupSize = value;
                    else if (col.Equals("Tag", StringComparison.OrdinalIgnoreCase))
                        groupTag = value;
                    else if (col.Equals("NominalSpec", StringComparison.OrdinalIgnoreCase))
                        groupSpec = value;
                }
            }

            // PipeSize falls back to the group's nominal size, while PipeLineSize stays the line's
            // own size. For example, a blank Size with NominalSize 4 gives PipeSize 4 and no
            // PipeLineSize, since SetProperty drops blank values.
            string pipeLineSize = FirstNonEmpty(pipeSize, groupSize);
            SetProperty(item, "PipeLineId", lineId.ToString());
            SetProperty(item, "PipeLineSize", pipeSize);
            SetProperty(item, "PipeSize", pipeLineSize);
            SetProperty(item, "PipeLineTag", pipeTag);
            SetProperty(item, "PipeLineSpec", pipeSpec);
            SetProperty(item, "PipeLineGroupNominalSize", groupSize);
            SetProperty(item, "PipeLineGroupTag", groupTag);
            SetProperty(item, "PipeLineGroupNominalSpec", groupSpec);
        }
    }

    /// <summary>
    /// At depth 0 it first looks for a line-group label on any related row, then for a label on the
    /// line row itself, then recurses into related rows at depth 1. At depth 1 the group lookup and
    /// further recursion are off, which limits the walk to one hop. The result is cached per id,
    /// with "Line #id" stored when nothing was found.
    /// </summary>
    private static string ResolveLineLabel(
        PnPDatabase db,
        long lineId,
        Dictionary<long, string> cache,
        LineLabelResolver resolver,
        int depth = 0)
    {
        // 0 means no line, and it is neither labelled nor cached.
        if (lineId == 0) return "";
        if (cache.TryGetValue(lineId, out var cached)) return cached;

        string label = "";
        if (depth == 0)
            label = FindRelatedLineGroupLabel(db, lineId, cache, resolver);

        if (string.IsNullOrWhiteSpace(label))
            label = resolver.FindLabelOnRow(lineId);
        if (string.IsNullOrWhiteSpace(label) && depth == 0)
        {
            foreach (var relatedRowId in LoadRelatedRowIds(db, lineId))
            {
                label = ResolveLineLabel(db, relatedRowId, cache, resolver, depth + 1);
                if (!string.IsNullOrWhiteSpace(label))
                    break;
            }
        }
        cache[lineId] = string.IsNullOrWhiteSpace(label) ? $"Line #{lineId}" : label;
        return cache[lineId];
    }

    /// <summary>
    /// A cached "Line #" fallback is not accepted here, so an earlier failed lookup for a related
    /// row does not block finding its group label now.
    /// </summary>
    private static string FindRelatedLineGroupLabel(
        PnPDatabase db,
        long lineId,
        Dictionary<long, string> cache,
        LineLabelResolver resolver)
    {
        foreach (var relatedRowId in LoadRelatedRowIds(db, lineId))
        {
            if (cache.TryGetValue(relatedRowId, out var cached)
                && !string.IsNullOrWhiteSpace(cached)
                && !cached.StartsWith("Line #", StringComparison.OrdinalIgnoreCase))
            {
                return cached;
            }

            var label = resolver.FindLineGroupLabelOnRow(relatedRowId);
            if (!string.IsNullOrWhiteSpace(label))
            {
                // Caching the group label under the related row lets other lines in that group
                // return it from the cache.
                cache[relatedRowId] = label;
                return label;
            }
        }

        return "";
    }

    /// <summary>
    /// Returns an empty map when the table is absent; a later row with a repeated PnPID replaces
    /// the earlier one.
    /// </summary>
    private static Dictionary<long, RowInfo> LoadRowsById(PnPDatabase db, string tableName)
    {
        var result = new Dictionary<long, RowInfo>();
        var table = TryGetTable(db, tableName);
        if (table == null) return result;

        foreach (var row in SelectRows(table, "PnPID>0"))
        {
            var id = ReadLong(row, "PnPID");
            if (id <= 0) continue;
            result[id] = new RowInfo(table, row);
        }
        return result;
    }

    /// <summary>
    /// Collects every other row id that shares any relationship with the given row, from both query
    /// paths. The HashSet removes repeats.
    /// </summary>
    private static IEnumerable<long> LoadRelatedRowIds(PnPDatabase db, long rowId)
    {
        var result = new HashSet<long>();
        try
        {
            foreach (var relationship in db.SelectRowRelationships((int)rowId))
                AddRelationshipRowIds(result, relationship, rowId);
        }
        catch { }

        try
        {
            foreach (var relationshipType in db.RelationshipTypes)
            {
                PnPRelationship[]? relationships = null;
                try
                {
                    relationships = relationshipType.SelectHasRowId((int)rowId);
                }
                catch { }

                if (relationships != null)
                {
                    foreach (var relationship in relationships)
                        AddRelationshipRowIds(result, relationship, rowId);
                }
            }
        }
        catch { }

        return result;
    }

    private static void AddRelationshipRowIds(HashSet<long> result, PnPRelationship relationship, long sourceRowId)
    {
        PnPRelationshipType? relationshipType = null;
        try
        {
            relationshipType = relationship.RelationshipType;
        }
        catch { }

        if (relationshipType == null) return;

        foreach (var role in relationshipType.RoleTypes.Cast<PnPRoleType>())
        {
            int rowId;
            try
            {
                rowId = relationship[role.Name];
            }
            catch
            {
                continue;
            }

            // Non-positive ids and the source row itself are skipped, so a row never lists itself
            // as related.
            if (rowId > 0 && rowId != sourceRowId)
                result.Add(rowId);
        }
    }

    /// <summary>
    /// An unknown table name makes the indexer fail, and that failure becomes null.
    /// </summary>
    private static PnPTable? TryGetTable(PnPDatabase db, string tableName)
    {
        try { return db.Tables[tableName]; }
        catch { return null; }
    }

    /// <summary>
    /// If the filter is rejected, for example because its column does not exist, all rows are
    /// returned instead, so callers re-check ids themselves. A total failure gives an empty list.
    /// </summary>
    private static IReadOnlyList<PnPRow> SelectRows(PnPTable table, string filter)
    {
        try
        {
            return table.Select(filter);
        }
        catch
        {
            try { return table.Select(""); }
            catch { return Array.Empty<PnPRow>(); }
        }
    }

    /// <summary>
    /// Used by LineLabelResolver to visit every table. A failure part way keeps the tables read so
    /// far.
    /// </summary>
    private static IReadOnlyList<PnPTable> EnumerateTables(PnPDatabase db)
    {
        var result = new List<PnPTable>();
        try
        {
            foreach (PnPTable table in db.Tables)
                result.Add(table);
        }
        catch { }

        return result;
    }

    /// <summary>
    /// Unnamed columns are left out, and a failure part way keeps the names read so far.
    /// </summary>
    private static IReadOnlyList<string> GetColumns(PnPTable table)
    {
        var result = new List<string>();
        try
        {
            foreach (PnPColumn column in table.AllColumns)
            {
                if (!string.IsNullOrWhiteSpace(column.Name))
                    result.Add(column.Name);
            }
        }
        catch { }

        return result;
    }

    /// <summary>
    /// Columns whose values are missing or not integer-typed under TryReadInt64 are left out.
    /// </summary>
    private static List<(string ColumnName, long Value)> ReadNumericValues(PnPTable table, PnPRow row)
    {
        var values = new List<(string ColumnName, long Value)>();

        foreach (var column in GetColumns(table))
        {
            var value = ReadValue(row, column);
            if (value != null && TryReadInt64(value, out var rowId))
                values.Add((column, rowId));
        }

        return values;
    }

    /// <summary>
    /// DBNull and read failures both come back as null, so a missing column and an empty cell look
    /// the same to callers.
    /// </summary>
    private static object? ReadValue(PnPRow? row, string columnName)
    {
        if (row == null) return null;
        try
        {
            var value = row[columnName];
            return value == DBNull.Value ? null : value;
        }
        catch
        {
            return null;
        }
    }

    private static string ReadString(PnPRow? row, string columnName) =>
        ReadValue(row, columnName)?.ToString() ?? "";

    /// <summary>
    /// Returns 0 for missing, null or non-numeric values, and callers rely on 0 meaning no id.
    /// </summary>
    private static long ReadLong(PnPRow row, string columnName)
    {
        var value = ReadValue(row, columnName);
        if (value == null) return 0;
        if (value is long l) return l;
        if (value is int i) return i;
        return long.TryParse(value.ToString(), out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Checks matching columns in table column order and returns the first non-blank value, or ""
    /// when none has one.
    /// </summary>
    private static string ReadFirstColumnValue(PnPTable table, PnPRow row, Func<string, bool> predicate)
    {
        var column = GetColumns(table).Where(predicate).Select(c => ReadString(row, c)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        return column ?? "";
    }

    /// <summary>
    /// Prefers a value whose column name contains "line", so a row with OffPageConnector=12 and
    /// Line=55 gives 55 for connector 12. Otherwise it takes the first other value not in a column
    /// IsSelfIdColumn recognizes, and 0 means no line was found.
    /// </summary>
    private static long ResolveLineIdFromRelationshipRow(List<(string ColumnName, long Value)> values, long connectorId)
    {
        var lineIdCol = values.Where(v => v.Value != connectorId && NormalizeName(v.ColumnName).Contains("line", StringComparison.OrdinalIgnoreCase))
            .Select(v => v.Value)
            .FirstOrDefault();
        if (lineIdCol != 0)
            return lineIdCol;

        return values.Where(v => v.Value != connectorId && !IsSelfIdColumn(v.ColumnName))
            .Select(v => v.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Id 0 means the connector has no data link, so it gets an empty number.
    /// </summary>
    private static string ResolveDrawingNumber(Dictionary<long, string> drawingNumbers, long dwgId)
    {
        return dwgId == 0 || !drawingNumbers.TryGetValue(dwgId, out var number) ? "" : number;
    }

    private static string ResolveDrawingTitle(Dictionary<long, string> drawingTitles, long dwgId)
    {
        return dwgId == 0 || !drawingTitles.TryGetValue(dwgId, out var title) ? "" : title;
    }

    /// <summary>
    /// Tries these in order: the project folder plus the relative path if that file exists, the
    /// absolute path if it exists, the absolute path even if missing, then the combined or bare
    /// relative path. For example, folder C:\Proj and an existing relative PID\A.dwg return
    /// C:\Proj\PID\A.dwg ahead of any stored absolute path.
    /// </summary>
    private static string ResolveDwgPath(string absolutePath, string relativePath, string projectFolder)
    {
        if (!string.IsNullOrEmpty(relativePath) && !string.IsNullOrEmpty(projectFolder))
        {
            var combined = System.IO.Path.Combine(projectFolder, relativePath);
            if (System.IO.File.Exists(combined)) return combined;
        }
        if (!string.IsNullOrEmpty(absolutePath) && System.IO.File.Exists(absolutePath)) return absolutePath;
        return !string.IsNullOrEmpty(absolutePath)
            ? absolutePath
            : (string.IsNullOrEmpty(relativePath) || string.IsNullOrEmpty(projectFolder)
                ? relativePath
                : System.IO.Path.Combine(projectFolder, relativePath));
    }

    private static void ApplyFlowDirectionsFromCache(List<OpcItem> items)
    {
        // Items with no cached direction show "?".
        foreach (var item in items)
            item.FlowDirectionIcon = FlowDirectionCache.TryGet(item.DrawingPath, item.RowId) ?? "?";
    }

    private static void ApplyBuiltInProperties(List<OpcItem> items)
    {
        foreach (var item in items)
        {
            SetProperty(item, "Line", item.DisplayTitle);
            SetProperty(item, "LineNumber", item.LineNumber);
            SetProperty(item, "DisplayTitle", item.DisplayTitle);
            SetProperty(item, "Status", item.StatusLabel);
            SetProperty(item, "ConnectedTo", item.ConnectedToTag ?? "");
            SetProperty(item, "FlowDirection", item.FlowDirectionIcon);
        }
    }

    /// <summary>
    /// Blank keys and blank values are ignored entirely.
    /// </summary>
    private static void SetProperty(OpcItem opc, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        if (string.IsNullOrWhiteSpace(value)) return;
        // Don't overwrite an existing property if it already has a value.
        if (!opc.Properties.ContainsKey(key))
            opc.Properties[key] = value;
    }

    /// <summary>
    /// Whitespace-only strings count as empty, and with no usable value the result is "".
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Matches after spaces and underscores are removed, so Line_Number and Line Number both count.
    /// </summary>
    private static bool IsLineLabelColumn(string column)
    {
        var normalized = NormalizeName(column);
        return normalized.Contains("linenumber", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("linetag", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("tag", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("number", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("name", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides from the table name which tables FindLineGroupLabelOnRow may search.
    /// </summary>
    private static bool IsLineGroupTable(string table)
    {
        var normalized = NormalizeName(table);
        return normalized.Contains("pipelinegroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("signallinegroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("p3dlinegroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("linegroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("linegroups", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSelfIdColumn(string column)
    {
        var normalized = NormalizeName(column);
        return normalized is "pnpid" or "rowid" or "id";
    }

    /// <summary>
    /// For example, Sheet_Number normalizes to SheetNumber and matches, while Number alone does
    /// not.
    /// </summary>
    private static bool IsDrawingNumberColumn(string column)
    {
        var normalized = NormalizeName(column);
        return normalized.Equals("dwgnumber", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("drawingnumber", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("sheetnumber", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("dwgnumber", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("drawingnumber", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("sheetnumber", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDrawingTitleColumn(string column)
    {
        var normalized = NormalizeName(column);
        return normalized.Equals("dwgtitle", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("drawingtitle", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("sheettitle", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("title", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("dwgtitle", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("drawingtitle", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("sheettitle", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower ranks are read first: line-number columns, then line-tag columns, then Tag, then
    /// Number, then anything else such as Name.
    /// </summary>
    private static int LabelColumnRank(string column)
    {
        var normalized = NormalizeName(column);
        if (normalized.Contains("linenumber", StringComparison.OrdinalIgnoreCase)) return 0;
        if (normalized.Contains("linetag", StringComparison.OrdinalIgnoreCase)) return 1;
        if (normalized.Equals("tag", StringComparison.OrdinalIgnoreCase)) return 2;
        if (normalized.Equals("number", StringComparison.OrdinalIgnoreCase)) return 3;
        return 4;
    }

    /// <summary>
    /// Puts a plain Tag column ahead of line-number columns, the reverse of LabelColumnRank, so
    /// group rows yield their tag.
    /// </summary>
    private static int FullLineTagColumnRank(string column)
    {
        var normalized = NormalizeName(column);
        if (normalized.Equals("tag", StringComparison.OrdinalIgnoreCase)) return 0;
        if (normalized.Contains("tag", StringComparison.OrdinalIgnoreCase)) return 1;
        if (normalized.Contains("linetag", StringComparison.OrdinalIgnoreCase)) return 2;
        if (normalized.Contains("linenumber", StringComparison.OrdinalIgnoreCase)) return 3;
        if (normalized.Equals("number", StringComparison.OrdinalIgnoreCase)) return 4;
        return 5;
    }

    /// <summary>
    /// Accepts long, int, short and integer strings; other types such as decimals are rejected.
    /// </summary>
    private static bool TryReadInt64(object value, out long result)
    {
        switch (value)
        {
            case long l:
                result = l;
                return true;
            case int i:
                result = i;
                return true;
            case short s:
                result = s;
                return true;
            case string str when long.TryParse(str, out result):
                return true;
            default:
                result = 0;
                return false;
        }
    }

    /// <summary>
    /// Removes only spaces and underscores and leaves case unchanged.
    /// </summary>
    private static string NormalizeName(string name) =>
        name.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_", "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drawing data resolved once per drawing row and looked up by its PnPID.
    /// </summary>
    private sealed record DrawingInfo(long Id, string Path, string Number, string Title, string DwgName);
    /// <summary>
    /// Keeps the table together with the row so that row's columns can be listed later.
    /// </summary>
    private sealed record RowInfo(PnPTable Table, PnPRow Row);
    /// <summary>
    /// IsTarget is true for the Connector1 side of a pair.
    /// </summary>
    private sealed record ConnectionInfo(long ConnectedId, bool IsTarget);

    // Indexes the rows of every table that has a PnPID column by their row id, so a line label can be
    // read from whichever table holds the row without walking a specific relationship table.
    private sealed class LineLabelResolver
    {
        /// <summary>
        /// Holds one entry per table with at least one positive PnPID row, in the order the
        /// database lists its tables. That order decides which table answers first when several
        /// hold the same id.
        /// </summary>
        private readonly List<(Dictionary<long, PnPRow> Rows, List<string> Columns, bool IsLineGroupTable)> _tables = new();

        public LineLabelResolver(PnPDatabase db)
        {
            foreach (var table in EnumerateTables(db))
            {
                var columns = GetColumns(table);
                if (!columns.Any(c => c.Equals("PnPID", StringComparison.OrdinalIgnoreCase)))
                    continue;

                var rowsByPnpId = new Dictionary<long, PnPRow>();
                try
                {
                    foreach (var row in SelectRows(table, "PnPID>0"))
                    {
                        var pnpId = ReadLong(row, "PnPID");
                        if (pnpId > 0)
                            rowsByPnpId[pnpId] = row;
                    }
                }
                catch { }

                if (rowsByPnpId.Count > 0)
                    _tables.Add((rowsByPnpId, columns.ToList(), IsLineGroupTable(table.Name)));
            }
        }

        /// <summary>
        /// Returns the best label from the first table that holds the row and has a non-blank label
        /// column, or "" when none does.
        /// </summary>
        public string FindLabelOnRow(long rowId)
        {
            foreach (var (rows, columns, _) in _tables)
            {
                if (!rows.TryGetValue(rowId, out var row)) continue;
                var label = ReadBestColumn(row, columns, IsLineLabelColumn, LabelColumnRank, rowId);
                if (!string.IsNullOrWhiteSpace(label))
                    return label;
            }
            return "";
        }

        /// <summary>
        /// Runs the same search, limited to tables flagged as line-group tables and ranked to
        /// prefer the Tag column.
        /// </summary>
        public string FindLineGroupLabelOnRow(long rowId)
        {
            foreach (var (rows, columns, isLineGroupTable) in _tables)
            {
                if (!isLineGroupTable || !rows.TryGetValue(rowId, out var row)) continue;
                var label = ReadBestColumn(row, columns, IsLineLabelColumn, FullLineTagColumnRank, rowId);
                if (!string.IsNullOrWhiteSpace(label))
                    return label;
            }
            return "";
        }

        /// <summary>
        /// A value equal to the row id's own text is skipped, so a Number column that only repeats
        /// the id is not taken as a label.
        /// </summary>
        private static string ReadBestColumn(PnPRow row, List<string> columns, Func<string, bool> predicate, Func<string, int> rank, long rowId)
        {
            foreach (var column in columns.Where(predicate).OrderBy(rank))
            {
                var value = ReadString(row, column);
                if (!string.IsNullOrWhiteSpace(value) && value != rowId.ToString())
                    return value;
            }
            return "";
        }
    }

    /// <summary>
    /// Compares runs of digits by numeric value and other characters without regard to case, with
    /// null treated as "". DWG-2 sorts before DWG-10 because 2 &lt; 10. When all parts match, the
    /// shorter string comes first, so A7 sorts before A07 after the runs 7 and 07 compare equal.
    /// </summary>
    internal sealed class NaturalStringComparer : IComparer<string>
    {
        public static NaturalStringComparer Instance { get; } = new();

        public int Compare(string? x, string? y)
        {
            x ??= "";
            y ??= "";

            var xi = 0;
            var yi = 0;
            while (xi < x.Length && yi < y.Length)
            {
                if (char.IsDigit(x[xi]) && char.IsDigit(y[yi]))
                {
                    var xn = ReadNumber(x, ref xi);
                    var yn = ReadNumber(y, ref yi);
                    var numberComparison = xn.CompareTo(yn);
                    if (numberComparison != 0)
                        return numberComparison;
                    continue;
                }

                var comparison = char.ToUpperInvariant(x[xi]).CompareTo(char.ToUpperInvariant(y[yi]));
                if (comparison != 0)
                    return comparison;

                xi++;
                yi++;
            }

            return x.Length.CompareTo(y.Length);
        }

        /// <summary>
        /// Consumes the whole digit run starting at index and leaves index just past it.
        /// </summary>
        private static long ReadNumber(string value, ref int index)
        {
            long result = 0;
            while (index < value.Length && char.IsDigit(value[index]))
            {
                result = (result * 10) + (value[index] - '0');
                index++;
            }
            return result;
        }
    }
}
