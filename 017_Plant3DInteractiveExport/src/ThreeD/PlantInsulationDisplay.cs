/*
 * Reads Plant insulation system variables and turns an insulation transparency setting into an
 * opacity.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
namespace Plant3DInteractiveExport.ThreeD
{
    internal static class PlantInsulationDisplay
    {
        /// <summary>
        /// Returns true only when PLANTINSULATIONDISPLAY converts to 1; a read or conversion
        /// failure records an issue and returns false, so insulation is left out.
        /// </summary>
        internal static bool Read(ICollection<string> issues)
        {
            try
            {
                return Convert.ToInt32(Application.GetSystemVariable("PLANTINSULATIONDISPLAY"), CultureInfo.InvariantCulture) == 1;
            }
            catch (Exception e)
            {
                issues.Add("Plant insulation display could not be read; insulation is omitted rather than assuming it is visible. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Any failure returns fallback without recording an issue.
        /// </summary>
        internal static int ReadInteger(string name, int fallback)
        {
            try { return Convert.ToInt32(Application.GetSystemVariable(name), CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        /// <summary>
        /// Values 0 to 90 map to 1 - value / 100, for example 25 gives 0.75; -2 uses the pipe
        /// transparency, or else the pipe layer's, when given by alpha; -1 uses the insulation
        /// layer's alpha; every other case keeps 0.3.
        /// </summary>
        internal static double ResolveOpacity(int transparency, LayerTableRecord? insulationLayer,
            LayerTableRecord? pipeLayer, Transparency? pipeTransparency = null)
        {
            double opacity = .3;
            if (transparency is >= 0 and <= 90) opacity = 1.0 - transparency / 100.0;
            else
            {
                var layer = transparency == -2 ? pipeLayer : transparency == -1 ? insulationLayer : null;
                // On Plant's pipe layer, "Same as Pipe" follows the pipe style;
                // matching insulation layers follow that layer's transparency.
                if (transparency == -2 && pipeTransparency is { IsByAlpha: true })
                    opacity = pipeTransparency.Value.Alpha / 255.0;
                else if (layer is not null && layer.Transparency.IsByAlpha) opacity = layer.Transparency.Alpha / 255.0;
            }
            // Only opacities from 0 up to but not including 1 are returned; anything else becomes
            // 0.3.
            return opacity is >= 0 and < 1 ? opacity : .3;
        }
    }
}
