/*
 * Builds a triangulated preview mesh of a wire-mesh cable basket that follows a planned route.
 * Build walks the plan's straight legs and then its bends. It turns each longitudinal wire, and
 * each U-shaped cross wire when detail is on, into a sequence of Stations that AppendTube sweeps
 * into a 12-sided tube. The local Tube function reads the startCut and endCut that the loops set
 * before each call. It uses them, together with the opening boxes, to trim the tube through
 * repeated Clip calls that cap each cut. Section, USection, Spread and CrossCentres place the
 * wires in the profile's Y/Z cross-section and along the route.
 */
using Plant3DCableBasket.Display;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Plant3DCableBasket.Routing;

/// <summary>Native wire-mesh kernel for cable baskets.</summary>
internal static class WireBasketGeometry
{
    /// <summary>
    /// One sample along a wire's centreline; AppendTube uses Normal as the first axis of the ring
    /// and Tangent × Normal as the second.
    /// </summary>
    internal readonly record struct Station(TrayDisplayVector Point, TrayDisplayVector Tangent, TrayDisplayVector Normal);

    /// <summary>
    /// Box-shaped cut in one basket wall, measured in Frame: Along is the centre along X, Width its
    /// extent, Side multiplies the Y offsets so its sign picks the wall, and Top is the upper Z
    /// bound.
    /// </summary>
    internal sealed record Opening(
        TrayDisplayFrame Frame,
        double Along,
        double Width,
        int Side,
        double Top);

    /// <summary>
    /// Clip keeps the geometry on the side of Point that Normal points toward.
    /// </summary>
    internal readonly record struct CutPlane(
        TrayDisplayVector Point,
        TrayDisplayVector Normal);

    /// <summary>
    /// Vertices per tube ring, which is also the number of quads between two consecutive stations.
    /// </summary>
    internal const int CircleSides = 12;
    /// <summary>
    /// Face budget checked by AppendTube on the list it appends to and by Tube on the accumulated
    /// result.
    /// </summary>
    internal const int MaximumFaces = 150_000;

