using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Processing;

/// <summary>
/// Edición destructiva del grafo de trabajo (recorte por plano, borrado en esfera).
///
/// Diseñado pensando en un software de ESCANEO 3D donde ocurre con frecuencia que
/// el escaneo capturó la mesa o piezas que no son la maqueta. Estas operaciones
/// conservan la topología válida (vértices huérfanos se quitan, índices se
/// reescriben) y devuelven una nueva malla sin afectar al original.
/// </summary>
public class MeshEditingService
{
    /// <summary>
    /// Eje de corte alineado con ejes globales.
    /// </summary>
    public enum CutAxis
    {
        X,
        Y,
        Z,
    }

    /// <summary>
    /// Lado del plano que queremos conservar al recortar.
    /// </summary>
    public enum KeepSide
    {
        LessOrEqual,
        GreaterOrEqual,
    }

    /// <summary>
    /// Recorta la malla por un plano perpendicular a uno de los ejes globales.
    /// Devuelve una nueva malla con sólo las caras y vértices que sobreviven.
    /// </summary>
    public Mesh3D CutByPlane(Mesh3D src, CutAxis axis, double position, KeepSide side)
    {
        // Predicado para determinar si un vértice se conserva.
        bool Keep(Point3D p)
        {
            // Both sides include the plane itself, so a vertex exactly at the position is kept
            // either way. The fallback arm handles Z with GreaterOrEqual.
            return (axis, side) switch
            {
                (CutAxis.X, KeepSide.LessOrEqual) => p.X <= position,
                (CutAxis.X, KeepSide.GreaterOrEqual) => p.X >= position,
                (CutAxis.Y, KeepSide.LessOrEqual) => p.Y <= position,
                (CutAxis.Y, KeepSide.GreaterOrEqual) => p.Y >= position,
                (CutAxis.Z, KeepSide.LessOrEqual) => p.Z <= position,
                _ => p.Z >= position,
            };
        }

        // Pre-marcamos qué vértices se quedan.
        var keepFlags = src.Vertices.Select(Keep).ToArray();
        return Filter(src, keepFlags);
    }

    /// <summary>
    /// "Goma" esférica: borra los vértices que están a menos del radio del centro.
    /// Las caras que queden huérfanas se eliminan también.
    /// </summary>
    public Mesh3D EraseSphere(Mesh3D src, Point3D center, double radiusMm)
    {
        double r2 = radiusMm * radiusMm;
        var keepFlags = new bool[src.Vertices.Count];
        for (int i = 0; i < src.Vertices.Count; i++)
        {
            var p = src.Vertices[i];
            double dx = p.X - center.X;
            double dy = p.Y - center.Y;
            double dz = p.Z - center.Z;
            // Strict ">" keeps a vertex lying exactly on the sphere surface. Comparing squared
            // distances avoids a square root: with radius 2, r2 is 4, so a vertex at distance 2
            // stays. A negative radius acts like its absolute value, and a radius of 0 erases only
            // vertices exactly at the center.
            keepFlags[i] = (dx * dx + dy * dy + dz * dz) > r2;
        }
        return Filter(src, keepFlags);
    }

    /// <summary>
    /// Conteo de vértices eliminados.
    /// </summary>
    public int CountRemoved(Mesh3D before, Mesh3D after)
    {
        // This also counts orphans removed by the cleanup pass, not only the vertices the tool hit
        // directly.
        return before.VertexCount - after.VertexCount;
    }

    /// <summary>
    /// Construye una malla nueva con sólo los vértices marcados como "se quedan", y
    /// remapea los índices de las caras. Caras con al menos un vértice descartado se
    /// eliminan enteras.
    /// </summary>
    private Mesh3D Filter(Mesh3D mesh, bool[] keep)
    {
        var remap = new int[mesh.Vertices.Count];
        var outVertices = new List<Point3D>(mesh.Vertices.Count);
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            if (keep[i])
            {
                remap[i] = outVertices.Count;
                outVertices.Add(mesh.Vertices[i]);
            }
            else
            {
                remap[i] = -1;
            }
        }

        var outIndices = new List<int>(mesh.TriangleIndices.Count);
        // Indices are read in triples and used on keep without a range check. The count must be a
        // multiple of three, with every index inside the vertex list.
        for (int t = 0; t < mesh.TriangleIndices.Count; t += 3)
        {
            int i0 = mesh.TriangleIndices[t];
            int i1 = mesh.TriangleIndices[t + 1];
            int i2 = mesh.TriangleIndices[t + 2];
            // A face survives only if all three vertices are kept. Triangles straddling the plane
            // or sphere are dropped whole, not clipped, so the cut edge is jagged.
            if (keep[i0] && keep[i1] && keep[i2])
            {
                outIndices.Add(remap[i0]);
                outIndices.Add(remap[i1]);
                outIndices.Add(remap[i2]);
            }
        }

        // Dropping faces can leave kept vertices that no face uses any more, as can vertices that
        // were never referenced. This second pass removes them so the result has no orphans.
        return RemoveUnreferencedVertices(new Mesh3D(outVertices, outIndices));
    }

    /// <summary>
    /// Quita los vértices que ninguna cara referencia y reescribe los índices.
    /// Caras con índices fuera de rango se descartan.
    /// </summary>
    private static Mesh3D RemoveUnreferencedVertices(Mesh3D mesh)
    {
        var used = new bool[mesh.Vertices.Count];
        foreach (int idx in mesh.TriangleIndices)
        {
            // Out-of-range indices mark nothing, and the face loop below drops their faces.
            if (idx >= 0 && idx < used.Length)
                used[idx] = true;
        }

        var remap = new int[mesh.Vertices.Count];
        Array.Fill(remap, -1);
        var outVertices = new List<Point3D>(mesh.Vertices.Count);
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            if (used[i])
            {
                remap[i] = outVertices.Count;
                outVertices.Add(mesh.Vertices[i]);
            }
        }

        var outIndices = new List<int>(mesh.TriangleIndices.Count);
        for (int t = 0; t < mesh.TriangleIndices.Count; t += 3)
        {
            int i0 = mesh.TriangleIndices[t];
            int i1 = mesh.TriangleIndices[t + 1];
            int i2 = mesh.TriangleIndices[t + 2];
            bool inRange = i0 >= 0 && i1 >= 0 && i2 >= 0
                && i0 < remap.Length && i1 < remap.Length && i2 < remap.Length;
            if (inRange && remap[i0] >= 0 && remap[i1] >= 0 && remap[i2] >= 0)
            {
                outIndices.Add(remap[i0]);
                outIndices.Add(remap[i1]);
                outIndices.Add(remap[i2]);
            }
        }

        return new Mesh3D(outVertices, outIndices);
    }
}
