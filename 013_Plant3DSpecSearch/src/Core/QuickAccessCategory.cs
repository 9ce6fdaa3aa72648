namespace Plant3DSpecSearch.Core;

/// <summary>
/// The Spec Bar's part categories, in the order QuickAccessCatalog lists them; Clamp is filed
/// with the supplemental rows and has no tab of its own.
/// </summary>
internal enum QuickAccessCategory
{
    Valve,
    Pipe,
    Elbow,
    Tee,
    Cross,
    Flange,
    Coupling,
    Union,
    Instrument,
    Nipple,
    Olet,
    Plug,
    Cap,
    Reducer,
    Adapter,
    Strainer,
    Clamp,
    Other
}