    /// <summary>Builds straights plus miter-cut round bends for a directed route.</summary>
    internal static IReadOnlyList<TrayPreviewFace> Build(
        TrayProfile profile,
        DirectTrayPlan plan,
        IReadOnlyList<Opening>? openings = null)
    {
        profile.Validate();
        var section = profile.Basket ?? throw new ArgumentException("A basket section is required.");
        var faces = new List<TrayPreviewFace>();
        var d = section.WireDiameterMm;
        // Written by the straight and bend loops before each Tube call, so each call sees the
        // miter planes of the leg currently being built.
        CutPlane? startCut, endCut;

        // Sweeps one wire and appends it to faces, going through a private list only when there is
        // something to clip.
        void Tube(IReadOnlyList<Station> stations)
        {
            if (startCut == null && (openings == null || openings.Count == 0))
            {
                AppendTube(faces, stations, d);
                return;
            }

            // Clipping works on this wire alone, so each cap closes only this tube's
            // cross-section.
            var local = new List<TrayPreviewFace>();
            AppendTube(local, stations, d);
            if (startCut != null) local = Clip(local, startCut.Value);
            if (endCut != null) local = Clip(local, endCut.Value);
            foreach (var o in openings ?? [])
            {
                var fr = o.Frame;
                var side = profile.WidthMm / 2;
                var bottom = -profile.HeightMm / 2 + d + 1e-5;
                // Six inward-facing planes bound the opening: along X, across Y from just inside
                // the corner radius to one wire diameter beyond the wall, and in Z from just above
                // the bottom wire to Top.
                var boxes = new[]
                {
                    new CutPlane(fr.Start + fr.X * (o.Along - o.Width / 2), fr.X),
                    new CutPlane(fr.Start + fr.X * (o.Along + o.Width / 2), -fr.X),
                    new CutPlane(fr.Start + fr.Y * (o.Side * (side - section.CornerRadiusMm - d)), fr.Y * o.Side),
                    new CutPlane(fr.Start + fr.Y * (o.Side * (side + d)), -fr.Y * o.Side),
                    new CutPlane(fr.Start + fr.Z * bottom, fr.Z),
                    new CutPlane(fr.Start + fr.Z * o.Top, -fr.Z),
                };
                var keepBox = new List<TrayPreviewFace>();
                var remaining = local;
                // Each pass keeps what lies outside one plane and carries the rest on to the next
                // plane; whatever is still inside all six planes is what gets removed.
                foreach (var plane in boxes)
                {
                    keepBox.AddRange(Clip(remaining, new CutPlane(plane.Point, -plane.Normal)));
                    remaining = Clip(remaining, plane);
                    // Nothing is left inside the box, so the remaining planes cannot remove
                    // anything more.
                    if (remaining.Count == 0) break;
                }
                local = keepBox;
            }
            faces.AddRange(local);
            if (faces.Count > MaximumFaces)
                throw new InvalidDataException("The cut basket exceeds the interactive mesh budget. Split the assembly.");
        }

        var sectionPoints = Section(profile).ToArray();
        var uSectionPoints = USection(profile).ToArray();
        startCut = null;
        endCut = null;
        for (var index = 0; index < plan.Straights.Count; index++)
        {
            var frame = plan.Straights[index];
            // MiterNormals needs one entry more than Straights, because leg index uses entries
            // index and index + 1, and the end plane is flipped so it keeps the inside of the leg.
            startCut = plan.MiterNormals == null ? null : new CutPlane(frame.Start, plan.MiterNormals[index]);
            endCut = plan.MiterNormals == null
                ? null
                : new CutPlane(frame.Start + frame.X * frame.Length, -plan.MiterNormals[index + 1]);
            foreach (var point in sectionPoints)
            {
                var offset = frame.Y * point.Y + frame.Z * point.Z;
                var a = frame.Start + offset;
                var b = frame.Start + frame.X * frame.Length + frame.Y * point.Y + frame.Z * point.Z;
                if (startCut.HasValue)
                {
                    var c = startCut.Value;
                    // Slides the point along the leg axis onto the cut plane: the signed distance
                    // is divided by the axis component of the normal. A distance of 3 with X·n =
                    // 0.5 moves the point back by 6.
                    a -= frame.X * ((a - c.Point).Dot(c.Normal) / frame.X.Dot(c.Normal));
                }

                if (endCut.HasValue)
                {
                    var c = endCut.Value;
                    b -= frame.X * ((b - c.Point).Dot(c.Normal) / frame.X.Dot(c.Normal));
                }

                // The trimmed wire must be longer than one diameter along the axis.
                if ((b - a).Dot(frame.X) <= d)
                    throw new InvalidDataException("This leg is too short for its miter cuts and basket section.");
                // Each end reaches one diameter beyond its miter plane, so the flat end cap falls
                // outside and Clip replaces it with a cap lying in the plane.
                Tube([
                    new(startCut == null ? a : a - frame.X * d, frame.X, frame.Y),
                    new(endCut == null ? b : b + frame.X * d, frame.X, frame.Y),
                ]);
            }

            // The cross wires of this leg still see the leg's cut planes, so any that cross a
            // miter are trimmed as well.
            var centres = CrossCentres(frame.Length, d, section.CrossPitchMm, section.EndClearanceMm);
            if (section.Detail)
                foreach (var x in centres)
                    Tube(uSectionPoints.Select(s => new Station(
                        frame.Start + frame.X * x + frame.Y * s.Point.Y + frame.Z * s.Point.Z,
                        frame.Y * s.Tangent.Y + frame.Z * s.Tangent.Z,
                        frame.X)).ToArray());
        }

        // Bends are swept without miter planes; the opening boxes still apply.
        endCut = startCut = null;
        foreach (var bend in plan.Bends)
        {
            if (bend.Collar > 1e-7 || Math.Abs(bend.Angle - Math.PI / 2) > 1e-6)
                throw new InvalidDataException("The current native wire basket fitting supports 90° bends without collars.");
            // One step per 5° of bend, so a 90° bend gets 18 segments.
            var steps = Math.Max(1, (int)Math.Ceiling(bend.Angle / (Math.PI / 36)));
            TrayDisplayVector Rotate(TrayDisplayVector p, double angle) => new(
                p.X * Math.Cos(angle) - p.Y * Math.Sin(angle),
                p.X * Math.Sin(angle) + p.Y * Math.Cos(angle),
                p.Z);
            TrayDisplayVector Path(double angle) => new(
                bend.Radius * Math.Sin(angle),
                bend.Radius * (1 - Math.Cos(angle)),
                0);
            var opening = new TrayDisplayVector(0, bend.OpeningY, bend.OpeningZ);
            // The section's Z maps to opening and its Y to opening × X. An opening of (0,0,1)
            // gives side (0,1,0), and an opening of (0,1,0) gives side (0,0,-1).
            var side = opening.Cross(new(1, 0, 0));
            foreach (var point in sectionPoints)
            {
                var stations = new Station[steps + 1];
                for (var step = 0; step <= steps; step++)
                {
                    // Stations are spread evenly in angle. Path places the centreline on a circle
                    // of bend.Radius that starts tangent to local X, and Rotate turns the section
                    // offset with it.
                    var local = bend.Angle * step / steps;
                    stations[step] = new(
                        bend.Point(Path(local) + Rotate(side * point.Y + opening * point.Z, local)),
                        bend.Direction(new(Math.Cos(local), Math.Sin(local), 0)),
                        bend.Normal);
                }
                Tube(stations);
            }

            // The in-plane extent of the section is the width for a flat bend (OpeningY = 0) and
            // the height otherwise. radius is the inner edge of the bend.
            var width = bend.OpeningY == 0 ? profile.WidthMm : profile.HeightMm;
            var radius = bend.Radius - width / 2;
            // Cross-wire pitch is scaled to the inner arc so that the spacing on the centreline
            // equals the nominal pitch. On the inner edge, neighbouring wires must stay at least
            // two diameters apart.
            if (radius <= 0 || section.CrossPitchMm * radius / bend.Radius < 2 * d)
                throw new InvalidDataException("Cross wires overlap on the inside of this basket bend.");
            // Example: Radius 300, width 200 and pitch 100 give inner radius 200, an inner pitch
            // of 66.7, and an arc of about 314.2 to place wires along.
            var angles = CrossCentres(
                bend.Angle * radius,
                d,
                section.CrossPitchMm * radius / bend.Radius,
                section.EndClearanceMm);
            if (section.Detail)
                foreach (var along in angles)
                {
                    // Converts a distance on the inner arc back into a bend angle.
                    var angle = along / radius;
                    Tube(uSectionPoints.Select(s => new Station(
                        bend.Point(Path(angle) + Rotate(side * s.Point.Y + opening * s.Point.Z, angle)),
                        bend.Direction(Rotate(side * s.Tangent.Y + opening * s.Tangent.Z, angle)),
                        bend.Direction(new(Math.Cos(angle), Math.Sin(angle), 0)))).ToArray());
                }
        }

        return faces;
    }

