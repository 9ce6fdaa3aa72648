/*
 * Finds the unmatched ends of a tray network and extends a network from a chosen end. OpenEnds
 * collects candidate ends from run starts and ends, junction ports and bend ports. It then drops
 * every candidate that meets another one at the same point with the same section and spec while
 * facing the opposite way. Continue first recomputes OpenEnds to confirm the chosen end is still
 * open. It then checks that the extension starts there, either straight on or as a stock 45° or
 * 90° turn. Next it merges the extension's first run into the existing run when it can, appends
 * the rest, and moves side branch placements onto the new straights before validating the result.
 */
namespace Plant3DCableBasket.Routing;
internal static class TrayOpenEndMath
{
    /// <summary>
    /// Distance limit for treating two points as coincident; it is used for end matching, for the
    /// extension's start point and for relocating branches.
    /// </summary>
    private const double Tolerance = .001;
    internal static IReadOnlyList<TrayOpenEnd> OpenEnds(DirectTrayRoute root)
    {
        TrayNetworkMath.Validate(root);
        var network = TrayNetworkMath.GetNetwork(root);
        var candidates = new List<TrayOpenEnd>();
        for (int i = 0; i < network.Runs.Count; i++)
        {
            var run = network.Runs[i] with { GraphicsMode = root.GraphicsMode }; var plan = DirectTrayMath.Plan(run);
            // A run that is a side branch gets no start candidate. Its start direction is negated
            // so that every candidate direction points outward from the tray.
            if (!(network.Branches ?? Array.Empty<TraySideBranch>()).Any(b => b.BranchRun == i)) candidates.Add(new(i, -1, "start", run.Vertices[0], -plan.Straights[0].X, plan.Straights[0].Z, run, -1));
            candidates.Add(new(i, -1, "end", run.Vertices[^1], plan.Straights[^1].X, plan.Straights[^1].Z, run, -1));
        }
        // A junction port gets a template with no vertices and bend index -1. Its bend radius is
        // the spec's first bend radius, or 300 when the spec lists no bends.
        for (int i = 0; i < network.Junctions.Count; i++) foreach (var port in network.Junctions[i].Ports) candidates.Add(new(-1, i, port.Name, port.Position, port.Direction, port.Opening, new([], port.Profile, port.Spec.Bends.FirstOrDefault()?.Radius ?? 300, port.Opening, "", "", "", port.Spec, null, root.InsertionPoint, root.CornerJoint, root.GraphicsMode), -1));
        var bends = network.Bends ?? Array.Empty<TrayNetworkBend>();
        for (int n = 0; n < bends.Count; n++) foreach (var port in bends[n].Ports)
        {
            // A bend port keeps its bend index n, and its template always uses the Overlap corner
            // joint.
            candidates.Add(new(-1, -1, port.Name, port.Position, port.Direction, port.Opening, new([], port.Profile, port.Spec.Bends.FirstOrDefault()?.Radius ?? 300, port.Opening, "", "", "", port.Spec, null, root.InsertionPoint, TrayCornerJoint.Overlap, root.GraphicsMode), n));
        }
        // An end is open unless another candidate lies within Tolerance, shares section and spec,
        // and faces opposite (dot below -0.999999). Two coincident ends facing the same way both
        // stay open. Every pair is compared, so the cost grows with the square of the candidate
        // count.
        return candidates.Where(a => !candidates.Any(b => !ReferenceEquals(a, b) && (a.Position - b.Position).Length <= Tolerance && TrayNetworkMath.SameSection(a.Template.Profile, b.Template.Profile) && SameSpec(a.Template.Spec, b.Template.Spec) && a.Direction.Dot(b.Direction) < -.999999)).ToArray();
    }
    /// <summary>
    /// Two null specs match; a null spec never matches a non-null one.
    /// </summary>
    private static bool SameSpec(DirectTraySpec? a, DirectTraySpec? b) => a is null
        ? b is null : b is not null && a.Name == b.Name && a.Fingerprint == b.Fingerprint && a.Straight.Matches(b.Straight);
    internal static DirectTrayRoute Continue(DirectTrayRoute root, TrayOpenEnd end, DirectTrayRoute extension)
    {
        // The selection must match a freshly computed open end by indices, name and position, so
        // an end that became closed after editing is rejected.
        if (!OpenEnds(root).Any(p => p.RunIndex == end.RunIndex && p.JunctionIndex == end.JunctionIndex && p.BendIndex == end.BendIndex && p.Name == end.Name && (p.Position - end.Position).Length <= Tolerance)) throw new ArgumentException("The selected end is no longer open. Select an available end again.");
        TrayNetworkMath.Validate(extension);
        var added = TrayNetworkMath.GetNetwork(extension);
        var forward = added.Runs[0]; var forwardPlan = DirectTrayMath.Plan(forward);
        // A stock turn is only considered at a run end where both specs allow stock corners.
        bool stockTurn = end.RunIndex >= 0 && (end.Template.Spec?.AllowsStockCorners ?? false) && forward.Spec?.AllowsStockCorners == true;
        if (stockTurn)
        {
            // The angle is measured between the outward direction and the extension's first axis;
            // clamping keeps Acos defined when rounding pushes the dot product past ±1.
            double angle = Math.Acos(Math.Clamp(end.Direction.Dot(forwardPlan.Straights[0].X), -1, 1));
            stockTurn = Math.Abs(angle - Math.PI / 4) < 1e-6 || Math.Abs(angle - Math.PI / 2) < 1e-6;
            // When straights don't overlap, the turn stays a stock turn only if TrySelectBend
            // returns null for this direction, opening and angle.
            if (stockTurn && !end.Template.Spec!.StraightOverlap) stockTurn = end.Template.Spec!.TrySelectBend(end.Direction, forwardPlan.Straights[0].X, end.Opening, angle) is null;
            if (stockTurn)
            {
                var previous = (end.Direction.Cross(forwardPlan.Straights[0].X)).Unit();
                // Rotates the end's opening about the turn axis by the angle (Rodrigues' formula).
                // The turn is kept only if the result equals the new straight's Z within 1e-6.
                stockTurn = (end.Opening * Math.Cos(angle) + previous.Cross(end.Opening) * Math.Sin(angle) + previous * previous.Dot(end.Opening) * (1 - Math.Cos(angle)) - forwardPlan.Straights[0].Z).Length < 1e-6;
            }
        }
        // Without a stock turn, the first straight must point along the outward direction and keep
        // the same opening, each within a dot product of 0.999999.
        if ((forward.Vertices[0] - end.Position).Length > Tolerance || !TrayNetworkMath.SameSection(forward.Profile, end.Template.Profile) || !SameSpec(forward.Spec, end.Template.Spec)
            || !stockTurn && (forwardPlan.Straights[0].X.Dot(end.Direction) < .999999 || forwardPlan.Straights[0].Z.Dot(end.Opening) < .999999)) throw new ArgumentException("Continue from the exact open end, using its section, spec, outward direction and opening.");
        var network = TrayNetworkMath.GetNetwork(root);
        if ((added.Branches?.Count ?? 0) > 0) throw new InvalidDataException("Continue with an ordinary route; insert side branches after joining.");
        var runs = network.Runs.ToList(); int skip = 0;
        // The first added run is merged into the existing run when the end belongs to a run and
        // the extension has a spec or the same bend radius.
        if (end.RunIndex >= 0 && (forward.Spec != null || forward.BendRadius == end.Template.BendRadius))
        {
            var previous = runs[end.RunIndex]; bool started = end.Name == "start";
            // The shared vertex is kept once. For example, an existing run A,B,C continued at its
            // end by C,D,E becomes A,B,C,D,E; at its start, the extension is reversed and
            // prepended.
            var points = (started ? forward.Vertices.Reverse().Concat(previous.Vertices.Skip(1)) : previous.Vertices.Take(previous.Vertices.Count - 1).Concat(forward.Vertices)).ToList();
            // Drops interior points whose incoming and outgoing directions agree within 1e-7, i.e.
            // collinear joins. Walking downward keeps the indices still to be visited valid after
            // RemoveAt.
            for (int i = points.Count - 2; i > 0; i--) { var a = (points[i] - points[i - 1]).Unit(); var b = (points[i + 1] - points[i]).Unit(); if ((a - b).Length < 1e-7) points.RemoveAt(i); }
            // When prepending, the run now begins with the reversed extension, so its initial
            // opening is taken from the extension plan's last straight.
            runs[end.RunIndex] = previous with { Vertices = points.ToArray(), InitialOpening = started ? forwardPlan.Straights[^1].Z : previous.InitialOpening };
            // Prevents the merged first run from also being appended as a separate run.
            skip = 1;
        }
        var result = root with { Network = network with { Runs = runs.Concat(added.Runs.Skip(skip)).ToArray(), Junctions = network.Junctions.Concat(added.Junctions).ToArray(), Bends = (network.Bends ?? Array.Empty<TrayNetworkBend>()).Concat(added.Bends ?? Array.Empty<TrayNetworkBend>()).ToArray() } };
        if ((network.Branches?.Count ?? 0) > 0)
        {
            var keeps = network.Branches.Select(b => {
                // Rebuilds the branch's attachment point in space from the old plan: its
                // straight's start plus Distance along X.
                var oldFrame = DirectTrayMath.Plan(network.Runs[b.MainRun]).Straights[b.MainSegment]; var point = oldFrame.Start + oldFrame.X * b.Distance;
                var candidates = DirectTrayMath.Plan(result.Network.Runs[b.MainRun]).Straights;
                // Accepts a new straight that is parallel (dot above 0.9999999), holds the point
                // within its length and lies within Tolerance sideways. Merging and dropping
                // collinear points can renumber or lengthen straights.
                for (int i = 0; i < candidates.Count; i++) { var f = candidates[i]; double distance = (point - f.Start).Dot(f.X); if (f.X.Dot(oldFrame.X) > .9999999 && distance >= 0 && distance <= f.Length && (point - f.Start - f.X * distance).Length < Tolerance) return b with { MainSegment = i, Distance = distance }; }
                throw new InvalidDataException("Continuation could not retain a Branch placement on its original main straight.");
            }).ToArray();
            result = result with { Network = result.Network with { Branches = keeps } };
        }
        TrayNetworkMath.Validate(result);
        return result;
    }
}
