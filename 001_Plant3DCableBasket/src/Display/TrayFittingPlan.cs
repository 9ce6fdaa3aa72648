/*
 * Holds a planned tray fitting: source object, first port, profile, opening and spec.
 */
namespace Plant3DCableBasket.Display;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

internal sealed record TrayFittingPlan(ObjectId Source, string FirstPort, TrayProfile Profile, Vector3d Opening,
    string Spec);
