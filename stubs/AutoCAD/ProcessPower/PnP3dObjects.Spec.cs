// Stand-in for the host's plant 3D object API (Autodesk.ProcessPower.PnP3dObjects): the current
// project's spec files (the SPEC rows of the Piping part's PnPDrawings; a registered .pspx keeps its
// part sizes in the .pspc beside it), the reader of a spec query, and the error a spec lookup gives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    public class InvalidSpecPartException : Exception
    {
        public InvalidSpecPartException(string message) : base(message) { }
    }

    /// <summary>The parts a spec query returned.</summary>
    public class SpecPartReader : IDisposable
    {
        private readonly IReadOnlyList<PartSizeProperties> _parts;
        private int _index = -1;
        internal SpecPartReader(IReadOnlyList<PartSizeProperties> parts) { _parts = parts; }
        public bool Next() => ++_index < _parts.Count;
        public PartSizeProperties Current => _index >= 0 && _index < _parts.Count ? _parts[_index] : throw new InvalidSpecPartException("No current part.");
        public void Dispose() { }
    }

    internal static class ProjectSpecFiles
    {
        private static readonly Dictionary<string, PartsRepository.PartsRepository> Open = new Dictionary<string, PartsRepository.PartsRepository>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The .pspc of the project spec of that name; null when the project has none.</summary>
        public static string? Find(string specName)
        {
            var project = PlantApplication.CurrentProject;
            var piping = project?.ProjectParts["Piping"];
            if (piping == null) return null;
            var db = piping.DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains("PnPDrawings") || !db.Tables["PnPDrawings"].AllColumns.Any(c => c.Name == "PnPType")) return null;
            foreach (var row in db.Tables["PnPDrawings"].Select("PnPType='SPEC'"))
            {
                var relative = (Convert.ToString(row["PnPRelativePath"], CultureInfo.InvariantCulture) ?? "").Replace('\\', Path.DirectorySeparatorChar);
                if (!string.Equals(Path.GetFileNameWithoutExtension(relative), specName, StringComparison.OrdinalIgnoreCase)) continue;
                var path = Path.ChangeExtension(Path.Combine(project!.ProjectFolderPath, relative), ".pspc");
                if (File.Exists(path)) return path;
            }
            return null;
        }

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

        /// <summary>A spec part size as the spec manager holds it: its values, ports and identity, in its spec.</summary>
        public static PartSizeProperties SizeOf(PartsRepository.Part part, string spec)
        {
            var size = new NonSpecPart
            {
                Type = part.PartType, Domain = part.Geometry.Domain, Name = part.Geometry.Name, Definition = part.Geometry.Definition,
                PartGuid = part.PartGuid, PartId = part.PartId, LinearUnit = part.LinearUnit, Spec = spec,
                NominalDiameter = new NominalDiameter(part.NominalDiameter.Value, part.NominalDiameter.Units)
            };
            foreach (string? name in part.PropertyNames) if (name != null) size.AddPropValue(name, part[name]);
            if (size.PropValue("Spec") == null && !part.PropertyNames.Contains("Spec")) size.AddPropValue("Spec", spec);
            foreach (var port in part.Ports)
            {
                var copy = new NonSpecPort { Name = port.Name, EndCondition = port.EndCondition, NominalDiameter = new NominalDiameter(port.NominalDiameter.Value, port.NominalDiameter.Units) };
                foreach (string? name in port.PropertyNames) if (name != null) copy.AddPropValue(name, port[name]);
                size.AddPort(copy);
            }
            return size;
        }
    }
}

namespace Autodesk.ProcessPower.AcPp3dObjectsUtils
{
    using Autodesk.AutoCAD.DatabaseServices;

    /// <summary>Opens a plant entity for change; the stand-in's entities need no lock, so it checks the id only.</summary>
    public class LockEntity
    {
        public LockEntity(ObjectId id, bool forWrite, bool lockConnections, bool lockRelations)
        {
            if (id.IsNull || !id.IsValid) throw new ArgumentException("The entity is not in the drawing.");
        }
    }
}
