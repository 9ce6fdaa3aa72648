/*
 * Decides whether a spec row fits a nominal routing size by collecting every size the row carries
 * and comparing each one against the target. Sizes come from loosely named row fields and are
 * parsed by TrySize, which accepts plain decimals, fractions, mixed numbers and DN/NPS prefixes or
 * unit suffixes. TryNormalize then reduces the unit to "mm" or "in". Sizes in the same unit are
 * compared numerically. Sizes in different units only match through the caller's optional
 * nominalEquals conversion, so without it a metric size and an imperial size never match.
 */
using Plant3DSpecSearch.Models;

namespace Plant3DSpecSearch.Core;

internal static class QuickAccessSizeMatching
{
    public static bool Matches(SpecSearchRow row, QuickAccessNominalSize routingSize, Func<QuickAccessNominalSize, QuickAccessNominalSize, bool>? nominalEquals = null)
    {
        return ConnectionSizes(row).Any(candidate => AreEquivalent(candidate, routingSize, nominalEquals));
    }

    public static bool AreEquivalent(QuickAccessNominalSize left, QuickAccessNominalSize right, Func<QuickAccessNominalSize, QuickAccessNominalSize, bool>? nominalEquals = null)
    {
        // Both sides must normalize to a positive finite value with a recognized unit; otherwise
        // the sizes are never equal.
        if (!TryNormalize(left, out QuickAccessNominalSize normalizedLeft) || !TryNormalize(right, out QuickAccessNominalSize normalizedRight))
            return false;

        if (normalizedLeft.Unit == normalizedRight.Unit)
            return Math.Abs(normalizedLeft.Value - normalizedRight.Value) <= 1e-8 * Math.Max(1, Math.Abs(normalizedRight.Value));

        try
        {
            // Comparing different units is left to the caller; with no callback, or if the
            // callback throws, the sizes count as different.
            return nominalEquals?.Invoke(normalizedLeft, normalizedRight) ?? false;
        }
        catch
        {
            return false;
        }
    }

    public static QuickAccessNominalSize? PrimarySize(SpecSearchRow row)
    {
        // Each lookup takes the first non-blank value among alias keys; when no diameter field is
        // filled, the row's general Size text is parsed instead.
        string unit = First(row, "NominalUnit", "NominalDiameterUnit", "NominalDiameterUnits", "NPDUnit");
        string text = First(row, "NominalDiameter", "Nominal Diameter", "ND", "NPD");
        if (string.IsNullOrWhiteSpace(text))
            text = row.Size;
        return TrySize(text, unit, out var size) ? size : null;
    }

