using System.Globalization;
using System.Xml;
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Import;

/// <summary>Lee la parte de modelo de un 3MF (XML con &lt;vertices&gt; y &lt;triangles&gt; por objeto).</summary>
public static class ThreeMfReader
{
    /// <summary>Malla del objeto principal de la parte: el que tiene más triángulos.</summary>
    public static Mesh3D LoadMainMesh(string path)
    {
        Mesh3D? main = null;
        Mesh3D? current = null;
        var culture = CultureInfo.InvariantCulture;
        using var reader = XmlReader.Create(path);
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                switch (reader.LocalName)
                {
                    case "mesh":
                        current = new Mesh3D();
                        break;
                    case "vertex" when current != null:
                        current.Vertices.Add(new Point3D(
                            double.Parse(reader.GetAttribute("x")!, culture),
                            double.Parse(reader.GetAttribute("y")!, culture),
                            double.Parse(reader.GetAttribute("z")!, culture)));
                        break;
                    case "triangle" when current != null:
                        current.TriangleIndices.Add(int.Parse(reader.GetAttribute("v1")!, culture));
                        current.TriangleIndices.Add(int.Parse(reader.GetAttribute("v2")!, culture));
                        current.TriangleIndices.Add(int.Parse(reader.GetAttribute("v3")!, culture));
                        break;
                }
                if (reader.LocalName == "mesh" && reader.IsEmptyElement) current = null;
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "mesh" && current != null)
            {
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
