/*
 * Decides which spec rows and spec databases the Quick Access search uses beyond the selected
 * spec. Includes accepts a row from another spec when it is tagged as supplemental and classifies
 * as an instrument or clamp. Discover adds the supports spec and the unit-specific instrumentation
 * spec as supplemental sources next to those the scanner found, each resolved to its database
 * file. Failures are collected as warnings, not thrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.P3dUI;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dSpecUI;
using Plant3DSpecSearch.Models;
using System.IO;
using U = Autodesk.ProcessPower.P3dUI.UISettings;

namespace Plant3DSpecSearch.Core;

internal static class QuickAccessSpecSources
{
    /// <summary>
    /// Row key whose value, when it equals the row's own spec, marks the row as coming from a
    /// supplemental source.
    /// </summary>
    internal const string SupplementalSpecKey = "GarmeViaSupplementalSpec";
    internal const string SupportsSpec = "PipeSupportsSpec";

    // Plant localizes the instrument spec by units; do not invent Metric for
    // Imperial projects. Support clamps may live in their own spec, so never
    // rewrite every clamp to the instrument unit system.
    internal static string InstrumentSpec(bool imperial) => imperial
        ? "Instrumentation Imperial"
        : "Instrumentation Metric";

    /// <summary>
    /// A row qualifies only if the key matches its non-blank spec and it classifies as an
    /// instrument or clamp. Other rows from a supplemental spec appear only when that spec is
    /// selected.
    /// </summary>
    public static bool IsSupplemental(SpecSearchRow row) =>
        string.Equals(row.GetValue(SupplementalSpecKey), row.Spec, StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(row.Spec) &&
        QuickAccessCatalog.Classify(row) is QuickAccessCategory.Instrument or QuickAccessCategory.Clamp;

    public static bool Includes(SpecSearchRow row, string selectedSpec) =>
        string.Equals(row.Spec, selectedSpec, StringComparison.OrdinalIgnoreCase) ||
        IsSupplemental(row);

    public static SpecSourceDiscoveryResult Discover(Document document)
    {
        SpecSourceDiscoveryResult result = SpecSearchScanner.DiscoverSpecSources(document);
        bool imperial;
        // Without units the instrument spec name is unknown, so no supplemental spec is added, not
        // even the supports spec.
        try { imperial = new U().GetProjectUnit() == UISettings.ProjectUnit.ImperialUnit; }
        catch (Exception ex)
        {
            result.Warnings.Add("Supplemental specs could not be resolved because project units are unavailable: " + ex.Message);
            return result;
        }
        string[] supplementalSpecs = [SupportsSpec, InstrumentSpec(imperial)];
        foreach (string name in supplementalSpecs)
        {
            // Each name is tried separately, so a failure on the first still lets the second be
            // added.
            try
            {
                // A null spec becomes an exception, which ends up as a warning for this name only.
                PartsRepository? spec = PnP3dSpecCheckUpdateUtilMgd.GetSpec(name)
                    ?? throw new InvalidOperationException("Plant could not open this spec.");
                var pnpDatabase = spec.Database;
                string path = pnpDatabase.GetDataFilename(pnpDatabase.GetDatabaseLink());
                // The path comes from the spec's own database link and must exist on disk before
                // the source is added.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    throw new FileNotFoundException("Plant's spec database was not found.");

                // Ensure this supplemental source owns the specific database
                // being opened. A duplicate display name or package root must
                // not create an ambiguous second source after naive dedupe.
                result.Sources.RemoveAll(source => string.Equals(source.Name, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(source.RelativePath), name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(source.Path), name, StringComparison.OrdinalIgnoreCase));
                // Example: a scanned source whose file name without extension is PipeSupportsSpec
                // was removed above and is replaced by this single flagged entry pointing at the
                // opened database.
                result.Sources.Add(new SpecSource { Name = name, Path = path, IsQuickAccessSupplemental = true });
            }
            catch (Exception ex) { result.Warnings.Add($"{name}: {ex.Message}"); }
        }
        return result;
    }
}
