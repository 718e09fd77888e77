/*
 * Builds meshes for the tests. Build fills a top and a bottom sheet over a grid of length stations
 * by points across, then indexes quads with opposite winding on the two sheets before recomputing
 * bounds and normals. Box gives a simple closed shape, and Transform gives a copy with every
 * vertex mapped.
 */
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Tests;

/// <summary>
/// Pie sintético cerrado para las pruebas: talón, arco medial elevado, metatarsos y dedos,
/// con la punta hacia +X, la planta en Z = 0 y (pie derecho) el lado medial en +Y.
/// </summary>
public static class SyntheticFoot
{
    public static Mesh3D Build(double lengthMm = 255, bool left = false, double archMm = 20, int stations = 48, int across = 16)
    {
        var side = left ? -1.0 : 1.0;
        var (halfWidth, height) = (new[] { 27.0, 31, 33, 31, 32, 42, 50, 48, 40, 28, 20 }, new[] { 22.0, 32, 38, 40, 40, 38, 32, 26, 22, 18, 12, 6 });
        double Table(double[] table, double t)
        {
            // Linear lookup over samples spaced evenly from heel to toe. k is capped so that t = 1
            // uses the last segment with fraction 1. With 11 half-widths, t = 0.5 gives s = 5 and
            // returns 42.
            var s = Math.Clamp(t, 0, 1) * (table.Length - 1);
            var k = Math.Min(table.Length - 2, (int)s);
            return table[k] + (table[k + 1] - table[k]) * (s - k);
        }

        var mesh = new Mesh3D();
        // Top-sheet vertices come first, and bottom ones are offset by one whole grid,
        // (stations+1)*(across+1).
        int Index(int i, int j, bool top) => (top ? 0 : (stations + 1) * (across + 1)) + i * (across + 1) + j;
        foreach (var top in new[] { true, false })
            for (var i = 0; i <= stations; i++)
            {
                // Cosine spacing packs stations near the heel at t = 0 and the toe at t = 1.
                var t = (1 - Math.Cos(Math.PI * i / stations)) / 2;
                // end reaches 1 at 30 mm from the heel and 20 mm from the toe. Closer in, the
                // width is rounded by a quarter-circle factor and never drops below 0.4 mm.
                var end = Math.Min(t * lengthMm / 30, (1 - t) * lengthMm / 20);
                var w = Math.Max(0.4, Table(halfWidth, t) * Math.Sqrt(1 - Math.Pow(1 - Math.Min(1, end), 2)));
                var center = side * 12 * Math.Max(0, t - 0.55);
                for (var j = 0; j <= across; j++)
                {
                    var v = -1 + 2.0 * j / across;
                    var medial = Math.Max(0, v * side);
                    // The arch lifts the medial half of the bottom by a Gaussian that peaks at 43%
                    // of the length with width 0.1. The v^8 term lifts the rim by up to 5 mm.
                    var bottom = archMm * Math.Exp(-0.5 * Math.Pow((t - 0.43) / 0.1, 2)) * medial + 5 * Math.Pow(Math.Abs(v), 8);
                    // At v = ±1 the square root is zero, so top and bottom meet along both sides.
                    var z = top ? bottom + Table(height, t) * Math.Sqrt(1 - v * v) : bottom;
                    mesh.Vertices.Add(new Point3D(t * lengthMm, center + v * w, z));
                }
            }

        for (var i = 0; i < stations; i++)
            for (var j = 0; j < across; j++)
            {
                mesh.AddQuadIndices(Index(i, j, true), Index(i + 1, j, true), Index(i + 1, j + 1, true), Index(i, j + 1, true));
                // The bottom quad reverses the top's vertex order, so this sheet's triangles face
                // the opposite way.
                mesh.AddQuadIndices(Index(i, j, false), Index(i, j + 1, false), Index(i + 1, j + 1, false), Index(i + 1, j, false));
            }
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>Caja cerrada de 12 triángulos con las normales hacia fuera.</summary>
    public static Mesh3D Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Bits 0, 1 and 2 of i choose x1, y1 and z1; for example, i = 5 gives (x1, y0, z1).
        var corners = Enumerable.Range(0, 8).Select(i => new Point3D((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1));
        return new Mesh3D(corners, new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
    }

    /// <summary>Copia de la malla con cada vértice transformado.</summary>
    public static Mesh3D Transform(Mesh3D mesh, Func<Point3D, Point3D> map) =>
        new(mesh.Vertices.Select(map), mesh.TriangleIndices);

    /// <summary>
    /// Splits quad a-b-c-d into triangles a-b-c and a-c-d with the same winding.
    /// </summary>
    private static void AddQuadIndices(this Mesh3D mesh, int a, int b, int c, int d) =>
        mesh.TriangleIndices.AddRange(new[] { a, b, c, a, c, d });
}
