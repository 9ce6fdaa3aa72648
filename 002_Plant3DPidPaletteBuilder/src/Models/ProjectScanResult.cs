namespace Plant3DPidPaletteBuilder.Models;

/// <summary>
/// One P&amp;ID class: its table name, display name, base class (null for a root) and the display
/// labels from the root down joined by " / ".
/// </summary>
public sealed record PidClassDefinition(string Name, string DisplayName, string? ParentName, string DisplayPath);

/// <summary>
/// A snapshot of the active project's P&amp;ID classes and graphical styles.
/// </summary>
public sealed record ProjectScanResult(
    string ProjectName,
    string ProjectPath,
    string SymbolDwgPath,
    IReadOnlyList<PidSymbol> Symbols)
{
    public IReadOnlyList<PidClassDefinition> Classes { get; init; } = [];
}
