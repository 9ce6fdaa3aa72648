/*
 * Maps a spec's native cable tray parts onto canonical script names and parameter aliases so that
 * later resolution catalogs can consume them. A configuration comes from a per-user JSON file,
 * otherwise a shared one, otherwise from generated defaults. Parse rejects duplicate fields and
 * any schemaVersion other than 1 before it deserializes. Normalize first checks every role against
 * the spec inventory, then rewrites each matched part's description to its canonical script,
 * copies mapped values under alias keys and records the original script. Save runs Normalize,
 * requires that straights, bends and junctions resolved from the result cover every normalized
 * part, and only then writes the user file.
 */
using System.Text.Json;
using System.IO;
using Plant3DCableBasket.Resolution;
using Plant3DCableBasket.Geometry;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Configuration;

public sealed record DirectSpecConfiguration
{
    public int SchemaVersion { get; init; } = 1;
    public string SpecName { get; init; } = "";
    /// <summary>
    /// Roles may be null after deserialization, and Normalize rejects a null list.
    /// </summary>
    public List<DirectSpecRole>? Roles { get; init; } = new();

    /// <summary>Plugin contract aliases required for the family role.</summary>
    public static IReadOnlyList<string> RequiredParameters(DirectSpecRole role)
    {
        var list = new List<string> { "H" };
        list.AddRange(role.Geometry == "WireBasket" ? ["D", "Q", "S", "P", "E", "BR", "DETAIL"] : ["T", "MODE"]);
        list.AddRange(role.Role switch
        {
            "Straight" => ["W"],
            "HorizontalBend" or "VerticalBend" => ["W", "R"],
            "Tee" => ["W", "WB", "A", "B"],
            "Reducer" => ["W1", "W2", "L", "ALIGN"],
            _ => Array.Empty<string>(),
        });
        if (role.Role == "VerticalBend") list.Add("DIRECTION");
        if (role.Geometry == "SimpleTray" && role.Role != "Straight") list.Add("C");
        // The `is` pattern binds tighter than `&&`, so this reads as SimpleTray and
        // (HorizontalBend or VerticalBend).
        if (role.Geometry == "SimpleTray"
            && role.Role is "HorizontalBend" or "VerticalBend") list.Add("ANGLE");
        if (role.Geometry == "WireBasket" && role.Role == "Tee") list.Add("R");
        return list;
    }

    /// <summary>
    /// Any geometry other than WireBasket gets the simple tray prefix, and an unknown role throws.
    /// For example, WireBasket HorizontalBend gives RK_CABLE_BASKET_ELBOW90, and SimpleTray
    /// VerticalBend gives RK_SIMPLE_CABLETRAY_VERTICAL.
    /// </summary>
    public static string Canonical(DirectSpecRole role) => (role.Geometry == "WireBasket"
        ? "RK_CABLE_BASKET_" : "RK_SIMPLE_CABLETRAY_") + (role.Role switch
        {
            "Straight" => "STRAIGHT",
            "HorizontalBend" => role.Geometry == "WireBasket" ? "ELBOW90" : "ELBOW",
            "VerticalBend" => role.Geometry == "WireBasket" ? "VERTICAL90" : "VERTICAL",
            "Tee" => "TEE",
            "Reducer" => "REDUCER",
            _ => throw new InvalidDataException("Unknown component role: " + role.Role),
        });

    /// <summary>
    /// Produces 10 roles, one for each of the 2 geometries times the 5 RoleNames. Each uses its
    /// canonical script, so Normalize's script-existence check passes without a matching inventory
    /// part.
    /// </summary>
    public static DirectSpecConfiguration Defaults(string spec)
        => new()
        {
            SpecName = spec,
            Roles = new[] { "SimpleTray", "WireBasket" }.SelectMany(geometry => RoleNames, (geometry, role) => new DirectSpecRole
            {
                Geometry = geometry, Role = role,
                NativeClass = role == "Straight" ? "Coupling" : role == "Tee" ? "Tee" : role == "Reducer" ? "Reducer" : "Elbow",
                Script = Canonical(new DirectSpecRole { Geometry = geometry, Role = role }),
            }).ToList(),
        };

    public string ToJson() => JsonSerializer.Serialize(this, ConfigurationJson.Options);

