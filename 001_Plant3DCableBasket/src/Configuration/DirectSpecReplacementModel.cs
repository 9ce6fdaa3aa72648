/*
 * Turns a spec's part inventory into component-role choices for tray and basket routing.
 * ReferenceRoles picks the configured roles whose part is in the inventory, and Families lists
 * other part groups of the same native class that a role may switch to. Replace builds the new
 * role and maps each required parameter to a real parameter name. It calls Families again, so a
 * family that Families rejects is refused. Configuration then collects the chosen roles and
 * refuses any part chosen for more than one role.
 */
using Plant3DCableBasket.Resolution;
using Plant3DCableBasket.Geometry;

namespace Plant3DCableBasket.Configuration;

public static class DirectSpecReplacementModel
{
    /// <summary>
    /// Role names not listed here are returned as they are.
    /// </summary>
    public static string FriendlyRole(string role) => role switch
    {
        "Straight" => "Straight tray",
        "HorizontalBend" => "Horizontal bend",
        "VerticalBend" => "Vertical bend",
        "Tee" => "Tee",
        "Reducer" => "Reducer",
        _ => role
    };

    /// <summary>
    /// Any geometry other than exactly "WireBasket" gets the sheet tray label.
    /// </summary>
    public static string FriendlyGeometry(string geometry) =>
        geometry == "WireBasket" ? "Wire basket" : "Sheet tray (open U / solid)";

    /// <summary>
    /// Both bend roles and any unlisted role map to "Elbow".
    /// </summary>
    public static string NativeClass(string role) => role switch
    {
        "Straight" => "Coupling",
        "Tee" => "Tee",
        "Reducer" => "Reducer",
        _ => "Elbow"
    };

    /// <summary>
    /// Roles are grouped by script, native class and sorted GUID list, so GUID order does not
    /// matter and a null list counts as empty. In each group the role whose canonical script equals
    /// its script wins; otherwise the first one is kept.
    /// </summary>
    public static IReadOnlyList<DirectSpecRole> ReferenceRoles(
        DirectSpecConfiguration config,
        SpecInventory inventory) =>
        config.Roles
            .Where(r => inventory.Parts.Any(p => p.Description == r.Script && p.NativeClass == r.NativeClass))
            .GroupBy(r => (r.Script, r.NativeClass, GuidKey: string.Join("|", (r.PartGuids ?? []).OrderBy(g => g))))
            .Select(g => g.FirstOrDefault(r => DirectSpecConfiguration.Canonical(r) == r.Script) ?? g.First())
            .ToArray();

