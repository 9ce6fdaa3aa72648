/*
 * Fits a circular 45° or 90° cable-tray bend between two port positions and directions, then
 * describes the tray cross-section as rectangles in the bend's local frame. Create builds a
 * right-handed local frame: X is the inlet tangent, Y points toward the bend and Normal is the
 * plane normal. It fits the arc radius after removing straight collars at both ends, and snaps the
 * tray's opening to exactly one local axis. Rectangles takes that shape and the tray profile and
 * returns wall rectangles in local (Y, Z), rejecting radii the section would cross.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DCableBasket.Display;

/// <summary>
/// Local frame and fitted arc of one bend; OpeningY and OpeningZ are -1, 0 or 1, and exactly one is
/// non-zero when built by Create.
/// </summary>
internal sealed record TrayFittingShape(
    TrayDisplayVector Origin,
    TrayDisplayVector X,
    TrayDisplayVector Y,
    TrayDisplayVector Normal,
    double Radius,
    double Angle,
    double Collar,
    int OpeningY,
    int OpeningZ)
{
    /// <summary>
    /// Maps local coordinates to world coordinates; Direction below does the same without the
    /// Origin offset.
    /// </summary>
    internal TrayDisplayVector Point(TrayDisplayVector p) => Origin + X * p.X + Y * p.Y + Normal * p.Z;
    internal TrayDisplayVector Direction(TrayDisplayVector p) => X * p.X + Y * p.Y + Normal * p.Z;
    /// <summary>
    /// Round-trip, culture-invariant text of the geometric parameters, so equal shapes give equal
    /// strings in any locale.
    /// </summary>
    internal string Signature => string.Join("|", new[] { Radius, Angle, Collar, OpeningY, OpeningZ }.Select(n => n.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
    /// <summary>
    /// Arc end in local coordinates; the centre is at (0, Radius), so a 90° bend of radius 500 ends
    /// at (500, 500, 0).
    /// </summary>
    internal TrayDisplayVector End => new(Radius * Math.Sin(Angle), Radius * (1 - Math.Cos(Angle)), 0);
}
internal readonly record struct TrayFittingRectangle(double MinY, double MaxY, double MinZ, double MaxZ)
{
    internal double Area => (MaxY - MinY) * (MaxZ - MinZ);
}
internal static class TrayFittingMath
{
    internal static TrayFittingShape Create(TrayDisplayVector first, TrayDisplayVector firstOut, TrayDisplayVector last, TrayDisplayVector lastOut, TrayDisplayVector opening, double collar, double angleDegrees)
    {
        // The angle must be 45 or 90 within 1e-7 degrees, and the collar must be finite and
        // between 0 and 10000.
        if (!first.IsFinite || !last.IsFinite || !double.IsFinite(collar) || collar < 0 || collar > 10000 || (Math.Abs(angleDegrees - 45) > 1e-7 && Math.Abs(angleDegrees - 90) > 1e-7))
        {
            throw new InvalidDataException("Only finite 45/90 degree tray bends with bounded collars are supported.");
        }
        // The first port direction is negated to get the travel direction into the bend.
        var inX = (-firstOut).Unit();
        var outX = lastOut.Unit();
        var normal = inX.Cross(outX);
        if (normal.Length < 1e-6) throw new InvalidDataException("Bend ports do not establish a bend plane.");
        normal = normal.Unit();
        var yAxis = normal.Cross(inX).Unit();
        var natural = Math.Acos(Math.Clamp(inX.Dot(outX), -1, 1));
        if (Math.Abs(natural - angleDegrees * Math.PI / 180) > 1e-6) throw new InvalidDataException("Native bend port tangents differ from its resident ANGLE.");
        // The arc starts one collar past the first port and ends one collar before the last.
        var origin = first + inX * collar;
        var remaining = last - outX * collar - origin;
        var unitChord = inX * Math.Sin(natural) + yAxis * (1 - Math.Cos(natural));
        // Least-squares projection onto the unit-radius chord; at 90° the chord is X + Y, so a
        // remaining offset of (500, 500) gives 1000 / 2 = 500, with zero residual.
        var radius = remaining.Dot(unitChord) / unitChord.Dot(unitChord);
        if (!double.IsFinite(radius) || radius <= 0 || radius > 1e6 || (remaining - unitChord * radius).Length > 1e-3) throw new InvalidDataException("Native bend ports do not fit a planar circular arc with the resident collar.");
        // Only the part of the opening that is perpendicular to the inlet counts.
        var requested = opening - inX * opening.Dot(inX);
        if (requested.Length < 1e-8) throw new InvalidDataException("Bend opening is parallel to the inlet tangent.");
        requested = requested.Unit();
        var openingY = requested.Dot(yAxis);
        var openingZ = requested.Dot(normal);
        // Cosines above 0.999999 snap to ±1; any other value gives 0, so an oblique opening fails
        // the next check.
        int y = Math.Abs(openingY) > 0.999999 ? Math.Sign(openingY) : 0;
        int z = Math.Abs(openingZ) > 0.999999 ? Math.Sign(openingZ) : 0;
        if (Math.Abs(y) + Math.Abs(z) != 1) throw new InvalidDataException("This bend has an oblique tray roll. Its native display is retained for explicit review.");
        return new(origin, inX, yAxis, normal, radius, natural, collar, y, z);
    }

    internal static TrayFittingRectangle[] Rectangles(TrayProfile profile, TrayFittingShape shape)
    {
        profile.Validate();
        double halfWidth = profile.WidthMm / 2, halfHeight = profile.HeightMm / 2, thickness = profile.ThicknessMm;
        // Ladders are only checked so the inside rail stays clear of the centre; they produce no
        // rectangles.
        if (profile.Ladder is not null)
        {
            double inner = shape.OpeningZ != 0 ? halfWidth : halfHeight;
            if (shape.Radius <= inner) throw new InvalidDataException("Cable ladder bend radius closes the inside rail.");
            return [];
        }
        var opening = new TrayDisplayVector(0, shape.OpeningY, shape.OpeningZ);
        // Opening is "up" and side is opening × X; an opening of (0, 1, 0) gives side (0, 0, -1).
        var side = opening.Cross(new TrayDisplayVector(1, 0, 0));
        // Closed gives floor, two side walls and roof; Open drops the roof; any other profile is
        // one solid block.
        var rects = profile.Closed
            ? new[]{Rect(side, opening, -halfWidth, halfWidth, -halfHeight, -halfHeight + thickness),
                Rect(side, opening, -halfWidth, -halfWidth + thickness, -halfHeight + thickness, halfHeight - thickness),
                Rect(side, opening, halfWidth - thickness, halfWidth, -halfHeight + thickness, halfHeight - thickness),
                Rect(side, opening, -halfWidth, halfWidth, halfHeight - thickness, halfHeight)}
            : profile.Open
                ? new[]{Rect(side, opening, -halfWidth, halfWidth, -halfHeight, -halfHeight + thickness),
                    Rect(side, opening, -halfWidth, -halfWidth + thickness, -halfHeight + thickness, halfHeight),
                    Rect(side, opening, halfWidth - thickness, halfWidth, -halfHeight + thickness, halfHeight)}
                : new[]{Rect(side, opening, -halfWidth, halfWidth, -halfHeight, halfHeight)};
        // The arc centre lies at local Y = Radius, so every rectangle must stay more than 1e-3
        // below it.
        if (rects.Any(r => shape.Radius - r.MaxY <= 1e-3)) throw new InvalidDataException("Bend radius is too small for the transported tray section; native display retained.");
        return rects;
        TrayFittingRectangle Rect(TrayDisplayVector side, TrayDisplayVector opening, double minSide, double maxSide, double minUp, double maxUp)
        {
            // Bounds of the four corners after rotation into local axes.
            var points = new[]{side*minSide+opening*minUp, side*minSide+opening*maxUp, side*maxSide+opening*minUp, side*maxSide+opening*maxUp};
            return new(points.Min(p=>p.Y), points.Max(p=>p.Y), points.Min(p=>p.Z), points.Max(p=>p.Z));
        }
    }
}