    /// <summary>
    /// Duplicate names are checked before schemaVersion, and any JsonException is rethrown as
    /// InvalidDataException. The schemaVersion lookup is case-sensitive, even though the duplicate
    /// check ignores case.
    /// </summary>
    public static DirectSpecConfiguration Parse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            RejectDuplicateNames(document.RootElement);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("schemaVersion", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || !schema.TryGetInt32(out var version)
                || version != 1)
                throw new InvalidDataException(
                    "Unsupported or missing schemaVersion; use version 1.");
            return JsonSerializer.Deserialize<DirectSpecConfiguration>(text,
                ConfigurationJson.Options)
                ?? throw new InvalidDataException("Configuration is empty.");
        }
        catch (JsonException e) { throw new InvalidDataException("Invalid spec configuration JSON: " + e.Message, e); }
    }

    /// <summary>
    /// Works in two passes: every role is checked before any part is mapped, so a bad role fails
    /// the whole call. Parts matching no role are dropped from the returned inventory.
    /// </summary>
    public SpecInventory Normalize(SpecInventory inventory)
    {
        if (SchemaVersion != 1 || SpecName != inventory.SpecName || Roles is null)
            throw new InvalidDataException("Configuration requires schemaVersion 1 and the selected specName '"
                + inventory.SpecName + "'.");
        foreach (var role in Roles)
        {
            if (role is null || role.Geometry is not ("SimpleTray" or "WireBasket")
                || !RoleNames.Contains(role.Role)
                || string.IsNullOrWhiteSpace(role.Script)
                || string.IsNullOrWhiteSpace(role.NativeClass)
                || role.Parameters is null
                || role.Parameters.Any(p => string.IsNullOrWhiteSpace(p.Key) || string.IsNullOrWhiteSpace(p.Value)))
                throw new InvalidDataException("Every role needs a supported geometry, role, nativeClass, script and valid parameter aliases.");
            // The native class follows from the role alone: Straight needs Coupling, Tee needs
            // Tee, Reducer needs Reducer, and both bend roles need Elbow.
            var expectedClass = role.Role == "Straight" ? "Coupling"
                : role.Role == "Tee" ? "Tee"
                : role.Role == "Reducer" ? "Reducer" : "Elbow";
            if (role.NativeClass != expectedClass)
                throw new InvalidDataException($"Role {role.Role} requires native class '{expectedClass}', not '{role.NativeClass}'.");
            // A canonical script name needs no inventory part. Any other script must match an
            // existing part's description and native class.
            if (role.Script != Canonical(role) && !inventory.Parts.Any(p => p.Description == role.Script
                                                && p.NativeClass == role.NativeClass))
                throw new InvalidDataException($"Mapped script '{role.Script}' for {role.Role} does not exist in native class '{role.NativeClass}' in this spec.");
            var supportedParameterAliases = new[]
            {
                "W", "H", "T", "MODE", "D", "Q", "S", "P", "E", "BR", "DETAIL",
                "R", "ANGLE", "C", "DIRECTION", "WB", "A", "B", "W1", "W2", "L", "ALIGN",
            };
            foreach (var mapping in role.Parameters)
                if (!supportedParameterAliases.Contains(mapping.Key, StringComparer.Ordinal))
                    throw new InvalidDataException("Unknown canonical parameter '" + mapping.Key + "'. Use the documented case-sensitive contract names.");
            // A null PartGuids list selects the whole family. A non-null list must be nonempty,
            // have no blank entries and be distinct under ordinal comparison.
            if (role.PartGuids is not null && (role.PartGuids.Count == 0
                || role.PartGuids.Any(string.IsNullOrWhiteSpace)
                || role.PartGuids.Distinct(StringComparer.Ordinal).Count() !=
                role.PartGuids.Count))
                throw new InvalidDataException("Exact family selections require nonempty unique native part GUIDs.");
            if (role.PartGuids is not null
                && role.PartGuids.Any(g => !inventory.Parts.Any(p
                    => p.PartGuid == g && p.Description == role.Script
                    && p.NativeClass == role.NativeClass)))
                throw new InvalidDataException("A selected exact part no longer exists in family '"
                    + role.Script + "'. Review the replacement family again.");
            // The count includes the role itself, so a result above 1 means another role with the
            // same script and class overlaps it. A null GUID list on either side counts as an
            // overlap, while two disjoint GUID lists are allowed.
            if (Roles.Count(r => r.Script == role.Script && r.NativeClass == role.NativeClass
                && (r.PartGuids is null || role.PartGuids is null
                    || r.PartGuids.Intersect(role.PartGuids, StringComparer.Ordinal).Any())) > 1)
                throw new InvalidDataException("Ambiguous role mapping for script '" + role.Script + "'. The same exact part cannot be mapped twice.");
        }

        var parts = new List<SpecPartDescriptor>();
        foreach (var part in inventory.Parts)
        {
            // The overlap check above leaves at most one role per part, so SingleOrDefault does
            // not see duplicates here.
            var role = Roles.SingleOrDefault(r => r.Script == part.Description
                && r.NativeClass == part.NativeClass
                && (r.PartGuids is null || r.PartGuids.Contains(part.PartGuid,
                    StringComparer.Ordinal)));
            if (role is null)
                continue;
            // Starts with every native parameter under its native name, so an unmapped native
            // value already named like a canonical alias satisfies it. Two native names differing
            // only by case make ToDictionary throw ArgumentException.
            var values = part.Parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            foreach (var alias in role.Parameters)
            {
                // An alias maps a canonical key to a native name. For example, {"W": "Width"} with
                // native Width = 300 sets values["W"] = 300, and values["Width"] stays as well.
                // Zero or several case-insensitive matches, or a non-finite value, are rejected.
                var matches = part.Parameters.Where(p => p.Key.Equals(alias.Value, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length != 1 || !double.IsFinite(matches[0].Value))
                    throw new InvalidDataException($"Spec part {part.PartId}, {role.Role}: parameter '{alias.Value}' mapped to '{alias.Key}' is missing or ambiguous.");
                values[alias.Key] = matches[0].Value;
            }
            // Runs after alias mapping, so the required set is checked against native names and
            // mapped aliases together.
            foreach (var required in RequiredParameters(role))
                if (!values.TryGetValue(required, out var v) || !double.IsFinite(v))
                    throw new InvalidDataException($"Spec part {part.PartId}, {role.Role}: required dimension '{required}' is missing. Map it to an actual native parameter.");
            // The properties are copied into a new dictionary, so the key added below changes only
            // the new part's properties.
            var overrides = part.Properties is null
                ? new Dictionary<string, string>() : part.Properties.ToDictionary(p => p.Key, p => p.Value);
            overrides["GARMEVIA_OriginalScript"] = part.Description;
            // The `with` copy keeps the part's other fields, including PartId and PartGuid,
            // unchanged.
            parts.Add(part with { Description = Canonical(role), Parameters = values,
                                  Properties = overrides });
        }
        return inventory with { Parts = parts };
    }

    /// <summary>
    /// This order also sets the order of the roles Defaults creates within each geometry.
    /// </summary>
    public static readonly string[] RoleNames = { "Straight", "HorizontalBend", "VerticalBend", "Tee", "Reducer" };

    /// <summary>
    /// Recurses through objects and arrays. Names are compared case-insensitively within a single
    /// object only, so the same name in sibling objects is allowed.
    /// </summary>
    internal static void RejectDuplicateNames(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("Duplicate JSON field: " + property.Name);
                RejectDuplicateNames(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray()) RejectDuplicateNames(child);
        }
    }
}

