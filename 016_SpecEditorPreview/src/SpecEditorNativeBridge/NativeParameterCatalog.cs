/*
 * Builds an editable view of a detached Plant 3D part's comma-separated key=value geometry
 * definition and writes validated numeric overrides back to that part. Inspect parses the
 * definition and loads script parameter metadata from the Plant content manager through
 * reflection. When an actuator is present, Inspect also adds operator-script parameters under the
 * names the Autodesk merger maps them to. Each definition field becomes a rule that is either
 * editable or carries a reason. Apply consumes the state Inspect returned, so Inspect must run
 * first, and writes the same rebuilt string to Definition and to the
 * ContentGeometryParamDefinition property.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using SpecEditorPreview.Protocol;

namespace SpecEditorNativeBridge;

/// <summary>
/// Read and apply temporary numeric script parameters as one validated definition transaction.
/// Application updates its private detached object only; SaveNewCatalogContent remains unreferenced.
/// </summary>
internal static class NativeParameterCatalog
{
    /// <summary>
    /// The returned rules cover every definition field plus any metadata parameter missing from it,
    /// and the state is Supported only when at least one rule is editable.
    /// </summary>
    internal static NativeParameterState Inspect(
        Autodesk.ProcessPower.PartsRepository.Part source,
        Autodesk.ProcessPower.PartsRepository.Part? actuator,
        Autodesk.ProcessPower.PnP3dObjects.NonSpecPart detached)
    {
        // BLK content is rejected before parsing, so its state has an empty definition and no
        // rules.
        if (string.Equals(detached.Domain, "BLK", StringComparison.OrdinalIgnoreCase))
            return new NativeParameterState([], [], false,
                "The saved DWG block has fixed geometry and no editable script parameters.");
        Dictionary<string, string> definition;
        // A parse failure returns before the try block with an empty definition, because ReadOnly
        // needs a parsed dictionary to list fields.
        try { definition = NativeParameterPolicy.ParseDefinition(detached.Definition); }
        catch (NotSupportedException error) { return new NativeParameterState([], [], false,
            "Parameter playground unavailable: " + error.Message); }
        try
        {
            // Other domains still list their fields through ReadOnly, but every rule is locked.
            if (!string.Equals(detached.Domain, "P3D", StringComparison.OrdinalIgnoreCase))
                return ReadOnly(definition, "Native block/other-domain content does not expose a verified numeric script definition.");
            // Null means the adapter found no metadata for the combined script name; a missing
            // manager, adapter or lookup method throws instead.
            List<Metadata>? metadata = ReadMetadata(detached.Domain, detached.Name);
            // Native braces split component content into body and operator scripts; give operator
            // mappings the same exact metadata contract while preserving native parameter names.
            if (metadata is null && actuator is not null)
            {
                // Body metadata becomes the base list, and each operator parameter is added under
                // every mapped name that appears in the definition. A mapped name already in the
                // list throws, and the outer catch turns that into a read-only state.
                metadata = ReadMetadata(source.Geometry.Domain, source.Geometry.Name)
                    ?? throw new NotSupportedException("Autodesk body script metadata is unavailable.");
                foreach (Metadata operatorItem in ReadMetadata(actuator.Geometry.Domain, actuator.Geometry.Name)
                    ?? throw new NotSupportedException("Autodesk operator script metadata is unavailable."))
                    foreach (string mapped in MapActuatorParameter(source.Geometry.Name, actuator.Geometry.Name,
                        detached.Name, operatorItem.Name))
                    {
                        if (!definition.ContainsKey(mapped)) continue;
                        if (metadata.Any(item => item.Name.Equals(mapped, StringComparison.OrdinalIgnoreCase)))
                            throw new NotSupportedException("Body/operator parameter metadata overlaps ambiguously at " + mapped + ".");
                        metadata.Add(operatorItem with { Name = mapped });
                    }
            }
            if (metadata is null)
                return ReadOnly(definition, "Autodesk metadata for the final script is unavailable; its fields cannot be edited safely.");
            List<NativeParameterRule> rules = [];
            // A single nonnumeric field anywhere disables editing for every field.
            bool definitionNumeric = definition.Values.All(value => NativeParameterPolicy.Number(value, out _));
            string linear = LinearUnit(detached.LinearUnit.ToString());
            foreach (var field in definition)
            {
                // Matching is case-insensitive and needs exactly one hit; zero or several matches
                // leave meta null and the field read-only.
                Metadata[] matches = [.. metadata.Where(item => item.Name.Equals(field.Key, StringComparison.OrdinalIgnoreCase))];
                Metadata? meta = matches.Length == 1 ? matches[0] : null;
                bool value = NativeParameterPolicy.Number(field.Value, out _);
                bool type = meta is not null && NativeParameterPolicy.NumericType(meta.Type);
                // Only LENGTH-typed parameters depend on the part's unit; for example
                // "Millimeters" maps to "mm", while an unrecognized unit gives "" and locks every
                // LENGTH field.
                bool units = meta is not null && (!meta.Type.StartsWith("LENGTH", StringComparison.OrdinalIgnoreCase) || linear.Length > 0);
                // meta! is evaluated only after type is true, which already implies meta is not
                // null.
                bool editable = definitionNumeric && value && type && units && !meta!.ReadOnly;
                // The first failing condition in this order supplies the reason.
                string? reason = editable ? null : !definitionNumeric ? "This definition contains nonnumeric fields; temporary regeneration is unsupported."
                    : meta is null ? "No unique Autodesk metadata for this actual definition field."
                    : meta.ReadOnly ? "Autodesk metadata marks this parameter read-only."
                    : !units ? "The saved definition's dimensional units are unsupported."
                    : "The parameter type or value is not supported for numeric editing.";
                // A negative value only appends a warning and keeps the editable flag; for an
                // editable field holding "-1", reason becomes the warning alone and editable stays
                // true.
                if (value && double.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedExisting) && parsedExisting < 0)
                    reason = (reason is null ? "" : reason + " ")
                        + "Existing negative value may be an Autodesk script sentinel, not a physical dimension.";
                rules.Add(new(new(field.Key, field.Value, Unit(meta, linear),
                    actuator is not null ? "Saved merged definition" : "Saved definition",
                    editable, reason), meta?.Type ?? "", meta?.Minimum, meta?.Maximum));
            }
            // Metadata parameters absent from the definition are appended read-only, using their
            // default and the metadata's own length unit rather than the part's.
            foreach (Metadata item in metadata)
                if (!definition.ContainsKey(item.Name))
                    rules.Add(new(new(item.Name, item.Default!, Unit(item, LinearUnit(item.LengthUnit)), "Autodesk metadata default",
                        false, "Default from " + item.Script + "; not explicit in the final saved definition. Shown in metadata units and kept read-only."),
                        item.Type, item.Minimum, item.Maximum));
            bool any = rules.Any(rule => rule.Parameter.Editable);
            return new(definition, [.. rules], any, any
                ? "Temporary numeric parameters affect only detached native content in a scratch database. Saved connection metadata is unchanged."
                : "No explicit numeric fields with verified editable Autodesk metadata are available.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Reflective calls wrap errors in TargetInvocationException, so the inner Plant
            // message is shown when one exists.
            return ReadOnly(definition, "Parameter playground unavailable: "
                + (error is TargetInvocationException { InnerException: { } inner } ? inner.Message : error.Message));
        }
    }

    /// <summary>
    /// Returns only the validated overrides, not the full definition. An empty request returns an
    /// empty dictionary without checking support or touching the part.
    /// </summary>
    internal static Dictionary<string, string> Apply(Autodesk.ProcessPower.PnP3dObjects.NonSpecPart detached,
        NativeParameterState state, Dictionary<string, string> requested)
    {
        if (requested.Count == 0) return [];
        if (!state.Supported) throw new NotSupportedException(state.Notice);
        var validated = NativeParameterPolicy.ValidateOverrides(
            state.Definition, state.Rules, requested);
        // The case-insensitive copy makes an override key that differs only in case replace the
        // existing entry rather than add a second one.
        var next = new Dictionary<string, string>(state.Definition, StringComparer.OrdinalIgnoreCase);
        foreach (var item in validated) next[item.Key] = item.Value;
        // For example, definition L=10,D=5 with override D=6 serializes as "L=10,D=6".
        var applied = string.Join(",", next.Select(p => p.Key + "=" + p.Value));
        detached.Definition = applied;
        // The property is added when absent, so both it and Definition hold the applied string
        // afterwards.
        if (detached.PropNames.Contains("ContentGeometryParamDefinition"))
            detached.SetPropValue("ContentGeometryParamDefinition", applied);
        else detached.AddPropValue("ContentGeometryParamDefinition", applied);
        return validated;
    }

    /// <summary>
    /// Every field gets unit "unknown", an empty type and no bounds; the state is unsupported and
    /// its notice equals the reason.
    /// </summary>
    private static NativeParameterState ReadOnly(
        Dictionary<string, string> definition, string reason) => new(definition,
        [.. definition.Select(p => new NativeParameterRule(new(p.Key, p.Value, "unknown",
            "Saved definition", false, reason), "", null, null))], false, reason);
    /// <summary>
    /// Trimmed and case-insensitive; any unlisted spelling maps to "", which callers treat as an
    /// unsupported length unit.
    /// </summary>
    private static string LinearUnit(string unit) => unit.Trim().ToLowerInvariant() switch
    { "mm" or "millimeter" or "millimeters" => "mm", "in" or "inch" or "inches" => "in",
      "cm" or "centimeter" or "centimeters" => "cm", "meters" or "m" or "meter" => "m",
      "ft" or "foot" or "feet" => "ft", _ => "" };
    /// <summary>
    /// LENGTH and ANGLE are recognized by prefix; other numeric types are unitless, and everything
    /// else is unknown.
    /// </summary>
    private static string Unit(Metadata? item, string lengthUnit) => item is null ? "unknown"
        : item.Type.StartsWith("LENGTH", StringComparison.OrdinalIgnoreCase) ? (lengthUnit.Length > 0 ? lengthUnit : "unknown")
        : item.Type.StartsWith("ANGLE", StringComparison.OrdinalIgnoreCase) ? "deg"
        : NativeParameterPolicy.NumericType(item.Type) ? "unitless" : "unknown";

    /// <summary>
    /// Returns null when the script has no metadata or no Params collection. It throws on missing
    /// infrastructure or on unsafe or duplicate parameter names, so callers never see ambiguous
    /// entries.
    /// </summary>
    private static List<Metadata>? ReadMetadata(string domain, string script)
    {
        Assembly content = Assembly.Load("PnP3dContentMgd");
        var type = content.GetType("Autodesk.ProcessPower.PnP3dContentMgd.PnP3dContentManager", true)!;
        object manager = type.GetMethod("getContentManager", Type.EmptyTypes)!.Invoke(null, null) ?? throw new NotSupportedException("Plant content manager is unavailable.");
        object adapter = type.GetMethod("findAdapterByContentDomain", [typeof(string)])!.Invoke(manager, [domain])
            ?? throw new NotSupportedException("Plant content adapter is unavailable.");
        var lookup = adapter.GetType().GetMethod("getMetaData", [typeof(string)])
            ?? throw new NotSupportedException("Plant does not expose script-name metadata lookup.");
        object? meta = lookup.Invoke(adapter, [script]);
        if (meta is null) return null;
        var values = meta.GetType().GetProperty("Params")?.GetValue(meta) as IEnumerable;
        if (values is null) return null;
        // The length unit is read once from the metadata object and shared by all its parameters.
        string linear = Text(meta, "LengthUnit");
        List<Metadata> result = [];
        foreach (object? value in values)
        {
            if (value is null) continue;
            string name = Text(value, "ParamName");
            if (!NativeParameterPolicy.SafeName(name) || result.Any(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new NotSupportedException("Script metadata has unsafe or ambiguous parameter identifiers.");
            // A parameter counts as read-only if any of four flag properties is true; absent
            // properties count as false.
            result.Add(new(name, Text(value, "DefaultValue"),
                Text(value, "ParamType"), linear, script, Flag(value, "ReadOnly") || Flag(value, "IsReadOnly")
                    || Flag(value, "Locked") || Flag(value, "IsLocked"),
                Bound(value, "MinimumValue", "MinValue"), Bound(value, "MaximumValue", "MaxValue")));
        }
        return result;
    }

    /// <summary>
    /// Probes the merger with one parameter set to 0.125 and reads back which merged names carry
    /// that value. This is an iterator, so its exceptions surface while Inspect's foreach
    /// enumerates it.
    /// </summary>
    private static IEnumerable<string> MapActuatorParameter(string bodyScript, string actuatorScript,
        string finalScript, string parameter)
    {
        Assembly content = Assembly.Load("PnP3dContentMgd");
        var type = content.GetType("Autodesk.ProcessPower.PnP3dContentMgd.ParameterMerger", true)!;
        object merger = type.GetMethod("GetInstance", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, null)
            ?? throw new NotSupportedException("Autodesk parameter mapper is unavailable.");
        var method = type.GetMethod("ChangeParams", BindingFlags.Public | BindingFlags.Instance, null,
            [typeof(string), typeof(string), typeof(string), typeof(string),
             typeof(string).MakeByRefType(), typeof(string).MakeByRefType()], null)!;
        // Slots 4 and 5 are by-ref outputs that Invoke writes back into this array.
        object?[] arguments = [bodyScript, "", actuatorScript, parameter + "=0.125", "", ""];
        method.Invoke(merger, arguments);
        // The combined script name must equal the detached part's name, or the mapping would
        // describe a different script.
        if (!string.Equals(arguments[4] as string, finalScript, StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Autodesk returned a different combined script while mapping metadata.");
        foreach (string pair in (arguments[5] as string ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.Split('=');
            // Each pair must be a valid name equal to exactly 0.125; for example "OP_L=0.125"
            // yields "OP_L".
            if (split.Length != 2 || !NativeParameterPolicy.SafeName(split[0].Trim())
                || !NativeParameterPolicy.Number(split[1].Trim(), out var value) || value != .125)
                throw new NotSupportedException("Autodesk returned an unsupported metadata parameter mapping.");
            yield return split[0].Trim();
        }
    }

    /// <summary>
    /// Missing properties and null values both become "".
    /// </summary>
    private static string Text(object value, string property) =>
        Convert.ToString(value.GetType().GetProperty(property)?.GetValue(value), CultureInfo.InvariantCulture) ?? "";
    private static bool Flag(object value, string property) =>
        value.GetType().GetProperty(property)?.GetValue(value) is bool flag && flag;
    /// <summary>
    /// The first listed property whose text parses as a number wins; otherwise the bound is null.
    /// </summary>
    private static double? Bound(object value, params string[] names)
    {
        foreach (string name in names)
            if (NativeParameterPolicy.Number(Text(value, name), out var parsed)) return parsed;
        return null;
    }
    /// <summary>
    /// Script records which script a parameter came from, so default-only rules can name their
    /// source.
    /// </summary>
    private sealed record Metadata(string Name, string? Default, string Type,
        string LengthUnit, string Script, bool ReadOnly, double? Minimum, double? Maximum);
}

/// <summary>
/// Type is empty and bounds are null when no metadata matched the field.
/// </summary>
internal sealed record NativeParameterRule(PreviewParameter Parameter, string Type,
    double? Minimum = null, double? Maximum = null);
