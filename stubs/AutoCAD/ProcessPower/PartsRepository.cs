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

        /// <summary>013's form: the unit first.</summary>
        public NominalDiameter(string units, double value) : this(value, units) { }

        /// <summary>Equal when CompareTo finds the same size.</summary>
        public override bool Equals(object? obj) => obj is NominalDiameter other && CompareTo(other) == 0;
        public override int GetHashCode() => Math.Round(Millimetres, 6).GetHashCode();

        /// <summary>True for the empty size a failed conversion gives.</summary>
        public bool IsNull { get; private set; }

        /// <summary>Parses "2 in", "2\"", "50mm" or "50 mm"; a number alone is read in inches.</summary>
        public static NominalDiameter FromDisplayString(NominalDiameterMap? map, string text)
        {
            var trimmed = (text ?? "").Trim();
            int end = 0;
            while (end < trimmed.Length && (char.IsDigit(trimmed[end]) || trimmed[end] == '.')) end++;
            if (end == 0 || !double.TryParse(trimmed.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new FormatException("Not a nominal diameter: " + text);
            var unit = trimmed.Substring(end).Trim();
            return new NominalDiameter(value, unit.Length == 0 || unit == "\"" ? "in" : unit);
        }

        public string ToDisplayString(NominalDiameterMap? map) =>
            Value.ToString("0.########", CultureInfo.InvariantCulture) + (Units.Trim().ToLowerInvariant() is "in" or "inch" or "inches" ? "\"" : " " + Units);

        /// <summary>The same size in the other unit system, by the map; IsNull when the map has no such size.</summary>
        public NominalDiameter GetAlternativeND(NominalDiameterMap map) =>
            map.Alternative(this) ?? new NominalDiameter(0, Units) { IsNull = true };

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

        private DataObjects.PnPDatabase? _database;
        /// <summary>The catalog's database.</summary>
        public DataObjects.PnPDatabase Database => _database ??= new DataObjects.PnPDatabase(FilePath);

        /// <summary>The sizes of a family of the class (or a class derived from it) at a nominal size.</summary>
        public Catalog.PartCursor SelectPartByFamilyGuidNominalDiameter(string partType, string familyGuid, NominalDiameter size)
        {
            using var catalog = Catalog.PipePartCatalog.OpenCatalog(FilePath);
            var parts = new List<Part>();
            using (var cursor = catalog.SelectPartsByFamilyGuid(partType, familyGuid))
                for (var part = cursor.NextPart(); part != null; part = cursor.NextPart())
                    if (part.NominalDiameter.Equals(size) && Database.Tables.Contains(part.PartType) && Database.Tables[part.PartType].IsKindOf(partType))
                        parts.Add(part);
            return new Catalog.PartCursor(parts);
        }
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
