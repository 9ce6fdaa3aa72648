/*
 * Works out whether a configuration needs rows from an external source, checks that the columns
 * its mappings name exist before a sync, and resolves the value a condition compares against.
 * ValidateColumns stops at the first missing column by throwing.
 */
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.Sync;

internal static class ConditionValueResolver
{
    public static bool TryResolve(ConditionMapping condition, Func<string, object?> readProperty,
        out object? value, out string? warning)
    {
        warning = null;
        value = null;
        // Without a fixed value, the local property is read through the caller's function; this
        // always succeeds, even when that function returns null.
        if (!condition.UseFixedValue) { value = readProperty(condition.LocalProperty); return true; }
        // A fixed value is accepted only with Equals, a non-blank column and a non-blank value,
        // checked in this order; the first failing check sets the warning.
        if (condition.Condition != ConditionOperator.Equals)
            warning = $"Fixed lookup for external column '{condition.ExternalColumn}' requires Equals.";
        else if (string.IsNullOrWhiteSpace(condition.ExternalColumn)) warning = "Fixed lookup has no external column selected.";
        else if (string.IsNullOrWhiteSpace(condition.FixedValue)) warning = $"Fixed lookup for external column '{condition.ExternalColumn}' has no value.";
        else { value = condition.FixedValue; return true; }
        // Any rejected fixed lookup ends here with a warning and a null value.
        return false;
    }
}

/// <summary>
/// External rows are needed for interactive lookups and for configurations with
/// at least one Equals condition; a missing source or a geometric-area source
/// never needs them.
/// </summary>
public static class ExternalSourceSchema
{
    public static bool RequiresExternalRows(BridgeConfiguration configuration, DataSourceDef? source)
    {
        // The source check comes first, so a geometric-area source needs no rows even in
        // interactive mode.
        if (source == null || source.DataSourceType == DataSourceType.GeometricArea)
            return false;
        return configuration.Mode == ConfigurationMode.InteractiveLookup ||
               configuration.ConditionMappings.Any(c => c.Condition == ConditionOperator.Equals);
    }

    public static void ValidateColumns(
        IEnumerable<BridgeConfiguration> configurations, IReadOnlyCollection<string> columns)
    {
        var available = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        foreach (var configuration in configurations)
        {
            // Interactive configurations need their filter columns and other configurations need
            // the columns of their Equals conditions. Both also need the columns of mappings
            // without a static value.
            var requiredColumns = (configuration.Mode == ConfigurationMode.InteractiveLookup
                ? configuration.InteractiveFilters.Select(f => f.ExternalColumn)
                : configuration.ConditionMappings.Where(c => c.Condition == ConditionOperator.Equals)
                    .Select(c => c.ExternalColumn))
                    .Concat(configuration.PropertyMappings
                        .Where(m => string.IsNullOrEmpty(m.StaticValue))
                        .Select(m => m.ExternalColumn));
            foreach (var required in requiredColumns.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A blank name counts as missing. With columns {"Tag"}, "TAG" passes but ""
                // throws.
                if (string.IsNullOrWhiteSpace(required) || !available.Contains(required))
                    throw new InvalidOperationException(
                        $"Configuration '{configuration.Name}' requires external column '{required}', " +
                        "which is absent from the source. Check the worksheet/table, headers and mappings before syncing.");
            }
        }
    }
}
