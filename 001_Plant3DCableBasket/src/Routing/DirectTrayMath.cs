/*
 * Plans an unbranched cable tray route. It checks the input, measures each leg, and chooses at
 * each corner between a bend fitting, a stock miter corner and an overlap with no fitting. It also
 * turns the tray's opening vector around each bend. Plan trims each straight leg by the tangent
 * offsets at its two ends and returns leg frames, bend fittings with their resolved parts, and
 * optional miter normals or stock cut planes. CutStation and ValidateStockCut check that those cut
 * planes leave length at every outside edge. DirectTrayPart identifies either a native spec
 * component or an owned product snapshot.
 */
using System.IO;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal static class DirectTrayMath
{
    internal static DirectTrayPlan Plan(DirectTrayRoute route)
    {
        if (route.Network is not null)
            throw new InvalidDataException($"Use the connected assembly planner for a route containing tees or reducers.");
        if (!Enum.IsDefined(route.InsertionPoint)) throw new InvalidDataException("Unknown cable tray insertion point.");
        if (!Enum.IsDefined(route.CornerJoint)) throw new InvalidDataException("Unknown basket corner joint.");
        if (!Enum.IsDefined(route.GraphicsMode)) throw new InvalidDataException("Unknown cable tray graphics mode.");
        route.Profile.Validate();
        route.Spec?.ValidateProfile(route.Profile);
        if (route.Vertices.Count < 2 || route.Vertices.Count > 10_000 || route.Vertices.Any(p => !p.IsFinite)
            || !double.IsFinite(route.BendRadius) || route.BendRadius <= 0 || route.BendRadius > 1e6
            || route.Material.Length > 256 || route.Article.Length > 256 || route.BendArticle.Length > 256)
            throw new ArgumentException($"A route needs 2–10000 finite points, a positive centreline bend radius and bounded identity text.");

        var count = route.Vertices.Count - 1;
        var directions = new TrayDisplayVector[count];
        var lengths = new double[count];
        for (var i = 0; i < count; i++)
        {
            var v = route.Vertices[i + 1] - route.Vertices[i];
            lengths[i] = v.Length;
            // Rejecting legs shorter than 0.001 keeps Unit() well defined and gives every leg a
            // usable direction.
            if (!double.IsFinite(lengths[i]) || lengths[i] < 0.001) throw new ArgumentException($"Consecutive route points must be distinct.");
            directions[i] = v.Unit();
        }
        var offsets = new double[count + 1];
        var openings = new TrayDisplayVector[count];
        // Leg 0's opening is the Z axis of a frame built on the first leg from InitialOpening;
        // later legs inherit and rotate it.
        openings[0] = TrayDisplayMath.CreateFrame(route.Vertices[0], route.Vertices[1], route.InitialOpening).Z;
        var bends = new DirectTrayBendPart[count + 1];
        var stockCorners = new bool[count + 1];
        // Arrays indexed by vertex default to the route radius and a zero collar; a selected
        // catalogue bend overrides both for its own corner only.
        var radii = Enumerable.Repeat(route.BendRadius, count + 1).ToArray();
        var collars = new double[count + 1];
        for (var i = 1; i < count; i++)
        {
            // Clamping keeps Acos defined when rounding pushes the dot product of two unit vectors
            // just past ±1.
            var angle = Math.Acos(Math.Clamp(directions[i - 1].Dot(directions[i]), -1, 1));
            openings[i] = openings[i - 1];
            // A collinear vertex keeps the opening, a zero offset and no fitting.
            if (angle < 1e-7) continue;
            if (route.Spec?.StraightOnly == true && !route.Spec.AllowsStockCorners
                || route.Profile.Ladder is not null && route.Spec is null)
                throw new InvalidDataException($"This cable ladder catalogue contains straight stock only. Draw straight runs; verified ladder fittings are not yet available.");
            if (Math.Abs(angle - Math.PI / 4) > 1e-6 && Math.Abs(angle - Math.PI / 2) > 1e-6)
                throw new ArgumentException($"Use straight, 45° or 90° corners. Reversals and other bend angles are unsupported.");
            if (route.Spec is not null && route.Spec.StraightOverlap is false)
            {
                // When TrySelectBend returns nothing, the corner becomes a stock miter corner
                // instead of a fitting.
                bends[i] = route.Spec.AllowsStockCorners
                    ? route.Spec.TrySelectBend(directions[i - 1], directions[i], openings[i-1], angle)
                    : route.Spec.SelectBend(directions[i - 1], directions[i], openings[i-1], angle);
                if (bends[i] is { } selected)
                {
                    radii[i] = selected.Radius;
                    collars[i] = selected.Collar;
                }
                else stockCorners[i] = true;
            }
            // The offset is the tangent length from vertex to bend start plus the collar. With
            // radius 300 and no collar, a 90° corner gives 300·tan 45° = 300 and a 45° corner
            // about 124.3. Overlap and stock corners use 0, so legs run to the vertex.
            offsets[i] = route.Spec?.StraightOverlap == true || stockCorners[i] ? 0 : radii[i] * Math.Tan(angle / 2) + collars[i];
            // The angle is 45° or 90° here, so the cross product is non-zero and the axis can be
            // normalised.
            var axis = directions[i - 1].Cross(directions[i]).Unit();
            openings[i] = Rotate(openings[i - 1], axis, angle);
        }

        List<TrayDisplayFrame> frames = [];
        List<TrayFittingShape> fittings = [];
        List<DirectTrayPart> partResolutions = [];
        for (var i = 0; i < count; i++)
        {
            // A 500 mm leg between two 90° corners of radius 300 keeps 500 − 300 − 300 < 0 and is
            // rejected.
            if (lengths[i] - offsets[i] - offsets[i + 1] < 0.001) throw new ArgumentException($"A leg is too short for its adjacent bend radii. Move the corner or reduce the radius.");
            var start = route.Vertices[i] + directions[i] * offsets[i];
            var end = route.Vertices[i + 1] - directions[i + 1 - 1] * offsets[i + 1];
            frames.Add(TrayDisplayMath.CreateFrame(start, end, openings[i]));
            // Fittings exist only at interior vertices with a non-zero offset. partResolutions
            // stays parallel to fittings and holds null when no catalogue bend was selected.
            if (i + 1 != count && offsets[i + 1] != 0)
            {
                var outDirection = directions[i + 1];
                var angle = Math.Acos(Math.Clamp(directions[i].Dot(outDirection), -1, 1));
                var fittingEnd = route.Vertices[i + 1] + outDirection * offsets[i + 1];
                var fitting = TrayFittingMath.Create(end, -directions[i],
                    fittingEnd, outDirection, openings[i], collars[i + 1],
                    angle * 180 / Math.PI);
                TrayFittingMath.Rectangles(route.Profile, fitting);
                fittings.Add(fitting); partResolutions.Add(bends[i + 1]?.Part);
            }
        }
        // The end normals are the leg directions. Interior normals bisect the in and out
        // directions, so a corner from +X to +Y gives (1,1)/√2.
        var endpointMiterNormals = route.CornerJoint != TrayCornerJoint.Miter || route.Spec?.StraightOverlap != true ? null
            : Enumerable.Range(0, count + 1).Select(i => i == 0 ? directions[0] : i == count ? directions[^1]
                : (directions[i - 1] + directions[i]).Unit()).ToArray();
        // stockCorners at both ends is always false, so directions[i - 1] and directions[i + 1]
        // are never read out of range. A non-stock end gets a square cut along its leg.
        var overlapCuts = stockCorners.Any(v => v) ? Enumerable.Range(0, count).Select(i => new TrayStraightCuts(
            stockCorners[i] ? (directions[i - 1] + directions[i]).Unit() : directions[i],
            stockCorners[i + 1] ? (directions[i] + directions[i + 1]).Unit() : directions[i])).ToArray() : null;
        if (overlapCuts is not null)
            for (var i = 0; i < frames.Count; i++) ValidateStockCut(route.Profile, frames[i], overlapCuts[i]);
        return new DirectTrayPlan(frames, fittings, partResolutions, endpointMiterNormals, overlapCuts);
    }

    /// <summary>
    /// Solves for the station s where a line along X at section offset (y, z) meets the cut plane
    /// through station 0 or Length: s = L − (Y·y + Z·z)·n / (X·n). A square cut (n = X) returns
    /// exactly 0 or Length.
    /// </summary>
    internal static double CutStation(TrayDisplayFrame frame, TrayStraightCuts cuts, bool end, double y, double z)
    {
        var normal = end ? cuts.EndNormal : cuts.StartNormal;
        var normalAlongRun = frame.X.Dot(normal);
        // Requiring X·n ≥ 1e-6 keeps the division bounded and the cut facing along the run.
        if (!normal.IsFinite || Math.Abs(normal.Length - 1) > 1e-6 || normalAlongRun < 1e-6)
            throw new InvalidDataException($"A stock miter needs forward-facing unit cut planes.");
        return (end ? frame.Length : 0) - (frame.Y * y + frame.Z * z).Dot(normal) / normalAlongRun;
    }
    internal static void ValidateStockCut(TrayProfile profile, TrayDisplayFrame frame, TrayStraightCuts cuts)
    {
        // Checks the four outside corners of the width × height section, where opposing miters
        // come closest.
        foreach (var y in new[] { -profile.WidthMm / 2, profile.WidthMm / 2 })
        foreach (var z in new[] { -profile.HeightMm / 2, profile.HeightMm / 2 })
            if (CutStation(frame, cuts, true, y, z) - CutStation(frame, cuts, false, y, z) < 0.001)
                throw new InvalidDataException($"This leg is too short for its stock miter cuts and outside section.");
    }

    /// <summary>
    /// Rodrigues rotation about a unit axis, renormalised so the opening stays a unit vector.
    /// </summary>
    private static TrayDisplayVector Rotate(TrayDisplayVector opening, TrayDisplayVector normal, double angle)
        => (opening * Math.Cos(angle) + normal.Cross(opening) * Math.Sin(angle)
            + normal * normal.Dot(opening) * (1 - Math.Cos(angle))).Unit();
}

