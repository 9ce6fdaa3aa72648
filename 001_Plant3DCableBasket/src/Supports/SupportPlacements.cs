/*
 * Validates support placements, wraps them in versioned payloads that carry a geometry
 * fingerprint, and groups many placements into bill-of-materials rows. A placement is validated
 * and snapshotted when a payload is built, and again when a payload is turned back into a
 * placement, so stored metadata is rechecked on load. The BOM builder keeps one placement per
 * instance key and groups the placements by their serialized product snapshot. It then sorts the
 * rows by family and article number using ordinal comparison.
 */
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Supports;

internal sealed record SupportPlacement(SupportProduct Product, TrayDisplayVector Anchor, TrayDisplayVector Axis, TrayDisplayVector Up,
    SupportDatum Datum = SupportDatum.MountingFace, double RotationDegrees = 0, double LeftRodLengthMm = 1000, double RightRodLengthMm = 1000)
{
    internal void Validate()
    {
        if (Product == null) throw new InvalidDataException("A support product snapshot is required.");
        Product.Validate();
        // Both rod lengths are checked for every product. NaN and infinities fail the IsFinite
        // test.
        if (new[] { LeftRodLengthMm, RightRodLengthMm }.Any(v => !double.IsFinite(v) || v <= 0 || v > 1000000))
            throw new InvalidDataException("Rod lengths must be positive millimetres, at most 1000000.");
        // A product that fails this check puts its GeometryNotes into the exception message.
        if (!Product.PlacementEnabled) throw new InvalidDataException("This support article has no reviewed placement model. " + Product.GeometryNotes);
        // The cross product of the two unit vectors is near zero when the axis and up directions
        // are parallel or opposite. For example, axis (1,0,0) and up (-2,0,0) give length 0 and
        // are rejected. Rotation is capped at 360000 degrees, which is 1000 full turns.
        if (!Anchor.IsFinite || Math.Max(Math.Abs(Anchor.X), Math.Max(Math.Abs(Anchor.Y), Math.Abs(Anchor.Z))) > 1e12 || !Axis.IsFinite || !Up.IsFinite ||
            Axis.Length < 1e-8 || Up.Length < 1e-8 || Axis.Unit().Cross(Up.Unit()).Length < 1e-8 ||
            !Enum.IsDefined(Datum) || !double.IsFinite(RotationDegrees) || Math.Abs(RotationDegrees) > 360000)
            throw new InvalidDataException("A support needs a finite anchor and distinct arm/up directions.");
    }
    /// <summary>
    /// Only Product is replaced by its own snapshot; the other members keep their values through
    /// the with expression.
    /// </summary>
    internal SupportPlacement Snapshot() => this with { Product = Product.Snapshot() };
}

internal sealed record SupportPayload(int Version, SupportPlacement Placement, string Fingerprint)
{
    internal const int VersionV1 = 1;
    /// <summary>
    /// Neither FromPlacement nor ToPlacement sets or checks DrawingUnits.
    /// </summary>
    public int DrawingUnits { get; init; } = 4;
    internal static SupportPayload FromPlacement(SupportPlacement placement, string fingerprint)
    {
        placement.Validate(); if (string.IsNullOrWhiteSpace(fingerprint) || fingerprint.Length > 256)
            throw new InvalidDataException("A support geometry fingerprint is required.");
        return new SupportPayload(VersionV1, placement.Snapshot(), fingerprint);
    }
    internal SupportPlacement ToPlacement()
    {
        // These are the same fingerprint limits that FromPlacement applies, plus a version and
        // null check for payloads read back.
        if (Version != VersionV1 || Placement == null || string.IsNullOrWhiteSpace(Fingerprint) || Fingerprint.Length > 256)
            throw new InvalidDataException("Support metadata version or geometry fingerprint is invalid.");
        Placement.Validate(); return Placement.Snapshot();
    }
}

internal sealed record SupportBomRow(string ProductIdentity, string ProductVersion, string ArticleNumber, string Manufacturer, string Description,
    string Family, string Material, string Ean, int Count, string DimensionText, double WidthMm, double HeightMm)
{
    public IReadOnlyList<string> InstanceKeys
    {
        // Each read deserializes a new array from the stored JSON text.
        get => System.Text.Json.JsonSerializer.Deserialize<string[]>(instanceKeysJson);
        // Keys are sorted ordinally before they are stored as JSON. Because of this, rows built
        // from the same keys in a different order hold equal text and compare equal as records.
        init => instanceKeysJson = System.Text.Json.JsonSerializer.Serialize(value.OrderBy(k => k, StringComparer.Ordinal));
    }
    private readonly string instanceKeysJson = "[]";
    public string Unit => "pcs"; public int Quantity => Count; public double LengthM => 0;
}

internal static class SupportBom
{
    internal static IReadOnlyList<SupportBomRow> Build(IEnumerable<(string InstanceKey, SupportPlacement Placement)> placements)
    {
        var byKey = new Dictionary<string, SupportPlacement>(StringComparer.Ordinal);
        foreach (var (key, placement) in placements)
        {
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidDataException("A support BOM instance key is required.");
            placement.Validate();
            // A repeated key whose placement serializes identically is accepted and kept once.
            if (byKey.TryGetValue(key, out var existing) && System.Text.Json.JsonSerializer.Serialize(existing) != System.Text.Json.JsonSerializer.Serialize(placement)) throw new InvalidDataException("Conflicting support snapshots for the same drawing entity.");
            byKey[key] = placement;
        }
        // Products with equal serialized snapshots share a row. For example, keys A and B with one
        // product and key C with another give two rows, with counts 2 and 1.
        return byKey.GroupBy(p => System.Text.Json.JsonSerializer.Serialize(p.Value.Product))
            .Select(g =>
            {
                // Width and height are read from DimensionsMm entries named Width and Height.
                var product = g.First().Value.Product; return new SupportBomRow(product.Identity, product.Version, product.ArticleNumber, product.Manufacturer, product.Description, product.FamilyName, product.Material, product.Ean, g.Count(), product.DimensionText, product.DimensionsMm["Width"], product.DimensionsMm["Height"]) { InstanceKeys = g.Select(p => p.Key).ToArray() };
            })
            .OrderBy(p => p.Family, StringComparer.Ordinal).ThenBy(p => p.ArticleNumber, StringComparer.Ordinal).ToArray();
    }

    internal const string MeasurementRule = "Supports are separate pieces with their exact article snapshots. Suspended bars include two modeled rods; rod lengths are not separate supplier article quantities. Other fasteners and accessories are separate. No tray centreline metres, spacing or load design is inferred. Supports remain independent when trays are edited or deleted.";
}
