using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Styles;
using Plant3DPidPaletteBuilder.Models;
using System.IO;
using System.Security.Cryptography;
using System.Text;
namespace Plant3DPidPaletteBuilder.Core;
/// <summary>
/// Reads P&amp;ID class definitions and all Graphical Styles from the active Plant 3D project database.
/// </summary>
public static class PidProjectScanner
{
    const string StylesDictionary = "PNP_STYLES";
    /// <summary>
    /// Scans the active Plant 3D P&amp;ID project and produces a snapshot of its class
    /// hierarchy and all graphical styles.
    /// </summary>
    /// <param name="includeFingerprints">
    /// When <c>true</c> (the default) the scan computes a SHA-256 fingerprint per style by
    /// recursively walking the symbol block's geometry. These fingerprints feed the
    /// change detection; callers that only need to refresh the symbol list should pass
    /// <c>false</c> to skip the cost.
    /// </param>
    /// <returns>A populated <see cref="ProjectScanResult"/>.</returns>
    /// <exception cref="InvalidOperationException">No active Plant 3D project, no P&amp;ID project part, or <c>projSymbolStyle.dwg</c> could not be loaded.</exception>
    /// <exception cref="Autodesk.AutoCAD.Runtime.Exception">Propagated by AutoCAD when reading the DWG fails.</exception>
    /// <exception cref="System.Exception">Plant 3D data-link errors propagate from <see cref="PnPDatabase"/>.</exception>
    public static ProjectScanResult Scan(bool includeFingerprints = true)
    {
        // Each precondition fails with its own message before any drawing data is read.
        PlantProject plant = PlantApplication.CurrentProject
            ?? throw new InvalidOperationException(
                "No active Plant 3D project. Open a project first.");
        if (!plant.ProjectParts.Contains("PnId"))
            throw new InvalidOperationException("The active project has no P&ID project part.");
        Project pnid = plant.ProjectParts["PnId"];
        // The loaded database is used for reading. The resolved path is only reported in the
        // result.
        Database projectDatabase = pnid.SymbolAndStyleDwg
            ?? throw new InvalidOperationException("Plant 3D could not load projSymbolStyle.dwg.");
        string dwgPath = ResolveSymbolDwgPath(pnid, plant.ProjectFolderPath);
        IReadOnlyList<PidClassDefinition> classes = ReadClasses(pnid);
        // ToDictionary throws if two class names differ only by case. ReadClasses yields one entry
        // per table name, compared without case.
        Dictionary<string, string> classPaths = classes.ToDictionary(
            c => c.Name,
            c => c.DisplayPath,
            StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ObjectId> styles = pnid.GetAllStyles(StylesDictionary);
        PnPDatabase dataLinks = pnid.DataLinksManager.GetPnPDatabase();
        List<PidSymbol> symbols = new(styles.Count);
        using (Transaction tr = projectDatabase.TransactionManager.StartOpenCloseTransaction())
        {
            BlockTable blockTable = (BlockTable)tr.GetObject(projectDatabase.BlockTableId, OpenMode.ForRead);
            // Styles are processed in the current culture's case-insensitive name order, so the
            // resulting symbol list keeps that order.
            foreach ((string styleName, ObjectId id) in styles.OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                // Erased objects and objects that are not styles are skipped silently rather than
                // failing the scan.
                if (tr.GetObject(id, OpenMode.ForRead, false) is not Style style)
                    continue;
                string className = Clean(style.ClassName);
                string blockName = Clean(style.SymbolName);
                string kind = style is LineStyle ? "Line" : "Asset";
                // Line styles are treated as having a block whatever their symbol name, so they
                // are never marked as missing a block.
                bool blockExists = kind == "Line"
                    || (!string.IsNullOrWhiteSpace(blockName) && blockTable.Has(blockName));
                string classDisplayName = className;
                // When the display name lookup fails or comes back blank, the raw class name is
                // used instead.
                try
                {
                    classDisplayName = pnid.GetClassDisplayName(className);
                }
                catch { }
                if (string.IsNullOrWhiteSpace(classDisplayName))
                    classDisplayName = className;
                classPaths.TryGetValue(className, out string? classPath);
                // Skipping fingerprints leaves an empty string, which Compare treats as different
                // from any stored non-empty fingerprint.
                string fingerprint = includeFingerprints
                    ? ComputeFingerprint(projectDatabase, tr, style, styleName, blockName, blockTable)
                    : "";
                (PidTaggingStatus taggingStatus, string tagFormatName) = PidSymbolTaggingReader.Read(
                    pnid,
                    dataLinks,
                    style);
                symbols.Add(new()
                {
                    ClassName = className,
                    ClassDisplayName = classDisplayName,
                    ClassPath = classPath ?? className,
                    StyleName = styleName,
                    Description = Clean(style.Description),
                    BlockName = blockName,
                    SymbolPath = Clean(style.SymbolPath),
                    Kind = kind,
                    BlockExists = blockExists,
                    TaggingStatus = taggingStatus,
                    TagFormatName = tagFormatName,
                    Fingerprint = fingerprint,
                    Status = blockExists ? "Ready" : "Missing block"
                });
            }
            // The transaction only reads. It is committed before the result is built, while still
            // inside the using block.
            tr.Commit();
            return new(
                new DirectoryInfo(plant.ProjectFolderPath).Name,
                plant.ProjectFolderPath,
                dwgPath,
                symbols)
            {
                Classes = classes
            };
        }
    }
    /// <summary>
    /// Reads the P&amp;ID class schema from the Plant 3D data-link manager and builds a
    /// list of <see cref="PidClassDefinition"/>, skipping the system-level
    /// tables (<c>PnP*</c>) and relationship tables.
    /// </summary>
    /// <param name="pnid">The P&amp;ID project part.</param>
    /// <returns>The class definitions read from the project.</returns>
    /// <exception cref="System.InvalidOperationException">Thrown when the project's data-link manager has no PnPDatabase schema available.</exception>
    static IReadOnlyList<PidClassDefinition> ReadClasses(Project pnid)
    {
        List<PidClassDefinition> result = [];
        var pnDatabase = pnid.DataLinksManager?.GetPnPDatabase()
            ?? throw new InvalidOperationException(
                "The P&ID class schema is unavailable.");
        Dictionary<string, PnPTable> tables = new(StringComparer.OrdinalIgnoreCase);
        // Later tables overwrite earlier ones whose names differ only by case, so each class
        // appears once.
        foreach (PnPTable table in pnDatabase.Tables)
            tables[table.Name] = table;
        foreach (PnPTable table in tables.Values)
        {
            if (table.Name.StartsWith("PnP", StringComparison.OrdinalIgnoreCase)
                || table.Name.EndsWith("Relationship", StringComparison.OrdinalIgnoreCase))
                continue;
            List<string> hierarchy = [];
            PnPTable? cursor = table;
            HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
            // The visited set stops a base-table cycle from looping forever. The walk ends at
            // PnPBase, which never becomes part of the path.
            while (cursor is not null && visited.Add(cursor.Name))
            {
                string label = cursor.Name;
                try
                {
                    label = pnid.GetClassDisplayName(cursor.Name);
                }
                catch { }
                if (string.IsNullOrWhiteSpace(label))
                    label = cursor.Name;
                hierarchy.Add(label);
                cursor = cursor.BaseTable;
                if (cursor?.Name == "PnPBase")
                    break;
            }
            // Labels are gathered from the leaf upward and reversed, giving for example "Equipment
            // / Pumps / Centrifugal Pump".
            hierarchy.Reverse();
            string classDisplayName = table.Name;
            try
            {
                classDisplayName = pnid.GetClassDisplayName(table.Name);
            }
            catch { }
            if (string.IsNullOrWhiteSpace(classDisplayName))
                classDisplayName = table.Name;
            string? baseName = table.BaseTable?.Name;
            // A base equal to PnPBase or to the table itself is stored as null, so such classes
            // count as roots.
            if (baseName == "PnPBase" || baseName == table.Name)
                baseName = null;
            result.Add(new(
                table.Name,
                classDisplayName,
                baseName,
                string.Join(" / ", hierarchy)));
        }
        return result;
    }
    /// <summary>
    /// Resolves the absolute path to the project's symbol/style DWG, trying the
    /// recorded path, the project-folder copy keyed by file name, and finally the
    /// canonical <c>projSymbolStyle.dwg</c> / <c>projSymbolStyles.dwg</c> names.
    /// </summary>
    /// <param name="pnid">The P&amp;ID project part.</param>
    /// <param name="projectFolder">The active project folder.</param>
    /// <returns>The resolved path; the last candidate path is returned if nothing matches.</returns>
    static string ResolveSymbolDwgPath(Project pnid, string projectFolder)
    {
        string dwgPath = pnid.SymbolAndStyleCacheFile ?? "";
        // The recorded cache path is tried first, then the same file name inside the project
        // folder, then the two standard names.
        if (File.Exists(dwgPath))
            return Path.GetFullPath(dwgPath);
        if (!string.IsNullOrWhiteSpace(dwgPath))
        {
            string candidate = Path.Combine(projectFolder, Path.GetFileName(dwgPath));
            if (File.Exists(candidate))
                return Path.GetFullPath(candidate);
        }
        foreach (string name in new[] { "projSymbolStyle.dwg", "projSymbolStyles.dwg" })
        {
            dwgPath = Path.Combine(projectFolder, name);
            // Unlike the earlier branches, this returns the combined path without normalizing it.
            if (File.Exists(dwgPath))
                return dwgPath;
        }
        // When nothing exists, the last candidate ("projSymbolStyles.dwg" in the project folder)
        // is returned instead of failing.
        return dwgPath;
    }
    /// <summary>
    /// Computes a SHA-256 fingerprint of a graphical style's defining attributes plus a
    /// recursive walk over its symbol block's geometry extents.
    /// </summary>
    /// <param name="db">The project database containing the block.</param>
    /// <param name="tr">The current AutoCAD transaction.</param>
    /// <param name="style">The style object whose attributes are fingerprinted.</param>
    /// <param name="styleName">The display name of the style.</param>
    /// <param name="blockName">The name of the symbol block referenced by the style.</param>
    /// <param name="blocks">The block table holding the block.</param>
    /// <returns>The lower-case hexadecimal SHA-256 of the fingerprint string.</returns>
    static string ComputeFingerprint(
        Database db, Transaction tr, Style style, string styleName, string blockName,
        BlockTable blocks)
    {
        StringBuilder text = new();
        // The "|" separators keep adjacent fields from running together, so that "ab"+"c" and
        // "a"+"bc" hash differently.
        text.Append(styleName).Append('|').Append(style.ClassName).Append('|')
            .Append(style.Description).Append('|').Append(blockName).Append('|')
            .Append(style.SymbolPath);
        if (!string.IsNullOrWhiteSpace(blockName) && blocks.Has(blockName))
        {
            HashSet<ObjectId> visited = [];
            // The walk starts with the identity transform, so extents are recorded in the symbol
            // block's own coordinates.
            AppendBlockFingerprint(tr, blocks[blockName], Matrix3d.Identity, text, visited, 0);
        }
        using SHA256 hash = SHA256.Create();
        return Convert.ToHexString(hash.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())))
            .ToLowerInvariant();
    }
    /// <summary>
    /// Recursively walks a block's contained entities, appending entity class names
    /// and rounded geometric extents to the fingerprint accumulator. Nested
    /// <see cref="BlockReference"></see> recursion is depth-capped to guard against
    /// pathological drawings.
    /// </summary>
    /// <param name="tr">The current AutoCAD transaction.</param>
    /// <param name="blockId">The block table record being walked.</param>
    /// <param name="transform">Cumulative local-to-world transform inherited from outer blocks.</param>
    /// <param name="text">Accumulator string built up by the walk.</param>
    /// <param name="visited">AutoCAD ObjectIds of block records currently being walked, to break cycles.</param>
    /// <param name="depth">Current recursion depth; nested references stop at 12.</param>
    static void AppendBlockFingerprint(
        Transaction tr, ObjectId blockId, Matrix3d transform, StringBuilder text,
        HashSet<ObjectId> visited, int depth)
    {
        // Above depth 12, or on re-entry into a block already on the current path, the walk stops
        // without adding anything.
        if (depth > 12 || !visited.Add(blockId))
            return;
        try
        {
            BlockTableRecord block = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
            text.Append('#').Append(block.Name);
            foreach (ObjectId id in block)
            {
                if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                    continue;
                // The DXF class name is recorded even for entities whose extents cannot be read,
                // so a change of entity type still alters the hash.
                text.Append(';').Append(entity.GetRXClass().DxfName);
                if (entity is BlockReference reference)
                {
                    // A nested reference adds its child block's contents under the combined
                    // transform instead of its own extents.
                    AppendBlockFingerprint(
                        tr,
                        reference.BlockTableRecord,
                        SymbolBlockTransform.ChildToWorld(transform, reference.BlockTransform),
                        text,
                        visited,
                        depth + 1);
                    continue;
                }
                try
                {
                    // Entities with no valid extents throw here. The failure is swallowed and the
                    // entity then adds only its type name.
                    Extents3d extents = entity.GeometricExtents;
                    Point3d minPoint = extents.MinPoint.TransformBy(transform);
                    Point3d maxPoint = extents.MaxPoint.TransformBy(transform);
                    // Only X and Y are recorded, so a change made purely in Z leaves the
                    // fingerprint unchanged.
                    text.Append(':')
                        .Append(Round(minPoint.X)).Append(',').Append(Round(minPoint.Y)).Append(':')
                        .Append(Round(maxPoint.X)).Append(',').Append(Round(maxPoint.Y));
                }
                catch { }
            }
        }
        catch { }
        finally
        {
            // The block is removed again on exit, so the same block referenced twice side by side
            // is walked both times. Only true cycles are cut.
            visited.Remove(blockId);
        }
    }
    /// <summary>
    /// Rounds a coordinate value to six decimals using <see cref="MidpointRounding.AwayFromZero"/>.
    /// </summary>
    /// <param name="value">The raw coordinate value.</param>
    /// <returns>The rounded value.</returns>
    static double Round(double value) =>
        Math.Round(value, 6, MidpointRounding.AwayFromZero);
    /// <summary>Trims leading and trailing whitespace, returning an empty string for null or empty input.</summary>
    /// <param name="value">The input string, or <c>null</c>.</param>
    /// <returns>The trimmed string or <see cref="string.Empty"></see>.</returns>
    static string Clean(string? value) =>
        value?.Trim() ?? "";
}
