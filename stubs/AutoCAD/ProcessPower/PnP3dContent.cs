// Stand-in for the host's plant 3D content API (Autodesk.ProcessPower.PnP3dObjects): part size
// properties (a property bag with ports), detached non-spec parts, the content manager that draws a
// part's symbol, inline assets placed from a symbol, the symbol's static ports (kept in the block's
// XData) and the adder that links a placed asset to a new row of the piping project.
// The stand-in content draws every "P3D" part as a straight body along +X: L (or Length) from the
// part's parameter definition is its length, D (or D1, OD) its diameter, else the nominal diameter;
// both in the part's LinearUnit ("mm" or "in"). Its first port lies at the origin facing -X, the
// second at (L,0,0) facing +X, any further one at (L/2,0,D/2) facing +Z.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PartsRepository;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    /// <summary>A part size's properties (names in the order added) and its ports.</summary>
    public class PartSizeProperties : IDisposable
    {
        private protected readonly Dictionary<string, object?> Values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        private protected readonly List<string> Names = new List<string>();
        private protected readonly List<NonSpecPort> Ports = new List<NonSpecPort>();

        public string Type { get; set; } = "";
        public string Domain { get; set; } = "";
        public string Name { get; set; } = "";
        public string Definition { get; set; } = "";
        public string PartGuid { get; set; } = "";
        public int PartId { get; set; }
        public string LinearUnit { get; set; } = "";
        public string Spec { get; set; } = "";
        public NominalDiameter NominalDiameter { get; set; } = new NominalDiameter();

        public List<string> PropNames => Names.ToList();
        public object? PropValue(string name) => Values.TryGetValue(name, out var value) ? value : null;
        public List<string> PortNames => Ports.Select(p => p.Name).ToList();

        /// <summary>A copy of the named port's properties.</summary>
        public NonSpecPort Port(string name) =>
            (Ports.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("The part has no port " + name + ".")).Copy();

        public void Dispose() { }
    }

    /// <summary>A part size detached from its catalog: its properties and ports can be changed freely.</summary>
    public class NonSpecPart : PartSizeProperties
    {
        public void AddPropValue(string name, object? value)
        {
            if (Values.ContainsKey(name)) throw new ArgumentException("The part already has property " + name + ".");
            Names.Add(name); Values[name] = value;
        }

        public void SetPropValue(string name, object? value)
        {
            if (!Values.ContainsKey(name)) throw new ArgumentException("The part has no property " + name + ".");
            Values[name] = value;
        }

        public void AddPort(NonSpecPort port) => Ports.Add(port.Copy());
    }

    public class NonSpecPort : IDisposable
    {
        private readonly Dictionary<string, object?> _values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        public string Name { get; set; } = "";
        public string EndCondition { get; set; } = "";
        public NominalDiameter NominalDiameter { get; set; } = new NominalDiameter();
        public List<string> PropNames => _values.Keys.ToList();
        public object? PropValue(string name) => _values.TryGetValue(name, out var value) ? value : null;
        public void AddPropValue(string name, object? value) => _values[name] = value;

        internal NonSpecPort Copy()
        {
            var copy = new NonSpecPort { Name = Name, EndCondition = EndCondition, NominalDiameter = new NominalDiameter(NominalDiameter.Value, NominalDiameter.Units) };
            foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
            return copy;
        }

        public void Dispose() { }
    }

    /// <summary>Draws a part's symbol block (see the top of this file for the stand-in content).</summary>
    public sealed class ContentManager
    {
        private static readonly ContentManager Instance = new ContentManager();
        private ContentManager() { }
        public static ContentManager GetContentManager() => Instance;

        /// <summary>Adds the part's symbol to database as an anonymous block, drawn in units; returns the block's id.</summary>
        public ObjectId GetSymbol(PartSizeProperties part, Database database, Units units)
        {
            if (!string.Equals(part.Domain, "P3D", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Only script (P3D) content is generated; block content is read from its family drawing.");
            var parameters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (part.Definition ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var split = pair.Split('=');
                if (split.Length == 2 && double.TryParse(split[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) parameters[split[0].Trim()] = value;
            }
            double partUnit = part.LinearUnit.Trim().ToLowerInvariant() switch
            {
                "mm" or "millimeter" or "millimeters" => 1,
                "in" or "inch" or "inches" => 25.4,
                _ => throw new InvalidOperationException("The part's linear unit is not mm or in.")
            };
            double scale = partUnit / (units == Units.Inch ? 25.4 : 1);
            double Parameter(params string[] names) { foreach (var name in names) if (parameters.TryGetValue(name, out var v)) return v; return double.NaN; }
            double length = Parameter("L", "Length") * scale;
            double diameter = Parameter("D", "D1", "OD") * scale;
            if (double.IsNaN(diameter)) diameter = part.NominalDiameter.Millimetres / (units == Units.Inch ? 25.4 : 1);
            if (!(length > 0) || !(diameter > 0)) throw new InvalidOperationException("The content definition gives no positive length (L) and diameter (D or nominal size).");

            using var transaction = database.TransactionManager.StartTransaction();
            var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
            int index = 0;
            while (table.Has("*U" + index.ToString(CultureInfo.InvariantCulture))) index++;
            var block = new BlockTableRecord { Name = "*U" + index.ToString(CultureInfo.InvariantCulture), Units = units == Units.Inch ? UnitsValue.Inches : UnitsValue.Millimeters };
            var id = table.Add(block);
            transaction.AddNewlyCreatedDBObject(block, true);
            var body = new Solid3d();
            body.CreateBox(length, diameter, diameter);
            body.TransformBy(Matrix3d.Displacement(new Vector3d(length / 2, 0, 0)));
            block.AppendEntity(body);
            transaction.AddNewlyCreatedDBObject(body, true);
            var ports = part.PortNames.Select((name, i) => i == 0 ? new Port(name, Point3d.Origin, -Vector3d.XAxis)
                : i == 1 ? new Port(name, new Point3d(length, 0, 0), Vector3d.XAxis)
                : new Port(name, new Point3d(length / 2, 0, diameter / 2), Vector3d.ZAxis));
            Db3dXData.Write(block, ports);
            transaction.Commit();
            return id;
        }
    }

    /// <summary>The plant data of a symbol block: its static ports, kept in the block's XData (app PnP3dPorts: a name, a world point and a direction per port).</summary>
    public sealed class Db3dXData : IDisposable
    {
        internal const string Application = "PnP3dPorts";
        private readonly ObjectId _id;

        public Db3dXData(ObjectId id, OpenMode mode) { _id = id; }

        public PortCollection GetBlockStaticPorts()
        {
            var ports = new PortCollection();
            var block = _id.GetObject(OpenMode.ForRead);
            var values = block.GetXDataForApplication(Application)?.AsArray() ?? Array.Empty<TypedValue>();
            for (int i = 1; i + 2 < values.Length; i += 3)
                ports.Add(new Port((string)values[i].Value!, (Point3d)values[i + 1].Value!, (Vector3d)values[i + 2].Value!));
            return ports;
        }

        internal static void Write(DBObject block, IEnumerable<Port> ports)
        {
            var buffer = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, Application));
            foreach (var port in ports)
            {
                buffer.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, port.Name));
                buffer.Add(new TypedValue(1011, port.Position));
                buffer.Add(new TypedValue(1013, port.Direction));
            }
            block.XData = buffer;
        }

        public void Dispose() { }
    }

    /// <summary>A plant part drawn by a symbol block, placed at Position with its X and Z axes.</summary>
    public abstract class InlineAsset : Part
    {
        public ObjectId SymbolId { get => Get(ObjectId.Null); set => Set(value); }
        public Point3d Position { get => Get(Point3d.Origin); set => Set(value); }
        public Vector3d XAxis => Get(Vector3d.XAxis, "OrientationX");
        public Vector3d ZAxis => Get(Vector3d.ZAxis, "OrientationZ");

        public void SetOrientation(Vector3d xAxis, Vector3d zAxis)
        {
            Set(xAxis.GetNormal(), "OrientationX");
            Set(zAxis.GetNormal(), "OrientationZ");
        }

        /// <summary>The symbol's coordinate system in the drawing.</summary>
        public Matrix3d Ecs => Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
            Position, XAxis, ZAxis.CrossProduct(XAxis).GetNormal(), ZAxis);

        protected override IEnumerable<Port> Ports()
        {
            if (SymbolId.IsNull) yield break;
            using var data = new Db3dXData(SymbolId, OpenMode.ForRead);
            var ecs = Ecs;
            foreach (var port in data.GetBlockStaticPorts())
                yield return new Port(port.Name, port.Position.TransformBy(ecs), port.Direction.TransformBy(ecs));
        }

        public double InsulationDiameter { get => Get(0.0); set => Set(value); }

        /// <summary>The native explosion: the symbol placed at the Ecs, then (when insulated) a Solid3d shell around it, then a point at the position.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            entitySet.Add(new BlockReference { BlockTableRecord = SymbolId, BlockTransform = Ecs, LayerId = LayerId });
            if (InsulationDiameter > 0)
            {
                var shell = new Solid3d { LayerId = LayerId };
                shell.CreateBox(InsulationDiameter, InsulationDiameter, InsulationDiameter);
                shell.TransformBy(Ecs);
                entitySet.Add(shell);
            }
            entitySet.Add(new DBPoint(Position) { LayerId = LayerId });
        }
    }

    public class PipeInlineAsset : InlineAsset, IDisposable { public void Dispose() { } }

    /// <summary>Adds a placed asset to the drawing and its part as a new row of the part's class, linked to the asset.</summary>
    public sealed class PipingObjectAdder : IDisposable
    {
        private readonly PnP3dDataLinks.DataLinksManager3d _manager;
        private readonly Database _database;

        public PipingObjectAdder(PnP3dDataLinks.DataLinksManager3d manager, Database database) { _manager = manager; _database = database; }

        public void Add(PartSizeProperties part, Entity asset)
        {
            var links = _manager.DataLinksManager;
            var table = links.GetPnPDatabase().Tables[part.Type];
            var row = table.NewRow();
            foreach (var column in table.AllColumns)
            {
                if (column.IsKey) continue;
                var value = part.PropValue(column.Name);
                if (value != null) row[column.Name] = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            table.Add(row);
            var space = (BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(_database).GetObject(OpenMode.ForWrite);
            space.AppendEntity(asset);
            links.Link(asset.ObjectId, row.RowId);
            if (asset is Part placed) placed.PartSizeProperties = part;
            var db = links.GetPnPDatabase();
            if (LineGroupId >= 0 && db.Tables.Contains(LineGroupRelationship))
                db.Execute("INSERT INTO " + LineGroupRelationship + " (LineGroup, Part) VALUES (@g, @p)", ("@g", LineGroupId), ("@p", row.RowId));
        }

        internal const string LineGroupRelationship = "P3dLineGroupPartRelationship";

        /// <summary>The line group row the added part joins (P3dLineGroupPartRelationship); -1, the default, for none.</summary>
        public int LineGroupId { get; set; } = -1;

        /// <summary>Puts a row copied from another in the other's line groups.</summary>
        internal static void RelateToLineGroups(DataLinksManager links, int fromRowId, int newRowId)
        {
            var db = links.GetPnPDatabase();
            if (!db.Tables.Contains(LineGroupRelationship)) return;
            foreach (var group in links.GetRelatedRowIds(LineGroupRelationship, "Part", fromRowId, "LineGroup"))
                db.Execute("INSERT INTO " + LineGroupRelationship + " (LineGroup, Part) VALUES (@g, @p)", ("@g", group), ("@p", newRowId));
        }

        public void Dispose() { }
    }
}

namespace Autodesk.ProcessPower.PnP3dDataLinks
{
    /// <summary>The 3D view of a piping part's data links.</summary>
    public sealed class DataLinksManager3d
    {
        private DataLinksManager3d(DataLinksManager manager) { DataLinksManager = manager; }
        public DataLinksManager DataLinksManager { get; }
        public static DataLinksManager3d Get3dManager(DataLinksManager manager) => new DataLinksManager3d(manager);
    }
}

namespace Autodesk.ProcessPower.AcPp3dObjectsUtils
{
    using Autodesk.ProcessPower.PlantInstance;

    /// <summary>
    /// The current project's units. The stand-in reads the Piping part's PnPProjectUnits table
    /// (LinearUnit: "Inch" or "Millimeter"); millimetres when it has none.
    /// </summary>
    public static class ProjectUnits
    {
        public static Units CurrentLinearUnit
        {
            get
            {
                var piping = PlantApplication.CurrentProject?.ProjectParts["Piping"];
                if (piping == null) return Units.Millimeter;
                var db = piping.DataLinksManager.GetPnPDatabase();
                if (!db.Tables.Contains("PnPProjectUnits")) return Units.Millimeter;
                var text = db.Tables["PnPProjectUnits"].Select().Select(r => Convert.ToString(r["LinearUnit"], CultureInfo.InvariantCulture)).FirstOrDefault() ?? "";
                return text.StartsWith("in", StringComparison.OrdinalIgnoreCase) ? Units.Inch : Units.Millimeter;
            }
        }
    }
}
