/*
 * Finds the tees and reducers in a spec inventory that fit a chosen straight tray inlet, and
 * returns one definition for each fitting part paired with each matching downstream straight.
 * Resolve first checks that the inlet still matches the inventory and is exactly one resolved
 * straight. It then filters parts by class and script description, and rejects any whose numeric
 * parameters, profile or geometric budgets do not fit. Matches, Equal and Number read numeric
 * parameters, CrossBudget limits the cross-wire count, and Value reads text properties. Label
 * formats a definition for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Resolution;

/// <summary>Resolves fixed catalog-standard factory tees and reducers.</summary>
internal static class TrayJunctionCatalog
{
    /// <summary>
    /// Ordinal comparison keeps the final sort by article and GUID independent of culture.
    /// </summary>
    private static readonly StringComparer Ordinal = StringComparer.Ordinal;

    internal static IReadOnlyList<TrayJunctionDefinition> Resolve(
        SpecInventory inventory,
        DirectTraySpecChoice inlet,
        Configuration.DirectSpecConfiguration? configuration = null)
    {
        if (configuration != null)
        {
            // Normalization runs before the identity check, so the inlet must match the normalized
            // inventory's name and fingerprint.
            inventory = configuration.Normalize(inventory);
        }
        if (inlet.Spec.Name != inventory.SpecName || inlet.Spec.Fingerprint != inventory.Fingerprint)
        {
            throw new System.IO.InvalidDataException("Refresh the selected spec before choosing a tee or reducer.");
        }
        var straight = DirectTraySpecCatalog.Resolve(inventory, null);
        // Exactly one resolved straight must share the inlet's part id, GUID and profile; both
        // zero and several matches throw.
        var sameInlet = straight.Where(candidate =>
            candidate.Spec.Straight.PartId == inlet.Spec.Straight.PartId &&
            candidate.Spec.Straight.PartGuid == inlet.Spec.Straight.PartGuid &&
            candidate.Profile == inlet.Profile).ToArray();
        if (sameInlet.Length != 1)
        {
            throw new System.IO.InvalidDataException("The selected exact inlet section is no longer available.");
        }
        // A profile with basket data selects the cable-basket scripts; otherwise the simple tray
        // scripts apply.
        var cable = inlet.Profile.Basket != null;
        var teeScript = cable ? "RK_CABLE_BASKET_TEE" : "RK_SIMPLE_CABLETRAY_TEE";
        var reducerScript = cable ? "RK_CABLE_BASKET_REDUCER" : "RK_SIMPLE_CABLETRAY_REDUCER";
        var result = new List<TrayJunctionDefinition>();
        // Only parts in this spec, in millimetres, with a positive id and a non-blank GUID
        // qualify, and the class must pair with its own script (Tee with the tee script, Reducer
        // with the reducer script).
        var candidates = inventory.Parts.Where(p => p.SpecName == inventory.SpecName &&
            p.LinearUnit.Equals("mm", StringComparison.OrdinalIgnoreCase) &&
            p.PartId > 0 && !string.IsNullOrWhiteSpace(p.PartGuid) &&
            ((p.NativeClass == "Tee" && p.Description == teeScript) ||
             (p.NativeClass == "Reducer" && p.Description == reducerScript))).ToArray();
        foreach (var p in candidates)
        {
            // The count includes the part itself, so any other candidate sharing its id or GUID
            // aborts the whole resolve rather than skipping one part.
            if (candidates.Count(c => c.PartId == p.PartId || c.PartGuid == p.PartGuid) != 1)
            {
                throw new System.IO.InvalidDataException("The spec contains a duplicate exact junction identity. Refresh or correct the spec before insertion.");
            }
            if (!string.Equals(Value(p, "Material"), inlet.Spec.Straight.Material, StringComparison.Ordinal))
            {
                continue;
            }
            var tee = p.NativeClass == "Tee";
            // Tees read W and WB, reducers read W1 and W2; both widths must lie in (0, 1,000,000]
            // and the part must match the inlet profile at its inlet width.
            if (!Number(p, tee ? "W" : "W1", out var width) ||
                !Number(p, tee ? "WB" : "W2", out var outletWidth) || outletWidth <= 0 ||
                width <= 0 || width > 1_000_000 || outletWidth > 1_000_000 ||
                !Matches(inlet, p, width))
            {
                continue;
            }
            // Every straight of the same material whose profile matches the outlet width becomes a
            // separate outlet, so one part can yield several definitions.
            var outlets = straight.Where(candidate => Matches(candidate, p, outletWidth) &&
                string.Equals(candidate.Spec.Straight.Material, inlet.Spec.Straight.Material, StringComparison.Ordinal)).ToArray();
            if (outlets.Length == 0) continue;
            double clearance = 0;
            // Only simple trays use the C clearance; baskets keep it at 0.
            if (!cable && (!Number(p, "C", out clearance) || clearance <= 0 || clearance > 10_000))
            {
                continue;
            }
            // The script override is null when the original script already equals the description.
            var part = new DirectTrayPart(p.SpecName, p.PartGuid, p.PartId, DirectTraySpecCatalog.OriginalScript(p),
                Value(p, "PartSizeLongDesc", "LongDescription", "PartFamilyLongDesc", "ShortDescription"),
                Value(p, "Material"),
                Value(p, "ItemCode", "ManufacturerPartNumber", "CatalogNumber"),
                DirectTraySpecCatalog.OriginalScript(p) == p.Description ? null : p.Description,
                null);
            if (tee)
            {
                if (!Number(p, "A", out var span) || !Number(p, "B", out var tailReach) ||
                    span <= 0 || tailReach <= 0 || span > 1_000_000 || tailReach > 1_000_000)
                {
                    continue;
                }
                var profile = inlet.Profile;
                double radius = 0;
                // The stored main half-length is A for baskets but A/2 for simple trays.
                var main = cable ? span : span / 2;
                if (cable)
                {
                    // Each basket arm must clear the opposite half width plus the bend radius and
                    // one wire diameter. For example, with WB 200, R 50 and wire 4, main must
                    // exceed 154. The straight remainder of each arm must also pass CrossBudget.
                    if (!Number(p, "R", out radius) || radius <= profile.Basket!.WireDiameterMm ||
                        radius > 1_000_000 || main <= outletWidth / 2 + radius + profile.Basket!.WireDiameterMm ||
                        tailReach <= width / 2 + radius + profile.Basket.WireDiameterMm ||
                        !CrossBudget(main - outletWidth / 2 - radius, profile.Basket.WireDiameterMm,
                            profile.Basket.CrossPitchMm, profile.Basket.EndClearanceMm) ||
                        !CrossBudget(tailReach - width / 2 - radius, profile.Basket.WireDiameterMm,
                            profile.Basket.CrossPitchMm, profile.Basket.EndClearanceMm))
                    {
                        continue;
                    }
                }
                else
                {
                    // With W 300, WB 200 and C 20, a simple tee needs A ≥ 240 and B ≥ 170, and the
                    // branch may not be wider than the inlet.
                    if (outletWidth > width ||
                        span < outletWidth + 2 * clearance ||
                        tailReach < width / 2 + clearance)
                    {
                        continue;
                    }
                }
                foreach (var outlet in outlets)
                {
                    // The run keeps the inlet profile and spec on both ends; the matched straight
                    // becomes the branch.
                    result.Add(new TrayJunctionDefinition(TrayJunctionKind.Tee, part, inlet.Profile, inlet.Profile,
                        outlet.Profile, inlet.Spec, inlet.Spec, outlet.Spec, main, tailReach, 0, 0,
                        radius, clearance));
                }
                // A tee is finished here, so the reducer checks below never see it.
                continue;
            }
            // A reducer must actually change width and must carry a length L and an ALIGN value.
            if (outletWidth == width ||
                !Number(p, "L", out var nativeLength) || nativeLength <= 0 || nativeLength > 1_000_000 ||
                !Number(p, "ALIGN", out var alignment))
            {
                continue;
            }
            if (!(alignment == 0 || alignment == 1 || alignment == 2))
            {
                continue;
            }
            // ALIGN 0 centres the outlet, 1 shifts it by +half the width difference, and 2 by
            // −half. With W1 300 and W2 200, that gives 0, +50 or −50.
            var nativeOffset = alignment == 0 ? 0 : (width - outletWidth) / 2 * (alignment == 1 ? 1 : -1);
            // This is the larger lateral travel of the two side walls. With offset 50 and a half
            // difference of −50 the travels are 0 and 100, giving 100; when centred both are 50.
            var wallTravel = Math.Max(Math.Abs(nativeOffset + (outletWidth - width) / 2), Math.Abs(nativeOffset - (outletWidth - width) / 2));
            if (cable)
            {
                var basket = inlet.Profile.Basket!;
                // hRatio is the wall slope. Slopes above 2 are rejected, as are narrow ends too
                // tight for the corner radii once the wire diameter is widened by the slope. The
                // cross budget also uses a diameter stretched by √(1+h²).
                var hRatio = wallTravel / nativeLength;
                if (hRatio > 2 || Math.Min(width, outletWidth) - basket.WireDiameterMm * hRatio <=
                    2 * basket.CornerRadiusMm + basket.WireDiameterMm ||
                    !CrossBudget(nativeLength, basket.WireDiameterMm * Math.Sqrt(1 + hRatio * hRatio),
                        basket.CrossPitchMm, basket.EndClearanceMm))
                {
                    continue;
                }
            }
            else
            {
                // The straight section between the two clearances must be positive and cover the
                // wall travel, with a 1e-9 tolerance.
                var maximumStraightLength = nativeLength - 2 * clearance;
                if (maximumStraightLength <= 0 || maximumStraightLength + 1e-9 < wallTravel) continue;
                if (inlet.Profile.Open)
                {
                    // For open trays, each wall's thickness is measured along its slanted run; the
                    // two together must stay below the narrower width.
                    var one = inlet.Profile.ThicknessMm * Math.Sqrt(1 + Math.Pow((nativeOffset - (outletWidth - width) / 2) / maximumStraightLength, 2));
                    var two = inlet.Profile.ThicknessMm * Math.Sqrt(1 + Math.Pow((nativeOffset + (outletWidth - width) / 2) / maximumStraightLength, 2));
                    if (Math.Min(width, outletWidth) <= one + two)
                    {
                        continue;
                    }
                }
            }
            foreach (var outlet in outlets)
            {
                // The outlet profile and spec come from the matched straight; reducers have no
                // branch.
                result.Add(new TrayJunctionDefinition(TrayJunctionKind.Reducer, part, inlet.Profile, outlet.Profile,
                    null, inlet.Spec, outlet.Spec, null, 0, 0, nativeLength, nativeOffset, 0, clearance));
            }
        }
        // The sort runs by kind, outlet width, branch width (0 when absent), article and GUID, so
        // equal inputs give a stable order.
        return result.OrderBy(d => d.Kind).ThenBy(d => d.OutletProfile.WidthMm)
            .ThenBy(d => d.BranchProfile?.WidthMm ?? 0)
            .ThenBy(d => d.Part.Article, Ordinal).ThenBy(d => d.Part.PartGuid, Ordinal).ToArray();
    }

    internal static string Label(TrayJunctionDefinition d)
    {
        string geometry;
        // Overlap definitions are labelled by the stock straight, taken from the branch spec when
        // present and otherwise from the outlet spec.
        if (d.StraightOverlap)
        {
            var stock = d.BranchSpec ?? d.OutletSpec!;
            return $"{d.Kind} · stock straights · {d.InletProfile.WidthMm:G} → {(d.BranchProfile ?? d.OutletProfile).WidthMm:G} mm · {stock.Straight.Article} · {stock.Straight.Material} · {stock.Straight.Description}";
        }
        // Tees and crosses show the full main length as twice the stored half-length.
        geometry = d.Kind is TrayJunctionKind.Tee or TrayJunctionKind.Cross
            ? $"{d.InletProfile.WidthMm:G} × {d.BranchProfile!.WidthMm:G} mm; main {2 * d.MainHalfLength:G}, branch reach {d.BranchReach:G} mm"
            : $"{d.InletProfile.WidthMm:G} → {d.OutletProfile!.WidthMm:G} mm; length {d.Length:G}, offset {d.Offset:G} mm";
        var spec = d.Kind is TrayJunctionKind.Tee or TrayJunctionKind.Cross ? d.BranchSpec! : d.OutletSpec!;
        // The downstream identifier is the product size id when available, otherwise the
        // straight's part id in invariant culture.
        return $"{d.Kind} · {geometry}{(string.IsNullOrWhiteSpace(d.Part.Article) ? "" : " · " + d.Part.Article)}{(string.IsNullOrWhiteSpace(d.Part.Description) ? "" : " · " + d.Part.Description)} · spec part {d.Part.PartId.ToString(System.Globalization.CultureInfo.InvariantCulture)} · downstream {spec.Straight.Product?.SizeId ?? spec.Straight.PartId.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    private static bool Matches(DirectTraySpecChoice choice, SpecPartDescriptor p, double width)
    {
        var profile = choice.Profile;
        // Width and H are compared with exact floating equality, so catalog values must match the
        // profile exactly.
        if (profile.WidthMm != width ||
            !Number(p, "H", out var height) || profile.HeightMm != height)
        {
            return false;
        }
        if (profile.Basket != null)
        {
            // Basket parts must match every wire parameter and the detail flag, which is stored as
            // 1 or 0.
            return p.Description.StartsWith("RK_CABLE_BASKET_", StringComparison.Ordinal) &&
                Equal(p, "D", profile.Basket.WireDiameterMm) && Equal(p, "Q", profile.Basket.BottomPitchMm) &&
                Equal(p, "S", profile.Basket.SidePitchMm) && Equal(p, "P", profile.Basket.CrossPitchMm) &&
                Equal(p, "E", profile.Basket.EndClearanceMm) && Equal(p, "BR", profile.Basket.CornerRadiusMm) &&
                Equal(p, "DETAIL", profile.Basket.Detail ? 1 : 0);
        }
        // Simple trays must match thickness T and MODE, where 1 means open.
        return p.Description.StartsWith("RK_SIMPLE_CABLETRAY_", StringComparison.Ordinal) &&
            Equal(p, "T", profile.ThicknessMm) && Equal(p, "MODE", profile.Open ? 1 : 0);
    }

    private static bool Equal(SpecPartDescriptor p, string name, double expected) =>
        Number(p, name, out var value) && value == expected;

    /// <summary>
    /// A missing, NaN or infinite parameter counts as absent.
    /// </summary>
    private static bool Number(SpecPartDescriptor p, string name, out double value) =>
        p.Parameters.TryGetValue(name, out value) && double.IsFinite(value);

    private static bool CrossBudget(double length, double diameter, double pitch, double clearance)
    {
        // With length 1000, end clearance 10, wire 4 and pitch 50, available is 976 and the count
        // is floor(19.52)+1 = 20, within the 300 limit. A negative remainder passes because it
        // leaves no room for cross wires.
        var available = length - 2 * clearance - diameter;
        return available < 0 || Math.Floor(available / pitch) + 1 <= 300;
    }

    private static string Value(SpecPartDescriptor p, params string[] names)
    {
        if (p.Properties == null)
        {
            return "";
        }
        foreach (var name in names)
        {
            // Names are tried in order, ignoring case; an absent or blank property moves on to the
            // next name, and an empty string is returned if none has a value.
            var value = p.Properties.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
            if (!string.IsNullOrWhiteSpace(value)) return value!;
        }
        return "";
    }
}
