using System.IO;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DUtilities.Core;

/// <summary>
/// Reads the drawings registered in the current plant project, one project part per category.
/// With no project open, or a part the project lacks, the list is empty.
/// </summary>
public static class PlainAutoCadDrawingLoader
{
    public static List<PlainAutoCadDrawing> Load(PlantDrawingCategory category)
    {
        var result = new List<PlainAutoCadDrawing>();
        var project = PlantApplication.CurrentProject;
        var partName = PartName(category);
        if (project is null || partName.Length == 0)
            return result;

        var part = project.ProjectParts?[partName];
        if (part is null)
            return result;

        var projectFolder = project.ProjectFolderPath ?? "";
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PnPProjectDrawing drawing in part.GetPnPDrawingFiles())
        {
            var path = ResolvePath(drawing, projectFolder);
            if (string.IsNullOrWhiteSpace(path) || !seen.Add(path))
                continue;

            var relative = !string.IsNullOrWhiteSpace(drawing.RelativeFileName) && !Path.IsPathRooted(drawing.RelativeFileName)
                ? drawing.RelativeFileName
                : RelativeTo(projectFolder, path);
            result.Add(new PlainAutoCadDrawing
            {
                Id = drawing.Id,
                Name = FirstNonEmpty(drawing.Title, Path.GetFileNameWithoutExtension(drawing.Name), Path.GetFileNameWithoutExtension(path)),
                Path = path,
                RelativeFolder = Path.GetDirectoryName(relative) ?? "",
                Category = category
            });
        }

        return result
            .OrderBy(d => d.RelativeFolder, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(d => d.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>The P&amp;ID, Plant 3D and Ortho drawings of the project, in that order.</summary>
    public static List<PlainAutoCadDrawing> LoadProjectDrawings() =>
        new[] { PlantDrawingCategory.PnId, PlantDrawingCategory.Plant3D, PlantDrawingCategory.Ortho }
            .SelectMany(Load)
            .ToList();

    /// <summary>DWGs from outside the project; a path that cannot be made absolute is left out.</summary>
    public static List<PlainAutoCadDrawing> LoadExternalDrawings(IEnumerable<string> paths)
    {
        var result = new List<PlainAutoCadDrawing>();
        foreach (var raw in paths ?? Enumerable.Empty<string>())
        {
            string path;
            try { path = Path.GetFullPath(raw); }
            catch { continue; }

            result.Add(new PlainAutoCadDrawing
            {
                Name = Path.GetFileNameWithoutExtension(path),
                Path = path,
                RelativeFolder = "",
                Category = PlantDrawingCategory.External
            });
        }

        return result;
    }

    public static string GetProjectFolder() => PlantApplication.CurrentProject?.ProjectFolderPath ?? "";

    private static string PartName(PlantDrawingCategory category) => category switch
    {
        PlantDrawingCategory.PnId => "PnId",
        PlantDrawingCategory.Plant3D => "Piping",
        PlantDrawingCategory.Ortho => "Ortho",
        _ => ""
    };

    private static string ResolvePath(PnPProjectDrawing drawing, string projectFolder)
    {
        var resolved = FirstNonEmpty(drawing.ResolvedFilePath, drawing.AbsoluteFileName);
        if (resolved.Length == 0 && !string.IsNullOrWhiteSpace(drawing.RelativeFileName))
            resolved = Path.Combine(projectFolder, drawing.RelativeFileName);
        try { return resolved.Length == 0 ? "" : Path.GetFullPath(resolved); }
        catch { return resolved; }
    }

    private static string RelativeTo(string folder, string path)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return Path.GetFileName(path);
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path.Substring(root.Length) : Path.GetFileName(path);
    }

    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
