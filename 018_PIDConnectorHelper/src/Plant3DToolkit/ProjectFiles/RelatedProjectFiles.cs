/*
 * Links saved files that lie under the active Plant 3D project's Related Files folder into the
 * Misc project part, creating any missing Project Manager folders so the tree matches the folder
 * layout on disk. GetRoot finds the root folder and TryGetRelativePath keeps files inside it.
 * GetWritablePart checks that the project can be edited, and RegisterFile walks each path
 * component before it adds or checks the file. A changed flag passed by ref makes a finally block
 * refresh Project Manager after any write, even if a later step throws. TryRegister,
 * RegisterOutputs and OutputWarning report failures as strings instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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

        /// <summary>
        /// Uses the "Related Files" directory first and falls back to the Misc part's DWG
        /// directory. A relative value is resolved against the project folder, so "Related Files"
        /// under C:\Proj becomes C:\Proj\Related Files. Throws when neither source gives a
        /// non-blank path.
        /// </summary>
        internal static string GetRoot(PlantProject project)
        {
            project.ProjectPartDirectories.TryGetValue(RelatedFiles, out var directory);
            var root = directory?.FileName;
            if (string.IsNullOrWhiteSpace(root))
                root = GetMiscProject(project)?.ProjectDwgDirectory;
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidOperationException("The active project does not have a configured Related Files folder.");
            return Path.GetFullPath(Path.IsPathRooted(root) ? root : Path.Combine(project.ProjectFolderPath, root));
        }

        /// <summary>
        /// Returns null instead of throwing when no project is open, when the open project is in
        /// another folder, or when it has no root.
        /// </summary>
        internal static string GetCurrentRoot(string projectFolder)
        {
            var project = PlantApplication.CurrentProject;
            if (project == null || !SamePath(project.ProjectFolderPath, projectFolder))
                return null;
            try { return GetRoot(project); }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// changed turns true only when RegisterFile really creates a folder or file. The finally
        /// block then refreshes Project Manager even if a later step fails, and skips the refresh
        /// when nothing was written.
        /// </summary>
        internal static bool TryRegister(PlantProject project, string filePath, out string error)
        {
            var changed = false;
            try
            {
                var root = GetRoot(project);
                var fullPath = Path.GetFullPath(filePath);
                if (!TryGetRelativePath(root, fullPath, out var relativePath))
                    throw new InvalidOperationException("The file is outside the project's Related Files folder.");
                RegisterFile(GetWritablePart(project), root, fullPath, relativePath, ref changed);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally { if (changed) NotifyChanged(project); }
        }

        /// <summary>
        /// Builds text to append to a user message: an empty string on success or when no project
        /// is open, otherwise a warning that starts on a new line. Any exception, including one
        /// from reading CurrentProject, becomes the warning text.
        /// </summary>
        internal static string OutputWarning(params string[] filePaths)
        {
            string error;
            try
            {
                var project = PlantApplication.CurrentProject;
                error = project == null ? null : RegisterOutputs(project.ProjectFolderPath, filePaths);
            }
            catch (Exception ex) { error = ex.Message; }
            return error == null ? "" : Environment.NewLine + "Project Manager could not add the saved output: " + error;
        }

        /// <summary>
        /// Returns null on success. Duplicate paths are dropped case-insensitively, and files
        /// outside the root are skipped without a report. A failure on one file is recorded and the
        /// rest are still tried, while a failure of the whole call returns a single message.
        /// </summary>
        internal static string RegisterOutputs(string projectFolder, params string[] filePaths)
        {
            PlantProject project = null;
            var changed = false;
            var errors = new List<string>();
            try
            {
                project = PlantApplication.CurrentProject;
                if (project == null || !SamePath(project.ProjectFolderPath, projectFolder))
                    return "The project that owns the output is no longer active.";
                var root = GetRoot(project);
                MiscProject part = null;
                foreach (var filePath in filePaths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var fullPath = Path.GetFullPath(filePath);
                        if (!TryGetRelativePath(root, fullPath, out var relativePath)) continue;
                        // The part is fetched on first use, so if no file lies under the root,
                        // GetWritablePart never runs. If it throws, part stays null, and each
                        // later file tries again and records its own error.
                        RegisterFile(part ?? (part = GetWritablePart(project)), root, fullPath, relativePath, ref changed);
                    }
                    catch (Exception ex) { errors.Add(filePath + ": " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally { if (changed && project != null) NotifyChanged(project); }
            if (errors.Count == 0) return null;
            // Only the first five errors are listed; with eight errors the message ends with
            // "Additional files: 3."
            var message = string.Join(Environment.NewLine, errors.Take(5));
            return errors.Count <= 5 ? message : message + $"{Environment.NewLine}Additional files: {errors.Count - 5}.";
        }

        private static void NotifyChanged(PlantProject project)
        {
            try
            {
                // Fires only while the project is still the current one. Failures are traced and
                // not thrown, so a refresh problem cannot hide the registration result.
                if (ReferenceEquals(project, PlantApplication.CurrentProject)) PlantApplication.FireProjectModified();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Saved Related Files links could not refresh Project Manager: {0}", ex);
            }
        }

        private static MiscProject GetMiscProject(PlantProject project)
        {
            return project.ProjectParts.Contains(Misc) ? project.ProjectParts[Misc] as MiscProject : null;
        }

        /// <summary>
        /// Checks in order that the project is still current, has no document service, and has a
        /// Misc part.
        /// </summary>
        private static MiscProject GetWritablePart(PlantProject project)
        {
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
            // Every component except the last is a folder, walked down from the root; a null
            // parentGuid stands for the top level. For "Reports\Pumps\out.pdf" the folders are
            // Reports and Pumps, and the file name is out.pdf.
            var components = relativePath.Split(Path.DirectorySeparatorChar);
            string parentGuid = null;
            var folderPath = root;
            for (var index = 0; index < components.Length - 1; index++)
            {
                var component = components[index];
                folderPath = Path.Combine(folderPath, component);
                var folder = part.GetChildFolder(parentGuid, component);
                if (folder == null)
                {
                    // The new folder's absolute, relative and UNC paths come from a FileHelper
                    // built on the directory of the part's project XML file.
                    var file = new FileHelper(Path.GetDirectoryName(part.ProjectXmlFile) ?? throw new InvalidOperationException("The Related Files project part has no project directory."), folderPath);
                    var newFolder = new PnPProjectFolder
                    {
                        Name = component,
                        AbsoluteFolderPath = file.FileName,
                        RelativeFolderPath = file.RelativeFileName,
                        UniversalFileName = file.UNCFileName,
                        PromptForTemplate = "0",
                    };
                    // The return value only decides whether something changed. The folder is then
                    // read back by name, and the check below rejects it if it is still missing.
                    if (!string.IsNullOrEmpty(part.CreateFolder(parentGuid, newFolder))) changed = true;
                    folder = part.GetChildFolder(parentGuid, component);
                }
                if (folder == null || string.IsNullOrEmpty(folder.Guid))
                    throw new InvalidOperationException("Project Manager could not create the folder '" + component + "'.");
                // An existing folder with the same name must resolve to the same location on disk;
                // otherwise the file would be linked under a folder that points elsewhere.
                if (!SamePath(part.GetLocalResolvedFolderPath(folder), folderPath))
                    throw new InvalidOperationException("The Project Manager folder '" + component + "' points to a different location.");
                parentGuid = folder.Guid;
            }
            // A file that is already registered is reused. A new file goes under the last folder's
            // Guid (null for a file directly in the root), with the last component as its name.
            var existing = part.FindProjectFileByPath(fullPath);
            if (existing == null)
            {
                var flag = false;
                var added = part.AddPnPMiscFile(fullPath, parentGuid, components[components.Length - 1], ref flag);
                if (!string.IsNullOrEmpty(added)) changed = true;
                existing = string.IsNullOrEmpty(added) ? part.FindProjectFileByPath(fullPath) : part.GetMiscItem(added);
            }
            if (existing == null || !SamePath(part.GetLocalResolvedFilePath(existing), fullPath))
                throw new InvalidOperationException("Project Manager could not register the saved file.");
            // A null Folder and a null parentGuid both compare as empty strings, so a file stored
            // directly in the root matches.
            if (!string.Equals(existing.Folder ?? "", parentGuid ?? "", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The file is already linked in a different Project Manager folder.");
        }

        /// <summary>
        /// The path must start with the root plus a separator and be longer than that, which
        /// rejects the root itself and siblings such as "Related Files2". C:\Proj\Related
        /// Files\a\b.pdf gives "a\b.pdf", and the comparison ignores case.
        /// </summary>
        private static bool TryGetRelativePath(string root, string fullPath, out string relativePath)
        {
            var prefix = TrimEnd(root) + Path.DirectorySeparatorChar;
            var inside = fullPath.Length > prefix.Length && fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            relativePath = inside ? fullPath.Substring(prefix.Length) : "";
            return inside;
        }

        /// <summary>
        /// A blank argument on either side is never equal. Both paths are made full and their
        /// trailing separators removed, so "C:\A\" equals "c:\a".
        /// </summary>
        private static bool SamePath(string first, string second)
        {
            return !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second)
                && string.Equals(TrimEnd(Path.GetFullPath(first)), TrimEnd(Path.GetFullPath(second)), StringComparison.OrdinalIgnoreCase);
        }

        private static string TrimEnd(string path)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
