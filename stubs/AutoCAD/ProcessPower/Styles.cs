// Stand-in for the host's P&ID style API (Autodesk.ProcessPower.Styles, Autodesk.ProcessPower.PnIDObjects):
// a graphical style is an object of the project's symbol and style drawing (projSymbolStyle.dwg, a
// stand-in drawing), kept in its named objects dictionary under PNP_STYLES by style name; its symbol
// is a block of that drawing.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.ProcessPower.Styles
{
    public enum TagType { Untagged, Numeric, ByAssignment }

    /// <summary>A P&amp;ID graphical style: the class it draws, its symbol block and its tagging.</summary>
    public class Style : DBObject
    {
        public string ClassName { get => Get(""); set => Set(value); }
        /// <summary>The name of the symbol block in the style drawing.</summary>
        public string SymbolName { get => Get(""); set => Set(value); }
        public string Description { get => Get(""); set => Set(value); }
        public string SymbolPath { get => Get(""); set => Set(value); }
        public TagType TagType { get => Get(TagType.Untagged); set => Set(value); }
    }

    /// <summary>The style of a P&amp;ID line (drawn by the line, with no symbol block).</summary>
    public class LineStyle : Style { }
}

namespace Autodesk.ProcessPower.PnIDObjects
{
    using Autodesk.ProcessPower.Styles;

    public static class PnIDStyleUtils
    {
        /// <summary>The name a style is kept under in its dictionary; empty when the id is no style.</summary>
        public static string GetStyleNameFromId(ObjectId styleId)
        {
            if (styleId.IsNull || !(styleId.GetObject(OpenMode.ForRead) is Style style)) return "";
            return style.OwnerId.IsNull || !(style.OwnerId.GetObject(OpenMode.ForRead) is DBDictionary owner) ? "" : owner.NameAt(styleId) ?? "";
        }
    }
}
