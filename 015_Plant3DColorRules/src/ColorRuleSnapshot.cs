/*
 * Builds a frozen view of how each object should look when exporting a color set. The constructor
 * turns the set into an ordered list of appearance buckets. Capture then reads the Plant property
 * of every model-space object in the host and xref databases and maps each ObjectId to the bucket
 * for its value. Resolve later answers per object from that map, or falls back to the non-Plant or
 * "uncolored" bucket. Read failures and database notes are gathered into Notes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DColorRules.Core;
using Plant3DColorRules.Engine;
using Plant3DColorRules.Models;
namespace Plant3DColorRules;

public sealed class ColorRuleExportSnapshot
{
    readonly ColorSet set;
    /// <summary>
    /// Filled only by Capture. An id missing from it is resolved by the fallback rules in Resolve.
    /// </summary>
    readonly Dictionary<ObjectId, ColorExportAppearance> objects = new();
    /// <summary>
    /// Identified by unmanaged pointer, so Resolve can tell whether an id came from a database that
    /// was read.
    /// </summary>
    readonly HashSet<nint> databases = new();
    readonly List<ColorExportAppearance> buckets = new();
    public string Name => set.Name; public string PropertyName => set.PropertyName; public string PropertySource => set.PropertySource.ToString();
    public IReadOnlyList<ColorExportAppearance> Buckets => buckets;
    public List<string> Notes { get; } = new();
    ColorRuleExportSnapshot(ColorSet source)
    {
        set = source.Clone();
        // Trimmed values are deduplicated case-insensitively, so for "A" and " a " only the first
        // gets a bucket. Values without a color are skipped before Add, so they are never recorded
        // here.
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in set.Values)
            if (v?.Color is not null && added.Add((v.Value ?? "").Trim()))
                buckets.Add(new("value:" + (v.Value ?? "").Trim().ToUpperInvariant(), string.IsNullOrWhiteSpace(v.Value) ? "(empty)" : v.Value.Trim(), v.Color.Clone()));
        // A blank value with its own color already covers empty values, and in that case no
        // separate "empty" bucket is added.
        if (set.EmptyValueColor is not null && !added.Contains("")) buckets.Add(new("empty", "Empty values", set.EmptyValueColor.Clone()));
        if (set.OtherValuesColor is not null) buckets.Add(new("other", "Other values", set.OtherValuesColor.Clone()));
        // Always added with no color, which is why the First lookups for "uncolored" in ForValue
        // and Resolve always find a bucket.
        buckets.Add(new("uncolored", "Original CAD colors", null));
        // Opacity is 1 minus the transparency clamped to 0–90 percent. For example, 30 gives 0.7
        // and 120 gives 0.1.
        if (set.ColorOthers.Enabled) buckets.Add(new("nonplant", "Non-Plant objects", set.ColorOthers.Color.Clone(), 1 - Math.Max(0, Math.Min(90, set.ColorOthers.TransparencyPercent)) / 100.0));
    }
    public static ColorRuleExportSnapshot Capture(Autodesk.AutoCAD.ApplicationServices.Document document, ColorSet set, Action<string, double?>? progress = null)
    {
        // Validation happens before any document lock or database access.
        if (set == null || string.IsNullOrWhiteSpace(set.PropertyName)) throw new InvalidOperationException("Choose a color set with a Plant property.");
        var snapshot = new ColorRuleExportSnapshot(set);
        using (document.LockDocument())
        {
            var filter = new PipingDrawingFilter();
            var currentKind = filter.Classify(document);
            if (!PipingDrawingFilter.IsPiping(currentKind)) throw new InvalidOperationException("Color Rules export requires a Piping (3D model) drawing.");
            // If PipingDataLinks returns null, capture throws instead of reading.
            var reader = new PlantValueReader(PlantValueReader.PipingDataLinks() ?? throw new InvalidOperationException("No active Piping project is available for Color Rules export."), snapshot.set.PropertyName, snapshot.set.PropertySource);
            var notes = new List<string>();
            foreach (var db in PipingDrawingFilter.HostAndXrefDatabases(document.Database, notes))
            {
                progress?.Invoke("Reading Color Rules: " + PipingDrawingFilter.Describe(db), null);
                // Recorded before reading, so Resolve treats this database as read even when its
                // reads fail.
                snapshot.databases.Add(db.UnmanagedObject);
                var stats = new ReadStats();
                foreach (var value in reader.ReadModelSpace(db, stats, () => progress?.Invoke("Reading Color Rules…", null)))
                    snapshot.objects[value.Id] = snapshot.ForValue(value.Value);
                // An object whose read failed gets no entry in objects and resolves to a fallback
                // bucket.
                if (stats.Failed > 0) snapshot.Notes.Add($"Color Rules: {stats.Failed} property reads failed in {PipingDrawingFilter.Describe(db)}; original CAD colors retained. {stats.FirstError}");
            }
            snapshot.Notes.AddRange(notes.Select(n => "Color Rules: " + n));
        }
        return snapshot;
    }
    ColorExportAppearance ForValue(string value)
    {
        // Lookup order is the exact value bucket, then "empty" for a blank value or "other"
        // otherwise, then "uncolored". For example, "Steel" with no matching bucket and no
        // OtherValuesColor ends up uncolored.
        var key = "value:" + value.Trim().ToUpperInvariant();
        return buckets.FirstOrDefault(bucket => bucket.Key == key)
            ?? buckets.FirstOrDefault(bucket => bucket.Key == (value.Trim().Length == 0 ? "empty" : "other"))
            ?? buckets.First(bucket => bucket.Key == "uncolored");
    }
    public ColorExportAppearance Resolve(ObjectId sourceId)
    {
        if (objects.TryGetValue(sourceId, out var color)) return color;
        // Only non-null, non-Plant ids from a database read during capture count as non-Plant.
        // Anything else not in the map keeps its CAD color.
        if (set.ColorOthers.Enabled && !sourceId.IsNull && databases.Contains(sourceId.Database.UnmanagedObject) && !PlantValueReader.IsPlantId(sourceId))
            return buckets.First(bucket => bucket.Key == "nonplant");
        return buckets.First(bucket => bucket.Key == "uncolored");
    }
}

/// <summary>
/// An immutable export appearance: key, label, optional color (null means keep the CAD color) and
/// opacity, which defaults to 1.
/// </summary>
public sealed class ColorExportAppearance
{
    internal ColorExportAppearance(string key, string label, RuleColor? color, double opacity = 1)
    { Key = key; Label = label; Color = color; Opacity = opacity; }
    public string Key { get; } public string Label { get; } public RuleColor? Color { get; } public double Opacity { get; }
}
