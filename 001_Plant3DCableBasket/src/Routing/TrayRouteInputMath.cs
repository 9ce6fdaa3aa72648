/*
 * Turns raw picks into route geometry. Constrain snaps a cursor to directions in the frame of the
 * last straight, and ApplyOpening copies the picks into the template with an opening set from the
 * first leg's frame and the roll. Both reject a roll outside 0 to 3.
 */
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>Pure helpers for route preview and confirmed route commands.</summary>
internal static class TrayRouteInputMath
{
    /// <summary>Snaps drag input to orthonormal bend/fitting axes before preview and insert.</summary>
    internal static TrayDisplayVector Constrain(
        DirectTrayRoute template, IReadOnlyList<TrayDisplayVector> accepted, TrayDisplayVector cursor, int roll)
    {
        if (!cursor.IsFinite || accepted.Any(p => !p.IsFinite)) throw new ArgumentException("Route input coordinates must be finite.");
        RequireRoll(roll);
        // With one point there is no previous frame, so the cursor passes through unchanged.
        if (accepted.Count < 2) return cursor;
        IReadOnlyList<TrayDisplayFrame> spans = DirectTrayMath.Plan(TrayInsertionMath.ToCenterline(
            template, accepted, roll)).Straights;
        TrayDisplayFrame last = spans[^1];
        TrayDisplayVector origin = accepted[^1];
        TrayDisplayVector delta = cursor - origin;
        double requested = delta.Length;
        if (!double.IsFinite(requested)) throw new ArgumentException("Route input exceeds the finite coordinate range.");
        if (requested < 1e-9) return origin;
        // There are nine candidates: ahead, ±Y, ±Z and four 45° diagonals leaning forward.
        // Straight back (-X) is not among them.
        TrayDisplayVector[] axes = [last.X, last.Y, -last.Y, last.Z, -last.Z, (last.X + last.Y).Unit(),
            (last.X - last.Y).Unit(), (last.X + last.Z).Unit(), (last.X - last.Z).Unit()];
        TrayDisplayVector requestedUnit = delta.Unit();
        double best = 0;
        TrayDisplayVector bestAxis = default;
        foreach (TrayDisplayVector axis in axes)
        {
            double score = requestedUnit.Dot(axis);
            // The highest cosine wins. Because best starts at 0, only axes within 90° of the drag
            // can win.
            if (score > best) { best = score; bestAxis = axis; }
        }
        if (best < 1e-10) return origin;
        // The length is the drag's projection on the chosen axis. Delta (3,4,0) with X=(1,0,0) and
        // Y=(0,1,0) gives cosines 0.6, 0.8 and about 0.99 for the X+Y diagonal, so the point moves
        // about 4.95 along the diagonal.
        TrayDisplayVector constrained = origin + bestAxis * (requested * best);
        if (!constrained.IsFinite) throw new ArgumentException("Route input exceeds the finite coordinate range.");
        return constrained;
    }

    /// <summary>Derives the first-straight opening from temporary first/second picks and roll.</summary>
    internal static DirectTrayRoute ApplyOpening(DirectTrayRoute template, IReadOnlyList<TrayDisplayVector> points, int roll)
    {
        RequireRoll(roll);
        if (points.Count < 2) throw new ArgumentException("At least two route points are required.");
        TrayDisplayFrame first = TrayDisplayMath.CreateFrame(points[0], points[1], template.InitialOpening);
        // Roll 0 opens along Z, 1 along -Y, 2 along -Z and 3 along Y of the first leg's frame.
        TrayDisplayVector opening = (roll switch { 0 => first.Z, 1 => -first.Y, 2 => -first.Z, _ => first.Y });
        return template with { Vertices = points.ToArray(), InitialOpening = opening };
    }

    private static void RequireRoll(int roll)
    {
        if (roll is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(roll), "Opening rotation must be 0, 90, 180 or 270 degrees.");
    }
}