    /// <summary>Clips triangulated tube mesh to the side of a cut plane its normal points to, capping the cut.</summary>
    internal static List<TrayPreviewFace> Clip(IReadOnlyList<TrayPreviewFace> source, CutPlane plane)
    {
        if (source.Count == 0) return [];
        // The first pass finds the smallest and largest signed distance of any vertex, which
        // settles the all-kept and all-removed cases without splitting anything.
        double inside = double.PositiveInfinity, outside = double.NegativeInfinity;
        foreach (var vertex in source.SelectMany(f => new[] { f.A, f.B, f.C, f.D }))
        {
            var distance = (vertex - plane.Point).Dot(plane.Normal);
            inside = Math.Min(inside, distance);
            outside = Math.Max(outside, distance);
        }

        if (inside >= -1e-7) return [.. source];
        // The whole mesh lies on or behind the plane, so nothing is returned and no cap is made.
        if (outside <= 1e-7) return [];

        var kept = new List<TrayPreviewFace>();
        var cutEdges = new List<(TrayDisplayVector A, TrayDisplayVector B)>();
        foreach (var face in source)
        {
            // Triangles are stored as quads with a repeated last vertex; Distinct folds that
            // repeat before the polygon walk.
            var vertices = new[] { face.A, face.B, face.C, face.D }.Distinct().ToArray();
            if (vertices.All(p => (p - plane.Point).Dot(plane.Normal) >= -1e-7))
            {
                kept.Add(face);
                continue;
            }

            // Walks the polygon edges against the plane. It keeps vertices on the kept side, adds
            // a crossing point where an edge passes strictly through the plane, and records points
            // that lie on the plane for the cap.
            var polygon = new List<TrayDisplayVector>();
            var intersections = new List<TrayDisplayVector>();
            for (var index = 0; index < vertices.Length; index++)
            {
                var current = vertices[index];
                var next = vertices[(index + 1) % vertices.Length];
                var a = (current - plane.Point).Dot(plane.Normal);
                var b = (next - plane.Point).Dot(plane.Normal);
                if (a >= -1e-7) polygon.Add(current);
                if (a > 1e-7 && b < -1e-7 || a < -1e-7 && b > 1e-7)
                {
                    // Linear interpolation by signed distance: a = 2 and b = -6 put the split a
                    // quarter of the way from current to next.
                    var split = current + (next - current) * (a / (a - b));
                    polygon.Add(split);
                    intersections.Add(split);
                }
                else if (Math.Abs(a) <= 1e-7) intersections.Add(current);
            }

            // Fan-triangulates the kept polygon from its first vertex. Each triangle repeats its
            // last vertex to fill the D slot.
            if (polygon.Count >= 3)
                for (var index = 1; index + 1 < polygon.Count; index++)
                    kept.Add(new(polygon[0], polygon[index], polygon[index + 1], polygon[index + 1]));
            var unique = intersections.Distinct().ToArray();
            // A face adds a cap edge only when it meets the plane at exactly two distinct points.
            if (unique.Length == 2 && (unique[0] - unique[1]).Length > 1e-7)
                cutEdges.Add((unique[0], unique[1]));
        }

        // Chains the cap edges into closed loops by matching endpoints within 1e-7. A chain that
        // never closes yields no cap.
        while (cutEdges.Count > 0)
        {
            var loop = new List<TrayDisplayVector> { cutEdges[^1].A, cutEdges[^1].B };
            cutEdges.RemoveAt(cutEdges.Count - 1);
            while ((loop[^1] - loop[0]).Length > 1e-7)
            {
                var index = cutEdges.FindIndex(e => (e.A - loop[^1]).Length <= 1e-7 || (e.B - loop[^1]).Length <= 1e-7);
                if (index < 0) break;
                var edge = cutEdges[index];
                cutEdges.RemoveAt(index);
                loop.Add((edge.A - loop[^1]).Length <= 1e-7 ? edge.B : edge.A);
            }

            // A closed chain of at least four points, whose first and last points coincide, is a
            // polygon of three or more corners. It is fanned from its centroid.
            if (loop.Count >= 4 && (loop[^1] - loop[0]).Length <= 1e-7)
            {
                loop.RemoveAt(loop.Count - 1);
                var center = loop.Aggregate(new TrayDisplayVector(0, 0, 0), (a, b) => a + b) / loop.Count;
                var normal = (loop[1] - loop[0]).Cross(center - loop[0]);
                // Reversed when the winding normal points into the kept side, so the cap normal
                // faces away from it.
                if (normal.Dot(plane.Normal) > 0) loop.Reverse();
                for (var index = 0; index < loop.Count; index++)
                    kept.Add(new(center, loop[index], loop[(index + 1) % loop.Count], loop[(index + 1) % loop.Count]));
            }
        }
        return kept;
    }

