/*
 * Places, moves and meshes two modelled support kinds relative to tray straights: an arm with an
 * optional mounting plate, and a suspended bar with two rods. Each placement maps model
 * coordinates into the world through Anchor, Axis, Up and a roll angle. In model coordinates X
 * runs from 0 to Length along the support, Y is centred across its width, and Z has the top face
 * at 0. The mapping is shifted so the chosen datum point lands on Anchor. DatumOffset supplies
 * that shift and first runs ValidateDimensions, so resolving a datum re-checks the product. RodUp,
 * RodBase and Build use one rolled frame, so measured rod lengths match what Build draws.
 */
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Supports;

/// <summary>Editable mathematics for the reviewed SS supports.</summary>
internal static class SupportGeometry
{
    /// <summary>
    /// Swaps in the new product, datum, roll and rod lengths, then moves Anchor by the change in
    /// datum offset expressed in the rolled world frame. Both offsets use the new product, so with
    /// product and roll unchanged every drawn corner stays where it was. Example: with Length 300
    /// and PlateThickness 10, going from BearingSurface (150,0,0) to MountingFace (-10,0,0) gives
    /// (-160,0,0), which moves Anchor 160 mm back along Axis.
    /// </summary>
    internal static SupportPlacement Reconfigure(
        SupportPlacement saved, SupportProduct product, SupportDatum datum,
        double roll, double leftRod, double rightRod)
    {
        saved.Validate();
        var next = saved with
        {
            Product = product, Datum = datum, RotationDegrees = roll,
            LeftRodLengthMm = leftRod, RightRodLengthMm = rightRod,
        };
        next.Validate();
        var currentOffset = DatumOffset(product, datum);
        var originalOffset = DatumOffset(product, saved.Datum);
        var offset = currentOffset - originalOffset;
        var axis = next.Axis.Unit();
        var up = RodUp(next);
        // RodUp × axis equals the rotated Y direction Build uses, so the offset passes through the
        // same frame as the mesh.
        var side = up.Cross(axis).Unit();
        return (next with { Anchor = saved.Anchor + axis * offset.X + side * offset.Y + up * offset.Z }).Snapshot();
    }

    /// <summary>
    /// Shared by the tray-frame orthonormality checks and every width fit comparison.
    /// </summary>
    const double Tolerance = 1e-7;

    /// <summary>Positive X-axis movement direction in its horizontal plane.</summary>
    internal static TrayDisplayVector MoveAxis(SupportPlacement placement)
    {
        placement.Validate();
        // Axis × Up is perpendicular to both vectors. For either snapped kind it lies along the
        // tray run: a bar has Axis = Y and Up = Z, giving X, and an arm has Axis = ±Y, giving ±X.
        return placement.Axis.Unit().Cross(placement.Up.Unit()).Unit();
    }

    /// <summary>Moves a placed support along its move axis.</summary>
    internal static SupportPlacement Slide(SupportPlacement placement, double distance)
    {
        // NaN and infinities are refused before they reach Anchor, and the moved placement is
        // validated again before it is returned.
        if (!double.IsFinite(distance)) throw new InvalidDataException("Support move distance must be finite.");
        var moved = placement with { Anchor = placement.Anchor + MoveAxis(placement) * distance };
        moved.Validate();
        return moved;
    }

    /// <summary>Default working datum: mounting face for an arm, bearing surface for a suspended bar.</summary>
    internal static SupportDatum TrayDatum(SupportProduct product) => product.ModelKind
        != "SuspendedBar"
        ? SupportDatum.MountingFace : SupportDatum.BearingSurface;

