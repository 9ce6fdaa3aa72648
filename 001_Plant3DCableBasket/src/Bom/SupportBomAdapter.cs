using System.Collections.Generic;
using System.Linq;

using Plant3DCableBasket.Supports;

namespace Plant3DCableBasket.Bom;

internal static class SupportBomAdapter
{
    /// <summary>
    /// Family is reported as Spec and all rows share group "Support".
    /// </summary>
    internal static IReadOnlyList<TrayBomRow> Build(
        IEnumerable<(string InstanceKey, SupportPlacement Plac)> placements)
    {
        // Each aggregated support becomes one piece-counted row: length, stock, buy and metre
        // fields stay null or zero because supports are counted, not cut from stock lengths.
        return SupportBom.Build(placements)
            .Select(p => new TrayBomRow(
                GroupKey: "Support",
                Kind: "Support",
                WidthMm: p.WidthMm,
                HeightMm: p.HeightMm,
                LengthMm: null,
                DimensionText: p.DimensionText,
                Description: p.Description,
                Material: p.Material,
                Article: p.ArticleNumber,
                Spec: p.Family,
                Filler: "",
                AngleDegrees: 0.0,
                RadiusMm: 0.0,
                Count: p.Count,
                TotalLengthMm: 0,
                CountUnit: "pcs",
                PartLengthMm: null,
                FittingMetres: null,
                TrayMetres: null,
                BranchMetres: null,
                ReachMetres: null,
                PricedQuantity: null,
                StockBucket: "",
                BuyLengthMm: null,
                BuyCount: null,
                BuyTotalMm: null,
                OffcutMm: null,
                ProductIdentity: p.ProductIdentity,
                ProductVersion: p.ProductVersion,
                Manufacturer: p.Manufacturer,
                Ean: p.Ean,
                StockLengthMm: null)
            {
                InstanceKeys = p.InstanceKeys,
            })
            .ToArray();
    }
}
