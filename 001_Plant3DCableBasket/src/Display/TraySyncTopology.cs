/*
 * Propagates tray opening directions across a network of two-port parts linked through peer ports.
 * Resolve first checks every part and peer link, then places openings from saved seeds, then from
 * unsaved ones, and walks the network breadth-first. A peer port copies the opening, and the
 * part's other port receives it carried through the bend by Transport. Ports not reachable from
 * any seed are left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plant3DCableBasket.Display;

internal sealed record TrayTopologyPort(string Key, string Part, TrayDisplayVector Position, TrayDisplayVector Outward, string? Peer);
internal sealed record TrayTopologyPart(string Key, bool Pipe, IReadOnlyList<TrayTopologyPort> Ports);
internal sealed record TrayTopologySeed(string Part, TrayDisplayVector Opening, bool Saved);

internal static class TrayTopologyMath
{
    /// <summary>
    /// Turns the opening with the tangent from incoming to outgoing, about their common normal. For
    /// example, incoming (1,0,0), outgoing (0,1,0) and opening (0,1,0) give (-1,0,0).
    /// </summary>
    internal static TrayDisplayVector Transport(TrayDisplayVector opening, TrayDisplayVector incoming, TrayDisplayVector outgoing)
    {
        var previous = incoming.Unit();
        var next = outgoing.Unit();
        // Removes the part of the opening that lies along the incoming tangent, so only the
        // perpendicular direction is carried.
        var perpendicular = opening - previous * opening.Dot(previous);
        if (perpendicular.Length < 1e-9)
        {
            throw new System.IO.InvalidDataException("Tray opening is parallel to its incoming tangent.");
        }
        perpendicular = perpendicular.Unit();
        var cos = Math.Clamp(previous.Dot(next), -1.0, 1.0);
        var crossVector = previous.Cross(next);
        var sin = crossVector.Length;
        if (sin < 1e-9)
        {
            if (cos < 0.0) throw new System.IO.InvalidDataException("An antiparallel bend has no unique opening transport.");
            return perpendicular;
        }
        var axis = crossVector / sin;
        // This is a Rodrigues rotation by the angle between the tangents. The result is projected
        // off the outgoing tangent and normalized again to absorb rounding.
        var rotated = perpendicular * cos + axis.Cross(perpendicular) * sin + axis * (axis.Dot(perpendicular) * (1 - cos));
        return (rotated - next * rotated.Dot(next)).Unit();
    }

    internal static IReadOnlyDictionary<string, TrayDisplayVector> Resolve(IReadOnlyList<TrayTopologyPart> parts, IReadOnlyList<TrayTopologySeed> seeds)
    {
        var byPart = parts.ToDictionary(p => p.Key, StringComparer.Ordinal);
        var ports = parts.SelectMany(p => p.Ports).ToDictionary(p => p.Key, StringComparer.Ordinal);
        foreach (var part in parts)
        {
            // Propagate finds each part's other port with Single, which needs exactly two ports
            // per part.
            if (part.Ports.Count != 2) throw new System.IO.InvalidDataException("Opening transport requires exactly two static ports: " + part.Key);
            foreach (var port in part.Ports)
            {
                if (port.Part != part.Key || !port.Position.IsFinite || !port.Outward.IsFinite || port.Outward.Length < 1e-9) throw new System.IO.InvalidDataException("Invalid native topology port: " + port.Key);
                if (port.Peer is null) continue;
                // A peer must point back, sit on another part, lie within 1e-3 of this port and
                // face the opposite way.
                if (!ports.TryGetValue(port.Peer, out var peer) || peer.Peer != port.Key || peer.Part == port.Part || (port.Position - peer.Position).Length > 1e-3 || (port.Outward.Unit() + peer.Outward.Unit()).Length > 1e-6) throw new System.IO.InvalidDataException("Native peer is missing, nonreciprocal or misaligned: " + port.Key);
            }
        }
        var result = new Dictionary<string, TrayDisplayVector>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        void Assign(string key, TrayDisplayVector opening)
        {
            // The first opening stored for a port wins. A matching repeat is dropped without being
            // enqueued, which also stops the walk around closed loops.
            if (result.TryGetValue(key, out var existing))
            {
                if ((existing - opening).Length > 1e-5) throw new System.IO.InvalidDataException("Connected saved tray openings conflict at " + key + ". Restore/review the affected opening explicitly.");
                return;
            }
            result.Add(key, opening); queue.Enqueue(key);
        }
        void Propagate()
        {
            while (queue.Count > 0)
            {
                var key = queue.Dequeue();
                var port = ports[key];
                var opening = result[key];
                if (port.Peer is not null) Assign(port.Peer, opening);
                var other = byPart[port.Part].Ports.Single(p => p.Key != key);
                // The negated outward of the entry port is the direction of travel into the part.
                Assign(other.Key, Transport(opening, -port.Outward, other.Outward));
            }
        }
        // Saved seeds go first so their openings fill their connected groups. Two saved seeds that
        // disagree within one group throw.
        foreach (var seed in seeds.Where(s => s.Saved))
        {
            var part = byPart[seed.Part]; var port = part.Ports[0];
            var frame = TrayDisplayMath.CreateFrame(port.Position, part.Ports[1].Position, seed.Opening);
            Assign(port.Key, frame.Z); Propagate();
        }
        foreach (var seed in seeds.Where(s => !s.Saved))
        {
            var part = byPart[seed.Part]; var port = part.Ports[0];
            // An unsaved seed is skipped when its first port has already been reached from an
            // earlier seed.
            if (result.ContainsKey(port.Key)) continue;
            var frame = TrayDisplayMath.CreateFrame(port.Position, part.Ports[1].Position, seed.Opening);
            Assign(port.Key, frame.Z); Propagate();
        }
        return result;
    }
}
