// Stand-in for the host's parts repository API (Autodesk.ProcessPower.PartsRepository): a project
// spec opened as a repository (its .pspc, read as PipePartCatalog reads a catalog), and the table
// that maps nominal sizes between inch and millimetre ("inch,mm" lines).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PartsRepository.Catalog;

namespace Autodesk.ProcessPower.PartsRepository
{
    public class PartsRepository : IDisposable
    {
        private List<Part>? _parts;

        public PartsRepository(string path)
        {
            FilePath = path;
            Database = new PnPDatabase(path);
        }

        public string FilePath { get; }
        public string Name => Path.GetFileNameWithoutExtension(FilePath);
        public PnPDatabase Database { get; }

        internal IReadOnlyList<Part> Parts
        {
            get
            {
                if (_parts == null)
                    using (var catalog = PipePartCatalog.OpenCatalog(FilePath)) _parts = catalog.AllParts();
                return _parts;
            }
        }

        public Part? FindPart(Guid sizeRecordId) => Parts.FirstOrDefault(p => Guid.TryParse(p.PartGuid, out var g) && g == sizeRecordId);
        public Part? FindPart(int partId) => Parts.FirstOrDefault(p => p.PartId == partId);

        public void Dispose() => Database.Dispose();
    }

    public class NominalDiameterMap
    {
        private readonly List<(double Inch, double Millimeter)> _pairs = new List<(double, double)>();
        public NominalDiameterMap() { }

        /// <summary>Reads "inch,mm" lines; a header or malformed line is skipped.</summary>
        public NominalDiameterMap(string path)
        {
            foreach (var line in File.ReadAllLines(path))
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
            bool inch = size.Units.Trim().ToLowerInvariant() is "in" or "inch" or "inches" or "\"";
            foreach (var (i, mm) in _pairs)
            {
                if (inch && Math.Abs(i - size.Value) < 1e-9) return new NominalDiameter(mm, "mm");
                if (!inch && Math.Abs(mm - size.Value) < 1e-9) return new NominalDiameter(i, "in");
            }
            return null;
        }
    }
}

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
    /// <summary>A piping spec: a parts repository opened from a project's spec file.</summary>
    public class PipePartSpecification : PartsRepository
    {
        public PipePartSpecification(string path) : base(path) { }
    }
}
