/*
 * Reads native Plant 3D parts from model space, joins their ports by position and facing, and
 * walks that graph from the captured straights to choose which straights and elbows take the tray
 * display. Each part is first copied into immutable records, then peers are matched across all
 * parts, and a breadth-first walk collects members and passes profiles along. The member graph,
 * keyed by handle strings, goes to TrayTopologyMath.Resolve. Its port openings are turned back
 * into AutoCAD vectors and split into pipe entries and fitting plans.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Plant3DCableBasket.Display;

/// <summary>
/// Result of Resolve: member Pipes with their profile and the opening at their first port, every
/// other member as a fitting plan, and the warnings.
/// </summary>
internal sealed record TrayTopologyResolution(IReadOnlyList<(ObjectId Pipe, TrayProfile Profile, Vector3d PrimaryOutward)> Pipes, IReadOnlyList<TrayFittingPlan> Fittings, IReadOnlyList<string> Warnings);

internal static class TrayTopologyReader
{
    /// <summary>
    /// Copy of one static port; Peer stays ObjectId.Null and PeerPort empty until a match is found.
    /// </summary>
    private sealed record NativePort(string Name, TrayDisplayVector Position, TrayDisplayVector Outward, ObjectId Peer, string PeerPort);
    /// <summary>
    /// Script holds the size name only when the part's spec equals the requested one, otherwise
    /// null, so Tray rejects parts of other specs.
    /// </summary>
    private sealed record NativePart(ObjectId Id, string? Script, bool Pipe, bool Connector, NativePort[] Ports);

    private static TrayDisplayVector D(Autodesk.AutoCAD.Geometry.Point3d p) => new(p.X, p.Y, p.Z);
    private static TrayDisplayVector D(Autodesk.AutoCAD.Geometry.Vector3d p) => new(p.X, p.Y, p.Z);
    private static Vector3d V(TrayDisplayVector p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Keys are handle strings so the topology math needs no ObjectIds; a part with handle H and
    /// port S1 gives the port key H:S1.
    /// </summary>
    internal static string PartKey(ObjectId id) => id.Handle.ToString();
    internal static string PortKey(ObjectId id, string name) => PartKey(id) + ":" + name;

    /// <summary>
    /// Finds the native straights and elbows of <paramref name="spec"/> that the captured Pipes
    /// connect to in model space (ports meeting within 0.001 and facing each other) and carries
    /// the openings through them. With an anchor the whole connected route is taken and the
    /// anchor's opening decides; without one only the captured Pipes and the elbows next to them,
    /// each captured opening filling what the earlier ones did not reach. Parts of other specs or
    /// classes end the route with a warning.
    /// </summary>
    internal static TrayTopologyResolution Resolve(Transaction tr, Database db,
        IReadOnlyList<(ObjectId Id, TrayProfile Profile, Vector3d Opening)> captured, string spec, ObjectId anchorId)
    {
        var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var parts = new List<NativePart>();
        foreach (ObjectId id in model)
        {
            // Erased ids and entities that are not Plant parts are skipped.
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Part part) continue;
            using var size = new SpecPart();
            size.AssignFrom(part.PartSizeProperties);
            using var ports = part.GetPorts(PortType.Static);
            parts.Add(new NativePart(id, size.Spec == spec ? size.Name : null, part is Pipe, part is Connector,
                ports.Select(p => new NativePort(p.Name, D(p.Position), D(p.Direction), ObjectId.Null, "")).ToArray()));
        }
        // Peers: the one port of another part at the same point facing the other way.
        var peered = parts.Select(part => part with
        {
            Ports = part.Ports.Select(port =>
            {
                // Every port is compared with every port of all other parts. Facing each other
                // means the unit directions cancel: (1,0,0) plus (-1,0,0) has length 0. When
                // several ports match, the first in model-space order wins.
                var peer = parts.Where(o => o.Id != part.Id).SelectMany(o => o.Ports.Select(q => (o.Id, q)))
                    .FirstOrDefault(c => (c.q.Position - port.Position).Length <= 1e-3 && (c.q.Outward.Unit() + port.Outward.Unit()).Length <= 1e-6);
                return peer.q is null ? port : port with { Peer = peer.Id, PeerPort = peer.q.Name };
            }).ToArray()
        }).ToDictionary(p => p.Id);
        // A tray part has exactly two ports and the requested spec, and is either a Pipe or a
        // non-connector whose size name is one of the two elbow scripts.
        bool Tray(NativePart p) => p.Ports.Length == 2 && p.Script is not null && (p.Pipe || !p.Connector && p.Script is "RK_SIMPLE_CABLETRAY_ELBOW" or "RK_SIMPLE_CABLETRAY_VERTICAL");
        var profiles = captured.ToDictionary(c => c.Id, c => c.Profile);
        var members = new List<ObjectId>();
        var warnings = new List<string>();
        // With an anchor only the anchor seeds the walk; otherwise every captured part does. Seeds
        // are marked seen at once, so no neighbour enqueues them again.
        var queue = new Queue<(ObjectId Id, TrayProfile Profile)>(captured.Where(c => anchorId.IsNull || c.Id == anchorId).Select(c => (c.Id, c.Profile)));
        var seen = new HashSet<ObjectId>(queue.Select(q => q.Id));
        while (queue.Count > 0)
        {
            var (id, profile) = queue.Dequeue();
            // Only seeds can fail here, since neighbours pass Tray before they are enqueued.
            if (!peered.TryGetValue(id, out var part) || !Tray(part))
                throw new InvalidDataException("Captured straight " + PartKey(id) + " is not a two-port native Pipe of spec " + spec + ".");
            // A captured part keeps its own profile; a reached part takes the profile of the part
            // it was reached from.
            members.Add(id); profiles[id] = profiles.TryGetValue(id, out var own) ? own : profile;
            foreach (var port in part.Ports.Where(p => !p.Peer.IsNull))
            {
                if (seen.Contains(port.Peer)) continue;
                var next = peered[port.Peer];
                // Without an anchor a straight that was not captured keeps its native display.
                if (!Tray(next) || anchorId.IsNull && next.Pipe && !profiles.ContainsKey(next.Id)
                    || anchorId.IsNull && !part.Pipe)
                {
                    if (!Tray(next)) warnings.Add("The route continues into " + PartKey(next.Id) + ", which keeps its native display.");
                    continue;
                }
                // Marking seen when enqueuing means an elbow between two captured straights goes
                // to whichever straight is dequeued first and takes that straight's profile.
                seen.Add(next.Id); queue.Enqueue((next.Id, profiles[id]));
            }
        }
        // Peer keys are kept only between members, so ports leading out of the route reach the
        // math with no peer.
        var topology = members.Select(id => new TrayTopologyPart(PartKey(id), peered[id].Pipe, peered[id].Ports.Select(p =>
            new TrayTopologyPort(PortKey(id, p.Name), PartKey(id), p.Position, p.Outward,
                !p.Peer.IsNull && members.Contains(p.Peer) ? PortKey(p.Peer, p.PeerPort) : null)).ToArray())).ToArray();
        // Seeds come only from captured members; the third argument is true only for the anchor.
        var openings = TrayTopologyMath.Resolve(topology, captured.Where(c => members.Contains(c.Id))
            .Select(c => new TrayTopologySeed(PartKey(c.Id), D(c.Opening), c.Id == anchorId)).ToArray());
        var pipes = new List<(ObjectId Pipe, TrayProfile Profile, Vector3d PrimaryOutward)>();
        var fittings = new List<TrayFittingPlan>();
        foreach (var id in members)
        {
            // Each member is described by the opening at its first port. If the math left any
            // member unreached, the whole resolution fails.
            var first = peered[id].Ports[0];
            if (!openings.TryGetValue(PortKey(id, first.Name), out var opening))
                throw new InvalidDataException("No tray opening reached " + PartKey(id) + ".");
            if (peered[id].Pipe) pipes.Add((id, profiles[id], V(opening)));
            else fittings.Add(new TrayFittingPlan(id, first.Name, profiles[id], V(opening), spec));
        }
        return new TrayTopologyResolution(pipes, fittings, warnings);
    }
}
