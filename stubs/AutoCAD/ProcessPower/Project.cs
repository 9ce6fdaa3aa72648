// Stand-in for the host's plant project API (Autodesk.ProcessPower.ProjectManager,
// Autodesk.ProcessPower.PlantInstance, Autodesk.ProcessPower.DataLinks): the current project is
// read from a folder: Project.xml names its parts (ProjectParts/ProjectPart name= relativeFileName=),
// each part's XML names its SQLite database (ProjectFiles/DataCacheFile relativeFileName=).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class Project
    {
        private DataLinksManager? _dataLinksManager;

        protected Project(string name, string xmlPath)
        {
            Name = name; ProjectXmlPath = xmlPath;
            ProjectFolderPath = Path.GetDirectoryName(Path.GetFullPath(xmlPath)) ?? "";
        }

        public string Name { get; }
        public string ProjectName => Name;
        public string ProjectXmlPath { get; }
        public string ProjectFolderPath { get; }
        public string? DatabasePath { get; protected set; }

        public DataLinksManager DataLinksManager => _dataLinksManager ??= new DataLinksManager(this);

        public virtual ProjectPartCollection ProjectParts => new ProjectPartCollection(new List<Project>());

        /// <summary>A tag format by name, from the part database's PnPTagFormats table.</summary>
        public void GetTagFormat(string name, out string formatString, out string displayName)
        {
            formatString = ""; displayName = "";
            var db = DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains("PnPTagFormats")) return;
            foreach (var row in db.Tables["PnPTagFormats"].Select())
            {
                if (!string.Equals(Convert.ToString(row["Name"], CultureInfo.InvariantCulture), name, StringComparison.OrdinalIgnoreCase)) continue;
                formatString = Convert.ToString(row["FormatString"], CultureInfo.InvariantCulture) ?? "";
                displayName = Convert.ToString(row["DisplayName"], CultureInfo.InvariantCulture) ?? "";
                return;
            }
        }

        internal static Project LoadPart(string name, string xmlPath)
        {
            // A part named Misc is the Related Files part (see MiscProject.cs).
            var part = string.Equals(name, "Misc", StringComparison.OrdinalIgnoreCase) ? new MiscProject(name, xmlPath) : new Project(name, xmlPath);
            var doc = XDocument.Load(xmlPath);
            var file = doc.Root?.Element("ProjectFiles")?.Elements("DataCacheFile").FirstOrDefault();
            var rel = (string?)file?.Attribute("relativeFileName") ?? (string?)file?.Attribute("fileName");
            if (!string.IsNullOrEmpty(rel)) part.DatabasePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(xmlPath)!, rel!));
            return part;
        }

        /// <summary>The part's project tree (folders and drawings), from its PnPDrawings table.</summary>
        public IEnumerable<PnPProjectItem> ProjectItems => ProjectDrawingRegistry.Tree(this);

        /// <summary>Every drawing registered in the part, from its PnPDrawings table.</summary>
        public List<PnPProjectDrawing> GetPnPDrawingFiles() => ProjectDrawingRegistry.Read(this);
    }

    public class PlantProject : Project
    {
        private readonly List<Project> _parts = new List<Project>();

        private PlantProject(string xmlPath, string name) : base(name, xmlPath) { }

        public override ProjectPartCollection ProjectParts => new ProjectPartCollection(_parts);

        /// <summary>Stand-in only: opens the project whose Project.xml lies in folder (or is that file).</summary>
        public static PlantProject Load(string folderOrXml)
        {
            var xmlPath = Directory.Exists(folderOrXml) ? Path.Combine(folderOrXml, "Project.xml") : folderOrXml;
            var doc = XDocument.Load(xmlPath);
            var name = (string?)doc.Root?.Element("ProjectName") ?? Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(xmlPath)));
            var project = new PlantProject(xmlPath, name ?? "");
            foreach (var part in doc.Root?.Element("ProjectParts")?.Elements("ProjectPart") ?? Enumerable.Empty<XElement>())
            {
                var rel = (string?)part.Attribute("relativeFileName") ?? (string?)part.Attribute("fileName");
                if (string.IsNullOrEmpty(rel)) continue;
                project._parts.Add(LoadPart((string?)part.Attribute("name") ?? "", Path.GetFullPath(Path.Combine(project.ProjectFolderPath, rel!))));
            }
            return project;
        }

        /// <summary>Folders set for parts by name, from Project.xml's ProjectPartDirectories/Directory (name=, relativePath=).</summary>
        public Dictionary<string, FileHelper> ProjectPartDirectories
        {
            get
            {
                var result = new Dictionary<string, FileHelper>(StringComparer.OrdinalIgnoreCase);
                var doc = XDocument.Load(ProjectXmlPath);
                foreach (var dir in doc.Root?.Element("ProjectPartDirectories")?.Elements("Directory") ?? Enumerable.Empty<XElement>())
                {
                    var name = (string?)dir.Attribute("name");
                    var path = (string?)dir.Attribute("relativePath");
                    if (!string.IsNullOrEmpty(name) && path != null) result[name!] = new FileHelper(ProjectFolderPath, path);
                }
                return result;
            }
        }

        /// <summary>The document-management service of a vaulted project; none here.</summary>
        public object? DocumentService => null;
    }

    public class ProjectPartCollection : IEnumerable
    {
        private readonly List<Project> _parts;
        internal ProjectPartCollection(List<Project> parts) { _parts = parts; }
        public Project? this[string name] => _parts.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Contains(string name) => this[name] != null;
        public int Count => _parts.Count;
        public IEnumerator GetEnumerator() => _parts.GetEnumerator();
    }
}

