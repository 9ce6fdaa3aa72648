/*
 * Builds a read-only snapshot of a P&ID project's stored class, property, attribute and picklist
 * metadata. Read parses the project XML, follows its single PnId part to that part's XML and then
 * to one SQLite data cache file, rejecting remote or server-backed settings along the way. Each
 * input file is stamped (length, write time, SHA-256) into a shared dictionary when first read,
 * and all queries run in one read transaction. Afterwards the stamps are rechecked, so the
 * snapshot is discarded if any input changed. Rows become SetupEntry records keyed by area, class,
 * item and field, alongside coverage notes on what was and wasn't read.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace Plant3DProjectSetup.Core;

public static class ProjectSetupReader
{
    /// <summary>
    /// Convenience overload that cannot be cancelled.
    /// </summary>
    public static ProjectStandardSnapshot Read(string projectXmlPath) => Read(projectXmlPath, CancellationToken.None);

    /// <summary>
    /// Order matters here: XML files are stamped as they are parsed, the database is locked and
    /// stamped before it is queried, and every stamp is re-read at the end. Any structural surprise
    /// throws instead of returning a partial snapshot.
    /// </summary>
    public static ProjectStandardSnapshot Read(string projectXmlPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var projectPath = Path.GetFullPath(projectXmlPath);
        var inputs = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        var projectDocument = ReadXml(projectPath, inputs);
        RejectRemoteProject(projectDocument);
        // Matching on name is case-insensitive. When ProjectParts is absent the list is null, and
        // null?.Count is not 1, so the next line throws.
        var pnIdRef = projectDocument.Root?.Element("ProjectParts")?.Elements("ProjectPart").Where(e => string.Equals((string?)e.Attribute("name"), "PnId", StringComparison.OrdinalIgnoreCase)).ToList();
        if (pnIdRef?.Count != 1) throw new InvalidDataException("Project.xml must declare exactly one PnId project part.");
        // The resolved path becomes a new key in inputs. If a reference pointed back at an already
        // stamped file, Dictionary.Add would throw.
        var pnIdPath = ResolveReference(projectPath, pnIdRef[0]);
        var pnIdDocument = ReadXml(pnIdPath, inputs);
        RejectRemoteProject(pnIdDocument);
        var dbRefs = pnIdDocument.Root?.Element("ProjectFiles")?.Elements("DataCacheFile").ToList();
        if (dbRefs?.Count != 1) throw new InvalidDataException("The PnId part must declare exactly one local DataCacheFile.");
        var dbPath = ResolveReference(pnIdPath, dbRefs[0]);

        // Held open with FileShare.Read until the method returns, so other processes cannot open
        // the database for writing while it is scanned.
        using var projectLock = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        CheckDatabase(dbPath);
        inputs.Add(dbPath, FileStamp.Read(dbPath));
        // These are the write-ahead log, shared memory and rollback journal files SQLite keeps
        // next to the database. Their presence means the project may be open or was not closed
        // cleanly. They are checked again after the scan.
        var sidecars = new[] { dbPath + "-wal", dbPath + "-shm", dbPath + "-journal" };
        foreach (var journal in sidecars) if (File.Exists(journal)) throw new IOException("Database journal/sidecar present. Close Plant and use a consistent closed project copy.");
        // Missing XML elements fall back to empty strings. The project name falls back to the
        // containing folder, e.g. C:\Projects\Alpha\Project.xml gives "Alpha".
        var result = new ProjectStandardSnapshot { ProjectName = (string?)projectDocument.Root?.Element("ProjectName") ?? Path.GetFileName(Path.GetDirectoryName(projectPath)) ?? "", ProjectVersion = (string?)projectDocument.Root?.Element("ProjectVersion") ?? "", Description = (string?)projectDocument.Root?.Element("ProjectDescription") ?? "", SourceProjectPath = projectPath, CapturedAtUtc = DateTime.UtcNow };
        // Holds every Add key so no two entries share an identity.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Read-only mode plus no pooling means the file handle is released when the connection is
        // disposed. DefaultTimeout is 5 seconds per command.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 5 }.ToString();
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            // query_only makes SQLite refuse any write statement on this connection, even though
            // it is already read-only.
            using (var pragma = connection.CreateCommand()) { pragma.CommandText = "PRAGMA query_only=ON"; pragma.ExecuteNonQuery(); }
            // Every query below uses this transaction, so all tables are read from one consistent
            // database state.
            using var transaction = connection.BeginTransaction(deferred: true);
            var schema = GetSchema(connection, transaction);
            // Classes and class attributes are mandatory. The other tables are optional and only
            // produce an unsupported coverage note when absent.
            Require(schema, "PnPTables", "TableName", "BaseTable", "Abstract");
            Require(schema, "PnPTableAttributes", "TableName", "AttributeName", "AttributeValue");
            var classNames = new HashSet<string>(StringComparer.Ordinal);
            var declaredBases = new Dictionary<string, string>(StringComparer.Ordinal);
            // Class names are compared ordinally, so "Pump" and "pump" are distinct classes. A
            // repeated name throws rather than overwriting.
            foreach (var r in Rows(connection, transaction, "PnPTables", new[] { "TableName", "BaseTable", "Abstract" }, cancellationToken))
            {
                var name = RequiredName(r[0]);
                if (!classNames.Add(name)) throw new InvalidDataException("Duplicate internal class name in PnPTables.");
                declaredBases.Add(name, r[1]);
                Add("P&ID.Classes", name, "", "Exists", "true");
                Add("P&ID.Classes", name, "", "BaseTable", r[1]);
                Add("P&ID.Classes", name, "", "Abstract", r[2]);
            }
            // An empty class table is treated as an unrecognised schema, not as an empty project.
            if (classNames.Count == 0) throw new InvalidDataException("No class definitions found; unsupported or incomplete PnP schema.");
            foreach (var r in Rows(connection, transaction, "PnPTableAttributes", new[] { "TableName", "AttributeName", "AttributeValue" }, cancellationToken))
            {
                var cls = RequiredName(r[0]); var attr = RequiredName(r[1]);
                if (!classNames.Contains(cls)) throw new InvalidDataException("Class attribute refers to an undefined class.");
                // Only these four attribute names are kept, matched case-insensitively but stored
                // with their original spelling. Other class attributes are ignored.
                if (new[] { "DisplayName", "AnnotationStyleName", "TagFormatName", "GraphicalStyleName" }.Contains(attr, StringComparer.OrdinalIgnoreCase))
                    Add("P&ID.ClassAttributes", cls, "", attr, r[2]);
            }
            Coverage("P&ID.Classes", "Stored class names, base classes and abstract flags; includes classes with no objects.");
            Coverage("P&ID.ClassAttributes", "Local DisplayName and tag/annotation/graphical style references only; no effective-value inference.");
            // Both readers run after classNames is filled, because their rows are validated
            // against it.
            ReadProperties();
            ReadPicklists();
            // Walks each class's base chain. Seen starts with the class itself. Example: A→B and
            // B→A adds B, then fails to add A, giving a cycle warning at A. A base missing from
            // declaredBases gives an undefined-base warning. An empty or null base ends the chain.
            // These problems become warnings, not exceptions.
            foreach (var c in declaredBases)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal) { c.Key }; var current = c.Value;
                while (!string.IsNullOrEmpty(current)) { if (!seen.Add(current)) { result.Warnings.Add("Class inheritance cycle at " + c.Key + "."); break; } if (!declaredBases.TryGetValue(current, out current!)) { result.Warnings.Add("Undefined base class for " + c.Key + "."); break; } }
            }

            void ReadProperties()
            {
                var fields = new[] { "TableName", "PropertyName", "PropertyType", "DefaultValue", "Length", "IsObjectId", "IsCounter", "IsSystem", "IsUnique", "CheckConstraint", "IsExpression", "Expression" };
                // A missing table or column records an unsupported area and continues with column
                // attributes.
                if (!Has(schema, "PnPProperties", fields)) Coverage("P&ID.Properties", "PnPProperties schema is not supported; property definitions were not read.", false);
                else
                {
                    foreach (var r in Rows(connection, transaction, "PnPProperties", fields, cancellationToken))
                    {
                        var cls = RequiredName(r[0]); if (!classNames.Contains(cls)) throw new InvalidDataException("Property refers to an undefined class.");
                        var prop = RequiredName(r[1]); Add("P&ID.Properties", cls, prop, "Exists", "true");
                        // Fields from PropertyType onward each become one entry per property, with
                        // NULL kept as null so Add marks it Unknown.
                        for (var i = 2; i < fields.Length; i++) Add("P&ID.Properties", cls, prop, fields[i], r[i]);
                    }
                    Coverage("P&ID.Properties", "Stored PnPProperties metadata (type, default, length, flags, expression); NULL is Unknown.");
                }

                var attributeFields = new[] { "TableName", "ColumnName", "AttributeName", "AttributeValue" };
                if (!Has(schema, "PnPColumnAttributes", attributeFields)) { Coverage("P&ID.PropertyAttributes", "PnPColumnAttributes schema is not supported.", false); return; }
                // Compared case-insensitively, so "DisplayName" also matches. The attribute name
                // is stored as read.
                var allow = new[] { "DISPLAYNAME", "ISHIDDEN", "ISREADONLY", "PICKLISTNAME", "TYPE", "VALUE", "ISREMOVABLE", "ISNEWCREATION" };
                foreach (var r in Rows(connection, transaction, "PnPColumnAttributes", attributeFields, cancellationToken))
                {
                    // The class name must be non-empty and defined even when the row is later
                    // skipped by the allow list.
                    if (!classNames.Contains(RequiredName(r[0]))) throw new InvalidDataException("Column attribute refers to an undefined class.");
                    if (allow.Contains(RequiredName(r[2]), StringComparer.OrdinalIgnoreCase)) Add("P&ID.PropertyAttributes", r[0], RequiredName(r[1]), r[2], r[3]);
                }
                Coverage("P&ID.PropertyAttributes", "Local display, hidden/read-only, picklist, type and value attributes. Other attribute types are not interpreted.");
            }

            void ReadPicklists()
            {
                var p = new[] { "PnPID", "PicklistName", "DisplayName", "IsReadOnly", "IsShared", "PicklistType" }; var v = new[] { "PicklistId", "PicklistValue", "PicklistValueDescription" };
                // Both picklist tables must be fully present; otherwise both areas are marked
                // unsupported.
                if (!Has(schema, "PnPPicklists", p) || !Has(schema, "PnPPicklistValues", v)) { Coverage("P&ID.SelectionLists", "Picklist schema is not supported.", false); Coverage("P&ID.SelectionListValues", "Picklist value schema is not supported.", false); return; }
                var byId = new Dictionary<string, string>(StringComparer.Ordinal);
                // byId maps the database row id to the list name, so values can be attached by
                // name and row ids never appear in entries. A repeated id makes Dictionary.Add
                // throw, and a repeated list name fails the identity check in Add.
                foreach (var r in Rows(connection, transaction, "PnPPicklists", p, cancellationToken)) { var name = RequiredName(r[1]); byId.Add(RequiredName(r[0]), name); Add("P&ID.SelectionLists", "", name, "Exists", "true"); for (var i = 2; i < p.Length; i++) Add("P&ID.SelectionLists", "", name, p[i], r[i]); }
                // The value itself becomes the item name, so a NULL value would have no identity
                // and is refused.
                foreach (var r in Rows(connection, transaction, "PnPPicklistValues", v, cancellationToken)) { if (!byId.TryGetValue(RequiredName(r[0]), out var name)) throw new InvalidDataException("Picklist value refers to an undefined list."); if (r[1] is null) throw new InvalidDataException("NULL picklist value has no stable identity."); Add("P&ID.SelectionListValues", name, r[1], "Exists", "true"); Add("P&ID.SelectionListValues", name, r[1], "Description", r[2]); }
                Coverage("P&ID.SelectionLists", "Stored list name, display name, read-only/shared flags and type; database row IDs excluded.");
                Coverage("P&ID.SelectionListValues", "Exact values and descriptions; ordering is not defined by this schema.");
            }
        }
        // These areas are always reported as unsupported, whatever the database contains.
        Coverage("P&ID.Inheritance", "Effective-value inheritance and empty-value semantics require validation in Plant; only local records compared.", false);
        Coverage("P&ID.TagDefinitions", "Tag format references are read; format definition contents are not verified.", false);
        Coverage("P&ID.AnnotationDefinitions", "Annotation references are read; style definition contents are not verified.", false);
        Coverage("P&ID.Symbols", "Symbol/DWG contents are not read.", false); Coverage("P&ID.SelectionListOrder", "No verified ordering metadata; physical row order is not compared.", false);
        Coverage("P&ID.OtherMetadata", "Only documented allowlisted metadata fields are read; rules and other attributes are not covered.", false); Coverage("Piping", "This reader currently supports P&ID only.", false);
        // Last cancellation point. After this the result is either verified and returned or
        // discarded by an exception.
        cancellationToken.ThrowIfCancellationRequested();
        // Each stamp is recomputed, rehashing every file. Any difference in length, write time or
        // hash rejects the whole snapshot.
        foreach (var input in inputs) if (!input.Value.Equals(FileStamp.Read(input.Key))) throw new IOException("Project inputs changed during the scan. Retry on a closed project copy.");
        if (sidecars.Any(File.Exists)) throw new IOException("A database journal appeared during the scan. Snapshot discarded.");
        // Ordinal sorting on the full identity makes entry order independent of database row
        // order, so two snapshots line up for comparison.
        result.Entries = result.Entries.OrderBy(e => e.Area, StringComparer.Ordinal).ThenBy(e => e.ClassName, StringComparer.Ordinal).ThenBy(e => e.ItemName, StringComparer.Ordinal).ThenBy(e => e.Field, StringComparer.Ordinal).ToList();
        return result;

        void Add(string area, string className, string item, string field, string? value)
        {
            // The NUL separator keeps parts from merging, e.g. class "a" with item "bc" and class
            // "ab" with item "c" produce different keys.
            var id = string.Join("\0", area, className, item, field);
            if (!identities.Add(id)) throw new InvalidDataException("Duplicate metadata identity. This schema cannot be compared reliably.");
            // null becomes Unknown, "" becomes Empty and anything else is Set. Entries are always
            // recorded as local to their own class, never inherited.
            result.Entries.Add(new SetupEntry { Area = area, ClassName = className, ItemName = item, Field = field, Value = value, ValueState = value is null ? SetupValueState.Unknown : value.Length == 0 ? SetupValueState.Empty : SetupValueState.Set, OriginClass = className, IsInherited = false });
        }
        void Coverage(string area, string detail, bool supported = true) => result.Coverage.Add(new SetupCoverage { Area = area, Supported = supported, Detail = detail });
    }

    /// <summary>
    /// Stamps the file before parsing, so a change during parsing is caught by the final check.
    /// </summary>
    static XDocument ReadXml(string path, Dictionary<string, FileStamp> inputs)
    {
        inputs.Add(path, FileStamp.Read(path));
        // DTDs are prohibited and no resolver is set, so no external entities or files are
        // fetched. Documents over 16 Mi characters fail to load.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16 * 1024 * 1024 };
        using var reader = System.Xml.XmlReader.Create(path, settings);
        var doc = XDocument.Load(reader);
        // The root must be an element named Project with no namespace.
        if (doc.Root?.Name != XName.Get("Project")) throw new InvalidDataException("Unsupported project XML schema.");
        return doc;
    }

    static string ResolveReference(string ownerPath, XElement reference)
    {
        // relativeFileName wins when non-blank; otherwise fileName is used.
        var rel = (string?)reference.Attribute("relativeFileName"); var abs = !string.IsNullOrWhiteSpace(rel) ? rel : (string?)reference.Attribute("fileName");
        if (string.IsNullOrWhiteSpace(abs)) throw new InvalidDataException("Required local project file reference is missing.");
        // UNC prefixes, URL schemes and semicolons (as in connection strings) are refused before
        // any path handling.
        if (abs.StartsWith(@"\\", StringComparison.Ordinal) || abs.Contains("://") || abs.Contains(";")) throw new NotSupportedException("Only local file-backed SQLite projects are supported.");
        // Rooted paths are used as given; relative ones resolve against the referring file's
        // folder, e.g. C:\P\Project.xml with "Parts\PnId.xml" gives C:\P\Parts\PnId.xml.
        return Path.GetFullPath(Path.IsPathRooted(abs) ? abs : Path.Combine(Path.GetDirectoryName(ownerPath)!, abs));
    }

    /// <summary>
    /// Checks every attribute and every leaf element's text. A key that is a listed connection or
    /// server name, or that contains vault, cloud or collaboration, throws when its value is
    /// non-blank and not "false" or "0". So &lt;UseVault&gt;false&lt;/UseVault&gt; passes and
    /// &lt;VaultPath&gt;x&lt;/VaultPath&gt; throws.
    /// </summary>
    static void RejectRemoteProject(XDocument document)
    {
        foreach (var element in document.Descendants())
        {
            foreach (var pair in element.Attributes().Select(a => new KeyValuePair<string, string>(a.Name.LocalName, a.Value)).Concat(!element.HasElements ? new[] { new KeyValuePair<string, string>(element.Name.LocalName, element.Value) } : Array.Empty<KeyValuePair<string, string>>()))
            {
                var n = pair.Key.ToLowerInvariant();
                if ((n is "connectionstring" or "databaseconnection" or "connectioninfo" or "server" or "servername" or "databaseserver" or "sqlserver" || n.Contains("vault") || n.Contains("cloud") || n.Contains("collaboration")) && !string.IsNullOrWhiteSpace(pair.Value) && !string.Equals(pair.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase) && pair.Value.Trim() != "0") throw new NotSupportedException("SQL Server, Vault and cloud/collaboration projects are not supported by this offline reader.");
            }
        }
    }

    static void CheckDatabase(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Declared P&ID database does not exist; nothing was created.", path);
        // The wide share mode lets this second handle open alongside the lock stream already held
        // in Read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var header = new byte[100];
        // Requires the full 100-byte SQLite header and the 16-byte magic string at its start.
        if (stream.Read(header, 0, header.Length) != header.Length || System.Text.Encoding.ASCII.GetString(header, 0, 16) != "SQLite format 3\0") throw new NotSupportedException("Declared DataCacheFile is not a supported SQLite database.");
        // Bytes 18 and 19 are the SQLite write and read format versions. A value of 2 means the
        // database uses write-ahead logging.
        if (header[18] == 2 || header[19] == 2) throw new NotSupportedException("WAL-mode databases are not supported in this first read-only version. Use a closed rollback-journal project copy.");
    }

    /// <summary>
    /// Returns only those of the six known tables that exist, each with its column names from
    /// table_info column 1. Absent tables have no key, which Has treats as unsupported.
    /// </summary>
    static Dictionary<string, HashSet<string>> GetSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        var names = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name IN ('PnPTables','PnPTableAttributes','PnPProperties','PnPColumnAttributes','PnPPicklists','PnPPicklistValues')";
            using var reader = command.ExecuteReader();
            while (reader.Read()) names.Add(reader.GetString(0));
        }
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "PRAGMA table_info(\"" + name + "\")";
            using var reader = command.ExecuteReader();
            var columns = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read()) columns.Add(reader.GetString(1));
            result.Add(name, columns);
        }
        return result;
    }

    /// <summary>
    /// True only when the table exists and contains every listed column; extra columns are allowed.
    /// </summary>
    static bool Has(Dictionary<string, HashSet<string>> schema, string table, params string[] columns) => schema.TryGetValue(table, out var c) && columns.All(c.Contains);
    static void Require(Dictionary<string, HashSet<string>> schema, string table, params string[] columns)
    { if (!Has(schema, table, columns)) throw new NotSupportedException("Unsupported PnP metadata schema: " + table + ". No comparison snapshot was produced."); }

    /// <summary>
    /// Lazy iterator: the reader stays open while the caller enumerates, and cancellation is
    /// checked per row. Values are converted with the invariant culture, so 1.5 is "1.5" on every
    /// machine. NULL becomes null.
    /// </summary>
    static IEnumerable<string[]> Rows(SqliteConnection connection, SqliteTransaction transaction, string table, string[] fields, CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = "SELECT " + string.Join(",", fields.Select(f => "\"" + f + "\"")) + " FROM \"" + table + "\"";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = new string[fields.Length];
            for (var i = 0; i < fields.Length; i++) row[i] = reader.IsDBNull(i) ? null! : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)!;
            yield return row;
        }
    }

    /// <summary>
    /// Rejects null and "" but accepts whitespace-only names.
    /// </summary>
    static string RequiredName(string value) { if (string.IsNullOrEmpty(value)) throw new InvalidDataException("Metadata name is missing or empty."); return value; }

    /// <summary>
    /// Fingerprints one input file so the end of the scan can detect any modification.
    /// </summary>
    sealed class FileStamp
    {
        long Length { get; set; }
        DateTime LastWrite { get; set; }
        string Hash { get; set; } = "";

        public static FileStamp Read(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("Required project input does not exist.", path);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var sha = SHA256.Create();
            // The hash is rendered as hyphen-separated hex via BitConverter.
            return new FileStamp { Length = info.Length, LastWrite = info.LastWriteTimeUtc, Hash = BitConverter.ToString(sha.ComputeHash(stream)) };
        }

        public override bool Equals(object? obj) => obj is FileStamp other && Length == other.Length && LastWrite == other.LastWrite && Hash == other.Hash;

        /// <summary>
        /// Uses only the hash, which stays consistent with Equals because equal stamps always have
        /// equal hashes.
        /// </summary>
        public override int GetHashCode() => Hash.GetHashCode();
    }
}
