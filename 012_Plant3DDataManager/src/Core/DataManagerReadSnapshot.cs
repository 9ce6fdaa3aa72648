/*
 * Caches bulk reads of Plant 3D tables and relationship types during one refresh, so a table that
 * was read successfully is not selected again. ReadTable stores both results and failures.
 * IndexClassRowsAsync uses it to fill maps of rows by id and records which ids belong to rows
 * whose class is the table itself. ReadRelationshipsAsync maps each selected group id to the other
 * ids that share a relationship with it, and returns null on any failure other than cancellation.
 * Counters track reads and fallbacks, and Dispose writes them to the trace output with the elapsed
 * time.
 */
using Autodesk.ProcessPower.DataObjects;
using System.Diagnostics;
using System.Linq;

namespace Plant3DDataManager.Core;

/// <summary>
/// Read-only SQL snapshot. DataManager's supported object APIs are useful for edit
/// presentation, but a full refresh must not perform one relationship or object read
/// per pipeline and freeze the Plant 3D UI for hours.
/// </summary>
internal sealed class DataManagerReadSnapshot : IDisposable
{
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// Results are keyed by table name, ignoring case; a failed table keeps its exception so later
    /// calls fail at once and carry it as the inner exception.
    /// </summary>
    private readonly Dictionary<string, PnPRow[]> _tables;
    private readonly Dictionary<string, Exception> _failedTables;
    /// <summary>
    /// Ids of rows whose ClassName equals the table they were read from.
    /// </summary>
    private readonly HashSet<int> _concreteClassRows;
    private readonly Stopwatch _timer;
    private int _tableReads;
    private int _relationshipReads;
    private int _classFallbacks;
    private int _relationshipFallbacks;

    public DataManagerReadSnapshot(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
        _tables = new Dictionary<string, PnPRow[]>(StringComparer.OrdinalIgnoreCase);
        _failedTables = new Dictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);
        _concreteClassRows = new HashSet<int>();
        _timer = Stopwatch.StartNew();
    }

    public PnPRow[] ReadTable(PnPTable table)
    {
        _cancellationToken.ThrowIfCancellationRequested();
        if (_tables.TryGetValue(table.Name, out PnPRow[] existing)) return existing;
        if (_failedTables.TryGetValue(table.Name, out Exception failure))
        {
            throw new InvalidOperationException($"Bulk read failed for {table.Name}.", failure);
        }

        try
        {
            _tableReads++;
            // Reads the table in a single Select call and counts it for the summary.
            PnPRow[] rows = table.Select("");
            // Cancellation is checked again after the select and before caching, so a cancelled
            // read is neither cached nor recorded as failed and can be tried again.
            _cancellationToken.ThrowIfCancellationRequested();
            _tables.Add(table.Name, rows);
            return rows;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _failedTables[table.Name] = ex;
            Trace.WriteLine($"[GarmeVia DataManager] Bulk table read failed: {table.Name}: {ex.Message}");
            throw;
        }
    }

    public void IndexClassRows(
        PnPTable table,
        Dictionary<int, PnPRow> rowsById,
        HashSet<int> candidates)
    {
        // With no checkpoint passed, the async method never awaits, so blocking on it here
        // finishes synchronously.
        IndexClassRowsAsync(table, rowsById, candidates).GetAwaiter().GetResult();
    }

    public async Task IndexClassRowsAsync(
        PnPTable table,
        Dictionary<int, PnPRow> rowsById,
        HashSet<int> candidates,
        Func<Task>? checkpoint = null)
    {
        foreach (PnPRow row in ReadTable(table))
        {
            _cancellationToken.ThrowIfCancellationRequested();
            if (checkpoint is not null) await checkpoint();
            // Rows with an id of zero or less are skipped completely.
            int id = Convert.ToInt32(row["PnPID"]);
            if (id <= 0) continue;

            candidates.Add(id);
            string rowClass = row.ClassName;
            bool isConcreteClass = string.Equals(rowClass, table.Name, StringComparison.OrdinalIgnoreCase);
            // A row already stored is replaced only by a read from its own class table, so that
            // read wins in either order. For example, a "Valve" row with id 7 read from "Piping"
            // first is overwritten when read from "Valve", but a later "Piping" read does not
            // replace the "Valve" row. Rows with a blank class are never stored, though their id
            // still becomes a candidate.
            if (!string.IsNullOrWhiteSpace(rowClass) && (!rowsById.ContainsKey(id) || isConcreteClass))
            {
                rowsById[id] = row;
            }
            if (isConcreteClass) _concreteClassRows.Add(id);
        }
    }

    public bool HasConcreteClassRow(int rowId)
    {
        return _concreteClassRows.Contains(rowId);
    }

    public Dictionary<int, HashSet<int>>? ReadRelationships(
        PnPDatabase database,
        HashSet<int> groupIds)
    {
        return ReadRelationshipsAsync(database, groupIds).GetAwaiter().GetResult();
    }

    public async Task<Dictionary<int, HashSet<int>>?> ReadRelationshipsAsync(
        PnPDatabase database,
        HashSet<int> groupIds,
        Func<Task>? checkpoint = null)
    {
        var related = new Dictionary<int, HashSet<int>>();
        try
        {
            // Read each relationship type once for the selected pipelines. This avoids
            // repeated relationship table scans while still delegating rule semantics to
            // the Plant 3D API rather than reconstructing relationship tables ourselves.
            foreach (PnPRelationshipType type in database.RelationshipTypes)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                if (checkpoint is not null) await checkpoint();
                // The role names of the type, whose values in each relationship are read as object
                // ids.
                string[] roles = type.RoleTypes
                    .Cast<PnPRoleType>()
                    .Select(role => role.Name)
                    .ToArray();

                _relationshipReads++;
                PnPRelationship[] relationships = type.Select();
                foreach (PnPRelationship relationship in relationships)
                {
                    _cancellationToken.ThrowIfCancellationRequested();
                    if (checkpoint is not null) await checkpoint();
                    // For example, role values 12, 40 and 0 with selected groups {12} give ids
                    // [12, 40], and related[12] gains 40; if both ids are groups, each gains the
                    // other.
                    int[] ids = roles.Select(role => (int)relationship[role])
                        .Where(id => id > 0)
                        .Distinct()
                        .ToArray();
                    foreach (int groupId in ids.Where(groupIds.Contains))
                    {
                        if (!related.TryGetValue(groupId, out HashSet<int>? values))
                        {
                            related[groupId] = values = new HashSet<int>();
                        }
                        foreach (int other in ids)
                        {
                            if (other != groupId) values.Add(other);
                        }
                    }
                }
            }
            return related;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[GarmeVia DataManager] Bulk relationship read failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The fallback counters are used only in the summary written by Dispose.
    /// </summary>
    public void RecordClassFallback()
    {
        _classFallbacks++;
    }

    public void RecordRelationshipFallback()
    {
        _relationshipFallbacks++;
    }

    /// <summary>
    /// Releases nothing; it only writes the read and fallback counts and the elapsed seconds to
    /// three decimals.
    /// </summary>
    public void Dispose()
    {
        Trace.WriteLine(
            $"[GarmeVia DataManager] Read snapshot: {_tableReads} table read(s), " +
            $"{_relationshipReads} relationship type read(s), {_classFallbacks} object fallback(s), " +
            $"{_relationshipFallbacks} pipeline fallback(s), {_timer.Elapsed.TotalSeconds:0.000}s total.");
    }
}
