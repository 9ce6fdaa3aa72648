using System.IO;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Resolution;

internal static partial class TrayFolderLibrary
{
    /// <summary>
    /// Publishes a prepared series folder under its final name in one rename. The move fails with
    /// an IOException when the destination already exists, so a folder another session published
    /// first is never overwritten.
    /// </summary>
    private static void MoveSeriesDirectory(string source, string destination)
    {
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException($"'{destination}' already exists.");
        Directory.Move(source, destination);
    }

    /// <summary>
    /// Gives a straight size new section dimensions together with its linked fittings (the rows
    /// whose size id is the straight's id followed by "-", as GenerateSize names them). The
    /// straight takes the new size id, description and item number; the fittings keep their own
    /// item numbers, descriptions and fitting dimensions, take the new section, and a tee or cross
    /// branch that had the straight's width keeps following it. Rows come back in input order.
    /// </summary>
    internal static IReadOnlyList<TrayProductSnapshot> ResizeSize(
        IReadOnlyList<TrayProductSnapshot> products, TrayProductSnapshot straight, double width, double height, double thickness,
        string sizeId, string description, string itemNumber)
    {
        if (straight is null || straight.Role != "Straight" || string.IsNullOrWhiteSpace(sizeId))
            throw new InvalidDataException("Select a straight size and enter its size name.");
        if (!products.Any(p => p.Identity == straight.Identity))
            throw new InvalidDataException("The selected straight is not in this series.");
        if (sizeId != straight.SizeId && products.Any(p => p.Role == "Straight" && p.SizeId == sizeId))
            throw new InvalidDataException($"A straight size named '{sizeId}' already exists.");
        string thicknessKey = straight.ModelId == "WireBasket" ? "D" : "T";
        double oldWidth = straight.Parameters.TryGetValue("W", out double w) ? w : double.NaN;
        string prefix = straight.SizeId + "-";
        Dictionary<string, double> Section(IReadOnlyDictionary<string, double> source)
        {
            var values = source.ToDictionary(x => x.Key, x => x.Value);
            foreach (string branch in new[] { "WB", "WS" })
                if (values.TryGetValue(branch, out double value) && value == oldWidth) values[branch] = width;
            values["W"] = width; values["H"] = height; values[thicknessKey] = thickness;
            return values;
        }
        var resized = products.Select(p =>
            p.Identity == straight.Identity
                ? p with { SizeId = sizeId, Description = description, ArticleNumber = itemNumber, Parameters = Section(p.Parameters), Catalog = null }
                : p.Role is not ("Straight" or "Reducer") && p.SizeId.StartsWith(prefix, StringComparison.Ordinal)
                    ? p with { SizeId = sizeId + "-" + p.SizeId.Substring(prefix.Length), Parameters = Section(p.Parameters) }
                    : p).ToArray();
        var result = Detach(resized); ValidateSeries(result); return result;
    }
}
