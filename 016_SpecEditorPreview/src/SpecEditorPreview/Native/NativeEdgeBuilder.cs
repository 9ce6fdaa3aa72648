/*
 * Finds the outline edges of a native preview's triangle meshes and draws them as thin dark
 * prisms. FindFeatures checks the meshes, takes their shared bounding box and welds vertices that
 * round to the same grid cell across all meshes. It then drops collapsed and repeated triangles
 * and records, for each undirected edge, how many triangles use it and whether their normals bend
 * past 30 degrees. Edges used once, or marked as creases, come back with the welded points and the
 * box diagonal. Build turns each of those edges into a prism whose width scales with that
 * diagonal, then freezes the group.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SpecEditorPreview.Protocol;

namespace SpecEditorPreview.Native;

internal static class NativeEdgeBuilder
{
    private const int MaximumFeatureEdges = 100_000;
    private const int MaximumTopologyEdges = 1_500_000;

    /// <summary>
    /// About 0.866. A shared edge counts as a crease when the dot product of the two normals falls
    /// below this, meaning the faces meet at more than 30 degrees.
    /// </summary>
    internal static readonly double CreaseCosine = Math.Cos(30.0 * Math.PI / 180.0);

    internal static Model3DGroup Build(NativePreviewResult result)
    {
        return Build(FindFeatures(result));
    }

    internal static Model3DGroup Build(Features features)
    {
        var group = new Model3DGroup();
        if (features.Edges.Count == 0)
        {
            ((System.Windows.Freezable)group).Freeze();
            return group;
        }

        // The half width is 0.065% of the diagonal, clamped. A diagonal of 100 gives 0.065, while
        // 10,000 would give 6.5 and is clamped to 1.5.
        var halfWidth = Math.Clamp(features.Diagonal * 0.00065, 0.0001, 1.5);
        var mesh = new MeshGeometry3D();
        foreach (var edge in features.Edges)
        {
            AddPrism(mesh, features.Points[edge.A], features.Points[edge.B], halfWidth);
        }

        // The back faces use the same material, so each prism shows whichever way its triangles
        // wind.
        var material = new DiffuseMaterial(new SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 43, 43)));
        group.Children.Add(new GeometryModel3D(mesh, material)
        {
            BackMaterial = material
        });
            ((System.Windows.Freezable)group).Freeze();

        return group;
    }

    /// <summary>
    /// This runs the whole analysis just to count edges, so it throws the same errors as
    /// FindFeatures.
    /// </summary>
    internal static int FeatureEdgeCount(NativePreviewResult result)
    {
        return FindFeatures(result).Edges.Count;
    }

    internal static Features FindFeatures(NativePreviewResult result)
    {
        ArgumentNullException.ThrowIfNull(result, nameof(result));
        if (!result.Success || result.Meshes is null)
        {
            throw new System.IO.InvalidDataException("A successful native preview is required for feature edges.");
        }

        // The first pass checks the array shapes and finite coordinates and builds the bounding
        // box. Welding keys are offsets from the box minimum, so the box must be complete before
        // welding starts.
        var bounding = Rect3D.Empty;
        foreach (var mesh in result.Meshes)
        {
            if (mesh.Positions is null || mesh.Triangles is null || mesh.Positions.Length % 3 != 0 || mesh.Triangles.Length % 3 != 0)
            {
                throw new System.IO.InvalidDataException("Native mesh arrays are invalid.");
            }

            for (var index = 0; index < mesh.Positions.Length; index += 3)
            {
                var x = mesh.Positions[index];
                var y = mesh.Positions[index + 1];
                var z = mesh.Positions[index + 2];
                if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
                {
                    throw new System.IO.InvalidDataException("Native mesh contains non-finite positions.");
                }
                bounding.Union(new Point3D(x, y, z));
            }
        }

        // If there are no positions at all, the result is empty with diagonal 0, and Build turns
        // that into an empty frozen group.
        if (bounding.IsEmpty)
        {
            return new Features(new List<Point3D>(), new List<Edge>(), 0);
        }

        var diagonal = Math.Sqrt(bounding.SizeX * bounding.SizeX + bounding.SizeY * bounding.SizeY + bounding.SizeZ * bounding.SizeZ);
        if (!double.IsFinite(diagonal))
        {
            throw new System.IO.InvalidDataException("Native mesh extent is too large for feature edges.");
        }

        // The weld step is 1e-8 of the diagonal, clamped to between 1e-7 and 1e-5. A diagonal of
        // 100 gives 1e-6; a diagonal of 1 gives 1e-8, which is raised to 1e-7.
        var tolerance = Math.Clamp(diagonal * 0.00000001, 0.0000001, 0.00001);
        var welded = new Dictionary<WeldedPoint, int>();
        var weldedPoints = new List<Point3D>();
        var edges = new Dictionary<Edge, Adjacency>();
        var triangleSignatures = new HashSet<Triangle>();

        foreach (var mesh in result.Meshes)
        {
            var vertexMap = new int[mesh.Positions!.Length / 3];
            for (var index = 0; index < vertexMap.Length; index++)
            {
                var point = new Point3D(
                    mesh.Positions[index * 3],
                    mesh.Positions[index * 3 + 1],
                    mesh.Positions[index * 3 + 2]);
                var key = new WeldedPoint(
                    Quantize(point.X - bounding.X, tolerance),
                    Quantize(point.Y - bounding.Y, tolerance),
                    Quantize(point.Z - bounding.Z, tolerance));
                // The first point to reach a cell keeps its exact coordinates, and every later
                // point in that cell reuses its index.
                if (!welded.TryGetValue(key, out var welding))
                {
                    welding = weldedPoints.Count;
                    welded[key] = welding;
                    weldedPoints.Add(point);
                }
                vertexMap[index] = welding;
            }

            for (var index = 0; index < mesh.Triangles!.Length; index += 3)
            {
                var a = Map(mesh.Triangles[index], vertexMap);
                var b = Map(mesh.Triangles[index + 1], vertexMap);
                var c = Map(mesh.Triangles[index + 2], vertexMap);
                // Triangles whose corners welded together are skipped.
                if (a == b || b == c || c == a) continue;
                // The indices are sorted so that any winding, or a copy in another mesh, gives the
                // same signature. The middle value is sum minus min minus max: for (7,2,5) it is
                // 14-2-7=5.
                var signature = new Triangle(Math.Min(a, Math.Min(b, c)), a + b + c - Math.Min(a, Math.Min(b, c)) - Math.Max(a, Math.Max(b, c)), Math.Max(a, Math.Max(b, c)));
                if (!triangleSignatures.Add(signature)) continue;
                var normal = Vector3D.CrossProduct(weldedPoints[b] - weldedPoints[a], weldedPoints[c] - weldedPoints[a]);
                // Triangles with almost no area have no usable normal, so they add no edges.
                if (!double.IsFinite(normal.Length) || normal.Length < 1e-14) continue;
                normal.Normalize();
                AddEdge(a, b, normal);
                AddEdge(b, c, normal);
                AddEdge(c, a, normal);
            }
        }

        var selected = new List<Edge>();
        foreach (var edge in edges)
        {
            // Edges used by one triangle are open borders; edges marked as creases are sharp
            // folds.
            if (edge.Value.Count == 1 || edge.Value.Crease)
            {
                // Going over the limit throws instead of cutting the list short.
                if (selected.Count >= MaximumFeatureEdges)
                    throw new System.IO.InvalidDataException("Native feature edges exceed the 100,000-edge overlay limit.");
                selected.Add(edge.Key);
            }
        }

        return new Features(weldedPoints, selected, diagonal);

        int Map(int index, int[] map)
        {
            if (index < 0 || index >= map.Length) throw new System.IO.InvalidDataException("Native mesh has an invalid triangle index.");
            return map[index];
        }

        long Quantize(double value, double step)
        {
            // Example: an offset of 0.0000035 with step 1e-6 rounds to 4.
            var quantized = Math.Round(value / step);
            if (!double.IsFinite(quantized) || quantized >= long.MaxValue || quantized <= long.MinValue)
            {
                throw new System.IO.InvalidDataException("Native mesh coordinates exceed the feature-edge welding range.");
            }
            return (long)quantized;
        }

        void AddEdge(int a, int b, Vector3D normal)
        {
            // Storing the edge as (min,max) lets both directions of travel share one entry.
            var canonical = new Edge(Math.Min(a, b), Math.Max(a, b));
            if (edges.TryGetValue(canonical, out var old))
            {
                // Each new normal is compared only with the normal of the first triangle stored
                // for the edge. Normals that are almost equal or exactly opposite give |dot| near
                // 1 and are not creases. A 90-degree fold gives dot 0 and is a crease; a 20-degree
                // fold gives about 0.94 and is not.
                var dot = Math.Clamp(Vector3D.DotProduct(old.Normal, normal), -1, 1);
                var normalDiffers = Math.Abs(dot) < 0.9999999999;
                var crease = normalDiffers && dot < CreaseCosine - 1e-10;
                edges[canonical] = new Adjacency(old.Count + 1, old.Normal, old.Crease || crease);
                return;
            }
            // This limit counts distinct edges, not triangles.
            if (edges.Count >= MaximumTopologyEdges)
            {
                throw new System.IO.InvalidDataException("Native mesh topology exceeds the feature-edge processing limit.");
            }
            edges.Add(canonical, new Adjacency(1, normal, false));
        }
    }

    /// <summary>
    /// Adds a box with a square cross-section of side 2*halfWidth around the segment: 8 corners and
    /// 12 triangles.
    /// </summary>
    internal static void AddPrism(MeshGeometry3D mesh, Point3D start, Point3D end, double halfWidth)
    {
        var axis = end - start;
        // Segments shorter than 1e-12 add nothing.
        if (axis.Length < 1e-12) return;
        axis.Normalize();
        // The seed is chosen so it is never nearly parallel to the axis, which keeps the cross
        // product from vanishing.
        var seed = Math.Abs(axis.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(0, 1, 0);
        var side = Vector3D.CrossProduct(axis, seed);
        side.Normalize();
        side *= halfWidth;
        // The axis is a unit vector and side is perpendicular to it, so depth also has length
        // halfWidth.
        var depth = Vector3D.CrossProduct(axis, side);
        // Local indices 0 to 7 are shifted past the vertices already in the shared mesh.
        var offset = mesh.Positions.Count;
        mesh.Positions.Add(start - side - depth);
        mesh.Positions.Add(start + side - depth);
        mesh.Positions.Add(start + side + depth);
        mesh.Positions.Add(start - side + depth);
        mesh.Positions.Add(end - side - depth);
        mesh.Positions.Add(end + side - depth);
        mesh.Positions.Add(end + side + depth);
        mesh.Positions.Add(end - side + depth);
        // These are two end caps followed by the four long sides, two triangles each.
        int[] localIndices = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };

        foreach (var index in localIndices) mesh.TriangleIndices.Add(offset + index);
    }

    private readonly record struct WeldedPoint(long X, long Y, long Z);
    internal readonly record struct Edge(int A, int B);
    private readonly record struct Triangle(int A, int B, int C);
    /// <summary>
    /// Count is how many distinct triangles share the edge. Normal belongs to the first of them.
    /// Crease stays true once set.
    /// </summary>
    private readonly record struct Adjacency(int Count, Vector3D Normal, bool Crease);

    /// <summary>
    /// Edge.A and Edge.B index into Points.
    /// </summary>
    internal sealed record Features(List<Point3D> Points, List<Edge> Edges, double Diagonal);
}
