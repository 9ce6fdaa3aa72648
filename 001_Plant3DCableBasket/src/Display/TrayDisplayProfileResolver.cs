/*
 * Turns a saved route configuration into display bindings, each pairing checked tray dimensions
 * with one carrier part from the current spec inventory. Resolve first rejects a configuration
 * whose schema, spec name or fingerprint no longer matches the inventory. It then walks each
 * "tray-v1" profile: it picks one Carrier and one Straight binding and finds their exact parts. It
 * reads width, height, thickness and mode from the straight part's aliased parameters, and checks
 * that the two parts have matching two-port signatures. Any failure throws InvalidDataException
 * instead of skipping the profile.
 */
namespace Plant3DCableBasket.Display;

using Plant3DCableBasket.Configuration;
using Plant3DCableBasket.Resolution;

internal static class TrayDisplayProfileResolver
{
    internal static IReadOnlyList<TrayDisplayBinding> Resolve(
        RouteConfiguration config, SpecInventory inventory)
    {
        // A different name or fingerprint means the spec changed after setup, so the stored part
        // IDs and GUIDs may no longer point at the same parts.
        if (config.SchemaVersion != 1 || string.IsNullOrWhiteSpace(config.SpecName)
            || string.IsNullOrWhiteSpace(config.SpecFingerprint)
            || config.SpecName != inventory.SpecName
            || config.SpecFingerprint != inventory.Fingerprint)
        {
            throw new InvalidDataException("The configured spec changed. Review and save CableTray Setup first.");
        }
        // Needs exactly one inventory part with the binding's ID and GUID, in the configured spec,
        // with the expected native class on both the part and the binding; no match, a duplicate
        // match or a unit other than "mm" throws.
        SpecPartDescriptor part(RoleBinding binding, string nativeClass, ProfileMapping profile)
        {
            var found = inventory.Parts.Where(p =>
                p.SpecName == config.SpecName && p.NativeClass == nativeClass && binding.NativeClass == nativeClass
                && p.PartId == binding.PartId && p.PartGuid == binding.PartGuid
                && p.PartId > 0 && !string.IsNullOrWhiteSpace(p.PartGuid)).ToArray();
            if (found.Length != 1 || found[0].LinearUnit != "mm")
                throw new InvalidDataException(
                    $"{profile.Label}: exact millimetre native identity is unavailable.");
            return found[0];
        }
        static RoleBinding role(ComponentRole role, ProfileMapping profile)
        {
            var candidates = profile.Bindings.Where(b => b.Role == role).OrderBy(b => b.Priority).ToArray();
            // Candidates are sorted by ascending Priority, so the lowest value wins; a tie between
            // the two lowest, as in priorities 1, 1, 3, throws, while 1, 2, 2 returns the
            // priority-1 binding.
            if (candidates.Length == 0 || candidates.Length > 1 && candidates[0].Priority == candidates[1].Priority)
                throw new InvalidDataException($"{profile.Label}: select one unambiguous {role} binding.");
            return candidates[0];
        }
        var list = new List<TrayDisplayBinding>();
        foreach (var profile in config.Profiles.Where(p => p.Adapter == "tray-v1"))
        {
            var carrier = part(role(ComponentRole.Carrier, profile), "Pipe", profile);
            var straightBinding = role(ComponentRole.Straight, profile);
            var straight = part(straightBinding, "Coupling", profile);
            // Maps a semantic name such as "width" through the straight binding's alias table to a
            // parameter name on the straight part; a missing alias, a missing parameter, NaN or
            // infinity throws.
            double alias(string semantic)
            {
                if (!straightBinding.Aliases.TryGetValue(semantic, out var name)
                    || !straight.Parameters.TryGetValue(name, out var v) || !double.IsFinite(v))
                    throw new InvalidDataException($"{profile.Label}: missing finite {semantic} parameter.");
                return v;
            }
            var mode = alias("mode");
            // Any other value, such as 0.5 or 2, is rejected; the flag passed below is true only
            // for 1.
            if (mode is not (0 or 1)) throw new InvalidDataException("Only solid and open U CableTray profiles are supported.");
            var dimensions = new TrayProfile(profile.Id, alias("width"), alias("height"), alias("thickness"), mode == 1,
                null, false, null);
            // The walls must fit inside the profile: two thicknesses must be less than the width
            // and one less than the height, so width 100 with thickness 50 fails because 2*50 >=
            // 100.
            if (string.IsNullOrWhiteSpace(dimensions.ProfileId) || dimensions.WidthMm <= 0
                || dimensions.HeightMm <= 0 || dimensions.ThicknessMm <= 0
                || dimensions.ThicknessMm * 2 >= dimensions.WidthMm
                || dimensions.ThicknessMm >= dimensions.HeightMm)
                throw new InvalidDataException($"{profile.Label}: invalid CableTray dimensions.");
            // Ports are compared in both directions, so every carrier port needs a straight port
            // with the same nominal, unit, matching OD and end condition, and the reverse also
            // holds.
            if (!PartCompatible(carrier) || !PartCompatible(straight)
                || carrier.Ports.Any(p => !straight.Ports.Any(s =>
                    s.Nominal == p.Nominal && s.Unit == p.Unit && s.MatchingOd == p.MatchingOd
                    && s.EndCondition == p.EndCondition))
                || straight.Ports.Any(p => !carrier.Ports.Any(s =>
                    s.Nominal == p.Nominal && s.Unit == p.Unit && s.MatchingOd == p.MatchingOd
                    && s.EndCondition == p.EndCondition)))
                throw new InvalidDataException($"{profile.Label}: carrier and tray port signatures are incompatible.");
            // Rejects a repeated ProfileId, or a carrier already taken by an earlier profile, so
            // each carrier belongs to one profile.
            if (list.Any(x => x.Profile.ProfileId == dimensions.ProfileId
                    || x.Carrier.PartId == carrier.PartId && x.Carrier.PartGuid == carrier.PartGuid))
                throw new InvalidDataException("A carrier identity or profile is assigned more than once.");
            list.Add(new(dimensions, carrier));
        }
        // No tray-v1 profile yields an empty list, which throws instead of being returned.
        if (list.Count == 0) throw new InvalidDataException("Set up a Simple Cabletray Open profile first. Wire basket and ladder profiles are not U-trays.");
        return list.AsReadOnly();
    }
    /// <summary>
    /// A part qualifies only with exactly two ports whose names differ under ordinal comparison,
    /// each in millimetres with a positive finite nominal and matching OD and a non-blank end
    /// condition.
    /// </summary>
    internal static bool PartCompatible(SpecPartDescriptor part)
        => part.Ports.Count == 2 && part.Ports.Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() == 2
        && part.Ports.All(p => !string.IsNullOrWhiteSpace(p.Name) && p.Unit == "mm" && double.IsFinite(p.Nominal)
            && p.Nominal > 0 && p.MatchingOd is { } od && double.IsFinite(od) && od > 0
            && !string.IsNullOrWhiteSpace(p.EndCondition));
}
