using System;
using System.Collections.Generic;

namespace Plant3DInteractiveExport.ThreeD;

/// <summary>
/// Deterministic, tolerance-based surface shading for one exported object's triangle mesh.
/// Shared edges join only faces whose angle is below one threshold; a gap leaves the seam sharp.
/// </summary>
public static class MeshShading
{
    /// <summary>
    /// Returns three doubles per entry of Triangles. It assumes every index lies within Positions,
    /// which ExportScene checks before calling.
    /// </summary>
    public static double[] CalculateCornerNormals(ExportObject obj, Action? checkpoint = null)
    {
        int cornerCount = obj.Triangles.Count;
        if (cornerCount % 3 != 0) throw new ArgumentException("Incomplete triangle mesh.", nameof(obj));
        int triangleCount = cornerCount / 3;
        var faceNormals = new double[triangleCount * 3];
        // Corner ids are t * 3 + k, and each array entry points toward its group's root in a
        // union-find forest.
        var parents = new int[cornerCount]; // One shading group per triangle corner.
        for (int i = 0; i < cornerCount; i++) parents[i] = i;
        var edges = new Dictionary<Edge, EdgeFaces>();

        // Keys the edge by its sorted vertex pair and swaps the corners along with the vertices.
        // FirstStart and SecondStart then both sit at the lower vertex, even though adjacent
        // triangles run the shared edge in opposite directions. A degenerate edge with equal
        // vertices is ignored.
        void AddEdge(int a, int b, int startCorner, int endCorner)
        {
            if (a == b) return;
            int edgeStart = a, edgeEnd = b;
            if (edgeStart > edgeEnd)
            {
                int vertex = edgeStart; edgeStart = edgeEnd; edgeEnd = vertex;
                int corner = startCorner; startCorner = endCorner; endCorner = corner;
            }
            var edge = new Edge(edgeStart, edgeEnd);
            if (edges.TryGetValue(edge, out var faces))
            {
                faces.Count++;
                // Only the first two triangles' corners are kept; later ones just raise Count.
                if (faces.Count == 2) { faces.SecondStart = startCorner; faces.SecondEnd = endCorner; }
            }
            else edges.Add(edge, new EdgeFaces { Count = 1, FirstStart = startCorner, FirstEnd = endCorner });
        }

        int Find(int item)
        {
            // Path halving: each visited node is relinked to its grandparent, which shortens later
            // searches.
            while (parents[item] != item) { parents[item] = parents[parents[item]]; item = parents[item]; }
            return item;
        }

        void Union(int a, int b)
        {
            int ra = Find(a), rb = Find(b);
            if (ra != rb) parents[rb] = ra;
        }

        for (int t = 0; t < triangleCount; t++)
        {
            if (t % 4096 == 0) checkpoint?.Invoke();
            int ia = obj.Triangles[t * 3], ib = obj.Triangles[t * 3 + 1], ic = obj.Triangles[t * 3 + 2];
            int pa = ia * 3, pb = ib * 3, pc = ic * 3;
            double abx = obj.Positions[pb] - obj.Positions[pa], aby = obj.Positions[pb + 1] - obj.Positions[pa + 1], abz = obj.Positions[pb + 2] - obj.Positions[pa + 2];
            double acx = obj.Positions[pc] - obj.Positions[pa], acy = obj.Positions[pc + 1] - obj.Positions[pa + 1], acz = obj.Positions[pc + 2] - obj.Positions[pa + 2];
            // Cross product AB × AC, left unnormalized; its length is twice the triangle area, so
            // larger faces weigh more in the group sums.
            faceNormals[t * 3] = aby * acz - abz * acy;
            faceNormals[t * 3 + 1] = abz * acx - abx * acz;
            faceNormals[t * 3 + 2] = abx * acy - aby * acx;

            AddEdge(ia, ib, t * 3, t * 3 + 1);
            AddEdge(ib, ic, t * 3 + 1, t * 3 + 2);
            AddEdge(ic, ia, t * 3 + 2, t * 3);
        }

        // cos 35° ≈ 0.819.
        double cosineTolerance = Math.Cos(35.0 * Math.PI / 180.0);
        int visitedEdges = 0;
        foreach (var edge in edges.Values)
        {
            if (++visitedEdges % 4096 == 0) checkpoint?.Invoke();
            if (edge.Count != 2) continue; // Boundary and defective nonmanifold edges cannot safely join faces.
            // The corner index divided by 3 recovers the owning triangle.
            int t0 = edge.FirstStart / 3, t1 = edge.SecondStart / 3;
            double l0 = Length(faceNormals, t0 * 3), l1 = Length(faceNormals, t1 * 3);
            // Zero-area triangles have no direction and are never merged across this edge.
            if (l0 <= 1e-30 || l1 <= 1e-30) continue;
            double cos = 0;
            for (int c = 0; c < 3; c++) cos += faceNormals[t0 * 3 + c] / l0 * faceNormals[t1 * 3 + c] / l1;
            // Example: faces 30° apart give cos ≈ 0.866, so both ends merge and the surface looks
            // smooth; faces at 90° give cos 0, so the seam stays sharp. Ends are paired lower
            // vertex with lower vertex and upper with upper.
            if (!(cos < cosineTolerance)) { Union(edge.FirstStart, edge.SecondStart); Union(edge.FirstEnd, edge.SecondEnd); }
        }

        // Sums are stored at each group's root corner, so every corner in a group later reads the
        // same total.
        var totals = new double[cornerCount * 3];
        for (int corner = 0; corner < cornerCount; corner++)
        {
            if (corner % 4096 == 0) checkpoint?.Invoke();
            int root = Find(corner), face = corner / 3;
            for (int c = 0; c < 3; c++) totals[root * 3 + c] += faceNormals[face * 3 + c];
        }
        var normals = new double[cornerCount * 3];
        for (int corner = 0; corner < cornerCount; corner++)
        {
            if (corner % 4096 == 0) checkpoint?.Invoke();
            int root = Find(corner) * 3;
            double length = Length(totals, root);
            // A group whose sum has no length, such as a lone degenerate triangle, falls back to
            // +Z (0, 0, 1).
            for (int c = 0; c < 3; c++) normals[corner * 3 + c] = length > 1e-30
                ? totals[root + c] / length : (c == 2 ? 1 : 0);
        }
        return normals;
    }

    /// <summary>
    /// Dictionary key for an edge; callers pass the smaller vertex first, so both directions map to
    /// one key.
    /// </summary>
    private readonly struct Edge : IEquatable<Edge>
    {
        private readonly int a, b;
        public Edge(int a, int b) { this.a = a; this.b = b; }
        public bool Equals(Edge other) => a == other.a && b == other.b;
        public override bool Equals(object obj) => obj is Edge edge && Equals(edge);
        public override int GetHashCode() => a * 397 ^ b;
    }

    /// <summary>
    /// A class rather than a struct, so updates made through the instance from TryGetValue persist
    /// in the dictionary.
    /// </summary>
    private sealed class EdgeFaces
    {
        public int Count, FirstStart, FirstEnd, SecondStart, SecondEnd;
    }

    /// <summary>
    /// Euclidean length of the three values starting at start.
    /// </summary>
    private static double Length(double[] data, int start)
        => Math.Sqrt(data[start] * data[start] + data[start + 1] * data[start + 1] + data[start + 2] * data[start + 2]);
}
