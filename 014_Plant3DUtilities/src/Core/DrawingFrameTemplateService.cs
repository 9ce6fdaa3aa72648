/*
 * Finds a shared admin folder through a per-user JSON pointer file, reads user and shared settings
 * as JSON, and lists the DWG drawing-frame templates stored under that shared root for P&ID or
 * Ortho drawings. GetSharedCatalog checks the shared root, the config file, the configured block
 * names and the template folder in turn, and reports the first failure as an Error string instead
 * of throwing. Apply loads the chosen template into a side database and confirms that every
 * configured block exists in both the template and the active drawing. Only then does it redefine
 * each block, sync attributes on its references and commit both transactions.
 */
using System.IO;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DUtilities.Core;

public sealed record DrawingFrameTemplateChoice(
    string DisplayName,
    string FilePath);

public sealed record DrawingFrameTemplateCatalog(
    PlantDrawingCategory Category,
    string SharedRoot,
    string ConfigPath,
    string TemplateFolder,
    DrawingFrameTemplateScopeConfig Scope,
    IReadOnlyList<DrawingFrameTemplateChoice> Templates,
    string Error)
{
    /// <summary>
    /// A catalog can still carry paths and scope when it is unavailable; it counts as usable only
    /// with empty error text and at least one template.
    /// </summary>
    public bool IsAvailable => string.IsNullOrWhiteSpace(Error) && Templates.Count > 0;
}

public static class DrawingFrameTemplateConfigStore
{
    public const string UserConfigFileName = "Plant3DUtilities.user.json";
    public const string SharedConfigFileName = "Plant3DUtilities.json";
    private const string SharedAdminLocationFileName = "SharedAdminLocation.json";
    private const string ApplicationName = "GarmeVia";

