// Stand-in for the host's API: the plant parts repository (Autodesk.ProcessPower.PartsRepository).
// A spec part is a named size of a spec (its class, identity, definition "KEY=value,..." and its
// ports); the spec manager holds the parts of the specs the session has loaded, and a placed plant
// part carries the size it was placed from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    using Autodesk.ProcessPower.PartsRepository;

    /// <summary>A nominal size with its unit ("mm", "in").</summary>
    public sealed class NominalDiameter
    {
        public NominalDiameter(double value, string units) { Value = value; Units = units; }
        public double Value { get; }
        public string Units { get; }
    }

    /// <summary>One connection port of a spec part.</summary>
    public sealed class SpecPort
    {
        private readonly Dictionary<string, object?> _properties;
        public SpecPort(NominalDiameter nominalDiameter, string endCondition, IDictionary<string, object?>? properties = null)
        {
            NominalDiameter = nominalDiameter; EndCondition = endCondition;
            _properties = new Dictionary<string, object?>(properties ?? new Dictionary<string, object?>(), StringComparer.OrdinalIgnoreCase);
        }
        public NominalDiameter NominalDiameter { get; }
        public string EndCondition { get; }
        public ArrayList PropNames => new ArrayList(_properties.Keys.ToArray());
        public object? PropValue(string name) => _properties.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>The size properties of a spec part or of a placed part.</summary>
    public class PartSizeProperties
    {
        private Dictionary<string, SpecPort> _ports = new(StringComparer.Ordinal);
        private List<string> _portOrder = new();
        private Dictionary<string, object?> _properties = new(StringComparer.OrdinalIgnoreCase);

        public string Spec { get; set; } = "";
        /// <summary>The native class: Pipe, Coupling, Elbow, Reducer, Tee...</summary>
        public string Type { get; set; } = "";
        public int PartId { get; set; }
        public string PartGuid { get; set; } = "";
        public string Name { get; set; } = "";
        public string Definition { get; set; } = "";
        public Units LinearUnit { get; set; } = Units.MM;

        public void AddPort(string name, SpecPort port) { if (!_ports.ContainsKey(name)) _portOrder.Add(name); _ports[name] = port; }
        public ArrayList PortNames => new ArrayList(_portOrder.ToArray());
        public SpecPort Port(string name) => _ports.TryGetValue(name, out var port) ? port : throw new ArgumentException("No port " + name);

        public void SetPropValue(string name, object? value) => _properties[name] = value;
        public ArrayList PropNames => new ArrayList(_properties.Keys.ToArray());
        public object? PropValue(string name) => _properties.TryGetValue(name, out var value) ? value : null;

        /// <summary>Copies every property, port and identity of <paramref name="source"/>.</summary>
        public void AssignFrom(PartSizeProperties source)
        {
            Spec = source.Spec; Type = source.Type; PartId = source.PartId; PartGuid = source.PartGuid; Name = source.Name;
            Definition = source.Definition; LinearUnit = source.LinearUnit;
            _ports = new Dictionary<string, SpecPort>(source._ports, StringComparer.Ordinal);
            _portOrder = new List<string>(source._portOrder);
            _properties = new Dictionary<string, object?>(source._properties, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>A spec part that the caller owns and disposes.</summary>
    public class SpecPart : PartSizeProperties, IDisposable
    {
        public void Dispose() { }
    }

}

namespace Autodesk.ProcessPower.PartsRepository
{
    using Autodesk.ProcessPower.PnP3dObjects;

    public enum Units { MM, Inch }

    /// <summary>Walks the parts of one class of a spec.</summary>
    public sealed class PartsReader : IDisposable
    {
        private readonly IReadOnlyList<PartSizeProperties> _parts;
        private int _index = -1;
        internal PartsReader(IReadOnlyList<PartSizeProperties> parts) { _parts = parts; }
        public bool Next() => ++_index < _parts.Count;
        public PartSizeProperties Current => _index >= 0 && _index < _parts.Count ? _parts[_index] : throw new InvalidOperationException("No current part.");
        public void Dispose() { }
    }

    /// <summary>The specs loaded in this session and their parts.</summary>
    public sealed class SpecManager
    {
        private static readonly SpecManager Instance = new();
        private readonly List<PartSizeProperties> _parts = new();
        public static SpecManager GetSpecManager() => Instance;

        /// <summary>Loads a part into its spec (the stand-in's way to hold a spec sheet's content).</summary>
        public void AddPart(PartSizeProperties part) { lock (_parts) _parts.Add(part); }
        public void Clear() { lock (_parts) _parts.Clear(); }

        public PartsReader SelectParts(string specName, string nativeClass)
        {
            lock (_parts)
                return new PartsReader(_parts.Where(p => p.Spec == specName && p.Type == nativeClass).ToList());
        }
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
