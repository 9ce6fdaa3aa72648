using Plant3DPidPaletteBuilder.Models;
namespace Plant3DPidPaletteBuilder.Core;
/// <summary>
/// Reports configuration problems before XTP generation.
/// </summary>
public static class PaletteValidator
{
    /// <summary>
    /// Validates the configuration against the active project's current symbols.
    /// </summary>
    /// <param name="config">The in-memory palette configuration to validate.</param>
    /// <param name="symbols">The current project's symbols keyed by graphical style name.</param>
    /// <param name="outputFolder">Optional output folder used to detect user-specific paths.</param>
    /// <returns>An ordered list of validation issues, or a single informational success entry.</returns>
    public static IReadOnlyList<ValidationIssue> Validate(
        BuilderConfig config,
        IReadOnlyDictionary<string, PidSymbol> symbols,
        string? outputFolder = null)
    {
        List<ValidationIssue> issues = [];
        if (config.Palettes.Count == 0)
            issues.Add(new(ValidationSeverity.Error, "", "", "Create at least one palette."));
        if (string.IsNullOrWhiteSpace(config.PaletteGroup))
            issues.Add(new(ValidationSeverity.Error, "", "", "Palette group name is required."));
        if (string.IsNullOrWhiteSpace(config.PaletteVersion))
            issues.Add(new(ValidationSeverity.Warning, "", "", "Palette version is empty."));
        HashSet<string> paletteNames = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> fileNames = new(StringComparer.OrdinalIgnoreCase);
        HashSet<Guid> toolIds = [];
        foreach (PaletteConfig palette in config.Palettes)
        {
            // Palettes and their items draw from one ID set, so a palette ID reused by any tool is
            // also reported as a duplicate.
            if (palette.Id == Guid.Empty
                || !toolIds.Add(palette.Id))
                issues.Add(new(ValidationSeverity.Error, palette.Name, "", "Palette IDs must be unique and non-empty."));
            // Distinct palette names can still collide after conversion to a portable file name,
            // and case is ignored, so "Valves" and "valves" yield one output file.
            if (!fileNames.Add(BuilderConfigStore.PortableName(palette.Name)))
                issues.Add(new(ValidationSeverity.Error, palette.Name, "", "Palette names produce duplicate output filenames."));
            // Checked after the filename test, so one name clash can raise both the filename error
            // and this one.
            if (!paletteNames.Add(palette.Name))
                issues.Add(new(ValidationSeverity.Error, palette.Name, "", "Duplicate palette name."));
            HashSet<string> localKeys = new(StringComparer.OrdinalIgnoreCase);
            foreach (PaletteItemConfig item in palette.Items)
            {
                if (item.Id == Guid.Empty
                    || !toolIds.Add(item.Id))
                    issues.Add(new(ValidationSeverity.Error, palette.Name, item.DisplayName, "Tool IDs must be unique and non-empty."));
                // Headers and separators need unique IDs but have no symbol key, so they skip the
                // symbol lookups below.
                if (item.IsHeader)
                {
                    if (string.IsNullOrWhiteSpace(item.DisplayName))
                        issues.Add(new(ValidationSeverity.Warning, palette.Name, "", "A palette header has no text."));
                    continue;
                }
                if (item.IsSeparator)
                    continue;
                // A repeat within one palette is only a warning, and the same key in two different
                // palettes is not reported at all.
                if (!localKeys.Add(item.Key))
                    issues.Add(new(ValidationSeverity.Warning, palette.Name, item.DisplayName, "Duplicate symbol in this palette."));
                // Once the style is gone nothing further can be checked for this item, so its
                // block and icon checks are skipped.
                if (!symbols.TryGetValue(item.Key, out PidSymbol? symbol))
                {
                    issues.Add(new(ValidationSeverity.Error, palette.Name, item.DisplayName, "Graphical Style is no longer present in the active project."));
                    continue;
                }
                if (!symbol.BlockExists)
                    issues.Add(new(ValidationSeverity.Error, palette.Name, item.DisplayName, $"Block '{symbol.BlockName}' is missing from projSymbolStyle.dwg."));
                if (!string.IsNullOrWhiteSpace(symbol.RenderError))
                    issues.Add(new(ValidationSeverity.Error, palette.Name, item.DisplayName, $"Icon rendering failed: {symbol.RenderError}"));
                CheckCustomIcon(issues, palette.Name, item.DisplayName, item.CustomLightIcon, "Light");
                CheckCustomIcon(issues, palette.Name, item.DisplayName, item.CustomDarkIcon, "Dark");
            }
        }
        // The build still proceeds. The warning only applies when a destination was passed in.
        if (!string.IsNullOrWhiteSpace(outputFolder) && IsUserSpecificPath(outputFolder))
            issues.Add(new(ValidationSeverity.Warning,
                "", "", "The build destination is below a local user profile. The generated XTP references remain relative, but distribute the whole output folder."));
        // The success entry is added only when nothing else was reported, so callers never get an
        // empty list.
        if (issues.Count == 0)
            issues.Add(new(ValidationSeverity.Info, "", "", "Validation passed. The palette is ready to build."));
        return issues;
    }
    /// <summary>
    /// Compares the configured palette symbols with the active project's current symbols
    /// and reports new, changed, unchanged and missing graphical styles.
    /// </summary>
    /// <param name="config">The in-memory palette configuration.</param>
    /// <param name="symbols">The current project's symbols keyed by graphical style name.</param>
    /// <returns>One comparison entry per project symbol, followed by configured symbols missing from the project.</returns>
    public static IReadOnlyList<SymbolComparison> Compare(
        BuilderConfig config,
        IReadOnlyDictionary<string, PidSymbol> symbols)
    {
        List<SymbolComparison> comparisons = [];
        // When a style appears in several palettes, the first configured item supplies the
        // fingerprint used for comparison.
        Dictionary<string, PaletteItemConfig> configured = config.Palettes
            .SelectMany(p => p.Items)
            .Where(i => i.IsSymbol)
            .GroupBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Sorting by class path and then style name keeps the report order stable, whatever order
        // the dictionary holds.
        foreach (PidSymbol symbol in symbols.Values.OrderBy(x => x.ClassPath).ThenBy(x => x.StyleName))
        {
            // Fingerprints are compared without regard to case. A scan run without fingerprints
            // yields an empty string, which reports every configured symbol whose stored
            // fingerprint is not empty as changed.
            if (!configured.TryGetValue(symbol.Key, out PaletteItemConfig? item))
                comparisons.Add(new(ComparisonState.New, symbol.ClassName, symbol.StyleName, "Available in Project Setup, not in the palette configuration."));
            else if (!string.Equals(item.Fingerprint, symbol.Fingerprint, StringComparison.OrdinalIgnoreCase))
                comparisons.Add(new(ComparisonState.Changed, symbol.ClassName, symbol.StyleName, "Style or block geometry changed; regenerate icons."));
            else
                comparisons.Add(new(ComparisonState.Unchanged, symbol.ClassName, symbol.StyleName, "No change."));
        }
        // Configured keys no longer in the project are listed after all project symbols.
        foreach (PaletteItemConfig item in configured.Values.Where(i => !symbols.ContainsKey(i.Key)))
            comparisons.Add(new(ComparisonState.Missing, item.ClassName, item.GraphicalStyle, "Configured style is missing from Project Setup."));
        return comparisons;
    }
    /// <summary>
    /// Adds a validation issue if the configured custom icon file is missing or only
    /// resides in a user-specific folder.
    /// </summary>
    /// <param name="issues">The collection to which the issue is appended.</param>
    /// <param name="palette">Palette name used for issue context.</param>
    /// <param name="symbol">Symbol name used for issue context.</param>
    /// <param name="path">Absolute path of the custom icon; <c>null</c> or whitespace is treated as no override.</param>
    /// <param name="theme">Human-readable theme label such as <c>"Light"</c> or <c>"Dark"</c>.</param>
    static void CheckCustomIcon(
        List<ValidationIssue> issues,
        string palette,
        string symbol,
        string? path,
        string theme)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        // A missing file is an error and ends the check, so the user-local note is never added for
        // a path that does not exist.
        if (!File.Exists(path))
        {
            issues.Add(new(ValidationSeverity.Error, palette, symbol, $"Custom {theme} icon does not exist: {path}"));
            return;
        }
        if (IsUserSpecificPath(path))
            issues.Add(new(ValidationSeverity.Info, palette, symbol,
                $"Custom {theme} icon is user-local; it will be copied into the portable build."));
    }
    /// <summary>
    /// Returns <c>true</c> if the normalized form of <paramref name="path"/> lies under
    /// the current user's <c>UserProfile</c> directory, comparing case-insensitively.
    /// </summary>
    /// <param name="path">The absolute or relative path to test.</param>
    /// <returns><c>true</c> if the path is under a user profile; otherwise <c>false</c>, also when the path cannot be normalized.</returns>
    static bool IsUserSpecificPath(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // A trailing separator is forced so that a sibling folder such as "C:\Users\bob2" is
            // not matched as being under "C:\Users\bob".
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                .TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            return full.StartsWith(profile, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