sealed record DirectTrayPart(string Spec, string PartGuid, int PartId, string Script, string Description,
    string Material, string Article, string? GeometryScript = null, TrayProductSnapshot? Product = null)
{
    /// <summary>
    /// An owned product is identified by its snapshot identity, and a native part by its GUID.
    /// </summary>
    internal string Identity => Product?.Identity ?? PartGuid;

    /// <summary>
    /// Record equality with Product cleared compares every other field. Products are compared field
    /// by field, and parameters by count and key/value lookup, so entry order does not matter.
    /// </summary>
    internal bool Matches(DirectTrayPart other)
        => (this with { Product = null }) == (other with { Product = null }) && Product switch
        {
            null => other.Product is null,
            var p => other.Product is { } o && p.Identity == o.Identity && p.Manufacturer == o.Manufacturer && p.Description == o.Description
                && p.RoutingMode == o.RoutingMode && p.Catalog == o.Catalog && p.Parameters.Count == o.Parameters.Count
                && p.Parameters.All(v => o.Parameters.TryGetValue(v.Key, out var value) && value == v.Value)
        };
    /// <summary>
    /// Exactly one identity form is allowed: a validated product snapshot with an empty GUID, zero
    /// id and article and material copied from it, or a non-blank GUID of at most 256 characters
    /// with a positive id.
    /// </summary>
    internal void ValidateIdentity()
    {
        if (Product is { } product)
        {
            product.Validate();
            if (PartGuid != "" || PartId != 0 || Article != product.ArticleNumber || Material != product.Material)
                throw new InvalidDataException($"An owned library product must retain its snapshot and have no native part identity.");
        }
        else if (String.IsNullOrWhiteSpace(PartGuid) || PartGuid.Length > 256 || PartId <= 0)
            throw new InvalidDataException($"An existing spec component needs its exact native identity.");
    }
}
sealed record TrayCatalogData(string Ean, double StockLengthMm, string Dimension, string GeometryNotes);
