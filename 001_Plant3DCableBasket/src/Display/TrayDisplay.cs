using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Plant3DCableBasket.Display;

internal sealed record TrayTopologyResolution(IReadOnlyList<(ObjectId Pipe, TrayProfile Profile, Vector3d PrimaryOutward)> Pipes, IReadOnlyList<TrayFittingPlan> Fittings, IReadOnlyList<string> Warnings);

internal static class TrayTopologyReader
{
    private sealed record NativePort(string Name, TrayDisplayVector Position, TrayDisplayVector Outward, ObjectId Peer, string PeerPort);
    private sealed record NativePart(ObjectId Id, string? Script, bool Pipe, bool Connector, NativePort[] Ports);

    private static TrayDisplayVector D(Autodesk.AutoCAD.Geometry.Point3d p) => new(p.X, p.Y, p.Z);
    private static TrayDisplayVector D(Autodesk.AutoCAD.Geometry.Vector3d p) => new(p.X, p.Y, p.Z);
    private static Vector3d V(TrayDisplayVector p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Keys use the database handle rather than the ObjectId because a handle stays the same when
    /// the drawing is saved and reopened.
    /// </summary>
    internal static string PartKey(ObjectId id) => id.Handle.ToString();
    /// <summary>
    /// A port key is the part key, a colon, then the port name, so two ports share a key only when
    /// both the part handle and the port name match.
    /// </summary>
    internal static string PortKey(ObjectId id, string name) => PartKey(id) + ":" + name;
}
