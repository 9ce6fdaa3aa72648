// Stand-in for the host's parts repository API (Autodesk.ProcessPower.PartsRepository.Catalog): opens a
// saved catalog (.pcat, a plant SQLite database; see PartsRepository.cs for the columns read) and
// finds its part sizes. Valve operators are mapped to valve families by ValveActuatorMap rows
// (ValveFamilyId, NdFrom, NdTo, NominalUnit, ActuatorSizeRecordId) when the catalog has that table.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Catalog
{
    public sealed class PipePartCatalog : IDisposable
    {
        private readonly PnPDatabase _database;
        private readonly PartRepository _repository;

        private PipePartCatalog(string path)
        {
            _database = new PnPDatabase(path);
            _repository = new PartRepository(Path.GetFileNameWithoutExtension(path), path);
        }

        public static PipePartCatalog OpenCatalog(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The catalog does not exist.", path);
            return new PipePartCatalog(path);
        }

        public string Name => _repository.Name;

        /// <summary>The part size whose SizeRecordId is guid; null when the catalog has none.</summary>
        public Part? FindPart(Guid guid) =>
            Parts("e.SizeRecordId = @v COLLATE NOCASE", guid.ToString("D")).FirstOrDefault()
            ?? Parts("e.SizeRecordId = @v COLLATE NOCASE", guid.ToString("B")).FirstOrDefault();

        /// <summary>The sizes of one family, in row order, as a cursor.</summary>
        public PartCursor SelectPartsByFamilyGuid(string partType, string familyGuid) =>
            new PartCursor(Parts("e.PartFamilyId = @v COLLATE NOCASE", familyGuid));

        public PartTable GetPartTable(string name)
        {
            if (!_database.HasTable(name)) throw new ArgumentException("The catalog has no table " + name + ".");
            return new PartTable(_database, name);
        }

        public IList<ValveActuatorMapEntry> SelectValveActuatorMapEntries(Guid valveFamilyId)
        {
            var result = new List<ValveActuatorMapEntry>();
            if (!_database.HasTable("ValveActuatorMap")) return result;
            foreach (var row in _database.Query("SELECT NdFrom, NdTo, NominalUnit, ActuatorSizeRecordId, ValveFamilyId FROM ValveActuatorMap"))
            {
                if (!Guid.TryParse(Convert.ToString(row[4], CultureInfo.InvariantCulture), out var family) || family != valveFamilyId) continue;
                if (!Guid.TryParse(Convert.ToString(row[3], CultureInfo.InvariantCulture), out var actuator)) continue;
                var unit = Convert.ToString(row[2], CultureInfo.InvariantCulture) ?? "";
                result.Add(new ValveActuatorMapEntry(new NominalDiameter(Convert.ToDouble(row[0], CultureInfo.InvariantCulture), unit),
                    new NominalDiameter(Convert.ToDouble(row[1], CultureInfo.InvariantCulture), unit), actuator));
            }
            return result;
        }

        private IEnumerable<Part> Parts(string where, string value)
        {
            var rows = Rows("SELECT e.*, b.PnPClassName FROM EngineeringItems e JOIN PnPBase b ON b.PnPID = e.PnPID WHERE " + where + " ORDER BY e.PnPID", ("@v", value));
            foreach (var values in rows)
            {
                var className = Convert.ToString(values["PnPClassName"], CultureInfo.InvariantCulture) ?? "";
                // Columns of the part's own class table join the EngineeringItems columns.
                if (className.Length > 0 && _database.HasTable(className) && !string.Equals(className, "EngineeringItems", StringComparison.OrdinalIgnoreCase))
                    foreach (var extra in Rows("SELECT * FROM " + PnPDatabase.Quote(className) + " WHERE PnPID = @v", ("@v", values["PnPID"])).Take(1))
                        foreach (var pair in extra) if (!values.ContainsKey(pair.Key)) values[pair.Key] = pair.Value;
                yield return new Part(values, PortsOf(values["PnPID"]), _repository);
            }
        }

        private List<Port> PortsOf(object? partId)
        {
            if (!_database.HasTable("PartPort") || !_database.HasTable("Port")) return new List<Port>();
            return Rows("SELECT p.* FROM PartPort r JOIN Port p ON p.PnPID = r.Port WHERE r.Part = @v ORDER BY p.PnPID", ("@v", partId))
                .Select(values => new Port(values.Where(pair => !string.Equals(pair.Key, "PnPID", StringComparison.OrdinalIgnoreCase)))).ToList();
        }

        private List<Dictionary<string, object?>> Rows(string sql, params (string Name, object? Value)[] parameters)
        {
            using var command = _database.Connection.CreateCommand();
            command.CommandText = sql;
            foreach (var p in parameters) command.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            var rows = new List<Dictionary<string, object?>>();
            while (reader.Read())
            {
                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++) if (!values.ContainsKey(reader.GetName(i))) values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(values);
            }
            return rows;
        }

        public void Dispose() => _database.Dispose();

        /// <summary>Every part size of the catalog, in row order.</summary>
        internal List<Part> AllParts() => Parts("1 = 1 OR @v = ''", "").ToList();
    }

    /// <summary>Parts of a query, read one at a time; NextPart returns null after the last.</summary>
    public sealed class PartCursor : IDisposable
    {
        private readonly IEnumerator<Part> _parts;
        internal PartCursor(IEnumerable<Part> parts) { _parts = parts.GetEnumerator(); }
        public Part? NextPart() => _parts.MoveNext() ? _parts.Current : null;
        public void Dispose() => _parts.Dispose();
    }

    public sealed class PartTable
    {
        private readonly PnPDatabase _database;
        internal PartTable(PnPDatabase database, string name) { _database = database; Name = name; }
        public string Name { get; }

        /// <summary>
        /// The distinct values of the columns over the table's rows, each row with its class
        /// (PnPClassName) joined from PnPBase; where and order by are SQL text of the caller's, or null.
        /// </summary>
        public DataTable SelectDistinct(StringCollection columns, string? where, string? orderBy)
        {
            var names = columns.Cast<string>().ToList();
            var select = string.Join(", ", names.Select(n => string.Equals(n, "PnPClassName", StringComparison.OrdinalIgnoreCase) ? "b.PnPClassName" : "t." + PnPDatabase.Quote(n)));
            var sql = "SELECT DISTINCT " + select + " FROM " + PnPDatabase.Quote(Name) + " t JOIN PnPBase b ON b.PnPID = t.PnPID"
                + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where) + (string.IsNullOrWhiteSpace(orderBy) ? "" : " ORDER BY " + orderBy);
            var table = new DataTable(Name);
            foreach (var name in names) table.Columns.Add(name, typeof(object));
            foreach (var row in _database.Query(sql)) table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
            return table;
        }
    }

    public sealed class ValveActuatorMapEntry
    {
        internal ValveActuatorMapEntry(NominalDiameter from, NominalDiameter to, Guid actuator) { NdFrom = from; NdTo = to; ActuatorSizeRecordId = actuator; }
        public NominalDiameter NdFrom { get; }
        public NominalDiameter NdTo { get; }
        public Guid ActuatorSizeRecordId { get; }
    }
}