    /// <summary>
    /// Places a ring of CircleSides points with diameter d at each station, joins consecutive rings
    /// with quads, and closes both ends with fans around the end points. Needs at least one
    /// station.
    /// </summary>
    internal static void AppendTube(
        List<TrayPreviewFace> faces,
        IReadOnlyList<Station> stations,
        double d,
        bool clipEndsToXPlanes = false)
    {
        var rings = new TrayDisplayVector[stations.Count][];
        for (var s = 0; s < stations.Count; s++)
        {
            var station = stations[s];
            var normal = station.Normal.Unit();
            var binormal = station.Tangent.Unit().Cross(normal).Unit();
            rings[s] = Enumerable.Range(0, CircleSides).Select(j =>
            {
                var world = normal * (d / 2 * Math.Cos(Math.PI * 2 * j / CircleSides)) +
                    binormal * (d / 2 * Math.Sin(Math.PI * 2 * j / CircleSides));
                if (clipEndsToXPlanes && (s == 0 || s + 1 == stations.Count))
                {
                    var tangent = station.Tangent.Unit();
                    if (Math.Abs(tangent.X) < 1e-9)
                        throw new InvalidDataException("A transition wire cannot be clipped normal to this port.");
                    // Slides each end-ring point along the tangent until its offset has zero X, so
                    // the ring lies in the X plane through the station.
                    world -= tangent * (world.X / tangent.X);
                }
                return station.Point + world;
            }).ToArray();
        }

        for (var s = 0; s + 1 < rings.Length; s++)
            for (var j = 0; j < CircleSides; j++)
            {
                var right = (j + 1) % CircleSides;
                // Quad j joins ring points j and j + 1 of this station to the same points of the
                // next station.
                faces.Add(new(rings[s][j], rings[s][right], rings[s + 1][right], rings[s + 1][j]));
            }

        // Six quads per end, each covering two ring segments around the centre. The start cap
        // lists its points in the opposite order to the end cap.
        for (var j = 0; j < CircleSides; j += 2)
        {
            var right = (j + 1) % CircleSides;
            var outer = (j + 2) % CircleSides;
            faces.Add(new(stations[0].Point, rings[0][outer], rings[0][right], rings[0][j]));
            faces.Add(new(stations[^1].Point, rings[^1][j], rings[^1][right], rings[^1][outer]));
        }

        if (faces.Count > MaximumFaces)
            throw new InvalidDataException("This basket route exceeds the interactive wire-mesh budget. Split it into shorter routes; no wires were omitted.");
    }

