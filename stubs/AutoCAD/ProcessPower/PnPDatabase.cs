// Stand-in for the host's plant data API (Autodesk.ProcessPower.DataObjects): a project part's
// database, read from and written to the part's SQLite file. Class tables hold their own and their
// inherited columns; PnPTables (TableName, BaseTable) gives the class tree, PnPTableAttributes and
// PnPColumnAttributes the attributes, PnPBase every object's class and timestamp. A write rebuilds
// the row's Tag from its class's tag format (PnPTagFormats).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Autodesk.ProcessPower.DataObjects
{
    public class PnPDatabase : IDisposable
    {
        private readonly Dictionary<string, PnPTable> _tables = new Dictionary<string, PnPTable>(StringComparer.OrdinalIgnoreCase);
        private List<PnPRelationshipType>? _relationshipTypes;

        public PnPDatabase(string path)
        {
            FilePath = path;
            Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            Connection.Open();
            Reload();
        }

        public string FilePath { get; }
        public string Name => System.IO.Path.GetFileNameWithoutExtension(FilePath);
        internal SqliteConnection Connection { get; }
        public PnPTableCollection Tables => new PnPTableCollection(_tables.Values.ToList());
        public PnPRelationshipTypeCollection RelationshipTypes => new PnPRelationshipTypeCollection(_relationshipTypes ??= ReadRelationshipTypes());

        public void Reload()
        {
            _tables.Clear();
            _relationshipTypes = null;
            foreach (var name in Query("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name").Select(r => Convert.ToString(r[0])!))
                _tables[name] = new PnPTable(this, name);
        }

        internal PnPTable? Table(string? name) => name != null && _tables.TryGetValue(name, out var t) ? t : null;
        internal bool HasTable(string name) => _tables.ContainsKey(name);

        internal List<object?[]> Query(string sql, params (string Name, object? Value)[] parameters)
        {
            using var command = Connection.CreateCommand();
            command.CommandText = sql;
            foreach (var p in parameters) command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var values = new object?[reader.FieldCount];
                for (int i = 0; i < values.Length; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(values);
            }
            return rows;
        }

        internal int Execute(string sql, params (string Name, object? Value)[] parameters)
        {
            using var command = Connection.CreateCommand();
            command.CommandText = sql;
            foreach (var p in parameters) command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
            return command.ExecuteNonQuery();
        }

        private List<PnPRelationshipType> ReadRelationshipTypes()
        {
            var result = new List<PnPRelationshipType>();
            if (!HasTable("PnPRelationshipTypes")) return result;
            foreach (var r in Query("SELECT Name, Role1, Role2 FROM PnPRelationshipTypes"))
            {
                var name = Convert.ToString(r[0])!;
                result.Add(new PnPRelationshipType(this, name, new[] { Convert.ToString(r[1])!, Convert.ToString(r[2])! }));
            }
            return result;
        }

        /// <summary>Rows of the relationship tables that hold rowId in any role.</summary>
        public PnPRelationship[] SelectRowRelationships(int rowId) =>
            RelationshipTypes.Cast<PnPRelationshipType>().SelectMany(t => t.Select().Where(r => t.RoleTypes.Cast<PnPRoleType>().Any(role => Convert.ToInt32(r[role.Name]) == rowId))).ToArray();

        /// <summary>
        /// AcceptChanges does nothing in this stub, because every row change is written to the
        /// SQLite file as soon as it is set; in the host's data API it commits the tables' pending
        /// changes.
        /// </summary>
        public void AcceptChanges() { }
        /// <summary>The database's link (the stand-in's is its file path).</summary>
        public string GetDatabaseLink() => FilePath;
        /// <summary>The file a database link names.</summary>
        public string GetDataFilename(string databaseLink) => databaseLink;
        public void Dispose() => Connection.Dispose();

        internal static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

        /// <summary>The class table of a row (its PnPBase class name); null when there is no such row.</summary>
        public string? GetRowTableName(int rowId)
        {
            if (!HasTable("PnPBase")) return null;
            var row = Query("SELECT PnPClassName FROM PnPBase WHERE PnPID=@id", ("@id", rowId)).FirstOrDefault();
            return row == null ? null : Convert.ToString(row[0], CultureInfo.InvariantCulture);
        }
    }

    public class PnPTableCollection : IEnumerable<PnPTable>
    {
        private readonly List<PnPTable> _tables;
        internal PnPTableCollection(List<PnPTable> tables) { _tables = tables; }
        public PnPTable this[string name] => _tables.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("No table " + name + ".");
        public int Count => _tables.Count;
        public bool Contains(string name) => _tables.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<PnPTable> GetEnumerator() => _tables.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PnPColumn
    {
        internal PnPColumn(PnPTable table, string name, string type)
        {
            Table = table; Name = name; Type = type;
        }
        public PnPTable Table { get; }
        public string Name { get; }
        public string Type { get; }
        public string DisplayName => Table.GetColumnAttribute(Name, "DisplayName") ?? Name;
        public bool IsReadOnly => Flag("ISREADONLY");
        public bool IsSystem => Flag("ISSYSTEM") || Name.StartsWith("PnP", StringComparison.OrdinalIgnoreCase);
        public bool IsExpression => Flag("ISEXPRESSION");
        public bool IsCounter => Flag("ISCOUNTER");
        public bool IsAutogenerated => Flag("ISAUTOGENERATED") || string.Equals(Name, "PnPID", StringComparison.OrdinalIgnoreCase);
        public bool IsKey => string.Equals(Name, "PnPID", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Every column reports a length of 255 in this stub, whatever its declared type; the
        /// host's column gives its own defined length.
        /// </summary>
        public int Length => 255;
        private bool Flag(string attribute)
        {
            var value = Table.GetColumnAttribute(Name, attribute);
            return value != null && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase));
        }
    }

    public class PnPTable
    {
        private List<PnPColumn>? _columns;

        internal PnPTable(PnPDatabase database, string name)
        {
            Database = database; Name = name;
        }

        public PnPDatabase Database { get; }
        public string Name { get; }

        public PnPTable? BaseTable
        {
            get
            {
                if (!Database.HasTable("PnPTables")) return null;
                var row = Database.Query("SELECT BaseTable FROM PnPTables WHERE TableName=@t", ("@t", Name)).FirstOrDefault();
                return Database.Table(row?[0] as string);
            }
        }

        internal IEnumerable<PnPTable> AllDerivedTables()
        {
            if (!Database.HasTable("PnPTables")) yield break;
            foreach (var r in Database.Query("SELECT TableName FROM PnPTables WHERE BaseTable=@t", ("@t", Name)))
            {
                var derived = Database.Table(r[0] as string);
                if (derived == null) continue;
                yield return derived;
                foreach (var d in derived.AllDerivedTables()) yield return d;
            }
        }

        /// <summary>The table's columns, inherited ones included.</summary>
        public IList<PnPColumn> AllColumns => _columns ??= Database.Query("PRAGMA table_info(" + PnPDatabase.Quote(Name) + ")")
            .Select(r => new PnPColumn(this, Convert.ToString(r[1])!, Convert.ToString(r[2]) ?? "")).ToList();

        /// <summary>The columns this class declares itself (not those of its base class).</summary>
        public IList<PnPColumn> Columns
        {
            get
            {
                var inherited = new HashSet<string>(BaseTable?.AllColumns.Select(c => c.Name) ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                return AllColumns.Where(c => !inherited.Contains(c.Name) || c.IsKey).ToList();
            }
        }

        public string? GetTableAttributeValue(string attribute)
        {
            if (!Database.HasTable("PnPTableAttributes")) return null;
            return Database.Query("SELECT AttributeValue FROM PnPTableAttributes WHERE TableName=@t AND lower(AttributeName)=lower(@a)", ("@t", Name), ("@a", attribute))
                .Select(r => Convert.ToString(r[0])).FirstOrDefault();
        }

        public string? GetColumnAttribute(string columnName, string attribute)
        {
            if (!Database.HasTable("PnPColumnAttributes")) return null;
            for (var table = this; table != null; table = table.BaseTable)
            {
                var value = Database.Query("SELECT AttributeValue FROM PnPColumnAttributes WHERE TableName=@t AND ColumnName=@c AND lower(AttributeName)=lower(@a)",
                    ("@t", table.Name), ("@c", columnName), ("@a", attribute)).Select(r => Convert.ToString(r[0])).FirstOrDefault();
                if (value != null) return value;
            }
            return null;
        }

        /// <summary>
        /// The rows of this class and of every class derived from it; a filter is the condition of a
        /// row filter expression (column = value, and, or, comparisons).
        /// </summary>
        public PnPRow[] Select() => Select(null);

        public PnPRow[] Select(string? filter)
        {
            var rows = new List<PnPRow>();
            foreach (var table in new[] { this }.Concat(AllDerivedTables()))
            {
                var sql = "SELECT * FROM " + PnPDatabase.Quote(table.Name) + (string.IsNullOrWhiteSpace(filter) ? "" : " WHERE " + filter);
                using var command = Database.Connection.CreateCommand();
                command.CommandText = sql;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++) values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(new PnPRow(table, values));
                }
            }
            return rows.ToArray();
        }

        public PnPRow NewRow() => new PnPRow(this, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase));

        /// <summary>Adds a new row (its PnPID is given one when it has none) and records it in PnPBase.</summary>
        public void Add(PnPRow row)
        {
            if (!row.Values.TryGetValue("PnPID", out var id) || id == null)
            {
                var max = Database.HasTable("PnPBase") ? Database.Query("SELECT IFNULL(MAX(PnPID),0) FROM PnPBase")[0][0] : Database.Query("SELECT IFNULL(MAX(PnPID),0) FROM " + PnPDatabase.Quote(Name))[0][0];
                row.Values["PnPID"] = Convert.ToInt64(max, CultureInfo.InvariantCulture) + 1;
            }
            var names = row.Values.Keys.Where(k => AllColumns.Any(c => string.Equals(c.Name, k, StringComparison.OrdinalIgnoreCase))).ToList();
            Database.Execute("INSERT INTO " + PnPDatabase.Quote(Name) + " (" + string.Join(",", names.Select(PnPDatabase.Quote)) + ") VALUES (" + string.Join(",", names.Select((_, i) => "@p" + i)) + ")",
                names.Select((n, i) => ("@p" + i, row.Values[n])).ToArray());
            if (Database.HasTable("PnPBase") && !string.Equals(Name, "PnPBase", StringComparison.OrdinalIgnoreCase))
                Database.Execute("INSERT OR REPLACE INTO PnPBase (PnPID, PnPClassName, PnPTimestamp) VALUES (@id, @c, @ts)", ("@id", row.Values["PnPID"]), ("@c", Name), ("@ts", DateTime.UtcNow.Ticks));
            row.Attach(this);
        }

        public override string ToString() => Name;

        /// <summary>The names of the classes derived directly from this one.</summary>
        public string[] DerivedTables => !Database.HasTable("PnPTables") ? Array.Empty<string>()
            : Database.Query("SELECT TableName FROM PnPTables WHERE BaseTable=@t ORDER BY TableName", ("@t", Name))
                .Select(r => Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? "").Where(n => n.Length > 0).ToArray();

        public bool HasDerivedTables => DerivedTables.Length > 0;

        /// <summary>A class of the class tree (PnPTables) with no base class other than PnPBase.</summary>
        /// <summary>An abstract class (PnPTables.Abstract = 1) holds no objects of its own.</summary>
        public bool IsAbstract =>
            Database.HasTable("PnPTables") &&
            Database.Query("SELECT Abstract FROM PnPTables WHERE TableName=@t", ("@t", Name)).Any(r => Convert.ToInt64(r[0] ?? 0L, CultureInfo.InvariantCulture) == 1);

        public bool IsPrincipalBase
        {
            get
            {
                if (!Database.HasTable("PnPTables")) return false;
                var row = Database.Query("SELECT BaseTable FROM PnPTables WHERE TableName=@t", ("@t", Name)).FirstOrDefault();
                var baseName = row?[0] as string;
                return row != null && (string.IsNullOrEmpty(baseName) || string.Equals(baseName, "PnPBase", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>Whether the class is the named class or derives from it (PnPTables).</summary>
        public bool IsKindOf(string className)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (PnPTable? table = this; table != null && seen.Add(table.Name); table = table.BaseTable)
                if (string.Equals(table.Name, className, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    public class PnPRow
    {
        internal PnPRow(PnPTable table, Dictionary<string, object?> values)
        {
            Table = table; Values = values;
        }

        internal Dictionary<string, object?> Values { get; }
        private bool _attached;
        public PnPTable Table { get; private set; }
        public int RowId => Values.TryGetValue("PnPID", out var id) && id != null ? Convert.ToInt32(id, CultureInfo.InvariantCulture) : 0;

        internal void Attach(PnPTable table) { Table = table; _attached = true; }

        public object? this[string column]
        {
            get
            {
                if (Values.TryGetValue(column, out var value)) return value ?? DBNull.Value;
                if (Table.AllColumns.Any(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase))) return DBNull.Value;
                throw new ArgumentException("Column '" + column + "' does not belong to table " + Table.Name + ".");
            }
            set
            {
                Values[column] = value is DBNull ? null : value;
                if (_editing) _edited.Add(column);
                else if ((_attached || RowId != 0) && Table.AllColumns.Any(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase)))
                {
                    Write(column);
                    RebuildTag(new[] { column });
                }
            }
        }

        private bool _editing;
        private readonly HashSet<string> _edited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public void BeginEdit() => _editing = true;
        /// <summary>Writes the columns set since BeginEdit.</summary>
        public void EndEdit()
        {
            _editing = false;
            var written = _edited.Where(column => !string.Equals(column, "PnPID", StringComparison.OrdinalIgnoreCase) && Table.AllColumns.Any(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase))).ToList();
            _edited.Clear();
            foreach (var column in written) Write(column);
            RebuildTag(written);
        }
        public void CancelEdit() { _editing = false; _edited.Clear(); }

        private static readonly Regex TagPlaceholder = new Regex(@"#\(\+?(?:(\w+)\.)?(\w+)(?:\^[^)]*)?\)");

        /// <summary>
        /// Rebuilds Tag from the class's tag format (TagFormatName of the class or its nearest base,
        /// FormatString in PnPTagFormats) when a written column is one the format names. A placeholder
        /// #(Prop), #(Class.Prop) or #(Prop^hint) takes the row's value, empty when it has none; a
        /// format naming another class's property is left to that class.
        /// </summary>
        private void RebuildTag(ICollection<string> written)
        {
            if (!Table.AllColumns.Any(c => string.Equals(c.Name, "Tag", StringComparison.OrdinalIgnoreCase)) || !Table.Database.HasTable("PnPTagFormats")) return;
            string? name = null;
            for (var table = Table; table != null && string.IsNullOrEmpty(name); table = table.BaseTable) name = table.GetTableAttributeValue("TagFormatName");
            var format = string.IsNullOrEmpty(name) ? null : Table.Database.Query("SELECT FormatString FROM PnPTagFormats WHERE Name=@n COLLATE NOCASE", ("@n", name)).Select(r => r[0] as string).FirstOrDefault();
            if (string.IsNullOrEmpty(format)) return;
            var placeholders = TagPlaceholder.Matches(format!).Cast<Match>().ToList();
            if (!placeholders.Any(m => written.Contains(m.Groups[2].Value, StringComparer.OrdinalIgnoreCase)) || placeholders.Any(m => m.Groups[1].Success && !Table.IsKindOf(m.Groups[1].Value))) return;
            Values["Tag"] = TagPlaceholder.Replace(format!, m => Values.TryGetValue(m.Groups[2].Value, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "");
            Write("Tag");
        }

        private void Write(string column)
        {
            Table.Database.Execute("UPDATE " + PnPDatabase.Quote(Table.Name) + " SET " + PnPDatabase.Quote(column) + "=@v WHERE PnPID=@id", ("@v", Values[column]), ("@id", RowId));
            if (Table.Database.HasTable("PnPBase"))
                Table.Database.Execute("UPDATE PnPBase SET PnPTimestamp=@ts WHERE PnPID=@id", ("@ts", DateTime.UtcNow.Ticks), ("@id", RowId));
        }

        /// <summary>The row's class: the table it was read from (a class derived from the one selected).</summary>
        public string ClassName => Table.Name;
    }

    public class PnPRoleType
    {
        internal PnPRoleType(string name) { Name = name; }
        public string Name { get; }

        /// <summary>The class the role's rows belong to; the stand-in's relationship types do not record it (empty).</summary>
        public string RelatedTable { get; internal set; } = "";
    }

    public class PnPRelationshipType
    {
        private readonly PnPDatabase _database;
        internal PnPRelationshipType(PnPDatabase database, string name, string[] roles)
        {
            _database = database; Name = name; RoleTypes = roles.Select(r => new PnPRoleType(r)).ToList();
        }
        public string Name { get; }
        public IList<PnPRoleType> RoleTypes { get; }
        public PnPRelationship[] Select() => Select(null);
        public PnPRelationship[] Select(string? filter)
        {
            var table = _database.Table(Name);
            return table == null ? Array.Empty<PnPRelationship>() : table.Select(filter).Select(r => new PnPRelationship(this, r)).ToArray();
        }

        /// <summary>The relationships of this type that hold rowId in any role.</summary>
        public PnPRelationship[] SelectHasRowId(int rowId) =>
            Select().Where(r => RoleTypes.Any(role => r[role.Name] == rowId)).ToArray();
    }

    public class PnPRelationshipTypeCollection : IEnumerable<PnPRelationshipType>
    {
        private readonly List<PnPRelationshipType> _types;
        internal PnPRelationshipTypeCollection(List<PnPRelationshipType> types) { _types = types; }
        public PnPRelationshipType this[string name] => _types.First(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public int Count => _types.Count;
        public IEnumerator<PnPRelationshipType> GetEnumerator() => _types.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PnPRelationship
    {
        private readonly PnPRow _row;
        internal PnPRelationship(PnPRelationshipType type, PnPRow row) { RelationshipType = type; _row = row; }
        public PnPRelationshipType RelationshipType { get; }
        public int this[string role] => _row[role] is DBNull ? 0 : Convert.ToInt32(_row[role], CultureInfo.InvariantCulture);
        public int RowId => _row.RowId;

        /// <summary>The relationship row's own id.</summary>
        public int RelationshipId => _row.RowId;
    }
}
