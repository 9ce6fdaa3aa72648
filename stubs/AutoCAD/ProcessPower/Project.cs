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
    public partial class Project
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

        /// <summary>
        /// Whether the class itself (not a base) acquires the column: a PnPColumnAttributes row
        /// (TableName, ColumnName, AttributeName 'Acquisition') with a non-empty value naming the source.
        /// </summary>
        public bool IsAcquisitionProperty(string className, string columnName)
        {
            var db = DataLinksManager.GetPnPDatabase();
            if (!db.HasTable("PnPColumnAttributes")) return false;
            return db.Query("SELECT AttributeValue FROM PnPColumnAttributes WHERE TableName=@t AND ColumnName=@c AND lower(AttributeName)='acquisition'",
                    ("@t", className), ("@c", columnName))
                .Any(r => !string.IsNullOrWhiteSpace(Convert.ToString(r[0], CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The acquisition state of a row's property: the state stored in PnPAcquisitionStatus
        /// (RowId, PropertyName, Status) when set; else Acquired when the row's class or a base
        /// acquires the property, NotOverridable when none does.
        /// </summary>
        public AcquisitionStatus GetAcquisitionStatus(int rowId, string propertyName)
        {
            var db = DataLinksManager.GetPnPDatabase();
            if (db.Query("SELECT 1 FROM sqlite_master WHERE type='table' AND name='PnPAcquisitionStatus'").Count > 0)
            {
                var stored = db.Query("SELECT Status FROM PnPAcquisitionStatus WHERE RowId=@r AND lower(PropertyName)=lower(@p)", ("@r", rowId), ("@p", propertyName)).FirstOrDefault();
                if (stored?[0] != null) return (AcquisitionStatus)Convert.ToInt32(stored[0], CultureInfo.InvariantCulture);
            }
            var className = DataLinksManager.GetObjectClassname(rowId);
            var table = className.Length == 0 || !db.Tables.Contains(className) ? null : db.Tables[className];
            for (var cursor = table; cursor != null; cursor = cursor.BaseTable)
                if (IsAcquisitionProperty(cursor.Name, propertyName)) return AcquisitionStatus.Acquired;
            return AcquisitionStatus.NotOverridable;
        }

        /// <summary>Stores a row property's acquisition state; false when the property is not acquired.</summary>
        public bool SetAcquisitionStatus(int rowId, string propertyName, AcquisitionStatus status)
        {
            if (GetAcquisitionStatus(rowId, propertyName) == AcquisitionStatus.NotOverridable) return false;
            var db = DataLinksManager.GetPnPDatabase();
            db.Execute("CREATE TABLE IF NOT EXISTS PnPAcquisitionStatus (RowId INTEGER, PropertyName TEXT, Status INTEGER)");
            db.Execute("DELETE FROM PnPAcquisitionStatus WHERE RowId=@r AND lower(PropertyName)=lower(@p)", ("@r", rowId), ("@p", propertyName));
            db.Execute("INSERT INTO PnPAcquisitionStatus (RowId, PropertyName, Status) VALUES (@r, @p, @s)", ("@r", rowId), ("@p", propertyName), ("@s", (int)status));
            return true;
        }

        /// <summary>A project variable from the part XML (ProjectVariables/Variable name= value=); empty when unset.</summary>
        public void GetProjectVariable(string name, out string value)
        {
            value = "";
            var doc = XDocument.Load(ProjectXmlPath);
            var variable = doc.Root?.Element("ProjectVariables")?.Elements("Variable")
                .FirstOrDefault(v => string.Equals((string?)v.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
            value = (string?)variable?.Attribute("value") ?? "";
        }

        // ---- Project autogen counters: the part XML's AutogenProperties/AutogenProperty
        // (key=, displayName=, description=, lastUsed=, increment=).

        private IEnumerable<XElement> AutogenElements(XDocument doc) =>
            doc.Root?.Element("AutogenProperties")?.Elements("AutogenProperty") ?? Enumerable.Empty<XElement>();

        private static AutogenProperty ReadAutogen(XElement e) => new AutogenProperty
        {
            Key = (string?)e.Attribute("key") ?? "",
            DisplayName = (string?)e.Attribute("displayName") ?? "",
            Description = (string?)e.Attribute("description") ?? "",
            LastUsed = (int?)e.Attribute("lastUsed") ?? 0,
            Increment = (int?)e.Attribute("increment") ?? 1,
        };

        public AutogenProperty[] GetProjectAutogenProperties() => AutogenElements(XDocument.Load(ProjectXmlPath)).Select(ReadAutogen).ToArray();

        public AutogenProperty? GetProjectAutogenProperty(string key) =>
            GetProjectAutogenProperties().FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>The counter's last used value and increment; false when there is no such counter.</summary>
        public bool GetProjectAutogenPropertyValue(string key, out int lastUsed, out int increment)
        {
            var property = GetProjectAutogenProperty(key);
            lastUsed = property?.LastUsed ?? 0;
            increment = property?.Increment ?? 0;
            return property != null;
        }

        /// <summary>Stores the counter's values in the part XML; false when there is no such counter.</summary>
        public bool SetProjectAutogenProperty(AutogenProperty property)
        {
            var doc = XDocument.Load(ProjectXmlPath);
            var element = AutogenElements(doc).FirstOrDefault(e => string.Equals((string?)e.Attribute("key"), property.Key, StringComparison.OrdinalIgnoreCase));
            if (element == null) return false;
            element.SetAttributeValue("lastUsed", property.LastUsed);
            element.SetAttributeValue("increment", property.Increment);
            doc.Save(ProjectXmlPath);
            return true;
        }

        /// <summary>The keys of the project's (projectKeys) or the drawings' autogen counters; the stand-in has project counters only.</summary>
        public bool GetAutogenPropertyKeys(bool projectKeys, ref System.Collections.Specialized.StringCollection keys)
        {
            keys ??= new System.Collections.Specialized.StringCollection();
            if (projectKeys)
                foreach (var property in GetProjectAutogenProperties()) keys.Add(property.Key);
            return true;
        }

        /// <summary>
        /// The part's acquisition definitions, from its PnPAcquisitionDefinitions table (TargetClass,
        /// TargetProperty, SourceClass, SourceProperty, RelationshipType, SourceRole, TargetRole); none without it.
        /// </summary>
        public List<Acquisition.AcquisitionDefinition> GetAcquisitionDefinitions()
        {
            var db = DataLinksManager.GetPnPDatabase();
            var result = new List<Acquisition.AcquisitionDefinition>();
            if (!db.HasTable("PnPAcquisitionDefinitions")) return result;
            foreach (var r in db.Query("SELECT TargetClass, TargetProperty, SourceClass, SourceProperty, RelationshipType, SourceRole, TargetRole FROM PnPAcquisitionDefinitions"))
            {
                string S(int i) => Convert.ToString(r[i], CultureInfo.InvariantCulture) ?? "";
                result.Add(new Acquisition.AcquisitionDefinition(
                    new Acquisition.PnPObjectProperty(S(0), S(1)),
                    new Acquisition.PnPObjectProperty(S(2), S(3)),
                    S(4).Length == 0 ? null : new Acquisition.RelationshipConstraint(S(4), S(5), S(6))));
            }
            return result;
        }

        // Drawing registration (Create Drawing): folders live in the part XML as nested
        // <ProjectItems><Folder guid= name= relativePath= template=/></ProjectItems>, relative to the
        // part's drawing directory, written by Save; drawings go into the part database's PnPDrawings table
        // (Path, PnPRelativePath relative to the project folder, Dwg = file name) as they are added.
        private XDocument? _partXml;

        /// <summary>The plant project this part belongs to (set when the project loads it).</summary>
        internal PlantProject? Owner { get; set; }

        private string OwnerFolder => Owner?.ProjectFolderPath ?? ProjectFolderPath;

        private XDocument PartXml => _partXml ??= XDocument.Load(ProjectXmlPath);

        /// <summary>The part's drawing directory as set (<ProjectDwgDirectory> in the part XML), else the part folder.</summary>
        public string ProjectDwgDirectory
        {
            get
            {
                var dir = (string?)PartXml.Root?.Element("ProjectDwgDirectory");
                return string.IsNullOrWhiteSpace(dir) ? ProjectFolderPath : dir!;
            }
        }

        /// <summary>The drawing directory as a full path (a relative one is taken against the part folder).</summary>
        public string ResolvedProjectDwgDirectory => Path.GetFullPath(Path.Combine(ProjectFolderPath, ProjectDwgDirectory));

        /// <summary>The part's drawing template (<DwtTemplateFile> in the part XML, against the part folder); "" when none.</summary>
        public string DwtTemplateFile
        {
            get
            {
                var file = (string?)PartXml.Root?.Element("DwtTemplateFile");
                return string.IsNullOrWhiteSpace(file) ? "" : Path.GetFullPath(Path.Combine(ProjectFolderPath, file!));
            }
        }

        /// <summary>The project's description (<ProjectDescription> in Project.xml).</summary>
        public string ProjectDescription =>
            (string?)XDocument.Load(Owner?.ProjectXmlPath ?? ProjectXmlPath).Root?.Element("ProjectDescription") ?? "";

        /// <summary>
        /// A project property from Project.xml: ProjectProperties/Category (name=)/Property (name=, value=).
        /// </summary>
        public bool GetPropertyValue(CategoryType categoryType, string category, string name, out string value)
        {
            value = "";
            var property = XDocument.Load(Owner?.ProjectXmlPath ?? ProjectXmlPath).Root?.Element("ProjectProperties")?
                .Elements("Category").Where(c => string.Equals((string?)c.Attribute("name"), category, StringComparison.OrdinalIgnoreCase))
                .Elements("Property").FirstOrDefault(p => string.Equals((string?)p.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
            if (property == null) return false;
            value = (string?)property.Attribute("value") ?? "";
            return true;
        }

        /// <summary>The folders registered in the part XML (with Guids), each with its registered sub-folders.</summary>
        private IEnumerable<PnPProjectItem> RegisteredFolders() =>
            (PartXml.Root?.Element("ProjectItems")?.Elements("Folder") ?? Enumerable.Empty<XElement>()).Select(ToFolder).ToList();

        /// <summary>Registers folder below parentGuid ("" = top level); returns its new Guid.</summary>
        public string CreateFolder(string? parentGuid, PnPProjectFolder folder)
        {
            XElement parent;
            if (string.IsNullOrEmpty(parentGuid))
            {
                parent = PartXml.Root!.Element("ProjectItems") ?? new XElement("ProjectItems");
                if (parent.Parent == null) PartXml.Root!.Add(parent);
            }
            else
            {
                parent = FindFolder(parentGuid!) ?? throw new ArgumentException("No folder " + parentGuid + " in project part " + Name + ".");
            }
            var guid = System.Guid.NewGuid().ToString();
            var absolute = string.IsNullOrEmpty(folder.AbsoluteFolderPath)
                ? Path.Combine(parent.Name == "Folder" ? ToFolder(parent).ResolvedFolderPath : ResolvedProjectDwgDirectory, folder.Name)
                : folder.AbsoluteFolderPath;
            parent.Add(new XElement("Folder", new XAttribute("guid", guid), new XAttribute("name", folder.Name),
                new XAttribute("relativePath", new FileHelper(ResolvedProjectDwgDirectory, absolute).RelativeFileName)));
            folder.Guid = guid;
            return guid;
        }

        /// <summary>
        /// Registers the drawing at path in folderGuid ("" = top level); returns its Guid, or null when the
        /// file is missing, the folder unknown or the drawing already registered (alreadyRegistered set).
        /// </summary>
        public string? AddPnPDrawingFile(string path, string folderGuid, string title, bool prompt, ref bool alreadyRegistered, ref bool referencePolicyBlocks)
        {
            var full = Path.GetFullPath(path);
            if (!File.Exists(full)) return null;
            if (!string.IsNullOrEmpty(folderGuid) && FindFolder(folderGuid) == null) return null;
            if (GetPnPDrawingFiles().Any(d => string.Equals(d.ResolvedFilePath, full, StringComparison.OrdinalIgnoreCase)))
            {
                alreadyRegistered = true;
                return null;
            }
            var guid = System.Guid.NewGuid().ToString();
            var db = DataLinksManager.GetPnPDatabase();
            var table = db.Tables["PnPDrawings"];
            var row = table.NewRow();
            row["Path"] = full;
            row["PnPRelativePath"] = new FileHelper(OwnerFolder, full).RelativeFileName;
            row["Dwg"] = Path.GetFileName(full);
            table.Add(row);
            if (db.HasTable("PnPBase") && db.Tables["PnPBase"].AllColumns.Any(c => c.Name == "PnPGuid"))
                db.Execute("UPDATE PnPBase SET PnPGuid=@g WHERE PnPID=@id", ("@g", guid), ("@id", row.RowId));
            return guid;
        }

        /// <summary>Writes the part XML (the registered folders).</summary>
        public void Save()
        {
            if (_partXml != null) _partXml.Save(ProjectXmlPath);
        }

        private XElement? FindFolder(string guid) =>
            PartXml.Root?.Element("ProjectItems")?.Descendants("Folder")
                .FirstOrDefault(f => string.Equals((string?)f.Attribute("guid"), guid, StringComparison.OrdinalIgnoreCase));

        private PnPProjectFolder ToFolder(XElement e)
        {
            var relative = (string?)e.Attribute("relativePath") ?? "";
            var template = (string?)e.Attribute("template") ?? "";
            var absolute = Path.GetFullPath(Path.Combine(ResolvedProjectDwgDirectory, relative));
            var folder = new PnPProjectFolder
            {
                Guid = (string?)e.Attribute("guid") ?? "",
                Name = (string?)e.Attribute("name") ?? "",
                RelativeFolderPath = relative,
                AbsoluteFolderPath = absolute,
                UniversalFileName = absolute,
                TemplatePath = template.Length == 0 ? "" : Path.GetFullPath(Path.Combine(ProjectFolderPath, template)),
            };
            folder.Children.AddRange(e.Elements("Folder").Select(ToFolder));
            return folder;
        }

        /// <summary>
        /// The part's project tree: the registered folders (part XML), then the folders and drawings
        /// of its PnPDrawings table.
        /// </summary>
        public IEnumerable<PnPProjectItem> ProjectItems => RegisteredFolders().Concat(ProjectDrawingRegistry.Tree(this));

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
                var loaded = LoadPart((string?)part.Attribute("name") ?? "", Path.GetFullPath(Path.Combine(project.ProjectFolderPath, rel!)));
                loaded.Owner = project;
                project._parts.Add(loaded);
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
            DataLinkOperationOccurred?.Invoke(this, new DataLinkEventArgs(DataLinkAction.CustomDatabaseValueChanged, rowId, default));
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
