/*
 * Builds the list of OPC connector endpoints in every layout of an AutoCAD drawing, each paired
 * with at most one peer connector row from Plant relationship data, plus human-readable issues.
 * Collect first maps connector row ids to their numbers from the Connectors table. It then tries
 * to load the whole ConnectorsRelationship table into a symmetric peer map, and only if that fails
 * does it query relationships per row, once per row id. Each entity whose row id is a known
 * connector becomes a record; zero, several, self or unknown peers leave the peer null and add one
 * issue per row.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using System.Globalization;

namespace Plant3DInteractiveExport.Core;

/// <summary>Plant properties and object-relationship pairing for one connector endpoint.</summary>
public sealed record ProjectOpcRecord(
    ObjectId EntityId,
    int RowId,
    int? ConnectedRowId,
    string DisplayName,
    string LayoutName,
    bool IsModelSpace);

/// <summary>
/// Connectors holds one record per entity, so a row id shared by several entities can appear more
/// than once, while Issues reports each problem once per row id.
/// </summary>
public sealed record ProjectOpcCollection(
    IReadOnlyList<ProjectOpcRecord> Connectors,
    IReadOnlyList<string> Issues);

/// <summary>
/// Reads OPC endpoints and their explicit peer relationship without using geometry proximity.
/// Relationship reading is best-effort: failures are reported and produce no guessed counterpart.
/// </summary>
public static class ProjectOpcCollector
{
    public static ProjectOpcCollection Collect(Document document, DataLinksManager dataLinks)
    {
        if (document == null) throw new ArgumentNullException(nameof(document));
        if (dataLinks == null) throw new ArgumentNullException(nameof(dataLinks));
        var issues = new List<string>();
        var found = new List<ProjectOpcRecord>();
        var database = dataLinks.GetPnPDatabase();
        var connectorTable = TryTable(database, "Connectors");
        // A missing Connectors table ends the scan with an issue instead of throwing.
        if (connectorTable == null)
        {
            issues.Add("OPC scan: the Plant Connectors table is unavailable.");
            return new ProjectOpcCollection(found, issues);
        }

        var names = new Dictionary<int, string>();
        // Rows whose PnPID is missing or non-numeric read as 0 and are skipped.
        foreach (PnPRow row in connectorTable.Select("PnPID>0"))
        {
            int id = ReadId(row, "PnPID");
            if (id > 0) names[id] = ReadText(row, "ConnectorNumber");
        }
        // With no connector rows there is nothing to pair, so no issue is added.
        if (names.Count == 0) return new ProjectOpcCollection(found, issues);

        var peers = new Dictionary<int, HashSet<int>>();
        // When the bulk read returns false, relationships are read below row by row, and readPeers
        // makes sure each row is queried only once.
        bool relationshipTableReadSucceeded = TryReadRelationshipTable(database, peers);
        var readPeers = new HashSet<int>();
        var warned = new HashSet<int>();

        using var tr = document.Database.TransactionManager.StartOpenCloseTransaction();
        var blockTable = (BlockTable)tr.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId blockId in blockTable)
        {
            // Only layout blocks (model and paper space) are scanned, so entities inside ordinary
            // block definitions are skipped.
            if (tr.GetObject(blockId, OpenMode.ForRead) is not BlockTableRecord block || !block.IsLayout)
                continue;
            var layout = (Layout)tr.GetObject(block.LayoutId, OpenMode.ForRead);
            foreach (ObjectId entityId in block)
            {
                if (entityId.IsNull || entityId.IsErased) continue;
                int rowId;
                // Entities with no Plant row throw here and are skipped.
                try { rowId = dataLinks.FindAcPpRowId(entityId); }
                catch { continue; }
                if (!names.TryGetValue(rowId, out string? name)) continue;
                if (tr.GetObject(entityId, OpenMode.ForRead) is not Entity) continue;

                if (!relationshipTableReadSucceeded && readPeers.Add(rowId))
                    ReadRelationships(database, rowId, peers, issues);
                peers.TryGetValue(rowId, out HashSet<int>? foundPeers);
                // A peer is kept only when exactly one exists: peers {12} give 12, and peers {12,
                // 15} give null.
                int? connectedId = foundPeers?.Count == 1 ? foundPeers.Single() : (int?)null;
                // HashSet.Add is true only the first time a row id is seen, so duplicate entities
                // for a row do not repeat its issue.
                var firstReading = warned.Add(rowId);
                if (foundPeers == null || foundPeers.Count == 0)
                {
                    if (firstReading)
                        issues.Add($"OPC row {rowId}: not connected; no PDF link.");
                }
                else if (foundPeers.Count > 1)
                {
                    if (firstReading)
                        issues.Add($"OPC row {rowId}: ambiguous peers " +
                            string.Join(", ", foundPeers.OrderBy(id => id)) + "; no PDF link.");
                }
                else if (connectedId == rowId || !names.ContainsKey(connectedId!.Value))
                {
                    if (firstReading)
                        issues.Add($"OPC row {rowId}: invalid or missing peer row {connectedId}; no PDF link.");
                    connectedId = null;
                }
                found.Add(new ProjectOpcRecord(
                    entityId,
                    rowId,
                    connectedId,
                    string.IsNullOrWhiteSpace(name) ? $"OPC #{rowId}" : name,
                    layout.LayoutName,
                    layout.ModelType));
            }
        }
        return new ProjectOpcCollection(found, issues);
    }

    private static bool TryReadRelationshipTable(
        PnPDatabase database,
        Dictionary<int, HashSet<int>> peers)
    {
        var table = TryTable(database, "ConnectorsRelationship");
        if (table == null) return false;
        try
        {
            var columnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PnPColumn column in table.AllColumns)
                columnNames.Add(column.Name);
            if (!columnNames.Contains("Connector1") || !columnNames.Contains("Connector2")) return false;
            foreach (PnPRow relationship in table.Select(""))
                AddPair(peers, ReadId(relationship, "Connector1"), ReadId(relationship, "Connector2"));
            // An empty or all-invalid relationship table also returns false, which sends the
            // caller to per-row queries.
            return peers.Count > 0;
        }
        catch { return false; }
    }

    private static void ReadRelationships(
        PnPDatabase database,
        int rowId,
        Dictionary<int, HashSet<int>> peers,
        List<string> issues)
    {
        // Both query paths may run and add the same pair, which the HashSet absorbs; an issue is
        // reported only if neither path completes.
        bool queried = false;
        try
        {
            foreach (PnPRelationship relationship in database.SelectRowRelationships(rowId))
                ReadPair(relationship, peers);
            queried = true;
        }
        catch { }
        try
        {
            foreach (PnPRelationshipType type in database.RelationshipTypes)
            {
                if (!string.Equals(type.Name, "ConnectorsRelationship", StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (PnPRelationship relationship in type.SelectHasRowId(rowId))
                    ReadPair(relationship, peers);
                queried = true;
            }
        }
        catch { }
        if (!queried)
            issues.Add($"OPC row {rowId}: Plant relationship read failed.");
    }

    private static void ReadPair(PnPRelationship relationship, Dictionary<int, HashSet<int>> peers)
    {
        // Only ConnectorsRelationship pairs are kept.
        if (!string.Equals(relationship.RelationshipType?.Name,
            "ConnectorsRelationship", StringComparison.OrdinalIgnoreCase))
            return;
        AddPair(peers, relationship["Connector1"], relationship["Connector2"]);
    }

    private static void AddPair(Dictionary<int, HashSet<int>> peers, int first, int second)
    {
        // Non-positive ids, including unreadable values read as 0, are dropped. Each pair is
        // stored both ways, so (3, 8) gives 3→{8} and 8→{3}.
        if (first <= 0 || second <= 0) return;
        AddDirected(first, second); AddDirected(second, first);
        void AddDirected(int source, int target)
        {
            if (!peers.TryGetValue(source, out HashSet<int>? set))
                peers[source] = set = new HashSet<int>();
            set.Add(target);
        }
    }

    private static PnPTable? TryTable(PnPDatabase database, string name)
    {
        try { return database.Tables[name]; }
        catch { return null; }
    }

    /// <summary>
    /// Any missing, unreadable or non-integer value becomes 0, which callers treat as no id.
    /// </summary>
    private static int ReadId(PnPRow row, string property)
        => int.TryParse(ReadText(row, property), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int value) ? value : 0;

    private static string ReadText(PnPRow row, string property)
    {
        try { return Convert.ToString(row[property], CultureInfo.InvariantCulture) ?? ""; }
        catch { return ""; }
    }
}
