// Stand-in for the host's plant 3D object API (Autodesk.ProcessPower.PnP3dObjects): plant parts are
// drawing entities with connection ports (a name, a position and an outward direction). A pipe has
// its ports at its two ends; a connector (a weld, a gasket joint, ...) has two ports at its position,
// facing opposite ways along its direction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    /// <summary>Which ports to return: the part's fixed ports, its dynamic ones, or both; Inline: an inline asset's connection ports (its static ports here).</summary>
    public enum PortType { Static = 1, Dynamic = 2, All = 3, Inline = 5, End = 8 }

    public class Port
    {
        public Port(string name, Point3d position, Vector3d direction, bool isStatic = true)
        {
            Name = name; Position = position; Direction = direction; IsStatic = isStatic;
        }

        public string Name { get; }
        public Point3d Position { get; set; }
        /// <summary>The outward direction in which the port connects.</summary>
        public Vector3d Direction { get; set; }
        public bool IsStatic { get; }
        public override string ToString() => Name + " " + Position;

        /// <summary>A port made by hand (a point and a direction, as a routing target).</summary>
        public Port() { Name = ""; IsStatic = true; }
    }

    public class PortCollection : IEnumerable<Port>, IDisposable
    {
        private readonly List<Port> _ports;
        public PortCollection() : this(new List<Port>()) { }
        internal PortCollection(List<Port> ports) { _ports = ports; }
        public int Count => _ports.Count;
        public Port this[int index] => _ports[index];
        public void Add(Port port) => _ports.Add(port);
        public IEnumerator<Port> GetEnumerator() => _ports.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>A plant part: an entity whose ports come from its geometry.</summary>
    public abstract class Part : Entity
    {
        /// <summary>The part's ports, all of them static (plain parts have no dynamic ports).</summary>
        protected abstract IEnumerable<Port> Ports();

        public PortCollection GetPorts(PortType type)
            => new PortCollection(Ports().Where(p => (type & PortType.End) != 0 || (p.IsStatic ? (type & PortType.Static) != 0 : (type & PortType.Dynamic) != 0)).ToList());

        internal override IEnumerable<Point3d> ExtentPoints() => Ports().Select(p => p.Position);

        /// <summary>The spec size the part was placed from.</summary>
        public PartSizeProperties PartSizeProperties { get; set; } = new();
        /// <summary>The script's resident parameters (read through ACPUtils.ParametricPart).</summary>
        public List<Autodesk.ProcessPower.ACPUtils.ParametricParameter> Parameters { get; } = new();
    }

    public class Pipe : Part
    {
        public Pipe() { }
        public Pipe(Point3d startPoint, Point3d endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

        public Point3d StartPoint { get => Get(Point3d.Origin); set => Set(value); }
        public Point3d EndPoint { get => Get(Point3d.Origin); set => Set(value); }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public double OuterDiameter { get => Get(0.0); set => Set(value); }
        public double InsulationDiameter { get => Get(0.0); set => Set(value); }

        /// <summary>The box of the pipe's body: the cylinder of its outer diameter between its ends.</summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var axis = EndPoint - StartPoint;
            var d = axis.Length == 0 ? new Vector3d() : axis.GetNormal();
            double r = OuterDiameter / 2;
            var half = new Vector3d(r * Math.Sqrt(Math.Max(0, 1 - d.X * d.X)), r * Math.Sqrt(Math.Max(0, 1 - d.Y * d.Y)), r * Math.Sqrt(Math.Max(0, 1 - d.Z * d.Z)));
            foreach (var end in new[] { StartPoint, EndPoint }) { yield return end - half; yield return end + half; }
        }

        /// <summary>S1 at the start facing away from the end, S2 at the end facing away from the start.</summary>
        protected override IEnumerable<Port> Ports()
        {
            var axis = EndPoint - StartPoint;
            var direction = axis.Length == 0 ? Vector3d.XAxis : axis.GetNormal();
            yield return new Port("S1", StartPoint, -direction);
            yield return new Port("S2", EndPoint, direction);
        }
    }

    public class Connector : Part
    {
        public Connector() { }
        public Connector(Point3d position, Vector3d direction) { Position = position; Direction = direction; }

        public Point3d Position { get => Get(Point3d.Origin); set => Set(value); }
        /// <summary>The run direction through the joint.</summary>
        public Vector3d Direction { get => Get(Vector3d.XAxis); set => Set(value); }

        /// <summary>S1 facing against the direction, S2 facing along it, both at the position.</summary>
        protected override IEnumerable<Port> Ports()
        {
            var direction = Direction.Length == 0 ? Vector3d.XAxis : Direction.GetNormal();
            yield return new Port("S1", Position, -direction);
            yield return new Port("S2", Position, direction);
        }

        /// <summary>The connector's pieces: block subparts (a symbol placed by its Ecs) and fastener shapes.</summary>
        public SubPartCollection AllSubParts => new SubPartCollection(Get(new List<SubPart>(), "SubParts"));
        public void AddSubPart(SubPart subPart) { var list = Get(new List<SubPart>(), "SubParts"); list = new List<SubPart>(list) { subPart }; Props["SubParts"] = list; }
        public double InsulationDiameter { get => Get(0.0); set => Set(value); }

        /// <summary>
        /// The native explosion: one block reference per block subpart, then (when insulated) a
        /// Solid3d shell of the insulation diameter around the position, then a point per port.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var block in AllSubParts.OfType<BlockSubPart>())
                entitySet.Add(new BlockReference { BlockTableRecord = block.SymbolId, BlockTransform = block.Ecs, LayerId = LayerId });
            if (InsulationDiameter > 0)
            {
                var shell = new Solid3d { LayerId = LayerId };
                shell.CreateBox(InsulationDiameter, InsulationDiameter, InsulationDiameter);
                shell.TransformBy(Matrix3d.Displacement(Position.GetAsVector()));
                entitySet.Add(shell);
            }
            foreach (var port in Ports()) entitySet.Add(new DBPoint(port.Position) { LayerId = LayerId });
        }
    }
}
