/*
 * Registers files saved under a Plant 3D project's Related Files folder with Project Manager,
 * adding matching folder entries to the Misc project part where needed. GetRoot resolves the
 * folder path, and each file is then mapped to a path relative to that root. TryRegister handles
 * one file and reports an error string. RegisterOutputs handles a batch for a given project
 * folder, skipping files outside the root and collecting per-file failures, and OutputWarning
 * turns that result into text for display. When a registration changes the project, NotifyChanged
 * raises a project-modified event, but only if that project is still the current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DToolkit.ProjectFiles
{
    internal static class RelatedProjectFiles
    {
        private const string RelatedFiles = "Related Files";
        private const string Misc = "Misc";

        internal static string GetRoot(PlantProject project)
        {
            // When the key is missing, directory stays null, so root becomes null and the Misc
            // part's drawing directory is tried next.
            project.ProjectPartDirectories.TryGetValue(RelatedFiles, out FileHelper directory);
            string root = directory?.FileName;
            if (string.IsNullOrWhiteSpace(root))
                root = GetMiscProject(project)?.ProjectDwgDirectory;
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidOperationException(
                    "The active project does not have a configured Related Files folder.");

            // A relative root is resolved against the project folder. For example, "Related Files"
            // under C:\Proj becomes C:\Proj\Related Files.
            return Path.GetFullPath(Path.IsPathRooted(root)
                ? root
                : Path.Combine(project.ProjectFolderPath, root));
        }

        /// <summary>
        /// Returns the root only while projectFolder is the active Project Manager project.
        /// </summary>
        internal static string GetCurrentRoot(string projectFolder)
        {
            PlantProject project = PlantApplication.CurrentProject;
            if (project == null || !SamePath(project.ProjectFolderPath, projectFolder))
                return null;

            // Only the missing-folder error from GetRoot becomes null here; any other exception
            // reaches the caller.
            try { return GetRoot(project); }
            catch (InvalidOperationException) { return null; }
        }

        internal static bool TryRegister(PlantProject project, string filePath, out string error)
        {
            // RegisterFile can set this before it throws, for example after creating folders, so
            // the finally block still notifies Project Manager about that partial work.
            bool changed = false;
            try
            {
                string root = GetRoot(project);
                string full = Path.GetFullPath(filePath);
                if (!TryGetRelativePath(root, full, out string relative))
                    throw new InvalidOperationException(
                        "The file is outside the project's Related Files folder.");

                RegisterFile(GetWritablePart(project), root, full, relative, ref changed);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                if (changed)
                    NotifyChanged(project);
            }
        }

        /// <summary>
        /// With no current project, or when every file succeeds, this returns an empty string.
        /// Otherwise it returns a line that starts with a newline, so a caller can append it to an
        /// existing message.
        /// </summary>
        internal static string OutputWarning(params string[] filePaths)
        {
            string error;
            try
            {
                PlantProject project = PlantApplication.CurrentProject;
                error = project == null
                    ? null
                    : RegisterOutputs(project.ProjectFolderPath, filePaths);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return error == null
                ? ""
                : Environment.NewLine
                    + "Project Manager could not add the saved output: " + error;
        }

        internal static string RegisterOutputs(string projectFolder, params string[] filePaths)
        {
            PlantProject project = null;
            bool changed = false;
            var failures = new List<string>();
            try
            {
                project = PlantApplication.CurrentProject;
                if (project == null || !SamePath(project.ProjectFolderPath, projectFolder))
                    return "The project that owns the output is no longer active.";

                string root = GetRoot(project);
                MiscProject part = null;
                // Paths that differ only in letter case are registered once.
                foreach (string path in filePaths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        string full = Path.GetFullPath(path);
                        // Files outside the root are skipped without being reported as failures.
                        if (!TryGetRelativePath(root, full, out string relative))
                            continue;

                        // The part is fetched only once some file lies inside the root. If
                        // GetWritablePart throws, part stays null, the next file tries again, and
                        // each of those files gets its own failure entry.
                        part ??= GetWritablePart(project);
                        RegisterFile(part, root, full, relative, ref changed);
                    }
                    catch (Exception ex)
                    {
                        failures.Add(path + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors before the loop, such as a missing root, are returned directly. The
                // finally block still runs first.
                return ex.Message;
            }
            finally
            {
                if (changed && project != null)
                    NotifyChanged(project);
            }

            if (failures.Count == 0)
                return null;
            // At most five failures are listed. With seven, the message is five lines followed by
            // "Additional files: 2.".
            string message = string.Join(Environment.NewLine, failures.Take(5));
            return failures.Count <= 5
                ? message
                : message + Environment.NewLine
                    + "Additional files: " + (failures.Count - 5) + ".";
        }

        private static void NotifyChanged(PlantProject project)
        {
            try
            {
                // This is a reference comparison, so a project that has since been replaced is not
                // announced as modified.
                if (project == PlantApplication.CurrentProject)
                    PlantApplication.FireProjectModified();
            }
            catch (Exception ex)
            {
                // A refresh failure is only traced, so it never turns a completed registration
                // into an error.
                System.Diagnostics.Trace.TraceWarning(
                    "Saved Related Files links could not refresh Project Manager: {0}", ex);
            }
        }

        private static MiscProject GetMiscProject(PlantProject project)
        {
            return project.ProjectParts.Contains(Misc)
                ? project.ProjectParts[Misc] as MiscProject
                : null;
        }

        private static MiscProject GetWritablePart(PlantProject project)
        {
            if (project != PlantApplication.CurrentProject)
                throw new InvalidOperationException(
                    "The project that owns the output is no longer active.");
            // Projects with a document service are rejected outright rather than edited through
            // the Misc part.
            if (project.DocumentService != null)
                throw new InvalidOperationException(
                    "Use Project Manager to add files in a document-managed project.");

            return GetMiscProject(project)
                ?? throw new InvalidOperationException(
                    "The active project has no Related Files project part.");
        }

        private static void RegisterFile(MiscProject part, string root, string fullPath,
                                         string relativePath, ref bool changed)
        {
            if (!File.Exists(fullPath))
                throw new FileNotFoundException(
                    "The saved file is unavailable.", fullPath);

            // All segments but the last are folders, and the last is the file name. For example,
            // "Out\Sub\a.pdf" makes the loop walk Out, then Sub, and registers a.pdf under Sub.
            string[] parts = relativePath.Split(
                Path.DirectorySeparatorChar, StringSplitOptions.None);
            // A null GUID means the part's top level. Each pass of the loop descends to the child
            // folder's GUID while currentPath tracks the matching disk folder.
            string folderGuid = null;
            string currentPath = root;

            for (int i = 0; i < parts.Length - 1; i++)
            {
                string name = parts[i];
                currentPath = Path.Combine(currentPath, name);

                // An existing folder with this name under the current parent is reused instead of
                // being created again.
                PnPProjectFolder folder = part.GetChildFolder(folderGuid, name);
                if (folder == null)
                {
                    // The helper relates the disk folder to the directory of the part's XML file,
                    // and its three names fill the new folder entry.
                    var helper = new FileHelper(
                        Path.GetDirectoryName(part.ProjectXmlFile)
                            ?? throw new InvalidOperationException(
                                "The Related Files project part has no project directory."),
                        currentPath);
                    var newFolder = new PnPProjectFolder
                    {
                        Name = name,
                        AbsoluteFolderPath = helper.FileName,
                        RelativeFolderPath = helper.RelativeFileName,
                        UniversalFileName = helper.UNCFileName,
                        PromptForTemplate = "0"
                    };
                    // The folder is read back by name afterwards, so a creation that returns no
                    // GUID is still caught by the check below.
                    if (!string.IsNullOrEmpty(part.CreateFolder(folderGuid, newFolder)))
                        changed = true;
                    folder = part.GetChildFolder(folderGuid, name);
                }

                if (folder == null || string.IsNullOrEmpty(folder.Guid))
                    throw new InvalidOperationException(
                        "Project Manager could not create the folder '" + name + "'.");
                // A same-named folder that resolves to another location is treated as an error
                // rather than being silently reused.
                if (!SamePath(part.GetLocalResolvedFolderPath(folder), currentPath))
                    throw new InvalidOperationException(
                        "The Project Manager folder '" + name
                            + "' points to a different location.");
                folderGuid = folder.Guid;
            }

            // A file that is already registered is not added again, but it still goes through the
            // location and folder checks below.
            PnPProjectFile registered = part.FindProjectFileByPath(fullPath);
            if (registered == null)
            {
                bool created = false;
                string guid = part.AddPnPMiscFile(
                    fullPath, folderGuid, parts[parts.Length - 1], ref created);
                if (!string.IsNullOrEmpty(guid))
                    changed = true;

                // When the add returns no GUID, the file is looked up by path in case it was
                // registered anyway.
                registered = !string.IsNullOrEmpty(guid)
                    ? part.GetMiscItem(guid)
                    : part.FindProjectFileByPath(fullPath);
            }

            if (registered == null || !SamePath(
                part.GetLocalResolvedFilePath(registered), fullPath))
                throw new InvalidOperationException(
                    "Project Manager could not register the saved file.");
            // Null is compared as an empty string, so a top-level file whose Folder is null
            // matches a null folderGuid.
            if (!string.Equals(registered.Folder ?? "", folderGuid ?? "",
                               StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The file is already linked in a different Project Manager folder.");
        }

        private static bool TryGetRelativePath(string root, string fullPath, out string relativePath)
        {
            // Appending the separator stops a root of C:\R from matching C:\R2\x. The length check
            // excludes the root itself, and the prefix match ignores case.
            string parent = TrimEnd(root) + Path.DirectorySeparatorChar;
            bool child = fullPath.Length > parent.Length
                && fullPath.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
            relativePath = child ? fullPath.Substring(parent.Length) : "";
            return child;
        }

        private static bool SamePath(string first, string second)
        {
            // A blank path on either side never matches. Trailing separators are trimmed so that
            // C:\A\ and C:\A compare equal.
            return !string.IsNullOrWhiteSpace(first)
                && !string.IsNullOrWhiteSpace(second)
                && string.Equals(TrimEnd(Path.GetFullPath(first)),
                                 TrimEnd(Path.GetFullPath(second)),
                                 StringComparison.OrdinalIgnoreCase);
        }

        private static string TrimEnd(string path)
        {
            // Both the primary and the alternate separator are stripped, so either ending compares
            // the same.
            return path.TrimEnd(Path.DirectorySeparatorChar,
                                Path.AltDirectorySeparatorChar);
        }
    }
}
