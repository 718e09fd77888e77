using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Processing;

/// <summary>
/// Herramientas de reparación y limpieza para mallas de escaneo 3D.
/// </summary>
public static class MeshIndustrialFinisher
{
    /// <summary>
    /// Elimina triángulos degenerados (colineales con área insignificante o índices duplicados).
    /// Retorna la misma malla modificada.
    /// </summary>
    public static Mesh3D RemoveInvalidTriangles(Mesh3D mesh, double minArea = 1e-9)
    {
        var keepIndices = new List<int>(mesh.TriangleIndices.Count);
        for (int i = 0; i < mesh.TriangleIndices.Count; i += 3)
        {
            int i0 = mesh.TriangleIndices[i];
            int i1 = mesh.TriangleIndices[i + 1];
            int i2 = mesh.TriangleIndices[i + 2];

            // Índices duplicados → degenerado
            if (i0 == i1 || i1 == i2 || i0 == i2)
                continue;

            // Índice fuera de rango → descartar
            if (i0 < 0 || i1 < 0 || i2 < 0 ||
                i0 >= mesh.Vertices.Count || i1 >= mesh.Vertices.Count || i2 >= mesh.Vertices.Count)
                continue;

            var p0 = mesh.Vertices[i0];
            var p1 = mesh.Vertices[i1];
            var p2 = mesh.Vertices[i2];

            var cross = Vector3D.CrossProduct(p1 - p0, p2 - p0);
            double area = cross.Length * 0.5;
            if (!(area < minArea))
            {
                keepIndices.Add(i0);
                keepIndices.Add(i1);
                keepIndices.Add(i2);
            }
        }

        // Only triangles are removed; unreferenced vertices and their indices remain.
        mesh.TriangleIndices.Clear();
        mesh.TriangleIndices.AddRange(keepIndices);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Fusiona vértices que están a menos de <paramref name="tolerance"/> mm entre sí
    /// (suponiendo que pertenecen a la misma superficie).
    /// Implementa una grid espacial para ser eficiente con millones de puntos.
    /// </summary>
    public static Mesh3D WeldCloseVertices(Mesh3D mesh, double tolerance = 0.0001)
    {
        if (mesh.Vertices.Count == 0)
            return mesh;

        double invTol = 1.0 / tolerance;

        // Clave de celda → índice de vértice representante
        var cellMap = new Dictionary<(long, long, long), int>(mesh.Vertices.Count);

        // remapIndex[old] = new index
        var remapIndex = new int[mesh.Vertices.Count];
        var newVertices = new List<Point3D>(mesh.Vertices.Count);

        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var v = mesh.Vertices[i];

            bool finite = double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
            // Non-finite coordinates, or any beyond ±1e6, are moved to the origin. All such
            // vertices then share one cell and weld into a single vertex.
            if (!finite || Math.Abs(v.X) > 1e6 || Math.Abs(v.Y) > 1e6 || Math.Abs(v.Z) > 1e6)
            {
                v = new Point3D(0, 0, 0);
                mesh.Vertices[i] = v;
            }

            // Vertices merge by rounded cell, not by distance. With tolerance 0.0001, x = 0.00004
            // rounds to 0 and x = 0.00006 rounds to 1, so they stay apart although only 0.00002
            // apart.
            var key = (
                (long)Math.Round(v.X * invTol),
                (long)Math.Round(v.Y * invTol),
                (long)Math.Round(v.Z * invTol));

            // The first vertex to reach a cell becomes its representative and keeps its own
            // position. Later vertices are snapped to it, not averaged.
            if (!cellMap.TryGetValue(key, out int rep))
            {
                rep = newVertices.Count;
                newVertices.Add(v);
                cellMap[key] = rep;
            }

            remapIndex[i] = rep;
        }

        // Reescribir índices
        for (int t = 0; t < mesh.TriangleIndices.Count; t++)
            mesh.TriangleIndices[t] = remapIndex[mesh.TriangleIndices[t]];

        mesh.Vertices.Clear();
        mesh.Vertices.AddRange(newVertices);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();

        // Quitar triángulos degenerados creados por la fusión
        return RemoveInvalidTriangles(mesh, 1e-9);
    }

