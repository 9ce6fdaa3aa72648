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

namespace Autodesk.ProcessPower.PnP3dObjects
{
    using Autodesk.ProcessPower.PartsRepository;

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

        /// <summary>
        /// Loads a spec of the current project (its .pspc part sizes) on first use; a spec already
        /// loaded, or one the project does not have, is left as it is.
        /// </summary>
        private void EnsureLoaded(string specName)
        {
            var repository = ProjectSpecFiles.Repository(specName);
            lock (_parts)
            {
                bool held = _parts.Any(p => string.Equals(p.Spec, specName, StringComparison.OrdinalIgnoreCase));
                if (repository == null)
                {
                    if (held) return;
                    throw new InvalidSpecPartException("Spec " + specName + " is not in the project.");
                }
                // A spec of the same name from another project (or added by hand) gives way to this project's file.
                if (_loadedFrom.TryGetValue(specName, out var path) && path == repository.FilePath && held) return;
                _parts.RemoveAll(p => string.Equals(p.Spec, specName, StringComparison.OrdinalIgnoreCase));
                foreach (var part in repository.Parts) _parts.Add(ProjectSpecFiles.SizeOf(part, repository.Name));
                _loadedFrom[specName] = repository.FilePath;
            }
        }

        private readonly Dictionary<string, string> _loadedFrom = new(StringComparer.OrdinalIgnoreCase);

        private bool IsKindOf(string specName, string className, string baseName)
        {
            var repository = ProjectSpecFiles.Repository(specName);
            return string.Equals(className, baseName, StringComparison.OrdinalIgnoreCase)
                || (repository != null && repository.Database.Tables.Contains(className) && repository.Database.Tables[className].IsKindOf(baseName));
        }

        /// <summary>Whether the spec has a part of the class or of a class derived from it.</summary>
        public bool HasType(string specName, string partType)
        {
            EnsureLoaded(specName);
            lock (_parts)
                return _parts.Any(p => string.Equals(p.Spec, specName, StringComparison.OrdinalIgnoreCase) && IsKindOf(specName, p.Type, partType));
        }

        /// <summary>The parts of the class (or a derived class) whose named properties have the given values (numbers compare as numbers).</summary>
        public SpecPartReader SelectParts(string specName, string partType, System.Collections.Specialized.StringCollection propertyNames, System.Collections.Specialized.StringCollection propertyValues)
        {
            EnsureLoaded(specName);
            static bool Same(object? actual, string expected) =>
                double.TryParse(Convert.ToString(actual, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a) &&
                double.TryParse(expected, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b)
                    ? Math.Abs(a - b) < 1e-9
                    : string.Equals(Convert.ToString(actual, System.Globalization.CultureInfo.InvariantCulture)?.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
            lock (_parts)
                return new SpecPartReader(_parts.Where(p => string.Equals(p.Spec, specName, StringComparison.OrdinalIgnoreCase) && IsKindOf(specName, p.Type, partType)
                    && Enumerable.Range(0, propertyNames.Count).All(i => p.PropValue(propertyNames[i] ?? "") is { } value && Same(value, propertyValues[i] ?? ""))).ToList());
        }

        public PartsReader SelectParts(string specName, string nativeClass)
        {
            EnsureLoaded(specName);
            lock (_parts)
                return new PartsReader(_parts.Where(p => p.Spec == specName && p.Type == nativeClass).ToList());
        }
    }
}
