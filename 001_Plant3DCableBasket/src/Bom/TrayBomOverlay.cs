/*
 * Highlights BOM components by merging the face geometry of every route target into one
 * subdivision mesh and showing it as a single topmost transient. The instance keeps that mesh, so
 * Clear, which runs at the start of each Show and from Dispose, can erase and release it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Bom;

internal sealed class TrayBomOverlay : IDisposable
{
    private SubDMesh? mesh;
    /// <summary>
    /// The same collection is passed when adding and when erasing the transient.
    /// </summary>
    private readonly IntegerCollection viewports = new();

    internal void Show(IEnumerable<TrayBomRouteTarget> targets)
    {
        Clear();
        using var vertices = new Point3dCollection();
        var faces = new Int32Collection();
        var count = 0;
        foreach (var target in targets)
        {
            var geometry = TrayBomComponentGeometry.Build(target.Route, target.ComponentPath);
            count += geometry.Count;
            // The face count is totalled across all targets after each target is built. Going over
            // 150,000 throws, so the whole highlight is cancelled rather than cut short.
            if (count > 150_000) { throw new InvalidDataException("This item group exceeds the component highlight display budget."); }
            foreach (var face in geometry)
            {
                // Repeated corners are dropped. A quad with two equal points becomes a triangle,
                // and a face with fewer than three distinct points is skipped.
                var vectors = new[] { face.A, face.B, face.C, face.D }.Distinct().ToArray();
                if (vectors.Length < 3) { continue; }
                var first = vertices.Count;
                foreach (var v in vectors) { vertices.Add(new Point3d(v.X, v.Y, v.Z).TransformBy(target.Transform)); }
                // Each face is written as its vertex count, then that many indices into the shared
                // vertex list, starting at first.
                faces.Add(vectors.Length);
                for (var i = 0; i < vectors.Length; i++) { faces.Add(first + i); }
            }
        }
        if (vertices.Count == 0) { return; }
        var subdMesh = new SubDMesh();
        try
        {
            subdMesh.SetSubDMesh(vertices, faces, 0);
            subdMesh.ColorIndex = 2;
            if (!TransientManager.CurrentTransientManager.AddTransient(
                    subdMesh, TransientDrawingMode.DirectTopmost, 128, viewports))
            { throw new InvalidDataException("The component highlight could not be displayed."); }
            // The field only takes the mesh once the transient was added. On any failure the catch
            // disposes it, so Clear never erases a mesh that was never shown.
            mesh = subdMesh;
        }
        catch
        {
            subdMesh.Dispose();
            throw;
        }
    }

    internal void Clear()
    {
        if (mesh is null) { return; }
        TransientManager.CurrentTransientManager.EraseTransient(mesh, viewports);
        mesh.Dispose(); mesh = null;
    }
    public void Dispose() => Clear();
}
