/*
 * Converts a tray route between a picked reference line on the section edge (Bottom, Top, Left,
 * Right or Middle) and the tray centreline. ToCenterline takes its opening from a quarter turn of
 * the first frame and subtracts the section offset; ToReference adds it back. Both pass the route
 * through DirectTrayMath.Plan and delegate the path work to ShiftPath. ShiftPath carries the
 * opening around each corner, offsets every leg, then intersects neighbouring offset legs to place
 * the new corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal static class TrayInsertionMath
{
    internal static DirectTrayRoute ToCenterline(
        DirectTrayRoute template,
        IReadOnlyList<TrayDisplayVector> reference,
        int roll)
    {
        // Network routes are rejected, so only a route with one vertex list is mapped.
        if (template.Network is not null)
            throw new ArgumentException(
                "Map insertion points on a simple route leaf.");
        if (roll is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(roll));
        RequirePath(reference);
        template.Profile.Validate();
        RequirePoint(template.InsertionPoint);
        var firstFrame = TrayDisplayMath.CreateFrame(
            reference[0],
            reference[1],
            template.InitialOpening);
        // Roll picks one of four quarter turns of the first frame: 0 keeps Z, 1 gives -Y, 2 gives
        // -Z and 3 gives Y. The result drives the offsets and is stored as the new InitialOpening.
        var requested = roll switch
        {
            0 => firstFrame.Z,
            1 => -firstFrame.Y,
            2 => -firstFrame.Z,
            _ => firstFrame.Y
        };
        // Sign -1 subtracts the section offset, moving picked reference points onto the
        // centreline.
        var shifted = template with
        {
            Vertices = ShiftPath(
                template.Profile,
                reference,
                requested,
                template.InsertionPoint,
                -1),
            InitialOpening = requested
        };
        // The shifted route goes through Plan before it is returned, so an exception from Plan
        // reaches the caller instead of a route.
        DirectTrayMath.Plan(shifted);
        return shifted;
    }

    internal static IReadOnlyList<TrayDisplayVector> ToReference(
        DirectTrayRoute centrelineRoute)
    {
        if (centrelineRoute.Network is not null)
            throw new ArgumentException(
                "Map insertion points on a simple route leaf.");
        // The route goes through Plan before its vertices are shifted.
        DirectTrayMath.Plan(centrelineRoute);
        RequirePoint(centrelineRoute.InsertionPoint);
        // Sign +1 reverses the shift made by ToCenterline.
        return ShiftPath(
            centrelineRoute.Profile,
            centrelineRoute.Vertices,
            centrelineRoute.InitialOpening,
            centrelineRoute.InsertionPoint,
            1);
    }

    internal static TrayDisplayVector PointToReference(
        TrayProfile profile,
        TrayDisplayVector centre,
        TrayDisplayVector tangent,
        TrayDisplayVector opening,
        TrayInsertionPoint insertionPoint)
        => centre + SectionOffset(profile, tangent, opening, insertionPoint);

    internal static TrayDisplayVector PointToCenterline(
        TrayProfile profile,
        TrayDisplayVector reference,
        TrayDisplayVector tangent,
        TrayDisplayVector opening,
        TrayInsertionPoint insertionPoint)
        => reference - SectionOffset(profile, tangent, opening, insertionPoint);

    /// <summary>
    /// Builds a frame at the origin from the tangent and opening, then returns half the height
    /// along Z or half the width along Y. For height 100, Top gives frame.Z*50; for width 300,
    /// Right gives frame.Y*-150.
    /// </summary>
    internal static TrayDisplayVector SectionOffset(
        TrayProfile profile,
        TrayDisplayVector tangent,
        TrayDisplayVector opening,
        TrayInsertionPoint insertionPoint)
    {
        profile.Validate();
        RequirePoint(insertionPoint);
        var frame = TrayDisplayMath.CreateFrame(
            new TrayDisplayVector(0, 0, 0),
            tangent.Unit(),
            opening);
        return insertionPoint switch
        {
            TrayInsertionPoint.Middle => new TrayDisplayVector(0, 0, 0),
            TrayInsertionPoint.Bottom => frame.Z * (-profile.HeightMm / 2),
            TrayInsertionPoint.Top => frame.Z * (profile.HeightMm / 2),
            TrayInsertionPoint.Left => frame.Y * (profile.WidthMm / 2),
            TrayInsertionPoint.Right => frame.Y * (-profile.WidthMm / 2),
            _ => throw new ArgumentOutOfRangeException(nameof(insertionPoint))
        };
    }

    private static IReadOnlyList<TrayDisplayVector> ShiftPath(
        TrayProfile profile,
        IReadOnlyList<TrayDisplayVector> path,
        TrayDisplayVector opening,
        TrayInsertionPoint insertionPoint,
        int sign)
    {
        RequirePath(path);
        RequirePoint(insertionPoint);
        // Middle has a zero offset, so the path is only copied.
        if (insertionPoint == TrayInsertionPoint.Middle) return path.ToArray();
        var legs = path.Count - 1;
        var tangents = new TrayDisplayVector[legs];
        var offsets = new TrayDisplayVector[legs];
        for (var leg = 0; leg < legs; leg++)
            tangents[leg] = (path[leg + 1] - path[leg]).Unit();
        // The opening is replaced by the first frame's Z, and that vector is rotated from leg to
        // leg below.
        var currentOpening = TrayDisplayMath
            .CreateFrame(path[0], path[1], opening).Z;
        for (var leg = 0; leg < legs; leg++)
        {
            if (leg > 0)
            {
                // The clamp keeps rounding error from pushing the dot product outside [-1, 1],
                // where Acos would return NaN.
                var angle = Math.Acos(Math.Clamp(
                    tangents[leg - 1].Dot(tangents[leg]), -1, 1));
                if (angle > 1e-7)
                {
                    // Turns must be within 1e-6 rad of 45° or 90°; angles at or below 1e-7 count
                    // as straight and skip the rotation.
                    var incompatibleTurn = Math.Abs(
                        angle - Math.PI / 4) > 1e-6
                        && Math.Abs(angle - Math.PI / 2) > 1e-6;
                    if (incompatibleTurn) throw new ArgumentException(
                        "Insertion-point paths require straight, 45° or 90° corners.");
                    var axis = tangents[leg - 1].Cross(tangents[leg]).Unit();
                    // Rodrigues rotation of the opening about the turn axis by the turn angle,
                    // renormalised so each leg keeps the section orientation the previous leg had.
                    currentOpening = (currentOpening * Math.Cos(angle)
                        + axis.Cross(currentOpening) * Math.Sin(angle)
                        + axis * axis.Dot(currentOpening) * (1 - Math.Cos(angle))).Unit();
                }
            }
            offsets[leg] = SectionOffset(
                profile, tangents[leg], currentOpening, insertionPoint) * sign;
        }
        // End points belong to a single leg, so they take only that leg's offset.
        var shifted = new TrayDisplayVector[path.Count];
        shifted[0] = path[0] + offsets[0];
        shifted[^1] = path[^1] + offsets[^1];
        for (var corner = 1; corner < legs; corner++)
        {
            var previous = tangents[corner - 1];
            var next = tangents[corner];
            var dot = Math.Clamp(previous.Dot(next), -1, 1);
            var denominator = 1 - dot * dot;
            var previousStart = path[corner] + offsets[corner - 1];
            var nextStart = path[corner] + offsets[corner];
            // Parallel legs have no single intersection. A reversal, or offsets that differ by
            // more than 0.001, is rejected; otherwise the shared offset point is used.
            if (denominator < 1e-12)
            {
                if (dot < 0 || (offsets[corner - 1] - offsets[corner]).Length
                    > 0.001)
                    throw new ArgumentException(
                        "The insertion datum cannot cross a reversal or incompatible collinear section.");
                shifted[corner] = previousStart;
                continue;
            }
            // Solves previousStart + previous*t = nextStart + next*u for unit tangents. At a 90°
            // turn dot is 0, so t = a and u = -b.
            var rhs = nextStart - previousStart;
            var a = rhs.Dot(previous);
            var b = rhs.Dot(next);
            var t = (a - dot * b) / denominator;
            var u = (dot * a - b) / denominator;
            shifted[corner] = previousStart + previous * t;
            // Offset lines can be skew, so a gap of more than 0.001 between the two solutions
            // rejects the corner.
            if ((shifted[corner] - (nextStart + next * u)).Length
                > 0.001)
                throw new ArgumentException(
                    "The selected insertion-point planes do not meet at this corner.");
        }
        // Each shifted leg must still advance more than 0.001 along its original tangent and stay
        // parallel to it, which catches legs that the offset collapsed or flipped.
        for (var leg = 0; leg < legs; leg++)
        {
            var actual = shifted[leg + 1] - shifted[leg];
            var forward = actual.Dot(tangents[leg]);
            if (!shifted[leg].IsFinite || !shifted[leg + 1].IsFinite
                || forward < 0.001
                || (actual - tangents[leg] * forward).Length
                    > 0.001)
                throw new ArgumentException(
                    "The selected insertion point reverses or collapses a short route leg. Move the corner farther away.");
        }
        return shifted;
    }

    private static void RequirePath(IReadOnlyList<TrayDisplayVector> points)
    {
        // Between 2 and 10,000 finite points are accepted.
        if (points is null || points.Count < 2 || points.Count > 10_000
            || points.Any(p => !p.IsFinite))
            throw new ArgumentException(
                "Pick at least two finite insertion-point coordinates.");
        // A leg shorter than 0.001 would give no usable tangent for Unit.
        for (var i = 1; i < points.Count; i++)
            if ((points[i] - points[i - 1]).Length < 0.001)
                throw new ArgumentException(
                    "Consecutive insertion-point coordinates must be distinct.");
    }

    private static void RequirePoint(TrayInsertionPoint point)
    {
        // Enum.IsDefined rejects integers cast to TrayInsertionPoint that match no named member.
        if (!Enum.IsDefined(typeof(TrayInsertionPoint), point))
            throw new ArgumentOutOfRangeException(
                nameof(point), "Select Middle, Bottom, Left, Right or Top.");
    }
}
