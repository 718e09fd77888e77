using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Processing;

/// <summary>
/// Rasterizado de la planta del pie en una rejilla regular en XY.
///
/// - altura = la Z más baja del pie en cada celda XY
/// - sólo cuenta la superficie que se ve desde abajo
/// - los triángulos del pie se rasterizan en XY; cada nodo de la rejilla dentro
///   del triángulo recibe la altura (interpolada) de la planta
/// </summary>
public sealed class PlantarHeightField
{
    /// <summary>Datos del rasterizado: rejilla y alturas.</summary>
    public int Nx { get; }
    public int Ny { get; }
    public double X0 { get; }
    public double Y0 { get; }
    public double Cell { get; }
    /// <summary>
    /// Height holds the lowest Z found at each node, or NaN where no triangle reached it. Covered
    /// is true exactly where Height is a number.
    /// </summary>
    public double[,] Height { get; }
    public bool[,] Covered { get; }

    private PlantarHeightField(int nx, int ny, double x0, double y0, double cell)
    {
        Nx = nx; Ny = ny; X0 = x0; Y0 = y0; Cell = cell;
        Height = new double[nx, ny];
        Covered = new bool[nx, ny];
    }

    /// <summary>Construye el campo de alturas a partir del pie (ya orientado).</summary>
    public static PlantarHeightField Build(Mesh3D foot, double cellMm, double paddingMm)
    {
        foot.RecalculateBounds();
        var bounds = foot.Bounds;
        var x0 = bounds.Min.X - paddingMm;
        var y0 = bounds.Min.Y - paddingMm;
        // The +1 is there because nodes sit on cell corners. For a 100 mm span, 5 mm padding and 2
        // mm cells: ceil(110/2)+1 = 56 nodes, and the last node lands at Max+5.
        var nx = (int)Math.Ceiling((bounds.SizeX + 2 * paddingMm) / cellMm) + 1;
        var ny = (int)Math.Ceiling((bounds.SizeY + 2 * paddingMm) / cellMm) + 1;

        var field = new PlantarHeightField(nx, ny, x0, y0, cellMm);
        // Starting at +Infinity lets the first triangle that reaches a node always win the
        // minimum. Untouched nodes are turned into NaN afterwards.
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                field.Height[i, j] = double.PositiveInfinity;

        var verts = foot.Vertices;
        var tris = foot.TriangleIndices;
        // The k+2 test drops a trailing incomplete triple of indices.
        for (var k = 0; k + 2 < tris.Count; k += 3)
        {
            var a = verts[tris[k]];
            var b = verts[tris[k + 1]];
            var c = verts[tris[k + 2]];
            field.RasterTriangle(a, b, c);
        }

        // Celdas sin triángulo = sin planta válida (NaN)
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
            {
                if (double.IsPositiveInfinity(field.Height[i, j]))
                    field.Height[i, j] = double.NaN;
                else
                    field.Covered[i, j] = true;
            }
        return field;
    }

    private void RasterTriangle(Point3D a, Point3D b, Point3D c)
    {
        // Caja envolvente en celdas
        var minX = Math.Min(a.X, Math.Min(b.X, c.X));
        var maxX = Math.Max(a.X, Math.Max(b.X, c.X));
        var minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
        var maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));

        // Ceiling and Floor keep only the nodes inside the triangle's XY box, clamped to the grid.
        // If no node falls inside, i0 ends up greater than i1.
        var i0 = Math.Max(0, (int)Math.Ceiling((minX - X0) / Cell));
        var i1 = Math.Min(Nx - 1, (int)Math.Floor((maxX - X0) / Cell));
        var j0 = Math.Max(0, (int)Math.Ceiling((minY - Y0) / Cell));
        var j1 = Math.Min(Ny - 1, (int)Math.Floor((maxY - Y0) / Cell));
        // A triangle smaller than a cell can miss every node. Its lowest Z goes to the nearest
        // node so thin strips leave no holes.
        if (i0 > i1 || j0 > j1)
        {
            // Triángulo entre nodos (muy fino): se rasteriza su centro
            var ci = (int)Math.Round((((a.X + b.X + c.X) / 3) - X0) / Cell);
            var cj = (int)Math.Round((((a.Y + b.Y + c.Y) / 3) - Y0) / Cell);
            if (ci >= 0 && cj >= 0 && ci < Nx && cj < Ny)
            {
                var lowest = Math.Min(a.Z, Math.Min(b.Z, c.Z));
                if (lowest < Height[ci, cj]) Height[ci, cj] = lowest;
            }
            return;
        }

        // Interpolación baricéntrica en el plano XY
        var denom = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
        // A triangle with zero area in XY, such as a vertical wall, adds nothing here. Its
        // neighbours cover those nodes.
        if (Math.Abs(denom) < 1e-12) return; // triángulo degenerado

        for (var i = i0; i <= i1; i++)
        {
            var px = X0 + i * Cell;
            for (var j = j0; j <= j1; j++)
            {
                var py = Y0 + j * Cell;
                var w1 = ((b.Y - c.Y) * (px - c.X) + (c.X - b.X) * (py - c.Y)) / denom;
                var w2 = ((c.Y - a.Y) * (px - c.X) + (a.X - c.X) * (py - c.Y)) / denom;
                var w3 = 1 - w1 - w2;
                // The small negative tolerance lets nodes lying on a shared edge count for both
                // triangles, so no gap opens along edges.
                if (w1 < -1e-9 || w2 < -1e-9 || w3 < -1e-9) continue;
                var z = w1 * a.Z + w2 * b.Z + w3 * c.Z;
                // Where layers overlap in XY, the minimum keeps the surface seen from below.
                if (z < Height[i, j]) Height[i, j] = z;
            }
        }
    }

    public double X(int i) => X0 + i * Cell;
    public double Y(int j) => Y0 + j * Cell;
}
