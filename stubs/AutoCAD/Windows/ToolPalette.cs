// Stand-in for the host's tool palette API (Autodesk.AutoCAD.Windows.ToolPalette): catalog items read
// from their XML files (Catalog, Palette, Tool elements with ItemID idValue and Properties/ItemName).
// A tool's behaviour comes from its stock tool, which the host implements natively: the stand-in
// has none, so CreateAcadTool gives null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Windows.ToolPalette
{
    [Flags]
    public enum SaveFlags { None = 0 }

    public class CatalogItem : IDisposable
    {
        private readonly List<CatalogItem> _children = new List<CatalogItem>();

        public Guid ID { get; set; }
        public string Name { get; set; } = "";
        public Uri? Url { get; set; }
        public int ChildCount => _children.Count;
        public CatalogItem GetChild(int index) => _children[index];
        public void AddChild(CatalogItem item) => _children.Add(item);
        public void DeleteChild(CatalogItem item) => _children.Remove(item);

        /// <summary>Reads a Catalog, Palette or Tool XML file; null for any other root.</summary>
        public static CatalogItem? FromFile(string fileName)
        {
            var item = Read(XDocument.Load(fileName).Root);
            if (item != null) item.Url = new Uri(Path.GetFullPath(fileName));
            return item;
        }

        private static CatalogItem? Read(XElement? element)
        {
            CatalogItem? item = element?.Name.LocalName switch
            {
                "Catalog" => new Catalog(),
                "Palette" => new Palette(),
                "Tool" => new Tool { StockToolId = Guid.TryParse((string?)element.Element("StockToolRef")?.Attribute("idValue"), out var stock) ? stock : Guid.Empty },
                _ => null,
            };
            if (item == null) return null;
            item.ID = Guid.TryParse((string?)element!.Element("ItemID")?.Attribute("idValue"), out var id) ? id : Guid.Empty;
            item.Name = (string?)element.Element("Properties")?.Element("ItemName") ?? "";
            foreach (var child in element.Elements("Tools").Elements().Concat(element.Elements("Palettes").Elements()))
                if (Read(child) is { } read) item._children.Add(read);
            return item;
        }

        private XElement Write() => new XElement(this is Catalog ? "Catalog" : this is Palette ? "Palette" : "Tool",
            new XElement("ItemID", new XAttribute("idValue", ID.ToString("B").ToUpperInvariant())),
            new XElement("Properties", new XElement("ItemName", Name)),
            this is Tool tool ? new XElement("StockToolRef", new XAttribute("idValue", tool.StockToolId.ToString("B").ToUpperInvariant())) : null,
            _children.Count == 0 ? null : new XElement(this is Catalog ? "Palettes" : "Tools", _children.Select(c => c.Write())));

        /// <summary>Writes the item and its children to the file the Url names.</summary>
        public void Save(Uri url, SaveFlags flags)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(url.LocalPath)!);
            new XDocument(Write()).Save(url.LocalPath);
        }

        public virtual void Dispose() { }
    }

    public class Catalog : CatalogItem { }

    public class Palette : CatalogItem { }

    public class Tool : CatalogItem
    {
        public Guid StockToolId { get; set; }

        /// <summary>The tool's native implementation; the stand-in has no stock tools, so null.</summary>
        public object? CreateAcadTool(bool suppressReparameterization) => null;

        /// <summary>Runs the tool in the drawing window; needs CreateAcadTool's native tool.</summary>
        public void Execute(int flags, System.Windows.Interop.IWin32Window window, System.Drawing.Point point)
            => throw new InvalidOperationException("The stock tool of " + Name + " is not available.");
    }

    public class ToolPaletteManager
    {
        public static ToolPaletteManager Manager { get; } = new ToolPaletteManager();
        /// <summary>The tool palette file locations (TPFILEPATH style, separated by ';').</summary>
        public string CatalogPath { get; set; } = "";
        public List<CatalogItem> Catalogs { get; } = new List<CatalogItem>();
    }
}