    /// <summary>
    /// A folder under the roaming application-data directory that holds both the user config and
    /// the shared-admin pointer file.
    /// </summary>
    public static string UserConfigFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ApplicationName);

    public static string UserConfigPath => Path.Combine(UserConfigFolder, UserConfigFileName);

    public static string? SharedConfigPath
    {
        get
        {
            var sharedRoot = TryGetSharedRoot();
            // The shared config lives in an Admin subfolder of the shared root. The result is null
            // when no root is configured.
            return sharedRoot is null ? null : Path.Combine(sharedRoot, "Admin", SharedConfigFileName);
        }
    }

    /// <summary>
    /// A missing or unparsable user file falls back to a default config, so callers never receive
    /// null.
    /// </summary>
    public static Plant3DUtilitiesConfig LoadUser() => Load(UserConfigPath) ?? new Plant3DUtilitiesConfig();

    public static Plant3DUtilitiesConfig? LoadShared()
    {
        var path = SharedConfigPath;
        // Null when no shared root is configured, or when Load cannot read or parse the file.
        return string.IsNullOrWhiteSpace(path) ? null : Load(path);
    }

    public static void SaveUser(Plant3DUtilitiesConfig config)
    {
        // Creating the folder first lets the first save on a fresh profile succeed. Each save
        // rewrites the whole file as indented JSON.
        Directory.CreateDirectory(UserConfigFolder);
        File.WriteAllText(UserConfigPath, JsonSerializer.Serialize(config, JsonOptions));
    }

    public static DrawingFrameTemplateCatalog GetSharedCatalog(PlantDrawingCategory category)
    {
        var sharedRoot = TryGetSharedRoot();
        if (string.IsNullOrWhiteSpace(sharedRoot))
        {
            return Unavailable(category, "Shared Admin Folder is not configured.");
        }

        var configPath = Path.Combine(sharedRoot, "Admin", SharedConfigFileName);
        var config = Load(configPath);
        if (config is null)
        {
            return Unavailable(category, "Shared configuration not found: " + configPath, sharedRoot, configPath);
        }

        // Categories other than PnId and Ortho get an empty scope, which then fails the block-name
        // check below.
        var scope = category switch
        {
            PlantDrawingCategory.PnId => config.DrawingFrameTemplates.PnId,
            PlantDrawingCategory.Ortho => config.DrawingFrameTemplates.Ortho,
            _ => new DrawingFrameTemplateScopeConfig()
        };

        if (scope.BlockNames().Count == 0)
        {
            return Unavailable(category, "No block name is configured for this drawing type.", sharedRoot, configPath);
        }

        // Every category other than PnId maps to the Ortho folder, for example P&ID templates come
        // from <root>\Templates\PID.
        var folderName = category == PlantDrawingCategory.PnId ? "PID" : "Ortho";
        var templateFolder = Path.Combine(sharedRoot, "Templates", folderName);
        if (!Directory.Exists(templateFolder))
        {
            // Keeps the scope and paths so the caller can show where it looked.
            return new DrawingFrameTemplateCatalog(category, sharedRoot, configPath, templateFolder, scope, Array.Empty<DrawingFrameTemplateChoice>(), "Template folder not found: " + templateFolder);
        }

        try
        {
            // Only top-level .dwg files are listed, sorted case-insensitively by name without
            // extension. "A1 Frame.dwg" becomes the choice "A1 Frame".
            var templates = Directory.EnumerateFiles(templateFolder, "*.dwg", SearchOption.TopDirectoryOnly)
                .OrderBy(path => Path.GetFileNameWithoutExtension(path), StringComparer.CurrentCultureIgnoreCase)
                .Select(path => new DrawingFrameTemplateChoice(Path.GetFileNameWithoutExtension(path), path))
                .ToList();
            // An empty folder throws no exception but still sets an error, which makes IsAvailable
            // false.
            var error = templates.Count == 0 ? "No DWG templates found in " + templateFolder : "";
            return new DrawingFrameTemplateCatalog(category, sharedRoot, configPath, templateFolder, scope, templates, error);
        }
        catch (Exception ex)
        {
            // Enumeration failures such as access errors become the catalog's error text.
            return new DrawingFrameTemplateCatalog(category, sharedRoot, configPath, templateFolder, scope, Array.Empty<DrawingFrameTemplateChoice>(), ex.Message);
        }
    }

    public static string? TryGetSharedRoot()
    {
        // The pointer file must hold a string property "Folder". Its value has environment
        // variables expanded and is made absolute relative to the current directory.
        var adminLocationPath = Path.Combine(UserConfigFolder, SharedAdminLocationFileName);
        if (!File.Exists(adminLocationPath))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(adminLocationPath));
            if (!document.RootElement.TryGetProperty("Folder", out var folder))
            {
                return null;
            }

            var configured = folder.GetString();
            return string.IsNullOrWhiteSpace(configured)
                ? null
                : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));
        }
        catch
        {
            // Any read or parse failure returns null, as does a non-string Folder value, because
            // GetString throws for it.
            return null;
        }
    }

    private static Plant3DUtilitiesConfig? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Property names match case-insensitively, and a JSON literal null deserializes to
            // null.
            return JsonSerializer.Deserialize<Plant3DUtilitiesConfig>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Unavailable catalogs always have an empty template folder, an empty scope and no templates.
    /// </summary>
    private static DrawingFrameTemplateCatalog Unavailable(PlantDrawingCategory category, string error, string sharedRoot = "", string configPath = "")
        => new(category, sharedRoot, configPath, "", new DrawingFrameTemplateScopeConfig(), Array.Empty<DrawingFrameTemplateChoice>(), error);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}

public sealed record DrawingFrameTemplateApplyResult(
    bool Success,
    string Message,
    int BlocksRedefined = 0,
    int AttributesSynced = 0);

public static class DrawingFrameTemplateService
{
    /// <summary>
    /// Compares the document's normalized path with the drawing lists for PnId and then Ortho, and
    /// returns the first category that contains it. A loader failure for one category skips only
    /// that category.
    /// </summary>
    public static PlantDrawingCategory? ResolveActiveCategory(Document document)
    {
        if (document is null || string.IsNullOrWhiteSpace(document.Name))
        {
            return null;
        }

        var activePath = NormalizePath(document.Name);
        foreach (var category in new[] { PlantDrawingCategory.PnId, PlantDrawingCategory.Ortho })
        {
            try
            {
                var files = PlainAutoCadDrawingLoader.Load(category);
                if (files.Any(drawing => PathsEqual(drawing.Path, activePath)))
                {
                    return category;
                }
            }
            catch
            {
                continue;
            }
        }

        return null;
    }

