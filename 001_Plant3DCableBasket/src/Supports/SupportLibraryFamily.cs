namespace Plant3DCableBasket.Supports;

/// <summary>
/// One reviewable family folder: its JSON catalogue and the revision its datasheets were reviewed under.
/// </summary>
internal sealed record SupportLibraryFamily(
    string Folder, SupportCatalogData Catalog, string Revision)
{
    /// <summary>
    /// Single throws unless the catalogue holds exactly one family.
    /// </summary>
    public string Name => Catalog.Families.Single().Name;
}