    public static IEnumerable<QuickAccessNominalSize> ConnectionSizes(SpecSearchRow row)
    {
        string mainUnit = First(row, "NominalUnit", "NominalDiameterUnit", "NominalDiameterUnits", "NPDUnit");

        // Sizes are yielded in this order: primary size, then per-port diameters, then numbered
        // sizes 1 to 4. The same size can appear more than once, which Matches tolerates because
        // Any stops at the first hit.
        var primary = PrimarySize(row);
        if (primary is not null)
            yield return primary;

        foreach (var value in row.Values)
        {
            if (!value.Key.StartsWith("GarmeViaPort", StringComparison.OrdinalIgnoreCase)
                || !value.Key.EndsWith("NominalDiameter", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Port unit key swaps the suffix, e.g. "GarmeViaPort2NominalDiameter" becomes
            // "GarmeViaPort2NominalUnit".
            string unitKey = value.Key[..^"NominalDiameter".Length] + "NominalUnit";
            // Port sizes do not inherit the row's main unit, so a bare "2" with a blank port unit
            // and no DN, NPS or unit suffix fails to parse.
            if (TrySize(value.Value, row.GetValue(unitKey), out var portSize))
                yield return portSize;
        }

        for (int i = 1; i <= 4; i++)
        {
            string text = First(row, $"NominalDiameter{i}", $"NominalDiameter_{i}", $"NPD{i}");
            string sizeUnit = First(row, $"NominalUnit{i}", $"NominalUnit_{i}", $"NPDUnit{i}");
            // Numbered sizes without their own unit fall back to the row-level unit.
            if (string.IsNullOrWhiteSpace(sizeUnit))
                sizeUnit = mainUnit;

            if (TrySize(text, sizeUnit, out var size))
                yield return size;
        }
    }

    public static bool TryNormalize(QuickAccessNominalSize? value, out QuickAccessNominalSize normalized)
    {
        string unit = NormalizeUnit(value?.Unit ?? "");
        // Zero, negative, NaN and infinite values are rejected, along with unknown units; on
        // failure the output is a zero size with an empty unit.
        if (value is null || unit.Length == 0 || double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value <= 0)
        {
            normalized = new QuickAccessNominalSize(0, "");
            return false;
        }

        normalized = new QuickAccessNominalSize(value.Value, unit);
        return true;
    }

    /// <summary>
    /// Maps unit aliases to the two canonical units; anything else, including blank, becomes the
    /// empty string, which callers treat as no unit.
    /// </summary>
    public static string NormalizeUnit(string unit) => unit.Trim().ToLowerInvariant() switch
    {
        "mm" or "dn" or "millimeter" or "millimetre" or "millimeters" or "millimetres" => "mm",
        "in" or "inch" or "inches" or "\"" or "nps" => "in",
        _ => "",
    };

    private static bool TrySize(string text, string unit, out QuickAccessNominalSize size)
    {
        size = new QuickAccessNominalSize(0, "");
        text = text.Trim();
        string normalizedUnit = NormalizeUnit(unit);
        // A unit that is present but unknown rejects the size outright, rather than letting a
        // prefix or suffix supply one.
        if (!string.IsNullOrWhiteSpace(unit) && normalizedUnit.Length == 0)
            return false;

        foreach (string prefix in new[] { "DN", "NPS" })
        {
            if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            string unitFromPrefix = prefix == "DN" ? "mm" : "in";
            // A DN or NPS prefix implies mm or in and must agree with any explicit unit: "DN 50"
            // with unit "in" fails, while with a blank unit it yields 50 mm.
            if (normalizedUnit.Length > 0 && normalizedUnit != unitFromPrefix)
                return false;
            normalizedUnit = unitFromPrefix;
            text = text[prefix.Length..].Trim();
            break;
        }

        // Suffixes other than the inch mark need a leading space, so "2 in" parses but "2in" does
        // not; at most one prefix and one suffix are stripped.
        foreach (string suffix in new[] { " inches", " inch", " mm", " in", "\"" })
        {
            if (!text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                continue;

            string unitFromSuffix = NormalizeUnit(suffix.Trim());
            if (normalizedUnit.Length > 0 && normalizedUnit != unitFromSuffix)
                return false;
            normalizedUnit = unitFromSuffix;
            text = text[..^suffix.Length].Trim();
            break;
        }

        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
        {
            // This fallback handles fractions: "3/4" gives 0.75 and "1 1/2" gives 1 + 0.5 = 1.5.
            // Three or more parts, a zero denominator or a negative numerator leave the value as
            // NaN.
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] fraction = parts.LastOrDefault()?.Split('/') ?? Array.Empty<string>();
            parsed = double.NaN;
            if (parts.Length is 1 or 2 && fraction.Length == 2
                && double.TryParse(fraction[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double numerator)
                && double.TryParse(fraction[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double denominator)
                && denominator > 0
                && numerator >= 0)
            {
                // A whole part that does not parse becomes -1, and a negative one stays below
                // zero; either way parsed stays NaN and the size is rejected.
                double whole = parts.Length == 1 || double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                    ? parts.Length == 1 ? 0 : double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture)
                    : -1;
                if (whole >= 0)
                    parsed = whole + numerator / denominator;
            }
        }

        return TryNormalize(new QuickAccessNominalSize(parsed, normalizedUnit), out size);
    }

    /// <summary>
    /// Returns "" rather than null when every key is missing or blank, so callers can trim or test
    /// the result directly.
    /// </summary>
    private static string First(SpecSearchRow row, params string[] keys)
        => keys.Select(row.GetValue).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
}
