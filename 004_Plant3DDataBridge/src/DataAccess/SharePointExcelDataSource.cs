using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.DataAccess
{
    /// <summary>
    /// An Excel workbook in SharePoint Online (ConnectionString is the document's full https URL),
    /// downloaded through Microsoft Graph with the Entra session and read in memory like a local
    /// workbook (SheetName, HeaderRowNumber as for Excel).
    /// </summary>
    public sealed class SharePointExcelDataSource : IExternalDataSource, IDisposable
    {
        private readonly DataSourceDef _definition;
        private ODataAuthenticationSession _session;
        private byte[] _workbook;
        private DateTimeOffset _downloadedAt;
        private ExcelDataSource _excel;
        private ODataReadProof _readProof;

        /// <summary>session may be null: the definition's saved sign-in is used.</summary>
        public SharePointExcelDataSource(DataSourceDef definition, ODataAuthenticationSession session)
        {
            // The definition is cloned so later edits to the caller's copy do not change which
            // workbook is downloaded or how it is read.
            _definition = definition.Clone();
            _session = session;
        }

        /// <summary>
        /// Downloads on first use only. Every read method and every later call then reuse the same
        /// in-memory bytes, until Dispose.
        /// </summary>
        private ExcelDataSource Excel()
        {
            if (_excel != null) return _excel;
            _workbook = Download(_definition, ref _session);
            _downloadedAt = DateTimeOffset.UtcNow;
            var bytes = _workbook;
            // Each open gets a fresh read-only stream over the same bytes, so the Excel reader can
            // open the workbook as often as it needs.
            _excel = new ExcelDataSource(_definition, () => new MemoryStream(bytes, false));
            return _excel;
        }

        private static byte[] Download(DataSourceDef definition, ref ODataAuthenticationSession session)
        {
            var url = PathResolver.Resolve(definition.ConnectionString);
            if (!Uri.TryCreate(url, UriKind.Absolute, out var document) || document.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Enter the full https:// address of the SharePoint workbook.");
            // The session is passed by ref, so one obtained from the saved sign-in is kept in
            // _session and reused by the read proof.
            session ??= ODataAuthenticationService.Default.GetSessionAsync(definition).GetAwaiter().GetResult();
            var current = session;
            using var client = new HttpClient(current.CreateHttpHandler()) { Timeout = TimeSpan.FromMinutes(5) };
            // Task.Run keeps the blocking wait off the caller's synchronization context, so the
            // download's continuations cannot deadlock against a waiting UI thread.
            return Task.Run(() => new SharePointWorkbookClient(client, current).DownloadAsync(document, CancellationToken.None))
                .GetAwaiter().GetResult();
        }

        public IReadOnlyList<string> GetColumns() => Excel().GetColumns();
        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows() => Excel().GetRows();
        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows(IReadOnlyCollection<string> columns) => Excel().GetRows(columns);
        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetPreviewRows(int maxRows) => Excel().GetPreviewRows(maxRows);
        public IReadOnlyDictionary<string, object> FindRow(string externalColumn, object matchValue) => Excel().FindRow(externalColumn, matchValue);
        public IReadOnlyList<IReadOnlyDictionary<string, object>> FindRows(string externalColumn, object matchValue) => Excel().FindRows(externalColumn, matchValue);

        /// <summary>
        /// Proof of the workbook read: checking it downloads the workbook again and fails when its
        /// content or the signed-in account changed.
        /// </summary>
        public ODataReadProof CaptureReadProof()
        {
            // The proof is captured once per instance, so every change planned from this source
            // shares one check.
            if (_readProof != null) return _readProof;
            Excel();
            // The hash is taken over exactly the bytes the rows are read from, because Excel() has
            // already downloaded or reused them.
            var generation = ProtectedUserFile.Hash(Convert.ToBase64String(_workbook));
            var definition = _definition.Clone();
            // The closure keeps its own definition clone and session, so the check still works
            // after this source is disposed.
            var session = _session;
            return _readProof = new ODataReadProof(generation, _downloadedAt, () =>
            {
                session.EnsureCurrent();
                // This is a local copy because Download takes the session by ref. After Excel()
                // the session is not null, so the captured one is used as is.
                var check = session;
                var bytes = Download(definition, ref check);
                if (ProtectedUserFile.Hash(Convert.ToBase64String(bytes)) != generation)
                    throw new InvalidOperationException("The SharePoint workbook changed after preview. Reload the preview before applying changes.");
            });
        }

        public void Dispose()
        {
            // After Dispose, the next read downloads the workbook again because _excel is null.
            _excel?.Dispose();
            _excel = null;
            _workbook = null;
        }
    }
}
