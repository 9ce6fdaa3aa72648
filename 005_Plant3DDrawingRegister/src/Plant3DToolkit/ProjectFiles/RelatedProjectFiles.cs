/*
 * Links saved files that lie under a Plant 3D project's Related Files folder into the project's
 * Misc project part, so Project Manager lists them. GetRoot finds that folder from the "Related
 * Files" part directory, falls back to the Misc part's DWG directory, and resolves relative
 * settings against the project folder. TryRegister handles one file and reports a file outside the
 * folder as an error, while RegisterOutputs handles several files for the project that owns a
 * given folder and skips outside files silently. RegisterFile mirrors each subfolder of the
 * relative path as a Project Manager folder before linking the file, and a shared changed flag
 * makes NotifyChanged fire once after all the work.
 */
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Plant3DToolkit.ProjectFiles;

/// <summary>Adds an existing saved project file to this project's Project Manager Related Files part.</summary>
internal static class RelatedProjectFiles
{
    private const string RelatedFiles = "Related Files";
    private const string Misc = "Misc";

    internal static string GetRoot(PlantProject project)
    {
        // The TryGetValue result is ignored; a missing entry leaves directory null, so the
        // fallback below applies.
        project.ProjectPartDirectories.TryGetValue(RelatedFiles, out FileHelper directory);
        string configured = directory?.FileName;
        if (string.IsNullOrWhiteSpace(configured))
            configured = GetMiscProject(project)?.ProjectDwgDirectory;
        if (string.IsNullOrWhiteSpace(configured))
            throw new InvalidOperationException("The active project does not have a configured Related Files folder.");
        // A relative setting such as "Related" under project folder C:\P resolves to C:\P\Related.
        return Path.GetFullPath(Path.IsPathRooted(configured) ? configured : Path.Combine(project.ProjectFolderPath, configured));
    }

    /// <summary>
    /// Returns null instead of throwing when the current project is not the one at projectFolder or
    /// has no usable root, so callers can treat null as "nothing to link into".
    /// </summary>
    internal static string GetCurrentRoot(string projectFolder)
    {
        PlantProject project = PlantApplication.CurrentProject;
        if (project == null || !SamePath(project.ProjectFolderPath, projectFolder))
            return null;
        try { return GetRoot(project); }
        catch (InvalidOperationException) { return null; }
    }

    internal static bool TryRegister(PlantProject project, string filePath, out string error)
    {
        // RegisterFile may set changed before it throws, for example after creating folders, so
        // the finally block still refreshes Project Manager for partial work.
        bool changed = false;
        try
        {
            string root = GetRoot(project);
            string fullPath = Path.GetFullPath(filePath);
            if (!TryGetRelativePath(root, fullPath, out string relativePath))
                throw new InvalidOperationException("The file is outside the project's Related Files folder.");
            RegisterFile(GetWritablePart(project), root, fullPath, relativePath, ref changed);
            error = null;
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
        finally { if (changed) NotifyChanged(project); }
    }

    /// <summary>
    /// Yields an empty string on success or when no project is open, otherwise a newline-prefixed
    /// message meant to be appended to other status text.
    /// </summary>
    internal static string OutputWarning(params string[] filePaths)
    {
        string error;
        try
        {
            PlantProject project = PlantApplication.CurrentProject;
            error = project == null ? null : RegisterOutputs(project.ProjectFolderPath, filePaths);
        }
        catch (Exception exception) { error = exception.Message; }
        return error == null ? "" : Environment.NewLine + "Project Manager could not add the saved output: " + error;
    }

    /// <summary>Registers saved outputs in the project that still owns their folder.</summary>
    internal static string RegisterOutputs(string projectFolder, params string[] filePaths)
    {
        PlantProject project = null;
        bool changed = false;
        List<string> failures = [];
        try
        {
            project = PlantApplication.CurrentProject;
            if (project == null || !SamePath(project.ProjectFolderPath, projectFolder))
                return "The project that owns the output is no longer active.";
            string root = GetRoot(project);
            MiscProject part = null;
            // The case-insensitive Distinct means the same file listed twice is only registered
            // once.
            foreach (string filePath in filePaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string fullPath = Path.GetFullPath(filePath);
                    // Files outside the root are skipped without being counted as failures.
                    if (!TryGetRelativePath(root, fullPath, out string relativePath))
                        continue;
                    // The part is fetched lazily, so a call whose outputs all lie outside the root
                    // never runs the writable checks and never fails on them.
                    part ??= GetWritablePart(project);
                    RegisterFile(part, root, fullPath, relativePath, ref changed);
                }
                catch (Exception exception) { failures.Add(filePath + ": " + exception.Message); }
            }
        }
        catch (Exception exception) { return exception.Message; }
        finally { if (changed && project != null) NotifyChanged(project); }
        if (failures.Count == 0)
            return null;
        // At most five failures are listed; with eight failures the result is five lines plus
        // "Additional files: 3.".
        string message = string.Join(Environment.NewLine, failures.Take(5));
        return failures.Count <= 5 ? message : message + Environment.NewLine + $"Additional files: {failures.Count - 5}.";
    }

