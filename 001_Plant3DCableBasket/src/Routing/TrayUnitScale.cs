/*
 * Only INSUNITS 4 (millimetres) and 1 (inches) are accepted, and any other code fails on
 * construction.
 */
using System.IO;

namespace Plant3DCableBasket.Routing;

/// <summary>Tray records store native AutoCAD units; the UI and bill convert geometry to millimetres.</summary>
internal readonly record struct TrayUnitScale
{
    internal TrayUnitScale(int insunits)
    {
        Insunits = insunits;
        // Reading the property makes the constructor throw for unsupported units.
        // default(TrayUnitScale) skips this check and throws on its first conversion instead.
        _ = MillimetresPerUnit;
    }

    internal int Insunits { get; }
    internal double MillimetresPerUnit => Insunits switch
    {
        4 => 1,
        1 => 25.4,
        _ => throw new InvalidDataException("Cable Tray requires a millimetre or inch drawing (INSUNITS = 4 or 1).")
    };
    internal string Symbol => Insunits == 1 ? "in" : "mm";
    /// <summary>
    /// In an inch drawing, 10 units become 254 mm, and ToDrawing reverses the conversion.
    /// </summary>
    internal double ToPhysical(double drawingLength) => drawingLength * MillimetresPerUnit;
    internal double ToDrawing(double millimetres) => millimetres / MillimetresPerUnit;
    internal void RequireSavedUnits(int savedInsunits)
    {
        // Compares only the integer codes and converts no geometry.
        if (savedInsunits != Insunits)
        {
            throw new InvalidDataException("This component was saved in different drawing units. Restore its original INSUNITS or redraw it; changing INSUNITS alone does not convert geometry.");
        }
    }
}