    /// <summary>
    /// Returns cross-wire positions along a run of the given length, centred in it at the given
    /// pitch.
    /// </summary>
    internal static IReadOnlyList<double> CrossCentres(double length, double diameter, double pitch, double clearance)
    {
        if (new[] { length, diameter, pitch, clearance }.Any(v => !double.IsFinite(v)) ||
            length <= 0 || diameter <= 0 || pitch <= 0 || clearance < 0)
            throw new ArgumentException("Cross-wire placement requires finite positive dimensions and nonnegative clearance.");
        // Length left for centres once each end clearance and one wire diameter are removed. A
        // negative value means no cross wires fit.
        var span = length - 2 * clearance - diameter;
        var index = span / pitch;
        if (index >= 300)
            throw new InvalidDataException("A native basket component supports at most 300 cross wires. Split the route into shorter straight runs.");
        // Example: length 1000, diameter 4, pitch 100 and clearance 10 give span 976, 9.76
        // pitches, and 10 wires.
        var count = span < 0 ? 0 : (int)Math.Floor(index) + 1;
        // The group is centred in the length. In the example the first wire sits at (1000 - 900) /
        // 2 = 50 and the last at 950.
        return Enumerable.Range(0, count).Select(i => (length - (count - 1) * pitch) / 2 + i * pitch).ToArray();
    }

    /// <summary>
    /// Yields the Y/Z centres of the longitudinal wires: a bottom row between the corner radii,
    /// then each side wall from the corner up to the top. Wire centres sit half a diameter inside
    /// the profile.
    /// </summary>
    internal static IEnumerable<TrayDisplayVector> Section(TrayProfile profile)
    {
        var s = profile.Basket!;
        var half = (profile.WidthMm - s.WireDiameterMm) / 2;
        var bottom = (-profile.HeightMm + s.WireDiameterMm) / 2;
        foreach (var y in Spread(-half + s.CornerRadiusMm, half - s.CornerRadiusMm, s.BottomPitchMm))
            yield return new(0, y, bottom);
        foreach (var sign in new[] { -1, 1 })
            foreach (var z in Spread(bottom + s.CornerRadiusMm, (profile.HeightMm - s.WireDiameterMm) / 2, s.SidePitchMm))
                yield return new(0, sign * half, z);
    }

    /// <summary>
    /// Yields the 16 stations of a U-shaped cross wire. It runs down the left wall, around two
    /// quarter-circle corners of CornerRadiusMm, and up the right wall. Normal is the route axis,
    /// and each tangent follows the direction of travel.
    /// </summary>
    internal static IEnumerable<Station> USection(TrayProfile profile)
    {
        var s = profile.Basket!;
        var half = (profile.WidthMm - s.WireDiameterMm) / 2;
        var bottom = (-profile.HeightMm + s.WireDiameterMm) / 2;
        var top = (profile.HeightMm - s.WireDiameterMm) / 2;
        var radius = s.CornerRadiusMm;
        yield return new(new(0, -half, top), new(0, 0, -1), new(1, 0, 0));
        for (var i = 0; i <= 6; i++)
        {
            // π to 3π/2 covers the left corner: it starts on the wall heading down and ends on the
            // bottom heading toward +Y.
            var angle = Math.PI + Math.PI / 2 * i / 6;
            yield return new(new(0, -half + radius + radius * Math.Cos(angle), bottom + radius + radius * Math.Sin(angle)),
                new(0, -Math.Sin(angle), Math.Cos(angle)), new(1, 0, 0));
        }
        for (var i = 0; i <= 6; i++)
        {
            var angle = 3 * Math.PI / 2 + Math.PI / 2 * i / 6;
            yield return new(new(0, half - radius + radius * Math.Cos(angle), bottom + radius + radius * Math.Sin(angle)),
                new(0, -Math.Sin(angle), Math.Cos(angle)), new(1, 0, 0));
        }
        yield return new(new(0, half, top), new(0, 0, 1), new(1, 0, 0));
    }

    /// <summary>
    /// Always yields count + 1 evenly spaced values that include both ends, with spacing no larger
    /// than pitch. Example: 0 to 250 at pitch 100 gives 0, 83.3, 166.7 and 250.
    /// </summary>
    internal static IEnumerable<double> Spread(double low, double high, double pitch)
    {
        var count = Math.Max(1, (int)Math.Ceiling((high - low) / pitch));
        for (var i = 0; i <= count; i++)
            yield return low + (high - low) * i / count;
    }
}
