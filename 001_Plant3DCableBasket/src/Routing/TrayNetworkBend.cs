/*
 * Models a tray bend placed in a route, plus a free tray end that can be joined. The bend ties a
 * profile, spec, catalogue bend part and placed shape together. Ports derives its two connection
 * points from the shape's frame. Validate confirms the placement still matches a bend listed in
 * the spec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Display;
namespace Plant3DCableBasket.Routing;
/// <summary>A routed tray bend: the exact catalogue bend rendered on the proper side.</summary>
internal sealed record TrayNetworkBend(
    TrayProfile Profile,
    DirectTraySpec Spec,
    DirectTrayBendPart Bend,
    TrayFittingShape Shape)
{
    /// <summary>
    /// S1 sits one collar behind the origin and faces -X. S2 sits one collar past Shape.End along
    /// the exit tangent (cos Angle, sin Angle, 0), and its opening's Y part is turned by the same
    /// angle. For example, at 90° the exit faces local +Y.
    /// </summary>
    internal IReadOnlyList<TrayJunctionPort> Ports => new TrayJunctionPort[]
    {
        new("S1", Shape.Point(new TrayDisplayVector(-Shape.Collar,0,0)), -Shape.X, Shape.Direction(new(0,Shape.OpeningY,Shape.OpeningZ)), Profile, Spec),
        new("S2", Shape.Point(Shape.End + new TrayDisplayVector(Math.Cos(Shape.Angle), Math.Sin(Shape.Angle), 0) * Shape.Collar),
            Shape.Direction(new(Math.Cos(Shape.Angle), Math.Sin(Shape.Angle), 0)),
            Shape.Direction(new(-Shape.OpeningY * Math.Sin(Shape.Angle), Shape.OpeningY * Math.Cos(Shape.Angle), Shape.OpeningZ)), Profile, Spec),
    };
    internal void Validate()
    {
        Profile.Validate(); Spec.ValidateProfile(Profile);
        // The frame must be finite, unit-length and right-handed (X×Y = Normal) within 1e-8.
        // Radius, collar and angle (degrees to radians) must match the bend within 1e-7.
        // |OpeningY| + |OpeningZ| must equal exactly 1.
        if (!Spec.Bends.Any(b => b.Matches(Bend)) || !double.IsFinite(Shape.Radius) || !double.IsFinite(Shape.Angle) || !double.IsFinite(Shape.Collar)
            || !Shape.Origin.IsFinite || !Shape.X.IsFinite || !Shape.Y.IsFinite || !Shape.Normal.IsFinite
            || Math.Abs(Shape.X.Length - 1) > 1e-8 || Math.Abs(Shape.Y.Length - 1) > 1e-8 || Math.Abs(Shape.Normal.Length - 1) > 1e-8
            || (Shape.X.Cross(Shape.Y) - Shape.Normal).Length > 1e-8 || Math.Abs(Shape.X.Dot(Shape.Y)) > 1e-8
            || Math.Abs(Shape.Radius - Bend.Radius) > 1e-7 || Math.Abs(Shape.Collar - Bend.Collar) > 1e-7
            || Math.Abs(Shape.Angle - Bend.AngleDegrees * Math.PI / 180) > 1e-7 || Math.Abs(Shape.OpeningY) + Math.Abs(Shape.OpeningZ) != 1)
            throw new InvalidDataException("A saved bend must retain its exact spec shape and proper placement.");
        bool vertical = Shape.OpeningY != 0;
        // A nonzero OpeningY marks a vertical bend. Negative OpeningY must pair with Direction 1
        // and positive with 0.
        if (Bend.Vertical != vertical || (vertical && Bend.Direction != (Shape.OpeningY < 0 ? 1 : 0)))
            throw new InvalidDataException("The placed bend's opening or direction differs from its exact spec part.");
        TrayFittingMath.Rectangles(Profile, Shape);
    }
}
/// <summary>A free standard tray end available for exact catalogue connection.</summary>
internal sealed record TrayOpenEnd(int RunIndex, int JunctionIndex, string Name, TrayDisplayVector Position, TrayDisplayVector Direction,
    TrayDisplayVector Opening, DirectTrayRoute Template, int BendIndex = -1);
