namespace Plant3DDataBridge.UI;

/// <summary>
/// One entry in the title-color ComboBox. <paramref name="Value"/> is the
/// #RRGGBB string stored in <see cref="Config.ViewportSettings.TitleColor"/>;
/// empty means "Default" (the theme fallback). Curated for visible
/// contrast on white.
/// </summary>
public sealed record TitleColorOption(string Label, string Value);

/// <summary>
/// Order is the ComboBox display order; the "Default" entry with an empty value is first so an
/// unset color maps to the theme fallback.
/// </summary>
public static class TitleColorPalette
{
    /// <summary>
    /// Each Value must be empty or a #RRGGBB string that BrushConverter can parse, or the converter
    /// yields UnsetValue.
    /// </summary>
    public static IReadOnlyList<TitleColorOption> Values { get; } =
    [
        new TitleColorOption("Default", ""),
        new TitleColorOption("Black",  "#000000"),
        new TitleColorOption("Gray",   "#666666"),
        new TitleColorOption("Blue",   "#1F4E79"),
        new TitleColorOption("Green",  "#2E7D32"),
        new TitleColorOption("Orange", "#C45A00"),
        new TitleColorOption("Red",    "#B00020"),
        new TitleColorOption("Purple", "#6A1B9A"),
    ];
}
