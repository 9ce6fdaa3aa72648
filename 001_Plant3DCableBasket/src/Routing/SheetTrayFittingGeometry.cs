/*
 * Builds preview face lists for sheet-metal tray bends and tee/cross junctions. Bend either passes
 * a height-adjusted profile to the shared route mesh or, when the product has a FIT_SHAPE
 * parameter, draws a chamfered flat bend or a vertical bend itself. Chamfered and Junction both
 * produce a closed plan outline with one mouth flag per edge. Trough turns that outline into a
 * floor with gauge-thick walls, and AddCap ear-clips it into flat caps. Vertical instead extrudes
 * a side profile across the tray width. Triangles are stored as four-corner faces whose last
 * corner repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>Sheet bend and tee/cross preview geometry.</summary>
internal static class SheetTrayFittingGeometry
{
    /// <summary>
    /// One tolerance serves coincident points, angle checks, zero-length edges and the turn tests
    /// in both ear clippers.
    /// </summary>
    private const double Eps = 1e-7;

    /// <summary>
    /// Plans a flat bend in three steps. The outer wall is two straight legs joined by one chamfer,
    /// and the inner wall follows an 18-segment arc of radius R about the bend centre (0,
    /// shape.Radius). Trough then extrudes the plan, and shape.Point places it.
    /// </summary>
    private static IReadOnlyList<TrayPreviewFace> Chamfered(TrayProfile profile,
        TrayFittingShape shape, DirectTrayPart part, TrayGraphicsMode mode)
    {
        // The frame must be flat (OpeningY zero) and turn 45° or 90°. Because && binds tighter
        // than ||, either failure throws.
        if (shape.OpeningY != 0 || Math.Abs(shape.Angle - Math.PI / 2) > Eps &&
            Math.Abs(shape.Angle - Math.PI / 4) > Eps)
        {
            throw new System.IO.InvalidDataException(
                "CPERC requires its horizontal 45/90 degree frame.");
        }
        var p = part.Product.Parameters;
        double half = profile.WidthMm / 2;
        double inner = p["R"];
        double collar = p["C"];
        double radius = shape.Radius;
        double angle = shape.Angle;
        // mid is R plus the full width, the outer-wall radius about the centre; inner-wall points
        // use R.
        double mid = inner + 2 * half;
        // cut is the tangent length from a leg's tangent point to a chamfer that touches the mid
        // circle at angle/2. For example, angle 90° and mid 400 give tan(22.5°) ≈ 0.4142, so cut ≈
        // 165.7.
        double cut = mid * Math.Tan(angle / 4);
        // u is the outlet leg direction; g1 and g2 are the outer and inner wall points at the
        // outlet angle.
        var u = new TrayDisplayVector(Math.Cos(angle), Math.Sin(angle), 0);
        var g1 = new TrayDisplayVector(mid * Math.Sin(angle), radius - mid * Math.Cos(angle), 0);
        var g2 = new TrayDisplayVector(inner * Math.Sin(angle), radius - inner * Math.Cos(angle), 0);
        // The order runs along the inlet leg at y = -half, over the chamfer, out to the outlet
        // collar, across the outlet mouth, and back along the inner arc.
        var outer = new List<TrayDisplayVector>
        {
            new TrayDisplayVector(-collar, -half, 0),
            new TrayDisplayVector(cut, -half, 0),
            g1 - u * cut,
            g1 + u * collar,
            g2 + u * collar,
            g2
        };
        const int segmentsPerQuadrant = 18;
        // Starting at i = 1 skips the outlet-angle point already added as g2; i = 18 lands on
        // angle 0.
        for (int i = 1; i <= segmentsPerQuadrant; i++)
        {
            double a = angle * (1 - i / (double)segmentsPerQuadrant);
            outer.Add(new TrayDisplayVector(
                inner * Math.Sin(a),
                radius - inner * Math.Cos(a),
                0));
        }
        outer.Add(new TrayDisplayVector(-collar, half, 0));
        // Only two edges are mouths: edge 3, between the two outlet collar ends, and the closing
        // edge back to (-collar, -half) at the inlet. Every other edge gets a wall.
        bool[] mouth = Enumerable.Range(0, outer.Count).Select(i => i == 3 ||
            i == outer.Count - 1).ToArray();
        double fitHeight = p["FIT_H"];
        // FIT_H must be present, while FIT_T falls back to the profile gauge.
        double fitThickness = p.TryGetValue("FIT_T", out double thickness)
            ? thickness : profile.ThicknessMm;
        // The trough starts at the bottom of the connecting profile and rises FIT_H from there.
        var faces = Trough(outer, mouth, -profile.HeightMm / 2,
            -profile.HeightMm / 2 + fitHeight, fitThickness, mode);
        return faces.Select(f =>
        {
            // Local z is scaled by OpeningZ before placing, so a negative OpeningZ mirrors the
            // body downward.
            var reviewedPlane = Map(f, v => shape.Point(new TrayDisplayVector(
                v.X, v.Y, shape.OpeningZ * v.Z)));
            // Mirroring flips the winding, so the corners are reversed. Triangles, stored with C
            // equal to D, become C, B, A, A so that the repeated corner stays last.
            if (shape.OpeningZ < 0)
            {
                return reviewedPlane.C != reviewedPlane.D
                    ? new TrayPreviewFace(reviewedPlane.D, reviewedPlane.C,
                        reviewedPlane.B, reviewedPlane.A)
                    : new TrayPreviewFace(reviewedPlane.C, reviewedPlane.B,
                        reviewedPlane.A, reviewedPlane.A);
            }
            return reviewedPlane;
        }).ToArray();
    }

    /// <summary>
    /// Builds a 90° vertical bend as a side section in local x-y, extruded across the width along
    /// local z. The sign of OpeningY picks the rising direction and swaps the FIT_R_OUT and R radii
    /// between the lower and upper sheet lines.
    /// </summary>
    private static IReadOnlyList<TrayPreviewFace> Vertical(TrayProfile profile,
        TrayFittingShape shape, DirectTrayPart part, TrayGraphicsMode mode)
    {
        if (shape.OpeningY == 0 || Math.Abs(shape.Angle - Math.PI / 2) > Eps)
            throw new System.IO.InvalidDataException(
                "The nonconcentric sheet fitting needs its vertical 90 degree frame.");
        var p = part.Product.Parameters;
        double fitHeight = p["FIT_H"],
            half = profile.WidthMm / 2,
            thickness = p.TryGetValue("FIT_T", out double fitThickness) ? fitThickness : profile.ThicknessMm,
            lower = -shape.OpeningY * profile.HeightMm / 2,
            upper = lower + shape.OpeningY * fitHeight,
            outerRadius = shape.OpeningY > 0 ? p["FIT_R_OUT"] : p["R"],
            innerRadius = shape.OpeningY > 0 ? p["R"] : p["FIT_R_OUT"];
        // Traces one sheet line at offset z: a run at height z from -Collar, a quarter arc, then a
        // rise at x = Radius - z up to Radius + Collar. For example, Radius 300, z -50 and radius
        // 100 arc from (250, -50) to (350, 50). Every call returns 21 points, so the three lines
        // can be indexed in step.
        List<TrayDisplayVector> Level(double z, double radius)
        {
            var lowRun = shape.Radius - z - radius;
            var gutterTop = z + radius;
            var result = new List<TrayDisplayVector> { new(-shape.Collar, z, 0) };
            const int segments = 18;
            for (int i = 0; i <= segments; i++)
            {
                double angle = Math.PI / 2 * i / segments;
                result.Add(new(lowRun + radius * Math.Sin(angle),
                    gutterTop - radius * Math.Cos(angle), 0));
            }
            result.Add(new(shape.Radius - z, shape.Radius + shape.Collar, 0));
            return result;
        }
        var loweringSheet = Level(lower, outerRadius);
        var raisingSheet = Level(upper, innerRadius);
        // The closed section runs along the upper line, then back along the lower line reversed.
        var floor = raisingSheet.Concat(loweringSheet.AsEnumerable().Reverse()).ToList();
        var faces = new List<TrayPreviewFace>();
        // Triangulate needs counter-clockwise input, so a clockwise polygon is reversed first;
        // positive picks which side each cap faces.
        void Cap(List<TrayDisplayVector> polygon, double z, bool positive)
        {
            TrayDisplayVector Z(TrayDisplayVector v) => new(v.X, v.Y, z);
            var local = polygon.ToList();
            if (SignedArea(local) < 0) local.Reverse();
            foreach (var (point0, point1, point2) in Triangulate(local))
            {
                faces.Add(positive
                    ? new(Z(point0), Z(point1), Z(point2), Z(point2))
                    : new(Z(point2), Z(point1), Z(point0), Z(point0)));
            }
        }
        // Extrudes segment a-b between two width positions. Zero-length segments, such as an arc
        // collapsed by a zero radius, add nothing.
        void Edge(TrayDisplayVector a, TrayDisplayVector b, double low, double high, bool forward)
        {
            if ((a - b).Length < Eps) return;
            faces.Add(forward
                ? new(At(a, low), At(b, low), At(b, high), At(a, high))
                : new(At(b, low), At(a, low), At(a, high), At(b, high)));
        }
        // Lightweight treats the section as one solid slab across the full width, with both side
        // caps and a band around its perimeter.
        if (mode == TrayGraphicsMode.Lightweight)
        {
            Cap(floor, -half, false);
            Cap(floor, half, true);
            bool upwards = SignedArea(floor) > 0;
            for (int i = 0; i < floor.Count; i++)
                Edge(floor[i], floor[(i + 1) % floor.Count], -half, half, upwards);
        }
        else
        {
            // Offsetting the lower line by the gauge toward the opening, and shrinking its radius
            // by the same amount, keeps the arc centre fixed. The result is the top face of the
            // bottom sheet.
            var upperGutter = Level(lower + shape.OpeningY * thickness, outerRadius - shape.OpeningY * thickness);
            // This outline lies between the top line and the bottom sheet's upper face, giving the
            // inner face of each side wall.
            var upperFloor = raisingSheet.Concat(upperGutter.AsEnumerable().Reverse()).ToList();
            Cap(floor, -half, false);
            Cap(floor, half, true);
            Cap(upperFloor, -half + thickness, true);
            Cap(upperFloor, half - thickness, false);
            // floor walks the lowering line backwards, so edges taken forward along loweringSheet
            // need the opposite sign test to Lightweight; inner faces flip again.
            bool positiveUp = SignedArea(floor) < 0;
            // The lowering line spans the full width as the outside of the bottom, and the gutter
            // spans between the walls as its inside. The raising line only closes the tops of the
            // two wall strips.
            for (int i = 0; i + 1 < loweringSheet.Count; i++)
            {
                Edge(loweringSheet[i], loweringSheet[i + 1], -half, half, positiveUp);
                Edge(upperGutter[i], upperGutter[i + 1], -half + thickness, half - thickness, !positiveUp);
                Edge(raisingSheet[i], raisingSheet[i + 1], -half, -half + thickness, !positiveUp);
                Edge(raisingSheet[i], raisingSheet[i + 1], half - thickness, half, !positiveUp);
            }
            // Closes both ends of the section: index 0 at the inlet collar, the last index at the
            // outlet collar.
            for (int end = 0; end < 2; end++)
            {
                int j = end == 0 ? 0 : raisingSheet.Count - 1;
                bool ending = end == 0 ? positiveUp : !positiveUp;
                Edge(raisingSheet[j], loweringSheet[j], -half, -half + thickness, ending);
                Edge(raisingSheet[j], loweringSheet[j], half - thickness, half, ending);
                Edge(upperGutter[j], loweringSheet[j], -half + thickness, half - thickness, ending);
            }
        }
        return faces.Select(f => Map(f, shape.Point)).ToArray();
    }

    private static TrayPreviewFace Map(TrayPreviewFace f,
        Func<TrayDisplayVector, TrayDisplayVector> map) => new(
        map(f.A), map(f.B), map(f.C), map(f.D));

    /// <summary>
    /// Shoelace sum, positive for counter-clockwise order; a unit square listed counter-clockwise
    /// gives 1.
    /// </summary>
    private static double SignedArea(IReadOnlyList<TrayDisplayVector> p) =>
        Enumerable.Sum(Enumerable.Range(0, p.Count), i => (p[i].Cross(p[(i + 1) % p.Count])).Z) / 2;

    /// <summary>
    /// Ear-clips a counter-clockwise polygon after dropping consecutive near-duplicates. Fewer than
    /// three remaining points yield no triangles.
    /// </summary>
    private static IReadOnlyList<(TrayDisplayVector A, TrayDisplayVector B, TrayDisplayVector C)> Triangulate(List<TrayDisplayVector> source)
    {
        var points = source.ToList();
        // Walking backwards lets RemoveAt leave unvisited indices intact; the wrap-around pair is
        // checked too.
        for (int i = points.Count - 1; i >= 0; i--)
            if ((points[i] - points[(i + 1) % points.Count]).Length < Eps) points.RemoveAt(i);
        var triangles = new List<(TrayDisplayVector A, TrayDisplayVector B, TrayDisplayVector C)>();
        while (points.Count > 3)
        {
            bool clipped = false;
            for (int i = 0; i < points.Count; i++)
            {
                int previous = (i + points.Count - 1) % points.Count;
                int next = (i + 1) % points.Count;
                var a = points[previous]; var b = points[i]; var c = points[next];
                // Reflex or nearly straight tips cannot be ears.
                if (((b - a).Cross(c - b)).Z <= Eps) continue;
                // The containment test is inclusive within Eps, so a vertex lying on the ear's
                // edge also blocks it.
                bool containsOther = points.Where((_, k) => k != previous && k != i && k != next)
                    .Any(v => ((b - a).Cross(v - a)).Z >= -Eps &&
                              ((c - b).Cross(v - b)).Z >= -Eps &&
                              ((a - c).Cross(v - c)).Z >= -Eps);
                if (containsOther) continue;
                triangles.Add((a, b, c)); points.RemoveAt(i); clipped = true; break;
            }
            if (!clipped) throw new System.IO.InvalidDataException("The dedicated sheet profile cannot be triangulated.");
        }
        if (points.Count == 3) triangles.Add((points[0], points[1], points[2]));
        return triangles;
    }

    internal static IReadOnlyList<TrayPreviewFace> Bend(
        TrayProfile profile,
        TrayFittingShape shape, DirectTrayPart part,
        TrayGraphicsMode mode = TrayGraphicsMode.Detailed)
    {
        // A null Product fails the pattern and throws, so the Parameters accesses below never see
        // a null Product.
        if (!SheetTrayBranchGeometry.IsSheet(profile) || part.Product?.Role is not ("HorizontalBend" or "VerticalBend"))
            throw new System.IO.InvalidDataException(
                "A reviewed sheet fitting body needs an open sheet section and bend product.");
        var parameters = part.Product.Parameters;
        // A FIT_SHAPE of 1 selects the chamfered body and any other value the vertical one; each
        // checks its own frame.
        if (parameters.TryGetValue("FIT_SHAPE", out double cutKind))
            return cutKind == 1
                ? Chamfered(profile, shape, part, mode)
                : Vertical(profile, shape, part, mode);
        double fitHeight = parameters.TryGetValue("FIT_H", out double height)
            ? height
            : profile.HeightMm;
        double fitThickness = parameters.TryGetValue("FIT_T", out double thickness)
            ? thickness
            : profile.ThicknessMm;
        // The body copies the profile with the fitting's own height and gauge, and is validated
        // before meshing.
        var body = profile with { HeightMm = fitHeight, ThicknessMm = fitThickness };
        body.Validate();
        // Re-center the nested gutter at the shared port, then let the same
        // route mesh turn it.
        var local = shape with
        {
            Origin = shape.Origin + shape.Direction(new TrayDisplayVector(
                0, 0, shape.OpeningZ * (fitHeight - profile.HeightMm) / 2))
        };
        // The mesh is built from a plan holding only this re-centred shape.
        return TrayRoutePreviewMesh.Build(body, new DirectTrayPlan([],
            [local], [null], null, null), mode);
    }

    /// <summary>Sheet tee/cross body over an open trough with rounded inner corners.</summary>
    internal static IReadOnlyList<TrayPreviewFace> Junction(
        TrayJunctionDefinition d, TrayGraphicsMode mode = TrayGraphicsMode.Detailed)
    {
        if (d.Kind is not (TrayJunctionKind.Tee or TrayJunctionKind.Cross) ||
            !SheetTrayBranchGeometry.IsSheet(d.InletProfile) ||
            d.BranchProfile is null || d.Radius <= 0 || !Enum.IsDefined(mode))
            throw new System.IO.InvalidDataException(
                "A curved sheet fitting needs an open Tee/Cross and reviewed radius.");
        double mainHalf = d.MainHalfLength, reach = d.BranchReach;
        double half = d.InletProfile.WidthMm / 2;
        double branchHalf = d.BranchProfile.WidthMm / 2, equalRadius = d.Radius;
        // Each takeout must contain the corner arc. With branchHalf 100 and radius 50, mainHalf
        // must be at least 150; equality within Eps is allowed.
        if (mainHalf < branchHalf + equalRadius - Eps || reach < half + equalRadius - Eps)
            throw new System.IO.InvalidDataException(
                "The fitting takeouts cannot contain its reviewed corner radius.");
        // An edge is a mouth when both of its ends lie on one main end at ±mainHalf, on the branch
        // end at +reach, or, for a cross, on the end at -reach.
        bool Boundary(TrayDisplayVector p, TrayDisplayVector q) =>
            Math.Abs(Math.Abs(p.X) - mainHalf) < Eps && Math.Abs(p.X - q.X) < Eps ||
            Math.Abs(p.Y - reach) < Eps && Math.Abs(q.Y - reach) < Eps ||
            d.Kind == TrayJunctionKind.Cross && Math.Abs(p.Y + reach) < Eps &&
            Math.Abs(q.Y + reach) < Eps;
        double thickness = d.Part.Product?.Parameters.TryGetValue("FIT_T", out double fit) == true
            ? fit : d.InletProfile.ThicknessMm;
        double structuralHeight = d.Part.Product?.Parameters.TryGetValue("FIT_H", out double height) == true
            ? height : d.InletProfile.HeightMm;
        double low = -d.InletProfile.HeightMm / 2;
        double high = low + structuralHeight;
        // The gauge must be positive and below FIT_H, and two walls must fit inside both the main
        // width and the branch width.
        if (thickness <= 0 || structuralHeight <= thickness ||
            2 * thickness >= Math.Min(half * 2, branchHalf * 2))
            throw new System.IO.InvalidDataException(
                "The fitting body gauge must leave open ports.");
        bool cross = d.Kind == TrayJunctionKind.Cross;
        // Counter-clockwise plan outline: a main run across x, plus a branch toward +y (and, for a
        // cross, toward -y).
        var source = cross
            ? new List<TrayDisplayVector> {
                new(-mainHalf, -half, 0), new(-branchHalf, -half, 0),
                new(-branchHalf, -reach, 0), new(branchHalf, -reach, 0),
                new(branchHalf, -half, 0), new(mainHalf, -half, 0),
                new(mainHalf, half, 0), new(branchHalf, half, 0),
                new(branchHalf, reach, 0), new(-branchHalf, reach, 0),
                new(-branchHalf, half, 0), new(-mainHalf, half, 0)
            }
            : new List<TrayDisplayVector> {
                new(-mainHalf, -half, 0), new(mainHalf, -half, 0), new(mainHalf, half, 0),
                new(branchHalf, half, 0), new(branchHalf, reach, 0),
                new(-branchHalf, reach, 0), new(-branchHalf, half, 0), new(-mainHalf, half, 0)
            };
        var outer = new List<TrayDisplayVector>();
        for (int i = 0; i < source.Count; i++)
        {
            var previous = source[(i + source.Count - 1) % source.Count];
            var corner = source[i];
            var next = source[(i + 1) % source.Count];
            var inboundU = (corner - previous).Unit();
            var outboundU = (next - corner).Unit();
            // A right turn marks a reflex corner where a branch meets the main run; these corners
            // are rounded.
            if (inboundU.Cross(outboundU).Z < -Eps)
            {
                // For a tee corner (b, h), inbound (-1, 0) and outbound (0, 1) put the centre at
                // (b + r, h + r). The arc rotates clockwise from (b + r, h) to (b, h + r).
                var ninety = corner - inboundU * equalRadius + outboundU * equalRadius;
                var start = -outboundU * equalRadius;
                const int arcSegments = 18;
                for (int j = 0; j <= arcSegments; j++)
                {
                    double a = -Math.PI / 2 * j / arcSegments;
                    outer.Add(ninety + new TrayDisplayVector(
                        start.X * Math.Cos(a) - start.Y * Math.Sin(a),
                        start.X * Math.Sin(a) + start.Y * Math.Cos(a), 0));
                }
                continue;
            }
            outer.Add(corner);
        }
        // When a takeout exactly fits its radius, an arc end coincides with a source corner, and
        // the duplicate is dropped.
        for (int i = outer.Count - 1; i >= 0; i--)
            if ((outer[i] - outer[(i + 1) % outer.Count]).Length < Eps)
                outer.RemoveAt(i);
        return Trough(outer, Enumerable.Range(0, outer.Count)
            .Select(i => Boundary(outer[i], outer[(i + 1) % outer.Count])).ToArray(),
            low, high, thickness, mode);
    }

    /// <summary>Generic open trough: bottom plus gauge-thick walls with one
    /// mitred inner corner per plan vertex.</summary>
    internal static IReadOnlyList<TrayPreviewFace> Trough(
        List<TrayDisplayVector> outer, bool[] mouth,
        double low, double high, double t, TrayGraphicsMode mode,
        IReadOnlyList<TrayDisplayVector>? innerOutline = null)
    {
        // floor is the top of the bottom sheet.
        double floor = low + t;
        var faces = new List<TrayPreviewFace>();
        // A supplied inner outline is used as given and is indexed in step with outer.
        List<TrayDisplayVector> inner = innerOutline?.ToList() ?? new();
        if (innerOutline is null)
        {
            // Each inner corner meets two lines offset inward from the adjacent edges by the
            // gauge, or by zero for a mouth edge. The left normal (-y, x) points inward for
            // counter-clockwise outlines.
            for (int i = 0; i < outer.Count; i++)
            {
                int prev = (i + outer.Count - 1) % outer.Count;
                var corner = outer[i];
                var next = outer[(i + 1) % outer.Count];
                var inU = (corner - outer[prev]).Unit();
                var outU = (next - corner).Unit();
                var prevInN = new TrayDisplayVector(-inU.Y, inU.X, 0);
                var nextInN = new TrayDisplayVector(-outU.Y, outU.X, 0);
                // mouth[prev] is the incoming edge and mouth[i] the outgoing one. At tee corner
                // (mainHalf, -half), wall then mouth gives offsets t and 0, so the inner corner is
                // (mainHalf, -half + t) and stays on the open end.
                double previousFloorOffset = mouth[prev] ? 0 : t, nextFloorOffset = mouth[i] ? 0 : t;
                // Cramer's rule on the two offset lines; straight-through corners have a zero
                // determinant.
                double denominator = prevInN.X * nextInN.Y - prevInN.Y * nextInN.X;
                if (Math.Abs(denominator) < Eps)
                    // Parallel inward normals make the corner singular, so offset
                    // along the incoming wall's normal instead.
                    inner.Add(corner + prevInN * previousFloorOffset);
                else
                {
                    // Solve the two wall lines together.
                    inner.Add(corner + new TrayDisplayVector(
                        (previousFloorOffset * nextInN.Y - prevInN.Y * nextFloorOffset) / denominator,
                        (prevInN.X * nextFloorOffset - previousFloorOffset * nextInN.X) / denominator, 0));
                }
            }
        }
        // The bottom cap faces down.
        AddCap(outer, low, true, faces);
        // Lightweight draws a closed solid prism and shows no mouths.
        if (mode == TrayGraphicsMode.Lightweight)
        {
            AddCap(outer, high, false, faces);
            for (int i = 0; i < outer.Count; i++)
            {
                var p = outer[i];
                var q = outer[(i + 1) % outer.Count];
                faces.Add(new TrayPreviewFace(Z(p, low), Z(q, low), Z(q, high), Z(p, high)));
            }
            return faces;
        }
        // Only Detailed draws the inner floor; other non-Lightweight modes skip it and the mouth
        // strips.
        if (mode == TrayGraphicsMode.Detailed)
            AddCap(inner, floor, false, faces);
        for (int i = 0; i < outer.Count; i++)
        {
            int next = (i + 1) % outer.Count;
            var p = outer[i];
            var q = outer[next];
            var pin = inner[i];
            var qin = inner[next];
            // A mouth keeps only the thickness of the floor across its opening.
            if (mouth[i])
            {
                // An open mouth only keeps the floor edge strip.
                if (mode == TrayGraphicsMode.Detailed)
                    faces.Add(new(Z(p, low), Z(q, low), Z(q, floor), Z(p, floor)));
                continue;
            }
            faces.Add(new(Z(p, low), Z(q, low), Z(q, high), Z(p, high)));
            if (mode == TrayGraphicsMode.Lightweight) continue;
            // Listing qin before pin turns the inner wall face toward the trough's interior.
            faces.Add(new(Z(qin, floor), Z(pin, floor), Z(pin, high), Z(qin, high)));
            // Top rim of the wall; the wall ends beside a mouth are closed.
            faces.Add(new(Z(p, high), Z(q, high), Z(qin, high), Z(pin, high)));
            if (mouth[(i + outer.Count - 1) % outer.Count])
                faces.Add(new(Z(p, floor), Z(p, high), Z(pin, high), Z(pin, floor)));
            if (mouth[next])
                faces.Add(new(Z(q, floor), Z(qin, floor), Z(qin, high), Z(q, high)));
        }
        return faces;
    }

    private static TrayDisplayVector Z(TrayDisplayVector v, double z) =>
        new(v.X, v.Y, z);

    internal static TrayDisplayVector At(TrayDisplayVector p, double z) =>
        new(p.X, p.Y, z);

    /// <summary>Ear-clips a planar outline into flat faces at the given height.</summary>
    private static void AddCap(IReadOnlyList<TrayDisplayVector> outline,
        double z, bool reverse, List<TrayPreviewFace> faces)
    {
        // Works on a copy and expects counter-clockwise order; unlike Triangulate, it does not
        // drop duplicate points.
        var polygon = outline.ToList();
        while (polygon.Count > 3)
        {
            bool clipped = false;
            for (int i = 0; i < polygon.Count; i++)
            {
                var p = polygon[(i + polygon.Count - 1) % polygon.Count];
                var c = polygon[i];
                var q = polygon[(i + 1) % polygon.Count];
                // Reflex or nearly straight tips are skipped.
                if (((c - p).Cross(q - c)).Z <= Eps) continue;
                // Skip an ear that contains another vertex of the outline.
                bool containsOther = polygon.Where((_, k) => k != i &&
                    k != (i + 1) % polygon.Count &&
                    k != (i + polygon.Count - 1) % polygon.Count)
                    .Any(v => ((c - p).Cross(v - p)).Z >= -Eps &&
                              ((q - c).Cross(v - c)).Z >= -Eps &&
                              ((p - q).Cross(v - q)).Z >= -Eps);
                if (containsOther) continue;
                // reverse flips the facing; each triangle repeats its last corner to fill the
                // fourth slot.
                faces.Add(reverse ? new(Z(q, z), Z(c, z), Z(p, z), Z(p, z))
                                  : new(Z(p, z), Z(c, z), Z(q, z), Z(q, z)));
                polygon.RemoveAt(i);
                clipped = true;
                break;
            }
            // No clippable ear was found in a full pass.
            if (!clipped) throw new System.IO.InvalidDataException(
                "The curved sheet fitting floor cannot be triangulated.");
        }
        // The last three points form the final triangle.
        if (polygon.Count == 3)
            faces.Add(reverse ? new(Z(polygon[2], z), Z(polygon[1], z), Z(polygon[0], z), Z(polygon[0], z))
                              : new(Z(polygon[0], z), Z(polygon[1], z), Z(polygon[2], z), Z(polygon[2], z)));
    }
}
