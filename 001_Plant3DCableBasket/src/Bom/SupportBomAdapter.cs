/*
 * Turns support placements, each paired with its instance key, into BOM rows: SupportBom.Build
 * produces the entries, and each entry is mapped onto the same TrayBomRow shape used for tray
 * components.
 */
using System.Collections.Generic;
using System.Linq;

using Plant3DCableBasket.Supports;

namespace Plant3DCableBasket.Bom;

internal static class SupportBomAdapter
{
    /// <summary>
    /// Family is reported as Spec, the dimension text as Profile, and every row is a "Support" component.
    /// </summary>
    internal static IReadOnlyList<TrayBomRow> Build(
        IEnumerable<(string InstanceKey, SupportPlacement Placement)> placements)
    {
        // Tray-only fields such as thickness, section, part GUID, angle, radius, length and stock
        // length are blanked or zeroed, so quantity comes only from Count in "pcs". InstanceKeys
        // is set in the initializer so each row keeps its instance keys.
        return SupportBom.Build(placements)
            .Select(p => new TrayBomRow(
                Component: "Support",
                Profile: p.DimensionText,
                WidthMm: p.WidthMm,
                HeightMm: p.HeightMm,
                ThicknessMm: null,
                Section: "",
                Description: p.Description,
                Material: p.Material,
                Article: p.ArticleNumber,
                Spec: p.Family,
                PartGuid: "",
                AngleDegrees: 0.0,
                RadiusMm: 0.0,
                Count: p.Count,
                LengthM: 0,
                Unit: "pcs",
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
