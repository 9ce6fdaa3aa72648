/*
 * Builds the preview mesh for one run of a ladder network, either as lightweight geometry or as
 * clipped solid faces. Each straight is meshed as its own one-frame plan, using its own miter
 * normals and straight cuts. Every side branch joining that straight then has a box-shaped opening
 * removed from it. Bends are added only when the whole run is requested, and the face count is
 * checked against a fixed budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>
/// Solid preview mesh for a ladder Branch. Each straight of the main run is
/// built on its own and cut open where a side branch joins it; bends are added
/// when the whole run is requested.
/// </summary>
internal static class LadderTrayBranchGeometry
{
    internal static IReadOnlyList<TrayPreviewFace> Build(
        DirectTrayRoute root,
        int runIndex,
        int? onlySegment = null)
    {
        DirectTrayNetwork network = root.Network
            ?? throw new InvalidDataException("A ladder Branch needs its saved network.");
        // The route comes from the saved network, not from root itself, so runIndex must be a
        // valid index into network.Runs.
        DirectTrayRoute route = network.Runs[runIndex];
        TrayProfile profile = route.Profile;
        CableLadderSection section = profile.Ladder
            ?? throw new InvalidDataException("A ladder Branch requires ladder stock.");
        DirectTrayPlan plan = DirectTrayMath.Plan(route);
        // In lightweight mode a selected segment is narrowed to that single straight, and no
        // branch openings are cut.
        if (root.GraphicsMode == TrayGraphicsMode.Lightweight)
            return TrayLightweightGeometry.Build(profile, onlySegment.HasValue ? plan.Straight(onlySegment.Value) : plan);
        var faces = new List<TrayPreviewFace>();
        // Throws as soon as more than 150,000 faces have gathered; it runs after each straight and
        // again after the bends.
        void CheckBudget()
        {
            if (faces.Count > 150_000)
                throw new InvalidDataException("The ladder Branch exceeds the interactive mesh budget. Split the assembly.");
        }
        for (int i = 0; i < plan.Straights.Count; i++)
        {
            if (onlySegment is { } selected && selected != i) continue;
            TrayDisplayFrame frame = plan.Straights[i];
            // Straight i reads normals i and i+1, so MiterNormals needs one more entry than
            // Straights.
            IReadOnlyList<Plant3DCableBasket.Display.TrayDisplayVector>? normals = plan.MiterNormals is null
                ? null
                : new[] { plan.MiterNormals[i], plan.MiterNormals[i + 1] };
            IReadOnlyList<TrayStraightCuts>? cuts = plan.StraightCuts is null ? null : new[] { plan.StraightCuts[i] };
            List<TrayPreviewFace> side = TrayRoutePreviewMesh.Build(profile,
                new DirectTrayPlan(new[] { frame }, Array.Empty<TrayFittingShape>(),
                Array.Empty<DirectTrayPart>(), normals, cuts)).ToList();
            foreach (TraySideBranch branch in (network.Branches ?? Array.Empty<TraySideBranch>())
                .Where(b => b.MainRun == runIndex && b.MainSegment == i))
            {
                TrayProfile branchProfile = network.Runs[branch.BranchRun].Profile;
                double branchRail = Math.Max(branchProfile.Ladder!.RailWidthMm,
                    branchProfile.Ladder.LowerTubeDiameterMm);
                // Half the branch width minus the branch's wider rail or tube gives the half-width
                // of the opening. For example, a width of 300 and a rail of 40 give 110, so the
                // opening spans Distance ±110 along X.
                double along = branchProfile.WidthMm / 2.0 - branchRail;
                // Rail and stock thickness of the main run kept on the branch side. Only the part
                // outward of W/2 - keptWall, toward branch.Side, is removed.
                double keptWall = Math.Max(section.RailWidthMm,
                    section.LowerTubeDiameterMm) + profile.ThicknessMm;
                // Two X planes bound the opening's length and the Y plane its depth into the main
                // run. The two Z planes run from the main run's bottom up to the branch's height.
                var cut = new[]
                {
                    new WireBasketGeometry.CutPlane(frame.Start + frame.X * (branch.Distance - along), frame.X),
                    new WireBasketGeometry.CutPlane(frame.Start + frame.X * (branch.Distance + along), -frame.X),
                    new WireBasketGeometry.CutPlane(
                        frame.Start + frame.Y * (branch.Side * (profile.WidthMm / 2.0 - keptWall)),
                        frame.Y * branch.Side),
                    new WireBasketGeometry.CutPlane(
                        frame.Start + frame.Z * (-profile.HeightMm / 2.0), frame.Z),
                    new WireBasketGeometry.CutPlane(
                        frame.Start + frame.Z * (-profile.HeightMm / 2.0 + branchProfile.HeightMm), -frame.Z)
                };
                List<TrayPreviewFace> inside = side;
                var outside = new List<TrayPreviewFace>();
                // Faces behind each plane are kept as outside, and the rest go on to the next
                // plane. Only faces inside all five planes are dropped, and once nothing is inside
                // the loop stops.
                foreach (WireBasketGeometry.CutPlane plane in cut)
                {
                    outside.AddRange(WireBasketGeometry.Clip(inside, new WireBasketGeometry.CutPlane(plane.Point, -plane.Normal)));
                    inside = WireBasketGeometry.Clip(inside, plane);
                    if (inside.Count == 0) break;
                }
                // Any further branch on the same straight is cut from this already-opened mesh.
                side = outside;
            }
            faces.AddRange(side);
            CheckBudget();
        }
        // Bends and their parts are meshed only for the whole run, never for a single segment.
        if (onlySegment is null)
            faces.AddRange(TrayRoutePreviewMesh.Build(profile, new DirectTrayPlan(
                Array.Empty<TrayDisplayFrame>(), plan.Bends, plan.BendParts)));
        CheckBudget();
        return faces;
    }
}
