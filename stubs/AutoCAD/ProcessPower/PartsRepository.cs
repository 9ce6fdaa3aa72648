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
    }
}
