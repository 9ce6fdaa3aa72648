/*
 * Gives read access to one complete, published generation of a local SQLite cache of OData rows,
 * plus the small value types that describe cache identity, columns, fetched pages, status and
 * refresh progress. ODataCacheStore creates each snapshot while holding a shared pin file for that
 * generation. Every public read opens its own connection through CheckedConnection. Before and
 * during reads it checks three things: the snapshot is not disposed, the file's epoch is
 * unchanged, and the in-process revocation counter is unchanged. Value lookups first build, inside
 * a write transaction, a per-column and per-culture table of formatted values, and then join it
 * back to the stored row payloads.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;

namespace Plant3DDataBridge.DataAccess;
/// <summary>
/// Names one cache database. Project, account and endpoint must be non-blank or the constructor
/// throws ArgumentException. A null entity set or query becomes "", so null and empty map to the
/// same cache file.
/// </summary>
public sealed class ODataCacheIdentity
{
    public ODataCacheIdentity(string projectIdentity, string accountIdentity, string endpoint, string entitySet, string queryIdentity)
    {
        ProjectIdentity = Required(projectIdentity, nameof(projectIdentity));
        AccountIdentity = Required(accountIdentity, nameof(accountIdentity));
        Endpoint = Required(endpoint, nameof(endpoint));
        EntitySet = entitySet ?? "";
        QueryIdentity = queryIdentity ?? "";
    }

    public string ProjectIdentity { get; }
    public string AccountIdentity { get; }
    public string Endpoint { get; }
    public string EntitySet { get; }
    public string QueryIdentity { get; }

    private static string Required(string value, string name)
        => !string.IsNullOrWhiteSpace(value) ? value
            : throw new ArgumentException("A cache identity component is required.", name);
}
/// <summary>
/// Describes one column. It has a public parameterless constructor and settable properties, so it
/// can be rebuilt from the schema_json that ODataCacheStore writes with System.Text.Json.
/// </summary>
public sealed class ODataCacheColumn
{
    public string Name { get; set; } = "";
    public string EdmType { get; set; } = "Edm.String";
    public bool IsKey { get; set; }
    public bool Nullable { get; set; } = true;
    public int? Precision { get; set; }
    public int? Scale { get; set; }

    public ODataCacheColumn()
    {
    }

    public ODataCacheColumn(string name, string edmType = "Edm.String", bool nullable = true, int? precision = null, int? scale = null)
    {
        Name = name;
        EdmType = edmType;
        Nullable = nullable;
        Precision = precision;
        Scale = scale;
    }
}
/// <summary>
/// One page from the transport. A null or whitespace NextLink tells the refresh loop that this was
/// the last page.
/// </summary>
public sealed class ODataCachePage
{
    public ODataCachePage(IReadOnlyList<ODataCacheColumn> columns, IReadOnlyList<IReadOnlyDictionary<string, object?>> rows, string? nextLink = null)
    {
        Columns = columns;
        Rows = rows;
        NextLink = nextLink;
    }

    public IReadOnlyList<ODataCacheColumn> Columns { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows { get; }
    public string? NextLink { get; }
}
/// <summary>
/// Metadata of a published generation. Age is measured against the current UTC clock on every read,
/// so it grows while the object is held.
/// </summary>
public sealed class ODataCacheStatus
{
    public ODataCacheStatus(string generation, DateTimeOffset refreshedAt, long rowCount,
        DateTimeOffset startedAt)
    {
        Generation = generation;
        RefreshedAt = refreshedAt;
        RowCount = rowCount;
        StartedAt = startedAt;
    }

    public string Generation { get; }
    public DateTimeOffset RefreshedAt { get; }
    public DateTimeOffset StartedAt { get; }
    public long RowCount { get; }
    public bool IsComplete => true;
    public TimeSpan Age => DateTimeOffset.UtcNow - RefreshedAt;
}
/// <summary>
/// Running totals reported after each page has been committed: rows stored so far and pages
/// processed so far.
/// </summary>
public sealed class ODataCacheProgress
{
    public ODataCacheProgress(long rowCount, int pages)
    {
        RowCount = rowCount;
        Pages = pages;
    }

    public long RowCount { get; }
    public int Pages { get; }
}
public sealed class ODataCacheSnapshot : IDisposable
{
    /// <summary>
    /// Database file path. It is also the key into the store's in-process revocation counter.
    /// </summary>
    private readonly string _path;
    private readonly IReadOnlyList<ODataCacheColumn> _columns;
    /// <summary>
    /// Epoch read together with the active generation when the snapshot was opened. InvalidateFile
    /// increments it, and any mismatch makes reads throw.
    /// </summary>
    private readonly long _epoch;
    /// <summary>
    /// Revocation count for this path at construction time. A later invalidation in the same
    /// process raises the count, and each row read compares against it.
    /// </summary>
    private readonly long _revocationVersion;
    /// <summary>
    /// Shared read handle on the generation's pin file. While it is open, the store's prune cannot
    /// take it exclusively, so this generation's rows are kept. Null means disposed.
    /// </summary>
    private FileStream? _pin;

    internal ODataCacheSnapshot(string path, ODataCacheStatus status,
        IReadOnlyList<ODataCacheColumn> columns, long epoch, FileStream pin)
    {
        _path = path;
        Status = status;
        _columns = columns;
        _epoch = epoch;
        _pin = pin;
        _revocationVersion = ODataCacheStore.RevocationVersion(path);
    }

    public ODataCacheStatus Status { get; }
    public IReadOnlyList<ODataCacheColumn> Schema
    {
        get
        {
            // The connection is opened only so that disposal, epoch and generation checks run
            // before the schema is returned.
            using var _ = CheckedConnection();
            // Returns fresh copies, so callers cannot change the column list the snapshot itself
            // keeps.
            return _columns.Select(c => new ODataCacheColumn(
                c.Name, c.EdmType, c.Nullable, c.Precision, c.Scale) { IsKey = c.IsKey }).ToList();
        }
    }
    public IReadOnlyList<string> GetColumns()
    {
        using var _ = CheckedConnection();
        // Names are sorted ignoring case, so "b", "A" and "C" come back as A, b, C.
        return _columns.Select(c => c.Name)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> GetRows()
        => GetRows(Array.Empty<string>());

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> GetRows(
        IReadOnlyCollection<string>? columns)
        => EnumerateRows(columns).ToList();

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> GetPreviewRows(int maxRows)
        => ReadPage(0, Math.Max(0, maxRows));

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> ReadPage(
        long offset, int maxRows, IReadOnlyCollection<string>? columns = null,
        CancellationToken cancellationToken = default)
    {
        // Disposal and staleness are checked by CheckedConnection before the maxRows shortcut, so
        // a zero-row request on a revoked snapshot still throws.
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        using var connection = CheckedConnection();
        if (maxRows <= 0) return Array.Empty<IReadOnlyDictionary<string, object?>>();
        // A deferred transaction keeps the epoch check and the row query on one consistent read of
        // the WAL database.
        using var tx = connection.BeginTransaction(deferred: true);
        EnsureCurrent(connection, tx);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // The store numbers rows from 0 with no gaps across all pages, so offset works as a row
        // index: offset 100 with maxRows 50 returns ordinals 100 to 149.
        cmd.CommandText = "SELECT payload FROM cache_rows WHERE generation=$g AND ordinal >= $o ORDER BY ordinal LIMIT $n";
        cmd.Parameters.AddWithValue("$g", Status.Generation);
        cmd.Parameters.AddWithValue("$o", offset);
        cmd.Parameters.AddWithValue("$n", maxRows);
        using var r = cmd.ExecuteReader();
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        var names = Projection(columns);
        // Revocation and cancellation are checked before each row is decoded, so an invalidation
        // partway through stops the page.
        while (r.Read()) { EnsureNotRevoked(); cancellationToken.ThrowIfCancellationRequested(); rows.Add(Project(ODataCacheValueCodec.Decode(r.GetString(0)), names)); }
        return rows;
    }

    /// <summary>
    /// An iterator: the connection, transaction and reader are opened on the first MoveNext and
    /// held until enumeration finishes or the enumerator is disposed. A maxRows of 0 or less means
    /// no limit.
    /// </summary>
    public IEnumerable<IReadOnlyDictionary<string, object?>> EnumerateRows(
        IReadOnlyCollection<string>? columns = null, int maxRows = 0,
        CancellationToken cancellationToken = default)
    {
        using var connection = CheckedConnection();
        using var tx = connection.BeginTransaction(deferred: true);
        EnsureCurrent(connection, tx);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT payload FROM cache_rows WHERE generation=$g ORDER BY ordinal" + (maxRows > 0 ? " LIMIT $n" : "");
        cmd.Parameters.AddWithValue("$g", Status.Generation);
        if (maxRows > 0) cmd.Parameters.AddWithValue("$n", maxRows);
        using var reader = cmd.ExecuteReader();
        var names = Projection(columns);
        while (reader.Read())
        {
            EnsureNotRevoked();
            cancellationToken.ThrowIfCancellationRequested();
            yield return Project(ODataCacheValueCodec.Decode(reader.GetString(0)), names);
        }
    }
    /// <summary>
    /// Returns the first match by row order, or null when the column is unknown or nothing matches.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? FindRow(string externalColumn,
        object? matchValue)
        => FindRowsCore(externalColumn, matchValue, 1).FirstOrDefault();

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> FindRows(
        string externalColumn, object? matchValue)
        => FindRowsCore(externalColumn, matchValue, null);

    private IReadOnlyList<IReadOnlyDictionary<string, object?>> FindRowsCore(string column,
        object? matchValue, int? limit)
    {
        using var connection = CheckedConnection();
        // The column is resolved ignoring case against the stored schema. The schema's own
        // spelling is then used as the lookup key, so "tag" and "Tag" share one lookup table.
        var schema = _columns.FirstOrDefault(c =>
            string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
        if (schema is null) return Array.Empty<IReadOnlyDictionary<string, object?>>();

        // Matching is by text formatted in the current culture, so the lookup cache is keyed per
        // culture as well as per column.
        var culture = CultureInfo.CurrentCulture;
        var cultureKey = CultureKey(culture);
        // Runs in its own write transaction before the read transaction opens. Nested transactions
        // are not used on this connection.
        BuildLookup(connection, schema.Name, cultureKey, culture);
        using var tx = connection.BeginTransaction(deferred: true);
        EnsureCurrent(connection, tx);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT r.payload FROM lookup_values l " +
            "JOIN cache_rows r ON r.generation=l.generation AND r.ordinal=l.ordinal " +
            "WHERE l.generation=$g AND l.column_name=$c AND l.culture=$u AND l.match_text=$m ORDER BY l.ordinal" +
            (limit.HasValue ? " LIMIT 1" : "");
        cmd.Parameters.AddWithValue("$g", Status.Generation);
        cmd.Parameters.AddWithValue("$c", schema.Name);
        cmd.Parameters.AddWithValue("$u", cultureKey);
        // The search value is formatted the same way the stored values were. For example, 1.5
        // becomes "1.5" under en-US and "1,5" under de-DE. The collation on match_text makes the
        // comparison ignore case.
        cmd.Parameters.AddWithValue("$m", LookupText(matchValue, culture));
        using var reader = cmd.ExecuteReader();
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        // Matched rows are returned whole, with no column projection.
        while (reader.Read()) { EnsureNotRevoked(); rows.Add(ODataCacheValueCodec.Decode(reader.GetString(0))); }
        return rows;
    }

    /// <summary>
    /// Fills lookup_values once per generation, column and culture key, and records that in
    /// lookup_definitions. Later calls only see the probe row and return.
    /// </summary>
    private void BuildLookup(SqliteConnection connection, string column, string cultureKey, CultureInfo culture)
    {
        // A non-deferred transaction, so the probe and the inserts form one unit. Concurrent
        // builders wait on the lock and then see the definition row.
        using var tx = connection.BeginTransaction();
        EnsureCurrent(connection, tx);
        using (var probe = connection.CreateCommand())
        {
            probe.Transaction = tx;
            probe.CommandText = "SELECT 1 FROM lookup_definitions WHERE generation=$g AND column_name=$c AND culture=$u";
            probe.Parameters.AddWithValue("$g", Status.Generation);
            probe.Parameters.AddWithValue("$c", column);
            probe.Parameters.AddWithValue("$u", cultureKey);
            // The definition already exists. Committing ends the otherwise empty transaction.
            if (probe.ExecuteScalar() is not null) { tx.Commit(); return; }
        }

        using var read = connection.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT ordinal,payload FROM cache_rows WHERE generation=$g ORDER BY ordinal";
        read.Parameters.AddWithValue("$g", Status.Generation);
        using var insert = connection.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = "INSERT INTO lookup_values(generation,column_name,culture,match_text,ordinal) VALUES($g,$c,$u,$m,$n)";
        insert.Parameters.AddWithValue("$g", Status.Generation);
        insert.Parameters.AddWithValue("$c", column);
        insert.Parameters.AddWithValue("$u", cultureKey);
        insert.Parameters.Add("$m", SqliteType.Text);
        insert.Parameters.Add("$n", SqliteType.Integer);
        using (var reader = read.ExecuteReader())
        {
            while (reader.Read())
            {
                EnsureNotRevoked();
                var row = ODataCacheValueCodec.Decode(reader.GetString(1));
                // Rows whose payload lacks the column get no lookup entry, so they never match,
                // not even a null search. Rows holding null or DBNull are stored as "" and match a
                // null search.
                if (!row.TryGetValue(column, out var value)) continue;
                insert.Parameters["$m"].Value = LookupText(value, culture);
                insert.Parameters["$n"].Value = reader.GetInt64(0);
                insert.ExecuteNonQuery();
            }
        }
        // The definition is inserted last, in the same transaction as the values. A failed scan
        // therefore leaves no marker, and the next call rebuilds the lookup.
        ODataCacheStore.Execute(connection,
            "INSERT INTO lookup_definitions(generation,column_name,culture) VALUES($g,$c,$u)",
            transaction: tx, ("$g", Status.Generation), ("$c", column), ("$u", cultureKey));
        tx.Commit();
    }

    /// <summary>
    /// Opens a fresh read-write connection for each call and checks it before handing it out. On a
    /// failed check the connection is disposed before the exception propagates.
    /// </summary>
    private SqliteConnection CheckedConnection()
    {
        if (_pin is null) throw new ObjectDisposedException(nameof(ODataCacheSnapshot));
        var connection = ODataCacheStore.Open(_path, create: false);
        try { EnsureCurrent(connection); return connection; }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Throws when revoked, when disposed, when the epoch has moved, or when this generation is no
    /// longer present and complete. Called with a transaction, it checks within that transaction's
    /// view.
    /// </summary>
    private void EnsureCurrent(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        EnsureNotRevoked();
        if (_pin is null) throw new ObjectDisposedException(nameof(ODataCacheSnapshot));
        if (ODataCacheStore.ReadEpoch(connection, transaction) != _epoch)
            throw ODataCacheStore.Invalidated();
        using var exists = connection.CreateCommand();
        exists.Transaction = transaction;
        exists.CommandText = "SELECT 1 FROM generations WHERE id=$g AND complete=1";
        exists.Parameters.AddWithValue("$g", Status.Generation);
        if (exists.ExecuteScalar() is null)
            throw new InvalidOperationException("The local OData snapshot is no longer available. Reopen the source and retry; no changes were made.");
    }

    /// <summary>
    /// A check that needs no connection, cheap enough to run before every row. The disposal test
    /// comes first, so a disposed snapshot reports ObjectDisposedException.
    /// </summary>
    private void EnsureNotRevoked()
    {
        if (_pin is null) throw new ObjectDisposedException(nameof(ODataCacheSnapshot));
        if (ODataCacheStore.RevocationVersion(_path) != _revocationVersion)
            throw ODataCacheStore.Invalidated();
    }

    /// <summary>
    /// Null, or a list whose entries are all blank, means no projection. Otherwise names are
    /// matched ignoring case, so "TAG" selects a payload key "Tag".
    /// </summary>
    private static HashSet<string>? Projection(IReadOnlyCollection<string>? columns)
    {
        if (columns is null) return null;
        var names = new HashSet<string>(columns.Where(c => !string.IsNullOrWhiteSpace(c)), StringComparer.OrdinalIgnoreCase);
        return names.Count > 0 ? names : null;
    }

    /// <summary>
    /// Without a selection the decoded dictionary is returned as is. With one, a new dictionary is
    /// built that ignores case and holds only the selected keys.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Project(
        Dictionary<string, object?> row, HashSet<string>? selected)
        => selected is null ? row
            : row.Where(p => selected.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null and DBNull become "". IFormattable values use the given culture with the default
    /// format, and anything else uses its plain ToString.
    /// </summary>
    private static string LookupText(object? value, CultureInfo culture)
        => value is null || value == DBNull.Value ? "" : (value is IFormattable f
            ? f.ToString(null, culture) : value.ToString()) ?? "";

    /// <summary>
    /// Hashes the culture name together with the number and date symbols it affects. A customized
    /// culture with the same name but a different decimal separator therefore gets a separate
    /// lookup cache.
    /// </summary>
    private static string CultureKey(CultureInfo culture)
    {
        var n = culture.NumberFormat; var d = culture.DateTimeFormat;
        return ODataCacheStore.Hash(JsonSerializer.Serialize(new[] { culture.Name,
            n.NumberDecimalSeparator, n.NegativeSign, n.PositiveSign, n.NaNSymbol,
            n.PositiveInfinitySymbol, n.NegativeInfinitySymbol, d.ShortDatePattern,
            d.LongTimePattern, d.AMDesignator, d.PMDesignator, d.DateSeparator, d.TimeSeparator }));
    }

    /// <summary>
    /// Releasing the pin allows a later prune to remove this generation. Every member that reads
    /// data throws ObjectDisposedException afterwards.
    /// </summary>
    public void Dispose() { _pin?.Dispose(); _pin = null; }
}
