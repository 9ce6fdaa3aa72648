using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Plant3DCableBasket.Routing;

/// <summary>Converts tray millimetres to a drawing's native INSUNITS without changing display metric.</summary>
internal static class TrayDrawingUnits
{
    /// <param name="db">Target drawing database (metadata only; no document switch).</param>
    internal static TrayUnitScale For(Database db) => new((int)db.Insunits);

    /// <summary>
    /// Reads the active document on each access, so a document switch picks up the new drawing's
    /// units.
    /// </summary>
    internal static TrayUnitScale Active
    {
        get
        {
            // Falls through to an error when no document is active, because there is no drawing
            // whose units could be read.
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
                     ?? throw new InvalidOperationException("Open a drawing first.");
            return For(db);
        }
    }

    internal static void ScaleGeometry(Entity entity, Database db)
    {
        // The number of drawing units in one millimetre under the drawing's INSUNITS; when it is
        // exactly 1.0, the entity stays untransformed.
        double scale = For(db).ToDrawing(1.0);
        if (scale != 1.0)
            entity.TransformBy(Matrix3d.Scaling(scale, Point3d.Origin));
    }

    /// <summary>
    /// These overloads use the active drawing; pass an explicit scale when the target database is a
    /// different one.
    /// </summary>
    internal static Point3d ToDrawing(Display.TrayDisplayVector p) => ToDrawing(p, Active);
    internal static Point3d ToDrawing(Display.TrayDisplayVector p, TrayUnitScale units) =>
        new(units.ToDrawing(p.X), units.ToDrawing(p.Y), units.ToDrawing(p.Z));

    internal static Display.TrayDisplayVector ToPhysical(Point3d p) => ToPhysical(p, Active);
    internal static Display.TrayDisplayVector ToPhysical(Point3d p, TrayUnitScale units) =>
        new(units.ToPhysical(p.X), units.ToPhysical(p.Y), units.ToPhysical(p.Z));
}
