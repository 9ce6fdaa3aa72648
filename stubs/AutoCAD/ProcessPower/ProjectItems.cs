// Stand-in for the host's plant project API (Autodesk.ProcessPower.ProjectManager): the drawings of
// a project part come from its database's PnPDrawings table (PnPID, Path = absolute (or project-relative) path,
// PnPRelativePath = path under the project folder, Dwg = file name); the folders of the project
// tree are the directories of those relative paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>A node of a part's project tree: a PnPProjectFolder or a PnPProjectDrawing.</summary>
    public abstract class PnPProjectItem { }

    public class PnPProjectDrawing : PnPProjectItem
    {
        public int Id { get; set; }
        public string Guid { get; set; } = "";
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public string RelativeFileName { get; set; } = "";
        public string AbsoluteFileName { get; set; } = "";
        public string ResolvedFilePath { get; set; } = "";
    }

    internal static class ProjectDrawingRegistry
    {
        /// <summary>The drawings registered in a part's PnPDrawings table, in PnPID order.</summary>
        internal static List<PnPProjectDrawing> Read(Project part)
        {
            var result = new List<PnPProjectDrawing>();
            if (string.IsNullOrEmpty(part.DatabasePath) || !File.Exists(part.DatabasePath)) return result;
            var db = part.DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains("PnPDrawings")) return result;
            string projectFolder = ProjectFolder(part);
            foreach (var row in db.Tables["PnPDrawings"].Select().OrderBy(r => r.RowId))
            {
                string path = Text(row["Path"]);
                string relative = Text(row["PnPRelativePath"]);
                if (relative.Length == 0 && !Path.IsPathRooted(path)) relative = path;
                string absolute = Path.IsPathRooted(path) ? path : "";
                string file = Text(row["Dwg"]);
                if (file.Length == 0) file = Path.GetFileName(absolute.Length > 0 ? absolute : relative);
                string resolved = absolute.Length > 0 ? absolute
                    : relative.Length > 0 ? Path.GetFullPath(Path.Combine(projectFolder, relative)) : "";
                result.Add(new PnPProjectDrawing
                {
                    Id = row.RowId,
                    Name = file,
                    Title = Path.GetFileNameWithoutExtension(file),
                    RelativeFileName = relative,
                    AbsoluteFileName = absolute,
                    ResolvedFilePath = resolved
                });
            }
            return result;
        }

        /// <summary>The project tree: a folder per directory of the drawings' relative paths.</summary>
        internal static List<PnPProjectItem> Tree(Project part)
        {
            var root = new PnPProjectFolder();
            string projectFolder = ProjectFolder(part);
            foreach (var drawing in Read(part))
            {
                var parent = root;
                string directory = Path.GetDirectoryName(drawing.RelativeFileName) ?? "";
                string walked = "";
                foreach (var segment in directory.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    walked = walked.Length == 0 ? segment : Path.Combine(walked, segment);
                    var folder = parent.Children.OfType<PnPProjectFolder>().FirstOrDefault(f => string.Equals(f.Name, segment, StringComparison.OrdinalIgnoreCase));
                    if (folder == null)
                    {
                        folder = new PnPProjectFolder { Name = segment, RelativeFolderPath = walked, AbsoluteFolderPath = Path.Combine(projectFolder, walked) };
                        parent.Children.Add(folder);
                    }
                    parent = folder;
                }
                parent.Children.Add(drawing);
            }
            return root.Children;
        }

        /// <summary>A part's XML lies in its own folder under the project folder.</summary>
        private static string ProjectFolder(Project part)
            => Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(part.ProjectXmlPath)) ?? "") ?? "";

        private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
    }
}
