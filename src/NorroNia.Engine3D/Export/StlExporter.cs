/*
 * Writes a mesh as binary or text STL, one facet for every three consecutive entries in
 * TriangleIndices. Both methods recompute each facet normal as a cross product from the vertex
 * order instead of reading stored normals, so each facet's orientation follows its winding. The
 * target file is created or overwritten, and it is closed when the method returns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using NorroNia.Application.Interfaces;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Export;

public sealed class StlExporter : IStlExporter
{
    /// <summary>
    /// The layout is an 80-byte header, a uint32 facet count, then 50 bytes per facet (twelve
    /// floats and a uint16), all written little-endian by BinaryWriter. Two triangles give 84 +
    /// 2·50 = 184 bytes.
    /// </summary>
    public void ExportBinary(Mesh3D mesh, string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        var header = new byte[80];
        var headerBytes = Encoding.ASCII.GetBytes("FennoVex Studio Export");
        // The label goes into a zero-filled buffer, so the rest of the 80 bytes stay zero. A label
        // longer than 80 bytes would be cut off.
        Array.Copy(headerBytes, header, Math.Min(headerBytes.Length, 80));
        writer.Write(header);
        var triangleCount = mesh.TriangleCount;
        // This count must match the number of facets the loop writes. The loop steps through the
        // indices in threes, so it expects an index count that is a multiple of three.
        writer.Write((uint)triangleCount);

        for (var index = 0; index < mesh.TriangleIndices.Count; index += 3)
        {
            var i0 = mesh.TriangleIndices[index];
            var i1 = mesh.TriangleIndices[index + 1];
            var i2 = mesh.TriangleIndices[index + 2];
            var v0 = mesh.Vertices[i0];
            var v1 = mesh.Vertices[i1];
            var v2 = mesh.Vertices[i2];
            var normal = System.Windows.Media.Media3D.Vector3D.CrossProduct(v1 - v0, v2 - v0);
            // For a degenerate triangle the cross product is near zero, and it is written
            // unnormalized instead of being divided by a tiny length.
            if (normal.LengthSquared > 1e-20)
            {
                normal.Normalize();
            }

            // All values are narrowed to single precision, which is what the binary format stores.
            writer.Write((float)normal.X);
            writer.Write((float)normal.Y);
            writer.Write((float)normal.Z);
            writer.Write((float)v0.X);
            writer.Write((float)v0.Y);
            writer.Write((float)v0.Z);
            writer.Write((float)v1.X);
            writer.Write((float)v1.Y);
            writer.Write((float)v1.Z);
            writer.Write((float)v2.X);
            writer.Write((float)v2.Y);
            writer.Write((float)v2.Z);
            // The attribute byte count is always written as zero.
            writer.Write((ushort)0);
        }
    }

    public void ExportAscii(Mesh3D mesh, string filePath)
    {
        // Formatting with the invariant culture keeps '.' as the decimal separator whatever the
        // machine's locale.
        var invariant = CultureInfo.InvariantCulture;
        // The false argument overwrites any existing file instead of appending to it.
        using var writer = new StreamWriter(filePath, false, Encoding.ASCII);
        writer.WriteLine("solid fennovex_export");

        for (var index = 0; index < mesh.TriangleIndices.Count; index += 3)
        {
            var i0 = mesh.TriangleIndices[index];
            var i1 = mesh.TriangleIndices[index + 1];
            var i2 = mesh.TriangleIndices[index + 2];
            var v0 = mesh.Vertices[i0];
            var v1 = mesh.Vertices[i1];
            var v2 = mesh.Vertices[i2];
            var normal = System.Windows.Media.Media3D.Vector3D.CrossProduct(v1 - v0, v2 - v0);
            if (normal.LengthSquared > 1e-20)
            {
                normal.Normalize();
            }

            writer.WriteLine(string.Format(invariant, "facet normal {0} {1} {2}", normal.X, normal.Y, normal.Z));
            writer.WriteLine("outer loop");
            writer.WriteLine(string.Format(invariant, "vertex {0} {1} {2}", v0.X, v0.Y, v0.Z));
            writer.WriteLine(string.Format(invariant, "vertex {0} {1} {2}", v1.X, v1.Y, v1.Z));
            writer.WriteLine(string.Format(invariant, "vertex {0} {1} {2}", v2.X, v2.Y, v2.Z));
            writer.WriteLine("endloop");
            writer.WriteLine("endfacet");
        }

        writer.WriteLine("endsolid fennovex_export");
    }
}