    /// <summary>Snaps the support to the picked run position: under the straight when suspended, on its side when an arm.</summary>
    internal static SupportPlacement SnapToTray(
        SupportPlacement placement,
        TrayDisplayFrame tray,
        double trayWidth,
        double trayHeight,
        TrayDisplayVector picked,
        bool oppositeSide = false)
    {
        placement.Validate();
        // Accepts only the two modelled kinds and a positive, finite tray size. The tray frame
        // must have unit-length X, Y and Z, with X perpendicular to Y and X × Y = Z, each within
        // Tolerance, so it is orthonormal and right-handed.
        if (placement.Product.ModelKind
                is not "ArmEnvelope" and not "SuspendedBar"
            || !double.IsFinite(trayWidth) || !double.IsFinite(trayHeight)
            || trayWidth is not > 0 || trayHeight is not > 0 || !picked.IsFinite
            || !double.IsFinite(tray.Length) || tray.Length <= 0 || !tray.Start.IsFinite
            || !tray.X.IsFinite || !tray.Y.IsFinite || !tray.Z.IsFinite
            || Math.Abs(tray.X.Length - 1) > Tolerance || Math.Abs(tray.Y.Length - 1) > Tolerance
            || Math.Abs(tray.Z.Length - 1) > Tolerance
            || Math.Abs(tray.X.Dot(tray.Y)) > Tolerance
            || (tray.X.Cross(tray.Y) - tray.Z).Length > Tolerance)
        {
            throw new InvalidDataException("Select a valid tray straight for this support.");
        }

        bool suspended = placement.Product.ModelKind == "SuspendedBar";
        double armLength = placement.Product.DimensionsMm["Length"];
        // Rods are centred 10 mm in from each bar end with a 5 mm radius, leaving 15 mm at each
        // end. The clear span between them is therefore Length - 30, so a 300 mm bar takes trays
        // up to 270 mm wide.
        if (suspended && trayWidth > armLength - 30 + Tolerance)
            throw new InvalidDataException("Choose a wider support: its rods would intersect the tray sides.");
        // The usable bearing width, where supplied, is the real fit check.
        double usable = Math.Min(armLength, placement.Product.DimensionsMm.GetValueOrDefault(
            "UsableBearingWidth", armLength));
        // Example: an arm with Length 300 and UsableBearingWidth 250 rejects a 260 mm tray, even
        // though the arm itself is longer.
        if (!suspended && trayWidth > usable + Tolerance)
        {
            throw new InvalidDataException(
                $"Choose a support with a longer bearing span: tray width is {trayWidth:G} mm, arm length {armLength:G} mm and available span {usable:G} mm.");
        }
        // The pattern always matches, so this is simply the pick's distance along tray X. Clamping
        // to [0, Length] keeps the support on the straight: on a 2000 mm straight, a pick
        // projecting to 2300 snaps to 2000.
        double projected = picked - tray.Start is var d ? d.Dot(tray.X) : 0;
        double along = Math.Clamp(projected, 0, tray.Length);
        var axis = tray.X;
        // Lies on the tray X line at the clamped station, lowered by half the tray height along
        // -Z.
        var center = tray.Start + axis * along - tray.Z * (trayHeight / 2);
        SupportPlacement next;
        if (suspended)
        {
            // The bar spans the tray along Y. The BearingSurface datum is its top face at
            // mid-length, so the bar is centred on this point, and roll resets to 0.
            next = placement with { Anchor = center, Axis = tray.Y, Up = tray.Z, Datum = SupportDatum.BearingSurface, RotationDegrees = 0 };
        }
        else
        {
            // The side follows the pick's Y offset from the tray line. Picks within Tolerance of
            // it, or on the negative side, give -1, and oppositeSide flips the result.
            double sideSign = (picked - tray.Start).Dot(tray.Y) > Tolerance ? 1 : -1;
            if (oppositeSide) sideSign = -sideSign;
            // The normal points from the chosen side back toward the tray, so the arm reaches
            // inward under it. With the MountingFace datum at X = -PlateThickness, Build puts the
            // plate back face on Anchor and its front face on plateCentre. Example: width 200,
            // sideSign +1 and thickness 8 give Anchor = center + 108·Y.
            var normal = tray.Y * -sideSign;
            var plateCentre = center + tray.Y * (sideSign * trayWidth / 2);
            next = placement with
            {
                // Place the plate face on the side plane of the tray, the plate behind it.
                Anchor = plateCentre - normal * placement.Product.DimensionsMm.GetValueOrDefault("PlateThickness"),
                Axis = normal, Up = tray.Z, Datum = SupportDatum.MountingFace, RotationDegrees = 0,
            };
        }
        next.Validate();
        return next;
    }

