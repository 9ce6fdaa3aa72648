namespace Plant3DColorRules.Core;

/// <summary>
/// Where a color set lives. The order is the catalog's order: local sets first, then the shared
/// library, then the project's sets.
/// </summary>
public enum ColorSetOrigin
{
    Local,
    Shared,
    Project
}
