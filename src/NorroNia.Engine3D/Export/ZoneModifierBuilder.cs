using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Engine3D.Export;

/// <summary>
/// Modificador de zona de relleno cuando la plantilla lleva capa de confort: un sólido cerrado
/// que va desde el fondo hasta la cara superior de la base de confort en la franja pedida, para
/// que la densidad de la zona se aplique bajo la capa de confort y no dentro de ella.
/// </summary>
public sealed class ZoneModifierBuilder
{
    /// <summary>
    /// Nominal cell size; the real dx and dy shrink so whole cells fill the span, e.g. a 7 mm strip
    /// gives nx = 4 and dx = 1.75.
    /// </summary>
    private const double Step = 2.0;
    private readonly Mesh3D _base;
    private readonly HeightGrid _top;

    public ZoneModifierBuilder(Mesh3D comfortBaseMesh)
    {
        _base = comfortBaseMesh;
        // The height grid is sampled once here at 1 mm and reused for every zone strip.
        _top = HeightGrid.Build(comfortBaseMesh, upper: true, new Vector3D(0, 0, 0), cell: 1.0);
    }

    /// <summary>Modificador entre <paramref name="xStart"/> y <paramref name="xEnd"/>, o null si la base no tiene nada en esa franja.</summary>
    public Mesh3D? Build(double xStart, double xEnd, double bottomZ)
    {
        var y0 = _base.Bounds.Min.Y;
        // At least one cell even when the strip or the base has zero width.
        var nx = Math.Max(1, (int)Math.Ceiling((xEnd - xStart) / Step));
        var ny = Math.Max(1, (int)Math.Ceiling(_base.Bounds.SizeY / Step));
        var dx = (xEnd - xStart) / nx;
        var dy = _base.Bounds.SizeY / ny;

        // Cota superior en cada nodo; un nodo sin base o por debajo del fondo no vale.
        var top = new double[nx + 1, ny + 1];
        for (var i = 0; i <= nx; i++)
            for (var j = 0; j <= ny; j++)
            {
                var z = _top.At(xStart + i * dx, y0 + j * dy);
                // Nodes within 0.05 mm of the bottom are dropped too, so no cell gets walls of
                // near-zero height.
                top[i, j] = double.IsNaN(z) || z <= bottomZ + 0.05 ? double.NaN : z;
            }
        var cell = new bool[nx, ny];
        var any = false;
        // A cell counts only if all four of its corners are valid.
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                any |= cell[i, j] = !double.IsNaN(top[i, j]) && !double.IsNaN(top[i + 1, j])
                                    && !double.IsNaN(top[i, j + 1]) && !double.IsNaN(top[i + 1, j + 1]);
        // Null means no cell qualified and there is nothing to build.
        if (!any) return null;

        var mesh = new Mesh3D();
        var upper = new Dictionary<(int, int), int>();
        var lower = new Dictionary<(int, int), int>();
        // Vertices are shared per node and level, so neighbouring cells join edge to edge and the
        // solid stays closed.
        int Node(int i, int j, bool high)
        {
            var map = high ? upper : lower;
            if (map.TryGetValue((i, j), out var index)) return index;
            mesh.Vertices.Add(new Point3D(xStart + i * dx, y0 + j * dy, high ? top[i, j] : bottomZ));
            return map[(i, j)] = mesh.Vertices.Count - 1;
        }
        // Splits quad a-b-c-d into two triangles with the same winding.
        void Quad(int a, int b, int c, int d) => mesh.TriangleIndices.AddRange(new[] { a, b, c, a, c, d });
        bool Inside(int i, int j) => i >= 0 && j >= 0 && i < nx && j < ny && cell[i, j];

        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
            {
                if (!cell[i, j]) continue;
                // The top runs counterclockwise seen from above, so it faces +Z; the bottom uses
                // the reverse order and faces −Z.
                Quad(Node(i, j, true), Node(i + 1, j, true), Node(i + 1, j + 1, true), Node(i, j + 1, true));
                Quad(Node(i, j, false), Node(i, j + 1, false), Node(i + 1, j + 1, false), Node(i + 1, j, false));
                // Paredes en los lados sin celda vecina, hacia fuera.
                if (!Inside(i, j - 1)) Quad(Node(i, j, false), Node(i + 1, j, false), Node(i + 1, j, true), Node(i, j, true));
                if (!Inside(i + 1, j)) Quad(Node(i + 1, j, false), Node(i + 1, j + 1, false), Node(i + 1, j + 1, true), Node(i + 1, j, true));
                if (!Inside(i, j + 1)) Quad(Node(i + 1, j + 1, false), Node(i, j + 1, false), Node(i, j + 1, true), Node(i + 1, j + 1, true));
                if (!Inside(i - 1, j)) Quad(Node(i, j + 1, false), Node(i, j, false), Node(i, j, true), Node(i, j + 1, true));
            }

        // Bounds and normals are refreshed only after all faces are in.
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }
}
