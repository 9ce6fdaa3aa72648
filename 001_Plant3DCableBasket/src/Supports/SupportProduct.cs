/*
 * Describes one catalogue support article, checks that it is well formed, and copies it into a
 * snapshot whose collections can no longer change. Validate checks field lengths, the identity
 * format, the source hashes and addresses, the EAN check digit and the numeric ranges. Only
 * placement-enabled articles also get geometry checks from SupportGeometry. Snapshot calls
 * Validate before it copies anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Plant3DCableBasket.Supports;

internal sealed record SupportProduct(
    string Id,
    string ArticleNumber,
    string Ean,
    string Manufacturer,
    string FamilyId,
    string FamilyName,
    string Material,
    string Description,
    string DimensionText,
    double? NominalWidthMm,
    string ModelKind,
    IReadOnlyDictionary<string, double> DimensionsMm,
    bool PlacementEnabled,
    string CompatibilityText,
    string SourceUrl,
    string DatasheetUrl,
    string SourceSha256,
    string GeometryNotes,
    string Version = "",
    double? NominalDimensionMm = null,
    string DiameterText = "",
    string Packaging = "",
    string DisabledReason = "",
    IReadOnlyList<string>? SourceWarnings = null)
{
    /// <summary>
    /// Serializing the three values as a JSON array keeps them apart, so commas or quotes inside a
    /// field cannot make two different triples give the same key.
    /// </summary>
    [JsonIgnore]
    public string Identity => JsonSerializer.Serialize(new[] { Id, Version, SourceSha256 });

    [JsonIgnore]
    public string Label => $"{ArticleNumber} · {Description} · {Material}";

    /// <summary>
    /// Any failed check throws the same InvalidDataException, so the message does not say which
    /// field failed. Required text must be non-blank and at most 4096 characters. Optional text may
    /// be empty but not null. Dimension values must be finite and from 0 to 1,000,000.
    /// </summary>
    internal void Validate()
    {
        string[] required = [Id, ArticleNumber, Manufacturer, FamilyId, FamilyName, Description, ModelKind,
            SourceSha256, Version];
        string[] optional = [Ean, Material, DimensionText, CompatibilityText, GeometryNotes,
            DiameterText, Packaging, DisabledReason];
        if (required.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 4096) || optional.Any(s => s is null || s.Length > 16_384) ||
            !ValidIdentity(Id, ArticleNumber) || SourceSha256.Length != 64 || !SourceSha256.All(Uri.IsHexDigit) ||
            !SourceAddress(SourceUrl, Id) || !SourceAddress(DatasheetUrl, Id) || !ValidEan(Ean) ||
            NominalWidthMm is { } width && (!double.IsFinite(width) || width is <= 0 or > 1_000_000) ||
            NominalDimensionMm is { } dimension && (!double.IsFinite(dimension) || dimension is <= 0 or > 1_000_000) ||
            SourceWarnings is { Count: > 128 } || SourceWarnings?.Any(s => s is null || s.Length > 4096) == true ||
            DimensionsMm is null || DimensionsMm.Count > 64 ||
            DimensionsMm.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 128 ||
                !double.IsFinite(p.Value) || p.Value is < 0 or > 1_000_000))
            throw new InvalidDataException("Support article identity, source or dimensions are invalid.");
        // Geometry rules are checked only for articles that can be placed, so disabled articles
        // may have incomplete dimensions.
        if (PlacementEnabled) SupportGeometry.ValidateDimensions(this);
    }

    internal SupportProduct Snapshot()
    {
        Validate();
        // The dictionary and warnings are copied into read-only wrappers with an ordinal key
        // comparer, so later changes to the caller's collections do not reach the snapshot.
        return this with
        {
            DimensionsMm = new System.Collections.ObjectModel.ReadOnlyDictionary<string, double>(
                DimensionsMm.ToDictionary(
                    static p => p.Key,
                    static p => p.Value,
                    StringComparer.Ordinal)),
            SourceWarnings = SourceWarnings is null ? null : Array.AsReadOnly(SourceWarnings.ToArray())
        };
    }

    private static bool OfficialUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps &&
        (u.Host == "scankabsystems.com" || u.Host.EndsWith(".scankabsystems.com", StringComparison.OrdinalIgnoreCase) ||
         u.Host == "scankabsystems.dk" || u.Host.EndsWith(".scankabsystems.dk", StringComparison.OrdinalIgnoreCase) ||
         u.Host == "scankab.dk" || u.Host.EndsWith(".scankab.dk", StringComparison.OrdinalIgnoreCase));

    private static bool ValidIdentity(string id, string article)
    {
        int colon = id.IndexOf(':');
        // A colon at index 9 or later needs a prefix of at least nine characters, and the text
        // after the colon must equal the article number exactly. For example,
        // "scankab-support:123" passes only with article "123".
        if (colon <= 8 || id[(colon + 1)..] != article) return false;
        string prefix = id[..colon];
        return prefix.EndsWith("-support", StringComparison.Ordinal) &&
            prefix.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    }

    /// <summary>
    /// Both addresses must be HTTPS with a host and no user info. Ids with the scankab-support
    /// prefix are also limited to the domains in OfficialUrl.
    /// </summary>
    private static bool SourceAddress(string value, string id) =>
        Uri.TryCreate(value, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps &&
        url.UserInfo.Length == 0 && url.Host.Length > 0 &&
        (!id.StartsWith("scankab-support:", StringComparison.Ordinal) || OfficialUrl(value));

    internal static bool ValidEan(string? ean)
    {
        if (ean is null) return false;
        // An empty EAN counts as absent and is accepted, while null is rejected.
        if (ean.Length == 0) return true;
        if (ean.Length != 13 || ean.Any(c => c is < '0' or > '9')) return false;
        var sum = 0;
        // The first twelve digits are weighted 1,3,1,3 and so on. For 4006381333931 the sum is 89,
        // so the check digit is (10 - 9) % 10 = 1, which matches the last digit.
        for (var i = 0; i < 12; ++i) sum += (ean[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10 == ean[12] - '0';
    }
}