    /// <summary>Unit vector along a rod, including the roll rotation.</summary>
    internal static TrayDisplayVector RodUp(SupportPlacement placement)
    {
        var axis = placement.Axis.Unit();
        var roof = placement.Up.Unit();
        // Removes Up's component along the axis, so the result stays perpendicular to Axis even
        // when Up is tilted toward it.
        var across = (roof - axis * roof.Dot(axis)).Unit();
        var side = across.Cross(axis).Unit();
        double angle = placement.RotationDegrees * double.Pi / 180;
        // Rolls toward -side: 0° returns across and 90° returns -side. This equals rotatedZ in
        // Build.
        return across * Math.Cos(angle) - side * Math.Sin(angle);
    }

    /// <summary>World point where a rod meets the bar, 10 mm in from its end.</summary>
    internal static TrayDisplayVector RodBase(SupportPlacement placement, bool right)
    {
        var offset = DatumOffset(placement.Product, placement.Datum);
        var axis = placement.Axis.Unit();
        var up = RodUp(placement);
        var side = up.Cross(axis).Unit();
        // Matches the rod centres in Build. The result is the top-face centreline point (along, 0,
        // 0) mapped through the datum and the rolled frame.
        double along = right
            ? placement.Product.DimensionsMm["Length"] - 10
            : 10;
        return placement.Anchor + axis * (along - offset.X) - side * offset.Y - up * offset.Z;
    }

    /// <summary>Length along a rod from its base to the roof point, in millimetres.</summary>
    internal static double RodLengthToRoof(SupportPlacement placement, bool right, TrayDisplayVector roofPoint)
    {
        // Projects roof - base onto the rod direction, so the roof point need not lie on the rod
        // line. Example: with the base at the origin and the rod along +Z, a roof point at (50, 0,
        // 2500) gives 2500. Points at or below the base are rejected.
        double length = (roofPoint - RodBase(placement, right)).Dot(RodUp(placement));
        if (!roofPoint.IsFinite || !double.IsFinite(length) || length <= 0 || length > 1_000_000)
            throw new InvalidDataException("Pick a roof point above the rod base, within 1000000 mm.");
        return length;
    }

    /// <summary>
    /// The arm envelope and the suspended bar are the only graphical models; refusing anything else keeps
    /// the placement matrix from applying the wrong datum to an unmodelled product.
    /// </summary>
    internal static void ValidateDimensions(SupportProduct product)
    {
        if (product.ModelKind is not "ArmEnvelope" and not "SuspendedBar")
            throw new InvalidDataException(
                $"This support model has not been reviewed for placement: {product.ModelKind}");
        // Each of these keys must exist and lie in (0, 1,000,000].
        foreach (string key in new[] { "Length", "Width", "Height" })
        {
            if (!product.DimensionsMm.TryGetValue(key, out double v) || !double.IsFinite(v) || v <= 0 || v > 1_000_000)
                throw new InvalidDataException($"The support arm requires a source-supported {key} dimension.");
        }
        if (string.IsNullOrWhiteSpace(product.GeometryNotes))
            throw new InvalidDataException("A simplified support model must document its geometry limitations.");
        string[] plateKeys = ["PlateWidth", "PlateHeight", "PlateThickness"];
        if (plateKeys.Any(product.DimensionsMm.ContainsKey))
        {
            // Only an arm carries a mounting plate; it must be fully dimensioned and cover the arm section.
            if (product.ModelKind != "ArmEnvelope"
                || plateKeys.Any(key => !product.DimensionsMm.TryGetValue(key, out double value)
                    || !double.IsFinite(value) || value <= 0 || value > 1_000_000)
                || product.DimensionsMm["PlateWidth"] < product.DimensionsMm["Width"]
                || product.DimensionsMm["PlateHeight"] < product.DimensionsMm["Height"])
            {
                throw new InvalidDataException("A mounting plate requires positive thickness and must cover the arm section.");
            }
        }
        // The fixed 10 mm rod diameter is the 5 mm Radius Build draws, and rods 10 mm from each
        // end need Length above 40.
        if (product.ModelKind == "SuspendedBar")
        {
            if (product.DimensionsMm["Width"] != 40
                || product.DimensionsMm["Height"] != 20
                || !product.DimensionsMm.TryGetValue("RodDiameter", out double rod)
                || rod != 10
                || product.DimensionsMm["Length"] <= 40)
                throw new InvalidDataException(
                    "Suspended support requires a 40 x 20 mm bar and two diameter 10 mm rods.");
        }
    }

