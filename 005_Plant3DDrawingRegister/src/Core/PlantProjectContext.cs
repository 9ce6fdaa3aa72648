/*
 * Wraps the active Plant 3D project and the project part chosen by drawing kind, together with a
 * flat list of that part's registered drawing folders. Resolve walks the part's folder tree
 * recursively and turns each folder with a resolved path into a ProjectFolderInfo keyed by guid.
 * When no folder already points at the part's drawing directory, it adds a root entry for that
 * directory. ResolveFolderForPath maps a drawing file to its deepest containing folder.
 * CreateChildFolder creates, registers and saves a subfolder, then calls Resolve again and returns
 * a fresh context, because an instance's folder list never changes.
 */
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.PlantInstance;

namespace Plant3DDrawingRegister.Core;

public sealed class PlantProjectContext
{
    /// <summary>
    /// Sentinel key, used as the parent guid of top-level folders and as the guid of the added
    /// drawing-root entry.
    /// </summary>
    private const string ProjectRootGuid = "__GARMEVIA_PROJECT_ROOT__";

    private PlantProjectContext(
        PlantProject plantProject,
        Project projectPart,
        DrawingKind kind,
        IReadOnlyList<ProjectFolderInfo> folders)
    {
        PlantProject = plantProject;
        ProjectPart = projectPart;
        Kind = kind;
        Folders = folders;
    }

    public PlantProject PlantProject { get; }
    public Project ProjectPart { get; }
    public DrawingKind Kind { get; }
    public IReadOnlyList<ProjectFolderInfo> Folders { get; }

    public string ProjectName
    {
        get
        {
            // Falls back to the last segment of the project folder path, e.g. C:\Proj\Unit7 gives
            // Unit7.
            string name = ReadProperty(PlantProject, "Name");
            return string.IsNullOrWhiteSpace(name) ? new DirectoryInfo(PlantProject.ProjectFolderPath).Name : name;
        }
    }

    public string ProjectDescription
    {
        // Falls back to the project part's ProjectDescription when the
        // project itself exposes no description.
        get
        {
            string description = ReadProperty(PlantProject, "Description");
            return string.IsNullOrWhiteSpace(description)
                ? ProjectPart.ProjectDescription?.Trim() ?? ""
                : description;
        }
    }

    public string ProjectNumber
    {
        get
        {
            try
            {
                // Reads Project_Number from the General category of the DataLinks properties; a
                // false return or any exception yields an empty string instead of failing the
                // caller.
                return ProjectPart.GetPropertyValue(CategoryType.DataLinks, "General", "Project_Number", out string value)
                    ? value.Trim()
                    : "";
            }
            catch
            {
                return "";
            }
        }
    }

