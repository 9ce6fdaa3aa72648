// Stand-in for the host's plant 3D object API (Autodesk.ProcessPower.PnP3dObjects): spec parts read
// from the current project's spec files, their symbols, and the inline assets (fittings, valves,
// instruments) placed from them. An asset's ports come from its symbol: a spec part with n ports
// (ConnectionPortCount, 1 to 4, else 2) of length L (its Length, else 100) has S1 at -L/2 on its X
// axis facing -X, S2 at +L/2 facing +X, S3 at +L/2 on Y facing +Y and S4 at -L/2 on Y facing -Y
// (a one-port part has S1 at its origin facing -X); every port has the part's nominal size.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    /// <summary>The drawing units a symbol is made in.</summary>
    public enum Units { Inch = 1, Millimeter = 2 }

    /// <summary>Thrown when a spec, a part type or a part cannot be used.</summary>
    public class InvalidSpecPartException : Exception
    {
        public InvalidSpecPartException(string message) : base(message) { }
    }

    /// <summary>The size of one port of a part.</summary>
    public class PortSizeProperties
    {
        public PortSizeProperties(NominalDiameter nominalDiameter) { NominalDiameter = nominalDiameter; }
        public NominalDiameter NominalDiameter { get; }
    }

    /// <summary>A placed part's spec, class, size record GUID, values and port sizes.</summary>
    public class PartSizeProperties
    {
        public string Spec { get; set; } = "";
        public string Type { get; set; } = "";
        public string PartGuid { get; set; } = "";
        /// <summary>The part's nominal size, used for every port not listed in PortSizes.</summary>
        public NominalDiameter NominalDiameter { get; set; } = new NominalDiameter("in", 0);
        public Dictionary<string, NominalDiameter> PortSizes { get; } = new Dictionary<string, NominalDiameter>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PortSizeProperties Port(string portName) =>
            new PortSizeProperties(PortSizes.TryGetValue(portName, out var size) ? size : NominalDiameter);

        public object? PropValue(string name) => Values.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>The spec files of the current project: the SPEC rows of the Piping part's PnPDrawings.</summary>
    internal static class ProjectSpecFiles
    {
        public static string? Find(string specName)
        {
            var project = PlantApplication.CurrentProject;
            var piping = project?.ProjectParts["Piping"];
            if (piping == null) return null;
            var db = piping.DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains("PnPDrawings")) return null;
            foreach (var row in db.Tables["PnPDrawings"].Select("PnPType='SPEC'"))
            {
                var relative = Convert.ToString(row["PnPRelativePath"], CultureInfo.InvariantCulture) ?? "";
                if (!string.Equals(Path.GetFileNameWithoutExtension(relative.Replace('\\', Path.DirectorySeparatorChar)), specName, StringComparison.OrdinalIgnoreCase)) continue;
                // The registered .pspx names the spec; its parts are in the .pspc beside it.
                var path = Path.ChangeExtension(Path.Combine(project!.ProjectFolderPath, relative.Replace('\\', Path.DirectorySeparatorChar)), ".pspc");
                if (File.Exists(path)) return path;
            }
            return null;
        }

        private static readonly Dictionary<string, PartsRepository.PartsRepository> Open = new Dictionary<string, PartsRepository.PartsRepository>(StringComparer.OrdinalIgnoreCase);

        public static PartsRepository.PartsRepository? Repository(string specName)
        {
            var path = Find(specName);
            if (path == null) return null;
            lock (Open)
            {
                if (!Open.TryGetValue(path, out var repository))
                    Open[path] = repository = new PartsRepository.Specification.PipePartSpecification(path);
                return repository;
            }
        }
    }

    /// <summary>A part of a spec, with its values and the geometry of its ports.</summary>
    public class SpecPart
    {
        private Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SpecPart() { }
        internal SpecPart(string spec, IReadOnlyDictionary<string, string> values)
        {
            Spec = spec;
            foreach (var pair in values) _values[pair.Key] = pair.Value;
        }

        public string Spec { get; private set; } = "";
        public string Type => Value("PnPClassName");
        public string PartGuid => Value("SizeRecordId").Length > 0 ? Value("SizeRecordId") : Value("PartSizeRecordId");
        internal IReadOnlyDictionary<string, string> Values => _values;
        private string Value(string name) => _values.TryGetValue(name, out var v) ? v : "";

        public void AssignFrom(SpecPart other)
        {
            Spec = other.Spec;
            _values = new Dictionary<string, string>(other._values, StringComparer.OrdinalIgnoreCase);
        }

        public object? PropValue(string name) =>
            _values.TryGetValue(name, out var value) ? value : throw new InvalidSpecPartException("The part has no property " + name + ".");

        internal NominalDiameter NominalDiameter =>
            double.TryParse(Value("NominalDiameter"), NumberStyles.Float, CultureInfo.InvariantCulture, out var nd)
                ? new NominalDiameter(Value("NominalUnit").Length == 0 ? "in" : NominalDiameter.Canonical(Value("NominalUnit")), nd)
                : new NominalDiameter("in", 0);

        public PortSizeProperties Port(string portName) => new PortSizeProperties(NominalDiameter);

        /// <summary>The ports in the part's own coordinates: name, point, direction.</summary>
        internal IReadOnlyList<(string Name, Point3d Point, Vector3d Direction)> PortDefinitions
        {
            get
            {
                int count = int.TryParse(Value("ConnectionPortCount"), out var n) && n >= 1 && n <= 4 ? n : 2;
                double half = (double.TryParse(Value("Length"), NumberStyles.Float, CultureInfo.InvariantCulture, out var length) && length > 0 ? length : 100) / 2;
                if (count == 1) return new[] { ("S1", Point3d.Origin, -Vector3d.XAxis) };
                var all = new[]
                {
                    ("S1", new Point3d(-half, 0, 0), -Vector3d.XAxis),
                    ("S2", new Point3d(half, 0, 0), Vector3d.XAxis),
                    ("S3", new Point3d(0, half, 0), Vector3d.YAxis),
                    ("S4", new Point3d(0, -half, 0), -Vector3d.YAxis)
                };
                return all.Take(count).ToArray();
            }
        }

        internal PartSizeProperties SizeProperties()
        {
            var properties = new PartSizeProperties { Spec = Spec, Type = Type, PartGuid = PartGuid, NominalDiameter = NominalDiameter };
            foreach (var pair in _values) properties.Values[pair.Key] = pair.Value;
            return properties;
        }
    }

    /// <summary>The parts a spec query returned.</summary>
    public class SpecPartReader
    {
        private readonly IReadOnlyList<SpecPart> _parts;
        private int _index = -1;
        internal SpecPartReader(IReadOnlyList<SpecPart> parts) { _parts = parts; }
        public bool Next() => ++_index < _parts.Count;
        public SpecPart Current => _index >= 0 && _index < _parts.Count ? _parts[_index] : throw new InvalidSpecPartException("No current part.");
    }

    /// <summary>Queries the current project's specs.</summary>
    public class SpecManager
    {
        private SpecManager() { }

        /// <summary>The spec manager of the current project; null when no project is open.</summary>
        public static SpecManager? GetSpecManager() => PlantApplication.CurrentProject == null ? null : new SpecManager();

        private static PartsRepository.PartsRepository Spec(string spec) =>
            ProjectSpecFiles.Repository(spec) ?? throw new InvalidSpecPartException("Spec " + spec + " is not in the project.");

        public bool HasType(string spec, string partType)
        {
            var repository = Spec(spec);
            return repository.Parts.Any(p => repository.IsKindOf(p.PartType, partType));
        }

        /// <summary>The parts of a class (or a class derived from it) whose named values equal the given ones.</summary>
        public SpecPartReader SelectParts(string spec, string partType, StringCollection propertyNames, StringCollection propertyValues)
        {
            var repository = Spec(spec);
            var matches = repository.Parts
                .Where(p => repository.IsKindOf(p.PartType, partType))
                .Where(p => Enumerable.Range(0, propertyNames.Count).All(i =>
                    p.Values.TryGetValue(propertyNames[i] ?? "", out var actual) && SameValue(actual, propertyValues[i] ?? "")))
                .Select(p => new SpecPart(repository.Name, p.Values))
                .ToList();
            return new SpecPartReader(matches);
        }

        private static bool SameValue(string actual, string expected) =>
            double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) &&
            double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out var b)
                ? Math.Abs(a - b) < 1e-9
                : string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A part's symbol in a drawing: the definitions of its ports.</summary>
    public class PartSymbol : DBObject
    {
        /// <summary>"name;x,y,z;dx,dy,dz" per port, joined by '|'.</summary>
        public string PortDefinitions { get => Get(""); set => Set(value); }

        internal IEnumerable<(string Name, Point3d Point, Vector3d Direction)> Read()
        {
            foreach (var item in PortDefinitions.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = item.Split(';');
                var p = fields[1].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                var d = fields[2].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                yield return (fields[0], new Point3d(p[0], p[1], p[2]), new Vector3d(d[0], d[1], d[2]));
            }
        }
    }

    /// <summary>Makes the symbols of spec parts.</summary>
    public class ContentManager
    {
        private ContentManager() { }
        public static ContentManager GetContentManager() => new ContentManager();

        /// <summary>Adds the part's symbol (its port definitions) to the database and returns its id.</summary>
        public ObjectId GetSymbol(SpecPart part, Database? database, Units units)
        {
            if (database == null) return ObjectId.Null;
            string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
            var symbol = new PartSymbol
            {
                PortDefinitions = string.Join("|", part.PortDefinitions.Select(d =>
                    $"{d.Name};{F(d.Point.X)},{F(d.Point.Y)},{F(d.Point.Z)};{F(d.Direction.X)},{F(d.Direction.Y)},{F(d.Direction.Z)}"))
            };
            database.Add(symbol, ObjectId.Null);
            return symbol.ObjectId;
        }
    }

    /// <summary>An inline part (fitting, valve, instrument): a symbol placed at a position with an orientation.</summary>
    public class PipeInlineAsset : Part, IDisposable
    {
        public ObjectId SymbolId { get => Get(ObjectId.Null); set => Set(value); }
        public Point3d Position { get => Get(Point3d.Origin); set => Set(value); }
        public Vector3d XAxis { get => Get(Vector3d.XAxis); private set => Set(value); }
        public Vector3d ZAxis { get => Get(Vector3d.ZAxis); private set => Set(value); }

        public void SetOrientation(Vector3d xAxis, Vector3d zAxis)
        {
            XAxis = xAxis.GetNormal();
            ZAxis = zAxis.GetNormal();
        }

        /// <summary>The symbol's ports, placed by the asset's position and axes.</summary>
        protected override IEnumerable<Port> Ports()
        {
            if (!(SymbolId.IsValid && SymbolId.Target is PartSymbol symbol)) yield break;
            var x = XAxis; var z = ZAxis; var y = z.CrossProduct(x);
            foreach (var (name, point, direction) in symbol.Read())
                yield return new Port(name,
                    Position + x * point.X + y * point.Y + z * point.Z,
                    x * direction.X + y * direction.Y + z * direction.Z);
        }

        public void Dispose() { }
    }

    /// <summary>Plant equipment; the stand-in gives it no nozzles.</summary>
    public class Equipment : Part
    {
        protected override IEnumerable<Port> Ports() => Enumerable.Empty<Port>();
    }
}
