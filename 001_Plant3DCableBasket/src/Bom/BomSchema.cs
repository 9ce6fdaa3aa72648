/*
 * Models one generated cable-tray BOM row as an immutable record and pairs column headers with row
 * property names for output; the row's quantity follows its unit, and its instance keys are kept
 * in a canonical order.
 */
namespace Plant3DCableBasket.Bom
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// In-memory view of one generated cable-tray BOM row.
    /// </summary>
    internal sealed record TrayBomRow(
        string Component,
        string Profile,
        double WidthMm,
        double HeightMm,
        double? ThicknessMm,
        string Section,
        string Description,
        string Material,
        string Article,
        string Spec,
        string PartGuid,
        double AngleDegrees,
        double RadiusMm,
        int Count,
        double LengthM,
        string Unit,
        double? WireDiameterMm = null,
        double? BottomPitchMm = null,
        double? SidePitchMm = null,
        double? CrossPitchMm = null,
        double? EndClearanceMm = null,
        double? CornerRadiusMm = null,
        string WireDetail = "",
        double? OutletWidthMm = null,
        double? BranchWidthMm = null,
        double? FittingLengthMm = null,
        double? BranchReachMm = null,
        string ProductIdentity = "",
        string ProductVersion = "",
        string Manufacturer = "",
        string Ean = "",
        double? StockLengthMm = null)
    {
        /// <summary>
        /// Holding the keys as a JSON string lets the record's generated equality compare them by
        /// content; the "[]" default yields an empty list when no keys are set.
        /// </summary>
        private readonly string instanceKeysJson = "[]";

        public IReadOnlyList<string> InstanceKeys
        {
            // Each read deserializes a fresh array.
            get => System.Text.Json.JsonSerializer.Deserialize<string[]>(this.instanceKeysJson);
            // Ordinal sorting makes keys {"b","a"} and {"a","b"} serialize identically, so such
            // rows compare equal.
            init => this.instanceKeysJson = System.Text.Json.JsonSerializer.Serialize(
                value.OrderBy(k => k, System.StringComparer.Ordinal));
        }

        /// <summary>
        /// Only an exact, case-sensitive "m" selects metres; "M" or "pcs" returns Count.
        /// </summary>
        public double Quantity => string.Equals(this.Unit, "m", System.StringComparison.Ordinal)
            ? this.LengthM
            : this.Count;

        /// <summary>
        /// Alias returning the same value as Quantity.
        /// </summary>
        public double Qty => this.Quantity;

        public string ItemNumber => this.Article;
    }

    internal sealed record TrayBomColumn(string Header, string Property);
}
