/*
 * Turns drawing components into bill-of-materials rows and writes those rows out as CSV text.
 * Build checks each component's measurements and drops repeats of the same instance key. It then
 * merges components that share every identifying property into one row, which counts the pieces
 * and totals the straight lengths. Csv reads the chosen row properties by name through reflection
 * and writes them as quoted, invariant-culture fields. It is meant to take the rows that Build
 * returns.
 */
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Plant3DCableBasket.Bom;

internal static class TrayBomBuilder
{
    /// <summary>
    /// Export-facing statement of the counting rules applied by Build; the string is returned as-is
    /// and is not parsed here.
    /// </summary>
    internal const string MeasurementRule = "Current drawing model space only. Straight lengths are actual end-to-end lengths, excluding bends. Bends, tees, crosses and transitions are counted as pieces; their developed length is not added to straight metres. Count is the number of physical components; Length (m) totals straights only. Qty is Length for unit m, Count for unit pcs. Stock-only basket connections contribute their actual straight lengths and no fitting counts. No stock-length rounding, waste or allowance is added. Blank Item Number means unspecified. Xrefs and nested blocks are excluded. Different sizes, materials and product versions remain separate groups even when their extra columns are hidden. Supports are independent pieces with exact article snapshots, counted separately from tray metres. Fasteners and accessories are excluded unless independently placed; no spacing or load design is inferred.";
    /// <summary>
    /// Columns written when Csv gets no property list; the second argument of each column is the
    /// TrayBomRow property name that Csv looks up by reflection.
    /// </summary>
    internal static readonly IReadOnlyList<TrayBomColumn> DefaultColumns = Array.AsReadOnly(new[] {
        new TrayBomColumn("Component", "Component"),
        new TrayBomColumn("Description", "Description"),
        new TrayBomColumn("Item Number", "ItemNumber"),
        new TrayBomColumn("Count", "Count"),
        new TrayBomColumn("Length (m)", "LengthM"),
        new TrayBomColumn("Qty", "Qty"),
        new TrayBomColumn("Unit", "Unit") });
    /// <summary>
    /// Optional columns; together with DefaultColumns they form the full set of property names that
    /// Csv accepts.
    /// </summary>
    internal static readonly IReadOnlyList<TrayBomColumn> ExtraColumns = Array.AsReadOnly(new[] {
        new TrayBomColumn("Profile", "Profile"),
        new TrayBomColumn("Width (mm)", "WidthMm"),
        new TrayBomColumn("Height (mm)", "HeightMm"),
        new TrayBomColumn("Wall thickness (mm)", "ThicknessMm"),
        new TrayBomColumn("Section", "Section"),
        new TrayBomColumn("Material", "Material"),
        new TrayBomColumn("Angle (°)", "AngleDegrees"),
        new TrayBomColumn("Radius (mm)", "RadiusMm"),
        new TrayBomColumn("Manufacturer", "Manufacturer"),
        new TrayBomColumn("Product version", "ProductVersion"),
        new TrayBomColumn("Series / spec", "Spec"),
        new TrayBomColumn("Part GUID", "PartGuid"),
        new TrayBomColumn("EAN", "Ean"),
        new TrayBomColumn("Stock length (mm)", "StockLengthMm"),
        new TrayBomColumn("Product identity", "ProductIdentity"),
        new TrayBomColumn("Wire diameter (mm)", "WireDiameterMm"),
        new TrayBomColumn("Bottom pitch (mm)", "BottomPitchMm"),
        new TrayBomColumn("Side pitch (mm)", "SidePitchMm"),
        new TrayBomColumn("Cross pitch (mm)", "CrossPitchMm"),
        new TrayBomColumn("End clearance (mm)", "EndClearanceMm"),
        new TrayBomColumn("Corner radius (mm)", "CornerRadiusMm"),
        new TrayBomColumn("Wire detail", "WireDetail"),
        new TrayBomColumn("Outlet width (mm)", "OutletWidthMm"),
        new TrayBomColumn("Branch width (mm)", "BranchWidthMm"),
        new TrayBomColumn("Fitting length (mm)", "FittingLengthMm"),
        new TrayBomColumn("Branch reach (mm)", "BranchReachMm") });
    /// <summary>
    /// Returns rows sorted by component name, profile, width, height and article; an empty input
    /// gives an empty array.
    /// </summary>
    internal static IReadOnlyList<TrayBomRow> Build(IEnumerable<TrayBomComponent> components)
    {
        // Keyed by InstanceKey so that the same drawing entity reported more than once is counted
        // once.
        Dictionary<string, TrayBomComponent> seen = new(StringComparer.Ordinal);
        foreach (TrayBomComponent component in components)
        {
            component.Profile.Validate();
            component.OutletProfile?.Validate();
            component.BranchProfile?.Validate();
            // Straights need a positive length. Every other kind must carry exactly zero length,
            // so fittings add nothing to the metre total.
            if (string.IsNullOrWhiteSpace(component.InstanceKey) ||
                !Enum.IsDefined(component.Kind) ||
                !double.IsFinite(component.LengthMm) || !double.IsFinite(component.AngleDegrees) ||
                !double.IsFinite(component.RadiusMm) ||
                (component.Kind == TrayBomKind.Straight ? component.LengthMm <= 0 : component.LengthMm != 0) ||
                component.AngleDegrees < 0 || component.RadiusMm < 0 ||
                !double.IsFinite(component.FittingLengthMm) || component.FittingLengthMm < 0 ||
                !double.IsFinite(component.BranchReachMm) || component.BranchReachMm < 0)
            {
                throw new InvalidDataException("Invalid BOM component measurements.");
            }
            // A repeat is accepted only when it compares equal to the first one seen; any
            // difference in measurements throws instead of picking one.
            if (seen.TryGetValue(component.InstanceKey, out TrayBomComponent? existing) && existing != component)
            {
                throw new InvalidDataException("Conflicting BOM measurements for the same drawing entity.");
            }
            seen[component.InstanceKey] = component;
        }

        // LengthMm is left out of the key, so straights of different lengths merge. Angle and
        // radius are rounded to 6 decimals so that tiny floating differences don't split groups.
        // Example: straights of 3000 mm and 1500 mm with the same key give Count 2, Length 4.5 m,
        // unit "m".
        return seen.Values
            .GroupBy(c => (c.Kind, c.Profile, AngleDegrees: Math.Round(c.AngleDegrees, 6), RadiusMm: Math.Round(c.RadiusMm, 6),
                c.Description, c.Material, c.Article, c.Spec, c.PartGuid, c.OutletProfile,
                c.BranchProfile, c.FittingLengthMm, c.BranchReachMm, c.ProductIdentity, c.ProductVersion,
                c.Manufacturer, c.Ean, c.StockLengthMm))
            .Select(g => new TrayBomRow(
                Name(g.Key.Kind),
                g.Key.Profile.ProfileId,
                g.Key.Profile.WidthMm, g.Key.Profile.HeightMm,
                g.Key.Profile.Basket == null ? g.Key.Profile.ThicknessMm : null,
                g.Key.Profile.Basket != null ? "Wire basket" : g.Key.Profile.Closed ? "Closed box" : g.Key.Profile.Open ? "Open U" : "Solid",
                g.Key.Description, g.Key.Material, g.Key.Article, g.Key.Spec, g.Key.PartGuid,
                g.Key.AngleDegrees, g.Key.RadiusMm, g.Count(), g.Sum(c => c.LengthMm) / 1000, g.Key.Kind == TrayBomKind.Straight ? "m" : "pcs",
                g.Key.Profile.Basket?.WireDiameterMm, g.Key.Profile.Basket?.BottomPitchMm, g.Key.Profile.Basket?.SidePitchMm,
                g.Key.Profile.Basket?.CrossPitchMm, g.Key.Profile.Basket?.EndClearanceMm, g.Key.Profile.Basket?.CornerRadiusMm,
                g.Key.Profile.Basket == null ? "" : g.Key.Profile.Basket.Detail ? "Full wire basket" : "Longitudinal wires",
                g.Key.OutletProfile?.WidthMm, g.Key.BranchProfile?.WidthMm,
                g.Key.FittingLengthMm > 0 ? g.Key.FittingLengthMm : null,
                g.Key.BranchReachMm > 0 ? g.Key.BranchReachMm : null,
                g.Key.ProductIdentity,
                g.Key.ProductVersion, g.Key.Manufacturer, g.Key.Ean,
                g.Key.StockLengthMm) { InstanceKeys = g.Select(c => c.InstanceKey).ToArray() })
            .OrderBy(r => r.Component, StringComparer.Ordinal)
            .ThenBy(r => r.Profile, StringComparer.Ordinal)
            .ThenBy(r => r.WidthMm).ThenBy(r => r.HeightMm)
            .ThenBy(r => r.Article, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Display name that goes into the Component column and acts as the primary sort key.
    /// </summary>
    private static string Name(TrayBomKind kind) => kind switch
    {
        TrayBomKind.Straight => "Straight",
        TrayBomKind.HorizontalBend => "Horizontal bend",
        TrayBomKind.VerticalBend => "Vertical bend",
        TrayBomKind.Tee => "Tee",
        TrayBomKind.Cross => "Cross",
        TrayBomKind.Transition => "Reducer",
        _ => throw new InvalidDataException("Unknown BOM component kind.")
    };
    /// <summary>
    /// Rows are separated by CRLF and the header is written first. Headers are joined unquoted,
    /// while string values are always quoted.
    /// </summary>
    internal static string Csv(IEnumerable<TrayBomRow> rows, IEnumerable<string>? properties = null)
    {
        // Maps property name to column across both lists; a property that appeared in both lists
        // would make ToDictionary throw.
        Dictionary<string, TrayBomColumn> available = DefaultColumns.Concat(ExtraColumns).ToDictionary(
            c => c.Property, StringComparer.Ordinal);
        string[] selected = (properties ?? DefaultColumns.Select(c => c.Property)).ToArray();
        // Rejects an empty selection, a repeated property or an unknown one before any output is
        // built.
        if (selected.Length == 0 || selected.Distinct(StringComparer.Ordinal).Count() != selected.Length ||
            selected.Any(p => !available.ContainsKey(p)))
        {
            throw new InvalidDataException("Select distinct supported BOM columns for export.");
        }
        (TrayBomColumn Column, PropertyInfo Property)[] columns = selected.Select(
            p => (available[p], typeof(TrayBomRow).GetProperty(p)!)).ToArray();
        StringBuilder builder = new(string.Join(",", columns.Select(c => c.Column.Header)) + "\r\n");
        foreach (TrayBomRow r in rows)
        {
            // Only null, string, double and int values can be written. A property of any other
            // type throws while its row is being written.
            builder.AppendJoin(",", columns.Select(c => c.Property.GetValue(r) switch
            {
                null => "",
                string s => Text(s),
                double n => Number(n),
                int n => n.ToString(CultureInfo.InvariantCulture),
                _ => throw new InvalidDataException("Unsupported BOM column value.")
            })).Append("\r\n");
        }
        return builder.ToString();
    }
    /// <summary>
    /// G17 gives round-trip precision, so 4.5 is written as "4.5" but 0.1 is written as
    /// "0.10000000000000001".
    /// </summary>
    private static string Number(double n) => n.ToString("G17", CultureInfo.InvariantCulture);
    private static string Text(string value)
    {
        // Leading whitespace is skipped when checking for a formula-start character. Example: "
        // =A1" still gets the apostrophe, so a spreadsheet shows it as text.
        string trimmed = value.TrimStart();
        // A string made only of whitespace is never prefixed, even when it starts with a tab or
        // line break, because the trimmed string is empty.
        if (trimmed.Length > 0 && ("=+-@".Contains(trimmed[0]) ||
            value[0] is '\t' or '\n' or '\r'))
        {
            value = "'" + value;
        }
        // Embedded quotes are doubled and the whole value is wrapped in quotes, so commas and line
        // breaks stay inside one field.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
