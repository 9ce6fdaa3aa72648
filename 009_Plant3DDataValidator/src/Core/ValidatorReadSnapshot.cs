/*
 * Caches every Plant read made by one validation: filtered selects keyed by table and filter, rows
 * indexed by PnPID per table, inheritance chains, column names and relationship role names. Async
 * reads pass through CheckpointAsync before and after Plant calls, which confirms the owning
 * thread, honours cancellation and awaits the injected checkpoint delegate. Row reads batch ids
 * into OR filters and fall back to narrower queries on failure, counting each fallback.
 * Relationship reads build a neighbour graph limited to focus ids, falling back from whole-type
 * reads to per-id reads. Dispose only traces counters and elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.ProcessPower.DataObjects;

namespace Plant3DDataValidator.Core
{
    /// <summary>
    /// Owns every Plant row/filter and relationship read used by one
    /// validation. The owner must create and dispose it on the AutoCAD thread.
    /// </summary>
    internal sealed class ValidatorReadSnapshot : IDisposable
    {
        /// <summary>
        /// Maximum ids per OR filter; 300 missing ids become batches of 128, 128 and 44.
        /// </summary>
        internal const int RowBatchSize = 128;

        private readonly int _threadId;
        private readonly CancellationToken _cancellationToken;
        private readonly Func<Task> _checkpoint;
        /// <summary>
        /// Select results keyed by table name plus filter text; the whole key, filter included,
        /// compares case-insensitively.
        /// </summary>
        private readonly Dictionary<string, PnPRow[]> _queries;
        /// <summary>
        /// Per table, rows by positive PnPID; the same dictionary object is returned to every
        /// ReadRowsAsync caller and grows as later batches arrive.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, PnPRow>> _rows;
        /// <summary>
        /// Ids already requested per table, whether or not a row came back, so absent ids are not
        /// queried again.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> _queriedIds;
        /// <summary>
        /// Tables read without an id list; once a table is listed, ReadRowsAsync returns its index
        /// without querying.
        /// </summary>
        private readonly HashSet<string> _completeTables;
        private readonly Dictionary<PnPRelationshipType, string[]> _roleNames;
        private readonly Dictionary<string, IReadOnlyList<PnPTable>> _inheritance;
        /// <summary>
        /// Parent per table name from BaseTable, with null recording a root.
        /// </summary>
        private readonly Dictionary<string, PnPTable> _parents;
        private readonly Dictionary<string, HashSet<string>> _columns;
        private readonly Stopwatch _timer;
        /// <summary>
        /// These three counters are only reported by Dispose and FallbackCount.
        /// </summary>
        private int _selects;
        private int _relationshipReads;
        private int _fallbacks;

        public ValidatorReadSnapshot(
            CancellationToken cancellationToken,
            Func<Task> checkpoint)
        {
            _cancellationToken = cancellationToken;
            _checkpoint = checkpoint;
            _threadId = Environment.CurrentManagedThreadId;
            _queries = new(StringComparer.OrdinalIgnoreCase);
            _rows = new(StringComparer.OrdinalIgnoreCase);
            _queriedIds = new(StringComparer.OrdinalIgnoreCase);
            _completeTables = new(StringComparer.OrdinalIgnoreCase);
            _roleNames = new();
            _inheritance = new(StringComparer.OrdinalIgnoreCase);
            _parents = new(StringComparer.OrdinalIgnoreCase);
            _columns = new(StringComparer.OrdinalIgnoreCase);
            _timer = Stopwatch.StartNew();
        }

        internal int FallbackCount => _fallbacks;

        /// <summary>
        /// Lets callers count fallbacks they take themselves in the same total.
        /// </summary>
        internal void RecordFallback() => _fallbacks++;

        internal IReadOnlyList<PnPTable> InheritanceChain(PnPTable table)
        {
            VerifyThread();
            _cancellationToken.ThrowIfCancellationRequested();
            if (_inheritance.TryGetValue(table.Name, out var cached))
                return cached;
            var chain = new List<PnPTable>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            PnPTable next;
            // Walks BaseTable links upward, so the chain starts with the table itself and ends at
            // a root; a repeated name throws instead of looping forever.
            for (var current = table; current != null; current = next)
            {
                if (!seen.Add(current.Name))
                {
                    throw new InvalidOperationException(
                        "Plant class inheritance contains a cycle at "
                        + current.Name + ".");
                }
                chain.Add(current);
                // Parent links are cached per name so sibling tables reuse their shared ancestors'
                // lookups.
                if (!_parents.TryGetValue(current.Name, out next))
                    _parents[current.Name] = next = current.BaseTable;
            }
            // Only the starting table's chain is cached, not the chains of its ancestors.
            return _inheritance[table.Name] = chain;
        }

        internal HashSet<string> ColumnNames(PnPTable table)
        {
            VerifyThread();
            _cancellationToken.ThrowIfCancellationRequested();
            if (!_columns.TryGetValue(table.Name, out var names))
            {
                // Built once per table name; callers receive the cached set itself, which matches
                // names case-insensitively.
                _columns[table.Name] = names = table.AllColumns
                    .Cast<PnPColumn>()
                    .Select(column => column.Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            return names;
        }

        internal async Task CheckpointAsync()
        {
            VerifyThread();
            _cancellationToken.ThrowIfCancellationRequested();
            if (_checkpoint != null)
                await _checkpoint();
            // The delegate may wait for idle, so the thread and cancellation checks are repeated
            // once it returns.
            VerifyThread();
            _cancellationToken.ThrowIfCancellationRequested();
        }

        internal async Task<PnPRow[]> ReadQueryAsync(
            PnPTable table,
            string filter)
        {
            // The checkpoint runs even for cache hits, so every read yields cooperatively.
            await CheckpointAsync();
            // The separator keeps table name and filter apart, so "AB"+"C" and "A"+"BC" give
            // different keys.
            var key = table.Name + "\x1F" + filter;
            if (_queries.TryGetValue(key, out var cached))
                return cached;
            // Counts only real Plant selects, not cache hits.
            _selects++;
            var rows = table.Select(filter);
            // Do not retain work abandoned under a command or context that
            // appeared while the uninterrupted database call was inside Plant.
            await CheckpointAsync();
            _queries[key] = rows;
            return rows;
        }

        internal async Task<IReadOnlyDictionary<int, PnPRow>> ReadRowsAsync(
            PnPTable table,
            IReadOnlyCollection<int> ids)
        {
            await CheckpointAsync();
            // The index is created on first request and returned even while it is empty.
            if (!_rows.TryGetValue(table.Name, out var indexed))
                _rows[table.Name] = indexed = new();
            if (_completeTables.Contains(table.Name))
                return indexed;

            if (!_queriedIds.TryGetValue(table.Name, out var queried))
                _queriedIds[table.Name] = queried = new();

            // A null id list means the whole table: try an empty filter, then "PnPID>0"; if both
            // fail, ReadFailure carries both exceptions. Cancellation passes through every catch
            // unchanged.
            if (ids == null)
            {
                PnPRow[] rows;
                try
                {
                    rows = await ReadQueryAsync(table, "");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception first)
                {
                    _fallbacks++;
                    try
                    {
                        rows = await ReadQueryAsync(
                            table, "PnPID>0");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception second)
                    {
                        throw ReadFailure(table.Name,
                            new AggregateException(first, second));
                    }
                }
                await IndexAsync(rows, indexed);
                // The table is marked complete only after all rows are indexed.
                _completeTables.Add(table.Name);
                return indexed;
            }

            // Example: ids {5, 0, 3, 5, 9} with 9 already queried give missing [3, 5].
            var missing = ids.Where(id => id > 0 && !queried.Contains(id))
                .Distinct()
                .OrderBy(id => id)
                .ToArray();
            for (var offset = 0; offset < missing.Length;
                offset += RowBatchSize)
            {
                await CheckpointAsync();
                var batch = missing.Skip(offset).Take(RowBatchSize)
                    .ToArray();
                // Example: batch [3, 5] becomes "PnPID=3 OR PnPID=5".
                var expression = string.Join(" OR ",
                    batch.Select(id => $"PnPID={id}"));
                // Batch rows collect apart from the shared index, so a failed batch leaves nothing
                // partial in it.
                var batchRows = new Dictionary<int, PnPRow>();
                try
                {
                    var rows = await ReadQueryAsync(table, expression);
                    await IndexAsync(rows, batchRows);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception first)
                {
                    // On batch failure each id is queried alone; a single-id failure aborts the
                    // read with both the batch exception and the per-id exception.
                    _fallbacks++;
                    batchRows.Clear();
                    foreach (var id in batch)
                    {
                        await CheckpointAsync();
                        try
                        {
                            var rows = await ReadQueryAsync(table,
                                $"PnPID={id}");
                            await IndexAsync(rows, batchRows);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception second)
                        {
                            throw ReadFailure(table.Name,
                                new AggregateException(first, second));
                        }
                    }
                }
                // Failed probes are not query results. Completed batches are
                // safe even if cancellation arrives before the next batch, and
                // remain in this same-validation snapshot if a later checkpoint
                // abandons its continuation.
                foreach (var row in batchRows)
                    indexed[row.Key] = row.Value;
                // Ids are marked queried even when no row came back for them.
                queried.UnionWith(batch);
            }
            return indexed;
        }

        /// <summary>
        /// Looks only at cached rows, with no Plant call or cancellation check; returns null for an
        /// unknown table or id.
        /// </summary>
        internal PnPRow FindRow(PnPTable table, int rowId)
        {
            VerifyThread();
            return _rows.TryGetValue(table.Name, out var rows)
                && rows.TryGetValue(rowId, out var row)
                    ? row
                    : null;
        }

        internal async Task<Dictionary<int, HashSet<int>>>
            ReadRelationshipsAsync(
                PnPDatabase db,
                HashSet<int> focusIds)
        {
            // Maps each focus id to the ids it shares any relationship with.
            var graph = new Dictionary<int, HashSet<int>>();
            // An empty focus set returns an empty graph without any Plant read.
            if (focusIds.Count == 0)
                return graph;
            PnPRelationshipType[] types;
            try
            {
                types = db.RelationshipTypes.Cast<PnPRelationshipType>()
                    .ToArray();
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception discoveryFailure)
            {
                // If relationship types cannot be listed, relationships are read row by row for
                // each focus id; any failure aborts.
                _fallbacks++;
                foreach (var id in focusIds)
                {
                    await CheckpointAsync();
                    try
                    {
                        await AddRelationshipsAsync(
                            db.SelectRowRelationships(id),
                            focusIds, graph);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception primaryFailure)
                    {
                        throw ReadFailure("Plant relationship types",
                            new AggregateException(
                                discoveryFailure, primaryFailure));
                    }
                }
                return graph;
            }

            foreach (var type in types)
            {
                await CheckpointAsync();
                // Each type fills its own graph and is merged only on success, so a type failing
                // midway contributes none of its partial reads.
                var typeGraph = new Dictionary<int, HashSet<int>>();
                try
                {
                    // Counted before the read, so failed type reads are included.
                    _relationshipReads++;
                    await AddRelationshipsAsync(
                        type.Select(), focusIds, typeGraph);
                    Merge(graph, typeGraph);
                    continue;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception typeDiscoveryFailure)
                {
                    // Per focus id, first the type's rows for that id are tried, then every
                    // relationship of the row; the second path is not limited to this type.
                    _fallbacks++;
                    foreach (var id in focusIds)
                    {
                        await CheckpointAsync();
                        var neighbours = new Dictionary<int, HashSet<int>>();
                        try
                        {
                            await AddRelationshipsAsync(
                                type.SelectHasRowId(id),
                                new HashSet<int> { id },
                                neighbours);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception typeFailure)
                        {
                            // Discards whatever the failed type-specific read added before
                            // retrying.
                            neighbours.Clear();
                            try
                            {
                                await AddRelationshipsAsync(
                                    db.SelectRowRelationships(id),
                                    new HashSet<int> { id },
                                    neighbours);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception anyFailure)
                            {
                                throw ReadFailure("Plant relationships",
                                    new AggregateException(
                                        typeDiscoveryFailure,
                                        typeFailure,
                                        anyFailure));
                            }
                        }
                        Merge(graph, neighbours);
                    }
                }
            }
            return graph;
        }

        private async Task IndexAsync(
            IEnumerable<PnPRow> rows,
            Dictionary<int, PnPRow> index)
        {
            // Checkpoints before each row so large results yield; ids of 0 or below are skipped,
            // and a repeated id keeps the later row.
            foreach (PnPRow row in rows)
            {
                await CheckpointAsync();
                var id = Convert.ToInt32(row["PnPID"]);
                if (id > 0)
                    index[id] = row;
            }
        }

        private async Task AddRelationshipsAsync(
            IEnumerable<PnPRelationship> rows,
            HashSet<int> focusIds,
            Dictionary<int, HashSet<int>> graph)
        {
            foreach (PnPRelationship relationship in rows)
            {
                await CheckpointAsync();
                var type = relationship.RelationshipType;
                // Role names are cached per relationship type.
                if (!_roleNames.TryGetValue(type, out var roles))
                {
                    _roleNames[type] = roles = type.RoleTypes
                        .Cast<PnPRoleType>().Select(role => role.Name)
                        .ToArray();
                }
                // Example: role values 12, 7, 12 and 0 give [12, 7]; a focus id 12 gains neighbour
                // 7, and a focus id 7 gains 12.
                var ids = roles.Select(role => (int)relationship[role])
                    .Where(id => id > 0)
                    .Distinct()
                    .ToArray();
                foreach (var id in ids.Where(focusIds.Contains))
                {
                    if (!graph.TryGetValue(id, out var neighbours))
                        graph[id] = neighbours = new();
                    // An id is never recorded as its own neighbour.
                    foreach (var neighbour in ids.Where(n => n != id))
                        neighbours.Add(neighbour);
                }
            }
        }

        private static void Merge(
            Dictionary<int, HashSet<int>> target,
            Dictionary<int, HashSet<int>> source)
        {
            // Unions neighbour sets into the target, creating any missing entries.
            foreach (var row in source)
            {
                if (!target.TryGetValue(row.Key, out var neighbours))
                    target[row.Key] = neighbours = new();
                neighbours.UnionWith(row.Value);
            }
        }

        private void VerifyThread()
        {
            if (_threadId != Environment.CurrentManagedThreadId)
            {
                throw new InvalidOperationException(
                    "Plant data reads must remain on the AutoCAD thread.");
            }
        }

        /// <summary>
        /// The message names the table or area, and the inner exception keeps every underlying
        /// failure.
        /// </summary>
        private static InvalidOperationException ReadFailure(
            string table,
            Exception cause) =>
            new InvalidOperationException(
                $"Could not completely read {table}. Validation was stopped; " +
                "refresh the Plant project data and try again.",
                cause);

        /// <summary>
        /// Disposing clears no caches and releases nothing; it only writes the summary below.
        /// </summary>
        public void Dispose()
        {
            // Keep this low-volume proof available without making Plant session
            // contents visible in a user-facing report.
            Trace.WriteLine($"[GarmeVia Validator] Read snapshot: {_selects} " +
                $"table select(s), {_relationshipReads} relationship type " +
                $"read(s), {_fallbacks} fallback(s), " +
                $"{_timer.Elapsed.TotalSeconds:0.000}s.");
        }
    }
}