    public static DrawingFrameTemplateApplyResult Apply(Document document, string templatePath, DrawingFrameTemplateScopeConfig scope)
    {
        if (!File.Exists(templatePath))
        {
            return new DrawingFrameTemplateApplyResult(false, "Template drawing not found:\n" + templatePath);
        }

        var blockNames = scope.BlockNames();
        if (blockNames.Count == 0)
        {
            return new DrawingFrameTemplateApplyResult(false, "No block names are configured for this drawing type.");
        }

        try
        {
            // The side database is built without a default drawing and without a document.
            // CloseInput(true) reads the whole file into memory and releases the file handle.
            using var templateDb = new Database(false, true);
            templateDb.ReadDwgFile(templatePath, FileOpenMode.OpenForReadAndAllShare, true, "");
            templateDb.CloseInput(true);

            // The lock is held until the method returns, covering all writes and the commit.
            using var documentLock = document.LockDocument();
            var target = document.Database;
            var totalAttributesSynced = 0;
            using var sourceTransaction = templateDb.TransactionManager.StartTransaction();
            using var targetTransaction = target.TransactionManager.StartTransaction();

            // Every block is resolved before any change is made, so validation is all-or-nothing.
            // An early return disposes both transactions uncommitted, which aborts them.
            var definitions = new List<(string BlockName, ObjectId SourceDefinitionId, ObjectId TargetDefinitionId)>();
            foreach (var blockName in blockNames)
            {
                var sourceDefinitionId = BlockRedefinitionService.FindBlockDefinition(templateDb, sourceTransaction, blockName);
                if (sourceDefinitionId.IsNull)
                {
                    return new DrawingFrameTemplateApplyResult(false, $"Template '{Path.GetFileName(templatePath)}' does not contain block '{blockName}'. No changes were made.");
                }

                var targetDefinitionId = BlockRedefinitionService.FindBlockDefinition(target, targetTransaction, blockName);
                if (targetDefinitionId.IsNull)
                {
                    // If the name lookup in the block table finds nothing, a second lookup goes
                    // through the block references that carry this name.
                    targetDefinitionId = BlockRedefinitionService.FindBlockDefinitionFromReferences(target, targetTransaction, blockName);
                }

                if (targetDefinitionId.IsNull)
                {
                    return new DrawingFrameTemplateApplyResult(false, $"The active drawing does not contain block '{blockName}'. No changes were made.");
                }

                definitions.Add((blockName, sourceDefinitionId, targetDefinitionId));
            }

            // Blocks are processed in configured order. The attribute sync for each block runs
            // right after that block is redefined, and the sync counts add up into the result.
            foreach (var block in definitions)
            {
                BlockRedefinitionService.RedefineBlock(templateDb, sourceTransaction, block.SourceDefinitionId, target, targetTransaction, block.TargetDefinitionId);
                totalAttributesSynced += BlockAttributeSync.SyncReferences(target, targetTransaction, block.BlockName, block.TargetDefinitionId);
            }

            // Both transactions are committed only after every block has been processed. Regen
            // then redraws the drawing so the new frame geometry appears.
            sourceTransaction.Commit();
            targetTransaction.Commit();
            document.Editor.Regen();
            // Lists every configured name, for example Frame and Title become "'Frame', 'Title'".
            var applied = string.Join(", ", blockNames.Select(name => "'" + name + "'"));
            return new DrawingFrameTemplateApplyResult(
                true,
                $"Applied '{Path.GetFileNameWithoutExtension(templatePath)}' and redefined {applied}.",
                definitions.Count,
                totalAttributesSynced);
        }
        catch (Exception ex)
        {
            // Any exception, including one in the middle of redefinition, returns failure, and the
            // uncommitted transactions are rolled back on disposal.
            return new DrawingFrameTemplateApplyResult(false, "Could not apply the drawing frame template:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Case-insensitive after normalization, so "C:\Proj\A.dwg" equals "c:\proj\a.DWG".
    /// </summary>
    private static bool PathsEqual(string left, string right)
        => string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);

    private static string NormalizePath(string path)
    {
        try
        {
            // Trailing separators are trimmed so "C:\Proj\" equals "C:\Proj". A path that
            // GetFullPath rejects is compared as its raw string instead.
            return Path.GetFullPath(path ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path ?? "";
        }
    }
}
