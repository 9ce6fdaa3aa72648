// Stand-in for the host's plant 3D connection API (Autodesk.ProcessPower.PnP3dObjects): the
// connection manager finds connections from the parts' ports (two parts are connected where a
// port of one lies on a port of the other, facing the opposite way), and the iso symbols
// (markers placed on a pipe) are parts with one port at their position that connects to any
// port lying there.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    /// <summary>A part and one of its ports.</summary>
    public class Pair : IDisposable
    {
        public ObjectId ObjectId { get; set; }
        public Port? Port { get; set; }
        public void Dispose() { }

        /// <summary>True when the pair names no object of a drawing.</summary>
        public bool IsUnresolved => ObjectId.IsNull || !ObjectId.IsValid;
    }

    /// <summary>A connection between two parts, at a port of each.</summary>
    public class Connection
    {
        public Connection(ObjectId objectId1, ObjectId objectId2) { ObjectId1 = objectId1; ObjectId2 = objectId2; }
        public ObjectId ObjectId1 { get; }
        public ObjectId ObjectId2 { get; }
    }

    public class ConnectionManager : IDisposable
    {
        private const double Tolerance = 1e-6;

        /// <summary>Whether some other part of the drawing connects at the pair's port.</summary>
        public bool IsConnected(Pair pair)
        {
            if (pair?.Port == null || pair.ObjectId.IsNull) return false;
            var port = pair.Port;
            return OtherParts(pair.ObjectId).Any(other => other.GetPorts(PortType.All).Any(p => Meets(port, p)));
        }

        /// <summary>Every connection of the part: one per other part that has a port meeting one of its ports.</summary>
        public IEnumerable<Connection> GetConnections(ObjectId objectId)
        {
            if (objectId.IsNull || objectId.Target is not Part part) return new List<Connection>();
            var ports = part.GetPorts(PortType.All).ToList();
            return OtherParts(objectId)
                .Where(other => other.GetPorts(PortType.All).Any(p => ports.Any(own => Meets(own, p))))
                .Select(other => new Connection(objectId, other.ObjectId))
                .ToList();
        }

        public void Dispose() { }

        /// <summary>The part and port that meet the pair's port; an unresolved pair when none does.</summary>
        public Pair GetConnectedPairAt(Pair pair)
        {
            if (pair?.Port == null || pair.ObjectId.IsNull) return new Pair();
            foreach (var other in OtherParts(pair.ObjectId))
                foreach (var port in other.GetPorts(PortType.All))
                    if (Meets(pair.Port, port)) return new Pair { ObjectId = other.ObjectId, Port = port };
            return new Pair();
        }

        private static IEnumerable<Part> OtherParts(ObjectId objectId)
            => objectId.Database.AllObjects.OfType<Part>().Where(p => !p.IsErased && p.ObjectId != objectId);

        /// <summary>Ports meet when they lie at one point; a symbol's port meets any port there.</summary>
        private static bool Meets(Port a, Port b)
        {
            if (a.Position.DistanceTo(b.Position) > Tolerance) return false;
            if (a.Direction.Length == 0 || b.Direction.Length == 0) return true;
            return a.Direction.GetNormal().DotProduct(b.Direction.GetNormal()) < -1 + 1e-6;
        }
    }

    /// <summary>An isometric symbol placed in the model: a block reference with one port at its position.</summary>
    public class IsoSymbol : Part
    {
        public IsoSymbol() { }
        public IsoSymbol(Point3d position) { Position = position; }

        public Point3d Position { get => Get(Point3d.Origin); set => Set(value); }

        /// <summary>The block record of the symbol's graphics.</summary>
        public ObjectId BlockId { get => Get(ObjectId.Null); set => Set(value); }

        /// <summary>A symbol's port has no direction: it connects to any port at its position.</summary>
        protected override IEnumerable<Port> Ports()
        {
            yield return new Port("S1", Position, new Vector3d(0, 0, 0));
        }
    }

    public class IsoArrowSymbol : IsoSymbol
    {
        public IsoArrowSymbol() { }
        public IsoArrowSymbol(Point3d position) : base(position) { }
    }

    public class IsoSphereSymbol : IsoSymbol
    {
        public IsoSphereSymbol() { }
        public IsoSphereSymbol(Point3d position) : base(position) { }
    }
}
