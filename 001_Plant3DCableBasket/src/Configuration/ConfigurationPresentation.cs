/*
 * Turns route configurations and inventory parts into display text and offers matching helpers.
 * FindPart links a binding to a part by native class, part ID and GUID, and both SizeName and
 * SuggestProfile build on it. Sizes are read through the resolver's dimension lookup and compared
 * in millimetres. A profile's size always comes from its straight binding with the lowest
 * Priority. SuggestProfile compares a port against that same binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plant3DCableBasket.Resolution;

namespace Plant3DCableBasket.Configuration;

/// <summary>Pure labels and compatibility checks for route configurations.</summary>
public static class ConfigurationPresentation
{
    public static readonly ComponentRole[] DisplayOrder =
    [
        ComponentRole.Straight, ComponentRole.HorizontalBend, ComponentRole.VerticalUpBend,
        ComponentRole.VerticalDownBend, ComponentRole.Reducer, ComponentRole.Tee, ComponentRole.Carrier,
    ];

    /// <summary>
    /// Roles without a label here fall back to the enum member name.
    /// </summary>
    public static string RoleName(ComponentRole role) => role switch
    {
        ComponentRole.Carrier => "Routing pipe",
        ComponentRole.Straight => "Straight section",
        ComponentRole.HorizontalBend => "Horizontal bend",
        ComponentRole.VerticalUpBend => "Bend up",
        ComponentRole.VerticalDownBend => "Bend down",
        ComponentRole.Reducer => "Width transition",
        ComponentRole.Tee => "Tee junction",
        _ => role.ToString(),
    };

    /// <summary>
    /// Rounds to at most three decimals, drops trailing zeros and uses the current culture's
    /// separator: 1.23456 gives "1.235" and 3.0 gives "3".
    /// </summary>
    public static string Number(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);

    /// <summary>
    /// Returns null when there is no inventory, and also when zero or several parts match.
    /// </summary>
    public static SpecPartDescriptor? FindPart(RoleBinding binding, SpecInventory? inventory)
    {
        SpecPartDescriptor[]? matches = inventory?.Parts.Where(p =>
            p.NativeClass == binding.NativeClass &&
            p.PartId == binding.PartId &&
            p.PartGuid == binding.PartGuid).ToArray();
        return matches?.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// If the lowest-priority straight binding's part resolves both width and height, the size is
    /// shown in millimetres, for example "300 × 60 mm". Otherwise the label is used, or "New size"
    /// when the label is blank.
    /// </summary>
    public static string SizeName(ProfileMapping profile, SpecInventory? inventory)
    {
        RoleBinding? straight = profile.Bindings.Where(b => b.Role == ComponentRole.Straight)
            .OrderBy(b => b.Priority).FirstOrDefault();
        SpecPartDescriptor? part = straight is null ? null : FindPart(straight, inventory);
        // straight is non-null here, because part is only found from a non-null straight.
        if (part is not null &&
            ConfigurationResolver.TryDimension(part, straight!.Aliases, "width", out double width) &&
            ConfigurationResolver.TryDimension(part, straight.Aliases, "height", out double height))
            return Number(ConfigurationResolver.ToMillimetres(width, part.LinearUnit)) + " × " +
                Number(ConfigurationResolver.ToMillimetres(height, part.LinearUnit)) + " mm";
        return !string.IsNullOrWhiteSpace(profile.Label) ? profile.Label : "New size";
    }

    /// <summary>
    /// Joins a name, the cross-section and one role-specific dimension with " · " and skips blank
    /// pieces. A part described as RK_CABLE_BASKET_STRAIGHT with W 300, H 60, L 3000 and unit mm
    /// gives "Straight section · 300 × 60 mm · stock length 3000 mm".
    /// </summary>
    public static string PartName(SpecPartDescriptor part, ComponentRole role)
    {
        string D(string key) => part.Parameters.TryGetValue(key, out double value) ? Number(value) : "?";
        // Reducers with W1 and W2 show "W1 → W2" instead of W × H. A part with neither pair gets
        // no dimension text.
        string dims = part.NativeClass is "Reducer" && part.Parameters.ContainsKey("W1") && part.Parameters.ContainsKey("W2") ?
            D("W1") + " → " + D("W2") + " " + part.LinearUnit :
            part.Parameters.ContainsKey("W") && part.Parameters.ContainsKey("H") ? D("W") + " × " + D("H") + " " + part.LinearUnit : "";
        string extra = role switch
        {
            ComponentRole.Carrier =>
                string.Join(" / ", part.Ports.Select(p => Number(p.Nominal) + " " + p.Unit).Distinct()),
            ComponentRole.Straight when part.Parameters.ContainsKey("L") =>
                "stock length " + D("L") + " " + part.LinearUnit,
            ComponentRole.Tee when part.Parameters.ContainsKey("WB") =>
                "branch " + D("WB") + " " + part.LinearUnit,
            ComponentRole.HorizontalBend or ComponentRole.VerticalUpBend or ComponentRole.VerticalDownBend
                when part.Parameters.ContainsKey("R") => "radius " + D("R") + " " + part.LinearUnit,
            _ => "",
        };
        // Descriptions with an RK_CABLE_ or RK_SIMPLE_CABLETRAY_ prefix, and "CPP", are replaced
        // by the role's display name.
        string name = part.Description.StartsWith("RK_CABLE_", StringComparison.Ordinal) ||
            part.Description.StartsWith("RK_SIMPLE_CABLETRAY_", StringComparison.Ordinal) || part.Description == "CPP"
            ? RoleName(role) : part.Description;
        // A DIRECTION of 0 names the bend "Bend up" and 1 names it "Bend down"; this overrides the
        // role name.
        if (part.Description.EndsWith("_VERTICAL90", StringComparison.Ordinal) &&
            part.Parameters.TryGetValue("DIRECTION", out double direction))
            name = direction == 0 ? "Bend up" : direction == 1 ? "Bend down" : "Vertical bend";
        else if (part.Description.EndsWith("_ELBOW90", StringComparison.Ordinal))
            name = "Horizontal bend";
        return string.Join(" · ", new[] { name, dims, extra }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary>
    /// Returns "S1" when the description is the generated basket or ladder name for this role, or
    /// the matching simple-tray name, and the part has exactly one port named S1. Carrier has no
    /// generated suffix, so only the simple-tray straight qualifies for it.
    /// </summary>
    public static string? KnownInlet(SpecPartDescriptor part, ComponentRole role)
    {
        string generatedSuffix = role == ComponentRole.Straight ? "STRAIGHT" :
            role == ComponentRole.HorizontalBend ? "ELBOW90" :
            role is ComponentRole.VerticalUpBend or ComponentRole.VerticalDownBend ? "VERTICAL90" :
            role == ComponentRole.Reducer ? "REDUCER" : role == ComponentRole.Tee ? "TEE" : "";
        bool generated = generatedSuffix.Length > 0 &&
            (part.Description == "RK_CABLE_BASKET_" + generatedSuffix ||
             part.Description == "RK_CABLE_LADDER_" + generatedSuffix);
        string exact = role is ComponentRole.Carrier or ComponentRole.Straight ? "RK_SIMPLE_CABLETRAY_STRAIGHT" :
            role == ComponentRole.HorizontalBend ? "RK_SIMPLE_CABLETRAY_ELBOW" :
            role is ComponentRole.VerticalUpBend or ComponentRole.VerticalDownBend ? "RK_SIMPLE_CABLETRAY_VERTICAL" :
            role == ComponentRole.Reducer ? "RK_SIMPLE_CABLETRAY_REDUCER" :
            role == ComponentRole.Tee ? "RK_SIMPLE_CABLETRAY_TEE" : "";
        return (generated || part.Description == exact) &&
            part.Ports.Count(p => p.Name == "S1") == 1 ? "S1" : null;
    }

    /// <summary>
    /// Width and height are read from port-specific alias keys such as "width:S2" when present,
    /// otherwise from the plain keys. A profile matches when its lowest-priority straight part has
    /// a port with the same nominal size, unit, matching OD and end condition, and the same size
    /// within 1e-6 mm. The ID is returned only when exactly one profile matches.
    /// </summary>
    public static string? SuggestProfile(
        RouteConfiguration config,
        SpecInventory? inventory,
        SpecPartDescriptor part,
        SpecPortDescriptor port,
        IReadOnlyDictionary<string, string> aliases)
    {
        string widthKey = aliases.ContainsKey("width:" + port.Name) ? "width:" + port.Name : "width";
        string heightKey = aliases.ContainsKey("height:" + port.Name) ? "height:" + port.Name : "height";
        if (!ConfigurationResolver.TryDimension(part, aliases, widthKey, out double width) ||
            !ConfigurationResolver.TryDimension(part, aliases, heightKey, out double height))
            return null;
        string[] matches = config.Profiles.Where(profile => profile.Bindings
            .Where(b => b.Role == ComponentRole.Straight).OrderBy(b => b.Priority).Take(1)
            .Any(binding =>
            {
                SpecPartDescriptor? candidate = FindPart(binding, inventory);
                if (candidate is null || !candidate.Ports.Any(p =>
                        p.Nominal == port.Nominal && p.Unit == port.Unit &&
                        p.MatchingOd == port.MatchingOd && p.EndCondition == port.EndCondition))
                    return false;
                return ConfigurationResolver.TryDimension(candidate, binding.Aliases, "width", out double w) &&
                    ConfigurationResolver.TryDimension(candidate, binding.Aliases, "height", out double h) &&
                    Math.Abs(ConfigurationResolver.ToMillimetres(width, part.LinearUnit) -
                        ConfigurationResolver.ToMillimetres(w, candidate.LinearUnit)) < 1e-6 &&
                    Math.Abs(ConfigurationResolver.ToMillimetres(height, part.LinearUnit) -
                        ConfigurationResolver.ToMillimetres(h, candidate.LinearUnit)) < 1e-6;
            })).Select(p => p.Id).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}
