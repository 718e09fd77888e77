using System.Globalization;
using System.Xml;
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Import;

/// <summary>Lee la parte de modelo de un 3MF (XML con &lt;vertices&gt; y &lt;triangles&gt; por objeto).</summary>
public static class ThreeMfReader
{
    /// <summary>Malla del objeto principal de la parte: el que tiene más triángulos, en milímetros.</summary>
    public static Mesh3D LoadMainMesh(string path)
    {
        // Vertex and triangle indices are local to each mesh element. Only the mesh currently open
        // collects them.
        Mesh3D? main = null;
        Mesh3D? current = null;
        var culture = CultureInfo.InvariantCulture;
        // Vertices are multiplied as they are read, so the unit must be set before any vertex.
        // Unknown or missing units are taken as millimetres.
        var scale = 1.0;
        using var reader = XmlReader.Create(path);
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.LocalName)
                {
                    case "model":
                        // Unidad declarada del modelo (por defecto, milímetros).
                        scale = reader.GetAttribute("unit") switch
                        {
                            "micron" => 0.001,
                            "centimeter" => 10.0,
                            "inch" => 25.4,
                            "foot" => 304.8,
                            "meter" => 1000.0,
                            _ => 1.0,
                        };
                        break;
                    case "mesh":
                        current = new Mesh3D();
                        break;
                    // A missing x, y or z attribute makes Parse throw rather than default to zero.
                    case "vertex" when current != null:
                        current.Vertices.Add(new Point3D(
                            double.Parse(reader.GetAttribute("x")!, culture) * scale,
                            double.Parse(reader.GetAttribute("y")!, culture) * scale,
                            double.Parse(reader.GetAttribute("z")!, culture) * scale));
                        break;
                    case "triangle" when current != null:
                        current.TriangleIndices.Add(int.Parse(reader.GetAttribute("v1")!, culture));
                        current.TriangleIndices.Add(int.Parse(reader.GetAttribute("v2")!, culture));
                        current.TriangleIndices.Add(int.Parse(reader.GetAttribute("v3")!, culture));
                        break;
                }
                // A self-closing <mesh/> has no EndElement, so it is dropped here instead of
                // staying open.
                if (reader.LocalName == "mesh" && reader.IsEmptyElement) current = null;
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "mesh" && current != null)
            {
                // The mesh with the most triangles wins; on a tie the earlier one is kept.
                if (main == null || current.TriangleCount > main.TriangleCount) main = current;
                current = null;
            }
        }

        if (main == null || main.TriangleCount == 0)
            throw new InvalidDataException("3MF model part contains no mesh.");
        if (main.TriangleIndices.Any(i => i < 0 || i >= main.Vertices.Count))
            throw new InvalidDataException("Mesh references a vertex index outside the vertex list.");
        main.RecalculateBounds();
        main.RecalculateNormals();
        return main;
    }
}
