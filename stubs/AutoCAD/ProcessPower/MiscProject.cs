// Stand-in for the host's plant project API (Autodesk.ProcessPower.ProjectManager): the Related Files
// ("Misc") project part, its folders and files. A part named "Misc" in Project.xml is this part; its
// folders and files are kept in its part XML as <RelatedFolders><Folder .../></RelatedFolders> and
// <RelatedFiles><File .../></RelatedFiles>. Its drawing directory is <ProjectDwgDirectory> in that XML,
// else the part XML's folder.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>A path resolved against a base folder.</summary>
    public class FileHelper
    {
        public FileHelper(string baseFolder, string path)
        {
            FileName = Path.GetFullPath(Path.Combine(baseFolder, path));
            string parent = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            RelativeFileName = FileName.StartsWith(parent, StringComparison.OrdinalIgnoreCase) ? FileName.Substring(parent.Length) : FileName;
        }

        public string FileName { get; }
        public string RelativeFileName { get; }
        /// <summary>
        /// In this stub the UNC name is the local path unchanged, where the host gives a mapped
        /// drive's network form.
        /// </summary>
        public string UNCFileName => FileName;
    }

    public class PnPProjectFolder : PnPProjectItem
    {
        public string Guid { get; set; } = "";
        public string Name { get; set; } = "";
        public string AbsoluteFolderPath { get; set; } = "";
        public string RelativeFolderPath { get; set; } = "";
        public string UniversalFileName { get; set; } = "";
        public string PromptForTemplate { get; set; } = "";
        public string ResolvedFolderPath => AbsoluteFolderPath;
        /// <summary>The folders and drawings under this folder in a part's project tree.</summary>
        public System.Collections.Generic.List<PnPProjectItem> Children { get; } = new System.Collections.Generic.List<PnPProjectItem>();
        /// <summary>The drawing template set for a registered folder; "" when none.</summary>
        public string TemplatePath { get; set; } = "";
        public string TemplateFile { get; set; } = "";
    }

    public class PnPProjectFile
    {
        public string Guid { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>The Guid of the folder holding the file; empty at the top of the part.</summary>
        public string Folder { get; set; } = "";
        public string RelativeFileName { get; set; } = "";
    }

    public class MiscProject : Project
    {
        internal MiscProject(string name, string xmlPath) : base(name, xmlPath) { }

        public string ProjectXmlFile => ProjectXmlPath;

        private string PartFolder => Path.GetDirectoryName(Path.GetFullPath(ProjectXmlPath))!;

        public string ProjectDwgDirectory
        {
            get
            {
                var dir = (string?)Load().Root?.Element("ProjectDwgDirectory");
                return string.IsNullOrWhiteSpace(dir) ? PartFolder : Path.GetFullPath(Path.Combine(PartFolder, dir!));
            }
        }

        public PnPProjectFolder? GetChildFolder(string? parentGuid, string name)
        {
            return Folders(Load()).Where(f => Same((string?)f.Attribute("parent"), parentGuid)
                    && string.Equals((string?)f.Attribute("name"), name, StringComparison.OrdinalIgnoreCase))
                .Select(ToFolder).FirstOrDefault();
        }

        /// <summary>Adds folder under parentGuid; returns its new Guid.</summary>
        public string CreateFolder(string? parentGuid, PnPProjectFolder folder)
        {
            var doc = Load();
            var guid = System.Guid.NewGuid().ToString();
            Section(doc, "RelatedFolders").Add(new XElement("Folder",
                new XAttribute("guid", guid), new XAttribute("parent", parentGuid ?? ""),
                new XAttribute("name", folder.Name), new XAttribute("relativePath", Relative(folder.AbsoluteFolderPath))));
            doc.Save(ProjectXmlPath);
            folder.Guid = guid;
            return guid;
        }

        public string GetLocalResolvedFolderPath(PnPProjectFolder folder) => Path.GetFullPath(Path.Combine(PartFolder, folder.RelativeFolderPath));

        public PnPProjectFile? FindProjectFileByPath(string path)
        {
            var full = Path.GetFullPath(path);
            return Files(Load()).Select(ToFile).FirstOrDefault(f => string.Equals(GetLocalResolvedFilePath(f), full, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Links the file at path under folderGuid; returns its Guid.</summary>
        public string AddPnPMiscFile(string path, string? folderGuid, string name, ref bool created)
        {
            var doc = Load();
            var guid = System.Guid.NewGuid().ToString();
            Section(doc, "RelatedFiles").Add(new XElement("File",
                new XAttribute("guid", guid), new XAttribute("folder", folderGuid ?? ""),
                new XAttribute("name", name), new XAttribute("relativeFileName", Relative(path))));
            doc.Save(ProjectXmlPath);
            created = true;
            return guid;
        }

        public PnPProjectFile? GetMiscItem(string guid)
            => Files(Load()).Select(ToFile).FirstOrDefault(f => string.Equals(f.Guid, guid, StringComparison.OrdinalIgnoreCase));

        public string GetLocalResolvedFilePath(PnPProjectFile file) => Path.GetFullPath(Path.Combine(PartFolder, file.RelativeFileName));

        private XDocument Load() => XDocument.Load(ProjectXmlPath);

        private static XElement Section(XDocument doc, string name)
        {
            var section = doc.Root!.Element(name);
            if (section == null) doc.Root.Add(section = new XElement(name));
            return section;
        }

        private static System.Collections.Generic.IEnumerable<XElement> Folders(XDocument doc)
            => doc.Root?.Element("RelatedFolders")?.Elements("Folder") ?? Enumerable.Empty<XElement>();

        private static System.Collections.Generic.IEnumerable<XElement> Files(XDocument doc)
            => doc.Root?.Element("RelatedFiles")?.Elements("File") ?? Enumerable.Empty<XElement>();

        private PnPProjectFolder ToFolder(XElement e)
        {
            var relative = (string?)e.Attribute("relativePath") ?? "";
            var absolute = Path.GetFullPath(Path.Combine(PartFolder, relative));
            return new PnPProjectFolder
            {
                Guid = (string?)e.Attribute("guid") ?? "",
                Name = (string?)e.Attribute("name") ?? "",
                RelativeFolderPath = relative,
                AbsoluteFolderPath = absolute,
                UniversalFileName = absolute,
            };
        }

        private static PnPProjectFile ToFile(XElement e) => new PnPProjectFile
        {
            Guid = (string?)e.Attribute("guid") ?? "",
            Name = (string?)e.Attribute("name") ?? "",
            Folder = (string?)e.Attribute("folder") ?? "",
            RelativeFileName = (string?)e.Attribute("relativeFileName") ?? "",
        };

        private string Relative(string path) => new FileHelper(PartFolder, path).RelativeFileName;

        private static bool Same(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
