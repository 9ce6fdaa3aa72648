// Stand-in for the host's plant project API (Autodesk.ProcessPower.ProjectManager): a part's symbol and
// style drawing is projSymbolStyle.dwg in the project folder (the folder above the part's own folder),
// a stand-in drawing whose named objects dictionary holds the styles by dictionary name (PNP_STYLES);
// class display names are the DisplayName table attributes of the part database.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.ProjectManager
{
    public partial class Project
    {
        private Database? _symbolAndStyleDwg;

        /// <summary>The path of the part's symbol and style drawing.</summary>
        public string SymbolAndStyleCacheFile =>
            Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(ProjectXmlPath)) ?? "") ?? "", "projSymbolStyle.dwg");

        /// <summary>The symbol and style drawing, read once; null when the file does not exist.</summary>
        public Database? SymbolAndStyleDwg
        {
            get
            {
                if (_symbolAndStyleDwg != null || !File.Exists(SymbolAndStyleCacheFile)) return _symbolAndStyleDwg;
                var db = new Database(false, true);
                db.ReadDwgFile(SymbolAndStyleCacheFile, FileOpenMode.OpenForReadAndAllShare, false, null);
                return _symbolAndStyleDwg = db;
            }
        }

        /// <summary>Every style of the named dictionary of the style drawing, by style name.</summary>
        public Dictionary<string, ObjectId> GetAllStyles(string dictionaryName)
        {
            var result = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            var db = SymbolAndStyleDwg;
            if (db == null) return result;
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            if (!nod.Contains(dictionaryName)) return result;
            foreach (var entry in (DBDictionary)nod.GetAt(dictionaryName).GetObject(OpenMode.ForRead))
                result[entry.Key] = entry.Value;
            return result;
        }

        /// <summary>A class's DisplayName table attribute; the class name when it has none.</summary>
        public string GetClassDisplayName(string className)
        {
            var db = DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains(className)) throw new ArgumentException("No class " + className + ".", nameof(className));
            var value = db.Tables[className].GetTableAttributeValue("DisplayName");
            return string.IsNullOrWhiteSpace(value) ? className : value!;
        }
    }
}
