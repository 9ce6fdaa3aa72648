/*
 * Produces the preview faces for a tray route. A route without a network becomes one plan mesh. A
 * network is validated first, and then each run is built by the builder that suits its profile and
 * branch use, followed by side attachments, junctions and bends. Every addition passes through a
 * 150000-face budget, and going over it throws InvalidDataException instead of dropping parts.
 */
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal static class TrayNetworkGeometry
{
    internal static IReadOnlyList<TrayPreviewFace> Build(DirectTrayRoute route)
    {
        if (route.Network is null)
        {
            return TrayRoutePreviewMesh.Build(route.Profile, DirectTrayMath.Plan(route), route.GraphicsMode);
        }
        // Validation comes before the loop, which indexes runs and segments through the branch
        // fields.
        TrayNetworkMath.Validate(route);
        var faces = new List<TrayPreviewFace>();
        void Add(IReadOnlyList<TrayPreviewFace> added)
        {
            // The budget is checked before adding, so an oversized network fails as a whole.
            if (faces.Count + added.Count > 150000)
            {
                throw new InvalidDataException("This connected route exceeds the interactive mesh budget. Use shorter assemblies; no components were omitted.");
            }
            faces.AddRange(added);
        }
        for (var i = 0; i < route.Network.Runs.Count; i++)
        {
            var run = route.Network.Runs[i]; var plan = DirectTrayMath.Plan(run);
            // Ladder profiles are checked first and win over the sheet test for a run that is the
            // main or the branch of any branch; a null branch list counts as empty.
            if (run.Profile.Ladder is not null && (route.Network.Branches ?? []).Any(b => b.MainRun == i || b.BranchRun == i))
            {
                Add(LadderTrayBranchGeometry.Build(route, i)); continue;
            }
            if (SheetTrayBranchGeometry.IsSheet(run.Profile) && (route.Network.Branches ?? []).Any(b => b.MainRun == i || b.BranchRun == i))
            {
                Add(SheetTrayBranchGeometry.Build(route, i)); continue;
            }
            // Each branch leaving this run cuts an opening. Its width is the branch width plus the
            // thicker wire in detailed mode, for example 100 + max(4, 5) = 105, or 100 in
            // lightweight mode. The last argument is -H/2 + min(H, branchH), so heights of 100 and
            // 60 give -50 + 60 = 10.
            var openings = (route.Network.Branches ?? []).Where(b => b.MainRun == i)
                .Select(b =>
                {
                    var branch = route.Network.Runs[b.BranchRun];
                    return new WireBasketGeometry.Opening(plan.Straights[b.MainSegment], b.Distance,
                        branch.Profile.WidthMm + (route.GraphicsMode == TrayGraphicsMode.Lightweight
                            ? 0 : Math.Max(run.Profile.Basket.WireDiameterMm, branch.Profile.Basket.WireDiameterMm)), b.Side,
                        -run.Profile.HeightMm / 2 + Math.Min(run.Profile.HeightMm, branch.Profile.HeightMm));
                }).ToArray();
            // Detailed runs use the wire-basket builder only when they have openings.
            Add(route.GraphicsMode == TrayGraphicsMode.Lightweight
                ? TrayLightweightGeometry.Build(run.Profile, plan, openings)
                : openings.Length > 0 ? WireBasketGeometry.Build(run.Profile, plan, openings)
                : TrayRoutePreviewMesh.Build(run.Profile, plan, TrayGraphicsMode.Detailed));
        }
        foreach (var branch in route.Network.Branches ?? [])
        {
            if (branch.Attachment is not null)
            {
                Add(SheetTraySideAttachmentGeometry.Build(route, branch));
            }
        }
        foreach (var junction in route.Network.Junctions)
        {
            Add(route.GraphicsMode == TrayGraphicsMode.Lightweight
                ? TrayLightweightGeometry.Junction(junction) : TrayJunctionGeometry.Build(junction));
        }
        // Each bend is meshed as its own plan holding no straights and a single shape and part.
        foreach (var bend in route.Network.Bends ?? [])
        {
            Add(TrayRoutePreviewMesh.Build(bend.Profile,
                new DirectTrayPlan([], [bend.Shape], [bend.Bend.Part], null, null), route.GraphicsMode));
        }
        return faces;
    }
}
