/*
 * Builds the checkable drawing tree for one Plant 3D drawing type of the active project. Load
 * picks the project part for the kind and walks its item hierarchy recursively into folder and
 * drawing nodes. It then places any registered drawing files the hierarchy did not contain under
 * an extra folder node. A shared case-insensitive identity set keeps each drawing from appearing
 * twice, and the finished tree is sorted and given one check state from the root down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DDrawingList.Config;

namespace Plant3DDrawingList.Core;

public static class ProjectDrawingCatalog
{
    public static ProjectDrawingTreeNode Load(DrawingListKind kind, bool selectAll)
    {
        // Fails when no project is open rather than returning an empty tree.
        PlantProject project = PlantApplication.CurrentProject ?? throw new InvalidOperationException("No active Plant 3D project was found.");
        string partName = kind switch
        {
            DrawingListKind.PnId => "PnId",
            DrawingListKind.Ortho => "Ortho",
            DrawingListKind.Isometric => "Iso",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
        string title = kind switch
        {
            DrawingListKind.PnId => "P&ID Drawings",
            DrawingListKind.Ortho => "Orthographic Drawings",
            DrawingListKind.Isometric => "Isometric Drawings",
            _ => kind.ToString()
        };
        // A missing part, or no part collection at all, becomes an InvalidOperationException
        // naming the readable title.
        Project? part = project.ProjectParts?[partName]
            ?? throw new InvalidOperationException("The active project has no loaded " + title + " project part.");
        var root = new ProjectDrawingTreeNode { Name = title, ToolTip = project.ProjectFolderPath ?? "" };
        // Shared by the hierarchy walk and the registered-file pass so a drawing found by both
        // appears only under its folder.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectItems(part.ProjectItems, root, project.ProjectFolderPath ?? "", seen);
        ProjectDrawingTreeNode? other = null;
        foreach (PnPProjectDrawing drawing in part.GetPnPDrawingFiles())
        {
            string identity = DrawingIdentity(drawing);
            if (!seen.Add(identity)) continue;
            // The catch-all node is created lazily, so it exists only when at least one registered
            // drawing was not already placed.
            other ??= new ProjectDrawingTreeNode { Name = "Other registered drawings" };
            other.Add(CreateDrawingNode(drawing, project.ProjectFolderPath ?? ""));
        }
        if (other is not null) root.Add(other);
        Sort(root);
        // Set after sorting with every node attached, so the setter's cascade reaches the whole
        // tree and selectAll false clears every node.
        root.IsChecked = selectAll;
        return root;
    }

    /// <summary>
    /// Recurses into folders depth-first; items that are neither drawings nor folders are skipped,
    /// and a drawing whose identity is already in seen is dropped.
    /// </summary>
    private static void CollectItems(IEnumerable<PnPProjectItem> items, ProjectDrawingTreeNode parent,
        string projectFolder, ISet<string> seen)
    {
        foreach (PnPProjectItem item in items)
        {
            if (item is PnPProjectDrawing drawing)
            {
                if (seen.Add(DrawingIdentity(drawing))) parent.Add(CreateDrawingNode(drawing, projectFolder));
            }
            else if (item is PnPProjectFolder folder)
            {
                // Folders are added even when empty; the name falls back to the last segment of
                // the resolved path, then to 'Folder'.
                var node = new ProjectDrawingTreeNode
                {
                    Name = FirstNonEmpty(folder.Name, Path.GetFileName(folder.ResolvedFolderPath), "Folder"),
                    ToolTip = FirstNonEmpty(folder.RelativeFolderPath, folder.ResolvedFolderPath)
                };
                parent.Add(node);
                CollectItems(folder.Children, node, projectFolder, seen);
            }
        }
    }

    private static ProjectDrawingTreeNode CreateDrawingNode(PnPProjectDrawing drawing, string projectFolder)
    {
        string path = ResolvePath(drawing, projectFolder);
        // Prefers the project's own relative name, then a path computed from the project folder,
        // then the bare file name.
        string relative = FirstNonEmpty(drawing.RelativeFileName, RelativeToProject(path, projectFolder), Path.GetFileName(path));
        return new ProjectDrawingTreeNode
        {
            Name = FirstNonEmpty(drawing.Title, drawing.Name, Path.GetFileNameWithoutExtension(path), "Drawing"),
            ToolTip = string.IsNullOrWhiteSpace(path) ? relative : path,
            FilePath = path,
            RelativePath = relative,
            IsDrawing = true
        };
    }

    /// <summary>
    /// Absolute paths from the project win; otherwise an unrooted relative name is joined to the
    /// project folder, so 'Iso\A.dwg' under folder 'P' becomes 'P\Iso\A.dwg', and a rooted or
    /// folder-less name is returned unchanged.
    /// </summary>
    private static string ResolvePath(PnPProjectDrawing drawing, string projectFolder)
    {
        string resolved = FirstNonEmpty(drawing.ResolvedFilePath, drawing.AbsoluteFileName);
        if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
        string relative = drawing.RelativeFileName ?? "";
        if (string.IsNullOrWhiteSpace(relative)) return "";
        if (!Path.IsPathRooted(relative) && !string.IsNullOrWhiteSpace(projectFolder)) return Path.Combine(projectFolder, relative);
        return relative;
    }

    /// <summary>
    /// Identity prefers the drawing GUID and falls back through path and name to the numeric Id, so
    /// two GUID-less drawings with the same resolved path count as one.
    /// </summary>
    private static string DrawingIdentity(PnPProjectDrawing drawing)
        => FirstNonEmpty(drawing.Guid, drawing.ResolvedFilePath, drawing.RelativeFileName, drawing.Name, $"drawing-{drawing.Id}");

    /// <summary>
    /// Any failure yields an empty string so the caller falls through to its next candidate.
    /// </summary>
    private static string RelativeToProject(string path, string projectFolder)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(projectFolder)) return "";
        try { return DrawingListPath.GetRelativePath(projectFolder, path); }
        catch { return ""; }
    }

    /// <summary>
    /// Unlike the scanner's helper, this one trims the chosen value.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Sorts bottom-up, folders before drawings because false orders before true, then by name
    /// ignoring case; the same collection is cleared and refilled, so bindings to it and Parent
    /// links stay intact.
    /// </summary>
    private static void Sort(ProjectDrawingTreeNode node)
    {
        foreach (ProjectDrawingTreeNode child in node.Children) Sort(child);
        var ordered = node.Children.OrderBy(child => child.IsDrawing).ThenBy(child => child.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        node.Children.Clear();
        foreach (ProjectDrawingTreeNode child in ordered) node.Children.Add(child);
    }
}
