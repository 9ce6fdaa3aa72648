/*
 * Declares the immutable records the catalogue JSON deserializes into, keeping Sources as raw JSON
 * for Parse to inspect.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Plant3DCableBasket.Supports
{
    internal sealed record SupportFamily(string Id, string Name, string Url, string DatasheetUrl, int ProductCount);
    internal sealed record SupportCatalogData(int SchemaVersion, string Version, IReadOnlyList<SupportFamily> Families, IReadOnlyList<SupportProduct> Products, JsonElement Sources);
}
