/*
 * Opens a spec catalog SQLite file read-only and flattens each pipe-run component into one
 * case-insensitive string dictionary. It first loads the PnPTables class map, then joins
 * EngineeringItems with PnPBase to pick candidate rows and filters them by class hierarchy and
 * connection-port count. It then layers in columns from each derived class table, shallowest class
 * first. When routing parts are requested, port rows linked through the part-port relationship are
 * numbered per part and added as extra fields. The local helpers share the open connection, the
 * class map and the collected items.
 */
using System.Collections;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Plant3DSpecSearch.Core;

internal static class SpecCatalogReader
{
    // Reads the Plant route/insert specs without a database driver installed. PnP enrolls GarmeVia wrappers as
    // derived classes of the native PnP classes whose shared rows live in the base EngineeringItems table.
    public static IReadOnlyList<Dictionary<string, string>> Read(string path, bool includeRoutingParts = false)
    {
        using SqliteConnection connection = new(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared
        }.ToString());
        connection.Open();

        // Maps each logical class name to its base class ("" when null) and its physical table,
        // which defaults to the logical name when PhysicalName is null.
        Dictionary<string, (string Base, string Physical)> classes = new(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT TableName, BaseTable, PhysicalName FROM PnPTables";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string logicalName = reader.GetString(0);
                classes[logicalName] = (reader.IsDBNull(1) ? "" : reader.GetString(1),
                    reader.IsDBNull(2) ? logicalName : reader.GetString(2));
            }
        }

        // Falls back to the given name when the class is unknown or its physical name is blank.
        string PhysicalName(string name) => classes.TryGetValue(name, out var klass) &&
                                            !string.IsNullOrWhiteSpace(klass.Physical)
            ? klass.Physical
            : name;
        // Holds the tables that actually exist, so that classes without a table of their own can
        // be skipped later.
        HashSet<string> physicalTables = new(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read()) physicalTables.Add(reader.GetString(0));
        }

        Dictionary<string, Dictionary<string, string>> items = new(StringComparer.OrdinalIgnoreCase);
        using (SqliteCommand command = connection.CreateCommand())
        {
            // PnPBase has no base table. PnPClassName is on the object row, so it is the class name of GarmeVia.
            command.CommandText = $"SELECT e.*, b.PnPClassName FROM {Quote(PhysicalName("EngineeringItems"))} e " +
                                  $"JOIN {Quote(PhysicalName("PnPBase"))} b ON b.PnPID = e.PnPID";
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = ReadValues(reader);
                var hierarchy = ClassHierarchy(row["PnPClassName"]).ToArray();
                // Only rows whose class chain reaches PipeRunComponent are considered.
                if (!hierarchy.Contains("PipeRunComponent", StringComparer.OrdinalIgnoreCase)) continue;
                // A row is kept when no class in its chain is unsupported and its port count is
                // missing, unparsable or between 1 and 4. For example, ConnectionPortCount "6"
                // drops the row, while "abc" keeps it.
                if (!hierarchy.Any(name => IsUnsupportedClass(name, includeRoutingParts))
                    && (!row.TryGetValue("ConnectionPortCount", out var ports) || !int.TryParse(ports, out var connectionPorts)
                        || (connectionPorts >= 1 && connectionPorts <= 4)))
                {
                    row["GarmeViaClassHierarchy"] = string.Join("|", hierarchy);
                    // Add throws on a duplicate PnPID rather than overwriting the earlier row.
                    items.Add(row["PnPID"], row);
                }
            }
        }

        // Ordering by chain length merges a class of depth 3 after one of depth 2, so values from
        // more derived tables win when column names collide.
        foreach (string table in items.Values.SelectMany(v => ClassHierarchy(v["PnPClassName"]))
                     .Where(n => !n.Equals("EngineeringItems", StringComparison.OrdinalIgnoreCase)
                                 && !n.Equals("PnPBase", StringComparison.OrdinalIgnoreCase))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(n => ClassHierarchy(n).Count()))
        {
            string physicalTable = PhysicalName(table);
            if (!physicalTables.Contains(physicalTable)) continue;
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM " + Quote(physicalTable);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                var values = ReadValues(reader);
                // Rows whose PnPID was not kept are ignored, and PnPClassName is not copied, so
                // the class name from PnPBase stays.
                if (values.TryGetValue("PnPID", out var id) && items.TryGetValue(id, out var row))
                    foreach (var pair in values)
                        if (!pair.Key.Equals("PnPClassName", StringComparison.OrdinalIgnoreCase)) row[pair.Key] = pair.Value;
            }
        }

        if (includeRoutingParts)
            SupplyRoutingPorts();

        return items.Values.ToList();

        // ─────────────────────────────────────────────────────────────────────────
        // Local helpers
        // ─────────────────────────────────────────────────────────────────────────

        void SupplyRoutingPorts()
        {
            const string supplied = "PartPort"; // Part -> Port.
            // The relation table defaults to "PartPort" and is replaced by the PhysicalName from
            // PnPRelationshipTypes when that table has the needed columns and the value is
            // non-blank.
            string portTable = PhysicalName("Port"), relationTable = supplied;
            if (physicalTables.Contains("PnPRelationshipTypes") &&
                Has("PnPRelationshipTypes", "RelationshipTypeName", "PhysicalName"))
            {
                using SqliteCommand metadata = connection.CreateCommand();
                metadata.CommandText = "SELECT PhysicalName FROM PnPRelationshipTypes WHERE RelationshipTypeName = 'PartPort'";
                if (Convert.ToString(metadata.ExecuteScalar(), CultureInfo.InvariantCulture) is { } physical
                    && !string.IsNullOrWhiteSpace(physical))
                    relationTable = physical;
            }
            // Returns without adding port fields when either table or a required column is
            // missing.
            if (!physicalTables.Contains(portTable) || !physicalTables.Contains(relationTable)) return;

            var portColumns = Columns(portTable);
            if (!portColumns.Contains("PnPID") || !Has(relationTable, "Part", "Port")) return;

            string[] fields = ["PortName", "EndType", "ConnectionType", "NominalDiameter", "NominalUnit"];
            // A field missing from the port table selects an empty string literal, so every
            // GarmeViaPort field is still written.
            string portName = portColumns.Contains("PortName") ? "port." + Quote("PortName") : "''";
            using SqliteCommand command = connection.CreateCommand();
            // The ordering puts named ports before unnamed ones, then sorts by name
            // case-insensitively and by PnPID, which makes the per-part numbering deterministic.
            command.CommandText = "SELECT rel.Part AS RKPart, port.PnPID AS RKPort, " +
                                  string.Join(", ", fields.Select(field => (portColumns.Contains(field) ? "port." + Quote(field) : "''") +
                                                                           " AS " + Quote("RK" + field))) +
                                  $" FROM {Quote(relationTable)} rel JOIN {Quote(portTable)} port ON rel.Port = port.PnPID" +
                                  $" ORDER BY rel.Part, CASE WHEN TRIM({portName}) = '' THEN 1 ELSE 0 END, {portName} COLLATE NOCASE, port.PnPID";
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<string, int> ordinals = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                var values = ReadValues(reader);
                string part = values["RKPart"];
                // The seen set drops repeated part/port pairs from duplicate relation rows, so the
                // same port is not numbered twice.
                if (!items.TryGetValue(part, out var row) || !seen.Add(part + "|" + values["RKPort"])) continue;
                // Numbers start at 1 per part: a part with three ports gets GarmeViaPort1,
                // GarmeViaPort2 and GarmeViaPort3 fields.
                int ordinal = ordinals.TryGetValue(part, out int assigned) ? assigned + 1 : 1;
                ordinals[part] = ordinal;
                foreach (string field in fields) row[$"GarmeViaPort{ordinal}{field}"] = values["RK" + field];
            }
        }

        // Reads the column list afresh on each call through Columns.
        bool Has(string table, params string[] required) => required.All(Columns(table).Contains);

        HashSet<string> Columns(string table)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA table_info(" + Quote(table) + ")";
            using SqliteDataReader reader = command.ExecuteReader();
            HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
            while (reader.Read()) result.Add(reader.GetString(1));
            return result;
        }

        // Yields the given class first, then each base class, and stops at a blank base or a class
        // missing from the map. A repeated name throws InvalidDataException, so a class whose base
        // is itself fails instead of looping forever.
        IEnumerable<string> ClassHierarchy(string name)
        {
            HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrWhiteSpace(name))
            {
                if (!visited.Add(name)) throw new InvalidDataException($"Cycle in spec class hierarchy at '{name}'.");
                yield return name;
                name = classes.TryGetValue(name, out var c) ? c.Base : "";
            }
        }
    }

    /// <summary>
    /// Fasteners, ValveActuator, Support, Nozzle and Equipment are always excluded, while Olet,
    /// Pipe and PipeBend are excluded only when routing parts are not requested.
    /// </summary>
    private static bool IsUnsupportedClass(string name, bool includeRoutingParts)
    {
        if (new[] { "Fasteners", "ValveActuator", "Support", "Nozzle", "Equipment" }
            .Contains(name, StringComparer.OrdinalIgnoreCase)) return true;
        return !includeRoutingParts && new[] { "Olet", "Pipe", "PipeBend" }.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null becomes "", a 16-byte blob becomes GUID text in "D" format, any other blob becomes
    /// Base64, and all other values use invariant-culture text.
    /// </summary>
    private static Dictionary<string, string> ReadValues(SqliteDataReader reader)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            object value = reader.GetValue(i);
            result[reader.GetName(i)] = value switch
            {
                DBNull => "",
                byte[] bytes when bytes.Length == 16 => new Guid(bytes).ToString("D"),
                byte[] bytes => Convert.ToBase64String(bytes),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
            };
        }
        return result;
    }

    /// <summary>
    /// Wraps an SQL identifier in double quotes and doubles any quote inside it, so a"b becomes
    /// "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
