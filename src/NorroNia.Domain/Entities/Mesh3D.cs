/*
 * Represents an indexed triangle mesh. Vertices and TriangleIndices define the shape, while
 * Normals and Bounds are caches computed from them. The list-taking constructor fills both caches.
 * The parameterless constructor, AddTriangle and AddQuad leave the caches as they are, so code
 * that edits the lists must call RecalculateBounds and RecalculateNormals afterwards. Clone copies
 * the lists and keeps the same Bounds object, whose corners are read-only. ToWpfMesh copies the
 * data into a WPF MeshGeometry3D.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using NorroNia.Domain.ValueObjects;

namespace NorroNia.Domain.Entities;

/// <summary>
/// Malla triangular indexada. <see cref="Vertices"/> y <see cref="TriangleIndices"/>
/// (tres índices por triángulo) son la fuente de verdad; el resto deriva de ellas.
/// </summary>
public sealed class Mesh3D
{
    public List<Point3D> Vertices { get; }
    public List<int> TriangleIndices { get; }
    public List<Vector3D> Normals { get; }
    public Bounds3D Bounds { get; private set; }

    public Mesh3D()
    {
        Vertices = new List<Point3D>();
        TriangleIndices = new List<int>();
        Normals = new List<Vector3D>();
        // An empty mesh gets a zero-size box at the origin, the same box FromPoints returns for no
        // points.
        Bounds = new Bounds3D(new Point3D(0, 0, 0), new Point3D(0, 0, 0));
    }

    /// <summary>
    /// Construye una malla copiando los vértices e índices recibidos y calcula
    /// <see cref="Bounds"/> y <see cref="Normals"/>.
    /// </summary>
    public Mesh3D(IEnumerable<Point3D> vertices, IEnumerable<int> indices)
    {
        Vertices = new List<Point3D>(vertices);
        TriangleIndices = new List<int>(indices);
        Normals = new List<Vector3D>();
        Bounds = new Bounds3D(new Point3D(0, 0, 0), new Point3D(0, 0, 0));
        RecalculateBounds();
        RecalculateNormals();
    }

    /// <summary>
    /// This uses integer division, so one or two leftover indices are ignored: seven indices count
    /// as two triangles.
    /// </summary>
    public int TriangleCount => TriangleIndices.Count / 3;
    public int VertexCount => Vertices.Count;

    public Mesh3D Clone()
    {
        var clone = new Mesh3D();
        clone.Vertices.AddRange(Vertices);
        clone.TriangleIndices.AddRange(TriangleIndices);
        clone.Normals.AddRange(Normals);
        clone.Bounds = Bounds;
        return clone;
    }

    public void RecalculateBounds() => Bounds = Bounds3D.FromPoints(Vertices);

    /// <summary>
    /// Recalcula las normales por vértice como media de las normales unitarias de las
    /// caras adyacentes.
    /// </summary>
    public void RecalculateNormals()
    {
        // With no vertices or no triangles, Normals is left empty rather than filled with
        // defaults.
        if (Vertices.Count == 0 || TriangleIndices.Count == 0)
        {
            Normals.Clear();
            return;
        }

        // There is one zero-initialised accumulator per vertex, so Normals ends up with exactly
        // one entry per vertex.
        var acumuladas = new Vector3D[Vertices.Count];

        for (int i = 0; i < TriangleIndices.Count; i += 3)
        {
            int ia = TriangleIndices[i];
            int ib = TriangleIndices[i + 1];
            int ic = TriangleIndices[i + 2];

            // A triangle with any index outside the vertex list is skipped. Its vertices receive
            // nothing from it.
            if (ia < 0 || ib < 0 || ic < 0 ||
                ia >= Vertices.Count || ib >= Vertices.Count || ic >= Vertices.Count)
            {
                continue;
            }

            Point3D a = Vertices[ia];
            Point3D b = Vertices[ib];
            Point3D c = Vertices[ic];

            // The direction follows the winding order. For a=(0,0,0), b=(1,0,0) and c=(0,1,0), the
            // normal is (0,0,1).
            Vector3D normalCara = Vector3D.CrossProduct(b - a, c - a);
            // Each face normal is scaled to unit length before it is added, so a large face weighs
            // the same as a small one. A near-degenerate face stays almost zero and adds almost
            // nothing.
            if (normalCara.LengthSquared > 1e-20)
            {
                normalCara.Normalize();
            }

            acumuladas[ia] += normalCara;
            acumuladas[ib] += normalCara;
            acumuladas[ic] += normalCara;
        }

        Normals.Clear();
        for (int i = 0; i < acumuladas.Length; i++)
        {
            Vector3D n = acumuladas[i];
            if (n.LengthSquared > 1e-20)
            {
                n.Normalize();
            }
            else
            {
                // A vertex with no usable adjacent face gets +Z as its normal.
                n = new Vector3D(0, 0, 1);
            }
            Normals.Add(n);
        }
    }

    /// <summary>Proyección a la malla WPF (un array único de vértices + triángulos).</summary>
    public MeshGeometry3D ToWpfMesh()
    {
        var geometria = new MeshGeometry3D();

        var posiciones = new Point3DCollection(Vertices.Count);
        foreach (var v in Vertices)
        {
            posiciones.Add(v);
        }
        geometria.Positions = posiciones;

        var indices = new Int32Collection(TriangleIndices.Count);
        foreach (var indice in TriangleIndices)
        {
            indices.Add(indice);
        }
        geometria.TriangleIndices = indices;

        // Normals are attached only when there is one per vertex. Otherwise the geometry is
        // returned without explicit normals.
        if (Normals.Count == Vertices.Count)
        {
            var normales = new Vector3DCollection(Normals.Count);
            foreach (var n in Normals)
            {
                normales.Add(n);
            }
            geometria.Normals = normales;
        }

        return geometria;
    }

    public void AddTriangle(Point3D a, Point3D b, Point3D c)
    {
        // Each triangle appends three new vertices and shares none with earlier triangles, so
        // RecalculateNormals gives each one its own flat normal.
        int baseIndex = Vertices.Count;
        Vertices.Add(a);
        Vertices.Add(b);
        Vertices.Add(c);
        TriangleIndices.Add(baseIndex);
        TriangleIndices.Add(baseIndex + 1);
        TriangleIndices.Add(baseIndex + 2);
    }

    public void AddQuad(Point3D a, Point3D b, Point3D c, Point3D d)
    {
        // The quad is split along the a–c diagonal. Six vertices are appended, with a and c
        // appearing twice.
        AddTriangle(a, b, c);
        AddTriangle(a, c, d);
    }
}
