/*
 * Copies or compares the properties that decide how a companion entity looks, such as layer,
 * colour, linetype, lineweight, transparency and material, between two entities of one drawing.
 */
namespace Plant3DCableBasket.Display;

using Autodesk.AutoCAD.DatabaseServices;

/// <summary>Applies the source object's visible style to its companion.</summary>
internal static class TrayEntityStyle
{
    internal static void Copy(Entity source, Entity companion)
    {
        if (source.Database == null || source.Database != companion.Database)
            throw new ArgumentException("Tray style copying requires entities in the same drawing.");
        companion.LayerId = source.LayerId;
        companion.Color = source.Color;
        companion.LinetypeId = source.LinetypeId;
        companion.LinetypeScale = source.LinetypeScale;
        companion.LineWeight = source.LineWeight;
        companion.Transparency = source.Transparency;
        companion.MaterialId = source.MaterialId;
        // The plot style name is copied only when PlotStyleMode is false, and Matches skips the
        // same check under the same condition.
        if (!source.Database.PlotStyleMode) companion.PlotStyleNameId = source.PlotStyleNameId;
    }

    /// <summary>
    /// Checks the same properties Copy sets, so a companion matches right after Copy; a source with
    /// no database, or entities from different drawings, never match.
    /// </summary>
    internal static bool Matches(Entity source, Entity companion)
        => source.Database != null && source.Database == companion.Database
        && source.LayerId == companion.LayerId
        && source.Color.Equals(companion.Color)
        && source.LinetypeId == companion.LinetypeId
        && source.LinetypeScale == companion.LinetypeScale
        && source.LineWeight == companion.LineWeight
        && source.Transparency.Equals(companion.Transparency)
        && source.MaterialId == companion.MaterialId
        && (source.Database.PlotStyleMode || source.PlotStyleNameId == companion.PlotStyleNameId);
}
