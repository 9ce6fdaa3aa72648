/*
 * Immutable record holding a fitting's profile, opening direction, port names, identifiers, pair
 * token, visibility flag and shape.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Plant3DCableBasket.Display
{
    internal sealed record TrayFittingState(
        TrayProfile Profile, TrayDisplayVector Opening,
        string FirstPort, string LastPort, string Spec, string PartGuid,
        string Script, string PairToken, bool OriginalVisible,
        TrayFittingShape Shape);
}
