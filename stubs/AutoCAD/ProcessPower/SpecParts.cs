// Stand-in for the host's API: spec parts (a part size of a spec, owned and disposed by its reader,
// with its typed linear unit and spec ports) and the spec manager that holds the part sizes of the
// specs the session has loaded. A placed plant part carries the size it was placed from.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    using Autodesk.ProcessPower.PartsRepository;

    /// <summary>One connection port of a spec part (a copy of the size's port).</summary>
    public sealed class SpecPort
    {
        private readonly NonSpecPort _port;
        internal SpecPort(NonSpecPort port) { _port = port; }
        public NominalDiameter NominalDiameter => _port.NominalDiameter;
        public string EndCondition => _port.EndCondition;
        public List<string> PropNames => _port.PropNames;
        public object? PropValue(string name) => _port.PropValue(name);
    }

    /// <summary>A part size read into an owned copy (AssignFrom).</summary>
    public class SpecPart : PartSizeProperties
    {
        /// <summary>The size's linear unit: inch for "in", else millimetre.</summary>
        public new Units LinearUnit => base.LinearUnit.Trim().ToLowerInvariant() is "in" or "inch" ? Units.Inch : Units.Millimeter;

        public new SpecPort Port(string name) => new SpecPort(base.Port(name));

        /// <summary>Copies every property, port and identity of <paramref name="source"/>.</summary>
        public void AssignFrom(PartSizeProperties source)
        {
            Type = source.Type; Domain = source.Domain; Name = source.Name; Definition = source.Definition; PartGuid = source.PartGuid;
            PartId = source.PartId; base.LinearUnit = ((PartSizeProperties)source).LinearUnit; Spec = source.Spec;
            NominalDiameter = new NominalDiameter(source.NominalDiameter.Value, source.NominalDiameter.Units);
            Values.Clear(); Names.Clear(); Ports.Clear();
            foreach (var name in source.PropNames) { Names.Add(name); Values[name] = source.PropValue(name); }
            foreach (var name in source.PortNames) Ports.Add(source.Port(name));
        }
    }
}

namespace Autodesk.ProcessPower.PartsRepository
{
    using Autodesk.ProcessPower.PnP3dObjects;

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

    /// <summary>The specs loaded in this session and their part sizes (Spec and Type name a size's spec and class).</summary>
    public sealed class SpecManager
    {
        private static readonly SpecManager Instance = new();
        private readonly List<PartSizeProperties> _parts = new();
        public static SpecManager GetSpecManager() => Instance;

        /// <summary>Loads a part size into its spec (the stand-in's way to hold a spec sheet's content).</summary>
        public void AddPart(PartSizeProperties part) { lock (_parts) _parts.Add(part); }
        public void Clear() { lock (_parts) _parts.Clear(); }

        public PartsReader SelectParts(string specName, string nativeClass)
        {
            lock (_parts)
                return new PartsReader(_parts.Where(p => p.Spec == specName && p.Type == nativeClass).ToList());
        }
    }
}