namespace Autodesk.ProcessPower.PlantInstance
{
    using Autodesk.ProcessPower.ProjectManager;

    public static class PlantApplication
    {
        public static PlantProject? CurrentProject { get; private set; }

        public static event EventHandler? ProjectChanged;

        /// <summary>Stand-in only: makes the project in folder (Project.xml) current; null closes it.</summary>
        public static PlantProject? OpenProject(string? folder)
        {
            CurrentProject = folder == null ? null : PlantProject.Load(folder);
            ProjectChanged?.Invoke(null, EventArgs.Empty);
            return CurrentProject;
        }

        public static void FireProjectModified() { }
    }
}

namespace Autodesk.ProcessPower.DataLinks
{
    using Autodesk.ProcessPower.ProjectManager;

    public partial class DataLinksManager
    {
        private PnPDatabase? _database;

        internal DataLinksManager(Project project) { Project = project; }

        public Project Project { get; }

        public PnPDatabase GetPnPDatabase()
        {
            if (_database == null)
            {
                if (string.IsNullOrEmpty(Project.DatabasePath)) throw new InvalidOperationException("Project part " + Project.Name + " has no database.");
                _database = new PnPDatabase(Project.DatabasePath!);
            }
            return _database;
        }

        public string GetObjectClassname(int rowId)
        {
            var db = GetPnPDatabase();
            if (!db.Tables.Contains("PnPBase")) return "";
            var row = db.Tables["PnPBase"].Select("PnPID=" + rowId.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
            return row == null ? "" : Convert.ToString(row["PnPClassName"], CultureInfo.InvariantCulture) ?? "";
        }

        private PnPRow? Row(int rowId)
        {
            var cls = GetObjectClassname(rowId);
            var db = GetPnPDatabase();
            return cls.Length == 0 || !db.Tables.Contains(cls) ? null : db.Tables[cls].Select("PnPID=" + rowId.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
        }

        public List<KeyValuePair<string, string>> GetAllProperties(int rowId, bool includeEmpty)
        {
            var row = Row(rowId);
            var result = new List<KeyValuePair<string, string>>();
            if (row == null) return result;
            foreach (var column in row.Table.AllColumns)
            {
                var value = Convert.ToString(row[column.Name] is DBNull ? "" : row[column.Name], CultureInfo.InvariantCulture) ?? "";
                if (includeEmpty || value.Length > 0) result.Add(new KeyValuePair<string, string>(column.Name, value));
            }
            return result;
        }

        public System.Collections.Specialized.StringCollection GetProperties(int rowId, System.Collections.Specialized.StringCollection names, bool includeEmpty)
        {
            var row = Row(rowId);
            var result = new System.Collections.Specialized.StringCollection();
            foreach (string? name in names)
            {
                object? value = null;
                try { value = row?[name!]; } catch (ArgumentException) { }
                result.Add(value == null || value is DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return result;
        }

        public void SetProperties(int rowId, System.Collections.Specialized.StringCollection names, System.Collections.Specialized.StringCollection values)
        {
            var row = Row(rowId) ?? throw new ArgumentException("No row " + rowId + ".");
            row.BeginEdit();
            for (int i = 0; i < names.Count; i++) row[names[i]!] = values[i];
            row.EndEdit();
        }

        public List<int> GetRelatedRowIds(int rowId)
        {
            var result = new List<int>();
            foreach (var rel in GetPnPDatabase().SelectRowRelationships(rowId))
                foreach (var role in rel.RelationshipType.RoleTypes)
                {
                    var other = Convert.ToInt32(rel[role.Name], CultureInfo.InvariantCulture);
                    if (other != rowId && other > 0 && !result.Contains(other)) result.Add(other);
                }
            return result;
        }
    }
}
