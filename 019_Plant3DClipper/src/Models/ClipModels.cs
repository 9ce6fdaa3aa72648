/*
 * ClipBox is an axis-aligned box with ordered min and max bounds plus display settings. It is
 * built from two corners and a signed height, checked by Validate, and tested for overlap with
 * other bounds. ClipDimensionText converts dimensions to and from text so that values survive
 * unchanged, and it also accepts numbers typed in invariant format.
 */
using System.Globalization;
using Autodesk.AutoCAD.Geometry;
namespace Plant3DClipper.Models;
public sealed class ClipBox
{
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MinZ { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public double MaxZ { get; set; }
    public bool ExactClipping { get; set; } = true;
    public int ColorIndex { get; set; } = 5;
    public int Transparency { get; set; } = 90;
    /// <summary>
    /// All members are value types, so the memberwise copy is fully independent of the source.
    /// </summary>
    public ClipBox Clone()=>(ClipBox)MemberwiseClone();
    /// <summary>
    /// Corners may be given in any order because bounds are sorted. Zero or non-finite heights give
    /// null, and a negative height puts the box below the elevation. Without an appearance box, the
    /// defaults are exact clipping, colour 5 and transparency 90.
    /// </summary>
    public static ClipBox? FromFootprint(double firstX,double firstY,double elevation,
        double oppositeX,double oppositeY,double height,ClipBox? appearance=null)
    {
        if(!Finite(height)||height==0)return null;
        var box=appearance?.Clone()??new ClipBox();
        box.MinX=Math.Min(firstX,oppositeX);box.MaxX=Math.Max(firstX,oppositeX);
        box.MinY=Math.Min(firstY,oppositeY);box.MaxY=Math.Max(firstY,oppositeY);
        box.MinZ=Math.Min(elevation,elevation+height);
        box.MaxZ=Math.Max(elevation,elevation+height);
        return box.Validate()?box:null;
    }
    /// <summary>
    /// Requires finite bounds, strictly positive finite extents on every axis, colour index 1 to
    /// 255 and transparency 0 to 100.
    /// </summary>
    public bool Validate()=>Finite(MinX)&&Finite(MinY)&&Finite(MinZ)&&Finite(MaxX)&&Finite(MaxY)&&Finite(MaxZ)&&
                            MaxX>MinX&&MaxY>MinY&&MaxZ>MinZ&&Finite(MaxX-MinX)&&Finite(MaxY-MinY)&&Finite(MaxZ-MinZ)&&
                            ColorIndex>=1&&ColorIndex<=255&&Transparency>=0&&Transparency<=100;
    /// <summary>
    /// Inclusive on both ends, so boxes that only touch at a face count as intersecting.
    /// </summary>
    public bool Intersects(double minX,double minY,double minZ,double maxX,double maxY,double maxZ)=>
        maxX>=MinX&&minX<=MaxX&&maxY>=MinY&&minY<=MaxY&&maxZ>=MinZ&&minZ<=MaxZ;
    private static bool Finite(double n)=>!double.IsNaN(n)&&!double.IsInfinity(n);
}

internal static class ClipDimensionText
{
    /// <summary>
    /// G17 writes enough digits that parsing the text back with the same culture returns the same
    /// double.
    /// </summary>
    internal static string Format(double value,CultureInfo culture)=>value.ToString("G17",culture);
    internal static double Parse(string value,CultureInfo culture)
    {
        // Tries the given culture first and then invariant. NumberStyles.Float has no thousands
        // separators, so in a comma-decimal culture "2.5" fails the first attempt and is read as
        // 2.5 by the second.
        if(!double.TryParse(value,NumberStyles.Float,culture,out double parsed)&&
            !double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out parsed))
            throw new InvalidOperationException("Enter valid numbers in the box dimensions.");
        // Catches textual infinities and NaN, which the parsers can accept.
        if(double.IsNaN(parsed)||double.IsInfinity(parsed))
            throw new InvalidOperationException("Dimensions must be finite.");
        return parsed;
    }
}
