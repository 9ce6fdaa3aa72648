/*
 * Decides whether a spec catalog row fits the selected connection of a component and reports why
 * through the reason output. The spec and the selected port's size are checked first. Then each
 * component rule is tried in turn: the candidate's own rule, or every profile rule in the chosen
 * category. A rule matches when part type, valve type, disambiguating fields and nominal size all
 * agree, and the first rule that matches returns true. The second overload fills in Plant's
 * NominalDiameter equality as the size comparison.
 */
using System.Globalization;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DSpecSearch.Context;
using Plant3DSpecSearch.Models;

namespace Plant3DSpecSearch.Core;

public static class ContextSpecMatcher
{
    /// <summary>
    /// Part-type misses leave reason untouched, so on false it describes the last rule that got
    /// past the part-type check, or the default message if none did.
    /// </summary>
    public static bool Matches(
        SpecSearchRow row,
        ContextComponent component,
        ContextTagCandidate? candidate,
        ContextSearchProfile profile,
        ContextComponentCategory? category,
        Func<string, double, string, double, bool> nominalEquals,
        out string reason)
    {
        if (!string.Equals(row.Spec, component.Spec, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Different spec from the selected connection.";
            return false;
        }
        var selectedPort = component.SelectedPort;
        // The port is checked before any rule because every rule compares against it; a zero or
        // negative size counts as unknown.
        if (selectedPort is null || selectedPort.NominalValue <= 0 || string.IsNullOrWhiteSpace(selectedPort.NominalUnit))
        {
            reason = "Select a connection port with a known nominal size and unit.";
            return false;
        }

        // With a candidate only its own rule is tried; without one every profile rule is.
        IEnumerable<ContextComponentRule> rules = candidate is null
            ? profile.ComponentRules
            : [candidate.Rule];
        reason = "Not a configured valve/instrument part type.";
        // A null category keeps all rules.
        foreach (var rule in rules.Where(rule => !category.HasValue || category.Value == rule.Category))
        {
            // A part type matches the row's Type directly or, when the rule includes derived
            // classes, any '|' separated segment of GarmeViaClassHierarchy.
            var ancestry = row.GetValue("GarmeViaClassHierarchy").Split('|');
            if (!rule.SpecPartTypes.Any(type =>
                    type.Equals(row.Type, StringComparison.OrdinalIgnoreCase) ||
                    (rule.IncludeDerivedClasses && ancestry.Contains(type, StringComparer.OrdinalIgnoreCase))))
                continue;
            if (candidate is not null &&
                !PlantSpecClassMapping.Allows(candidate.SpecValveTypes, row.GetValue("ValveBodyType"), row.GetValue("ValveAlignment")))
            {
                reason = "Valve type " + row.GetValue("ValveBodyType") + " is not " +
                    string.Join(" or ", candidate.SpecValveTypes) +
                    " (Plant's P&ID spec mapping for " + candidate.ClassName + ").";
                continue;
            }
            // Only spec matches whose source property is non-blank on the candidate are compared,
            // so with no candidate or no filled properties the step is skipped; FieldsMatch writes
            // its own reason on failure.
            var disambiguators = candidate is null
                ? []
                : rule.SpecMatches
                    .Where(m => candidate.Properties.TryGetValue(m.SourceProperty, out var value) && !string.IsNullOrWhiteSpace(value))
                    .ToList();
            if (disambiguators.Count > 0 && !ContextMatchLogic.FieldsMatch(candidate!.Properties, row.Values, disambiguators, out reason))
            {
                continue;
            }
            // The size is parsed with the invariant culture, so "2.5" parses but "2,5" does not,
            // and zero or negative sizes are rejected like missing ones.
            if (!row.Values.TryGetValue(rule.SpecSizeProperty, out var rawSize) ||
                !double.TryParse(rawSize, NumberStyles.Float, CultureInfo.InvariantCulture, out var specSize) ||
                specSize <= 0 ||
                !row.Values.TryGetValue(rule.SpecSizeUnitProperty, out var specUnit) ||
                string.IsNullOrWhiteSpace(specUnit))
            {
                reason = "Missing/invalid nominal size or unit: " + rule.SpecSizeProperty + " / " + rule.SpecSizeUnitProperty;
                continue;
            }
            // Both units are reduced to "in" or "mm" before comparison so spelling variants
            // compare equal.
            var portUnit = Unit(selectedPort.NominalUnit);
            var candidateUnit = Unit(specUnit);
            if (portUnit is null || candidateUnit is null)
            {
                reason = "Unsupported nominal unit; no unit or size was inferred.";
                continue;
            }
            try
            {
                if (!nominalEquals(portUnit, selectedPort.NominalValue, candidateUnit, specSize))
                {
                    reason = "Nominal size differs from the selected connection port.";
                    continue;
                }
            }
            catch (Exception ex)
            {
                reason = "Plant nominal-size comparison failed: " + ex.Message;
                continue;
            }
            reason = candidate is null ? "Spec, selected connection size and category match. Select a P&ID tag." : "Spec, selected connection size, valve type and P&ID size match.";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Case and surrounding spaces are ignored: " Inches " gives "in", "cm" gives null.
    /// </summary>
    private static string? Unit(string value) => value.Trim().ToLowerInvariant() switch
    {
        "in" or "inch" or "inches" => "in",
        "mm" or "millimeter" or "millimeters" => "mm",
        _ => null
    };

    /// <summary>
    /// Whether, for example, 2 in equals 50 mm is decided by NominalDiameter.Equals, not by this
    /// class.
    /// </summary>
    public static bool Matches(SpecSearchRow row, ContextComponent component,
        ContextTagCandidate? candidate, ContextSearchProfile profile,
        ContextComponentCategory? category, out string reason) =>
        Matches(row, component, candidate, profile, category,
            static (leftUnit, leftValue, rightUnit, rightValue) =>
                new Autodesk.ProcessPower.PartsRepository.NominalDiameter(leftUnit, leftValue)
                    .Equals(new Autodesk.ProcessPower.PartsRepository.NominalDiameter(rightUnit, rightValue)),
            out reason);
}
