/*
 * Loads and validates the support catalogue JSON that is embedded in the assembly. LoadEmbedded
 * reads the resource stream into a string and passes it to Parse. Parse deserializes the text
 * without regard to property-name case, then cross-checks the family list, the per-family source
 * entries and every product against each other. Any inconsistency rejects the whole catalogue with
 * InvalidDataException. On success, each product carries the catalogue version and the lists are
 * returned read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Plant3DCableBasket.Supports
{
    /// <summary>Strict reader for the embedded, provenance-checked support catalogue.</summary>
    internal static class SupportCatalog
    {
        /// <summary>
        /// Passed as-is to GetManifestResourceStream, which matches the full manifest name, so the
        /// embedded resource must carry exactly this name.
        /// </summary>
        internal const string ResourceName = "SupportCatalog.json";

        internal static SupportCatalogData LoadEmbedded()
        {
            using Stream stream = typeof(SupportCatalog).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidDataException("The support catalogue is missing from this build.");
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }

        internal static SupportCatalogData Parse(string json)
        {
            // Null and anything over 8 × 1024 × 1024 = 8,388,608 characters both fail before
            // parsing, with the same size message.
            if (json == null || json.Length > 8 * 1024 * 1024) throw new InvalidDataException("Support catalogue exceeds the supported size.");
            SupportCatalogData catalog;
            try
            {
                // A literal JSON null deserializes to null and is reported as empty; malformed
                // JSON is rewrapped below so callers only ever see InvalidDataException.
                catalog = JsonSerializer.Deserialize<SupportCatalogData>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new InvalidDataException("Support catalogue is empty.");
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Support catalogue JSON is invalid.", ex);
            }
            // Header checks: schema 1 only, 1 to 128 families with unique ordinal Ids, at most
            // 10,000 products (zero allowed), and a sources array exactly as long as the family
            // list.
            if (catalog.SchemaVersion != 1 || string.IsNullOrWhiteSpace(catalog.Version) || catalog.Version.Length > 256 ||
                catalog.Families == null || catalog.Families.Count == 0 || catalog.Families.Count > 128 ||
                catalog.Products == null || catalog.Products.Count > 10000 ||
                catalog.Sources.ValueKind != JsonValueKind.Array || catalog.Sources.GetArrayLength() != catalog.Families.Count ||
                catalog.Families.Any(f => f == null || string.IsNullOrWhiteSpace(f.Id) || f.Id.Length > 256 ||
                    string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 4096 || f.ProductCount < 0) ||
                catalog.Families.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() != catalog.Families.Count)
                throw new InvalidDataException("Support catalogue schema or family inventory is invalid.");

            var families = catalog.Families.ToDictionary(f => f.Id, StringComparer.Ordinal);
            // Returns a string property's value, or "" when the element is not an object, the key
            // is absent or the value is not a string, so missing fields compare as empty instead
            // of throwing.
            string Field(JsonElement element, string key) => element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? "" : "";
            var sources = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            // Each source must name a known family and not repeat one already seen. It must carry
            // a 64-hex-digit sha256 in either case, plus url and datasheetUrl equal to that
            // family's. Together with the length check above, this pairs sources and families one
            // to one.
            foreach (JsonElement source in catalog.Sources.EnumerateArray())
            {
                string id = Field(source, "familyId"), sha = Field(source, "sha256");
                if (!families.TryGetValue(id, out SupportFamily expected) || !sources.TryAdd(id, source) ||
                    sha.Length != 64 || !sha.All(Uri.IsHexDigit) ||
                    expected.Url != Field(source, "url") || expected.DatasheetUrl != Field(source, "datasheetUrl"))
                    throw new InvalidDataException("Support source inventory does not match its family provenance.");
            }
            var products = new List<SupportProduct>(catalog.Products.Count);
            var articles = new HashSet<string>(StringComparer.Ordinal);
            foreach (SupportProduct item in catalog.Products)
            {
                if (item == null) throw new InvalidDataException("Support catalogue contains an empty article.");
                // Stamps the catalogue version onto each product before checking it, so any
                // Version given in the product JSON is overwritten.
                SupportProduct product = (item with { Version = catalog.Version }).Snapshot();
                // Article Ids must be unique by ordinal comparison. The family name, both URLs and
                // the sha256 must match the product's family and that family's source entry
                // exactly.
                if (!articles.Add(product.Id) || !families.TryGetValue(product.FamilyId, out SupportFamily fam) ||
                    fam.Name != product.FamilyName || fam.Url != product.SourceUrl || fam.DatasheetUrl != product.DatasheetUrl ||
                    !sources.TryGetValue(product.FamilyId, out JsonElement source) || Field(source, "sha256") != product.SourceSha256)
                    throw new InvalidDataException("A support article is duplicated or references a different family.");
                products.Add(product);
            }
            // Declared and actual counts must agree: a family declaring 3 articles with only 2
            // listed fails here, as does a nonzero count when there are no products at all.
            foreach (SupportFamily family in catalog.Families)
                if (products.Count(p => p.FamilyId == family.Id) != family.ProductCount)
                    throw new InvalidDataException("The support family article count does not match its source inventory: " + family.Name);
            // Families and products are returned as read-only wrappers over fresh copies, while
            // Sources passes through unchanged.
            return catalog with { Families = Array.AsReadOnly(catalog.Families.ToArray()), Products = products.AsReadOnly() };
        }
    }
}
