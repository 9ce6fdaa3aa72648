/*
 * Publishes a built tool palette workspace into a ToolPalettes folder under a shared location. It
 * validates the workspace, stages a rewritten copy in a uniquely named sibling folder and
 * validates that copy. It then moves any existing ToolPalettes folder into a timestamped backup
 * and moves the staging folder into its place. Paths taken from the catalog and palettes go
 * through ResolveInside and RejectReparsePoint, so nothing is read or written outside its root or
 * through a link. Each published folder gets a manifest naming this publisher, which both the
 * ownership check and backup pruning require.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Xml.Linq;

namespace Plant3DPidPaletteBuilder.Core;

/// <summary>
/// BackupFolder is null when no ToolPalettes folder existed before publishing. CleanupWarning
/// carries an exception message when pruning old backups failed after the publish itself succeeded.
/// </summary>
public sealed record PublishResult(string PublishFolder, string BackupFolder, string Version, int PaletteCount,
    int ItemCount, string? CleanupWarning = null);

public sealed class SharedPalettePublisher
{
    public const string ManifestFileName = "palette-manifest.json";
    /// <summary>
    /// Only backups whose manifest names this publisher are counted. The backup just created is
    /// sorted first, so it is always among those kept.
    /// </summary>
    public const int RetainedBackupCount = 5;
    /// <summary>
    /// Compared exactly against the manifest's publisher value before an existing ToolPalettes
    /// folder may be replaced or a backup deleted.
    /// </summary>
    private const string Publisher = "GarmeVia PaletteBuilder";

    /// <summary>
    /// Runs after the old folder has moved to backup and before promotion, so an exception thrown
    /// here goes through the restore path.
    /// </summary>
    internal Action? BeforePromotion { get; set; }

    public PublishResult Publish(string builtFolder, string sharedLocation)
    {
        if (string.IsNullOrWhiteSpace(sharedLocation)) throw new InvalidOperationException(
            "No Shared Location has been configured. Configure a Shared Location in GarmeVia Settings before publishing Tool Palettes.");
        var shared=Path.GetFullPath(sharedLocation);
        if(!Directory.Exists(shared))throw new DirectoryNotFoundException("The configured Shared Location is unavailable: "+shared);
        var workspace=Path.GetFullPath(builtFolder);
        var target=Path.Combine(shared,"ToolPalettes");
        // Rejects either folder being the other or lying beneath it, e.g. workspace
        // C:\S\ToolPalettes\x against target C:\S\ToolPalettes.
        if(IsBelow(workspace,target)||IsBelow(target,workspace))throw new InvalidOperationException("Build and publish folders must be separate.");
        Validate(workspace);
        // The lock sits beside ToolPalettes rather than inside it, so it is untouched by the
        // folder moves. FileShare.None makes a second publish on the same share fail here with an
        // IOException.
        using var publishLock=new FileStream(Path.Combine(shared,"ToolPalettes.__publish.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        RejectReparsePoint(target);
        ValidateDestinationOwnership(target);
        // Staging is a sibling of the target in the same directory, so promotion is a rename
        // within one volume.
        var incoming=Path.Combine(shared,"ToolPalettes.__publish_"+Guid.NewGuid().ToString("N"));
        string? previous=null;var movedPrevious=false;
        // The finally block deletes staging only if it still exists under its own name, which
        // after a successful promotion it no longer does.
        try{
            Directory.CreateDirectory(incoming);
            var config=BuilderConfigStore.Load(Path.Combine(workspace,"GarmeVia_PIDPalette.json"));
            var catalog=XDocument.Load(Path.Combine(workspace,"AcTpCatalog.atc"));
            var itemCount=0;
            foreach(var row in catalog.Root!.Element("Palettes")!.Elements("Palette")){
                var href=row.Element("Url")!.Attribute("href")!.Value;
                var sourcePalette=ResolveInside(workspace,href);RejectReparsePoint(sourcePalette);
                // Only ToolType 1 tools are counted as items; types 3 and 4 are copied but not
                // counted.
                var palette=XDocument.Load(sourcePalette);itemCount+=palette.Root!.Element("Tools")!.Elements("Tool").Count(x=>(string?)x.Element("ToolType")=="1");
                // Each image is copied to the same relative path under staging, and its src is
                // rewritten to the absolute path it will have after promotion. E.g. workspace C:\W
                // with src icons\a.png gives rel icons\a.png, which is copied to
                // staging\icons\a.png and recorded as C:\S\ToolPalettes\icons\a.png.
                foreach(var image in palette.Descendants("Image")){ var sourceImage=ResolveInside(workspace,image.Attribute("src")!.Value);RejectReparsePoint(sourceImage);var rel=sourceImage[(workspace.TrimEnd(Path.DirectorySeparatorChar).Length+1)..];var dest=ResolveInside(incoming,rel);Directory.CreateDirectory(Path.GetDirectoryName(dest)!);File.Copy(sourceImage,dest,true);image.SetAttributeValue("src",ResolveInside(target,rel)); }
                var destination=ResolveInside(incoming,href);Directory.CreateDirectory(Path.GetDirectoryName(destination)!);palette.Save(destination);
            }
            // The catalog is saved as loaded, so its palette hrefs stay relative to the promoted
            // folder.
            catalog.Save(Path.Combine(incoming,"AcTpCatalog.atc"));
            var catalogSource=ResolveInside(workspace,"GarmeVia_PIDPalette.json");RejectReparsePoint(catalogSource);File.Copy(catalogSource,Path.Combine(incoming,"GarmeVia_PIDPalette.json"));
            var paletteCount=catalog.Root.Element("Palettes")!.Elements("Palette").Count();
            File.WriteAllText(Path.Combine(incoming,ManifestFileName),JsonSerializer.Serialize(new{schemaVersion=1,publisher=Publisher,version=config.PaletteVersion,published=DateTimeOffset.UtcNow,user=Environment.UserName,paletteCount,itemCount},new JsonSerializerOptions{WriteIndented=true}));
            // Icon src values now point under the target, so they are resolved against target
            // while the files are read from staging. Ownership is rechecked immediately before the
            // target is moved.
            Validate(incoming,target);ValidateDestinationOwnership(target);
            if(Directory.Exists(target)){
                var backups=Path.Combine(shared,"ToolPalettes_Backup");
                RejectReparsePoint(backups);Directory.CreateDirectory(backups);
                // A 15-character UTC timestamp, a hyphen and 8 hex digits of a new GUID make 24
                // characters, exactly the shape CleanupBackups accepts.
                previous=Path.Combine(backups,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]);
                // movedPrevious is set only after the move succeeds, so the catch block restores
                // only a folder that was actually moved.
                Directory.Move(target,previous);movedPrevious=true;
            }
            BeforePromotion?.Invoke();
            Directory.Move(incoming,target);
            // Runs only after promotion, and it returns failures as a message instead of throwing,
            // so a pruning error cannot trigger a restore.
            var cleanupWarning=CleanupBackups(shared,previous);
            return new(target,previous,config.PaletteVersion,paletteCount,itemCount,cleanupWarning);
        }catch(Exception ex){
            // If restoring fails, the AggregateException carries both errors and the backup path.
            // Otherwise the original exception is rethrown.
            if(movedPrevious&&previous!=null){
                try{Directory.Move(previous,target);}
                catch(Exception restoreEx){throw new AggregateException("Publication failed and the previous version could not be restored. The complete previous version is preserved at "+previous,ex,restoreEx);}
            }
            throw;
        }finally{if(Directory.Exists(incoming))try{Directory.Delete(incoming,true);}catch{}}
    }
    /// <summary>
    /// Returns null when pruning completes or there is nothing to prune; any exception ends the
    /// pass and its message is returned.
    /// </summary>
    private static string? CleanupBackups(string shared,string? newestBackup)
    {
        try{
            var backups=Path.Combine(shared,"ToolPalettes_Backup");
            if(!Directory.Exists(backups))return null;
            RejectReparsePoint(backups);
            var owned=new List<(string Path,DateTimeOffset Published)>();
            foreach(var folder in Directory.GetDirectories(backups)){
                var name=Path.GetFileName(folder);
                // Only folders named as Publish names backups are considered: 24 characters, a
                // parseable timestamp in the first 15, a hyphen at index 15 and hex in the last 8.
                // Other folders are left alone.
                if(name.Length!=24||name[15]!='-'||!DateTime.TryParseExact(name[..15],"yyyyMMdd-HHmmss",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)||name[16..].Any(c=>!Uri.IsHexDigit(c)))continue;
                RejectReparsePoint(folder);
                var manifest=Path.Combine(folder,ManifestFileName);if(!File.Exists(manifest))continue;RejectReparsePoint(manifest);
                using var doc=JsonDocument.Parse(File.ReadAllText(manifest));
                if(!doc.RootElement.TryGetProperty("publisher",out var publisher)||publisher.GetString()!=Publisher)continue;
                if(!doc.RootElement.TryGetProperty("published",out var publishedAt)||!publishedAt.TryGetDateTimeOffset(out var published))continue;
                owned.Add((folder,published));
            }
            // Order is the backup just made, then newer published times, then names descending as
            // a tie-break. Entries after the first RetainedBackupCount are deleted.
            foreach(var remove in owned.OrderByDescending(x=>string.Equals(x.Path,newestBackup,StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(x=>x.Published).ThenByDescending(x=>Path.GetFileName(x.Path),StringComparer.Ordinal).Skip(RetainedBackupCount)){
                // A link anywhere in the tree throws before deletion, which stops the loop and
                // leaves the later backups in place.
                RejectTreeLinks(remove.Path);
                Directory.Delete(remove.Path,true);
            }
            return null;
        }catch(Exception ex){return ex.Message;}
    }
    /// <summary>
    /// Recurses through every file and subfolder; each check also walks that path's ancestors.
    /// </summary>
    private static void RejectTreeLinks(string folder)
    {
        RejectReparsePoint(folder);
        foreach(var file in Directory.GetFiles(folder))RejectReparsePoint(file);
        foreach(var child in Directory.GetDirectories(folder))RejectTreeLinks(child);
    }
    private static void ValidateDestinationOwnership(string target)
    {
        // A missing or empty target needs no manifest. A non-empty one must hold a manifest whose
        // publisher matches, and a manifest that is not valid JSON throws from Parse.
        if(!Directory.Exists(target)||!Directory.EnumerateFileSystemEntries(target).Any())return;
        var ownership=Path.Combine(target,ManifestFileName);
        if(!File.Exists(ownership))throw new InvalidOperationException("The existing ToolPalettes folder contains files but has no valid GarmeVia ownership manifest. Move the folder aside before publishing, or use an empty folder.");
        using var document=JsonDocument.Parse(File.ReadAllText(ownership));
        if(!document.RootElement.TryGetProperty("publisher",out var publisher)||publisher.GetString()!=Publisher)
            throw new InvalidOperationException("The existing ToolPalettes folder contains files but has no valid GarmeVia ownership manifest. Move the folder aside before publishing, or use an empty folder.");
    }
    /// <summary>
    /// imageRoot lets icon src values be absolute paths under another root while the icon files are
    /// read from folder. With no imageRoot, both roots are folder.
    /// </summary>
    public static void Validate(string folder,string? imageRoot=null)
    {
        var root=Path.GetFullPath(folder);var iconRoot=Path.GetFullPath(imageRoot??folder);
        var catalog=XDocument.Load(Path.Combine(root,"AcTpCatalog.atc")).Root??throw new InvalidDataException("The tool palette catalog is empty.");
        if(catalog.Name!="Catalog")throw new InvalidDataException("Invalid native tool palette catalog.");
        var rows=catalog.Element("Palettes")?.Elements("Palette").ToArray()??Array.Empty<XElement>();
        if(rows.Length==0)throw new InvalidDataException("The catalog contains no palettes.");
        // The catalog's own ID enters the shared set first, so no palette or tool may reuse it,
        // and no two palettes or tools may share one.
        var identifiers=new HashSet<Guid>();CheckId(catalog,identifiers);
        foreach(var row in rows){
            var id=CheckId(row,identifiers);
            var path=ResolveInside(root,row.Element("Url")?.Attribute("href")?.Value??"");RejectReparsePoint(path);
            var palette=XDocument.Load(path).Root??throw new InvalidDataException("Empty palette.");
            // The palette file's ItemID must equal the ID on its catalog row.
            if(palette.Name!="Palette"||ReadId(palette)!=id)throw new InvalidDataException("Catalog and palette IDs do not match.");
            foreach(var tool in palette.Element("Tools")?.Elements("Tool")??Array.Empty<XElement>()){
                CheckId(tool,identifiers);var kind=(string?)tool.Element("ToolType");
                if(kind!="1"&&kind!="3"&&kind!="4")throw new InvalidDataException("Unsupported native tool type.");
                if(kind=="1"){
                    if(!Guid.TryParse((string?)tool.Element("StockToolRef")?.Attribute("idValue"),out _)||string.IsNullOrWhiteSpace((string?)tool.Element("Data")?.Element("Asset")?.Element("StyleName")?.Attribute("Value")))throw new InvalidDataException("A P&ID tool has no stock tool or Graphical Style.");
                    // A ToolType 1 tool needs exactly four Image elements anywhere beneath it.
                    var images=tool.Descendants("Image").ToArray();if(images.Length!=4)throw new InvalidDataException("A P&ID tool is missing icons.");
                    foreach(var image in images){
                        var iconPath=ResolveInside(iconRoot,(string?)image.Attribute("src")??"");
                        // The length is checked on the absolute path under iconRoot, which for a
                        // staged folder is the final published path.
                        if(iconPath.Length>=260)throw new InvalidDataException("The published icon path exceeds the native Plant 3D image loader limit. Use a shorter Shared Location or palette name: "+iconPath);
                        // Maps the icon back to a relative path to find the file under root. E.g.
                        // iconRoot C:\S\ToolPalettes with src C:\S\ToolPalettes\icons\a.png gives
                        // icons\a.png, read from root\icons\a.png.
                        var iconReference=iconPath[(iconRoot.TrimEnd(Path.DirectorySeparatorChar).Length+1)..];
                        var source=ResolveInside(root,iconReference);RejectReparsePoint(source);
                        using var stream=File.OpenRead(source);var signature=new byte[8];
                        // The first 8 bytes must be the standard PNG file signature.
                        if(stream.Read(signature,0,8)!=8||!signature.SequenceEqual(new byte[] {137,80,78,71,13,10,26,10}))throw new InvalidDataException("Invalid PNG icon: "+source);
                        // The stream is rewound for a full decode; OnLoad decodes before the
                        // stream is disposed. Exactly one frame with positive width and height is
                        // required.
                        stream.Position=0;var decoder=new System.Windows.Media.Imaging.PngBitmapDecoder(stream,System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        if(decoder.Frames.Count!=1||decoder.Frames[0].PixelWidth<=0||decoder.Frames[0].PixelHeight<=0)throw new InvalidDataException("Invalid PNG icon: "+source);
                    }
                }
            }
        }
    }
    private static Guid ReadId(XElement element)
    {
        // Guid.Empty is rejected along with unparseable or missing ItemID values.
        if(!Guid.TryParse((string?)element.Element("ItemID")?.Attribute("idValue"),out var id)||id==Guid.Empty)throw new InvalidDataException("Invalid native catalog/tool ID.");
        return id;
    }
    private static Guid CheckId(XElement element,HashSet<Guid> ids){var id=ReadId(element);if(!ids.Add(id))throw new InvalidDataException("Duplicate native catalog/tool ID.");return id;}
    /// <summary>
    /// Appending the separator keeps C:\S\Tool from counting as a parent of C:\S\ToolPalettes. The
    /// comparison ignores case.
    /// </summary>
    private static bool IsBelow(string path,string root)=>path.Equals(root,StringComparison.OrdinalIgnoreCase)||path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Path.Combine lets an absolute reference replace root, so the rewritten absolute src values
    /// pass only when they lie under root. ".." segments are normalised before the check, and the
    /// root itself is rejected.
    /// </summary>
    private static string ResolveInside(string root,string reference)
    {
        if(string.IsNullOrWhiteSpace(reference))throw new InvalidDataException("Missing native asset reference.");
        var full=Path.GetFullPath(Path.Combine(root,reference));
        if(!IsBelow(full,root)||full.Equals(root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Native asset reference leaves the package: "+reference);
        return full;
    }
    /// <summary>
    /// Checks the path and every ancestor up to the drive root. Entries that do not yet exist are
    /// skipped, so it can run before a folder is created.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        for(string? current=path;current!=null;current=Path.GetDirectoryName(current))
            if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Tool palette publication does not follow symbolic links or junctions: "+current);
    }
}
