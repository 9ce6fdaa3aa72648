// Stand-in for the host's parts repository API (Autodesk.ProcessPower.PartsRepository): a spec is a
// SQLite spec file (.pspx) as 013's SpecCatalogReader reads it (PnPTables, PnPBase, EngineeringItems
// and one table per class); a part is one of its rows, keyed by its PnPID and its size record GUID.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>Maps nominal sizes to their display text; the stand-in has no map, so sizes show as "value unit".</summary>
    public class NominalDiameterMap
    {
        private readonly List<(double Inch, double Millimeter)> _pairs = new List<(double, double)>();
        public NominalDiameterMap() { }

        /// <summary>Reads a table of "inch,mm" lines (a header or malformed line is skipped).</summary>
        public NominalDiameterMap(string path)
        {
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                var fields = line.Split(',');
                if (fields.Length >= 2
                    && double.TryParse(fields[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var inch)
                    && double.TryParse(fields[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
                    _pairs.Add((inch, mm));
            }
        }

        /// <summary>The host's default table; the stand-in has none.</summary>
        public static NominalDiameterMap? DefaultMap => null;

        internal NominalDiameter? Alternative(NominalDiameter size)
        {
            var unit = NominalDiameter.Canonical(size.Units);
            foreach (var (inch, mm) in _pairs)
            {
                if (unit == "in" && Math.Abs(inch - size.Value) < 1e-9) return new NominalDiameter("mm", mm);
                if (unit == "mm" && Math.Abs(mm - size.Value) < 1e-9) return new NominalDiameter("in", inch);
            }
            return null;
        }
    }

    /// <summary>A nominal diameter: a value and a unit ("in" or "mm").</summary>
    public class NominalDiameter : IEquatable<NominalDiameter>
    {
        public NominalDiameter() : this("in", 0) { }
        public NominalDiameter(string units, double value) { Units = units ?? ""; Value = value; }

        public string Units { get; set; }
        public double Value { get; set; }

        internal static string Canonical(string? unit) => (unit ?? "").Trim().ToLowerInvariant() switch
        {
            "mm" or "millimeter" or "millimeters" or "millimetre" or "millimetres" => "mm",
            "in" or "inch" or "inches" or "\"" => "in",
            var other => other
        };

        /// <summary>Parses "2 in", "2\"", "50mm" or "50 mm"; a number alone is read in inches.</summary>
        public static NominalDiameter FromDisplayString(NominalDiameterMap? map, string text)
        {
            var trimmed = (text ?? "").Trim();
            int end = 0;
            while (end < trimmed.Length && (char.IsDigit(trimmed[end]) || trimmed[end] == '.')) end++;
            if (end == 0 || !double.TryParse(trimmed.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new FormatException("Not a nominal diameter: " + text);
            var unit = trimmed.Substring(end).Trim();
            return new NominalDiameter(unit.Length == 0 ? "in" : Canonical(unit), value);
        }

        public string ToDisplayString(NominalDiameterMap? map) =>
            Value.ToString("0.########", CultureInfo.InvariantCulture) + (Canonical(Units) == "in" ? "\"" : " " + Units);

        public bool Equals(NominalDiameter? other) =>
            other is not null && Canonical(Units) == Canonical(other.Units) && Math.Abs(Value - other.Value) < 1e-9;
        public override bool Equals(object? obj) => obj is NominalDiameter other && Equals(other);
        public override int GetHashCode() => Canonical(Units).GetHashCode() ^ Math.Round(Value, 6).GetHashCode();
        public override string ToString() => ToDisplayString(null);

        /// <summary>True for the empty size a failed conversion gives.</summary>
        public bool IsNull { get; private set; }

        /// <summary>The same size in the other unit system, by the map; IsNull when the map has no such size.</summary>
        public NominalDiameter GetAlternativeND(NominalDiameterMap map) =>
            map.Alternative(this) ?? new NominalDiameter(Units, 0) { IsNull = true };
    }

    /// <summary>One part row of a spec: its merged class values.</summary>
    public class Part
    {
        internal Part(PartsRepository repository, IReadOnlyDictionary<string, string> values)
        {
            Repository = repository;
            Values = values;
        }

        public PartsRepository Repository { get; }
        internal IReadOnlyDictionary<string, string> Values { get; }
        private string Value(string name) => Values.TryGetValue(name, out var v) ? v : "";

        public int PartId => int.TryParse(Value("PnPID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
        public string PartType => Value("PnPClassName");
        public string PartGuid => Value("SizeRecordId").Length > 0 ? Value("SizeRecordId") : Value("PartSizeRecordId");
        public string PartFamilyID => Value("PartFamilyId");
        public NominalDiameter NominalDiameter => double.TryParse(Value("NominalDiameter"), NumberStyles.Float, CultureInfo.InvariantCulture, out var nd)
            ? new NominalDiameter(Value("NominalUnit").Length == 0 ? "in" : NominalDiameter.Canonical(Value("NominalUnit")), nd)
            : new NominalDiameter("in", 0);
        public object? PropValue(string name) => Values.TryGetValue(name, out var v) ? v : null;
    }

    /// <summary>The parts a query returned, read one at a time.</summary>
    public sealed class PartReader : IDisposable
    {
        private readonly Queue<Part> _parts;
        internal PartReader(IEnumerable<Part> parts) { _parts = new Queue<Part>(parts); }
        public Part? NextPart() => _parts.Count == 0 ? null : _parts.Dequeue();
        public void Dispose() => _parts.Clear();
    }

    /// <summary>A spec file opened as a parts repository.</summary>
    public class PartsRepository : IDisposable
    {
        private List<Part>? _parts;

        public PartsRepository(string path)
        {
            FilePath = path;
            Database = new PnPDatabase(path);
        }

        public string FilePath { get; }
        public string Name => System.IO.Path.GetFileNameWithoutExtension(FilePath);
        public PnPDatabase Database { get; }

        /// <summary>Every part row, with its class chain's values merged (derived class wins).</summary>
        internal IReadOnlyList<Part> Parts => _parts ??= ReadParts();

        private List<Part> ReadParts()
        {
            var result = new List<Part>();
            if (!Database.Tables.Contains("PnPBase")) return result;
            foreach (var based in Database.Tables["PnPBase"].Select().Where(r => string.Equals(r.Table.Name, "PnPBase", StringComparison.OrdinalIgnoreCase)))
            {
                var className = Convert.ToString(based["PnPClassName"], CultureInfo.InvariantCulture) ?? "";
                if (!Database.Tables.Contains(className)) continue;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var chain = new List<PnPTable>();
                for (PnPTable? table = Database.Tables[className]; table != null; table = table.BaseTable) chain.Add(table);
                chain.Reverse();
                foreach (var table in chain)
                    foreach (var row in table.Select("PnPID=" + based.RowId.ToString(CultureInfo.InvariantCulture))
                                 .Where(r => string.Equals(r.Table.Name, table.Name, StringComparison.OrdinalIgnoreCase)))
                        foreach (var column in table.AllColumns)
                            values[column.Name] = Text(row[column.Name]);
                values["PnPID"] = based.RowId.ToString(CultureInfo.InvariantCulture);
                values["PnPClassName"] = className;
                result.Add(new Part(this, values));
            }
            return result;
        }

        internal static string Text(object? value) => value switch
        {
            null or DBNull => "",
            byte[] bytes when bytes.Length == 16 => new Guid(bytes).ToString("D"),
            byte[] bytes => Convert.ToBase64String(bytes),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        };

        public Part? FindPart(Guid sizeRecordId) =>
            Parts.FirstOrDefault(p => Guid.TryParse(p.PartGuid, out var g) && g == sizeRecordId);

        public Part? FindPart(int partId) => Parts.FirstOrDefault(p => p.PartId == partId);

        /// <summary>The parts of a class (or a class derived from it) in a family at a nominal size.</summary>
        public PartReader SelectPartByFamilyGuidNominalDiameter(string partType, string familyId, NominalDiameter size) =>
            new PartReader(Parts.Where(p => IsKindOf(p.PartType, partType)
                && Guid.TryParse(p.PartFamilyID, out var f) && Guid.TryParse(familyId, out var wanted) && f == wanted
                && p.NominalDiameter.Equals(size)));

        internal bool IsKindOf(string className, string baseName)
        {
            for (PnPTable? table = Database.Tables.Contains(className) ? Database.Tables[className] : null; table != null; table = table.BaseTable)
                if (string.Equals(table.Name, baseName, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(className, baseName, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose() => Database.Dispose();
    }
}

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
    /// <summary>A piping spec: a parts repository opened from a project's spec file.</summary>
    public class PipePartSpecification : PartsRepository
    {
        public PipePartSpecification(string path) : base(path) { }
// Stand-in for the host's parts repository API (Autodesk.ProcessPower.PartsRepository): a saved catalog
// (.pcat) is a plant SQLite database, read through the PnPDatabase stand-in. A part size is an
// EngineeringItems row (its class in PnPBase, further columns in its class table when there is one);
// its ports are Port rows joined through PartPort (Part, Port). The columns named here are the ones
// the add-in reads: SizeRecordId (the size GUID), PartFamilyId, PartFamilyLongDesc, PartSizeLongDesc,
// ContentGeometryDomain, ContentGeometryTemplate, ContentGeometryParamDefinition, LengthUnit,
// NominalDiameter, NominalUnit; a port's PortName, EndType, NominalDiameter, NominalUnit.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace Autodesk.ProcessPower.PartsRepository
{
    /// <summary>Length units of generated content: inch or millimetre (Metric is millimetre).</summary>
    public enum Units { Inch = 1, Millimeter = 2, Metric = Millimeter }

    /// <summary>A nominal size: a value and its unit ("in" or "mm"); sizes of either unit compare in millimetres.</summary>
    public sealed class NominalDiameter : IComparable<NominalDiameter>
    {
        public NominalDiameter() : this(0, "") { }
        public NominalDiameter(double value, string units) { Value = value; Units = units ?? ""; }
        public double Value { get; set; }
        public string Units { get; set; }

        internal double Millimetres => Units.Trim().ToLowerInvariant() is "in" or "inch" or "inches" or "\"" ? Value * 25.4 : Value;

        public int CompareTo(NominalDiameter? other)
        {
            if (other is null) return 1;
            double a = Millimetres, b = other.Millimetres;
            return Math.Abs(a - b) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b))) ? 0 : a.CompareTo(b);
        }

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture) + " " + Units;

        internal static NominalDiameter From(IReadOnlyDictionary<string, object?> values) =>
            new NominalDiameter(values.TryGetValue("NominalDiameter", out var nd) && nd != null && double.TryParse(Convert.ToString(nd, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
                values.TryGetValue("NominalUnit", out var unit) ? Convert.ToString(unit, CultureInfo.InvariantCulture) ?? "" : "");
    }

    /// <summary>The content that draws a part: its domain ("P3D" script, "BLK" block), template name and parameter definition.</summary>
    public sealed class PartGeometry
    {
        internal PartGeometry(string domain, string name, string definition) { Domain = domain; Name = name; Definition = definition; }
        public string Domain { get; }
        public string Name { get; }
        public string Definition { get; }
    }

    /// <summary>The catalog a part was read from.</summary>
    public sealed class PartRepository
    {
        internal PartRepository(string name, string path) { Name = name; FilePath = path; }
        public string Name { get; }
        public string FilePath { get; }
    }

    /// <summary>A property bag read from a catalog row; names keep the row's column order.</summary>
    public abstract class RepositoryRecord
    {
        private protected readonly Dictionary<string, object?> Values;
        private readonly List<string> _names;

        private protected RepositoryRecord(IEnumerable<KeyValuePair<string, object?>> values)
        {
            Values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            _names = new List<string>();
            foreach (var pair in values) { if (!Values.ContainsKey(pair.Key)) _names.Add(pair.Key); Values[pair.Key] = pair.Value; }
        }

        public StringCollection PropertyNames { get { var names = new StringCollection(); names.AddRange(_names.ToArray()); return names; } }

        /// <summary>The saved value, or null for an empty or absent column.</summary>
        public object? this[string name] => Values.TryGetValue(name, out var value) ? value : null;

        private protected string Text(string name) => Convert.ToString(this[name], CultureInfo.InvariantCulture) ?? "";
    }

    public class Port : RepositoryRecord
    {
        internal Port(IEnumerable<KeyValuePair<string, object?>> values) : base(values) { }
        public string Name => Text("PortName");
        public string EndCondition => Text("EndType");
        public NominalDiameter NominalDiameter => NominalDiameter.From(Values);
    }

    public class Part : RepositoryRecord
    {
        internal Part(IEnumerable<KeyValuePair<string, object?>> values, IList<Port> ports, PartRepository repository) : base(values)
        {
            Ports = ports; Repository = repository;
        }

        public string PartType => Text("PnPClassName");
        public string PartGuid => Text("SizeRecordId");
        public string PartFamilyID => Text("PartFamilyId");
        public int PartId => Convert.ToInt32(this["PnPID"] ?? 0, CultureInfo.InvariantCulture);
        public string LinearUnit => Text("LengthUnit");
        public string Version => Text("Version");
        public NominalDiameter NominalDiameter => NominalDiameter.From(Values);
        public PartGeometry Geometry => new PartGeometry(Text("ContentGeometryDomain"), Text("ContentGeometryTemplate"), Text("ContentGeometryParamDefinition"));
        public IList<Port> Ports { get; }
        public PartRepository Repository { get; }
    }
}
