/*
 * Places a tee, cross or other junction at the end of the route being drawn and joins it into a
 * network with any route already completed. Place trims the last straight when a tee or cross is
 * centred at the accepted point, builds the junction frame from that straight's axes and the
 * chosen side, and merges the routes through Append. It returns the networked route together with
 * the branch outlet port.
 */
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal static class TrayRoutingJunctionMath
{
    internal sealed record Placement(DirectTrayRoute Completed, TrayJunctionPort Outlet);

    internal static Placement Place(
        DirectTrayRoute? completed,
        DirectTrayRoute active,
        TrayJunctionDefinition definition,
        int side,
        bool centreAtAcceptedPoint)
    {
        definition.Validate();
        // The active route must not already belong to a network and must match the fitting's inlet
        // section and straight spec exactly.
        if (active.Network is not null || active.Spec is null
            || !TrayNetworkMath.SameSection(active.Profile, definition.InletProfile)
            || !active.Spec.Straight.Matches(definition.InletSpec.Straight))
        {
            throw new ArgumentException("The fitting must match the active route's exact inlet section and spec part.");
        }

        var plan = DirectTrayMath.Plan(active);
        var last = plan.Straights[^1];
        var vertices = active.Vertices;
        var end = vertices[^1];
        // A tee or cross centred at the accepted point has its inlet MainHalfLength back, so the
        // last straight is shortened by that much and must keep at least 0.001 of length.
        var upstream = definition.Kind == TrayJunctionKind.Tee || definition.Kind == TrayJunctionKind.Cross
            ? (centreAtAcceptedPoint ? definition.MainHalfLength : 0)
            : 0;
        if (last.Length - upstream < 0.001)
        {
            throw new ArgumentException("The last accepted straight is too short for this tee's upstream takeout. Add length or place its inlet at the accepted point.");
        }

        // Same existing route spec. This is a normal saved vertex, not a hidden fitting-only dimension.
        var updated = active with
        {
            Vertices = vertices.Take(vertices.Count - 1).Append(end - last.X * upstream).ToArray()
        };
        // Re-plans the shortened route; its result is discarded.
        DirectTrayMath.Plan(updated);

        if (side is not (-1 or 1)) throw new ArgumentException("Select a left or right branch side.");
        // In both cases the inlet lands on the trimmed route's end, because a non-centred junction
        // sits half a length beyond the accepted point.
        var takeoffX = definition.Kind == TrayJunctionKind.Tee || definition.Kind == TrayJunctionKind.Cross
            ? end + last.X * (centreAtAcceptedPoint ? 0 : definition.MainHalfLength)
            : end;
        var frameSide = definition.Kind is TrayJunctionKind.Tee or TrayJunctionKind.Cross ? side : 1;
        var junction = new TrayJunction(definition, takeoffX, last.X * frameSide, last.Y * frameSide, last.Z);
        junction.Validate();
        var source = TrayNetworkMath.GetNetwork(Append(completed, updated));
        var network = source with { Junctions = source.Junctions.Append(junction).ToArray() };
        var route = (completed ?? updated) with { Network = network };
        TrayNetworkMath.Validate(route);
        // Returns S2 as the outlet for frameSide 1 and S1 for -1; kinds other than tee or cross
        // always use S2.
        var outlet = junction.Ports.Single(p => p.Name == (frameSide == 1 ? "S2" : "S1"));
        return new Placement(route, outlet);
    }

    internal static DirectTrayRoute Append(DirectTrayRoute? completed, DirectTrayRoute active)
    {
        DirectTrayMath.Plan(active);
        if (completed is null) return active;
        // Exactly one open end of the completed route must lie within 0.001 of the active route's
        // first vertex. None gives the message below, and more than one makes SingleOrDefault
        // throw.
        var open = TrayOpenEndMath.OpenEnds(completed).SingleOrDefault(p => (p.Position - active.Vertices[0]).Length < 0.001)
            ?? throw new ArgumentException("Continue from an available cable tray end.");
        return TrayOpenEndMath.Continue(completed, open, active);
    }
}
