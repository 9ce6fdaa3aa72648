/*
 * Reads the table or view named by a DataSourceDef from a SQLite database, returning its column
 * names and rows. GetConnection opens a single connection on first use; the query methods reuse it
 * and Dispose closes it. Table and column names are embedded through QuoteIdent, while match
 * values and row limits are bound as parameters. Each row becomes a dictionary keyed by column
 * name without regard to case, with DBNull turned into null.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.DataAccess
{
    /// <summary>Read-only SQLite source.</summary>
    public class SqliteDataSource : IExternalDataSource, IDisposable
    {
        private readonly DataSourceDef _def;
        /// <summary>
        /// Null until the first query and again after Dispose, so a later query opens a new
        /// connection.
        /// </summary>
        private SqliteConnection _connection;

        /// <summary>Quote a SQLite table or column identifier.</summary>
        internal static string QuoteIdent(string ident)
        {
            if (string.IsNullOrEmpty(ident)) throw new ArgumentException("Identifier must not be null or empty.", nameof(ident));
            if (ident.Contains('\0')) throw new ArgumentException("Identifier must not contain NUL.", nameof(ident));
            // Identifiers are wrapped in double quotes with inner quotes doubled, so a"b becomes
            // "a""b"; empty names and NUL characters are refused with ArgumentException.
            return "\"" + ident.Replace("\"", "\"\"") + "\"";
        }

        public SqliteDataSource(DataSourceDef def) { _def = def; }

        /// <summary>Opens the database connection lazily.</summary>
        private SqliteConnection GetConnection()
        {
            if (_connection != null) return _connection;
            // The connection string is resolved when the connection is first opened, not when the
            // object is constructed.
            string connectionString = PathResolver.Resolve(_def.ConnectionString);
            _connection = new SqliteConnection(connectionString);
            _connection.Open(); return _connection;
        }

        public IReadOnlyList<string> GetColumns()
        {
            using var cmd = GetConnection().CreateCommand();
            // LIMIT 0 returns no rows, but the reader still exposes the column names. Unlike the
            // row methods, a blank table name is not checked here, so QuoteIdent throws.
            cmd.CommandText = $"SELECT * FROM {QuoteIdent(_def.TableOrView)} LIMIT 0";
            using var r = cmd.ExecuteReader();
            var cols = new List<string>();
            for (int i = 0; i < r.FieldCount; i++) cols.Add(r.GetName(i));
            return cols;
        }

        /// <summary>
        /// An empty column list selects every column.
        /// </summary>
        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows() => GetRows(Array.Empty<string>());

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows(IReadOnlyCollection<string> columns)
        {
            if (string.IsNullOrWhiteSpace(_def.TableOrView)) return Array.Empty<IReadOnlyDictionary<string, object>>();
            using var cmd = GetConnection().CreateCommand();
            // Blank names are dropped and duplicates are removed ignoring case, keeping the first
            // spelling: Tag, tag and an empty string project only "Tag". An empty result means
            // SELECT *.
            var requested = columns.Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string projection = requested.Count == 0 ? "*" : string.Join(", ", requested.Select(QuoteIdent));
            cmd.CommandText = $"SELECT {projection} FROM {QuoteIdent(_def.TableOrView)}";
            using var r = cmd.ExecuteReader();
            var rows = new List<IReadOnlyDictionary<string, object>>();
            while (r.Read())
            {
                // Keys ignore case, so two result columns whose names differ only by case share
                // one entry, and the later column wins.
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < r.FieldCount; i++)
                {
                    var val = r.GetValue(i);
                    dict[r.GetName(i)] = val == DBNull.Value ? null : val;
                }
                rows.Add(dict);
            }
            return rows;
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetPreviewRows(int maxRows)
        {
            // A zero or negative maxRows, or a blank table name, returns an empty list without
            // opening the connection.
            if (string.IsNullOrWhiteSpace(_def.TableOrView) || maxRows <= 0)
                return Array.Empty<IReadOnlyDictionary<string, object>>();
            using var cmd = GetConnection().CreateCommand();
            cmd.CommandText = $"SELECT * FROM {QuoteIdent(_def.TableOrView)} LIMIT @limit";
            // Only the table name is spliced into the SQL; the row limit is bound as a parameter.
            cmd.Parameters.AddWithValue("@limit", maxRows);
            using var r = cmd.ExecuteReader();
            var rows = new List<IReadOnlyDictionary<string, object>>();
            while (r.Read())
            {
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < r.FieldCount; i++)
                {
                    var val = r.GetValue(i);
                    dict[r.GetName(i)] = val == DBNull.Value ? null : val;
                }
                rows.Add(dict);
            }
            return rows;
        }

        /// <summary>
        /// Uses its own connection, which is closed on return, and expects a string the caller has
        /// already resolved. Names are sorted by SQLite's default case-sensitive ordering.
        /// </summary>
        public static IReadOnlyList<string> GetTablesAndViews(string resolvedConnectionString)
        {
            using var conn = new SqliteConnection(resolvedConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type IN ('table','view') ORDER BY name";
            var names = new List<string>();
            using (var r = cmd.ExecuteReader()) { while (r.Read()) names.Add(r.GetString(0)); }
            return names;
        }

        /// <summary>
        /// Returns the first matching row, or null when none match; every match is still read.
        /// </summary>
        public IReadOnlyDictionary<string, object> FindRow(string externalColumn, object matchValue)
            => FindRows(externalColumn, matchValue).FirstOrDefault();

        public IReadOnlyList<IReadOnlyDictionary<string, object>> FindRows(string externalColumn, object matchValue)
        {
            if (string.IsNullOrWhiteSpace(_def.TableOrView)) return Array.Empty<IReadOnlyDictionary<string, object>>();
            using var cmd = GetConnection().CreateCommand();
            cmd.CommandText = $"SELECT * FROM {QuoteIdent(_def.TableOrView)} WHERE {QuoteIdent(externalColumn)} = @val";
            // A null match value is bound as DBNull.
            cmd.Parameters.AddWithValue("@val", matchValue ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            var rows = new List<IReadOnlyDictionary<string, object>>();
            while (r.Read())
            {
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < r.FieldCount; i++) { var v = r.GetValue(i); dict[r.GetName(i)] = v == DBNull.Value ? null : v; }
                rows.Add(dict);
            }
            return rows;
        }
        /// <summary>
        /// A second call does nothing; a query after Dispose opens a new connection.
        /// </summary>
        public void Dispose() { _connection?.Dispose(); _connection = null; }
    }
}