    public static PlantProjectContext Resolve(DrawingKind kind = DrawingKind.PnId)
    {
        // Throws when there is no current project or when the part for this kind is not loaded.
        PlantProject plantProject = PlantApplication.CurrentProject ?? throw new InvalidOperationException("No active Plant 3D project was found.");
        Project projectPart = plantProject.ProjectParts?[kind.ProjectPartKey()]
            ?? throw new InvalidOperationException($"The active project has no loaded {kind.DisplayName()} project part.");

        List<(PnPProjectFolder Folder, string ParentGuid)> resolved = [];
        // The visited set ignores case, so a guid reached twice, in any casing, is walked only
        // once.
        CollectFolders(projectPart.ProjectItems, ProjectRootGuid, resolved, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        Dictionary<string, ProjectFolderInfo> byGuid = new(StringComparer.OrdinalIgnoreCase);
        string rootPath = ResolveProjectDrawingRoot(plantProject, projectPart);

        foreach ((PnPProjectFolder folder, string parentGuid) in resolved)
        {
            string guid = folder.Guid;
            string resolvedPath = folder.ResolvedFolderPath;
            string relative = NormalizeRelativePath(folder.RelativeFolderPath);
            // Template precedence is the folder's TemplatePath, then its TemplateFile, then the
            // part's DWT template; the first that exists on disk wins, and the result is null when
            // none does.
            string? template = FirstExisting(
                folder.TemplatePath,
                folder.TemplateFile,
                projectPart.DwtTemplateFile);

            byGuid[guid] = new ProjectFolderInfo(
                guid,
                folder.Name,
                relative,
                resolvedPath,
                template,
                parentGuid,
                folder);
        }

        // Add the project drawing root when no registered folder already
        // points at it, so a first folder can still be created below it.
        if (!string.IsNullOrWhiteSpace(rootPath)
            && !byGuid.Values.Any(folder => string.Equals(Path.GetFullPath(folder.ResolvedPath).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
        {
            // Reached only when no registered folder's full path equals the root, with trailing
            // separators and case ignored; e.g. C:\Proj\PID DWG\ matches c:\proj\pid dwg, so no
            // duplicate root entry appears. The entry has an empty relative path, no parent and no
            // folder object.
            byGuid[ProjectRootGuid] = new ProjectFolderInfo(
                ProjectRootGuid,
                $"{kind.DisplayName()} Drawings",
                "",
                rootPath,
                FirstExisting(projectPart.DwtTemplateFile),
                null,
                null);
        }

        // Happens only when no folder has a resolved path and no drawing root could be resolved.
        if (byGuid.Count == 0)
            throw new InvalidOperationException($"No registered {kind.DisplayName()} project folders were found.");

        // Sorting by relative path puts the root entry, whose path is empty, first.
        return new PlantProjectContext(
            plantProject,
            projectPart,
            kind,
            [.. byGuid.Values.OrderBy(folder => folder.RelativePath, StringComparer.CurrentCultureIgnoreCase)]);
    }

    public ProjectFolderInfo? ResolveFolderForPath(string path)
    {
        // Among the folders that contain the path, the longest resolved path wins, i.e. the
        // deepest folder. For C:\P\Dwg\Area1\x.dwg, both C:\P\Dwg and C:\P\Dwg\Area1 match, and
        // Area1 is returned. When none matches, this throws rather than returning null.
        string full = Path.GetFullPath(path);

        return Folders
            .Where(folder => IsWithin(full, folder.ResolvedPath))
            .OrderByDescending(folder => folder.ResolvedPath.Length)
            .FirstOrDefault()
            ?? throw new InvalidOperationException($"Drawing path '{path}' is not below a registered {Kind.DisplayName()} folder.");
    }

    public (PlantProjectContext Context, ProjectFolderInfo Folder) CreateChildFolder(
        ProjectFolderInfo parent,
        string requestedName)
    {
        // The name is checked before anything touches disk. It is rejected when blank, when it is
        // '.' or '..', or when it holds invalid file-name characters or any separator. It is also
        // rejected when a sibling under parent already has the same name, case ignored.
        string name = requestedName.Trim();

        if (name.Length == 0)
            throw new InvalidOperationException("Enter a folder name.");

        if (name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(Path.DirectorySeparatorChar) || name.Contains(Path.AltDirectorySeparatorChar))
            throw new InvalidOperationException("The folder name contains invalid characters.");

        if (Folders.Any(folder => string.Equals(folder.ParentGuid, parent.Guid, StringComparison.OrdinalIgnoreCase)
            && string.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A folder named '{name}' already exists below '{parent}'.");

        string fullPath = Path.GetFullPath(Path.Combine(parent.ResolvedPath, name));
        // The physical directory is created first; CreateDirectory does nothing when it already
        // exists.
        Directory.CreateDirectory(fullPath);

        // Creating the physical folder alone is not enough: the folder is
        // registered in the project hierarchy and the project part saved.
        PnPProjectFolder pnpFolder = new() { Name = name, AbsoluteFolderPath = fullPath };
        string reportedGuid = ProjectPart.CreateFolder(parent.RegistrationGuid, pnpFolder);
        ProjectPart.Save();

        // Re-resolving reloads the folders from the saved part. This instance's Folders still
        // lacks the new folder, so callers must use the returned context.
        PlantProjectContext refreshed = Resolve(Kind);
        // The new folder is looked up by the guid CreateFolder reported, then by parent and name,
        // then by relative path; each step runs only when the previous ones found nothing.
        ProjectFolderInfo? created = !string.IsNullOrWhiteSpace(reportedGuid) ? refreshed.Folders.FirstOrDefault(folder => folder.Guid.Equals(reportedGuid, StringComparison.OrdinalIgnoreCase)) : null;
        created ??= refreshed.Folders.FirstOrDefault(folder => string.Equals(folder.ParentGuid, parent.Guid, StringComparison.OrdinalIgnoreCase) && string.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase));
        created ??= refreshed.Folders.FirstOrDefault(folder => string.Equals(folder.RelativePath, Path.Combine(parent.RelativePath, name), StringComparison.OrdinalIgnoreCase));
        if (created == null) throw new InvalidOperationException($"Plant 3D did not add the new folder to the {Kind.DisplayName()} project hierarchy.");
        return (refreshed, created);
    }

    private static bool IsWithin(string path, string folder)
    {
        // Appending a separator makes the prefix test respect folder boundaries: C:\Dwg\ contains
        // C:\Dwg\a.dwg but not C:\Dwg2\a.dwg. The equality branch counts the folder itself as
        // within. path must already be a full path, as ResolveFolderForPath supplies.
        string normalized = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)
            || string.Equals(
                path.TrimEnd(Path.DirectorySeparatorChar),
                normalized.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips leading and trailing slashes of both kinds and turns '/' into the platform separator;
    /// e.g. '/Area1/Sub/' becomes Area1\Sub on Windows, and null gives an empty string.
    /// </summary>
    private static string NormalizeRelativePath(string? path) =>
        (path ?? "").Trim('\\', '/').Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

    /// <summary>
    /// Depth-first walk over folder items only, carrying each folder's guid down as the parent guid
    /// of its children. A folder with a blank or already visited guid is skipped together with its
    /// subtree. A folder with no resolved path is left out of the list, but its children are still
    /// walked.
    /// </summary>
    private static void CollectFolders(
        IEnumerable<PnPProjectItem> items,
        string parentGuid,
        ICollection<(PnPProjectFolder Folder, string ParentGuid)> folders,
        ISet<string> visitedFolderGuids)
    {
        foreach (PnPProjectFolder folder in items.OfType<PnPProjectFolder>())
        {
            string guid = folder.Guid;
            if (!string.IsNullOrWhiteSpace(guid) && visitedFolderGuids.Add(guid))
            {
                // A registered folder stays a valid drawing parent even when
                // its physical folder has not been created yet.
                if (!string.IsNullOrWhiteSpace(folder.ResolvedFolderPath))
                    folders.Add((folder, parentGuid));
                CollectFolders(folder.Children, guid, folders, visitedFolderGuids);
            }
        }
    }

    /// <summary>
    /// Returns the first argument that is non-blank and names an existing file, or null.
    /// </summary>
    private static string? FirstExisting(params string[] paths) =>
        paths.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));

    /// <summary>
    /// Tries the resolved DWG directory first and the raw one second, skipping any getter that
    /// throws. A relative path is taken under the project folder, e.g. 'PID DWG' under C:\Proj
    /// gives C:\Proj\PID DWG. The result is empty when neither yields a usable path.
    /// </summary>
    private static string ResolveProjectDrawingRoot(PlantProject plantProject, Project projectPart)
    {
        List<string> rawPaths = [];

        try { rawPaths.Add(projectPart.ResolvedProjectDwgDirectory); }
        catch { }
        try { rawPaths.Add(projectPart.ProjectDwgDirectory); }
        catch { }

        foreach (string raw in rawPaths)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            try
            {
                string combined = Path.IsPathRooted(raw)
                    ? raw
                    : Path.Combine(plantProject.ProjectFolderPath, raw);
                return Path.GetFullPath(combined);
            }
            catch { }
        }

        return "";
    }

    private static string ReadProperty(object target, string name)
    {
        try
        {
            // The property is looked up by name at run time; an absent property, a null value or
            // any exception while reading gives an empty string.
            PropertyInfo? property = target.GetType().GetProperty(name);
            return property?.GetValue(target)?.ToString()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