    /// <summary>User-facing datum label.</summary>
    internal static string DatumLabel(SupportDatum datum) => datum switch
    {
        SupportDatum.MountingFace => "Mounting face at arm upper surface",
        SupportDatum.BearingSurface => "Arm upper surface at mid-length",
        SupportDatum.Centre => "Centre of modeled arm envelope",
        _ => throw new InvalidDataException("Unknown support datum."),
    };

    /// <summary>Model-space offset of the datum points within the supported envelope.</summary>
    internal static TrayDisplayVector DatumOffset(SupportProduct product, SupportDatum datum)
    {
        // Validating here means every caller that resolves a datum re-checks the product.
        ValidateDimensions(product);
        double length = product.DimensionsMm["Length"];
        double height = product.DimensionsMm["Height"];
        return datum switch
        {
            SupportDatum.MountingFace => new(-product.DimensionsMm.GetValueOrDefault("PlateThickness"), 0, 0),
            SupportDatum.BearingSurface => new(length / 2, 0, 0),
            SupportDatum.Centre => new(length / 2, 0, -height / 2),
            _ => throw new InvalidDataException("Unknown support datum."),
        };
    }

    /// <summary>
    /// Yields 6 quads for the box, 6 more when a plate is dimensioned, and 2 × 32 × 3 = 192 for the
    /// rods of a suspended bar. A bar therefore gives 198 faces and an arm 6 or 12.
    /// </summary>
    internal static IReadOnlyList<TrayPreviewFace> Build(SupportPlacement placement)
    {
        placement.Validate();
        var product = placement.Product;
        double length = product.DimensionsMm["Length"], width = product.DimensionsMm["Width"],
            height = product.DimensionsMm["Height"];
        var axis = placement.Axis.Unit();
        var roof = placement.Up.Unit();
        var up = (roof - axis * roof.Dot(axis)).Unit();
        var side = up.Cross(axis).Unit();
        double angle = placement.RotationDegrees * double.Pi / 180;
        var rotatedY = side * Math.Cos(angle) + up * Math.Sin(angle);
        // rotatedZ equals RodUp and rotatedY equals RodUp × Axis, so the rods drawn along local +Z
        // follow the same direction RodLengthToRoof measures.
        var rotatedZ = up * Math.Cos(angle) - side * Math.Sin(angle);
        var datum = DatumOffset(product, placement.Datum);
        TrayDisplayVector Point(double x, double y, double z)
        {
            // Subtracting the datum before mapping lands the datum point exactly on Anchor.
            var local = new TrayDisplayVector(x, y, z) - datum;
            return placement.Anchor + axis * local.X + rotatedY * local.Y + rotatedZ * local.Z;
        }

        // The box spans X from 0 to Length, Y over ±Width/2 and Z from -Height up to 0, so the top
        // face is Z = 0 and the body hangs below it.
        var startBottomLeft = Point(0, -width / 2, -height);
        var startBottomRight = Point(0, width / 2, -height);
        var startTopRight = Point(0, width / 2, 0);
        var startTopLeft = Point(0, -width / 2, 0);
        var endBottomLeft = Point(length, -width / 2, -height);
        var endBottomRight = Point(length, width / 2, -height);
        var endTopRight = Point(length, width / 2, 0);
        var endTopLeft = Point(length, -width / 2, 0);
        var faces = new List<TrayPreviewFace>
        {
            new(startBottomLeft, startTopLeft, startTopRight, startBottomRight),
            new(endBottomLeft, endBottomRight, endTopRight, endTopLeft),
            new(startBottomLeft, startBottomRight, endBottomRight, endBottomLeft),
            new(startBottomRight, startTopRight, endTopRight, endBottomRight),
            new(startTopRight, startTopLeft, endTopLeft, endTopRight),
            new(startTopLeft, startBottomLeft, endBottomLeft, endTopLeft),
        };
        // The TryGetValue succeeds only for an arm, and then PlateWidth and PlateHeight exist too,
        // because DatumOffset above ran ValidateDimensions.
        if (product.DimensionsMm.TryGetValue("PlateThickness", out double thickness))
        {
            // The mounting plate sits behind X=0, centred on the arm section height.
            double halfPlate = product.DimensionsMm["PlateWidth"] / 2;
            // Example: with Height 40 and PlateHeight 100, the plate spans Z from -70 to 30.
            double plateBottom = -height / 2 - product.DimensionsMm["PlateHeight"] / 2;
            double plateTop = -height / 2 + product.DimensionsMm["PlateHeight"] / 2;
            var backBottomLeft = Point(-thickness, -halfPlate, plateBottom);
            var backBottomRight = Point(-thickness, halfPlate, plateBottom);
            var backTopRight = Point(-thickness, halfPlate, plateTop);
            var backTopLeft = Point(-thickness, -halfPlate, plateTop);
            var frontBottomLeft = Point(0, -halfPlate, plateBottom);
            var frontBottomRight = Point(0, halfPlate, plateBottom);
            var frontTopRight = Point(0, halfPlate, plateTop);
            var frontTopLeft = Point(0, -halfPlate, plateTop);
            faces.AddRange(
            [
                new(backBottomLeft, backTopLeft, backTopRight, backBottomRight),
                new(frontBottomLeft, frontBottomRight, frontTopRight, frontTopLeft),
                new(backBottomLeft, backBottomRight, frontBottomRight, frontBottomLeft),
                new(backBottomRight, backTopRight, frontTopRight, frontBottomRight),
                new(backTopRight, backTopLeft, frontTopLeft, frontTopRight),
                new(backTopLeft, backBottomLeft, frontBottomLeft, frontTopLeft),
            ]);
        }
        if (placement.Product.ModelKind == "SuspendedBar")
        {
            foreach (var (rodX, rodLength) in new[]
            {
                (10.0, placement.LeftRodLengthMm),
                (length - 10, placement.RightRodLengthMm),
            })
            {
                const double Radius = 5;
                const int Facets = 32;
                for (int u = 0; u < Facets; u++)
                {
                    // Each facet adds one side quad plus a bottom and a top cap triangle, written
                    // as quads with a repeated last vertex. Rods run from Z = 0 up to the stored
                    // length.
                    double a = double.Tau * u / Facets, b = double.Tau * (u + 1) / Facets;
                    var bottomA = Point(rodX + Radius * Math.Cos(a), Radius * Math.Sin(a), 0);
                    var bottomB = Point(rodX + Radius * Math.Cos(b), Radius * Math.Sin(b), 0);
                    var topA = Point(rodX + Radius * Math.Cos(a), Radius * Math.Sin(a), rodLength);
                    var topB = Point(rodX + Radius * Math.Cos(b), Radius * Math.Sin(b), rodLength);
                    faces.Add(new(bottomA, bottomB, topB, topA));
                    faces.Add(new(Point(rodX, 0, 0), bottomB, bottomA, bottomA));
                    faces.Add(new(Point(rodX, 0, rodLength), topA, topB, topB));
                }
            }
        }
        return faces.AsReadOnly();
    }

    /// <summary>Fit message for an actual tray outside width against the documented usable bearing span.</summary>
    internal static string FitMessage(SupportProduct product, double trayOuterWidthMm)
    {
        product.Validate();
        if (!double.IsFinite(trayOuterWidthMm) || trayOuterWidthMm <= 0)
            throw new InvalidDataException("The actual tray outside width must be finite and positive.");
        if (!product.DimensionsMm.TryGetValue("UsableBearingWidth", out double usable))
            return "Mounting fit is not established by this datasheet. Nominal size is not verified usable bearing width. Check actual tray width, mounting details and required accessories.";
        // The width comparison allows Tolerance, so a tray 50 nm over a 250 mm usable span still
        // counts as within it.
        return trayOuterWidthMm <= usable + Tolerance
            ? "The actual tray outside width is within the documented usable bearing span. Mounting compatibility and fasteners still require review."
            : "The actual tray outside width exceeds the documented usable bearing span.";
    }
}
