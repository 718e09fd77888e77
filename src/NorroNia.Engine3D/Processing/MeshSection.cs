using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Processing;

/// <summary>
/// Cálculo de sección transversal de una malla a lo largo de X. Devuelve, para
/// cada plano X=cte, los segmentos de la superficie y, a partir de ellos, la
/// lista ordenada de Z a una altura Y dada.
/// </summary>
public static class MeshSection
{
    /// <summary>
    /// Devuelve, para un plano X = <paramref name="x"/>, la lista de segmentos
    /// (y1,z1)-(y2,z2) que intersecan ese plano. Cada triángulo sólo aporta dos
    /// puntos de intersección (los de sus aristas que cruzan el plano).
    /// </summary>
    public static List<((double y, double z) A, (double y, double z) B)> Slice(Mesh3D mesh, double x)
    {
        var segments = new List<((double y, double z) A, (double y, double z) B)>();
        var verts = mesh.Vertices;
        var indices = mesh.TriangleIndices;

        var points = new List<(double y, double z)>(3);
        // A trailing incomplete triple is ignored.
        for (int i = 0; i + 2 < indices.Count; i += 3)
        {
            var p0 = verts[indices[i]];
            var p1 = verts[indices[i + 1]];
            var p2 = verts[indices[i + 2]];

            double d0 = p0.X - x, d1 = p1.X - x, d2 = p2.X - x;
            // Si los tres están del mismo lado, el triángulo no cruza el plano.
            if (d0 > 0 && d1 > 0 && d2 > 0) continue;
            if (d0 < 0 && d1 < 0 && d2 < 0) continue;

            points.Clear();
            AppendIntersection(p0, d0, p1, d1, points);
            AppendIntersection(p1, d1, p2, d2, points);
            AppendIntersection(p2, d2, p0, d0, points);

            // Only two points are used. A triangle lying flat in the plane yields none and adds no
            // segment.
            if (points.Count >= 2)
                segments.Add((points[0], points[1]));
        }

        return segments;
    }

    /// <summary>
    /// Calcula la lista ordenada de Z de la sección a un corte Y dado.
    /// </summary>
    public static List<double> ZsAt(IEnumerable<((double y, double z) A, (double y, double z) B)> segments, double y)
    {
        var result = new List<double>();
        foreach (var seg in segments)
        {
            // A product above zero means both ends are strictly on one side. An end touching y
            // still counts.
            if ((seg.A.y - y) * (seg.B.y - y) > 0) continue;
            // Horizontal segments are skipped to avoid dividing by zero.
            if (seg.A.y == seg.B.y) continue;
            double t = (y - seg.A.y) / (seg.B.y - seg.A.y);
            result.Add(seg.A.z + (seg.B.z - seg.A.z) * t);
        }
        result.Sort();
        return result;
    }

    private static void AppendIntersection(Point3D a, double da, Point3D b, double db, List<(double y, double z)> dst)
    {
        // Zero counts as "not positive", so a vertex lying on the plane pairs with a positive-side
        // neighbour. With da 2 and db -2, t is 0.5, the midpoint.
        if ((da > 0) == (db > 0) || da == db) return;
        double t = da / (da - db);
        dst.Add((a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t));
    }
}
