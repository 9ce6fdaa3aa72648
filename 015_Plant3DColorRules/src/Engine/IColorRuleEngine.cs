using Autodesk.AutoCAD.ApplicationServices;
using Plant3DColorRules.Models;

namespace Plant3DColorRules.Engine
{
    /// <summary>Recolors the open Piping drawings' display by a color set (see <see cref="ColorRuleEngine" />).</summary>
    public interface IColorRuleEngine
    {
        /// <summary>True while a color set is applied.</summary>
        bool IsActive { get; }

        /// <summary>Per-drawing counts and timings on the command line.</summary>
        bool Verbose { get; set; }

        /// <summary>Applies the set to every open Piping drawing and its xrefs; returns the summary line.</summary>
        string Apply(ColorSet set, Document document);

        /// <summary>Removes the coloring and restores the drawn colors.</summary>
        void Clear();

        /// <summary>The legend of the applied set with object counts; empty when nothing is applied.</summary>
        ColorRuleLegend GetLegend();

        /// <summary>The distinct values of a property in the drawing and its xrefs, with their counts.</summary>
        ScanResult ScanDistinctValues(Document document, string propertyName,
            ColorPropertySource source = ColorPropertySource.Component);
    }
}