public sealed class DirectSpecConfigurationStore
{
    /// <summary>
    /// The parameter lists in this text restate the contract that RequiredParameters enforces for
    /// each geometry and role.
    /// </summary>
    public const string AiPrompt = "Read the actual selected Plant 3D .pspc/.pspx spec files before proposing a CableTray schemaVersion 1 JSON configuration. Do not invent GUIDs, articles, dimensions or parameters. Inspect native class, script and numeric parameters of actual parts. Map only proven compatible SimpleTray or WireBasket geometry contracts and roles Straight, HorizontalBend, VerticalBend, Tee, Reducer. Parameters maps canonical names to actual native parameter names. Preserve exact specName. SimpleTray uses W,H,T,MODE; bends R,ANGLE,C and vertical DIRECTION; tee W,WB,H,T,MODE,A,B,C; reducer W1,W2,H,T,MODE,L,ALIGN,C. WireBasket replaces T,MODE with D,Q,S,P,E,BR,DETAIL; bends are 90 degrees with centreline R and vertical DIRECTION; tee A is main half length, B branch reach and R corner radius. Do not map ladder or arbitrary geometry to these models. Report unsupported or ambiguous contracts and missing data; use no fabricated defaults. Return JSON and explain compatibility evidence from actual spec rows. Ask me for the spec file location if absent.";
    private readonly string folder;
    /// <summary>
    /// Resolves the project folder to a full path first, so later file names are absolute.
    /// </summary>
    public DirectSpecConfigurationStore(string projectFolder) => folder = System.IO.Path.Combine(System.IO.Path.GetFullPath(projectFolder), "Related Files", "GarmeVia", "CableTray", "Specs");
    /// <summary>
    /// Both the spec name and the OS user name pass through Safe, which gives each user a separate
    /// file per spec.
    /// </summary>
    public string UserPath(string spec) => System.IO.Path.Combine(folder, Safe(spec) + "." + Safe(Environment.UserName) + ".user.json");
    /// <summary>
    /// The per-user file wins over the shared file, and defaults are built but not written. Parse
    /// errors from either file propagate to the caller.
    /// </summary>
    public DirectSpecConfiguration Load(string spec)
    {
        var shared = System.IO.Path.Combine(folder, Safe(spec) + ".json");
        return System.IO.File.Exists(UserPath(spec))
            ? DirectSpecConfiguration.Parse(System.IO.File.ReadAllText(UserPath(spec)))
            : (System.IO.File.Exists(shared)
                ? DirectSpecConfiguration.Parse(System.IO.File.ReadAllText(shared))
                : DirectSpecConfiguration.Defaults(spec));
    }
    /// <summary>
    /// Validates against the inventory before writing anything, so a rejected configuration leaves
    /// existing files untouched.
    /// </summary>
    public void Save(DirectSpecConfiguration config, SpecInventory inventory)
    {
        var normalized = config.Normalize(inventory);
        var choices = DirectTraySpecCatalog.Resolve(normalized);
        if (choices.Count == 0)
            throw new InvalidDataException("No compatible straight sections resolve. Check geometry, script, class and required dimensions against actual spec data.");
        // Collects the PartIds that resolution actually uses, starting with straight and bend
        // parts. Junction parts are added per choice below.
        var plantPartIds = new HashSet<int>(
            choices.Select(choice => choice.Spec.Straight.PartId)
            .Concat(choices.SelectMany(choice => choice.Spec.Bends.Select(bend => bend.Part.PartId))));
        foreach (var choice in choices)
            foreach (var junction in TrayJunctionCatalog.Resolve(normalized, choice))
                plantPartIds.Add(junction.Part.PartId);
        // Every normalized part must be used by some resolved component. For example, a mapped Tee
        // whose width matches no straight stops the save here.
        foreach (var part in normalized.Parts)
            if (!plantPartIds.Contains(part.PartId))
                throw new InvalidDataException(
                    $"Spec part {part.PartId} ({DirectTraySpecCatalog.OriginalScript(part)}) cannot resolve a compatible physical component. Check its dimensions, material, required lengths and matching downstream straight section. Remove an unsupported role mapping before applying.");
        Directory.CreateDirectory(folder);
        // Writes to a .tmp file and then moves it over the target with overwrite, so a failed
        // write leaves the previous user file in place. The raw configuration is stored, not the
        // normalized inventory.
        var final = UserPath(config.SpecName); var temp = final + ".tmp";
        System.IO.File.WriteAllText(temp, config.ToJson()); System.IO.File.Move(temp, final, true);
    }
    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', so "A/B" becomes "A_B".
    /// </summary>
    private static string Safe(string value) => string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}

/// <summary>
/// Carries the same Script, NativeClass and PartGuids values that a role uses to select parts, plus
/// a Label.
/// </summary>
public sealed record DirectSpecFamily(string Script, string NativeClass, string Label,
                                     IReadOnlyList<string> PartGuids);
