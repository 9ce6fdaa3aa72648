using ExcelDataReader;
using Plant3DDataBridge.Config;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Plant3DDataBridge.DataAccess
{
    /// <summary>
    /// Excel (.xlsx/.xls) external data source. ConnectionString is the workbook path (absolute or relative
    /// to the bridge folder); SheetName picks the worksheet by name — when blank TableOrView is used, and when both are blank the first sheet (NOT named "Project").
    /// HeaderRowNumber is 1-based; the header row supplies external column names resolved by mappings.
    /// </summary>
    public class ExcelDataSource : IExternalDataSource, IDisposable
    {
        private readonly DataSourceDef _def;
        private readonly Func<Stream> _openStream;
        private DataTable _table;
        private CultureInfo _lookupCulture;
        private readonly Dictionary<DataColumn, Dictionary<string, List<DataRow>>> _lookupIndexes
            = new Dictionary<DataColumn, Dictionary<string, List<DataRow>>>();

        /// <summary>
        /// openStream, when given, replaces opening the resolved ConnectionString path; the stream
        /// it returns is disposed after one load.
        /// </summary>
        public ExcelDataSource(DataSourceDef def, Func<Stream> openStream = null)
        {
            _def = def; _openStream = openStream;
            // Registering the code-pages provider makes Encoding.GetEncoding(1252) available on
            // .NET; without it the fallback encoding lookup throws.
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Loads once and caches the chosen sheet; later calls return the same table until Dispose
        /// clears it.
        /// </summary>
        private DataTable LoadData()
        {
            if (_table != null) return _table;
            var path = PathResolver.Resolve(_def.ConnectionString);
            // FileShare.ReadWrite lets the workbook be read while another process still has it
            // open for editing.
            using (var stream = _openStream != null ? _openStream() : File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration
            {
                FallbackEncoding = Encoding.GetEncoding(1252) // Western European but also includes all $, €, é etc. (1252 is a superset of Latin-1)
            }))
            {
                // HeaderRowNumber is 1-based, so 3 skips two rows before the header row; 0 or
                // negative skips none.
                var headerRowsToSkip = Math.Max(0, _def.HeaderRowNumber - 1);
                var ds = reader.AsDataSet(new ExcelDataSetConfiguration
                {
                    // Keep workbook cells as text. Column type inference turns cells that look like numbers
                    // into System.Double, even when the workbook column contains identifiers like V0000015887.
                    UseColumnDataType = false,
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration
                    {
                        UseHeaderRow = true,
                        ReadHeaderRow = rowReader =>
                        {
                            // These reads run before the header row is consumed, so the row read
                            // next becomes the column names.
                            for (var i = 0; i < headerRowsToSkip; i++) rowReader.Read();
                        }
                    }
                });
                // The worksheet must be explicit. Trying to discover a useful sheet here mutates the
                // configured source and makes the saved/in-memory behavior unpredictable. "Project" is NOT a default.
                var targetSheet = !string.IsNullOrWhiteSpace(_def.SheetName) ? _def.SheetName : _def.TableOrView;
                DataTable selectedTable = null;
                if (!string.IsNullOrWhiteSpace(targetSheet))
                {
                    foreach (DataTable candidate in ds.Tables)
                    {
                        // Sheet names match ignoring case; the first match wins.
                        if (string.Equals(candidate.TableName, targetSheet, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedTable = candidate;
                            break;
                        }
                    }
                    if (selectedTable == null)
                        throw new InvalidOperationException(
                            $"The configured Excel worksheet '{targetSheet}' does not exist. Choose an existing worksheet before syncing.");
                }
                // With no sheet configured this takes the first worksheet, or an empty table when
                // the workbook has none.
                if (selectedTable == null)
                    selectedTable = ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();

                _table = selectedTable;
                return _table;
            }
        }

        public IReadOnlyList<string> GetColumns()
        {
            var dt = LoadData();
            var cols = new List<string>();
            foreach (DataColumn c in dt.Columns) cols.Add(c.ColumnName);
            return cols;
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows()
            => GetRows(Array.Empty<string>());

        // Materializes only the requested columns (case-insensitive intersection with the actual
        // columns); an empty request falls back to all columns — preserving the parameterless behavior.
        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows(IReadOnlyCollection<string> columns)
        {
            var dt = LoadData();
            var result = new List<IReadOnlyDictionary<string, object>>();
            // dt.Columns.Contains ignores case, and Distinct with OrdinalIgnoreCase keeps "Tag"
            // and "TAG" from producing the same key twice.
            var selected = columns
                .Where(c => !string.IsNullOrWhiteSpace(c) && dt.Columns.Contains(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (selected.Count == 0)
                selected = dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            foreach (DataRow row in dt.Rows)
            {
                var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in selected)
                {
                    // Reading by the requested name still works when its case differs from the
                    // header, since DataTable column lookup ignores case.
                    var v = row[name];
                    d[name] = v == DBNull.Value ? null : v;
                }
                result.Add(d);
            }
            return result;
        }

        // Limited preview rows in header order. Value conversion is the same as GetRows; only the row
        // count changes (clamped to the actual table size). maxRows <= 0 returns no rows.
        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetPreviewRows(int maxRows)
        {
            if (maxRows <= 0) return Array.Empty<IReadOnlyDictionary<string, object>>();
            var dt = LoadData();
            var limit = Math.Min(maxRows, dt.Rows.Count);
            var rows = new List<IReadOnlyDictionary<string, object>>(limit);
            for (var i = 0; i < limit; i++) rows.Add(ReadRow(dt.Rows[i]));
            return rows;
        }

        /// <summary>The worksheet names in a workbook, in sheet order.</summary>
        public static IReadOnlyList<string> GetSheetNames(string filePath)
        {
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return GetSheetNames(stream);
        }

        public static IReadOnlyList<string> GetSheetNames(Stream stream)
        {
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (var reader = ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration { FallbackEncoding = Encoding.GetEncoding(1252) }))
            {
                var names = new List<string>();
                // do/while records the current sheet before advancing, so the first sheet is
                // included and a one-sheet workbook gives one name.
                do { names.Add(reader.Name); } while (reader.NextResult());
                return names;
            }
        }

        public IReadOnlyDictionary<string, object> FindRow(string externalColumn, object matchValue)
        {
            var rows = FindMatchingRows(externalColumn, matchValue);
            // Returns the first matching row in sheet order, or null when nothing matches.
            return rows != null && rows.Count > 0 ? ReadRow(rows[0]) : null;
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> FindRows(string externalColumn, object matchValue)
        {
            var rows = FindMatchingRows(externalColumn, matchValue);
            if (rows == null) return Array.Empty<IReadOnlyDictionary<string, object>>();
            var result = new List<IReadOnlyDictionary<string, object>>(rows.Count);
            foreach (var row in rows) result.Add(ReadRow(row));
            return result;
        }

        private List<DataRow> FindMatchingRows(string externalColumn, object matchValue)
        {
            var dt = LoadData();
            if (!dt.Columns.Contains(externalColumn))
                throw new InvalidOperationException($"The Excel lookup column '{externalColumn}' does not exist. Check the worksheet headers and mappings before syncing.");
            // Index keys come from ToString, whose text can depend on the current culture, so a
            // culture change rebuilds every cached index.
            if (!ReferenceEquals(_lookupCulture, CultureInfo.CurrentCulture))
            {
                _lookupIndexes.Clear();
                _lookupCulture = CultureInfo.CurrentCulture;
            }
            var lookupColumn = dt.Columns[externalColumn];
            if (!_lookupIndexes.TryGetValue(lookupColumn, out var lookupIndex))
            {
                lookupIndex = new Dictionary<string, List<DataRow>>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in dt.Rows)
                {
                    // DBNull.ToString() gives an empty string, so blank cells and a null
                    // matchValue share the "" key.
                    var key = row[lookupColumn]?.ToString() ?? "";
                    // Duplicate keys keep all rows in sheet order; keys compare ignoring case.
                    if (!lookupIndex.TryGetValue(key, out var rowsForKey))
                        lookupIndex[key] = rowsForKey = new List<DataRow>();
                    rowsForKey.Add(row);
                }
                _lookupIndexes[lookupColumn] = lookupIndex;
            }
            // The returned list is the cached index list itself; callers only read it.
            lookupIndex.TryGetValue(matchValue?.ToString() ?? "", out var rows);
            return rows;
        }

        private static IReadOnlyDictionary<string, object> ReadRow(DataRow row)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn c in row.Table.Columns)
            {
                var v = row[c]; d[c.ColumnName] = v == DBNull.Value ? null : v;
            }
            return d;
        }

        public void Dispose()
        {
            _lookupIndexes.Clear();
            _lookupCulture = null;
            // After Dispose the next call loads the workbook again.
            _table?.Dispose(); _table = null;
        }
    }
}
