/*
 * Imports a tool palette export (XTP) XML file into palette and item configs, then copies the
 * icons they use into the project. Read parses each palette, classifies its tools, and matches
 * symbol tools to the given project symbols by Graphical Style and kind. It resolves icon
 * references against a dependency folder and collects warnings and errors rather than stopping on
 * them. Read rewrites icon src values to absolute paths inside each item's OriginalToolXml.
 * MaterializeAssets, called afterwards with that result, copies only rooted icon paths, so it
 * depends on that rewrite.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Plant3DPidPaletteBuilder.Models;

namespace Plant3DPidPaletteBuilder.Core;

/// <summary>
/// Issues holds per-item warnings and errors. HasMissingImages is true if any non-resource icon
/// reference failed to resolve, exist or pass the extension check.
/// </summary>
public sealed record XtpImportResult(
    string SourcePath,
    string DependencyFolder,
    IReadOnlyList<PaletteConfig> Palettes,
    IReadOnlyList<ValidationIssue> Issues,
    bool HasMissingImages);

public static class XtpPaletteImporter
{
    /// <summary>
    /// Also used as MaxCharactersInDocument, where it limits characters rather than bytes.
    /// </summary>
    private const long MaximumXmlSize = 16L * 1024 * 1024;
    private const long MaximumImageSize = 20L * 1024 * 1024;
    private const long MaximumAssetSize = 256L * 1024 * 1024;
    /// <summary>
    /// Compared case-insensitively against a tool's StockToolRef to tell asset and line tools from
    /// other tools.
    /// </summary>
    private const string AssetStockTool = "{538F8891-A6A2-4B9A-9906-8A131C5B93A8}";
    private const string LineStockTool = "{1F339E2A-599C-4A89-87F8-D376342FFB11}";

    public static XtpImportResult Read(string path, IReadOnlyCollection<PidSymbol> symbols, string? dependencyFolderOverride = null)
    {
        var fullPath = System.IO.Path.GetFullPath(path);
        // The file size is checked before any parsing, so an oversized file is rejected without
        // being read.
        if (new FileInfo(fullPath).Length > MaximumXmlSize) throw new InvalidDataException("The XTP file exceeds the 16 MB import limit.");
        // Prohibiting DTDs and clearing the resolver stops entity expansion and external fetches
        // while the file is parsed.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumXmlSize };
        using var reader = XmlReader.Create(fullPath, settings);
        var doc = XDocument.Load(reader);
        if (doc.Root?.Name != "ToolPaletteExport") throw new InvalidDataException("The file is not an AutoCAD ToolPaletteExport XTP file.");
        var xtpFolder = System.IO.Path.GetDirectoryName(fullPath)!;
        var dependentFolder = doc.Root.Element("DependentFilesPath")?.Value ?? "";
        // An override replaces DependentFilesPath entirely; an empty or missing DependentFilesPath
        // resolves to the XTP file's own folder.
        var dependencyFolder = System.IO.Path.GetFullPath(dependencyFolderOverride ?? System.IO.Path.Combine(xtpFolder, dependentFolder));
        var issues = new List<ValidationIssue>();
        var palettes = new List<PaletteConfig>();
        var missingImages = false;
        // One set covers palette IDs and tool IDs across the whole file, so a tool sharing a
        // palette's ID also counts as a duplicate.
        var ids = new HashSet<Guid>();

        foreach (var data in doc.Descendants("PaletteData"))
        {
            var source = data.Element("PaletteContent")?.Element("Palette");
            // PaletteData without a Palette element is skipped without any issue being recorded.
            if (source is null) continue;
            var name = source.Element("Properties")?.Element("ItemName")?.Value.Trim() ?? "";
            if (name.Length == 0) name = System.IO.Path.GetFileNameWithoutExtension(fullPath);
            // ReadId gives missing, malformed or empty IDs a fresh GUID, so those never trigger
            // the duplicate check.
            var palette = new PaletteConfig { Id = ReadId(source.Element("ItemID")?.Attribute("idValue")?.Value), Name = name, SourceXtpPath = fullPath };
            if (!ids.Add(palette.Id)) throw new InvalidDataException("The XTP file contains duplicate palette or tool IDs.");
            var byId = new Dictionary<Guid, PaletteItemConfig>();
            foreach (var rawTool in source.Element("Tools")?.Elements("Tool") ?? Enumerable.Empty<XElement>())
            {
                // Image src rewrites below change this copy, which later becomes OriginalToolXml,
                // and leave the loaded document untouched.
                var tool = new XElement(rawTool); // detached buffer-independent original
                var id = ReadId(tool.Element("ItemID")?.Attribute("idValue")?.Value);
                if (!ids.Add(id)) throw new InvalidDataException("The XTP file contains duplicate palette or tool IDs.");
                var toolType = tool.Element("ToolType")?.Value ?? "";
                var stock = tool.Element("StockToolRef")?.Attribute("idValue")?.Value ?? "";
                var style =
                    tool.Element("Data")?.Element("Asset")?.Element("StyleName")?.Attribute("Value")?.Value
                    ?? tool.Element("Data")?.Element("Line")?.Element("StyleName")?.Attribute("Value")?.Value
                    ?? "";
                var isAsset = stock.Equals(AssetStockTool, StringComparison.OrdinalIgnoreCase) || stock.Equals(LineStockTool, StringComparison.OrdinalIgnoreCase);
                // ToolType "3" is always a header and "4" always a command. "1" becomes a project
                // object only with an asset or line stock reference. Anything else, such as "1"
                // with another stock reference, is kept as a native tool.
                var kind = toolType == "3" ? PaletteEntryKind.Header : toolType == "4" ? PaletteEntryKind.Command : isAsset && toolType == "1" ? PaletteEntryKind.ProjectObject : PaletteEntryKind.NativeTool;
                // Only the line stock reference yields "Line"; every other tool, headers included,
                // gets "Asset".
                var item = new PaletteItemConfig { Id = id, EntryKind = kind, GraphicalStyle = style, Kind = stock.Equals(LineStockTool, StringComparison.OrdinalIgnoreCase) ? "Line" : "Asset" };
                // The name is chosen in this order: custom ItemName, style, block name, then a
                // fallback. A tool with no names falls back to "Imported tool " plus the first 8
                // hex digits of its ID.
                item.DisplayName = tool.Element("Properties")?.Element("ItemName")?.Value.Trim() is { Length: > 0 } customName
                    ? customName
                    : style.Length > 0
                        ? style
                        : tool.Element("Data")?.Element("Block")?.Element("BlockName")?.Value ?? (item.IsHeader ? "Untitled header" : "Imported tool " + id.ToString("N")[..8]);
                item.OriginalDisplayName = item.DisplayName;
                if (item.IsSymbol)
                {
                    // Exactly one match is required. With zero or several, the class, block and
                    // fingerprint stay unset and an error issue is recorded instead.
                    var matches = symbols.Where(s => s.StyleName.Equals(style, StringComparison.OrdinalIgnoreCase) && s.Kind.Equals(item.Kind, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (matches.Length == 1)
                    {
                        item.ClassName = matches[0].ClassName;
                        item.BlockName = matches[0].BlockName;
                        item.Fingerprint = matches[0].Fingerprint;
                    }
                    else
                    {
                        item.ImportIssue = matches.Length == 0 ? "Graphical Style is not present in the active project. Choose a project symbol." : "More than one project class has this Graphical Style. Choose a project symbol.";
                        issues.Add(new ValidationIssue(ValidationSeverity.Error, name, item.DisplayName, item.ImportIssue));
                    }
                }
                else if (item.IsNativeTool)
                    issues.Add(new ValidationIssue(ValidationSeverity.Warning, name, item.DisplayName, "Native tool preserved with its original command/block definition. Verify external dependencies and behavior in a test drawing."));

                var validImages = new List<XElement>();
                foreach (var image in tool.Element("Properties")?.Element("Images")?.Elements("Image") ?? Enumerable.Empty<XElement>())
                {
                    // Images with a resource attribute are not files, so they are neither resolved
                    // nor reported.
                    if (image.Attribute("resource") != null) continue;
                    var reference = image.Attribute("src")?.Value;
                    if (string.IsNullOrWhiteSpace(reference)) continue;
                    var resolved = ResolveImage(reference, dependencyFolder);
                    // The resolved path is written even when the file turns out missing or
                    // unsupported.
                    if (resolved is not null) image.SetAttributeValue("src", resolved);
                    if (resolved is null || !File.Exists(resolved) || !IsSupportedImage(resolved))
                    {
                        missingImages = true;
                        issues.Add(new ValidationIssue(ValidationSeverity.Warning, name, item.DisplayName, "Missing, unsupported or unsafe icon reference: " + reference));
                    }
                    else validImages.Add(image);
                }
                item.CustomLightIcon = BestImage(validImages, false);
                item.CustomDarkIcon = BestImage(validImages, true);
                // Any Image element counts here, including resource images and ones that failed to
                // resolve.
                item.PreserveImportedIcons = item.IsSymbol && (tool.Element("Properties")?.Element("Images")?.Elements("Image").Any() ?? false);
                item.OriginalToolXml = tool.ToString(SaveOptions.DisableFormatting);
                byId.Add(id, item);
            }

            var ordered = new HashSet<Guid>();
            // ToolOrder sets the order first. Tools it leaves out are appended afterwards in
            // dictionary enumeration order.
            foreach (var entry in data.Element("PaletteUI")?.Descendants("ToolOrder").Elements("Tool") ?? Enumerable.Empty<XElement>())
            {
                // A malformed GUID, an ID not among this palette's tools, or a repeat adds a
                // warning and no item.
                if (Guid.TryParse(entry.Attribute("ID")?.Value, out var id) && byId.TryGetValue(id, out var item) && ordered.Add(id)) palette.Items.Add(item);
                else issues.Add(new ValidationIssue(ValidationSeverity.Warning, name, "", "ToolOrder contains an invalid, missing or repeated tool reference."));
            }
            foreach (var item in byId) if (ordered.Add(item.Key)) palette.Items.Add(item.Value);
            palettes.Add(palette);
        }
        // A file whose PaletteData all lack a Palette element also ends up here.
        if (palettes.Count == 0) throw new InvalidDataException("The XTP file does not contain any palette definitions.");
        return new XtpImportResult(fullPath, dependencyFolder, palettes, issues, missingImages);
    }

    public static void MaterializeAssets(XtpImportResult result, string projectPath) => MaterializeAssets(result.Palettes, projectPath);

    /// <summary>
    /// Copies icons into a staging folder, moves it to a fresh GUID-named folder under "Imported
    /// Assets", and only then rewrites item paths. If anything throws before the move, items are
    /// unchanged and the staging copies are deleted.
    /// </summary>
    public static void MaterializeAssets(IReadOnlyList<PaletteConfig> palettes, string projectPath)
    {
        var root = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(BuilderConfigStore.ProjectConfigPath(projectPath))!, "Imported Assets");
        // Checks the folder and each of its ancestors for reparse points before creating anything.
        EnsureNoLinks(root);
        Directory.CreateDirectory(root);
        var staging = System.IO.Path.Combine(root, ".import-" + Guid.NewGuid().ToString("N"));
        var installId = Guid.NewGuid().ToString("N");
        var final = System.IO.Path.Combine(root, installId);
        Directory.CreateDirectory(staging);
        // Keys are source paths, compared case-insensitively, so an icon shared by several items
        // is copied once.
        var copied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var originalImageElements = new Dictionary<PaletteItemConfig, XElement>();
        long total = 0;
        try
        {
            foreach (var item in palettes.SelectMany(p => p.Items))
            {
                // A null OriginalToolXml parses as an empty Tool, so only the item's custom icons
                // are considered.
                using var textReader = new System.IO.StringReader(item.OriginalToolXml ?? "<Tool />");
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumXmlSize };
                using var reader = XmlReader.Create(textReader, settings);
                var doc = XElement.Load(reader);
                originalImageElements.Add(item, doc);
                var paths = doc.Descendants("Image").Where(e => e.Attribute("resource") is null).Select(e => e.Attribute("src")?.Value).Concat([item.CustomLightIcon, item.CustomDarkIcon])
                    .Where(p => !string.IsNullOrWhiteSpace(p)).Cast<string>();
                foreach (var source in paths)
                {
                    // Relative paths are skipped, so only references Read resolved to absolute
                    // paths qualify.
                    if (!Path.IsPathRooted(source) || !File.Exists(source) || !IsSupportedImage(source) || copied.ContainsKey(source)) continue;
                    EnsureNoLinks(source); // Never copy links/symlinks into the active project.
                    var length = new FileInfo(source).Length;
                    // The running total is updated before the check. With 20 MB icons, the
                    // thirteenth brings the total to 260 MB and throws.
                    total += length;
                    if (length > MaximumImageSize || total > MaximumAssetSize) throw new InvalidDataException("Imported icons exceed the asset size limit (20 MB per image, 256 MB total).");
                    // Names come from the copy count, e.g. i0.png then i1.jpg, with the extension
                    // lowercased.
                    var fileName = "i" + copied.Count + Path.GetExtension(source).ToLowerInvariant();
                    File.Copy(source, Path.Combine(staging, fileName));
                    // The recorded destination is under the final folder, which only becomes valid
                    // once the staging folder is moved.
                    copied.Add(source, Path.Combine(final, fileName));
                }
            }
            // The root is checked again just before the move.
            EnsureNoLinks(root);
            Directory.Move(staging, final);
            // Paths are rewritten only after the move has succeeded, so items never point into the
            // deleted staging folder.
            foreach (var pair in originalImageElements)
            {
                foreach (var image in pair.Value.Descendants("Image").Where(e => e.Attribute("resource") is null))
                    if (image.Attribute("src") is { } attr && copied.TryGetValue(attr.Value, out var destination)) attr.Value = destination;
                pair.Key.OriginalToolXml = pair.Value.ToString(SaveOptions.DisableFormatting);
                if (pair.Key.CustomLightIcon is { } light && copied.TryGetValue(light, out var lightDestination)) pair.Key.CustomLightIcon = lightDestination;
                if (pair.Key.CustomDarkIcon is { } dark && copied.TryGetValue(dark, out var darkDestination)) pair.Key.CustomDarkIcon = darkDestination;
            }
        }
        finally
        {
            // After a successful move the staging folder no longer exists; after a failure this
            // removes the partial copies.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private static Guid ReadId(string? value) => Guid.TryParse(value, out var id) && id != Guid.Empty ? id : Guid.NewGuid();

    /// <summary>
    /// IsDark must equal "true" (case-insensitive) for a dark icon; a missing attribute counts as
    /// light. The widest cx wins, with non-numeric widths treated as 0. Returns null when no image
    /// fits.
    /// </summary>
    private static string? BestImage(IEnumerable<XElement> images, bool dark) => images
        .Where(e => string.Equals(e.Attribute("IsDark")?.Value, "true", StringComparison.OrdinalIgnoreCase) == dark)
        .OrderByDescending(e => int.TryParse(e.Attribute("cx")?.Value, out var w) ? w : 0)
        .Select(e => e.Attribute("src")?.Value).FirstOrDefault();

    /// <summary>
    /// Rooted references are accepted as they are. Relative ones must stay inside the dependency
    /// folder: "../x.png" under C:\a\deps resolves to C:\a\x.png and throws, which aborts Read.
    /// Malformed paths return null instead.
    /// </summary>
    private static string? ResolveImage(string source, string dependencyFolder)
    {
        try
        {
            var full = Path.IsPathRooted(source) ? Path.GetFullPath(source) : Path.GetFullPath(Path.Combine(dependencyFolder, source));
            // Trimming trailing separators lets root plus one separator match exactly, so a
            // sibling such as C:\a\depsX is not accepted.
            var root = dependencyFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Path.IsPathRooted(source) && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("An icon reference leaves its dependency folder. Select the correct icon folder before importing: " + source);
            return full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private static bool IsSupportedImage(string path) => Path.GetExtension(path).Length > 0 && new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".ico" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Walks from the path up to its drive root, rejecting any existing entry marked as a reparse
    /// point. GetDirectoryName returns null at the root, which ends the loop.
    /// </summary>
    private static void EnsureNoLinks(string path)
    {
        var current = Path.GetFullPath(path);
        while (!string.IsNullOrWhiteSpace(current))
        {
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked folders/files cannot be used for imported palette assets: " + current);
            current = Path.GetDirectoryName(current);
        }
    }
}
