/*
 * Keeps a per-user, per-account, per-query SQLite cache of OData results, refreshed in generations
 * so that readers always see a complete, published set. RefreshAsync takes an exclusive writer
 * lock file and inserts an incomplete generation. It then stores each fetched page in its own
 * transaction and, in a final transaction, marks the generation complete and makes it active.
 * Afterwards it prunes older generations whose pin files are not held by an open
 * ODataCacheSnapshot. Invalidation bumps the file's epoch, deletes every generation and increments
 * a process-wide revocation counter. Open snapshots and running refreshes detect the change and
 * throw instead of returning or publishing rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Plant3DDataBridge.DataAccess
{
    public sealed class ODataCacheStore
    {
        /// <summary>
        /// Collation name declared on the lookup columns. It is registered on every connection in
        /// Open, because SQLite collations exist only per connection.
        /// </summary>
        internal const string OrdinalCollation = "RK_ORDINAL_IGNORE_CASE";
        /// <summary>
        /// Counts invalidations per database path, ignoring case, within this process. Snapshots
        /// compare against it on each row read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> Revocations = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly string _path;
        public string DatabasePath { get { return _path; } }
        /// <summary>
        /// Builds the path root / user hash / account hash / first 24 hex digits of the project
        /// hash / first 32 hex digits of the full identity hash plus ".sqlite". Serializing the
        /// parts as a JSON array keeps ("ab","c") and ("a","bc") apart.
        /// </summary>
        public ODataCacheStore(ODataCacheIdentity identity, string rootFolder = null)
        {
            if (identity == null) throw new ArgumentNullException("identity");
            var key = Hash(JsonSerializer.Serialize(new[] { "v1", identity.ProjectIdentity, identity.AccountIdentity, identity.Endpoint, identity.EntitySet, identity.QueryIdentity }));
            _path = Path.Combine(AccountFolder(identity.AccountIdentity, rootFolder), Hash(identity.ProjectIdentity).Substring(0, 24), key.Substring(0, 32) + ".sqlite");
        }
        public Task<ODataCacheStatus> RefreshAsync(Func<string, CancellationToken, Task<ODataCachePage>> fetchPage, CancellationToken cancellationToken = default(CancellationToken), IProgress<ODataCacheProgress> progress = null)
        {
            if (fetchPage == null) throw new ArgumentNullException("fetchPage");
            // Runs on the thread pool, so callers on a UI thread are not blocked by SQLite and
            // file I/O. A token already cancelled before start cancels the task.
            return Task.Run<ODataCacheStatus>(async delegate
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Only one refresh per database file runs at a time. The lock is an exclusive
                // handle on a ".writer" file, waited for up to 30 seconds.
                using (var writerLock = await AcquireWriterAsync(_path + ".writer", cancellationToken).ConfigureAwait(false))
                using (var connection = Open(_path, true))
                {
                    Initialize(connection);
                    // The starting epoch. Each later epoch check aborts the refresh if the file is
                    // invalidated meanwhile, so data fetched before the invalidation is never
                    // published.
                    var epoch = ReadEpoch(connection);
                    var generation = Guid.NewGuid().ToString("N");
                    var started = DateTimeOffset.UtcNow;
                    // The generation starts incomplete, with zero rows and an empty schema.
                    // Readers ignore it until the final commit sets complete=1.
                    Execute(connection, "INSERT INTO generations(id,started,complete,rows,schema_json) VALUES($g,$s,0,0,'[]')",
                        new ValueTuple<string, object>("$g", generation),
                        new ValueTuple<string, object>("$s", started.ToString("O", CultureInfo.InvariantCulture)));
                    var columns = new List<ODataCacheColumn>();
                    IReadOnlyList<ODataCacheColumn> declaredSchema = null;
                    long count = 0;
                    int pages = 0;
                    // Remembers every continuation link. A server that sends a link twice throws
                    // rather than paging forever.
                    var continuations = new HashSet<string>(StringComparer.Ordinal);
                    string next = null;
                    try
                    {
                        do
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (ReadEpoch(connection) != epoch) throw Invalidated();
                            var page = await fetchPage(next, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("The OData transport returned no page.");
                            cancellationToken.ThrowIfCancellationRequested();
                            // The first page's column list becomes the reference. Each later page
                            // must declare the same set of columns, in any order.
                            if (declaredSchema == null) declaredSchema = page.Columns.Select(CloneColumn).ToList();
                            else ValidateSchema(declaredSchema, page.Columns);
                            // Unlike the declared schema, this merged list also gains columns that
                            // appear only as row keys, so it may grow from page to page.
                            MergeColumns(columns, page);
                            // One transaction per page: the rows and the running count and schema
                            // are stored together, or not at all.
                            using (var transaction = connection.BeginTransaction())
                            {
                                if (ReadEpoch(connection, transaction) != epoch) throw Invalidated();
                                AddRows(connection, transaction, generation, page.Rows, columns, ref count, cancellationToken);
                                Execute(connection, "UPDATE generations SET rows=$n,schema_json=$s WHERE id=$g", transaction,
                                    new ValueTuple<string, object>("$n", count), new ValueTuple<string, object>("$s", JsonSerializer.Serialize(columns)), new ValueTuple<string, object>("$g", generation));
                                transaction.Commit();
                            }
                            pages++;
                            if (progress != null) progress.Report(new ODataCacheProgress(count, pages));
                            // A null or whitespace NextLink ends the loop after this page.
                            next = string.IsNullOrWhiteSpace(page.NextLink) ? null : page.NextLink;
                            if (next != null && !continuations.Add(next)) throw new InvalidDataException("The OData server repeated a paging continuation.");
                        }
                        while (next != null);
                        cancellationToken.ThrowIfCancellationRequested();
                        var refreshed = DateTimeOffset.UtcNow;
                        // Marking complete and switching the active pointer happen in one
                        // transaction. Readers see either the previous generation or this complete
                        // one, never a partial one.
                        using (var commit = connection.BeginTransaction())
                        {
                            if (ReadEpoch(connection, commit) != epoch) throw Invalidated();
                            Execute(connection, "UPDATE generations SET complete=1,refreshed=$r WHERE id=$g", commit,
                                new ValueTuple<string, object>("$r", refreshed.ToString("O", CultureInfo.InvariantCulture)), new ValueTuple<string, object>("$g", generation));
                            Execute(connection, "UPDATE cache_state SET active=$g WHERE singleton=1", commit, new ValueTuple<string, object>("$g", generation));
                            commit.Commit();
                        }
                        // Pruning is best effort. A failure there leaves old generations in place
                        // but does not turn a published refresh into an error.
                        try { PruneUnpinned(connection, generation); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (SqliteException) { }
                        return new ODataCacheStatus(generation, refreshed, count, started);
                    }
                    catch
                    {
                        // Any failure removes only this refresh's incomplete generation, whose
                        // rows and keys go by cascade. The active generation stays as it was. A
                        // failure of the cleanup itself is swallowed so that the original
                        // exception is rethrown.
                        try { Execute(connection, "DELETE FROM generations WHERE id=$g AND complete=0", new ValueTuple<string, object>("$g", generation)); } catch { }
                        throw;
                    }
                }
            }, cancellationToken);
        }
        /// <summary>
        /// Returns null when the file does not exist or no complete active generation is recorded.
        /// Otherwise it returns a snapshot that holds a shared pin on the active generation.
        /// </summary>
        public ODataCacheSnapshot OpenSnapshot()
        {
            if (!File.Exists(_path)) return null;
            using (var connection = Open(_path, false))
            using (var transaction = connection.BeginTransaction(true))
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Reads the active generation and the epoch in one deferred transaction, so the
                // pair is consistent.
                command.CommandText = "SELECT g.id,g.refreshed,g.rows,g.started,s.epoch,g.schema_json FROM cache_state s JOIN generations g ON s.active=g.id WHERE s.singleton=1 AND g.complete=1";
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    var status = new ODataCacheStatus(reader.GetString(0), ParseTime(reader.GetString(1)), reader.GetInt64(2), ParseTime(reader.GetString(3)));
                    var epoch = reader.GetInt64(4);
                    // A schema_json of literal null deserializes to null and is reported as
                    // invalid metadata.
                    var columns = JsonSerializer.Deserialize<List<ODataCacheColumn>>(reader.GetString(5)) ?? throw new InvalidDataException("The local OData cache contains invalid metadata.");
                    // Opening with shared read access blocks the exclusive open that PruneUnpinned
                    // needs, and creates the pin file if it does not exist.
                    var pin = new FileStream(_path + ".pin-" + status.Generation, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
                    // A prune may have removed the generation between the read above and the pin,
                    // so its presence is confirmed on a fresh connection once the pin is held.
                    bool present;
                    try
                    {
                        using (var check = Open(_path, false))
                        using (var verify = check.CreateCommand())
                        {
                            verify.CommandText = "SELECT COUNT(*) FROM generations WHERE id=$g AND complete=1";
                            verify.Parameters.AddWithValue("$g", status.Generation);
                            present = Convert.ToInt64(verify.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
                        }
                    }
                    catch { pin.Dispose(); throw; }
                    // The generation was pruned before the pin was held. The pin is released and
                    // the lookup starts again, which picks up the newly active generation.
                    if (!present) { pin.Dispose(); return OpenSnapshot(); }
                    return new ODataCacheSnapshot(_path, status, columns, epoch, pin);
                }
            }
        }
        public Task InvalidateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(delegate { InvalidateFile(_path, cancellationToken); }, cancellationToken);
        }
        /// <summary>
        /// Invalidates every cache database in the account's folder tree, across all projects and
        /// queries. A blank account identity throws ArgumentException inside the task.
        /// </summary>
        public static Task InvalidateAccountAsync(string accountIdentity, CancellationToken cancellationToken = default(CancellationToken), string rootFolder = null)
        {
            return Task.Run(delegate
            {
                var folder = AccountFolder(accountIdentity, rootFolder);
                if (!Directory.Exists(folder)) return;
                foreach (var path in Directory.EnumerateFiles(folder, "*.sqlite", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    InvalidateFile(path, cancellationToken);
                }
            }, cancellationToken);
        }
        /// <summary>
        /// Does nothing when the file is missing. Otherwise it clears the active pointer,
        /// increments the epoch and deletes all generations, with cascades, in one transaction.
        /// </summary>
        private static void InvalidateFile(string path, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(path)) return;
            using (var connection = Open(path, false))
            using (var transaction = connection.BeginTransaction())
            {
                Execute(connection, "UPDATE cache_state SET active=NULL,epoch=epoch+1 WHERE singleton=1", transaction);
                Execute(connection, "DELETE FROM generations", transaction);
                transaction.Commit();
                // The in-process counter is bumped only after the commit, so snapshots in this
                // process fail on their next row read even before they reread the epoch.
                Revocations.AddOrUpdate(path, 1, (_, value) => value + 1);
                // A TRUNCATE checkpoint copies the WAL into the main file and truncates the WAL.
                // With secure_delete on, this moves the removed rows out of the log as well.
                Execute(connection, "PRAGMA wal_checkpoint(TRUNCATE)");
            }
        }
        /// <summary>
        /// Adds each page's declared columns once, by case-insensitive name, and rejects a
        /// redeclaration that differs in any attribute. Row keys not covered become nullable
        /// Edm.Untyped columns: a row key "extra" is added, while "tag" is skipped when "Tag" is
        /// declared.
        /// </summary>
        private static void MergeColumns(List<ODataCacheColumn> columns, ODataCachePage page)
        {
            foreach (var column in page.Columns)
            {
                // Empty names and names containing NUL are rejected before they reach the stored
                // schema.
                if (string.IsNullOrWhiteSpace(column.Name) || column.Name.IndexOf('\0') >= 0) throw new InvalidDataException("OData metadata contains an invalid column name.");
                var existing = columns.FirstOrDefault(c => string.Equals(c.Name, column.Name, StringComparison.OrdinalIgnoreCase));
                if (existing == null) columns.Add(new ODataCacheColumn(column.Name, column.EdmType, column.Nullable, column.Precision, column.Scale) { IsKey = column.IsKey });
                else if (!SameColumn(existing, column)) throw new InvalidDataException("The OData schema changed during refresh. Refresh again.");
            }
            var known = new HashSet<string>(columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var row in page.Rows)
                foreach (var name in row.Keys)
                    if (known.Add(name)) { if (string.IsNullOrWhiteSpace(name) || name.IndexOf('\0') >= 0) throw new InvalidDataException("OData data contains an invalid column name."); columns.Add(new ODataCacheColumn(name, "Edm.Untyped", true)); }
        }
        private static ODataCacheColumn CloneColumn(ODataCacheColumn column) { return new ODataCacheColumn(column.Name, column.EdmType, column.Nullable, column.Precision, column.Scale) { IsKey = column.IsKey }; }
        /// <summary>
        /// Names compare ignoring case, while EdmType must match exactly, so "Edm.String" and
        /// "edm.string" count as different.
        /// </summary>
        private static bool SameColumn(ODataCacheColumn left, ODataCacheColumn right) { return string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(left.EdmType, right.EdmType, StringComparison.Ordinal) && left.Nullable == right.Nullable && left.Precision == right.Precision && left.Scale == right.Scale && left.IsKey == right.IsKey; }
        private static void ValidateSchema(IReadOnlyList<ODataCacheColumn> previous, IReadOnlyList<ODataCacheColumn> current)
        {
            // Compares counts, and checks that each earlier column has an identical match in the
            // current list. Column order does not matter.
            if (previous.Count != current.Count || previous.Any(p => !current.Any(c => SameColumn(p, c)))) throw new InvalidDataException("The OData schema changed during refresh. The previous complete cache was preserved.");
        }
        /// <summary>
        /// Inserts rows with ordinals taken from the running count, so numbering continues across
        /// pages: a first page of 3 rows uses 0 to 2, and the next page starts at 3.
        /// </summary>
        private static void AddRows(SqliteConnection connection, SqliteTransaction transaction, string generation, IReadOnlyList<IReadOnlyDictionary<string, object>> rows, List<ODataCacheColumn> columns, ref long count, CancellationToken token)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO cache_rows(generation,ordinal,payload) VALUES($g,$n,$p)";
                command.Parameters.AddWithValue("$g", generation);
                command.Parameters.Add("$n", SqliteType.Integer);
                command.Parameters.Add("$p", SqliteType.Text);
                // Key columns are sorted ordinally, so the encoded identity is built in the same
                // order for every row.
                var keys = columns.Where(c => c.IsKey).OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
                using (var keyCommand = connection.CreateCommand())
                {
                    keyCommand.Transaction = transaction;
                    keyCommand.CommandText = "INSERT OR IGNORE INTO row_keys(generation,key_value) VALUES($g,$k)";
                    keyCommand.Parameters.AddWithValue("$g", generation);
                    keyCommand.Parameters.Add("$k", SqliteType.Text);
                    foreach (var row in rows)
                    {
                        token.ThrowIfCancellationRequested();
                        if (keys.Count > 0)
                        {
                            var identity = new Dictionary<string, object>();
                            foreach (var key in keys)
                            {
                                // A row key is matched ignoring case, but the identity is stored
                                // under the schema's spelling, so "ID" and "Id" in different rows
                                // produce the same identity.
                                var value = row.FirstOrDefault(p => string.Equals(p.Key, key.Name, StringComparison.OrdinalIgnoreCase));
                                if (value.Key == null || value.Value == null || value.Value == DBNull.Value) throw new InvalidDataException("An OData row is missing its declared entity key.");
                                identity.Add(key.Name, value.Value);
                            }
                            keyCommand.Parameters["$k"].Value = ODataCacheValueCodec.Encode(identity);
                            // INSERT OR IGNORE affects 0 rows when the key already exists in this
                            // generation. The thrown error aborts the whole refresh.
                            if (keyCommand.ExecuteNonQuery() != 1) throw new InvalidDataException("The OData response repeated an entity key. The previous complete cache was preserved.");
                        }
                        // The count is incremented only after the insert succeeds, so an exception
                        // leaves it at the last stored ordinal plus one.
                        command.Parameters["$n"].Value = count; command.Parameters["$p"].Value = ODataCacheValueCodec.Encode(row); command.ExecuteNonQuery(); count++;
                    }
                }
            }
        }
        /// <summary>
        /// Opening with create false fails when the file is missing. Pooling is off, so disposing a
        /// connection releases the file. DefaultTimeout is 10 seconds.
        /// </summary>
        internal static SqliteConnection Open(string path, bool create)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 10 }.ToString());
            connection.Open();
            connection.CreateCollation(OrdinalCollation, (left, right) => string.Compare(left, right, StringComparison.OrdinalIgnoreCase));
            Execute(connection, "PRAGMA foreign_keys=ON");
            // Makes SQLite overwrite deleted content, so invalidated rows do not remain readable
            // in free pages.
            Execute(connection, "PRAGMA secure_delete=ON");
            return connection;
        }
        /// <summary>
        /// Idempotent schema setup, run by each refresh before it writes. WAL mode lets snapshot
        /// readers work while a refresh writes.
        /// </summary>
        private static void Initialize(SqliteConnection connection)
        {
            Execute(connection, "PRAGMA journal_mode=WAL");
            // The CHECK keeps cache_state to a single row, singleton=1. It holds the active
            // generation id and the invalidation epoch.
            Execute(connection, "CREATE TABLE IF NOT EXISTS cache_state(singleton INTEGER PRIMARY KEY CHECK(singleton=1),active TEXT,epoch INTEGER NOT NULL)");
            Execute(connection, "INSERT OR IGNORE INTO cache_state(singleton,active,epoch) VALUES(1,NULL,0)");
            Execute(connection, "CREATE TABLE IF NOT EXISTS generations(id TEXT PRIMARY KEY,started TEXT NOT NULL,refreshed TEXT,complete INTEGER NOT NULL,rows INTEGER NOT NULL,schema_json TEXT NOT NULL)");
            Execute(connection, "CREATE TABLE IF NOT EXISTS cache_rows(generation TEXT NOT NULL REFERENCES generations(id) ON DELETE CASCADE,ordinal INTEGER NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(generation,ordinal))");
            Execute(connection, "CREATE TABLE IF NOT EXISTS row_keys(generation TEXT NOT NULL REFERENCES generations(id) ON DELETE CASCADE,key_value TEXT NOT NULL,PRIMARY KEY(generation,key_value))");
            Execute(connection, "CREATE TABLE IF NOT EXISTS lookup_definitions(generation TEXT NOT NULL REFERENCES generations(id) ON DELETE CASCADE,column_name TEXT COLLATE RK_ORDINAL_IGNORE_CASE NOT NULL,culture TEXT NOT NULL,PRIMARY KEY(generation,column_name,culture))");
            // Both column_name and match_text use the case-insensitive collation, so lookups
            // ignore case in the column name and in the value.
            Execute(connection, "CREATE TABLE IF NOT EXISTS lookup_values(generation TEXT NOT NULL REFERENCES generations(id) ON DELETE CASCADE,column_name TEXT COLLATE RK_ORDINAL_IGNORE_CASE NOT NULL,culture TEXT NOT NULL,match_text TEXT COLLATE RK_ORDINAL_IGNORE_CASE NOT NULL,ordinal INTEGER NOT NULL)");
            Execute(connection, "CREATE INDEX IF NOT EXISTS ix_lookup ON lookup_values(generation,column_name,culture,match_text,ordinal)");
        }
        /// <summary>
        /// Tries to delete each non-active generation. A generation whose pin file some snapshot
        /// still holds open raises IOException and is skipped until a later refresh.
        /// </summary>
        private void PruneUnpinned(SqliteConnection connection, string active)
        {
            var ids = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT id FROM generations WHERE id<>$g";
                command.Parameters.AddWithValue("$g", active);
                using (var reader = command.ExecuteReader()) while (reader.Read()) ids.Add(reader.GetString(0));
            }
            foreach (var id in ids)
            {
                try
                {
                    // The exclusive handle is held only while the delete runs. The subquery keeps
                    // the current active generation even if the pointer changed.
                    using (new FileStream(_path + ".pin-" + id, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                        Execute(connection, "DELETE FROM generations WHERE id=$g AND id<>(SELECT active FROM cache_state WHERE singleton=1)", new ValueTuple<string, object>("$g", id));
                }
                catch (IOException) { }
            }
        }
        /// <summary>
        /// Passing the caller's transaction makes the epoch read part of that transaction's
        /// consistent view.
        /// </summary>
        internal static long ReadEpoch(SqliteConnection connection, SqliteTransaction transaction = null)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT epoch FROM cache_state WHERE singleton=1";
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Returns 0 for a path never invalidated in this process.
        /// </summary>
        internal static long RevocationVersion(string path)
        {
            long value;
            return Revocations.TryGetValue(path, out value) ? value : 0;
        }
        internal static InvalidOperationException Invalidated()
        {
            return new InvalidOperationException("The local OData snapshot was invalidated. Sign in and refresh the source again.");
        }
        /// <summary>
        /// Parses the round-trip "O" format that RefreshAsync writes for started and refreshed.
        /// </summary>
        internal static DateTimeOffset ParseTime(string value) { return DateTimeOffset.ParseExact(value, "O", CultureInfo.InvariantCulture); }
        internal static int Execute(SqliteConnection connection, string sql, params ValueTuple<string, object>[] parameters) { return Execute(connection, sql, null, parameters); }
        /// <summary>
        /// Binds each name/value tuple with AddWithValue and returns the affected row count.
        /// </summary>
        internal static int Execute(SqliteConnection connection, string sql, SqliteTransaction transaction, params ValueTuple<string, object>[] parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                foreach (var pair in parameters) command.Parameters.AddWithValue(pair.Item1, pair.Item2);
                return command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Polls every 100 ms for an exclusive handle. Once 30 seconds have passed, the next
        /// IOException is no longer caught and propagates to the caller. Cancellation is checked on
        /// each attempt and during the delay.
        /// </summary>
        private static async Task<FileStream> AcquireWriterAsync(string path, CancellationToken token)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (DateTime.UtcNow < deadline) { await Task.Delay(100, token).ConfigureAwait(false); }
            }
        }
        private static string AccountFolder(string accountIdentity, string rootFolder)
        {
            if (string.IsNullOrWhiteSpace(accountIdentity)) throw new ArgumentException("Account identity is required.", "accountIdentity");
            string windowsUser;
            // The Windows SID separates users on the same machine. Where it is unavailable (Mono
            // reports it as not implemented), the domain and user name take its place.
            try { windowsUser = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
            catch (Exception ex) when (ex is PlatformNotSupportedException || ex is NotImplementedException) { windowsUser = Environment.UserDomainName + "\\" + Environment.UserName; }
            // Without rootFolder the cache lives under the local application data folder. The user
            // hash, cut to 16 hex digits, and the account hash, cut to 32, become nested folder
            // names.
            return Path.Combine(Path.GetFullPath(rootFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVia", "DataBridge", "ODataCache")), Hash(windowsUser).Substring(0, 16), Hash(accountIdentity).Substring(0, 32));
        }
        /// <summary>
        /// SHA-256 over UTF-8 bytes, returned as 64 lowercase hex digits. Callers take prefixes of
        /// this string for folder and file names.
        /// </summary>
        internal static string Hash(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
    }
}
