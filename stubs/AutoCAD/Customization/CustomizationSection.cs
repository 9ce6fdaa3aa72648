// Stand-in for the host's API (AcCui): a customization file opened for reading. A .cuix is a zip holding
// MenuGroup.cui (as 014's macro scanner reads it); a plain XML file is read as that MenuGroup.cui itself.
// The menu group name is the Name of the MenuGroup element (or of the root); partial menus are the texts of
// PartialCuiFile elements. A file that cannot be read or parsed gives its reason in CUIParseError.
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        public CustomizationSection(string fileName, bool readOnly, bool loadPartials)
        {
            try
            {
                var document = Read(fileName);
                var root = document.Root!;
                MenuGroupName = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "MenuGroup")?.Attribute("Name")?.Value
                    ?? root.Attribute("Name")?.Value ?? "";
                foreach (var partial in root.Descendants().Where(e => e.Name.LocalName == "PartialCuiFile"))
                    if (!string.IsNullOrWhiteSpace(partial.Value)) PartialCuiFiles.Add(partial.Value.Trim());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is System.Xml.XmlException)
            {
                CUIParseError.Add(fileName + ": " + ex.Message);
            }
        }

        public string MenuGroupName { get; } = "";
        public StringCollection PartialCuiFiles { get; } = new StringCollection();
        public StringCollection CUIParseError { get; } = new StringCollection();

        private static XDocument Read(string fileName)
        {
            using var stream = File.OpenRead(fileName);
            bool zip = stream.ReadByte() == 'P' && stream.ReadByte() == 'K';
            stream.Position = 0;
            if (!zip) return XDocument.Load(stream);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var entry = archive.GetEntry("MenuGroup.cui") ?? throw new InvalidDataException("MenuGroup.cui is missing.");
            using var menu = entry.Open();
            return XDocument.Load(menu);
        }
    }
}
