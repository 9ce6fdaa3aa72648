/*
 * Finds, for a placed piping part, the part on the far side of each connected port, stepping
 * through connector objects so that a connector itself is never returned as a peer. Read starts a
 * fresh walk for each port through the recursive Across, which throws on any joint that is
 * unresolved, one-sided or ambiguous. ReadAttachmentHosts builds on Read to follow chains of
 * fittings that the current placement created, stopping at a pipe or an existing part, and returns
 * the objects the placement is attached to.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Plant3DSpecSearch.Core;

/// <summary>Reads the single remote end of each of a placed part's verified joints.</summary>
internal static class ConnectedSpecPeers
{
    /// <summary>
    /// Each port gets its own visited set seeded with the part itself, so two ports that lead to
    /// the same neighbor do not fail the repeat check; the result set then holds that neighbor
    /// once.
    /// </summary>
    internal static HashSet<ObjectId> Read(ObjectId insertedId)
    {
        using var transaction = insertedId.Database.TransactionManager.StartOpenCloseTransaction();
        var inserted = (Part)transaction.GetObject(insertedId, OpenMode.ForRead);
        using var ports = inserted.GetPorts(PortType.All);
        using var connections = new ConnectionManager();
        var peers = new HashSet<ObjectId>();
        foreach (Port port in ports)
        {
            var visited = new HashSet<ObjectId> { insertedId };
            ObjectId peer = Across(insertedId, port, transaction, connections, visited);
            if (!peer.IsNull) peers.Add(peer);
        }
        return peers;
    }

    internal static HashSet<ObjectId> ReadAttachmentHosts(ObjectId insertedId, HashSet<ObjectId> created)
    {
        var hosts = new HashSet<ObjectId>();
        // This set is shared across every peer's path, so the walk throws if two paths reach the
        // same generated fitting or if more than 32 objects are visited in total.
        var visited = new HashSet<ObjectId> { insertedId };
        using var transaction = insertedId.Database.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId peer in Read(insertedId))
        {
            var arriving = insertedId;
            var current = peer;

            for (;;)
            {
                // A pipe, or any object this placement did not create, ends the path as a host.
                // Example: inserted valve V, created flange F whose other neighbor is existing
                // pipe P; the first pass steps over F and the second adds P.
                if (!created.Contains(current) || transaction.GetObject(current, OpenMode.ForRead) is Pipe)
                {
                    hosts.Add(current);
                    break;
                }

                if (!visited.Add(current) || visited.Count > 32 || transaction.GetObject(current, OpenMode.ForRead) is not PipeInlineAsset generated)
                    throw new InvalidOperationException("The generated fittings do not identify one connection path.");

                using PortCollection ports = generated.GetPorts(PortType.Static);
                if (ports.Count != 2)
                    throw new InvalidOperationException("A generated branch makes the attachment ambiguous.");

                var remaining = Read(current);
                // Read(current) must return the fitting the walk came from plus exactly one other
                // object; anything else means the chain branches or dead-ends.
                if (!remaining.Remove(arriving) || remaining.Count != 1)
                    throw new InvalidOperationException("The generated fitting does not have two verified neighbors.");
                arriving = current;
                current = remaining.Single();
            }
        }

        return hosts;
    }

    /// <summary>
    /// Returns the object across one port. ObjectId.Null comes back only when the starting port
    /// itself is unconnected; an open port reached after crossing a connector throws as an
    /// incomplete joint.
    /// </summary>
    private static ObjectId Across(ObjectId current, Port outgoing, Transaction transaction, ConnectionManager connections, HashSet<ObjectId> visited)
    {
        using var pair = new Pair { ObjectId = current, Port = outgoing };
        if (!connections.IsConnected(pair))
        {
            // visited holds more than the start part only after at least one connector has been
            // crossed.
            if (visited.Count > 1) throw new InvalidOperationException("Incomplete Plant joint.");
            return ObjectId.Null;
        }

        using Pair peer = connections.GetConnectedPairAt(pair);
        ObjectId peerId = peer.ObjectId;
        // Adding the peer to visited refuses loops and caps a connector chain at 16 objects.
        if (peer.IsUnresolved || peerId.IsNull || !peerId.IsValid || peerId.IsErased || peerId.Database != current.Database || !visited.Add(peerId) || visited.Count > 16)
            throw new InvalidOperationException("Unresolved Plant connection.");
        using Pair reciprocal = connections.GetConnectedPairAt(peer);
        // The peer must point back to the same object and port name, so one-way links are refused.
        if (reciprocal.IsUnresolved || reciprocal.ObjectId != current || reciprocal.Port.Name != outgoing.Name)
            throw new InvalidOperationException("The Plant connection is not reciprocal.");

        if (transaction.GetObject(peerId, OpenMode.ForRead) is not Part candidate)
            throw new InvalidOperationException("Connected object has no piping part.");
        if (candidate is not Connector)
            return peerId;

        using PortCollection ports = candidate.GetPorts(PortType.All);
        // The nested equality throws unless exactly one of the connector's two ports is the
        // arrival port. With ports A and B and arrival at A, it evaluates true == false, so the
        // check passes and the walk continues from B.
        if (ports.Count != 2 || ports[0].Name == peer.Port.Name == (ports[1].Name == peer.Port.Name))
            throw new InvalidOperationException("The connection across a joint is ambiguous.");
        return Across(peerId, ports[ports[0].Name == peer.Port.Name ? 1 : 0], transaction, connections, visited);
    }
}
