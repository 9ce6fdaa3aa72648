/*
 * Builds a tool-palette package in an output folder from a palette configuration and a set of
 * resolved symbols. Build validates the configuration, takes an exclusive lock file, and moves any
 * earlier package into a timestamped archive. It then runs BuildCore on a JSON deep copy and
 * copies the generated fields back to the caller's configuration only on success. BuildCore writes
 * the icons, one XTP and one native .atc per palette, the catalog, the configuration copy, an HTML
 * report and a README. If anything fails, partial output is moved aside and the archived package
 * is moved back.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Plant3DPidPaletteBuilder.Models;

namespace Plant3DPidPaletteBuilder.Core;

/// <summary>
/// Stateless apart from the injected renderer, so each Build call works only with its arguments and
/// the output folder.
/// </summary>
public sealed class PortablePaletteBuilder
{
    /// <summary>
    /// Written into every Revision and FileRevision attribute of the generated XML.
    /// </summary>
    private const string Revision = "25.1.1";
    private readonly IconRenderer _renderer;

    public PortablePaletteBuilder(IconRenderer renderer)
    {
        _renderer = renderer;
    }

    public BuildResult Build(
        BuilderConfig config,
        IReadOnlyDictionary<string, PidSymbol> symbols,
        string outputFolder,
        bool useAbsoluteImagePaths = false)
    {
        // Only an Error-severity issue stops the build, and only the first one is reported.
        // Warnings pass through and are listed again in the report by BuildCore.
        var error = PaletteValidator.Validate(config, symbols, outputFolder).FirstOrDefault(x => x.Severity == ValidationSeverity.Error);
        if (error is not null) throw new InvalidOperationException("Build stopped by validation: " + error.Message);

        // A serialize/deserialize round trip gives BuildCore a private deep copy to mutate. If the
        // build throws, the caller's configuration keeps its old fingerprints and statuses.
        var built = JsonSerializer.Deserialize<BuilderConfig>(JsonSerializer.Serialize(config))
            ?? throw new InvalidOperationException("Could not copy the palette configuration.");

        Directory.CreateDirectory(outputFolder);
        // FileShare.None makes a second concurrent build into the same folder fail here while this
        // handle is open. The handle is released when Build returns or throws. The lock file is
        // not in the artifact list, so it is never archived.
        using var buildLock = new FileStream(Path.Combine(outputFolder, ".garmevia-build.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        // The local timestamp orders archives, and the GUID keeps two builds started in the same
        // second from sharing an archive folder name.
        var buildId = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
        var previousArchive = Path.Combine(outputFolder, "Previous Builds", "Build-" + buildId);
        var failedArchive = Path.Combine(outputFolder, "Failed Builds", "Build-" + buildId);
        // Every path BuildCore creates at the top level of the output folder. A file or folder
        // missing from this list would be neither archived nor rolled back.
        var artifactNames = new[] { "Palettes", "AcTpCatalog.atc", "GarmeVia_PIDPalette.json", "GarmeVia_PIDPalette.json.bak", "PIDPaletteReport.html", "README.txt" };
        // Records only the artifacts that were actually moved, so rollback restores exactly those,
        // even when archiving fails halfway.
        var archived = new List<string>();
        var originalPublished = false;
        BuildResult result;

        try
        {
            // The archive folder is created only when at least one artifact exists. A first build
            // into an empty folder therefore leaves no empty "Previous Builds" entry.
            foreach (var artifactName in artifactNames)
            {
                var artifact = Path.Combine(outputFolder, artifactName);
                if (File.Exists(artifact) || Directory.Exists(artifact))
                {
                    Directory.CreateDirectory(previousArchive);
                    MoveArtifact(artifact, Path.Combine(previousArchive, artifactName));
                    archived.Add(artifactName);
                }
            }

            // From here on, files in the output folder belong to this build. A failure before this
            // point left nothing new to move aside.
            originalPublished = true;
            result = BuildCore(built, symbols, outputFolder, useAbsoluteImagePaths);
        }
        catch (Exception buildException)
        {
            var cleanupErrors = new List<Exception>();
            // New output is moved into the failed-build archive before the old one is restored.
            // Each Move throws if its destination exists, so restoring first would collide with
            // the new files.
            if (originalPublished)
            {
                foreach (var artifactName in artifactNames)
                {
                    var artifact = Path.Combine(outputFolder, artifactName);
                    if (!File.Exists(artifact) && !Directory.Exists(artifact)) continue;
                    try
                    {
                        Directory.CreateDirectory(failedArchive);
                        MoveArtifact(artifact, Path.Combine(failedArchive, artifactName));
                    }
                    catch (Exception ex) { cleanupErrors.Add(ex); }
                }
            }

            foreach (var artifactName in archived)
            {
                try { MoveArtifact(Path.Combine(previousArchive, artifactName), Path.Combine(outputFolder, artifactName)); }
                catch (Exception ex) { cleanupErrors.Add(ex); }
            }

            // The original build exception comes first in the aggregate. The message names the
            // previous-build archive so the old package can be recovered by hand.
            if (cleanupErrors.Count > 0)
                throw new AggregateException("Build failed and the previous package could not be fully restored. Preserved files: " + previousArchive, new[] { buildException }.Concat(cleanupErrors));
            // A bare rethrow keeps the original stack trace when rollback fully succeeded.
            throw;
        }

        config.Schema = built.Schema;
        config.SchemaVersion = built.SchemaVersion;
        config.Generated = built.Generated;
        config.GeneratedBy = built.GeneratedBy;
        // Items are paired by position across the flattened palettes. The copy has the same shape
        // as the original, so each pair refers to the same item.
        foreach (var pair in config.Palettes.SelectMany(p => p.Items)
                     .Zip(built.Palettes.SelectMany(p => p.Items), (original, generated) => (original, generated)))
        {
            pair.original.Fingerprint = pair.generated.Fingerprint;
            pair.original.BlockName = pair.generated.BlockName;
            pair.original.Kind = pair.generated.Kind;
            // Headers and separators keep their status. Only symbol items are marked Built,
            // matching BuildCore.
            if (pair.original.IsSymbol) pair.original.Status = "Built";
        }
        return result;
    }

    /// <summary>
    /// Directory.Move and File.Move both throw if the destination already exists, and callers rely
    /// on that not to overwrite anything.
    /// </summary>
    private static void MoveArtifact(string source, string destination)
    {
        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);
    }

    private BuildResult BuildCore(
        BuilderConfig config,
        IReadOnlyDictionary<string, PidSymbol> symbols,
        string outputFolder,
        bool useAbsoluteImagePaths)
    {
        // Validation runs again on the copy here only to collect the issues shown in the report.
        // Build has already rejected any errors.
        var validation = PaletteValidator.Validate(config, symbols, outputFolder);
        var palettesFolder = Path.Combine(outputFolder, "Palettes");
        Directory.CreateDirectory(palettesFolder);

        int symbolCount = 0;
        int paletteIndex = 0;
        var catalogItems = new XElement("Palettes");
        foreach (var palette in config.Palettes)
        {
            var fileBase = BuilderConfigStore.PortableName(palette.Name);
            // With absolute image paths, palette folders are named p0, p1 and so on to keep full
            // icon paths short. Otherwise the portable palette name is used. The .xtp file name
            // always uses the portable name.
            var paletteFolderName = useAbsoluteImagePaths ? "p" + paletteIndex.ToString() : fileBase;
            paletteIndex++;
            var paletteFolder = Path.Combine(palettesFolder, paletteFolderName);
            var imagesFolder = Path.Combine(paletteFolder, "Images");
            Directory.CreateDirectory(imagesFolder);

            var built = new List<BuiltItem>();
            foreach (var item in palette.Items)
            {
                if (!item.IsSymbol)
                {
                    built.Add(new BuiltItem(item, null, null));
                    continue;
                }
                // The indexer throws if the symbol key is absent. The exception reaches Build's
                // catch and triggers rollback.
                var symbol = symbols[item.Key];
                // The short stem uses the item's position in this palette, counting headers and
                // separators. For the list header, separator, symbol, the symbol gets "t2". The
                // other form uses the item GUID as 32 hex digits.
                var stem = useAbsoluteImagePaths ? "t" + built.Count : "t" + item.Id.ToString("N");
                // The 64-pixel light icon is checked because its name is the longest of the four
                // icon files. "Light" is longer than "Dark", and both sizes have two digits. The
                // check runs before any icon of this item is written.
                var longestIcon = Path.GetFullPath(Path.Combine(imagesFolder, stem + "_64_Light.png"));
                if (longestIcon.Length >= 260)
                    throw new InvalidOperationException("The native icon path is too long for Plant 3D. Use a shorter build destination or palette name.");
                WriteIcons(symbol, item, imagesFolder, stem);
                built.Add(new BuiltItem(item, symbol, stem));
                // These fields are set on the copy. Build copies them back to the caller's items
                // after the whole build succeeds.
                item.Fingerprint = symbol.Fingerprint;
                item.BlockName = symbol.BlockName;
                item.Kind = symbol.Kind;
                item.Status = "Built";
                symbolCount++;
            }

            var xtp = BuildXtp(config, palette, built, paletteFolderName);
            // BuildXtp writes image paths relative to DependentFilesPath. This option rewrites
            // them to full paths inside the XTP as well.
            if (useAbsoluteImagePaths)
            {
                foreach (var image in xtp.Descendants("Image").Where(e => e.Attribute("src") is not null))
                {
                    var source = image.Attribute("src")!;
                    source.Value = Path.GetFullPath(Path.Combine(paletteFolder, source.Value));
                }
            }
            xtp.Save(Path.Combine(palettesFolder, fileBase + ".xtp"));
            // The XElement copy constructor detaches the palette from the XTP tree, so the edits
            // below change only the native file.
            var contentPalette = new XElement(xtp.Descendants("PaletteContent").Single().Element("Palette")!);
            contentPalette.SetAttributeValue("FileRevision", Revision);
            // Native .atc palettes always get full icon paths. If the XTP pass already made a path
            // absolute, Path.Combine returns the rooted second argument unchanged, so a second
            // rewrite has no effect.
            foreach (var image in contentPalette.Descendants("Image").Where(e => e.Attribute("src") is not null))
            {
                var source = image.Attribute("src")!;
                source.Value = Path.GetFullPath(Path.Combine(paletteFolder, source.Value));
            }
            // Named by palette GUID, so renaming a palette keeps the same native file name, and
            // two palettes with similar names cannot collide.
            var nativeFile = "Palette_" + palette.Id.ToString("N") + ".atc";
            new XDocument(new XDeclaration("1.0", "utf-8", null), contentPalette)
                .Save(Path.Combine(palettesFolder, nativeFile));
            catalogItems.Add(new XElement("Palette",
                new XAttribute("Revision", Revision), new XAttribute("option", "0"),
                new XElement("ItemID", new XAttribute("idValue", Braced(palette.Id))),
                new XElement("Url", new XAttribute("href", "Palettes\\" + nativeFile)),
                new XElement("Properties", new XElement("ItemName", palette.Name),
                    new XElement("Images", new XAttribute("option", "0"))),
                new XElement("Source")));
        }

        // Reuses the per-palette entries collected above, in configuration order, under a catalog
        // whose ID is derived from the palette group name.
        var catalog = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement("Catalog",
                new XAttribute("FileRevision", Revision), new XAttribute("Revision", Revision), new XAttribute("option", "0"),
                new XElement("ItemID", new XAttribute("idValue", Braced(CatalogId(config)))),
                new XElement("Properties", new XElement("ItemName", config.PaletteGroup), new XElement("Images", new XAttribute("option", "0"))),
                new XElement("CustomData", new XElement("Translation", new XAttribute("status", "1"))),
                new XElement("Source"), new XElement("Tools"), catalogItems,
                new XElement("Packages"), new XElement("Categories"), new XElement("StockTools"), new XElement("Catalogs")));
        catalog.Save(Path.Combine(outputFolder, "AcTpCatalog.atc"));

        // Set before saving so the JSON copy, the report and the README all show the same time and
        // user.
        config.Generated = DateTimeOffset.Now;
        config.GeneratedBy = Environment.UserName;
        BuilderConfigStore.Save(config, Path.Combine(outputFolder, "GarmeVia_PIDPalette.json"));
        var report = Path.Combine(outputFolder, "PIDPaletteReport.html");
        File.WriteAllText(report, BuildReport(config, symbols, validation), new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(outputFolder, "README.txt"), BuildReadme(config), new UTF8Encoding(true));
        // The palette count includes palettes that have no symbols. The symbol count excludes
        // headers and separators.
        return new BuildResult(outputFolder, config.Palettes.Count, symbolCount, report);
    }

    /// <summary>
    /// Renders both sizes and themes even when custom icons are set, because a missing custom file
    /// falls back to the rendered image.
    /// </summary>
    private void WriteIcons(PidSymbol symbol, PaletteItemConfig item, string imagesFolder, string stem)
    {
        var (light64, dark64) = _renderer.Render(symbol, 64);
        var (light32, dark32) = _renderer.Render(symbol, 32);
        foreach (var (size, theme, customIcon, rendered) in new[]
                 {
            (64, "Light", item.CustomLightIcon, light64),
            (64, "Dark", item.CustomDarkIcon, dark64),
            (32, "Light", item.CustomLightIcon, light32),
            (32, "Dark", item.CustomDarkIcon, dark32)
        })
        {
            // A custom icon is used only when its path is non-blank and the file exists. Otherwise
            // the rendered image is used without any warning. The same custom light or dark file
            // serves both sizes, loaded at the requested size.
            var icon = !string.IsNullOrWhiteSpace(customIcon) && File.Exists(customIcon)
                ? IconRenderer.LoadPortableImage(customIcon, size)
                : rendered;
            // This file name pattern must match ImageElement, or the palette references images
            // that do not exist.
            IconRenderer.SavePng(icon, Path.Combine(imagesFolder, $"{stem}_{size}_{theme}.png"));
        }
    }

    /// <summary>
    /// Builds one palette export document. dependentName is the folder that relative image paths
    /// resolve against. Header items become tool type 3, separators type 4, and symbols type 1 with
    /// their stock reference and data.
    /// </summary>
    private static XDocument BuildXtp(BuilderConfig config, PaletteConfig palette, IReadOnlyList<BuiltItem> items, string dependentName)
    {
        var paletteId = Braced(palette.Id);
        var tools = new XElement("Tools");
        foreach (var built in items)
        {
            var item = built.Item;
            var toolId = Braced(item.Id);
            if (item.IsHeader)
            {
                tools.Add(DecorativeTool(item, toolId, 3, includeName: true));
                continue;
            }
            if (item.IsSeparator)
            {
                tools.Add(DecorativeTool(item, toolId, 4, includeName: false));
                continue;
            }

            // Non-decorative items are always symbols, so Symbol and Stem were set by BuildCore.
            var symbol = built.Symbol;
            var images = new XElement("Images",
                new XAttribute("option", "0"),
                ImageElement(built.Stem, 32, "Light", false), ImageElement(built.Stem, 32, "Dark", true),
                ImageElement(built.Stem, 64, "Light", false), ImageElement(built.Stem, 64, "Dark", true));
            tools.Add(new XElement("Tool",
                new XAttribute("Revision", Revision), new XAttribute("option", "0"),
                new XElement("ItemID", new XAttribute("idValue", toolId)),
                new XElement("Properties", new XElement("ItemName", item.DisplayName), images,
                    new XElement("Time", new XAttribute("createdUniversalDateTime", DateTime.UtcNow.ToString("s")),
                        new XAttribute("modifiedUniversalDateTime", DateTime.UtcNow.ToString("s")))),
                new XElement("ToolType", "1"),
                NativeSymbolToolDefinition.StockReference(symbol),
                NativeSymbolToolDefinition.Data(symbol)));
        }

        // The order lists every item, decorative ones included, in configuration order. This order
        // controls how the tools are laid out in the palette.
        var toolOrder = new XElement("ToolOrder",
            items.Select(x => new XElement("Tool", new XAttribute("ID", Braced(x.Item.Id)))));
        var contentPalette = new XElement("Palette", new XAttribute("Revision", Revision), new XAttribute("option", "0"),
            new XElement("ItemID", new XAttribute("idValue", paletteId)),
            new XElement("Properties", new XElement("ItemName", palette.Name), new XElement("Images", new XAttribute("option", "0"))),
            new XElement("CustomData", new XElement("Translation", new XAttribute("status", "1"))),
            tools);
        var palettePane = new XElement("PaletteUI",
            new XElement("CAdUiPalette", new XAttribute("PaletteStyle", "1")),
            new XElement("CAcTcUiToolPalette", new XElement("CatalogView", new XAttribute("ID", paletteId),
                new XElement("ToolSource", new XElement("Palette", new XAttribute("ID", paletteId), palette.Name)),
                new XElement("Image", new XAttribute("SizeCX", "32"), new XAttribute("SizeCY", "32")),
                new XElement("Style", "493570"), toolOrder)));
        var paletteSet = new XElement("PaletteSetData",
            new XElement("PaletteSetContent", new XElement("Palettes", new XElement("PaletteData", new XElement("PaletteContent", contentPalette), palettePane))),
            new XElement("PaletteSetUI",
                new XElement("CAdUiDockControlBar", new XAttribute("Orientation", "59421"), new XAttribute("AllowDocking", "1"),
                    new XElement("FloatInfo", new XAttribute("Left", "100"), new XAttribute("Top", "100"), new XAttribute("Width", "260"), new XAttribute("Height", "620")),
                    new XElement("DockInfo", new XAttribute("Left", "0"), new XAttribute("Top", "0"), new XAttribute("Width", "260"), new XAttribute("Height", "620"), new XAttribute("MRUDockID", "59421"))),
                new XElement("CAdUiPaletteSet", new XAttribute("ActivePaletteIndex", "0"), new XAttribute("TitleBarLocation", "1"),
                    new XAttribute("AutoRollup", "0"), new XAttribute("Name", config.PaletteGroup),
                    new XAttribute("Style", "4222"), new XAttribute("Opacity", "100"), new XAttribute("RolloverOpacity", "100"), new XAttribute("Visible", "1"))));
        return new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement("ToolPaletteExport", new XElement("DependentFilesPath", dependentName), new XElement("PaletteSets", paletteSet)));
    }

    /// <summary>
    /// Separators are written without an ItemName, while headers carry their display name. Both get
    /// empty StockToolRef and Data elements because they have no symbol behind them.
    /// </summary>
    private static XElement DecorativeTool(PaletteItemConfig item, string id, int toolType, bool includeName)
    {
        var properties = new XElement("Properties");
        if (includeName) properties.Add(new XElement("ItemName", item.DisplayName));
        properties.Add(new XElement("Images", new XAttribute("option", "0")));
        // The "s" format gives a sortable ISO timestamp without a zone marker. The value is UTC
        // from DateTime.UtcNow.
        properties.Add(new XElement("Time", new XAttribute("createdUniversalDateTime", DateTime.UtcNow.ToString("s")),
            new XAttribute("modifiedUniversalDateTime", DateTime.UtcNow.ToString("s"))));
        return new XElement("Tool", new XAttribute("Revision", Revision), new XAttribute("option", "0"),
            new XElement("ItemID", new XAttribute("idValue", id)), properties,
            new XElement("ToolType", toolType),
            new XElement("StockToolRef"), new XElement("Data"));
    }

    /// <summary>
    /// dark marks the dark-theme variant. The src path is relative to the palette's dependent-files
    /// folder.
    /// </summary>
    private static XElement ImageElement(string stem, int size, string theme, bool dark) => new("Image",
        new XAttribute("cx", size), new XAttribute("cy", size), new XAttribute("IsDark", dark ? "true" : "false"),
        new XAttribute("src", $"Images\\{stem}_{size}_{theme}.png"));

    /// <summary>
    /// Every configuration value passes through H, so markup in names or messages is shown as text
    /// rather than interpreted.
    /// </summary>
    private static string BuildReport(BuilderConfig config, IReadOnlyDictionary<string, PidSymbol> symbols, IReadOnlyList<ValidationIssue> validation)
    {
        var rows = new StringBuilder();
        foreach (var palette in config.Palettes)
            foreach (var item in palette.Items)
            {
                if (item.IsHeader)
                    rows.Append("<tr><td>").Append(H(palette.Name)).Append("</td><td colspan='5'><strong>Header: ").Append(H(item.DisplayName)).AppendLine("</strong></td></tr>");
                else if (item.IsSeparator)
                    rows.Append("<tr><td>").Append(H(palette.Name)).Append("</td><td colspan='5'><hr></td></tr>");
                else
                {
                    // Unlike BuildCore, a missing symbol does not throw here. The row falls back
                    // to the item's stored block name and a "Missing" status.
                    symbols.TryGetValue(item.Key, out var symbol);
                    rows.Append("<tr><td>").Append(H(palette.Name)).Append("</td><td>").Append(H(item.DisplayName))
                        .Append("</td><td>").Append(H(item.ClassName)).Append("</td><td>").Append(H(item.GraphicalStyle))
                        .Append("</td><td>").Append(H(symbol?.BlockName ?? item.BlockName))
                        .Append("</td><td>").Append(H(symbol?.Status ?? "Missing")).AppendLine("</td></tr>");
                }
            }
        // The lowercased severity becomes the CSS class that the .error and .warning styles below
        // match.
        var issues = string.Join("", validation.Select(x => $"<li class='{x.Severity.ToString().ToLowerInvariant()}'>{H(x.SeverityText)}: {H(x.Message)}</li>"));
        var html = new StringBuilder();
        html.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(H(config.PaletteGroup)).AppendLine(" report</title>")
            .AppendLine("<style>body{font:14px Segoe UI,Arial;margin:32px;color:#20242a}table{border-collapse:collapse;width:100%}th,td{padding:8px;border-bottom:1px solid #ddd;text-align:left}th{background:#eef2f5}.error{color:#b3261e}.warning{color:#8a5700}</style></head>")
            .Append("<body><h1>").Append(H(config.PaletteGroup)).Append("</h1><p>Version ").Append(H(config.PaletteVersion)).Append(" · ").Append(H(config.Generated.ToString("u")))
            .Append(" · ").Append(H(config.GeneratedBy)).Append(" · Project ").Append(H(config.ProjectName)).AppendLine("</p>")
            .Append("<h2>Content</h2><table><thead><tr><th>Palette</th><th>Symbol</th><th>P&amp;ID Class</th><th>Graphical Style</th><th>Block</th><th>Status</th></tr></thead><tbody>")
            .Append(rows).AppendLine("</tbody></table>")
            .Append("<h2>Validation</h2><ul>").Append(issues).AppendLine("</ul></body></html>");
        return html.ToString();
    }

    private static string BuildReadme(BuilderConfig config)
    {
        var readme = new StringBuilder();
        readme.AppendLine("GarmeVia P&ID Tool Palette package").AppendLine();
        readme.Append("Palette group: ").AppendLine(config.PaletteGroup);
        readme.Append("Version: ").AppendLine(config.PaletteVersion);
        readme.Append("Generated: ").AppendLine(config.Generated.ToString("u"));
        readme.Append("Generated by: ").AppendLine(config.GeneratedBy);
        readme.Append("Project: ").AppendLine(config.ProjectName).AppendLine();
        readme.AppendLine("INSTALL");
        readme.AppendLine("For automatic loading, publish from PaletteBuilder to the configured GarmeVia Shared Location.");
        readme.AppendLine("AcTpCatalog.atc and Palettes/*.atc form the native Tool Palettes File Location.");
        readme.AppendLine("The native icons use full paths; use Publish to move/rebase a local build.");
        readme.AppendLine("The XTP files below remain available for portable manual import:");
        readme.AppendLine("1. Keep this complete folder together on a local or shared network location.");
        readme.AppendLine("2. In AutoCAD Plant 3D, open Tool Palettes (Ctrl+3).");
        readme.AppendLine("3. Right-click a palette tab and choose Import.");
        readme.AppendLine("4. Import the .xtp files from the Palettes folder in the intended order.").AppendLine();
        readme.AppendLine("The generated palettes contain standard Plant 3D P&ID tools. GarmeVia is not required on end-user computers.");
        readme.AppendLine("The target Plant 3D project must contain the referenced Graphical Styles.");
        return readme.ToString();
    }

    /// <summary>
    /// Null becomes an empty cell instead of throwing.
    /// </summary>
    private static string H(string? value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// Deterministic, so rebuilding a package with the same group name keeps the same catalog ID.
    /// The Guid constructor needs exactly 16 bytes, so the first half of the 32-byte SHA-256 digest
    /// is taken.
    /// </summary>
    private static Guid CatalogId(BuilderConfig config)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("GarmeVia.PIDPalette:" + config.PaletteGroup));
        return new Guid(hash.Take(16).ToArray());
    }

    /// <summary>
    /// Produces the uppercase braced form, for example {3F2504E0-4F89-11D3-9A0C-0305E82C3301}, used
    /// in every ItemID and ToolOrder reference.
    /// </summary>
    private static string Braced(Guid value) => "{" + value.ToString().ToUpperInvariant() + "}";

    private static string ShortHash(string value)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "")[..8];
    }

    /// <summary>
    /// Symbol and Stem are null for headers and separators. BuildXtp reads them only after ruling
    /// out those two kinds.
    /// </summary>
    private sealed record BuiltItem(PaletteItemConfig Item, PidSymbol? Symbol, string? Stem);
}