    private static void NotifyChanged(PlantProject project)
    {
        // The event fires only if the project is still current, and an exception is traced rather
        // than rethrown because the links are already saved.
        try { if (ReferenceEquals(project, PlantApplication.CurrentProject)) PlantApplication.FireProjectModified(); }
        catch (Exception exception) { Trace.TraceWarning("Saved Related Files links could not refresh Project Manager: {0}", exception); }
    }

    private static MiscProject GetMiscProject(PlantProject project)
        => project.ProjectParts.Contains(Misc) ? project.ProjectParts[Misc] as MiscProject : null;

    private static MiscProject GetWritablePart(PlantProject project)
    {
        // Checks run in order: the project must still be current, must not be document-managed,
        // and must have a Misc part.
        if (!ReferenceEquals(project, PlantApplication.CurrentProject))
            throw new InvalidOperationException("The project that owns the output is no longer active.");
        if (project.DocumentService != null)
            throw new InvalidOperationException("Use Project Manager to add files in a document-managed project.");
        return GetMiscProject(project) ?? throw new InvalidOperationException("The active project has no Related Files project part.");
    }

    private static void RegisterFile(MiscProject part, string root, string fullPath, string relativePath, ref bool changed)
    {
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("The saved file is unavailable.", fullPath);
        // The last element is the file name and the earlier ones are folders; for
        // "Reports\Pumps\a.dwg" the loop walks Reports at the top level (parentGuid null) and then
        // Pumps inside it.
        string[] parts = relativePath.Split(Path.DirectorySeparatorChar);
        string parentGuid = null;
        string absolutePath = root;
        for (int index = 0; index < parts.Length - 1; index++)
        {
            string folderName = parts[index];
            absolutePath = Path.Combine(absolutePath, folderName);
            PnPProjectFolder folder = part.GetChildFolder(parentGuid, folderName);
            if (folder == null)
            {
                // The folder's path values are taken from a FileHelper built from the directory of
                // the part's project XML file and the folder's absolute path.
                FileHelper path = new(Path.GetDirectoryName(part.ProjectXmlFile) ?? throw new InvalidOperationException("The Related Files project part has no project directory."), absolutePath);
                if (!string.IsNullOrEmpty(part.CreateFolder(parentGuid, new PnPProjectFolder
                {
                    Name = folderName,
                    AbsoluteFolderPath = path.FileName,
                    RelativeFolderPath = path.RelativeFileName,
                    UniversalFileName = path.UNCFileName,
                    PromptForTemplate = "0"
                })))
                    changed = true;
                // The folder is read back instead of trusting CreateFolder's return, so a create
                // that reports nothing still fails below if no folder exists.
                folder = part.GetChildFolder(parentGuid, folderName);
            }
            if (folder == null || string.IsNullOrEmpty(folder.Guid))
                throw new InvalidOperationException("Project Manager could not create the folder '" + folderName + "'.");
            // An existing folder with the same name but mapped to another location is rejected
            // rather than reused.
            if (!SamePath(part.GetLocalResolvedFolderPath(folder), absolutePath))
                throw new InvalidOperationException("The Project Manager folder '" + folderName + "' points to a different location.");
            parentGuid = folder.Guid;
        }
        PnPProjectFile file = part.FindProjectFileByPath(fullPath);
        if (file == null)
        {
            bool prompt = false;
            string guid = part.AddPnPMiscFile(fullPath, parentGuid, parts[^1], ref prompt);
            if (!string.IsNullOrEmpty(guid)) changed = true;
            // When AddPnPMiscFile returns no guid, the file is looked up by path again before
            // giving up.
            file = !string.IsNullOrEmpty(guid) ? part.GetMiscItem(guid) : part.FindProjectFileByPath(fullPath);
        }
        if (file == null || !SamePath(part.GetLocalResolvedFilePath(file), fullPath))
            throw new InvalidOperationException("Project Manager could not register the saved file.");
        // A null folder and a null parentGuid both become "", so a file directly under the root
        // matches.
        if (!string.Equals(file.Folder ?? "", parentGuid ?? "", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The file is already linked in a different Project Manager folder.");
    }

    private static bool TryGetRelativePath(string root, string fullPath, out string relativePath)
    {
        // The trailing separator in the prefix stops C:\P\RelatedOld\x.dwg from matching root
        // C:\P\Related, and the length check excludes the root itself.
        string prefix = TrimEnd(root) + Path.DirectorySeparatorChar;
        bool contained = fullPath.Length > prefix.Length && fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        relativePath = contained ? fullPath[prefix.Length..] : "";
        return contained;
    }

    /// <summary>
    /// Blank or null paths never match; otherwise both are made absolute, trailing separators
    /// dropped and compared case-insensitively.
    /// </summary>
    private static bool SamePath(string first, string second)
        => !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
           string.Equals(TrimEnd(Path.GetFullPath(first)), TrimEnd(Path.GetFullPath(second)), StringComparison.OrdinalIgnoreCase);

    private static string TrimEnd(string path)
        => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
