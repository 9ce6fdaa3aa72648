/*
 * Keeps a preview mesh in drawing units and draws it as one shell. SetFaces replaces the mesh,
 * Draw shows nothing until SetFaces has stored a face, and Dispose releases the point collection.
 */
namespace Plant3DCableBasket.Routing;
internal sealed class TrayPreviewGraphics : IDisposable
{
    private Autodesk.AutoCAD.Geometry.Point3dCollection? points; private Autodesk.AutoCAD.Geometry.IntegerCollection? indices;
    internal void SetFaces(IReadOnlyList<TrayPreviewFace> faces)
    {
        points?.Dispose(); points = new(); indices = new();
        var unit = TrayDrawingUnits.Active;
        foreach (var face in faces)
        {
            // Repeated corners are removed, so a quad with two equal corners becomes a triangle; a
            // face with fewer than three distinct corners is skipped.
            var values = new[] { face.A, face.B, face.C, face.D }.Distinct().ToArray();
            if (values.Length < 3) continue;
            int start = points.Count;
            foreach (var p in values) points.Add(TrayDrawingUnits.ToDrawing(p, unit));
            // Shell face lists give each face's vertex count followed by its indices into points.
            indices.Add(values.Length); for (int i = 0; i < values.Length; i++) indices.Add(start + i);
        }
    }
    internal void Draw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw, short color)
    {
        draw.SubEntityTraits.Color = color;
        if (points is { Count: > 0 } && indices != null) draw.Geometry.Shell(points, indices, null, null, null, true);
    }
    public void Dispose() { points?.Dispose(); points = null; indices = null; }
}
