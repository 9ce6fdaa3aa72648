using Autodesk.AutoCAD.Colors;
using Plant3DColorRules.Models;

namespace Plant3DInteractiveExport.ThreeD;

/// <summary>Turns CAD and Color Rules colours into the viewer's RGB triples (0 to 1).</summary>
public static class ExportColorConverter
{
    /// <summary>A rule colour as RGB, or null when the bucket keeps the CAD colours.</summary>
    public static double[]? RuleRgb(RuleColor? color)
    {
        if (color == null) return null;
        if (color.Kind == RuleColorKind.Rgb) return TessellationQuality.DisplayColor(false, 0, color.R, color.G, color.B);
        return FromIndex(color.Aci);
    }

    /// <summary>
    /// A resolved CAD colour as RGB: index colours through the host's palette, true colours as
    /// they are. ByLayer and ByBlock that reach here have nothing left to follow and show grey.
    /// </summary>
    public static double[] CadRgb(Color color)
    {
        if (color == null || color.ColorMethod == ColorMethod.ByLayer || color.ColorMethod == ColorMethod.ByBlock || color.ColorMethod == ColorMethod.None)
            return new[] { .65, .72, .8 };
        if (color.ColorMethod == ColorMethod.ByColor) return TessellationQuality.DisplayColor(false, 0, color.Red, color.Green, color.Blue);
        if (color.ColorMethod == ColorMethod.Foreground) return FromIndex(7);
        return FromIndex(color.ColorIndex);
    }

    private static double[] FromIndex(short index)
    {
        if (index < 1 || index > 255) index = 7;
        int rgb = EntityColor.LookUpRgb((byte)index);
        return TessellationQuality.DisplayColor(true, index, (byte)(rgb >> 16 & 255), (byte)(rgb >> 8 & 255), (byte)(rgb & 255));
    }
}
