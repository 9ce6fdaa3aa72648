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
    }
}
