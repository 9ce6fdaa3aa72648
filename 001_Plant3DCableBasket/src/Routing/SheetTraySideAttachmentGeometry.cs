/*
 * Builds the preview faces of a sheet side-tee accessory at a Branch opening on a main sheet run.
 * Local checks the accessory product against both ports and draws an outer and an inset plan
 * outline of the fitting in local coordinates. It passes both outlines to
 * SheetTrayFittingGeometry.Trough. Build then moves the resulting faces onto the main run's wall
 * at the Branch's segment and distance, mirroring them for the negative side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Commands;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>Exact connected sheet/accessory/sheet preview; closed bodies, no fill faces.</summary>
internal static class SheetTraySideAttachmentGeometry
{
    internal static IReadOnlyList<TrayPreviewFace> Build(DirectTrayRoute root, TraySideBranch relation)
    {
        DirectTrayNetwork network = root.Network ?? throw new InvalidDataException("A side attachment requires a saved Branch network.");
        DirectTrayRoute main = network.Runs[relation.MainRun], leaf = network.Runs[relation.BranchRun];
        DirectTrayPart part = relation.Attachment ?? throw new InvalidDataException("The Branch has no reviewed side attachment.");
        TrayDisplayFrame frame = DirectTrayMath.Plan(main).Straights[relation.MainSegment];
        // The origin sits on the main straight at Distance from its start, on the side wall: a
        // width of 300 with Side -1 puts it 150 mm along -Y.
        TrayDisplayVector origin = frame.Start + frame.X * relation.Distance + frame.Y * (relation.Side * main.Profile.WidthMm / 2);
        return Local(main.Profile, leaf.Profile, part, root.GraphicsMode).Select(f =>
        {
            TrayDisplayVector P(TrayDisplayVector v) => origin + frame.X * v.X + frame.Y * (relation.Side * v.Y) + frame.Z * v.Z;
            TrayPreviewFace face = new(P(f.A), P(f.B), P(f.C), P(f.D));
            // Multiplying local Y by Side mirrors the faces for side -1, and a mirror reverses
            // winding, so those faces are listed backwards; a face whose C equals D becomes C, B,
            // A, A, which keeps its repeated vertex in the last two slots.
            return relation.Side > 0 ? face : face.C != face.D ? new(face.D, face.C, face.B, face.A) : new(face.C, face.B, face.A, face.A);
        }).ToArray();
    }
    internal static IReadOnlyList<TrayPreviewFace> Local(TrayProfile main, TrayProfile leaf, DirectTrayPart part, TrayGraphicsMode mode)
    {
        part.ValidateIdentity(); main.Validate(); leaf.Validate();
        if (!Enum.IsDefined(mode) || !SheetTrayBranchGeometry.IsSheet(main) || !SheetTrayBranchGeometry.IsSheet(leaf) || part.Product is not { ModelId: "SheetTray", Role: "SideTee" })
            throw new InvalidDataException("ASNRE needs its reviewed sheet side-accessory product and two open sheet ports.");
        var p = part.Product.Parameters;
        // All comparisons are exact: the accessory's W, H and T must equal the branch stock, and
        // both runs must share one height.
        if (p["W"] != leaf.WidthMm || p["H"] != leaf.HeightMm || p["T"] != leaf.ThicknessMm || leaf.HeightMm != main.HeightMm)
            throw new InvalidDataException("The ASNRE port must retain its exact connected stock width, height and gauge.");
        double flangeHalf = leaf.WidthMm / 2, crown = p["R"], clearance = p["C"];
        double floor = -main.HeightMm / 2, fitTop = floor + p["FIT_H"];
        double wallThickness = p.TryGetValue("FIT_T", out double fitThickness) ? fitThickness : leaf.ThicknessMm;
        var outerOutline = Outline(false);
        var innerOutline = Outline(true);
        // Entry i flags the edge from vertex i to vertex i + 1, counted in the outline order
        // below. Only edges 0 and 20 are open: edge 0, between the two shoulder points, is the
        // opening in the main run's wall, and edge 20 is the outlet.
        bool[] mouth = Enumerable.Range(0, outerOutline.Count).Select(i => i is 0 or 20).ToArray();
        return SheetTrayFittingGeometry.Trough(outerOutline, mouth, floor, fitTop,
            wallThickness, mode, innerOutline);
        List<TrayDisplayVector> Outline(bool inset)
        {
            // The inset outline uses a radius larger by the wall thickness and starts its arc at
            // the angle where it meets the flange line: crown 10, wallThickness 2 gives acos(10/12),
            // about 0.586 rad.
            double radius = crown + (inset ? wallThickness : 0), rise = inset ? Math.Acos(crown / radius) : 0;
            // For the outer outline rise is 0, so shoulder is flangeHalf + crown. For the inset
            // outline, crown 10 and wall 2 give 12·sin(0.586) ≈ 6.63, putting the shoulder about
            // 3.37 mm past flangeHalf, still on y = 0.
            double shoulder = flangeHalf + crown - radius * Math.Sin(rise);
            double outer = flangeHalf - (inset ? wallThickness : 0);
            // Vertices 0 and 1 are the shoulders on the main wall line, followed by 18 arc points
            // (vertices 2 to 19) and the two outlet corners (20 and 21). After those come (-outer,
            // crown) and 17 mirrored arc points, 40 vertices in all.
            var outline = new List<TrayDisplayVector> { new(-shoulder, 0, 0), new(shoulder, 0, 0) };
            for (int i = 1; i <= 18; i++)
            {
                double angle = rise + (Math.PI / 2 - rise) * i / 18;
                outline.Add(new(flangeHalf + crown - radius * Math.Sin(angle), crown - radius * Math.Cos(angle), 0));
            }
            outline.Add(new(outer, crown + clearance, 0));
            outline.Add(new(-outer, crown + clearance, 0));
            // This point stands in for the left arc's i = 18 point, which would land on the same
            // (-outer, crown), so the loop below starts at 17.
            outline.Add(new(-outer, crown, 0));
            for (int i = 17; i > 0; i--)
            {
                double angle = rise + (Math.PI / 2 - rise) * i / 18;
                outline.Add(new(-flangeHalf - crown + radius * Math.Sin(angle), crown - radius * Math.Cos(angle), 0));
            }
            return outline;
        }
    }
}
