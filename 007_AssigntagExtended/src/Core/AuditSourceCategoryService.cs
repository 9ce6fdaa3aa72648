/*
 * Maps a plant class name to a fixed audit category, or to a per-class entry when no category
 * claims it, and decides whether a source is hidden. Resolve checks the class chain from
 * PlantClassProvider against the static Categories table. ResolveStoredEntry turns a saved key,
 * display name or "class:" entry back into the same record shape. IsHidden checks both raw names
 * and resolved keys, so stored entries must use the key format Resolve produces.
 */
using AssigntagExtended.Plant;

namespace AssigntagExtended.Core;

internal static class AuditSourceCategoryService
{
    private sealed record Category(string Key, string DisplayName, string[] ClassNames);

    public static AuditSourceCategory Resolve(string sourceClassName)
    {
        if (string.IsNullOrWhiteSpace(sourceClassName))
        {
            return new AuditSourceCategory("category:Unknown", "Unknown", string.Empty);
        }

        // An empty chain falls back to the bare class name, so it can still match the table.
        IReadOnlyList<string> classChain = PlantClassProvider.GetClassChain(sourceClassName);
        if (classChain.Count == 0)
        {
            classChain = new[] { sourceClassName };
        }

        // Categories are tried in table order, and the first one with any class in the chain wins,
        // so that order settles overlaps.
        foreach (Category category in Categories)
        {
            if (classChain.Any(c => category.ClassNames.Contains(c, StringComparer.OrdinalIgnoreCase)))
            {
                return new AuditSourceCategory(category.Key, category.DisplayName, sourceClassName);
            }
        }

        // Unmatched classes get a per-class key: for example, "Foo" becomes "class:Foo" with
        // display name "Foo".
        return new AuditSourceCategory($"class:{sourceClassName}", sourceClassName, sourceClassName);
    }

    public static AuditSourceCategory ResolveStoredEntry(string storedEntry)
    {
        if (string.IsNullOrWhiteSpace(storedEntry))
        {
            return new AuditSourceCategory("category:Unknown", "Unknown", string.Empty);
        }

        Category? existingCategory = Categories.FirstOrDefault(c =>
            string.Equals(c.Key, storedEntry, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.DisplayName, storedEntry, StringComparison.OrdinalIgnoreCase));

        if (existingCategory != null)
        {
            return new AuditSourceCategory(existingCategory.Key, existingCategory.DisplayName, string.Empty);
        }

        // This reverses Resolve's per-class key format, so "class:Foo" gives a display name and
        // class of "Foo".
        if (storedEntry.StartsWith("class:", StringComparison.OrdinalIgnoreCase))
        {
            string className = storedEntry["class:".Length..];
            return new AuditSourceCategory(storedEntry, className, className);
        }

        // Anything else is treated as a raw class name.
        return Resolve(storedEntry);
    }

    public static bool IsHidden(string sourceClassName, System.Collections.Generic.HashSet<string> hiddenSources)
    {
        if (hiddenSources.Count == 0)
        {
            return false;
        }

        // A raw class name in the set hides the source before any category lookup.
        if (hiddenSources.Contains(sourceClassName))
        {
            return true;
        }

        AuditSourceCategory category = Resolve(sourceClassName);
        return hiddenSources.Contains(category.Key) || hiddenSources.Contains(category.DisplayName);
    }

    private static readonly IReadOnlyList<Category> Categories = new[]
    {
        new Category("category:Pipelines", "Pipelines", new[] { "Line", "Lines", "PipeLines", "Pipelines", "PipeLine", "PipeLineGroup", "PipeLineGroups", "PipeLineSegments", "P3dLineGroup", "P3dLineGroups", "Primary", "SignalLines" }),
        new Category("category:InlineAssets", "Inline Assets", new[] { "InlineAssets", "InlineAsset", "InlineAssetGroups", "HandValves", "ControlValves", "PipingSpecialtyItems" }),
        new Category("category:Equipment", "Equipment", new[] { "Equipment", "Equipments" }),
        new Category("category:Instruments", "Instrument", new[] { "Instruments", "Instrument", "Instrumentation", "GeneralInstrumentSymbols", "InstrumentSymbols" }),
        new Category("category:Nozzles", "Nozzles", new[] { "Nozzles", "Nozzle" }),
        new Category("category:Connectors", "Connectors", new[] { "Connectors", "Connector", "OffPageConnectors", "OffPageConnector" }),
        new Category("category:Annotations", "Annotations", new[] { "Annotations", "Annotation" })
    };
}

internal sealed record AuditSourceCategory(string Key, string DisplayName, string SourceClassName);
