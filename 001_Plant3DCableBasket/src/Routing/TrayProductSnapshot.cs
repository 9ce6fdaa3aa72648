/*
 * Holds an immutable description of one tray-library product (its ids, model, role, article data,
 * optional catalog data and a table of named dimensions) and checks it before use. Validate first
 * runs one broad check of ids, allowed model/role/routing combinations, text lengths, catalog
 * fields and parameter ranges. It then adds stricter checks for cable ladder fittings and for some
 * sheet fittings, throwing InvalidDataException at the first failure. P and SheetP read required
 * dimensions and throw when a key is absent. DirectTrayBendPart pairs a direct part with bend
 * geometry and compares two such records field by field.
 */
using Plant3DCableBasket.Display;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Plant3DCableBasket.Routing;

/// <summary>
/// Parameters maps dimension codes such as W, H, T, R or C to values; Description defaults to
/// empty, RoutingMode to fittings and Catalog to null.
/// </summary>
internal sealed record TrayProductSnapshot(
    string LibraryId,
    string SeriesId,
    string SizeId,
    string Version,
    string ModelId,
    string Role,
    string ArticleNumber,
    string Manufacturer,
    string Material,
    IReadOnlyDictionary<string, double> Parameters,
    string Description = "",
    string RoutingMode = TrayProductRouting.Fittings,
    TrayCatalogData? Catalog = null
)
{
    /// <summary>
    /// Serializing the six ids as a JSON array keeps ids that contain separators from merging into
    /// the same key; article number, material, parameters and catalog data are left out, so
    /// snapshots differing only there share an identity.
    /// </summary>
    internal string Identity => JsonSerializer.Serialize(
        new[] { LibraryId, SeriesId, SizeId, Version, ModelId, Role });

    /// <summary>
    /// Returns nothing on success and throws InvalidDataException on the first rule broken, so
    /// callers treat a normal return as acceptance.
    /// </summary>
    internal void Validate()
    {
        // The || chain short-circuits, so each null test runs before the Length, Any or Count that
        // follows it; a null Ean fails the pattern and stops the chain before its digits are
        // scanned. An empty Ean or one of exactly 13 digits passes, while 12 characters fail.
        if (new[] {
                LibraryId,
                SeriesId,
                SizeId,
                Version,
                ModelId,
                Role
        }.Any(static s => string.IsNullOrWhiteSpace(s) || s.Length > 256) ||
            ModelId is not (TrayKinds.ModelIdSheetTray or TrayKinds.ModelIdWireBasket or TrayKinds.ModelIdCableLadder) ||
            Role is not (
                TrayKinds.RoleStraight or TrayKinds.RoleHorizontalBend or TrayKinds.RoleVerticalBend or
                TrayKinds.RoleTee or TrayKinds.RoleCross or TrayKinds.RoleReducer or
                TrayKinds.RoleSideTee
            ) ||
            Role == TrayKinds.RoleSideTee && ModelId != TrayKinds.ModelIdSheetTray ||
            (ArticleNumber is null || Manufacturer is null || Material is null || Description is null ||
             ArticleNumber.Length > 4096 || Manufacturer.Length > 4096 || Material.Length > 4096) ||
            Description.Length > 4096 ||
            RoutingMode is not (
                TrayProductRouting.Fittings or
                TrayProductRouting.StraightOverlap or
                TrayProductRouting.StraightOnly
            ) ||
            ModelId == TrayKinds.ModelIdCableLadder &&
                (RoutingMode == TrayProductRouting.StraightOverlap || Role == TrayKinds.RoleReducer) ||
            RoutingMode == TrayProductRouting.StraightOnly && Role != TrayKinds.RoleStraight ||
            RoutingMode == TrayProductRouting.StraightOverlap &&
                (ModelId != TrayKinds.ModelIdWireBasket || Role != TrayKinds.RoleStraight) ||
            Catalog is not null && (
                Catalog.Ean is not ("" or { Length: 13 }) ||
                Catalog.Ean.Any(static c => c is < '0' or > '9') ||
                !double.IsFinite(Catalog.StockLengthMm) || Catalog.StockLengthMm < 0 ||
                Role == TrayKinds.RoleStraight && Catalog.StockLengthMm == 0 ||
                Catalog.StockLengthMm > 1_000_000 ||
                Catalog.Dimension is null || Catalog.GeometryNotes is null ||
                Catalog.Dimension.Length > 256 || Catalog.GeometryNotes.Length > 4096
            ) ||
            Parameters is null || Parameters.Count > 64 ||
            Parameters.Any(static p =>
                string.IsNullOrWhiteSpace(p.Key) || !double.IsFinite(p.Value) ||
                Math.Abs(p.Value) > 1_000_000))
        {
            throw new InvalidDataException(
                "The library product snapshot has an unsupported identity, model, role or dimension.");
        }
        // Ladder sections need W, H and T; P throws if any is missing before the section check
        // runs.
        if (ModelId == TrayKinds.ModelIdCableLadder)
        {
            CableLadderSection.FromParameters(Parameters)
                .Validate(P("W"), P("H"), P("T"));
            if (Role != TrayKinds.RoleStraight)
            {
                // FIT_T is optional and falls back to the straight thickness T.
                var fittingThickness = Parameters.TryGetValue("FIT_T", out var fitT) ? fitT : P("T");
                // Two fitting walls must fit inside the rail gauge: with RAIL_W 6 a thickness of 3
                // gives 6 >= 6 and is rejected.
                if (P("R") <= 0 || P("C") < 0 || P("C") > 10000 ||
                    fittingThickness <= 0 || 2 * fittingThickness >= P("RAIL_W"))
                {
                    throw new InvalidDataException(
                        "Cable ladder fitting radius, collar or rail gauge is invalid.");
                }
                if (Role is TrayKinds.RoleHorizontalBend or TrayKinds.RoleVerticalBend)
                {
                    var bendAngle = P("ANGLE");
                    // The double patterns compare exactly, so 89.999 fails. DEFAULT may be absent,
                    // but when present it must be 0 or 1.
                    if (bendAngle is not (45 or 90) ||
                        Role == TrayKinds.RoleVerticalBend &&
                        P("DIRECTION") is not (0 or 1) ||
                        Parameters.TryGetValue("DEFAULT", out var defaultBend) &&
                        defaultBend is not (0 or 1))
                    {
                        throw new InvalidDataException(
                            "Cable ladder bend angle, direction or default selection is invalid.");
                    }
                }
                else
                {
                    // Ladder reducers and side tees are rejected earlier, so this branch sees only
                    // tees (WB) and crosses (WS); the branch width must equal the main width W
                    // exactly.
                    var width = P(Role == TrayKinds.RoleCross ? "WS" : "WB");
                    if (width != P("W") || P("A") <= 0 || P("B") <= 0)
                    {
                        throw new InvalidDataException(
                            "Cable ladder branch ports need equal reviewed widths and positive takeouts.");
                    }
                }
            }
        }
        // These sheet checks run only for one fixed library id, for products carrying FIT_H, or
        // for side tees; other sheet trays skip them.
        if (ModelId == TrayKinds.ModelIdSheetTray &&
            (LibraryId == "scankab-systems" || Parameters.ContainsKey("FIT_H") ||
             Role == TrayKinds.RoleSideTee))
        {
            if (Role != TrayKinds.RoleStraight)
            {
                var fittingThickness = Parameters.TryGetValue("FIT_T", out var fitT) ? fitT : SheetP("T");
                // The fitting body must be at least as tall as the tray (H 60 with FIT_H 61
                // passes), MODE must be exactly 1, and straights never reach this block while
                // reducers fail the role test here.
                if (SheetP("FIT_H") < SheetP("H") || SheetP("FIT_H") > 10000 || fittingThickness <= 0 ||
                    fittingThickness >= SheetP("FIT_H") || 2 * fittingThickness >= SheetP("W") ||
                    SheetP("R") < 2 || SheetP("C") <= 0 || SheetP("C") > 10000 || SheetP("MODE") != 1 ||
                    Role is not (TrayKinds.RoleHorizontalBend or TrayKinds.RoleVerticalBend or
                        TrayKinds.RoleTee or TrayKinds.RoleCross or TrayKinds.RoleSideTee))
                {
                    throw new InvalidDataException(
                        "The reviewed sheet fitting has invalid body dimensions or an unsupported shape.");
                }
                // Side tees allow only one fixed set of sizes; A tracks the width, so W 300
                // requires A 500.
                if (Role == TrayKinds.RoleSideTee &&
                    (Material != "PG" || SheetP("H") != 60 || SheetP("FIT_H") != 61 || SheetP("R") != 100 ||
                     SheetP("C") != 30 || SheetP("A") != SheetP("W") + 200 || SheetP("B") != 130 ||
                     Parameters.ContainsKey("FIT_SHAPE")))
                {
                    throw new InvalidDataException(
                        "An ASNRE side attachment must retain its reviewed PG H60 flared mouth, R100 and30 mm outlet stub.");
                }
                // The role pattern binds before &&, so only bends are held to 45 or 90 degrees.
                if (Role is TrayKinds.RoleHorizontalBend or TrayKinds.RoleVerticalBend &&
                    SheetP("ANGLE") is not (45 or 90))
                {
                    throw new InvalidDataException(
                        "The reviewed sheet bend requires its documented 45/90 degree angle.");
                }
                if (Parameters.TryGetValue("FIT_SHAPE", out var shape))
                {
                    // Each shape code fixes one role and exact radii, collar, direction and angle.
                    // Codes 2 and 3 differ only in DIRECTION, and any code other than 1 to 5 gives
                    // false.
                    var matchingShape = shape switch
                    {
                        1 => Role == TrayKinds.RoleHorizontalBend && SheetP("R") == 100 && SheetP("C") == 60 && SheetP("ANGLE") is 45 or 90,
                        2 => Role == TrayKinds.RoleVerticalBend && SheetP("R") == 100 && SheetP("C") == 30 && SheetP("FIT_R_OUT") == 135 &&
                            SheetP("DIRECTION") == 0 && SheetP("ANGLE") == 90,
                        3 => Role == TrayKinds.RoleVerticalBend && SheetP("R") == 100 && SheetP("C") == 30 && SheetP("FIT_R_OUT") == 135 &&
                            SheetP("DIRECTION") == 1 && SheetP("ANGLE") == 90,
                        4 => Role == TrayKinds.RoleVerticalBend && SheetP("R") == 100 && SheetP("C") == 61 && SheetP("FIT_R_OUT") == 134 &&
                            SheetP("DIRECTION") == 0 && SheetP("ANGLE") == 90,
                        5 => Role == TrayKinds.RoleVerticalBend && SheetP("R") == 114 && SheetP("C") == 60 && SheetP("FIT_R_OUT") == 135 &&
                            SheetP("DIRECTION") == 1 && SheetP("ANGLE") == 90,
                        _ => false
                    };
                    if (!matchingShape)
                        throw new InvalidDataException(
                            "The dedicated sheet bend differs from its reviewed shape, radii, angle or collars.");
                }
                else if (Role == TrayKinds.RoleVerticalBend)
                {
                    throw new InvalidDataException(
                        "A reviewed vertical sheet bend requires its dedicated nonconcentric profile.");
                }
            }
        }
    }

    /// <summary>
    /// Used only on the ladder path, so its message names ladders; the sheet path uses SheetP for
    /// its own message.
    /// </summary>
    private double P(string key) => Parameters.TryGetValue(key, out var v)
        ? v
        : throw new InvalidDataException("Cable ladder requires dimension " + key);

    private double SheetP(string key) => Parameters.TryGetValue(key, out var v)
        ? v
        : throw new InvalidDataException("Reviewed sheet fitting requires dimension " + key);
}

/// <summary>
/// Bend geometry carried next to a direct part; AngleDegrees is in degrees.
/// </summary>
internal sealed record DirectTrayBendPart(
    DirectTrayPart Part,
    bool Vertical,
    int Direction,
    double AngleDegrees,
    double Radius,
    double Collar
)
{
    /// <summary>
    /// Equality is exact on every double with no tolerance, and the parts are compared through
    /// their own Matches.
    /// </summary>
    internal bool Matches(DirectTrayBendPart other) =>
        Part.Matches(other.Part) && Vertical == other.Vertical &&
        Direction == other.Direction && AngleDegrees == other.AngleDegrees &&
        Radius == other.Radius && Collar == other.Collar;
}