    // ──────────────────────────────────────────────────────────────
    // Subdivisión por puntos medios
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Subdivide cada triángulo en cuatro usando los puntos medios de sus aristas.
    /// Llama una sola vez: cuadruplica la cantidad de triángulos.
    /// </summary>
    public static Mesh3D Subdivide(Mesh3D mesh)
    {
        // Midpoints are appended after the original vertices, so existing indices stay valid.
        var positions = new List<Point3D>(mesh.Vertices);
        var outIndices = new List<int>(mesh.TriangleIndices.Count * 4);
        var midpointCache = new Dictionary<long, int>();

        for (int t = 0; t < mesh.TriangleIndices.Count; t += 3)
        {
            int i0 = mesh.TriangleIndices[t];
            int i1 = mesh.TriangleIndices[t + 1];
            int i2 = mesh.TriangleIndices[t + 2];

            int m01 = GetMidpoint(i0, i1, positions, midpointCache);
            int m12 = GetMidpoint(i1, i2, positions, midpointCache);
            int m20 = GetMidpoint(i2, i0, positions, midpointCache);

            // All four children keep the parent's winding, so their normals face the same side.
            outIndices.AddRange([i0, m01, m20]);
            outIndices.AddRange([i1, m12, m01]);
            outIndices.AddRange([i2, m20, m12]);
            outIndices.AddRange([m01, m12, m20]);
        }

        mesh.Vertices.Clear();
        mesh.Vertices.AddRange(positions);
        mesh.TriangleIndices.Clear();
        mesh.TriangleIndices.AddRange(outIndices);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Construye mapa de adyacencia por vértice (lista de vértices conectados).
    /// </summary>
    private static List<List<int>> BuildAdjacencyList(Mesh3D mesh)
    {
        // The HashSet drops neighbours repeated by adjacent triangles, so each neighbour counts
        // once in the average.
        var neighbors = new List<HashSet<int>>(mesh.Vertices.Count);
        for (int i = 0; i < mesh.Vertices.Count; i++)
            neighbors.Add(new HashSet<int>());

        for (int t = 0; t < mesh.TriangleIndices.Count; t += 3)
        {
            int i0 = mesh.TriangleIndices[t];
            int i1 = mesh.TriangleIndices[t + 1];
            int i2 = mesh.TriangleIndices[t + 2];
            neighbors[i0].Add(i1); neighbors[i0].Add(i2);
            neighbors[i1].Add(i0); neighbors[i1].Add(i2);
            neighbors[i2].Add(i0); neighbors[i2].Add(i1);
        }

        return [.. neighbors.Select(hs => hs.ToList())];
    }

    // ──────────────────────────────────────────────────────────────
    // Laplacian smooth
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Suavizado Laplaciano clásico: desplaza cada vértice hacia la media de sus vecinos.
    /// Nunca falla (no altera cantidad de vértices/triángulos), pero encoge ligeramente.
    /// Usa un buffer ping-pong para evitar asignaciones en iteraciones múltiples.
    /// </summary>
    public static Mesh3D LaplacianSmooth(Mesh3D mesh, int iterations = 2, double lambda = 0.5)
    {
        // Zero or negative iterations return the mesh without recalculating bounds or normals.
        if (iterations <= 0)
            return mesh;

        var adjacency = BuildAdjacencyList(mesh);
        var cur = mesh.Vertices.ToArray();
        var buf = new Point3D[cur.Length];

        for (int iter = 0; iter < iterations; iter++)
        {
            // Each vertex reads only positions from the previous iteration and writes to buf, so
            // the update order does not affect the result.
            for (int i = 0; i < cur.Length; i++)
            {
                var nbrs = adjacency[i];
                // Vertices used by no triangle keep their position.
                if (nbrs.Count == 0)
                {
                    buf[i] = cur[i];
                    continue;
                }

                double ax = 0d, ay = 0d, az = 0d;
                foreach (int n in nbrs)
                {
                    var np = cur[n];
                    ax += np.X;
                    ay += np.Y;
                    az += np.Z;
                }

                ax /= nbrs.Count;
                ay /= nbrs.Count;
                az /= nbrs.Count;

                // With lambda 0.5 the vertex moves halfway to the neighbour mean: x = 0 with a
                // mean of 2 becomes 1.
                var p = cur[i];
                buf[i] = new Point3D(
                    p.X + lambda * (ax - p.X),
                    p.Y + lambda * (ay - p.Y),
                    p.Z + lambda * (az - p.Z));
            }

            // Ping-pong: swap cur <-> buf, sin alloc
            (cur, buf) = (buf, cur);
        }

        mesh.Vertices.Clear();
        mesh.Vertices.AddRange(cur);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Suavizado Taubin λ/μ (Laplaciano con paso simétrico de signo contrario).
    /// Mantiene el volumen sin encoger. Ideal para escaneos que no deben perder masa.
    /// </summary>
    public static Mesh3D TaubinSmooth(Mesh3D mesh, int iterations = 5, double lambda = 0.5, double mu = -0.53)
    {
        if (iterations <= 0)
            return mesh;

        var adjacency = BuildAdjacencyList(mesh);
        var cur = mesh.Vertices.ToArray();
        var buf = new Point3D[cur.Length];

        // The negative mu, slightly larger in magnitude than lambda, pushes back after each lambda
        // step. With neighbours held fixed, an offset of 1 from their mean becomes 0.5 and then
        // 0.765.
        for (int iter = 0; iter < iterations; iter++)
        {
            // Semi-paso λ (relajación positiva)
            ApplyTaubinStep(lambda, ref cur, ref buf, adjacency);

            // Semi-paso μ (deshincha el efecto de λ — mantiene volumen)
            ApplyTaubinStep(mu, ref cur, ref buf, adjacency);
        }

        mesh.Vertices.Clear();
        mesh.Vertices.AddRange(cur);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// cur and buf are passed by ref so the swap at the end reaches the caller, whose cur then
    /// holds the result.
    /// </summary>
    private static void ApplyTaubinStep(double s, ref Point3D[] cur, ref Point3D[] buf, List<List<int>> adjacency)
    {
        for (int i = 0; i < cur.Length; i++)
        {
            var nbrs = adjacency[i];
            if (nbrs.Count == 0)
            {
                buf[i] = cur[i];
                continue;
            }

            double ax = 0d, ay = 0d, az = 0d;
            foreach (int n in nbrs)
            {
                var np = cur[n];
                ax += np.X;
                ay += np.Y;
                az += np.Z;
            }

            ax /= nbrs.Count;
            ay /= nbrs.Count;
            az /= nbrs.Count;

            var p = cur[i];
            buf[i] = new Point3D(
                p.X + s * (ax - p.X),
                p.Y + s * (ay - p.Y),
                p.Z + s * (az - p.Z));
        }

        // Ping-pong: swap cur <-> buf, sin alloc
        (cur, buf) = (buf, cur);
    }

    // ──────────────────────────────────────────────────────────────
    // Normals
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Orienta la malla para que la mayoría de las normales apunten hacia afuera del
    /// centroide de la malla.
    /// Útil cuando el escaneo generó normales con orientación arbitraria.
    /// </summary>
    public static Mesh3D EnsureOutwardNormals(Mesh3D mesh)
    {
        if (mesh.Vertices.Count == 0 || mesh.TriangleIndices.Count == 0)
            return mesh;

        // Centroide de la malla
        double cx = 0, cy = 0, cz = 0;
        // The centre is the plain average of all vertices, including ones no triangle uses, and is
        // not area-weighted.
        foreach (var v in mesh.Vertices) { cx += v.X; cy += v.Y; cz += v.Z; }
        cx /= mesh.Vertices.Count;
        cy /= mesh.Vertices.Count;
        cz /= mesh.Vertices.Count;
        var center = new Point3D(cx, cy, cz);

        int flippedCount = 0;
        int keptCount = 0;

        for (int i = 0; i < mesh.TriangleIndices.Count; i += 3)
        {
            int i0 = mesh.TriangleIndices[i];
            int i1 = mesh.TriangleIndices[i + 1];
            int i2 = mesh.TriangleIndices[i + 2];

            var p0 = mesh.Vertices[i0];
            var p1 = mesh.Vertices[i1];
            var p2 = mesh.Vertices[i2];

            var n = Vector3D.CrossProduct(p1 - p0, p2 - p0);

            // Centroide de la cara
            var faceCenter = new Point3D(
                (p0.X + p1.X + p2.X) / 3.0,
                (p0.Y + p1.Y + p2.Y) / 3.0,
                (p0.Z + p1.Z + p2.Z) / 3.0);

            var toOutside = faceCenter - center;

            // Because the test is !(dot >= 0), a zero dot counts as outward and a NaN one as
            // inward.
            bool isInward = !(Vector3D.DotProduct(n, toOutside) >= 0);

            if (isInward)
            {
                flippedCount++;
            }
            else
            {
                keptCount++;
            }
        }

        // Si más de la mitad están apuntando hacia adentro, invertimos toda la malla
        if (flippedCount > keptCount)
        {
            // A tie keeps the current orientation. The vote applies to the whole mesh, so faces
            // are never flipped individually. Swapping the second and third index reverses winding
            // and with it the face normal.
            for (int i = 0; i < mesh.TriangleIndices.Count; i += 3)
            {
                (mesh.TriangleIndices[i + 1], mesh.TriangleIndices[i + 2])
                    = (mesh.TriangleIndices[i + 2], mesh.TriangleIndices[i + 1]);
            }
        }

        mesh.RecalculateNormals();
        return mesh;
    }

    // ──────────────────────────────────────────────────────────────
    // Shell cleanup
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Mantiene sólo la primera componente conexa (shell) más grande.
    /// Tras escanear un objeto suelto en una mesa, la mesa suele este aislado
    /// del objeto por debajo. Esta función quita los trozos sueltos.
    /// </summary>
    public static Mesh3D KeepLargestConnectedShell(Mesh3D mesh)
    {
        if (mesh.TriangleIndices.Count == 0)
            return mesh;

        int vCount = mesh.Vertices.Count;

        // Construimos mapa de adyacencia por vértice
        var neighbors = new List<List<int>>(vCount);
        for (int i = 0; i < vCount; i++)
            neighbors.Add([]);

        for (int t = 0; t < mesh.TriangleIndices.Count; t += 3)
        {
            int a = mesh.TriangleIndices[t];
            int b = mesh.TriangleIndices[t + 1];
            int c = mesh.TriangleIndices[t + 2];
            neighbors[a].Add(b);
            neighbors[a].Add(c);
            neighbors[b].Add(a);
            neighbors[b].Add(c);
            neighbors[c].Add(a);
            neighbors[c].Add(b);
        }

        // BFS para encontrar componentes conexas
        var shellIndex = new int[vCount];
        for (int i = 0; i < vCount; i++) shellIndex[i] = -1;

        int currentShell = 0;
        var shellSizes = new List<int>();
        for (int i = 0; i < vCount; i++)
        {
            if (shellIndex[i] != -1) continue;

            int size = 0;
            // An explicit stack avoids deep recursion on large shells.
            var stack = new Stack<int>();
            stack.Push(i);
            shellIndex[i] = currentShell;

            while (stack.Count > 0)
            {
                int v = stack.Pop();
                // Shell size counts vertices, so a vertex used by no triangle forms its own shell
                // of size 1.
                size++;
                foreach (int n in neighbors[v])
                {
                    if (shellIndex[n] == -1)
                    {
                        shellIndex[n] = currentShell;
                        stack.Push(n);
                    }
                }
            }

            shellSizes.Add(size);
            currentShell++;
        }

        // Encontrar la shell más grande
        int largestShell = 0;
        // The strict > keeps the earliest shell found among equal sizes.
        for (int i = 1; i < shellSizes.Count; i++)
            if (shellSizes[i] > shellSizes[largestShell])
                largestShell = i;

        // Construimos la nueva lista con sólo los triángulos de la shell más grande
        var newTriIndices = new List<int>();
        for (int i = 0; i < mesh.TriangleIndices.Count; i += 3)
        {
            int i0 = mesh.TriangleIndices[i];
            // Testing only the first corner is enough, because all three corners of a triangle are
            // neighbours and share a shell.
            if (shellIndex[i0] == largestShell)
            {
                newTriIndices.Add(mesh.TriangleIndices[i]);
                newTriIndices.Add(mesh.TriangleIndices[i + 1]);
                newTriIndices.Add(mesh.TriangleIndices[i + 2]);
            }
        }

        // Reemplazar triángulos con los de la shell más grande
        mesh.TriangleIndices.Clear();
        // Vertices of dropped shells stay in the vertex list; only their triangles are removed.
        mesh.TriangleIndices.AddRange(newTriIndices);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    // ──────────────────────────────────────────────────────────────
    // Helpers internos
    // ──────────────────────────────────────────────────────────────

    private static int GetMidpoint(
        int a, int b,
        List<Point3D> positions,
        Dictionary<long, int> cache)
    {
        // The key is the unordered edge, with the smaller index in the high 32 bits, so two
        // triangles sharing an edge reuse one midpoint and leave no crack. Edges (5, 3) and (3, 5)
        // both give 3 << 32 | 5. The uint cast stops sign extension from overwriting the high
        // half.
        long key = a < b ? ((long)a << 32 | (uint)b) : ((long)b << 32 | (uint)a);
        if (cache.TryGetValue(key, out int cached))
            return cached;

        var pa = positions[a];
        var pb = positions[b];
        var mid = new Point3D(
            (pa.X + pb.X) * 0.5,
            (pa.Y + pb.Y) * 0.5,
            (pa.Z + pb.Z) * 0.5);

        int idx = positions.Count;
        positions.Add(mid);
        cache[key] = idx;
        return idx;
    }
}
