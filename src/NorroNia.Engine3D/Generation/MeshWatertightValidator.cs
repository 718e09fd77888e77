/*
 * Repairs a triangle mesh in place into one consistently wound solid, and tests whether a mesh is
 * closed. FinalizeSolid runs a fixed sequence: it clears non-finite vertices, drops duplicate and
 * out-of-range triangles, cleans and welds through MeshIndustrialFinisher, repeats those passes,
 * keeps the largest shell, makes neighbouring triangles agree in winding, then orients the result
 * outward. IsWatertight counts how often each undirected edge is used. The mesh passed in is
 * modified and returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Engine3D.Generation;

public static class MeshWatertightValidator
{
    public static Mesh3D FinalizeSolid(Mesh3D mesh, double requestedThicknessMm)
    {
        _ = requestedThicknessMm;
        // Runs first so that no later geometric pass sees NaN or infinity.
        SanitizeVertices(mesh);
        RemoveDuplicateTriangles(mesh);
        MeshIndustrialFinisher.RemoveInvalidTriangles(mesh, 1e-07);
        MeshIndustrialFinisher.WeldCloseVertices(mesh, 1e-05);
        // Deduplication and invalid-triangle removal run again after the weld, so triangles that
        // the weld makes identical or degenerate are caught as well.
        RemoveDuplicateTriangles(mesh);
        MeshIndustrialFinisher.RemoveInvalidTriangles(mesh, 1e-07);
        MeshIndustrialFinisher.KeepLargestConnectedShell(mesh);
        // This step only makes neighbours agree with triangle 0. Whether that shared orientation
        // points outward is left to the next call.
        PropagateWinding(mesh);
        MeshIndustrialFinisher.EnsureOutwardNormals(mesh);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Returns true only if every undirected edge is used exactly twice. A boundary edge counts 1
    /// and a non-manifold edge 3 or more. An empty mesh has no edges, so it returns true.
    /// </summary>
    public static bool IsWatertight(Mesh3D mesh)
    {
        return CountEdges(mesh).Values.All(count => count == 2);
    }

    private static void SanitizeVertices(Mesh3D mesh)
    {
        for (var i = 0; i < mesh.Vertices.Count; i++)
        {
            var p = mesh.Vertices[i];
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
            {
                // The vertex is replaced rather than removed, so every triangle index stays valid.
                mesh.Vertices[i] = new Point3D(0, 0, 0);
            }
        }
    }

    /// <summary>
    /// The key is the sorted vertex triple, so the same three vertices in any order or winding
    /// count as one triangle, and the first one keeps its order. Triangles with out-of-range
    /// indices are dropped, as are trailing indices that do not make a full triple.
    /// </summary>
    private static void RemoveDuplicateTriangles(Mesh3D mesh)
    {
        var unique = new HashSet<(int, int, int)>();
        var triangles = new List<int>(mesh.TriangleIndices.Count);
        for (var i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
        {
            var a = mesh.TriangleIndices[i];
            var b = mesh.TriangleIndices[i + 1];
            var c = mesh.TriangleIndices[i + 2];
            if (a < 0 || b < 0 || c < 0 || a >= mesh.Vertices.Count || b >= mesh.Vertices.Count || c >= mesh.Vertices.Count)
            {
                continue;
            }

            var key = CanonicalTriangle(a, b, c);
            if (!unique.Add(key))
            {
                continue;
            }

            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        mesh.TriangleIndices.Clear();
        mesh.TriangleIndices.AddRange(triangles);
    }

    private static void PropagateWinding(Mesh3D mesh)
    {
        var count = mesh.TriangleCount;
        if (count == 0)
        {
            return;
        }

        // Maps each undirected edge to every triangle that uses it.
        var edges = new Dictionary<(int, int), List<(int Triangle, bool Reverse)>>();
        for (var tri = 0; tri < count; tri++)
        {
            var a = mesh.TriangleIndices[tri * 3];
            var b = mesh.TriangleIndices[tri * 3 + 1];
            var c = mesh.TriangleIndices[tri * 3 + 2];
            AddEdge(edges, a, b, tri);
            AddEdge(edges, b, c, tri);
            AddEdge(edges, c, a, tri);
        }

        var needsFlip = new bool[count];
        var assigned = new bool[count];
        var queue = new Queue<int>();
        // The breadth-first search starts only at triangle 0. Triangles that cannot be reached
        // through shared edges are never assigned and keep their order.
        assigned[0] = true;
        queue.Enqueue(0);
        while (queue.Count > 0)
        {
            var tri = queue.Dequeue();
            var (a, b, c) = Triangle(mesh, tri);
            var directed = new[] { (a, b), (b, c), (c, a) };
            foreach (var edge in directed)
            {
                var key = Edge(edge.Item1, edge.Item2);
                if (!edges.TryGetValue(key, out var incident))
                {
                    continue;
                }

                foreach (var neighbor in incident)
                {
                    if (neighbor.Triangle == tri || assigned[neighbor.Triangle])
                    {
                        continue;
                    }

                    var neighborTri = Triangle(mesh, neighbor.Triangle);
                    // Consistent neighbours run their shared edge in opposite directions. If
                    // triangle (0,1,2) meets (1,0,3), they match, so the neighbour gets the same
                    // flip state. If it meets (0,1,3), which runs 0→1 the same way, the neighbour
                    // gets the opposite state.
                    var sameDirection = SameDirectedEdge(neighborTri, edge.Item1, edge.Item2);
                    needsFlip[neighbor.Triangle] = sameDirection ? !needsFlip[tri] : needsFlip[tri];
                    assigned[neighbor.Triangle] = true;
                    queue.Enqueue(neighbor.Triangle);
                }
            }
        }

        // Flips are applied only after the search, so every comparison above uses the stored
        // orders and each flip state is relative to triangle 0.
        for (var tri = 0; tri < count; tri++)
        {
            if (!needsFlip[tri])
            {
                continue;
            }

            var i = tri * 3;
            (mesh.TriangleIndices[i + 1], mesh.TriangleIndices[i + 2]) = (mesh.TriangleIndices[i + 2], mesh.TriangleIndices[i + 1]);
        }
    }

    /// <summary>
    /// Unlike RemoveDuplicateTriangles, this does not check whether indices are in range.
    /// </summary>
    private static Dictionary<(int, int), int> CountEdges(Mesh3D mesh)
    {
        var edges = new Dictionary<(int, int), int>();
        for (var i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
        {
            var a = mesh.TriangleIndices[i];
            var b = mesh.TriangleIndices[i + 1];
            var c = mesh.TriangleIndices[i + 2];
            AddEdge(edges, Edge(a, b));
            AddEdge(edges, Edge(b, c));
            AddEdge(edges, Edge(c, a));
        }

        return edges;
    }

    private static void AddEdge(Dictionary<(int, int), List<(int Triangle, bool Reverse)>> edges, int a, int b, int triangle)
    {
        var key = Edge(a, b);
        if (!edges.TryGetValue(key, out var list))
        {
            list = [];
            edges[key] = list;
        }

        // The flag is true when the triangle runs this edge from the lower index to the higher
        // one.
        list.Add((triangle, key.Item1 == a && key.Item2 == b));
    }

    private static void AddEdge(Dictionary<(int, int), int> edges, (int, int) key)
    {
        // If the key is missing, TryGetValue leaves count at 0, so a new edge starts at 1.
        edges.TryGetValue(key, out var count);
        edges[key] = count + 1;
    }

    private static (int, int) Edge(int a, int b)
        => a < b ? (a, b) : (b, a);

    /// <summary>
    /// A three-step compare-swap sort; for example, (9,5,2) becomes (5,9,2), then (5,2,9), then
    /// (2,5,9).
    /// </summary>
    private static (int, int, int) CanonicalTriangle(int a, int b, int c)
    {
        if (a > b)
        {
            (a, b) = (b, a);
        }

        if (b > c)
        {
            (b, c) = (c, b);
        }

        if (a > b)
        {
            (a, b) = (b, a);
        }

        return (a, b, c);
    }

    private static (int, int, int) Triangle(Mesh3D mesh, int index)
    {
        var i = index * 3;
        return (mesh.TriangleIndices[i], mesh.TriangleIndices[i + 1], mesh.TriangleIndices[i + 2]);
    }

    /// <summary>
    /// Checks the triangle's three directed edges a→b, b→c and c→a in their stored order.
    /// </summary>
    private static bool SameDirectedEdge((int, int, int) tri, int a, int b)
        => (tri.Item1 == a && tri.Item2 == b) || (tri.Item2 == a && tri.Item3 == b) || (tri.Item3 == a && tri.Item1 == b);
}
