/*
 * Builds preview face meshes for cable ladder bends and for tee and cross junctions by generating
 * straight ladder geometry and then reshaping it. Bend and each junction corner arc go through
 * Sweep, which cuts a straight into slices, drops the end faces at inner seams and passes every
 * vertex through a warp function. Junction also places rungs by hand on the main run, the branch
 * and the diagonals, stretching each rung between the rails. Both public paths reject results
 * above 150000 faces.
 */
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal static class CableLadderFittingGeometry
{
    /// <summary>
    /// Swaps in the product's FIT_T parameter as the thickness when the product has one; otherwise,
    /// including a null product, the profile comes back unchanged.
    /// </summary>
    private static TrayProfile Body(TrayProfile p, TrayProductSnapshot? product)
    {
        return product?.Parameters.TryGetValue("FIT_T", out var t) == true ? p with { ThicknessMm = t } : p;
    }

    /// <summary>
    /// Builds a single-segment plan from the origin along +X with +Z up, the undistorted ladder
    /// that Sweep and Junction then reshape.
    /// </summary>
    private static DirectTrayPlan Straight(double length)
    {
        return new DirectTrayPlan(
            new[] { TrayDisplayMath.CreateFrame(new(0, 0, 0), new(length, 0, 0), new(0, 0, 1)) },
            Array.Empty<TrayFittingShape>(),
            Array.Empty<DirectTrayPart>());
    }

    private static TrayPreviewFace Map(TrayPreviewFace f, Func<TrayDisplayVector, TrayDisplayVector> map) => new(map(f.A), map(f.B), map(f.C), map(f.D));

    private static IEnumerable<TrayDisplayVector> Points(TrayPreviewFace f) => new[] { f.A, f.B, f.C, f.D };

    internal static IReadOnlyList<TrayPreviewFace> Bend(TrayProfile profile, TrayFittingShape shape, TrayProductSnapshot? product)
    {
        profile = Body(profile, product);
        profile.Validate();
        TrayFittingMath.Rectangles(profile, shape);
        var arc = shape.Radius * shape.Angle;
        // The swept straight is the arc plus one collar at each end: a 300 radius, a π/2 angle and
        // 50 collars give about 471 + 100 = 571.
        var length = arc + 2 * shape.Collar;
        // Uses one slice per started 5 degrees, with at least one: a π/2 bend gives ceil(90 / 5) =
        // 18 slices.
        return Sweep(profile, length, p =>
        {
            // s is the distance past the first collar. The angle is clamped so collar points keep
            // the end tangent, and the two adjustments below move them straight along that
            // tangent.
            var s = p.X - shape.Collar;
            var angle = Math.Clamp(s / shape.Radius, 0, shape.Angle);
            var tangent = new TrayDisplayVector(Math.Cos(angle), Math.Sin(angle), 0);
            var centre = new TrayDisplayVector(
                shape.Radius * Math.Sin(angle),
                shape.Radius * (1 - Math.Cos(angle)),
                0);
            if (s < 0) centre += tangent * s;
            if (s > arc) centre += tangent * (s - arc);
            // The centreline lies in the XY plane. p.Y is carried along outward × tangent and p.Z
            // along outward before shape.Point maps the result.
            var outward = new TrayDisplayVector(
                -shape.OpeningY * Math.Sin(angle),
                shape.OpeningY * Math.Cos(angle),
                shape.OpeningZ);
            var source = centre + outward.Cross(tangent) * p.Y + outward * p.Z;
            return shape.Point(source);
        }, Math.Max(1, (int)Math.Ceiling(shape.Angle / (5 * Math.PI / 180))));
    }

    /// <summary>
    /// Keeps only faces that pass selectRail. Rungs, when included, are built once over the whole
    /// length and warped without slicing.
    /// </summary>
    private static IReadOnlyList<TrayPreviewFace> Sweep(TrayProfile profile, double length, Func<TrayDisplayVector, TrayDisplayVector> warp, int slices, Func<TrayPreviewFace, bool>? selectRail = null, bool includeRungs = true)
    {
        var all = new List<TrayPreviewFace>();
        var step = length / slices;
        // Builds the cross-section for one slice length and reuses it for every slice by shifting
        // it along X.
        var cross = CableLadderGeometry.Build(profile, Straight(step), true, false, false);
        for (var s = 0; s < slices; s++)
        {
            foreach (var f in cross)
            {
                if (selectRail is not null && !selectRail(f)) continue;
                // Faces lying wholly in the plane x = 0 or x = step are end caps. They are kept
                // only at the first slice's start and the last slice's end, so no caps appear at
                // inner seams.
                var atStart = Points(f).All(p => Math.Abs(p.X) < 1e-8);
                var atEnd = Points(f).All(p => Math.Abs(p.X - step) < 1e-8);
                if (atStart && s > 0 || atEnd && s < slices - 1) continue;
                var offset = s * step;
                // The shift is applied before warp, so warp sees positions along the full swept
                // length.
                all.Add(Map(f, p => warp(p + new TrayDisplayVector(offset, 0, 0))));
            }
        }
        if (includeRungs) all.AddRange(CableLadderGeometry.Build(profile, Straight(length), false, true, true).Select(f => Map(f, warp)));
        if (all.Count > 150000) throw new InvalidDataException("Ladder fitting exceeds the mesh budget.");
        return all;
    }

    /// <summary>
    /// Adds arcs and straight rail pieces first, then rungs. A reducer is rejected before any
    /// geometry is built.
    /// </summary>
    internal static IReadOnlyList<TrayPreviewFace> Junction(TrayJunctionDefinition d)
    {
        d.Validate();
        if (d.Kind == TrayJunctionKind.Reducer) throw new InvalidDataException("A ladder reducer model is not available.");
        var p = Body(d.InletProfile, d.Part.Product);
        var l = p.Ladder;
        var a = d.MainHalfLength;
        // radius reaches the rail's centre, and offset is the distance from the ladder centreline
        // to each rail's centre.
        var radius = d.Radius + l.RailWidthMm / 2;
        var offset = (p.WidthMm - l.RailWidthMm) / 2;
        var faces = new List<TrayPreviewFace>();

        // A cross gets four corner arcs centred at (±a, ±a); other kinds get only the two at
        // positive Y.
        foreach (var sy in d.Kind == TrayJunctionKind.Cross ? new[] { -1, 1 } : new[] { 1 })
        {
            foreach (var sx in new[] { -1, 1 })
            {
                // Each corner is a quarter circle of 18 slices that keeps only faces at positive Y
                // and has no rungs. At angle 0 the radial vector points from the corner toward the
                // centreline in Y.
                faces.AddRange(Sweep(p, radius * Math.PI / 2, v =>
                {
                    var angle = v.X / radius;
                    var radial = new TrayDisplayVector(-sx * Math.Sin(angle), -sy * Math.Cos(angle), 0);
                    return new TrayDisplayVector(sx * a, sy * a, 0) + radial * (radius + v.Y - offset) + new TrayDisplayVector(0, 0, v.Z);
                }, 18, f => Points(f).All(v => v.Y > 0), false));
            }
        }

        if (d.Kind == TrayJunctionKind.Tee)
        {
            // A tee closes the side opposite its branch with a straight rail over -a to a, keeping
            // only faces at negative Y.
            faces.AddRange(CableLadderGeometry.Build(p, Straight(2 * a), true, false, false).Where(f => Points(f).All(v => v.Y < 0)).Select(f => Map(f, v => v - new TrayDisplayVector(a, 0, 0))));
        }

        // Builds the rung once, with end clearance on both sides; Branch and Parallel then stretch
        // copies of it.
        var rungLength = l.RungWidthMm + 2 * l.EndClearanceMm;
        var rung = CableLadderGeometry.Build(p, Straight(rungLength), false, true, false);
        var span = p.WidthMm / 2 - l.RailWidthMm + p.ThicknessMm;
        // Gives the Y where the corner arc centred at (a, a) passes position x, or a when x lies
        // beyond the arc's reach.
        double BranchZ(double x)
        {
            return a - Math.Sqrt(Math.Max(0, radius * radius - Math.Pow(a - Math.Abs(x), 2)));
        }
        void Branch(double station, bool branch)
        {
            faces.AddRange(rung.Select(f => Map(f, v =>
            {
                var x = station + v.X - rungLength / 2;
                var end = BranchZ(x);
                var start = d.Kind == TrayJunctionKind.Tee && !branch ? -offset : -end;
                // Maps v.Y from -span to span linearly onto start to end, so each rung meets the
                // rails on both sides. Branch rungs are turned a quarter turn by the swap to (-z,
                // x).
                var z = start + (v.Y / span + 1) * (end - start) / 2;
                return branch ? new TrayDisplayVector(-z, x, v.Z) : new TrayDisplayVector(x, z, v.Z);
            })));
        }

        foreach (var station in CableLadderGeometry.Centres(2 * a, l.RungWidthMm, l.PitchMm, l.EndClearanceMm).Select(x => x - a))
        {
            // Skips main-run stations within offset plus one rung width of the centre, leaving the
            // opening where the branch joins.
            if (Math.Abs(station) <= offset + l.RungWidthMm) continue;
            Branch(station, false);
        }

        var cross = d.Kind == TrayJunctionKind.Cross;
        // A cross places branch rungs over -a to a, while a tee places them only over 0 to a, on
        // its branch side.
        foreach (var station in CableLadderGeometry.Centres(cross ? 2 * a : a, l.RungWidthMm, l.PitchMm, l.EndClearanceMm).Select(x => x - (cross ? a : 0)))
        {
            if (Math.Abs(station) <= offset + l.RungWidthMm) continue;
            Branch(station, true);
        }

        // Lays a rung from first to last, stretching v.Y along the segment and v.X across it.
        // Outside a cross, Y is clamped to at least -width/2 so no rung passes the straight side.
        void Parallel(TrayDisplayVector first, TrayDisplayVector last)
        {
            var delta = last - first;
            var along = delta.Unit();
            var across = new TrayDisplayVector(along.Y, -along.X, 0);
            faces.AddRange(rung.Select(f => Map(f, v =>
            {
                var z = (first + last) / 2 + along * (v.Y / span * delta.Length / 2) + across * (v.X - rungLength / 2) + new TrayDisplayVector(0, 0, v.Z);
                if (d.Kind != TrayJunctionKind.Cross)
                {
                    var min = -p.WidthMm / 2;
                    z = z with { Y = Math.Max(z.Y, min) };
                }
                return z;
            })));
        }

        // c is the coordinate of each arc's 45° point, (a - r/√2, a - r/√2) for the arc centred at
        // (a, a).
        var c = a - radius / Math.Sqrt(2);
        if (d.Kind == TrayJunctionKind.Cross)
        {
            Parallel(new(-c, -c, 0), new(c, c, 0));
            Parallel(new(c, -c, 0), new(-c, c, 0));
        }
        else
        {
            Parallel(new(-c, -offset, 0), new(c, c, 0));
            Parallel(new(c, -offset, 0), new(-c, c, 0));
        }

        if (faces.Count > 150000) throw new InvalidDataException("Ladder junction exceeds the mesh budget.");
        return faces;
    }
}
