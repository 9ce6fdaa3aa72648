/*
 * Provides validated geometry for editing one straight run of an existing route. It parses a typed
 * length, turns a screen drag into a scalar, finds the straight nearest a pick, measures a dragged
 * length, and applies a new length by shifting downstream vertices. SelectStraight,
 * DragStraightLength and SetStraightLength all index the Straights list that DirectTrayMath.Plan
 * produces, so an index from one is valid for the others on the same route. Bad input is reported
 * as an ArgumentException with a user-facing message.
 */
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>Deterministic, safety-checked geometry helpers for editing an existing tray route.</summary>
internal static class TrayRouteEditMath
{
    /// <summary>Accepts an absolute length or a relative +/- change from the original length.</summary>
    internal static double ParseLengthInput(string input, double originalLength, string unit = "mm")
    {
        // The original length must be valid because relative input is added to it.
        if (!double.IsFinite(originalLength) || originalLength <= 0)
            throw new ArgumentException("The original straight length must be finite and positive.");
        string text = input.Trim();
        // Commas become dots, so "12,5" reads as 12.5. Only a sign and a decimal point are
        // allowed, with no exponent or thousands separator.
        if (!double.TryParse(text.Replace(',', '.'),
            System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
        {
            throw new ArgumentException("Enter a length in " + unit + ", or + / - followed by the amount to add or subtract.");
        }
        // A leading sign makes the input relative. On 1200, "+50" gives 1250, "-200" gives 1000,
        // "300" gives 300, and "-1300" gives -100, which is rejected below.
        double result = text.StartsWith('+') || text.StartsWith('-') ? originalLength + value : value;
        if (!double.IsFinite(result) || result <= 0)
            throw new ArgumentException("The resulting straight length must be positive and finite.");
        return result;
    }

    /// <summary>Projects pointer travel onto the view-plane direction of an existing segment.</summary>
    internal static double ProjectDragDelta(double cursorDx, double cursorDy, double axisX, double axisY)
    {
        if (!double.IsFinite(cursorDx) || !double.IsFinite(cursorDy) || !double.IsFinite(axisX) || !double.IsFinite(axisY))
            throw new ArgumentException("Cursor travel and view direction must be finite.");
        double denominator = axisX * axisX + axisY * axisY;
        if (!double.IsFinite(denominator)) throw new ArgumentException("The view direction exceeds the finite coordinate range.");
        if (denominator < 1e-8)
        {
            throw new ArgumentException(
                "This straight run points into the view. Enter its length numerically or change the view before dragging.");
        }
        // Dot product over squared length gives travel in multiples of the axis vector. For axis
        // (2,0) and cursor (10,5), the result is 20/4 = 5.
        double result = (cursorDx * axisX + cursorDy * axisY) / denominator;
        if (!double.IsFinite(result)) throw new ArgumentException("The cursor travel exceeds the finite coordinate range.");
        return result;
    }

    /// <summary>Selects the straight span nearest a picked point, ignoring fittings.</summary>
    internal static int SelectStraight(
        DirectTrayRoute route, TrayDisplayVector pick, double maximumDistanceMm = double.PositiveInfinity)
    {
        if (!pick.IsFinite || double.IsNaN(maximumDistanceMm) || maximumDistanceMm < 0)
            throw new ArgumentException("Pick a finite point near a straight tray run.");
        // Straights are in plan order, and the returned index refers to this list.
        IReadOnlyList<TrayDisplayFrame> straights = DirectTrayMath.Plan(route).Straights;
        int selected = -1;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < straights.Count; i++)
        {
            TrayDisplayFrame span = straights[i];
            double projection = (pick - span.Start).Dot(span.X);
            if (!double.IsFinite(projection)) throw new ArgumentException("The picked point exceeds the finite coordinate range.");
            // Clamping the projection to the span gives the nearest point on the segment. For a
            // span from the origin of length 100 along X, a pick at (150,10,0) clamps to 100,
            // giving distance sqrt(2500+100) ≈ 51.
            double clamped = Math.Clamp(projection, 0.0, span.Length);
            TrayDisplayVector closest = span.Start + span.X * clamped;
            double distance = (pick - closest).Length;
            // The strict comparison means a tie keeps the earlier span.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                selected = i;
            }
        }
        // selected stays -1 only when the plan has no straights. With the default infinite
        // maximum, any finite pick is accepted.
        if (selected < 0 || bestDistance > maximumDistanceMm)
            throw new ArgumentException("Pick closer to a straight tray run rather than a bend.");
        return selected;
    }

    /// <summary>Returns the straight span length corresponding to a candidate cursor on its axis.</summary>
    internal static double DragStraightLength(DirectTrayRoute route, int segmentIndex, TrayDisplayVector cursor)
    {
        if (!cursor.IsFinite) throw new ArgumentException("The proposed endpoint must be finite.");
        TrayDisplayFrame span = Straight(route, segmentIndex);
        // The signed length along the span axis may be zero or negative here. SetStraightLength
        // rejects non-positive values.
        double result = (cursor - span.Start).Dot(span.X);
        if (!double.IsFinite(result)) throw new ArgumentException("The proposed length exceeds the finite coordinate range.");
        return result;
    }

    /// <summary>Moves downstream geometry along the selected straight axis, preserving later bends/fittings.</summary>
    internal static DirectTrayRoute SetStraightLength(DirectTrayRoute route, int segmentIndex, double physicalLengthMm)
    {
        if (!double.IsFinite(physicalLengthMm) || physicalLengthMm <= 0)
            throw new ArgumentException("Enter a finite, positive straight length in millimetres.");
        TrayDisplayFrame span = Straight(route, segmentIndex);
        // For example, a 1000 mm span set to 1250 gives delta 250, so every later vertex moves 250
        // along the span axis.
        double delta = physicalLengthMm - span.Length;
        if (!double.IsFinite(delta)) throw new ArgumentException("The proposed length exceeds the finite coordinate range.");
        TrayDisplayVector shift = span.X * delta;
        // Vertices up to segmentIndex stay put, and all later ones move by the same shift, so the
        // shapes of later bends and fittings are kept.
        TrayDisplayVector[] vertices = route.Vertices.Select((point, i) => i <= segmentIndex ? point : point + shift).ToArray();
        if (vertices.Any(p => !p.IsFinite)) throw new ArgumentException("The edited route exceeds the finite coordinate range.");
        DirectTrayRoute edited = route with { Vertices = vertices };
        DirectTrayPlan plan = DirectTrayMath.Plan(edited);
        // The edit is re-planned to confirm the length. The tolerance is max(1e-6, L·1e-9): 1e-6
        // for 1000 mm, and 0.01 for 10,000,000 mm.
        if (Math.Abs(plan.Straights[segmentIndex].Length - physicalLengthMm) > Math.Max(1e-6, physicalLengthMm * 1e-9))
            throw new InvalidDataException("The requested length cannot be represented accurately at these drawing coordinates.");
        return edited;
    }

    /// <summary>
    /// The route is re-planned on every call, so each caller pays for one plan.
    /// </summary>
    private static TrayDisplayFrame Straight(DirectTrayRoute route, int index)
    {
        DirectTrayPlan plan = DirectTrayMath.Plan(route);
        if (index < 0 || index >= plan.Straights.Count)
            throw new ArgumentOutOfRangeException(nameof(index), "Select an existing straight tray run.");
        return plan.Straights[index];
    }
}
