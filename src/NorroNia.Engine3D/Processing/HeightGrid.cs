using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Processing;

/// <summary>
/// Rejilla regular de alturas en XY de la cara superior o inferior de un modelo.
/// Las celdas sin triángulo quedan en NaN.
/// </summary>
public sealed class HeightGrid
{
    /// <summary>Origen de la rejilla, tamaño y número de celdas.</summary>
    public double X0 { get; }
    public double Y0 { get; }
    public double Cell { get; }
    public int Nx { get; }
    public int Ny { get; }
    private readonly double[] _z;

    private HeightGrid(double x0, double y0, double cell, int nx, int ny)
    {
        X0 = x0;
        Y0 = y0;
        Cell = cell;
        Nx = nx;
        Ny = ny;
        _z = Enumerable.Repeat(double.NaN, nx * ny).ToArray();
    }

    /// <summary>Altura de la celda que contiene (x, y); NaN fuera de la rejilla.</summary>
    public double At(double x, double y)
    {
        // Floor, unlike truncation, maps points just below X0 or Y0 to -1, so they return NaN.
        var i = (int)Math.Floor((x - X0) / Cell);
        var j = (int)Math.Floor((y - Y0) / Cell);
        if (i < 0 || j < 0 || i >= Nx || j >= Ny) return double.NaN;
        return _z[j * Nx + i];
    }

    /// <summary>Rasteriza la cara superior o inferior del modelo desplazado en <paramref name="shift"/>.</summary>
    public static HeightGrid Build(Mesh3D mesh, bool upper, Vector3D shift, double cell = 1.0)
    {
        // Bounds are those of the unshifted mesh, so the shift is added to the origin separately.
        mesh.RecalculateBounds();
        var b = mesh.Bounds;
        // The grid gets one empty cell of margin below the shifted minimum, and the +3 adds margin
        // past the far side. For example, SizeX 10 with cell 1 gives nx = 13, covering Min.X - 1
        // to Min.X + 12.
        var x0 = b.Min.X + shift.X - cell;
        var y0 = b.Min.Y + shift.Y - cell;
        var nx = (int)Math.Ceiling(b.SizeX / cell) + 3;
        var ny = (int)Math.Ceiling(b.SizeY / cell) + 3;
        var grid = new HeightGrid(x0, y0, cell, nx, ny);

        var verts = mesh.Vertices;
        var tris = mesh.TriangleIndices;
        // A trailing incomplete triple of indices is ignored.
        for (var t = 0; t + 2 < tris.Count; t += 3)
        {
            var a = verts[tris[t]] + shift;
            var c = verts[tris[t + 1]] + shift;
            var d = verts[tris[t + 2]] + shift;
            var normal = Vector3D.CrossProduct(c - a, d - a);
            if (normal.Length < 1e-12) continue;
            var nz = normal.Z / normal.Length;

            // Cara superior: triángulos orientados hacia arriba; inferior: hacia abajo
            if (upper ? nz < 0.2 : nz > -0.2) continue;

            // Interpolación baricéntrica en el plano XY
            var denom = (c.Y - d.Y) * (a.X - d.X) + (d.X - c.X) * (a.Y - d.Y);
            if (Math.Abs(denom) < 1e-12) continue;

            var minX = Math.Min(a.X, Math.Min(c.X, d.X));
            var maxX = Math.Max(a.X, Math.Max(c.X, d.X));
            var minY = Math.Min(a.Y, Math.Min(c.Y, d.Y));
            var maxY = Math.Max(a.Y, Math.Max(c.Y, d.Y));
            var i0 = Math.Max(0, (int)Math.Floor((minX - x0) / cell));
            var i1 = Math.Min(nx - 1, (int)Math.Floor((maxX - x0) / cell));
            var j0 = Math.Max(0, (int)Math.Floor((minY - y0) / cell));
            var j1 = Math.Min(ny - 1, (int)Math.Floor((maxY - y0) / cell));

            for (var j = j0; j <= j1; j++)
            {
                // Each cell is sampled once, at its centre.
                var py = y0 + (j + 0.5) * cell;
                for (var i = i0; i <= i1; i++)
                {
                    var px = x0 + (i + 0.5) * cell;
                    var u = ((c.Y - d.Y) * (px - d.X) + (d.X - c.X) * (py - d.Y)) / denom;
                    var v = ((d.Y - a.Y) * (px - d.X) + (a.X - d.X) * (py - d.Y)) / denom;
                    var w = 1 - u - v;
                    // The small negative tolerance lets a sample lying on a shared edge be filled
                    // by either triangle.
                    if (u < -1e-9 || v < -1e-9 || w < -1e-9) continue;
                    var z = u * a.Z + v * c.Z + w * d.Z;
                    ref var cellz = ref grid._z[j * nx + i];
                    // Where faces overlap, the upper grid keeps the highest z per cell and the
                    // lower grid keeps the lowest.
                    if (double.IsNaN(cellz) || (upper ? z > cellz : z < cellz))
                        cellz = z;
                }
            }
        }
        return grid;
    }

    /// <summary>
    /// Desplazamiento que lleva el modelo a X = 0 y Z = 0 y lo centra en Y en la
    /// mediana de los puntos del talón (los 40 mm de atrás, los 15 mm de abajo).
    /// </summary>
    public static Vector3D HeelAlign(Mesh3D mesh)
    {
        mesh.RecalculateBounds();
        var b = mesh.Bounds;
        var heel = mesh.Vertices.Where(p => p.X < b.Min.X + 40 && p.Z < b.Min.Z + 15)
                                .Select(p => p.Y).OrderBy(z => z).ToList();
        // The median Y of the heel points is used, taking the upper middle for an even count. It
        // falls back to the bounding-box centre when no vertex qualifies.
        var y = heel.Count > 0 ? heel[heel.Count / 2] : (b.Min.Y + b.Max.Y) * 0.5;
        return new Vector3D(-b.Min.X, -y, -b.Min.Z);
    }
}