    public static IReadOnlyList<DirectSpecFamily> Families(SpecInventory inventory, DirectSpecRole reference)
    {
        // The spec's default roles show which scripts belong to which geometry and role.
        var canonical = DirectSpecConfiguration.Defaults(inventory.SpecName).Roles;
        return inventory.Parts
            .Where(p => p.NativeClass == NativeClass(reference.Role))
            .GroupBy(p => (p.Description, p.NativeClass, Family: Property(p, "PartFamilyLongDesc")))
            .Where(g => !canonical.Any(r => r.Script == g.Key.Description &&
                (r.Geometry != reference.Geometry || r.Role != reference.Role)))
            .Select(g => new DirectSpecFamily(g.Key.Description, g.Key.NativeClass, Label(g.Key.Description, g.ToArray()), g.Select(p => p.PartGuid).Distinct().ToArray()))
            .OrderBy(f => f.Label, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The key match ignores case. A null Properties or a missing key both give "".
    /// </summary>
    private static string Property(SpecPartDescriptor part, string name) =>
        part.Properties?.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value ?? "";

    private static string Label(string script, IReadOnlyList<SpecPartDescriptor> parts)
    {
        // Searches the properties of every part in the group and takes the first key that matches.
        string Text(string name) => parts.SelectMany(p => p.Properties ?? new Dictionary<string, string>())
            .FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value ?? "";
        var family = Text("PartFamilyLongDesc");
        if (string.IsNullOrWhiteSpace(family)) family = Text("PartSizeLongDesc");
        // Only up to four distinct sizes are shown, but the count covers every part, e.g. "Mesh ·
        // Script · 6 sizes: 100 × 60, 200 × 60 mm".
        var sizes = parts.Select(p => Dim(p, "W", "W1", "Width") + " × " + Dim(p, "H", "Height"))
            .Distinct().Take(4).ToArray();
        return (string.IsNullOrWhiteSpace(family) ? script : family + " · " + script) +
               $" · {parts.Count} sizes: " + string.Join(", ", sizes) + " mm";
    }

    public static DirectSpecRole Replace(
        DirectSpecRole reference,
        DirectSpecFamily family,
        SpecInventory inventory)
    {
        // Parts must match the family's script, class and one of its GUIDs, compared by ordinal.
        var parts = inventory.Parts.Where(p => p.Description == family.Script && p.NativeClass == family.NativeClass &&
            family.PartGuids.Contains(p.PartGuid, StringComparer.Ordinal)).ToArray();
        if (parts.Length == 0) throw new InvalidDataException("The selected replacement family is no longer available in this spec.");
        var options = Families(inventory, reference);
        if (!options.Any(f => f.Script == family.Script && f.NativeClass == family.NativeClass))
            throw new InvalidDataException(FriendlyRole(reference.Role) + " cannot use this known incompatible part family.");
        var mapped = new Dictionary<string, string>();
        foreach (var canonical in DirectSpecConfiguration.RequiredParameters(reference))
        {
            // Only keys of the first part that appear exactly once, ignoring case, in every part
            // count as usable.
            var common = parts[0].Parameters.Keys.Where(key =>
                parts.All(p => p.Parameters.Keys.Count(k => k.Equals(key, StringComparison.OrdinalIgnoreCase)) == 1)).ToArray();
            // Lookup order is the canonical name, then the name the reference already mapped, then
            // the alias list.
            string? actual = common.SingleOrDefault(k => k.Equals(canonical, StringComparison.OrdinalIgnoreCase));
            if (actual is null && reference.Parameters.TryGetValue(canonical, out var previous))
                actual = common.SingleOrDefault(k => k.Equals(previous, StringComparison.OrdinalIgnoreCase));
            if (actual is null)
            {
                string[] alternatives = canonical switch
                {
                    "W" => ["Width"], "H" => ["Height"], "T" => ["Thickness", "WallThickness"],
                    "R" => ["Radius"], "ANGLE" => ["Angle"], "DIRECTION" => ["Direction"], _ => []
                };
                var unique = common.Where(k => alternatives.Contains(k, StringComparer.OrdinalIgnoreCase)).ToArray();
                // An alias is used only when exactly one usable key matches it, so "T" with both
                // "Thickness" and "WallThickness" stays unmapped and throws.
                if (unique.Length == 1) actual = unique[0];
            }
            if (actual is null)
                throw new InvalidDataException(FriendlyRole(reference.Role) + ": '" + family.Script +
                    "' needs parameter " + canonical + ". Open Advanced or Copy AI prompt to map an actual parameter; no value was guessed.");
            // Only names that differ are stored. The result replaces the reference's old mapping
            // entirely.
            if (actual != canonical) mapped[canonical] = actual;
        }
        // Role, Geometry and any other fields are carried over from the reference.
        return reference with
        {
            Script = family.Script,
            NativeClass = family.NativeClass,
            Parameters = mapped,
            PartGuids = family.PartGuids.ToList(),
        };
    }

    public static DirectSpecConfiguration Configuration(string specName, IEnumerable<DirectSpecRole> replacements)
    {
        var selections = replacements.ToList();
        // The count includes the role itself, so more than one means a clash. A null GUID list on
        // either side is treated as overlapping.
        foreach (var role in selections)
            if (selections.Count(r => r.Script == role.Script && r.NativeClass == role.NativeClass &&
                    (r.PartGuids is null || role.PartGuids is null || r.PartGuids.Intersect(role.PartGuids, StringComparer.Ordinal).Any())) > 1)
                throw new InvalidDataException("Choose '" + role.Script + "' only once. " +
                    "The same exact part cannot replace two component roles.");
        return new DirectSpecConfiguration { SpecName = specName, Roles = selections };
    }

    /// <summary>
    /// Returns the first key found, formatted with up to three decimals in the current culture
    /// (100.5 gives "100.5"), or "?" if none is present.
    /// </summary>
    private static string Dim(SpecPartDescriptor p, params string[] keys)
    {
        foreach (var key in keys)
            if (p.Parameters.TryGetValue(key, out var value))
                return value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        return "?";
    }
}
