/*
 * Turns a routed tray plan of straight frames and bends into a flat list of quad faces for an
 * interactive preview. TrayRoutePreviewMesh.Build is the entry point. It splits sheet-tray bends
 * that carry FIT_H into their own fitting geometry. Otherwise it hands lightweight, ladder or
 * basket profiles to their builders and extrudes any other profile as rectangular prisms.
 * CableLadderGeometry draws ladder straights from rails, lower tubes, braces and rungs, clips them
 * to mitre cut planes and delegates the bends. The sheet path and the ladder builder throw once
 * the face count passes 150,000.
 */
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal static class TrayRoutePreviewMesh
{
    internal static IReadOnlyList<TrayPreviewFace> Build(TrayProfile profile, DirectTrayPlan plan, TrayGraphicsMode mode = TrayGraphicsMode.Detailed)
    {
        profile.Validate();
        if (!Enum.IsDefined(mode)) throw new InvalidDataException("Unknown cable tray graphics mode.");
        // If any bend is a sheet-tray horizontal or vertical bend with FIT_H, the plan is split:
        // the straights are built once with no bends, then each bend is built alone. The recursive
        // calls cannot come back to this branch, because the straights-only plan has no bend parts
        // and each single-bend plan holds a part that failed this test.
        if (plan.BendParts.Any(p => p?.Product is { ModelId: "SheetTray", Role: "HorizontalBend" or "VerticalBend" } && p.Product.Parameters.ContainsKey("FIT_H")))
        {
            var faces = new List<TrayPreviewFace>();
            faces.AddRange(Build(profile, new DirectTrayPlan(plan.Straights, Array.Empty<TrayFittingShape>(), Array.Empty<DirectTrayPart>(), plan.MiterNormals, plan.StraightCuts), mode));
            // The budget is checked after each append, so an oversized route fails before any
            // further bends are built.
            if (faces.Count > 150_000) throw new InvalidDataException("This sheet route exceeds the interactive mesh budget. Split the assembly.");
            for (var i = 0; i < plan.Bends.Count; i++)
            {
                var part = plan.BendParts[i];
                faces.AddRange(part?.Product is { ModelId: "SheetTray", Role: "HorizontalBend" or "VerticalBend" } product && product.Parameters.ContainsKey("FIT_H")
                    ? SheetTrayFittingGeometry.Bend(profile, plan.Bends[i], part, mode)
                    : Build(profile, new DirectTrayPlan(Array.Empty<TrayDisplayFrame>(), new[] { plan.Bends[i] }, new[] { part }, null, null), mode));
                if (faces.Count > 150_000) throw new InvalidDataException("This sheet route exceeds the interactive mesh budget. Split the assembly.");
            }
            return faces;
        }
        // Dispatch order matters: lightweight mode wins over ladder and basket profiles, and a
        // ladder wins over a basket when both are set.
        if (mode == TrayGraphicsMode.Lightweight) return TrayLightweightGeometry.Build(profile, plan, null);
        if (profile.Ladder is not null) return CableLadderGeometry.Build(profile, plan);
        if (profile.Basket is not null) return WireBasketGeometry.Build(profile, plan, null);
        // This is only an initial capacity; the list still grows if more faces are added.
        var prismFaces = new List<TrayPreviewFace>(plan.Straights.Count * 18 + plan.Bends.Count * 258);
        // a–d are the start corners and e–h the matching end corners. The start cap is wound in
        // reverse of the end cap, so the two caps face opposite ways. The four side quads are
        // always added.
        void Prism(TrayDisplayVector a, TrayDisplayVector b, TrayDisplayVector c, TrayDisplayVector d, TrayDisplayVector e, TrayDisplayVector f, TrayDisplayVector g, TrayDisplayVector h, bool capStart, bool capEnd)
        {
            if (capStart) prismFaces.Add(new TrayPreviewFace(a, d, c, b));
            if (capEnd) prismFaces.Add(new TrayPreviewFace(e, f, g, h));
            prismFaces.Add(new TrayPreviewFace(a, b, f, e)); prismFaces.Add(new TrayPreviewFace(b, c, g, f)); prismFaces.Add(new TrayPreviewFace(c, d, h, g)); prismFaces.Add(new TrayPreviewFace(d, a, e, h));
        }
        var hw = profile.WidthMm / 2.0; var hh = profile.HeightMm / 2.0; var t = profile.ThicknessMm;
        // Cross-section rectangles in local Y (width) and Z (height). For example, with width 100,
        // height 50 and thickness 2, the bottom plate spans z −25..−23. Open walls then run from z
        // −23 up to 25. Closed walls stop at 23 under a top plate, and any other profile is one
        // solid block.
        var rectangles = profile.Closed
            ? new[] { new TrayFittingRectangle(-hw, hw, -hh, -hh + t), new TrayFittingRectangle(-hw, -hw + t, -hh + t, hh - t), new TrayFittingRectangle(hw - t, hw, -hh + t, hh - t), new TrayFittingRectangle(-hw, hw, hh - t, hh) }
            : profile.Open
                ? new[] { new TrayFittingRectangle(-hw, hw, -hh, -hh + t), new TrayFittingRectangle(-hw, -hw + t, -hh + t, hh), new TrayFittingRectangle(hw - t, hw, -hh + t, hh) }
                : new[] { new TrayFittingRectangle(-hw, hw, -hh, hh) };
        for (var index = 0; index < plan.Straights.Count; index++)
        {
            var frame = plan.Straights[index];
            var cuts = plan.StraightCuts?[index];
            // With no cuts, an end sits at station 0 or Length. With cuts, CutStation gives a
            // station for each (y, z), so mitred ends slant across the section.
            TrayDisplayVector P(bool end, double y, double z) { var x = cuts == null ? (end ? frame.Length : 0.0) : DirectTrayMath.CutStation(frame, cuts, end, y, z); return frame.Start + frame.X * x + frame.Y * y + frame.Z * z; }
            foreach (var r in rectangles) Prism(P(false, r.MinY, r.MinZ), P(false, r.MaxY, r.MinZ), P(false, r.MaxY, r.MaxZ), P(false, r.MinY, r.MaxZ), P(true, r.MinY, r.MinZ), P(true, r.MaxY, r.MinZ), P(true, r.MaxY, r.MaxZ), P(true, r.MinY, r.MaxZ), true, true);
        }
        foreach (var bend in plan.Bends)
        {
            // A local y maps to radius Radius − rad about a centre at local (0, Radius), swept by
            // angle a. At a = 0 the point is (0, Radius − rad, z).
            Func<double, double, double, TrayDisplayVector> Arc = (a, rad, z) => bend.Point(new TrayDisplayVector(rad * Math.Sin(a), bend.Radius - rad * Math.Cos(a), z));
            // Each segment spans at most π/36 (5°), so a 90° bend gets 18 segments. A zero angle
            // still gets one segment.
            var segments = Math.Max(1, (int)Math.Ceiling(bend.Angle / (Math.PI / 36.0)));
            // Cross-section rectangles for the bend come from TrayFittingMath, not from the list
            // built above.
            var arc = TrayFittingMath.Rectangles(profile, bend);
            for (var index = 0; index < arc.Length; index++)
            {
                var r = arc[index];
                void Collar(bool outlet)
                {
                    // The inlet collar runs along local x from −Collar to 0. The outlet collar
                    // starts at bend.End, and its x and y are rotated by the bend angle about Z so
                    // that it continues the outgoing tangent.
                    Func<double, double, double, TrayDisplayVector> Map = (x, y, z) => bend.Point(outlet
                        ? bend.End + new TrayDisplayVector(x * Math.Cos(bend.Angle) - y * Math.Sin(bend.Angle), x * Math.Sin(bend.Angle) + y * Math.Cos(bend.Angle), z)
                        : new TrayDisplayVector(x, y, z));
                    var start = outlet ? 0.0 : -bend.Collar; var end = outlet ? bend.Collar : 0.0;
                    Prism(Map(start, r.MinY, r.MinZ), Map(start, r.MaxY, r.MinZ), Map(start, r.MaxY, r.MaxZ), Map(start, r.MinY, r.MaxZ), Map(end, r.MinY, r.MinZ), Map(end, r.MaxY, r.MinZ), Map(end, r.MaxY, r.MaxZ), Map(end, r.MinY, r.MaxZ), true, true);
                }
                // Because radius = Radius − y, Radius 300 with MinY −50 and MaxY 50 gives 350 for
                // innerRadius and 250 for outerRadius.
                var outerRadius = bend.Radius - r.MaxY; var innerRadius = bend.Radius - r.MinY;
                for (var segment = 0; segment < segments; segment++)
                {
                    var a = bend.Angle * segment / segments; var b = bend.Angle * (segment + 1) / segments;
                    // Only the first and last segments are capped, so joints inside one arc stay
                    // open.
                    Prism(Arc(a, innerRadius, r.MinZ), Arc(a, outerRadius, r.MinZ), Arc(a, outerRadius, r.MaxZ), Arc(a, innerRadius, r.MaxZ), Arc(b, innerRadius, r.MinZ), Arc(b, outerRadius, r.MinZ), Arc(b, outerRadius, r.MaxZ), Arc(b, innerRadius, r.MaxZ), segment == 0, segment + 1 == segments);
                }
                // Collars shorter than 1e-7 are skipped, so no zero-length prisms are added.
                if (bend.Collar > 1e-7) { Collar(false); Collar(true); }
            }
        }
        return prismFaces;
    }
}
internal static class CableLadderGeometry
{
    /// <summary>
    /// The three flags let callers drop rails, rungs or braces; each part is built only when its
    /// flag is set.
    /// </summary>
    internal static IReadOnlyList<TrayPreviewFace> Build(TrayProfile profile, DirectTrayPlan plan, bool rails = true, bool rungs = true, bool braces = true)
    {
        profile.Validate(); var ladder = profile.Ladder ?? throw new ArgumentException("A ladder section is required.");
        var faces = new List<TrayPreviewFace>();
        for (var index = 0; index < plan.Straights.Count; index++)
        {
            var frame = plan.Straights[index]; var cuts = plan.StraightCuts?[index];
            if (cuts != null) DirectTrayMath.ValidateStockCut(profile, frame, cuts);
            TrayDisplayVector V(double x, double y, double z)
            {
                // Only stations at exactly 0 or Length (within 1e-8) are moved onto the cut
                // surface; inner stations keep their x. LocalToWorld receives x as a fraction of
                // the frame length.
                if (cuts != null && (Math.Abs(x) < 1e-8 || Math.Abs(x - frame.Length) < 1e-8)) x = DirectTrayMath.CutStation(frame, cuts, Math.Abs(x - frame.Length) < 1e-8, y, z);
                return frame.LocalToWorld(new TrayDisplayVector(x / frame.Length, y, z));
            }
            void Box(double x0, double x1, double y0, double y1, double z0, double z1)
            {
                Tube(x0, x1, (y0, z0), (y1, z0), (y1, z1), (y0, z1));
            }
            void Tube(double x0, double x1, (double y, double z) a, (double y, double z) b, (double y, double z) c, (double y, double z) d)
            { Quad(new[] { V(x0, a.y, a.z), V(x0, b.y, b.z), V(x0, c.y, c.z), V(x0, d.y, d.z) }, new[] { V(x1, a.y, a.z), V(x1, b.y, b.z), V(x1, c.y, c.z), V(x1, d.y, d.z) }); }
            // p holds the start ring and q the end ring of a four-sided extrusion. The start cap
            // is wound in reverse, and the sides join each ring edge to the matching edge of the
            // other ring.
            void Quad(TrayDisplayVector[] p, TrayDisplayVector[] q)
            {
                var local = new List<TrayPreviewFace> { new TrayPreviewFace(p[0], p[3], p[2], p[1]), new TrayPreviewFace(q[0], q[1], q[2], q[3]) };
                for (var i = 0; i < 4; i++) local.Add(new TrayPreviewFace(p[i], p[(i+1)%4], q[(i+1)%4], q[i]));
                // Each face is clipped against the start plane and then the end plane, with the
                // end normal negated so both clips keep the span between the cuts.
                if (cuts != null) { local = WireBasketGeometry.Clip(local, new WireBasketGeometry.CutPlane(frame.Start, cuts.StartNormal)); local = WireBasketGeometry.Clip(local, new WireBasketGeometry.CutPlane(frame.Start + frame.X * frame.Length, -cuts.EndNormal)); }
                if (faces.Count + local.Count > 150_000) throw new InvalidDataException("Cable ladder mesh exceeds the interactive budget. Split the route.");
                faces.AddRange(local);
            }
            var topY = profile.HeightMm / 2; var upperY = topY - ladder.RailHeightMm; var th = profile.ThicknessMm;
            // Rail centre offset. With width 400, rail width 60 and tube diameter 40, outer is
            // 170, so the rails span y 140..200 on each side.
            var outer = (profile.WidthMm - Math.Max(ladder.RailWidthMm, ladder.LowerTubeDiameterMm)) / 2;
            foreach (var side in new[] { -1.0, 1.0 })
            {
                var center = side * outer; var y0 = center - ladder.RailWidthMm / 2; var y1 = center + ladder.RailWidthMm / 2;
                if (rails)
                {
                    if (ladder.Solid) Box(0, frame.Length, y0, y1, upperY, topY);
                    else
                    {
                        // A hollow rail is four thickness-th boxes: bottom, top and the two side
                        // walls between them.
                        Box(0, frame.Length, y0, y1, upperY, upperY + th); Box(0, frame.Length, y0, y1, topY - th, topY); Box(0, frame.Length, y0, y0 + th, upperY + th, topY - th); Box(0, frame.Length, y1 - th, y1, upperY + th, topY - th);
                    }
                }
                if (ladder.LowerTubeDiameterMm > 0)
                {
                    // The local y here is the tube centre height, placed so the tube rests on the
                    // bottom of the profile.
                    var radius = ladder.LowerTubeDiameterMm / 2; var y = -profile.HeightMm / 2 + radius;
                    if (rails && ladder.Solid) Box(0, frame.Length, center - radius, center + radius, y - radius, y + radius);
                    if (rails && !ladder.Solid)
                    {
                        for (var i = 0; i < 16; i++)
                        {
                            var a = Math.Tau * i / 16; var b = Math.Tau * (i + 1) / 16;
                            // The hollow tube is a 16-sided ring with wall thickness th.
                            Tube(0, frame.Length, (center + radius * Math.Cos(a), y + radius * Math.Sin(a)), (center + radius * Math.Cos(b), y + radius * Math.Sin(b)), (center + (radius - th) * Math.Cos(b), y + (radius - th) * Math.Sin(b)), (center + (radius - th) * Math.Cos(a), y + (radius - th) * Math.Sin(a)));
                        }
                    }
                    // Braces are plates of thickness th centred on the rail. They rise from the
                    // tube top to the rail underside and are spaced with zero end clearance.
                    if (braces) foreach (var cx in Centres(frame.Length, ladder.BraceWidthMm, ladder.BracePitchMm, 0)) Box(cx - ladder.BraceWidthMm / 2, cx + ladder.BraceWidthMm / 2, center - th / 2, center + th / 2, y + radius, upperY);
                }
            }
            // inner reaches th past each rail's inner face, so rungs overlap the rails. With the
            // numbers above and th 2, inner is 142 against a rail face at 140.
            var topRung = topY - ladder.RungDropMm; var bottomRung = topRung - ladder.RungHeightMm; var inner = outer - ladder.RailWidthMm / 2 + th;
            if (rungs) foreach (var cx in Centres(frame.Length, ladder.RungWidthMm, ladder.PitchMm, ladder.EndClearanceMm))
                {
                    if (ladder.Solid) Box(cx - ladder.RungWidthMm / 2, cx + ladder.RungWidthMm / 2, -inner, inner, bottomRung, topRung);
                    else
                    {
                        // A hollow rung is a top flange plus two sloped webs. Each web runs from
                        // the flange edge at RungTopWidth down to RungWidth at the bottom and is
                        // extruded across the tray.
                        Box(cx - ladder.RungTopWidthMm / 2, cx + ladder.RungTopWidthMm / 2, -inner, inner, topRung - ladder.RungThicknessMm, topRung);
                        foreach (var side in new[] { -1.0, 1.0 })
                        {
                            var ot = cx + side * ladder.RungTopWidthMm / 2; var ob = cx + side * ladder.RungWidthMm / 2;
                            var p = new[] { V(ot, -inner, topRung), V(ob, -inner, bottomRung), V(ob - side * ladder.RungThicknessMm, -inner, bottomRung), V(ot - side * ladder.RungThicknessMm, -inner, topRung - ladder.RungThicknessMm) };
                            var q = new[] { V(ot, inner, topRung), V(ob, inner, bottomRung), V(ob - side * ladder.RungThicknessMm, inner, bottomRung), V(ot - side * ladder.RungThicknessMm, inner, topRung - ladder.RungThicknessMm) };
                            Quad(p, q);
                        }
                    }
                }
        }
        for (var index = 0; index < plan.Bends.Count; index++)
        {
            // Each bend comes from CableLadderFittingGeometry, which may receive a null product
            // when the bend has no part.
            var piece = CableLadderFittingGeometry.Bend(profile, plan.Bends[index], plan.BendParts[index]?.Product);
            if (faces.Count + piece.Count > 150_000) throw new InvalidDataException("Ladder route exceeds the mesh budget.");
            faces.AddRange(piece);
        }
        return faces;
    }
    internal static IReadOnlyList<double> Centres(double length, double width, double pitch, double clearance)
    {
        // Centres are laid out symmetrically about the middle. For example, length 3000, width 50,
        // pitch 300 and clearance 100 give available 2750 and count 10. The first centre is then
        // 150, so the centres run 150..2850.
        var available = length - 2 * clearance - width;
        if (available < 0) return Array.Empty<double>();
        var count = Math.Floor(available / pitch) + 1;
        // A zero pitch with a positive available length gives an infinite count, which this cap
        // rejects.
        if (count > 1000) throw new InvalidDataException("Maximum 1000 ladder rungs/braces per run. Split the route.");
        var first = (length - (count - 1) * pitch) / 2;
        return Enumerable.Range(0, (int)count).Select(i => first + i * pitch).ToArray();
    }
}
