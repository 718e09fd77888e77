/*
 * Turns a boolean pixel mask into a closed mesh. Each set cell becomes a square column whose top
 * is depthMm above bottomZ and whose floor is 0.2 below it. Side walls are added only along cell
 * edges that face an unset or out-of-range cell, so neighbouring cells merge into one shell. Two
 * maps keyed by grid corner share vertices among tops, floors and walls. Patch separately builds a
 * plain box around the bounds of an engraving mesh.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Export;

public static class EngravingBuilder
{
    /// <summary>
    /// The mask is indexed [x, y], and its first dimension runs along X. A mask with no set cells
    /// yields a mesh with no vertices or triangles.
    /// </summary>
    public static Mesh3D Build(
        bool[,] mask,
        double pixelMm,
        double centerX,
        double centerY,
        double bottomZ,
        double depthMm)
    {
        var width = mask.GetLength(0);
        var length = mask.GetLength(1);
        var topZ = bottomZ + depthMm;
        // Each column is therefore depthMm + 0.2 tall; for example, bottomZ 3 and depthMm 0.6 give
        // a top at 3.6 and a floor at 2.8.
        var floorZ = bottomZ - 0.2;
        var mesh = new Mesh3D();
        // The keys are grid corners, not cells, so corner (xi+1, yi) of one cell is the same
        // vertex as corner (xi, yi) of the next cell. Top and floor need separate maps because the
        // same corner exists at two heights.
        var top = new Dictionary<(int X, int Y), int>();
        var floor = new Dictionary<(int X, int Y), int>();

        for (var xi = 0; xi < width; xi++)
        {
            for (var yi = 0; yi < length; yi++)
            {
                if (!mask[xi, yi])
                {
                    continue;
                }

                // The corners go counterclockwise as seen from above, so both top triangles face
                // +Z.
                var a = Vertex(top, xi, yi, topZ, width, length, centerX, centerY, pixelMm, mesh);
                var b = Vertex(top, xi + 1, yi, topZ, width, length, centerX, centerY, pixelMm, mesh);
                var c = Vertex(top, xi + 1, yi + 1, topZ, width, length, centerX, centerY, pixelMm, mesh);
                var d = Vertex(top, xi, yi + 1, topZ, width, length, centerX, centerY, pixelMm, mesh);
                AddTriangle(mesh, a, b, c);
                AddTriangle(mesh, a, c, d);

                var fa = Vertex(floor, xi, yi, floorZ, width, length, centerX, centerY, pixelMm, mesh);
                // The floor uses the reverse corner order of the top, so its triangles face -Z.
                var fb = Vertex(floor, xi + 1, yi + 1, floorZ, width, length, centerX, centerY, pixelMm, mesh);
                var fc = Vertex(floor, xi + 1, yi, floorZ, width, length, centerX, centerY, pixelMm, mesh);
                var fd = Vertex(floor, xi, yi + 1, floorZ, width, length, centerX, centerY, pixelMm, mesh);
                AddTriangle(mesh, fa, fb, fc);
                AddTriangle(mesh, fa, fd, fb);

                // Every wall runs along the cell outline in the counterclockwise order
                // (xi,yi)→(xi+1,yi)→(xi+1,yi+1)→(xi,yi+1), so each wall's normal points away from
                // the cell; the wall on the yi-1 side, for example, faces -Y.
                if (!Filled(mask, xi, yi - 1)) AddWall(mesh, top, floor, xi, yi, xi + 1, yi, topZ, floorZ, width, length, centerX, centerY, pixelMm);
                if (!Filled(mask, xi + 1, yi)) AddWall(mesh, top, floor, xi + 1, yi, xi + 1, yi + 1, topZ, floorZ, width, length, centerX, centerY, pixelMm);
                if (!Filled(mask, xi, yi + 1)) AddWall(mesh, top, floor, xi + 1, yi + 1, xi, yi + 1, topZ, floorZ, width, length, centerX, centerY, pixelMm);
                if (!Filled(mask, xi - 1, yi)) AddWall(mesh, top, floor, xi, yi + 1, xi, yi, topZ, floorZ, width, length, centerX, centerY, pixelMm);
            }
        }

        // Patch reads these bounds, so they must be current before the mesh is passed on.
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Builds an axis-aligned box that grows the engraving's XY bounds by marginMm on every side.
    /// It runs from 0.2 below bottomZ, the same floor offset Build uses, up to bottomZ + heightMm.
    /// It relies on engraving.Bounds already being recalculated.
    /// </summary>
    public static Mesh3D Patch(Mesh3D engraving, double marginMm, double bottomZ, double heightMm)
    {
        var b = engraving.Bounds;
        var minX = b.Min.X - marginMm;
        var maxX = b.Max.X + marginMm;
        var minY = b.Min.Y - marginMm;
        var maxY = b.Max.Y + marginMm;
        var z0 = bottomZ - 0.2;
        var z1 = bottomZ + heightMm;
        var mesh = new Mesh3D();
        // Indices 0–3 are the bottom corners and 4–7 the top corners, in the same order, so each
        // top corner is its bottom corner's index + 4.
        mesh.Vertices.AddRange(
        [
            new Point3D(minX, minY, z0),
            new Point3D(maxX, minY, z0),
            new Point3D(maxX, maxY, z0),
            new Point3D(minX, maxY, z0),
            new Point3D(minX, minY, z1),
            new Point3D(maxX, minY, z1),
            new Point3D(maxX, maxY, z1),
            new Point3D(minX, maxY, z1)
        ]);
        // The bottom is wound 0,2,1 so it faces down. Each side pair joins one bottom edge to the
        // matching top corners.
        mesh.TriangleIndices.AddRange(
        [
            0, 2, 1, 0, 3, 2,
            4, 5, 6, 4, 6, 7,
            0, 1, 5, 0, 5, 4,
            1, 2, 6, 1, 6, 5,
            2, 3, 7, 2, 7, 6,
            3, 0, 4, 3, 4, 7
        ]);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Centres the grid on (cx, cy); for example, with width 10, s 0.5 and cx 0, corner x=0 maps to
    /// -2.5 and x=10 maps to 2.5.
    /// </summary>
    private static Point3D Point(int x, int y, double z, int width, int length, double cx, double cy, double s)
        => new(cx + (x - width * 0.5) * s, cy + (y - length * 0.5) * s, z);

    private static int Vertex(
        Dictionary<(int X, int Y), int> map,
        int x,
        int y,
        double z,
        int width,
        int length,
        double cx,
        double cy,
        double s,
        Mesh3D mesh)
    {
        // Returns the index already stored for this corner. Otherwise the new index equals the
        // vertex count before the add.
        if (map.TryGetValue((x, y), out var index))
        {
            return index;
        }

        index = mesh.Vertices.Count;
        mesh.Vertices.Add(Point(x, y, z, width, length, cx, cy, s));
        map[(x, y)] = index;
        return index;
    }

    /// <summary>
    /// Positions outside the mask count as empty, so cells on the border always get walls on their
    /// outer sides.
    /// </summary>
    private static bool Filled(bool[,] mask, int x, int y)
        => x >= 0 && y >= 0 && x < mask.GetLength(0) && y < mask.GetLength(1) && mask[x, y];

    private static void AddTriangle(Mesh3D mesh, int a, int b, int c)
        => mesh.TriangleIndices.AddRange([a, b, c]);

    /// <summary>
    /// Fills the quad between edge A→B at the top height and at the floor height. It takes its
    /// vertices from the same maps the columns use, so walls share their corners with the top and
    /// floor faces.
    /// </summary>
    private static void AddWall(
        Mesh3D mesh,
        Dictionary<(int X, int Y), int> top,
        Dictionary<(int X, int Y), int> floor,
        int ax,
        int ay,
        int bx,
        int by,
        double topZ,
        double floorZ,
        int width,
        int length,
        double cx,
        double cy,
        double s)
    {
        var ta = Vertex(top, ax, ay, topZ, width, length, cx, cy, s, mesh);
        var fa = Vertex(floor, ax, ay, floorZ, width, length, cx, cy, s, mesh);
        var tb = Vertex(top, bx, by, topZ, width, length, cx, cy, s, mesh);
        var fb = Vertex(floor, bx, by, floorZ, width, length, cx, cy, s, mesh);
        AddTriangle(mesh, ta, fa, fb);
        AddTriangle(mesh, ta, fb, tb);
    }
}
