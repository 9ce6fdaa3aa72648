/*
 * Turns a Plant 3D catalog part into preview data. NativePreviewEngine resolves the requested
 * part, exports it either directly or from its block drawing, checks the catalog fingerprint, and
 * copies part metadata into the result; most failures come back as an unsuccessful result rather
 * than an exception. NativeMeshCollector walks a block definition recursively inside one
 * caller-supplied transaction. It skips hidden and annotation entities, follows nested symbols
 * with composed transforms, and appends tessellated triangles to shared flat lists until Finish
 * packages them. NativePolygonTriangulator splits each collected face polygon into triangles by
 * ear clipping.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using SpecEditorPreview.Protocol;

namespace SpecEditorNativeBridge;

sealed class NativeMeshCollector
{
    /// <summary>
    /// Both caps are checked in AddMesh, which throws instead of truncating the mesh once either
    /// one would be exceeded.
    /// </summary>
    const int MaximumVertices = 2_000_000;
    const int MaximumTriangles = 2_000_000;
    readonly List<double> positions = [];
    readonly List<int> triangles = [];
    /// <summary>
    /// Holds the symbols on the current recursion chain. Each symbol is removed in ReadSymbol's
    /// finally, so the same block may appear in sibling branches, but a block reached again inside
    /// its own chain is reported as a cycle.
    /// </summary>
    readonly HashSet<ObjectId> path = [];
    /// <summary>
    /// Counts skipped curve, text, dimension and point entities for Notice; hidden entities are not
    /// counted.
    /// </summary>
    int annotations;
    Transaction transaction;
    public NativeMeshCollector(Transaction transaction) => this.transaction = transaction;

    public string Notice => annotations == 0 ? "" : $"Skipped {annotations} annotation/wire entities; no replacement solids were made.";
    public PreviewMesh Finish(string name)
    {
        // positions holds flat x,y,z triples, and triangles holds flat index triples into those
        // vertices (position index divided by 3).
        if (triangles.Count == 0) throw new InvalidOperationException("The native symbol contained no tessellatable surfaces.");
        return new PreviewMesh(name, "assembly", positions.ToArray(), triangles.ToArray());
    }

    public void ReadSymbol(ObjectId symbol, Matrix3d transform, int depth = 0)
    {
        // Read receives depth + 1 and passes the same depth back into ReadSymbol. So the top
        // symbol is depth 0, its entities depth 1, a nested block's symbol depth 1 and its
        // entities depth 2.
        if (depth > 32 || !path.Add(symbol)) throw new InvalidOperationException("Native symbol nesting is cyclic or too deep.");
        try
        {
            if (transaction.GetObject(symbol, OpenMode.ForRead) is not BlockTableRecord block) throw new InvalidOperationException("Plant symbol is not a block definition.");
            if (block.IsFromExternalReference || block.IsFromOverlayReference) throw new InvalidOperationException("External references in native content are unsupported; no partial preview was returned.");
            // Objects that are not entities are ignored.
            foreach (ObjectId id in block) if (transaction.GetObject(id, OpenMode.ForRead) is Entity entity) Read(entity, transform, depth + 1);
        }
        finally { path.Remove(symbol); }
    }

    void Read(Entity entity, Matrix3d transform, int depth)
    {
        if (depth > 32) throw new InvalidOperationException("Native entity nesting exceeds 32 levels.");
        if (!entity.Visible) return;
        // An entity on a layer that is off or frozen is dropped silently, like an invisible one.
        if (!entity.LayerId.IsNull && transaction.GetObject(entity.LayerId, OpenMode.ForRead) is LayerTableRecord layer && (layer.IsOff || layer.IsFrozen)) return;
        if (entity is Curve or DBText or MText or Dimension or DBPoint) { annotations++; return; }
        if (entity is BlockReference reference)
        {
            if (reference is MInsertBlock) throw new InvalidOperationException("Native multi-insert arrays are unsupported.");
            // Child coordinates pass first through the insert's own transform and then through the
            // outer one.
            ReadSymbol(reference.BlockTableRecord, transform * reference.BlockTransform, depth); return;
        }
        if (entity is InlineAsset inline) { ReadSymbol(inline.SymbolId, transform * inline.Ecs, depth); return; }
        if (entity is Solid3d or Surface)
        {
            Extents3d extents = entity.GeometricExtents;
            Vector3d size = extents.MaxPoint - extents.MinPoint;
            // Surface tolerance is 0.01% of the largest extent, clamped to 0.001–0.1. For a
            // 500-unit extent that gives 0.05; a 2-unit part gives 0.0002, raised to 0.001; a
            // 5000-unit part gives 0.5, capped at 0.1.
            double deviation = Math.Clamp(Math.Max(size.X, Math.Max(size.Y, size.Z)) * 0.0001, 0.001, 0.1);
            var options = new MeshFaceterData { FaceterMeshType = 2, FaceterDevSurface = deviation, FaceterDevNormal = 6, FaceterMaxGrid = 256, FaceterGridRatio = 0, FaceterMaxEdgeLength = 0, FaceterMinUGrid = 0, FaceterMinVGrid = 0 };
            MeshDataCollection mesh = SubDMesh.GetObjectMesh(entity, options);
            try
            {
                // The vertex array is disposed by using; the color and material arrays are
                // released in finally even if AddMesh throws.
                using var vertices = mesh.VertexArray;
                AddMesh(vertices, mesh.FaceArray, transform);
            }
            finally
            {
                (mesh.ColorArray as IDisposable)?.Dispose();
                (mesh.MaterialIdArray as IDisposable)?.Dispose();
            }
            return;
        }
        if (entity is SubDMesh subdMesh)
        {
            // Reads the subdivided (smoothed) vertices and faces rather than the control cage.
            using var vertices = subdMesh.SubDividedVertices;
            AddMesh(vertices, subdMesh.SubDividedFaceArray, transform);
            return;
        }
        if (entity is Face face)
        {
            using var vertices = new Point3dCollection();
            for (short i=0;i<4;i++) vertices.Add(face.GetVertexAt(i));
            var faces = new Int32Collection();
            // A Face whose third and fourth corners coincide is a triangle. Either way the face
            // list uses AddMesh's format of a count followed by that many indices.
            bool degenerate = vertices[2].DistanceTo(vertices[3]) < 1e-12;
            faces.Add(degenerate ? 3 : 4);
            for (int i=0;i<(degenerate?3:4);i++) faces.Add(i);
            AddMesh(vertices, faces, transform);
            return;
        }
        // Any other entity is exploded into temporary entities that are read recursively and
        // disposed afterwards. An empty explosion means the type is unsupported.
        using var exploded = new DBObjectCollection();
        entity.Explode(exploded);
        if (exploded.Count == 0) throw new InvalidOperationException("Unsupported native geometry: " + entity.GetType().Name);
        try { foreach (DBObject child in exploded) { if (child is not Entity childEntity) throw new InvalidOperationException("Native explosion returned a non-entity."); Read(childEntity, transform, depth + 1); } }
        finally { foreach (DBObject child in exploded) child.Dispose(); }
    }

    void AddMesh(Point3dCollection vertices, Int32Collection faces, Matrix3d transform)
    {
        // The vertex cap is checked for the whole batch before anything is appended. Vertices are
        // stored even if no face uses them.
        if (positions.Count / 3L + vertices.Count > MaximumVertices) throw new InvalidOperationException($"Native content exceeds the {MaximumVertices:N0}-vertex preview limit.");
        // Face indices are local to this batch and are offset by the number of vertices already
        // stored.
        int vertexBase = positions.Count / 3;
        var transformed = new Point3d[vertices.Count];
        for (int i=0;i<vertices.Count;i++)
        {
            var p = transformed[i] = vertices[i].TransformBy(transform);
            if (!double.IsFinite(p.X)||!double.IsFinite(p.Y)||!double.IsFinite(p.Z)) throw new InvalidOperationException("Native mesh contains non-finite vertices.");
            positions.Add(p.X); positions.Add(p.Y); positions.Add(p.Z);
        }

        int index = 0;
        while (index < faces.Count)
        {
            int count = faces[index++];
            // Face data is a run of records, each a count from 3 to 256 followed by that many
            // indices; a count that runs past the end is rejected.
            if (count<3 || count>256 || index+count > faces.Count) throw new InvalidOperationException("Native mesh face data is invalid.");
            var polygon = new int[count];
            for (int i=0;i<count;i++)
            {
                int vertex = faces[index++];
                if (vertex<0 || vertex>=vertices.Count) throw new InvalidOperationException("Native mesh face references an invalid vertex.");
                polygon[i]=vertex;
            }
            // Triangulator indices are positions within the polygon, mapped through polygon[] and
            // then vertexBase. With vertexBase 100 and polygon [4,5,6,7], triangle (0,1,2) becomes
            // 104,105,106.
            foreach ((int a, int b, int c) in NativePolygonTriangulator.Triangulate(polygon.Select(i => transformed[i]).ToArray()))
            {
                if (triangles.Count / 3 >= MaximumTriangles) throw new InvalidOperationException($"Native content exceeds the {MaximumTriangles:N0}-triangle preview limit.");
                triangles.Add(polygon[a] + vertexBase); triangles.Add(polygon[b] + vertexBase); triangles.Add(polygon[c] + vertexBase);
            }
        }
    }
}

static class NativePolygonTriangulator
{
    public static IEnumerable<(int A, int B, int C)> Triangulate(Point3d[] points)
    {
        // Triangles are returned unchanged, with no area check.
        if (points.Length == 3) { yield return (0, 1, 2); yield break; }
        var normal = new Vector3d(0, 0, 0);
        // Summing fan cross products gives a normal whose length is twice the polygon's area, even
        // for concave polygons.
        for (int i=0;i<points.Length;i++) normal += (points[i] - points[0]).CrossProduct(points[(i+1)%points.Length] - points[0]);
        int drop = Math.Abs(normal.X) > Math.Abs(normal.Y) ? 0 : 1;
        // Drops the axis where the normal is largest and keeps the other two, so the 2D projection
        // loses the least area. A normal of (0,0,5) first picks 1 on the X/Y tie, then switches to
        // 2, projecting onto XY.
        if (Math.Abs(normal.Z) > Math.Abs(drop == 0 ? normal.X : normal.Y)) drop = 2;
        var p = points.Select(point => point - points[0]).Select(v => drop == 0 ? new Point2d(v.Y,v.Z) : drop == 1 ? new Point2d(v.X,v.Z) : new Point2d(v.X,v.Y)).ToArray();
        // Shoelace sum gives twice the signed projected area, and its sign gives the winding that
        // convex corners must match.
        double area = 0; for (int i=0;i<p.Length;i++) area += p[i].X*p[(i+1)%p.Length].Y-p[(i+1)%p.Length].X*p[i].Y;
        if (Math.Abs(area)<1e-20) throw new InvalidOperationException("Native mesh contains a degenerate polygon.");
        // The tolerance scales with the area so that near-collinear tests work at any model size.
        double sign = Math.Sign(area), epsilon = Math.Max(1e-20, Math.Abs(area) * 1e-12);
        var remaining = Enumerable.Range(0, p.Length).ToList();
        while (remaining.Count>3)
        {
            bool clipped=false;
            for (int offset=0; offset<remaining.Count; offset++)
            {
                int ai = remaining[(offset+remaining.Count-1)%remaining.Count], bi = remaining[offset], ci = remaining[(offset+1)%remaining.Count];
                // Skips reflex or nearly straight corners, which cannot be ears.
                if (Cross(p[ai],p[bi],p[ci])*sign <= epsilon) continue;
                // The corner is rejected if any other remaining vertex lies inside or on the
                // candidate triangle.
                bool blocked = remaining.Any(i => i!=ai&&i!=bi&&i!=ci && Cross(p[ai],p[bi],p[i])*sign >= -epsilon && Cross(p[bi],p[ci],p[i])*sign >= -epsilon && Cross(p[ci],p[ai],p[i])*sign >= -epsilon);
                if (blocked) continue;
                // Clipping removes the middle vertex, and the scan restarts on the smaller
                // polygon.
                yield return (ai,bi,ci); remaining.RemoveAt(offset); clipped=true; break;
            }
            // No ear found, as with a self-intersecting outline, ends the polygon with an error
            // rather than emitting overlapping triangles.
            if (!clipped) throw new InvalidOperationException("Native mesh polygon could not be triangulated without changing its boundary.");
        }
        yield return (remaining[0],remaining[1],remaining[2]);
    }
    static double Cross(Point2d a,Point2d b,Point2d c)=>(b.X-a.X)*(c.Y-a.Y)-(b.Y-a.Y)*(c.X-a.X);
}

public static class NativePreviewEngine
{
    public static NativePreviewResult Process(NativePreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            // Thrown inside the try, so an empty ID also comes back as a failed result.
            if (request.RequestId == Guid.Empty) throw new InvalidDataException("A request ID is required.");
            var resolved = CatalogPartResolver.Resolve(request);
            PartSizeProperties sourcePart = resolved.Part;
            try
            {
                // A resolved block drawing selects the block export path; otherwise the part is
                // exported directly.
                NativePreviewResult result = resolved.BlockDrawing is null
                    ? NativePartExporter.Export(sourcePart, request.RequestId, resolved.SavedPortProperties)
                    : NativePartExporter.ExportBlock(sourcePart, request.RequestId, resolved.BlockDrawing, resolved.SavedPortProperties);
                // The fingerprint is checked after export. If this throws, the exported result is
                // discarded and the catch reports failure.
                CatalogPartResolver.VerifyFingerprint(request.CatalogPath, resolved.Fingerprint);
                // The notices are joined with single spaces. The temporary-override warning is
                // appended only when overrides were applied.
                return result with
                {
                    PartSizeId = sourcePart.PartGuid,
                    SourceFingerprint = resolved.Fingerprint,
                    FamilyId = sourcePart.PropValue("PartFamilyId")?.ToString(),
                    Description = sourcePart.PropValue("PartSizeLongDesc")?.ToString(),
                    GeometryName = resolved.BlockDrawing is null ? sourcePart.Name : $"DWG block {sourcePart.PartGuid}",
                    FromBlockDrawing = resolved.BlockDrawing is not null,
                    PartType = resolved.SavedPartType,
                    Parameters = resolved.Parameters,
                    ParameterPreviewSupported = resolved.ParameterPreviewSupported,
                    IsParameterPreview = resolved.AppliedParameterOverrides.Count > 0,
                    AppliedParameterOverrides = resolved.AppliedParameterOverrides,
                    Message = result.Message + " " + resolved.SelectionNotice + " " + resolved.ParameterNotice + (resolved.AppliedParameterOverrides.Count > 0 ? " LOCAL PARAMETER PREVIEW: numeric overrides are temporary; catalog and project data remain unchanged." : "")
                };
            }
            finally { sourcePart.Dispose(); }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException becomes an unsuccessful result with
            // empty geometry arrays, and the part is still disposed by the inner finally.
            return new NativePreviewResult(request.RequestId, false, "Native content request failed: " + exception.Message, "mm", [], []);
        }
    }
}
