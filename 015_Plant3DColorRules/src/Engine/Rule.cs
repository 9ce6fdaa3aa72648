/*
 * ColorSetLookup maps trimmed, case-insensitive property values to draw colors, with fallbacks for
 * blank and unlisted values. DrawingValueScanner reads a property from the Plant objects in the
 * host drawing's model space and in its xref databases through PlantValueReader. It tallies each
 * value and copies the read statistics and any notes into a ScanResult.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Plant3DColorRules.Models;

namespace Plant3DColorRules.Engine
{
    // Maps the values of a color set to their draw colors.
    internal sealed class ColorSetLookup
    {
        private readonly DrawColor _empty;
        private readonly DrawColor _other;
        private readonly Dictionary<string, DrawColor> _explicit = new(StringComparer.OrdinalIgnoreCase);

        public ColorSetLookup(ColorSet set)
        {
            foreach (ValueColor value in set.Values)
            {
                // Entries without a color are skipped, so their values resolve through the
                // fallbacks.
                if (value?.Color == null) continue;
                string key = (value.Value ?? "").Trim();
                // On duplicates the first entry wins: " Pipe" and "PIPE" both trim to one key, and
                // only the first one listed is kept.
                if (!_explicit.ContainsKey(key))
                    _explicit[key] = DrawColor.From(value.Color);
            }

            if (set.EmptyValueColor != null) _empty = DrawColor.From(set.EmptyValueColor);
            if (set.OtherValuesColor != null) _other = DrawColor.From(set.OtherValuesColor);
        }

        // Unlisted values get the other-values color, blank ones the empty-value color;
        // either may be null (no color).
        public DrawColor Resolve(string rawValue)
        {
            // For example, null becomes "" and gets the empty-value color unless "" is listed,
            // while " X " becomes "X" and, if unlisted, gets the other-values color.
            string value = (rawValue ?? "").Trim();
            if (_explicit.TryGetValue(value, out DrawColor color)) return color;
            return value.Length > 0 ? _other : _empty;
        }

        public bool IsExplicit(string value) => _explicit.ContainsKey((value ?? "").Trim());
    }

    internal static class DrawingValueScanner
    {
        public static ScanResult Scan(Document document, string propertyName,
            ColorPropertySource source = ColorPropertySource.Component)
        {
            var result = new ScanResult();
            // A null document or a blank property name gives an empty result with no notes.
            if (document == null || string.IsNullOrWhiteSpace(propertyName)) return result;

            var dataLinks = PlantValueReader.PipingDataLinks();
            if (dataLinks == null)
            {
                result.Notes.Add("No Plant 3D Piping project is active.");
                return result;
            }

            var reader = new PlantValueReader(dataLinks, propertyName, source);
            var stats = new ReadStats();
            // A failing database only adds a note, and the remaining databases are still scanned.
            foreach (Database db in PipingDrawingFilter.HostAndXrefDatabases(document.Database, result.Notes))
            {
                try
                {
                    foreach (PlantValue hit in reader.ReadModelSpace(db, stats, null))
                        result.Values[hit.Value] = result.Values.TryGetValue(hit.Value, out int count) ? count + 1 : 1;
                }
                catch (Exception ex)
                {
                    result.Notes.Add($"{PipingDrawingFilter.Describe(db)}: {ex.Message}");
                }
            }

            result.PlantObjects = stats.PlantObjects;
            result.ObjectsWithProperty = stats.WithValue;
            result.ReadFailures = stats.Failed;
            result.ObjectsWithoutLink = stats.NoLink;
            // Only the four measured phases are summed and converted by ReadStats.Ms, so other
            // time in the scan is not included.
            result.ElapsedMilliseconds = (long)ReadStats.Ms(stats.EnumerateTicks + stats.RowIdTicks + stats.PreloadTicks + stats.ValueTicks);
            return result;
        }

        internal static bool IsPlantEntity(Entity ent)
        {
            try { return PlantValueReader.IsPlantClass(ent.GetRXClass()); } catch { return false; }
        }

        internal static IEnumerable<Database> HostAndXrefDatabases(Database host, List<string> notes)
        {
            return PipingDrawingFilter.HostAndXrefDatabases(host, notes);
        }
    }

    public sealed class ScanResult
    {
        /// <summary>
        /// Case-insensitive, matching how ColorSetLookup matches values.
        /// </summary>
        public Dictionary<string, int> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int PlantObjects { get; set; }
        public int ObjectsWithProperty { get; set; }
        public int ReadFailures { get; set; }
        public int ObjectsWithoutLink { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public List<string> Notes { get; } = new();
    }
}
