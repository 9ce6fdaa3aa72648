/*
 * Serves OData rows from a local snapshot database rather than live requests. RefreshAsync signs
 * in, takes a cross-process file lock, pages the entity set into the store and resets cached
 * state. Every read goes through Snapshot(), which first checks for an invalidated account, a
 * failure marker, a missing snapshot or an expired age. Two static dictionaries share account
 * invalidation across all instances. ODataReadProof lets a preview confirm before apply that the
 * account and snapshot generation have not changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Config = Plant3DDataBridge.Config;

namespace Plant3DDataBridge.DataAccess
{
    /// <summary>Read-only data source served from a complete local OData snapshot.</summary>
    public sealed class ODataDataSource : IExternalDataSource, IDisposable
    {
        private readonly Config.DataSourceDef _definition;
        private readonly string _projectIdentity;
        private readonly bool _allowStaleRead;
        private ODataCacheStore _store;
        private ODataCacheSnapshot _snapshot;
        private ODataAuthenticationSession _session;
        private ODataReadProof _readProof;
        private bool _disposed;
        /// <summary>
        /// Holds identities marked invalid by sign-out or account change. A successful refresh for
        /// that identity is the only thing that clears the entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> InvalidAccounts = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the purge task started for each invalidated identity, so a refresh can wait for a
        /// purge before it rebuilds the cache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task> AccountPurges = new ConcurrentDictionary<string, Task>(StringComparer.Ordinal);

        static ODataDataSource()
        {
            // Runs once per process, so every instance sees invalidations raised by the shared
            // authentication service.
            ODataAuthenticationService.Default.AccountInvalidated += identity =>
            {
                InvalidAccounts[identity] = 0;
                AccountPurges[identity] = ODataCacheStore.InvalidateAccountAsync(identity);
            };
        }

        public ODataDataSource(Config.DataSourceDef definition, string projectIdentity = null, bool allowStaleRead = false)
        {
            // Clones the definition so that resolving the path and later edits by the caller do
            // not affect each other.
            _definition = definition.Clone();
            _definition.ConnectionString = PathResolver.Resolve(_definition.ConnectionString);
            ValidateDefinition(_definition);
            // With no project identity given, the active drawing is read, and the constructor
            // throws if no document is open.
            _projectIdentity = projectIdentity ?? CaptureProjectIdentity();
            _allowStaleRead = allowStaleRead;
        }

        public static string CaptureProjectIdentity()
        {
            return ODataProjectContext.CaptureIdentity();
        }

        /// <summary>
        /// Works on a clone so the caller's definition is not changed by path resolution. The upper
        /// cache limit of 43200 minutes equals 30 days.
        /// </summary>
        public static void ValidateDefinition(Config.DataSourceDef definition)
        {
            var clone = definition.Clone();
            clone.ConnectionString = PathResolver.Resolve(clone.ConnectionString);
            ODataTransport.ValidateDefinition(clone);
            ODataAuthenticationService.Validate(clone);
            if (clone.ODataCacheMaxAgeMinutes < 1 || clone.ODataCacheMaxAgeMinutes > 43200)
                throw new InvalidOperationException("OData cache lifetime must be between 1 and 43200 minutes.");
            if (clone.ODataPageSize < 1 || clone.ODataPageSize > 20000)
                throw new InvalidOperationException("OData page size must be between 1 and 20000 rows.");
        }

        public async Task<ODataCacheStatus> RefreshAsync(CancellationToken cancellationToken = default, IProgress<ODataCacheProgress> progress = null)
        {
            ThrowIfDisposed();
            _session = await ODataAuthenticationService.Default.GetSessionAsync(_definition, false, cancellationToken).ConfigureAwait(false);
            // Awaits any pending purge for this account first, so the purge cannot delete a
            // snapshot this refresh is about to write.
            if (AccountPurges.TryGetValue(_session.CacheIdentity, out var staleTask)) await staleTask.ConfigureAwait(false);
            _store = CreateStore(_definition, _projectIdentity, _session.CacheIdentity);
            Directory.CreateDirectory(Path.GetDirectoryName(_store.DatabasePath));
            // The lock file next to the database makes refreshes for the same store run one at a
            // time across processes.
            using var refreshLock = await AcquireRefreshLockAsync(_store.DatabasePath + ".refresh", cancellationToken).ConfigureAwait(false);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The total time limit is 15 minutes across all pages. The HttpClient timeout is
            // infinite, so this linked token is the only time bound.
            deadline.CancelAfter(TimeSpan.FromMinutes(15));
            using var client = new HttpClient(_session.CreateHttpHandler()) { Timeout = Timeout.InfiniteTimeSpan };
            var transport = new ODataTransport(
                _definition,
                client,
                _session.ApplyAsync,
                _definition.ODataAuthentication.Mode == Config.ODataAuthenticationMode.Entra);
            try
            {
                var status = await _store.RefreshAsync(transport.ReadPageAsync, deadline.Token, progress).ConfigureAwait(false);
                _session.EnsureCurrent();
                // Drops the cached snapshot and read proof so the next read opens the new
                // generation, and any earlier proof is no longer reused.
                _snapshot?.Dispose();
                _snapshot = null;
                _readProof = null;
                // Deletes the failure marker so GetCacheProblem stops reporting the last failed
                // refresh.
                if (File.Exists(FailurePath)) File.Delete(FailurePath);
                InvalidAccounts.TryRemove(_session.CacheIdentity, out _);
                return status;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (OperationCanceledException)
            {
                MarkFailed("timeout");
                throw new TimeoutException("The OData refresh exceeded its total time limit. The previous complete snapshot was retained.");
            }
            catch
            {
                MarkFailed("refresh_failed");
                throw;
            }
        }

        public static async Task InvalidateAccountCacheAsync(Config.DataSourceDef definition, string projectIdentity = null, CancellationToken cancellationToken = default)
        {
            var clone = definition.Clone();
            clone.ConnectionString = PathResolver.Resolve(clone.ConnectionString);
            ODataAuthenticationSession session;
            try { session = await ODataAuthenticationService.Default.GetSessionAsync(clone, false, cancellationToken).ConfigureAwait(false); }
            catch (InvalidOperationException) { return; }
            InvalidAccounts[session.CacheIdentity] = 0;
            await ODataCacheStore.InvalidateAccountAsync(session.CacheIdentity, cancellationToken).ConfigureAwait(false);
        }

        public IReadOnlyList<string> GetColumns()
        {
            return Snapshot().GetColumns();
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows()
        {
            return Snapshot().GetRows();
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows(IReadOnlyCollection<string> columns)
        {
            return Snapshot().GetRows(columns);
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetPreviewRows(int maxRows)
        {
            return Snapshot().GetPreviewRows(maxRows);
        }

        public IReadOnlyDictionary<string, object> FindRow(string externalColumn, object matchValue)
        {
            return CheckedColumn(externalColumn).FindRow(externalColumn, matchValue);
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> FindRows(string externalColumn, object matchValue)
        {
            return CheckedColumn(externalColumn).FindRows(externalColumn, matchValue);
        }

        public System.Collections.Generic.IEnumerable<IReadOnlyDictionary<string, object>> EnumerateRows(System.Collections.Generic.IReadOnlyCollection<string> columns = null, int maxRows = 0, System.Threading.CancellationToken cancellationToken = default)
        {
            return Snapshot().EnumerateRows(columns, maxRows, cancellationToken);
        }

        /// <summary>
        /// Prefers the open snapshot's status. Otherwise it opens one briefly and returns null when
        /// there is no complete snapshot.
        /// </summary>
        public ODataCacheStatus GetCacheStatus()
        {
            EnsureStore();
            _session.EnsureCurrent();
            if (_snapshot != null) return _snapshot.Status;
            using var snapshot = _store.OpenSnapshot();
            return snapshot?.Status;
        }

        /// <summary>
        /// Checks in a fixed order: invalidated account, failure marker, missing snapshot, then
        /// age. For example, with a 60-minute limit a snapshot aged 61 minutes returns the expiry
        /// message. A null result means the snapshot is usable.
        /// </summary>
        public string GetCacheProblem()
        {
            EnsureStore();
            _session.EnsureCurrent();
            if (InvalidAccounts.ContainsKey(_session.CacheIdentity)) return "Account changed or signed out. Sign in and refresh local data.";
            if (File.Exists(FailurePath)) return "The last refresh failed. Refresh successfully before syncing.";
            var status = _snapshot?.Status ?? GetCacheStatus();
            if (status == null) return "No complete local OData snapshot. Choose Refresh local data first.";
            if (status.Age > TimeSpan.FromMinutes(_definition.ODataCacheMaxAgeMinutes))
                return "The local OData snapshot has expired. Refresh before syncing.";
            return null;
        }

        private ODataCacheSnapshot Snapshot()
        {
            ThrowIfDisposed();
            EnsureStore();
            _session.EnsureCurrent();
            // This check comes before the stale-read option, so allowStaleRead never exposes data
            // cached under an invalidated account.
            if (InvalidAccounts.ContainsKey(_session.CacheIdentity))
                throw new InvalidOperationException("The selected account was invalidated. Sign in and refresh local data.");
            _snapshot ??= _store.OpenSnapshot() ?? throw new InvalidOperationException("No complete local OData snapshot. Open Data Sources and choose Refresh local data first.");
            // The snapshot is opened before the problem check so that GetCacheProblem reuses its
            // status instead of opening a second one.
            var problem = GetCacheProblem();
            if (!_allowStaleRead && problem != null) throw new InvalidOperationException(problem);
            return _snapshot;
        }

        private ODataCacheSnapshot CheckedColumn(string column)
        {
            var snapshot = Snapshot();
            // Checks the column against the local snapshot schema, case-insensitively, so a bad
            // mapping fails before any lookup.
            if (!System.Linq.Enumerable.Contains(snapshot.GetColumns(), column, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("The OData lookup column is absent from the local schema. Check the mapping and $select projection; no changes were made.");
            return snapshot;
        }

        public static async Task WaitForAccountInvalidationsAsync()
        {
            var pending = AccountPurges.ToArray();
            // Removing by key and value leaves in place any newer purge task registered for the
            // same identity while this one was awaited.
            try { await Task.WhenAll(System.Linq.Enumerable.Select(pending, p => p.Value)).ConfigureAwait(false); }
            finally { foreach (var pair in pending) AccountPurges.TryRemove(pair); }
        }

        public ODataReadProof CaptureReadProof()
        {
            // The proof is cached until the next successful refresh clears it, so repeated
            // previews share one generation.
            if (_readProof != null) return _readProof;
            var snapshot = Snapshot();
            var session = _session;
            var definition = _definition.Clone();
            var project = _projectIdentity;
            var generation = snapshot.Status.Generation;
            // Validation builds a fresh source with the same definition and project and no stale
            // reads. It then fails if the account or generation differs, or if the new snapshot
            // has any cache problem.
            return _readProof = new ODataReadProof(generation, snapshot.Status.RefreshedAt, () =>
            {
                session.EnsureCurrent();
                using var current = new ODataDataSource(definition, project);
                // GetColumns is called only to force the fresh instance to sign in and open its
                // snapshot.
                current.GetColumns();
                if (current._session.CacheIdentity != session.CacheIdentity || current._snapshot.Status.Generation != generation)
                    throw new InvalidOperationException("The OData account or local snapshot changed after preview. Reload the preview before applying changes.");
            });
        }

        private static async Task<FileStream> AcquireRefreshLockAsync(string path, CancellationToken cancellationToken)
        {
            // Retries every 100 ms for up to 30 seconds. After that the IOException is no longer
            // filtered and propagates to the caller.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private void EnsureStore()
        {
            ThrowIfDisposed();
            if (_store != null) return;
            // Blocks synchronously on the session, but only until a store exists. RefreshAsync
            // also sets the store.
            _session = ODataAuthenticationService.Default
                .GetSessionAsync(_definition)
                .GetAwaiter()
                .GetResult();
            _store = CreateStore(_definition, _projectIdentity, _session.CacheIdentity);
        }

        private static ODataCacheStore CreateStore(Config.DataSourceDef definition, string projectIdentity, string accountIdentity)
        {
            // The schema string joins the name, $select and $filter, so changing any of them gives
            // a different cache identity.
            var schemaComponents = "schema-v1\n" + definition.Name + "\n" + definition.ODataSelect + "\n" + definition.ODataFilter;
            var transportUri = ODataTransport.BuildEntityUri(definition).AbsoluteUri;
            return new ODataCacheStore(new ODataCacheIdentity(projectIdentity, accountIdentity, transportUri, definition.EntitySet, schemaComponents));
        }

        private string FailurePath => _store.DatabasePath + ".failed";

        /// <summary>
        /// Records the reason and an ISO 8601 UTC time. If the marker cannot be written, the method
        /// marks the account invalid and purges its cache instead, so reads stay blocked either
        /// way.
        /// </summary>
        private void MarkFailed(string reason)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FailurePath));
                File.WriteAllText(FailurePath, reason + "\n" + DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                InvalidAccounts[_session.CacheIdentity] = 0;
                try { ODataCacheStore.InvalidateAccountAsync(_session.CacheIdentity).GetAwaiter().GetResult(); }
                catch { /* the refresh error remains authoritative */ }
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ODataDataSource));
        }

        public void Dispose()
        {
            // After this, every read and RefreshAsync throws ObjectDisposedException, because each
            // goes through ThrowIfDisposed.
            _disposed = true;
            _snapshot?.Dispose();
            _snapshot = null;
        }
    }

    internal static class ODataProjectContext
    {
        public static string CaptureIdentity()
        {
            var doc = Application.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException("Open a Plant 3D project drawing before using its OData cache.");
            var resolved = Config.ConfigManager.GetProjectIdentity(doc);
            // The identity is "kind:value", then a newline, then the project folder path.
            return resolved.IdentityKind + ":" + resolved.IdentityValue + "\n" + resolved.ProjectFolderPath;
        }
    }

    /// <summary>Captured by a preview; validates the account identity and snapshot generation before apply.</summary>
    public sealed class ODataReadProof
    {
        private readonly Action _validate;

        internal ODataReadProof(string generation, DateTimeOffset refreshedAt, Action validate)
        {
            Generation = generation;
            RefreshedAt = refreshedAt;
            _validate = validate;
        }

        public string Generation { get; }
        public DateTimeOffset RefreshedAt { get; }
        /// <summary>
        /// Runs the validation captured at preview time and throws if the account or snapshot
        /// changed.
        /// </summary>
        public void EnsureCurrent() => _validate();
    }
}
