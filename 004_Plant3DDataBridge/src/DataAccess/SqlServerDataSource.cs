using Microsoft.Data.SqlClient;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.DataAccess
{
    /// <summary>
    /// Read-only SQL Server source over one table or view (TableOrView, optionally schema-qualified
    /// as schema.name). The connection follows the definition's SqlAuthentication.
    /// </summary>
    public class SqlServerDataSource : IExternalDataSource, IDisposable
    {
        private readonly DataSourceDef _def;
        private SqlConnection _connection;

        public SqlServerDataSource(DataSourceDef def) { _def = def; }

        /// <summary>
        /// One connection is opened on first use and shared by every query until Dispose.
        /// </summary>
        private SqlConnection GetConnection() => _connection ??= SqlServerAuthentication.Open(_def);

        /// <summary>Quotes each dot-separated part as a bracketed identifier: dbo.Tags becomes [dbo].[Tags].</summary>
        internal static string QuoteName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Identifier must not be empty.", nameof(name));
            // A dot always starts a new part, so "a..b" or a trailing dot throws on the empty
            // part.
            return string.Join(".", name.Split('.').Select(QuotePart));
        }

        private static string QuotePart(string part)
        {
            // Doubling ']' keeps it inside the brackets, so Tag]x becomes [Tag]]x]. A NUL
            // character is rejected.
            if (part.Length == 0 || part.IndexOf('\0') >= 0) throw new ArgumentException("Invalid identifier.", nameof(part));
            return "[" + part.Replace("]", "]]") + "]";
        }

        public IReadOnlyList<string> GetColumns()
        {
            using var cmd = GetConnection().CreateCommand();
            // TOP (0) returns the result's column names without reading any rows.
            cmd.CommandText = $"SELECT TOP (0) * FROM {QuoteName(_def.TableOrView)}";
            using var r = cmd.ExecuteReader();
            var cols = new List<string>();
            for (int i = 0; i < r.FieldCount; i++) cols.Add(r.GetName(i));
            return cols;
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows() => GetRows(Array.Empty<string>());

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetRows(IReadOnlyCollection<string> columns)
        {
            // With no table or view set, the result is an empty list rather than a failed query.
            if (string.IsNullOrWhiteSpace(_def.TableOrView)) return Array.Empty<IReadOnlyDictionary<string, object>>();
            // Blank names are dropped and duplicates removed case-insensitively. An empty list
            // selects every column with *.
            var requested = columns.Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            using var cmd = GetConnection().CreateCommand();
            // Column names are quoted as single parts, so a dotted column name stays one
            // identifier: a.b becomes [a.b].
            cmd.CommandText = $"SELECT {(requested.Count == 0 ? "*" : string.Join(", ", requested.Select(QuotePart)))} FROM {QuoteName(_def.TableOrView)}";
            return ReadAll(cmd);
        }

        public IReadOnlyList<IReadOnlyDictionary<string, object>> GetPreviewRows(int maxRows)
        {
            // A zero or negative maxRows returns an empty list without querying.
            if (string.IsNullOrWhiteSpace(_def.TableOrView) || maxRows <= 0)
                return Array.Empty<IReadOnlyDictionary<string, object>>();
            using var cmd = GetConnection().CreateCommand();
            // The limit goes in as a parameter; only quoted identifiers are placed in the command
            // text.
            cmd.CommandText = $"SELECT TOP (@limit) * FROM {QuoteName(_def.TableOrView)}";
            cmd.Parameters.AddWithValue("@limit", maxRows);
            return ReadAll(cmd);
        }

        public IReadOnlyDictionary<string, object> FindRow(string externalColumn, object matchValue)
            => FindRows(externalColumn, matchValue).FirstOrDefault();

        public IReadOnlyList<IReadOnlyDictionary<string, object>> FindRows(string externalColumn, object matchValue)
        {
            if (string.IsNullOrWhiteSpace(_def.TableOrView)) return Array.Empty<IReadOnlyDictionary<string, object>>();
            using var cmd = GetConnection().CreateCommand();
            cmd.CommandText = $"SELECT * FROM {QuoteName(_def.TableOrView)} WHERE {QuotePart(externalColumn)} = @val";
            // A null match value is sent as DBNull. With ANSI_NULLS on, which is the default, "=
            // NULL" matches no row.
            cmd.Parameters.AddWithValue("@val", matchValue ?? DBNull.Value);
            return ReadAll(cmd);
        }

        /// <summary>The tables and views a user can read, as schema.name.</summary>
        public static IReadOnlyList<string> GetTablesAndViews(DataSourceDef def)
        {
            using var connection = SqlServerAuthentication.Open(def);
            using var cmd = connection.CreateCommand();
            // INFORMATION_SCHEMA.TABLES lists both base tables and views that the login has
            // permission to see.
            cmd.CommandText = "SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME";
            var names = new List<string>();
            using (var r = cmd.ExecuteReader()) while (r.Read()) names.Add(r.GetString(0) + "." + r.GetString(1));
            return names;
        }

        private static List<IReadOnlyDictionary<string, object>> ReadAll(SqlCommand cmd)
        {
            using var r = cmd.ExecuteReader();
            var rows = new List<IReadOnlyDictionary<string, object>>();
            while (r.Read())
            {
                var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Keys are case-insensitive and DBNull becomes null. If two result columns share a
                // name, the later one wins.
                for (int i = 0; i < r.FieldCount; i++) { var v = r.GetValue(i); dict[r.GetName(i)] = v == DBNull.Value ? null : v; }
                rows.Add(dict);
            }
            return rows;
        }

        public void Dispose() { _connection?.Dispose(); _connection = null; }
    }
}
