/*
 * Loads a mesh file from disk into a Mesh3D, choosing a parser from the lower-cased file
 * extension. STL, OBJ and ASCII PLY are parsed as text or binary records. GLB is read through a
 * GlbState value that is passed by reference through the node walk, the mesh walk and the accessor
 * lookup, so they all append to one shared mesh. 3MF archives are handled by extracting their
 * largest supported entry to a temporary file and passing it back through Load. Each parser ends
 * by recomputing bounds and normals on the mesh it returns.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Media3D;
using NorroNia.Application.Interfaces;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Import;

public sealed class MeshImportService : IMeshImportService
{
    /// <summary>
    /// Extensions offered to callers. Load also accepts ".model", which LoadThreeMf relies on when
    /// the chosen archive entry is a .model part.
    /// </summary>
    public static readonly string[] SupportedExtensions = [".stl", ".obj", ".ply", ".glb", ".3mf"];

    /// <summary>
    /// Throws FileNotFoundException before any parsing, and NotSupportedException for any extension
    /// not matched below. The match ignores case, so "PART.STL" goes to the STL parser.
    /// </summary>
    public Mesh3D Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Mesh file not found.", filePath);
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // The ".model" case hands the file to ThreeMfReader.LoadMainMesh. The other cases use the
        // parsers in this class.
        return extension switch
        {
            ".stl" => LoadStl(filePath),
            ".obj" => LoadObj(filePath),
            ".ply" => LoadPly(filePath),
            ".glb" => LoadGlb(filePath),
            ".3mf" => LoadThreeMf(filePath),
            ".model" => ThreeMfReader.LoadMainMesh(filePath),
            _ => throw new NotSupportedException($"Unsupported mesh format: {extension}")
        };
    }

    /// <summary>
    /// The archive stays open only until the chosen entry is extracted and loaded, because the
    /// using declaration disposes it when the method returns.
    /// </summary>
    private Mesh3D LoadThreeMf(string filePath)
    {
        using var archive = ZipFile.OpenRead(filePath);
        // Picks the entry with the largest uncompressed length, so an archive holding a 2 KB .stl
        // and a 900 KB .model loads the .model. ".3mf" is not in this filter, so extraction cannot
        // recurse into a nested archive.
        var entry = archive.Entries
            .Where(e => new[] { ".stl", ".obj", ".ply", ".glb", ".model" }.Contains(Path.GetExtension(e.FullName).ToLowerInvariant()))
            .OrderByDescending(e => e.Length)
            .FirstOrDefault() ?? throw new InvalidDataException("No supported mesh files found in 3MF archive.");

        // A fresh GUID makes the name unique, which matters because ExtractToFile throws if the
        // target already exists. Keeping the entry's extension lets Load pick the right parser.
        var tempPath = Path.Combine(Path.GetTempPath(), $"fennovex-3mf-{Guid.NewGuid():N}{Path.GetExtension(entry.FullName)}");
        try
        {
            entry.ExtractToFile(tempPath);
            // Load dispatches on the extracted file's extension, so the result comes from the
            // matching parser.
            return Load(tempPath);
        }
        finally
        {
            // Deletion errors are swallowed so that a failure to remove the temporary file never
            // replaces the load result or the load exception.
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Parses a binary glTF container: a 12-byte header, then a JSON chunk whose length sits at
    /// offset 12 and whose text starts at offset 20, then a binary chunk. All geometry is appended
    /// into state.Mesh and then validated.
    /// </summary>
    private static Mesh3D LoadGlb(string filePath)
    {
        GlbState state = default;
        state.Bytes = File.ReadAllBytes(filePath);
        // Twenty bytes covers the header plus the JSON chunk's length and type fields. The first
        // four bytes must equal the header magic value.
        if (state.Bytes.Length < 20 || BitConverter.ToUInt32(state.Bytes, 0) != 0x46546C67)
        {
            throw new InvalidDataException("Invalid GLB file header.");
        }

        var jsonLength = BitConverter.ToInt32(state.Bytes, 12);
        using var json = JsonDocument.Parse(Encoding.UTF8.GetString(state.Bytes, 20, jsonLength));
        state.Root = json.RootElement;
        // Skips the JSON text and the binary chunk's own 8-byte length and type header. With a
        // 1000-byte JSON chunk, binary data starts at 1028.
        state.BinOffset = 20 + jsonLength + 8;
        if (state.BinOffset > state.Bytes.Length)
        {
            throw new InvalidDataException("GLB binary payload is missing.");
        }

        state.Accessors = state.Root.GetProperty("accessors");
        state.BufferViews = state.Root.GetProperty("bufferViews");
        state.Mesh = new Mesh3D();

        // When both nodes and scenes exist, only meshes reachable from the selected scene's root
        // nodes are loaded, each with its accumulated node transform. A mesh referenced by two
        // nodes is appended twice.
        if (state.Root.TryGetProperty("nodes", out state.Nodes) && state.Root.TryGetProperty("scenes", out var scenes) && scenes.GetArrayLength() > 0)
        {
            // With no "scene" property, the first scene is used.
            var sceneIndex = state.Root.TryGetProperty("scene", out var sceneProperty) ? sceneProperty.GetInt32() : 0;
            var scene = scenes[sceneIndex];
            foreach (var nodeIndex in scene.GetProperty("nodes").EnumerateArray())
            {
                AppendGltfNode(nodeIndex.GetInt32(), Matrix3D.Identity, 0, ref state);
            }
        }
        else
        {
            // Without a node hierarchy, every mesh is appended once, untransformed apart from the
            // scaling inside AppendGltfMesh.
            for (var meshIndex = 0; meshIndex < state.Root.GetProperty("meshes").GetArrayLength(); meshIndex++)
            {
                AppendGltfMesh(meshIndex, Matrix3D.Identity, ref state);
            }
        }

        // Fewer than three indices cannot form a triangle, so the file is rejected rather than
        // returned empty.
        if (state.Mesh.TriangleIndices.Count < 3)
        {
            throw new InvalidDataException("GLB contains no triangle geometry.");
        }

        EnsureIndicesInRange(state.Mesh);
        state.Mesh.RecalculateBounds();
        state.Mesh.RecalculateNormals();
        return state.Mesh;
    }

    /// <summary>
    /// Eighty-four bytes is the binary header size: an 80-byte preamble plus a 4-byte triangle
    /// count. Anything shorter is rejected for both text and binary STL.
    /// </summary>
    private static Mesh3D LoadStl(string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        if (stream.Length < 84)
        {
            throw new InvalidDataException("STL file is too small.");
        }

        var probe = new byte[5];
        stream.Read(probe, 0, 5);
        var header = Encoding.ASCII.GetString(probe);
        // Rewinds after the probe so both parsers start from byte 0.
        stream.Position = 0;
        if (header.StartsWith("solid", StringComparison.OrdinalIgnoreCase))
        {
            // Some binary STL producers still write ASCII here. Try ASCII first,
            // then fall back to binary parsing.
            try
            {
                var asciiMesh = ParseAsciiStl(stream);
                if (asciiMesh.TriangleCount > 0)
                {
                    return asciiMesh;
                }
            }
            catch
            {
            }

            // The ASCII attempt moved the stream, partly through StreamReader buffering, so binary
            // parsing must rewind. The ASCII path also falls through to here when it parsed
            // without error but found no triangles.
            stream.Position = 0;
        }

        return ParseBinaryStl(stream);
    }

    /// <summary>
    /// Only "vertex" lines matter, and facet, normal and loop keywords are skipped. Each vertex
    /// gets its own entry, so triangles share no vertices. Parse errors propagate to LoadStl, which
    /// then retries as binary. The reader is left open so that retry can reuse the stream.
    /// </summary>
    private static Mesh3D ParseAsciiStl(Stream stream)
    {
        var mesh = new Mesh3D();
        using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
        string? line;
        var triangle = new Point3D[3];
        var index = 0;
        var culture = CultureInfo.InvariantCulture;

        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (!line.StartsWith("vertex ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4)
            {
                continue;
            }

            var x = double.Parse(parts[1], culture);
            var y = double.Parse(parts[2], culture);
            var z = double.Parse(parts[3], culture);
            triangle[index++] = new Point3D(x, y, z);

            // Every third vertex line closes a triangle. Six vertex lines give vertices 0 to 5 and
            // indices 0,1,2,3,4,5. One or two vertices left over at the end of the file are
            // dropped.
            if (index == 3)
            {
                var baseIndex = mesh.Vertices.Count;
                mesh.Vertices.Add(triangle[0]);
                mesh.Vertices.Add(triangle[1]);
                mesh.Vertices.Add(triangle[2]);
                mesh.TriangleIndices.Add(baseIndex);
                mesh.TriangleIndices.Add(baseIndex + 1);
                mesh.TriangleIndices.Add(baseIndex + 2);
                index = 0;
            }
        }

        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Each record is 50 bytes: a 12-byte normal, three 12-byte vertices and a 2-byte attribute
    /// word. The stored normal and attribute are discarded, and normals are recomputed at the end.
    /// </summary>
    private static Mesh3D ParseBinaryStl(Stream stream)
    {
        var mesh = new Mesh3D();
        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        reader.ReadBytes(80);
        var triangleCount = reader.ReadUInt32();

        for (uint t = 0; t < triangleCount; t++)
        {
            // Stops when less than one whole record remains. A header claiming 1000 triangles in a
            // file holding 10 complete records yields 10 triangles.
            if (stream.Position + 50 > stream.Length)
            {
                break;
            }

            _ = reader.ReadSingle();
            _ = reader.ReadSingle();
            _ = reader.ReadSingle();

            var p1 = new Point3D(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var p2 = new Point3D(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var p3 = new Point3D(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            _ = reader.ReadUInt16();

            var baseIndex = mesh.Vertices.Count;
            mesh.Vertices.Add(p1);
            mesh.Vertices.Add(p2);
            mesh.Vertices.Add(p3);
            mesh.TriangleIndices.Add(baseIndex);
            mesh.TriangleIndices.Add(baseIndex + 1);
            mesh.TriangleIndices.Add(baseIndex + 2);
        }

        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Faces refer to vertices by index, so positions are collected in rawVertices and attached
    /// after all lines are read. That is why the range check runs only after AddRange.
    /// </summary>
    private static Mesh3D LoadObj(string filePath)
    {
        var mesh = new Mesh3D();
        var culture = CultureInfo.InvariantCulture;
        var rawVertices = new List<Point3D>();

        foreach (var rawLine in File.ReadLines(filePath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            // The trailing space means only position lines match. "vt" and "vn" lines are ignored.
            if (line.StartsWith("v "))
            {
                var p = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 4)
                {
                    continue;
                }

                rawVertices.Add(new Point3D(
                    double.Parse(p[1], culture),
                    double.Parse(p[2], culture),
                    double.Parse(p[3], culture)));
                continue;
            }

            if (line.StartsWith("f "))
            {
                var tokens = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                var indices = new List<int>();
                for (var i = 1; i < tokens.Length; i++)
                {
                    var tokenParts = tokens[i].Split('/');
                    // Only the position part of "v/vt/vn" is used. Tokens that are not integers
                    // are skipped, so the face may lose a corner.
                    if (!int.TryParse(tokenParts[0], NumberStyles.Integer, culture, out var objIndex))
                    {
                        continue;
                    }

                    // OBJ supports negative indices (relative from current end).
                    if (objIndex < 0)
                    {
                        // Negative indices resolve against the vertices read so far. With 10
                        // vertices, -1 becomes 10, then 9 after the zero-based shift below.
                        objIndex = rawVertices.Count + objIndex + 1;
                    }

                    indices.Add(objIndex - 1);
                }

                // Triangulate polygons using a fan.
                for (var i = 1; i + 1 < indices.Count; i++)
                {
                    // A quad a,b,c,d becomes triangles (a,b,c) and (a,c,d). Faces left with fewer
                    // than three usable indices add nothing.
                    mesh.TriangleIndices.Add(indices[0]);
                    mesh.TriangleIndices.Add(indices[i]);
                    mesh.TriangleIndices.Add(indices[i + 1]);
                }
            }
        }

        mesh.Vertices.AddRange(rawVertices);
        EnsureIndicesInRange(mesh);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Reads the header for the vertex and face counts. It then treats the next vertexCount
    /// accepted lines as positions and the following lines as faces. Binary files are rejected when
    /// the header ends.
    /// </summary>
    private static Mesh3D LoadPly(string filePath)
    {
        var mesh = new Mesh3D();
        var culture = CultureInfo.InvariantCulture;

        using var reader = new StreamReader(filePath);
        string? line;
        bool inHeader = true, isBinary = false;
        int vertexCount = 0, faceCount = 0, facesRead = 0;

        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (inHeader)
            {
                if (line.StartsWith("format"))
                {
                    // The format is only noted here. The rejection happens at end_header, after
                    // the element counts have been read.
                    if (line.Contains("binary", StringComparison.OrdinalIgnoreCase)) isBinary = true;
                }
                else if (line.StartsWith("element vertex"))
                {
                    var parts = line.Split(' ');
                    // The count is taken from the last space-separated token of the element line.
                    vertexCount = int.Parse(parts[^1], culture);
                }
                else if (line.StartsWith("element face"))
                {
                    var parts = line.Split(' ');
                    faceCount = int.Parse(parts[^1], culture);
                }
                else if (line == "end_header")
                {
                    inHeader = false;
                    if (isBinary)
                    {
                        throw new NotSupportedException("Binary .ply is not supported.");
                    }
                }
            }
            else if (mesh.Vertices.Count < vertexCount)
            {
                // Only the first three values are used as x, y and z, so extra properties such as
                // colours are ignored. Lines with fewer than three values add no vertex and do not
                // count toward vertexCount.
                var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 3)
                {
                    mesh.Vertices.Add(new Point3D(double.Parse(parts[0], culture), double.Parse(parts[1], culture), double.Parse(parts[2], culture)));
                }
            }
            else if (facesRead < faceCount)
            {
                 var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                 // The first value is the corner count. Faces with fewer than three corners are
                 // skipped without counting toward faceCount.
                 if (parts.Length >= 4 && int.Parse(parts[0], culture) >= 3)
                 {
                     var n = int.Parse(parts[0], culture);
                     facesRead++;
                     var indices = new int[n];
                     for (var i = 0; i < n; i++)
                     {
                         indices[i] = int.Parse(parts[i + 1], culture);
                     }
                     // Fans the polygon from its first corner, the same as OBJ. Indices are
                     // already zero-based in PLY.
                     for (var i = 1; i + 1 < n; i++)
                     {
                         mesh.TriangleIndices.Add(indices[0]);
                         mesh.TriangleIndices.Add(indices[i]);
                         mesh.TriangleIndices.Add(indices[i + 1]);
                     }
                 }
            }
        }

        EnsureIndicesInRange(mesh);
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    /// <summary>
    /// Throws on the first index below zero or at or beyond the vertex count. An empty index list
    /// passes. STL does not call it because its indices are generated sequentially.
    /// </summary>
    private static void EnsureIndicesInRange(Mesh3D mesh)
    {
        var vertexCount = mesh.Vertices.Count;
        foreach (var index in mesh.TriangleIndices)
        {
            if (index < 0 || index >= vertexCount)
            {
                throw new InvalidDataException("Mesh references a vertex index outside the vertex list.");
            }
        }
    }

    /// <summary>
    /// The returned offset is absolute in state.Bytes: the binary chunk start, plus the view's
    /// offset, plus the accessor's offset, each defaulting to 0. The view's buffer property is not
    /// read, so all data is taken from the embedded binary chunk.
    /// </summary>
    private static (int ByteOffset, int Stride, int Count, int ComponentType) GetAccessor(int index, ref GlbState state)
    {
        var accessor = state.Accessors[index];
        var view = state.BufferViews[accessor.GetProperty("bufferView").GetInt32()];
        var byteOffset = state.BinOffset
            + (view.TryGetProperty("byteOffset", out var viewOffset) ? viewOffset.GetInt32() : 0)
            + (accessor.TryGetProperty("byteOffset", out var accessorOffset) ? accessorOffset.GetInt32() : 0);
        // A stride of 0 means tightly packed, and callers substitute the element size.
        var stride = view.TryGetProperty("byteStride", out var viewStride) ? viewStride.GetInt32() : 0;
        return (
            byteOffset,
            stride,
            accessor.GetProperty("count").GetInt32(),
            accessor.GetProperty("componentType").GetInt32());
    }

    /// <summary>
    /// Walks a node and its children depth-first, passing each node's world transform down to its
    /// children.
    /// </summary>
    private static void AppendGltfNode(int nodeIndex, Matrix3D parent, int depth, ref GlbState state)
    {
        // Stops descent past 32 levels, which also ends the walk if child references loop back.
        if (depth > 32)
        {
            return;
        }

        var node = state.Nodes[nodeIndex];
        // Matrix3D transforms row vectors, so local * parent applies the node's own transform
        // first and then the parent's.
        var world = ReadTransform(node) * parent;
        if (node.TryGetProperty("mesh", out var meshIndex))
        {
            AppendGltfMesh(meshIndex.GetInt32(), world, ref state);
        }

        if (node.TryGetProperty("children", out var children))
        {
            foreach (var child in children.EnumerateArray())
            {
                AppendGltfNode(child.GetInt32(), world, depth + 1, ref state);
            }
        }
    }

    /// <summary>
    /// Appends every triangle primitive of one mesh, applying the transform to positions before
    /// storing them.
    /// </summary>
    private static void AppendGltfMesh(int meshIndex, Matrix3D transform, ref GlbState state)
    {
        var primitives = state.Root.GetProperty("meshes")[meshIndex].GetProperty("primitives");

        foreach (var primitive in primitives.EnumerateArray())
        {
            // Primitives without a mode are read. An explicit mode other than 4 is skipped.
            if (primitive.TryGetProperty("mode", out var mode) && mode.GetInt32() != 4)
            {
                continue;
            }

            var position = GetAccessor(primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32(), ref state);
            // Local indices are offset by the vertex count before this primitive. If the first
            // primitive added 24 vertices, a second primitive's index 0 is stored as 24.
            var baseVertex = state.Mesh.Vertices.Count;
            // Twelve bytes is three consecutive 4-byte floats.
            var stride = position.Stride > 0 ? position.Stride : 12;
            for (var i = 0; i < position.Count; i++)
            {
                var offset = position.ByteOffset + i * stride;
                var transformed = transform.Transform(new Point3D(
                    BitConverter.ToSingle(state.Bytes, offset),
                    BitConverter.ToSingle(state.Bytes, offset + 4),
                    BitConverter.ToSingle(state.Bytes, offset + 8)));
                // Every coordinate is multiplied by 1000 after transformation, so a transformed x
                // of 0.05 is stored as 50.
                state.Mesh.Vertices.Add(new Point3D(transformed.X * 1000d, transformed.Y * 1000d, transformed.Z * 1000d));
            }

            if (primitive.TryGetProperty("indices", out var indicesAccessor))
            {
                var indices = GetAccessor(indicesAccessor.GetInt32(), ref state);
                // Component type 5121 maps to 1 byte, 5123 to 2 bytes, and any other code to 4
                // bytes.
                var componentSize = indices.ComponentType switch
                {
                    5121 => 1,
                    5123 => 2,
                    _ => 4
                };
                var indexStride = indices.Stride > 0 ? indices.Stride : componentSize;
                for (var i = 0; i < indices.Count; i++)
                {
                    var offset = indices.ByteOffset + i * indexStride;
                    var local = componentSize switch
                    {
                        2 => BitConverter.ToUInt16(state.Bytes, offset),
                        1 => state.Bytes[offset],
                        _ => BitConverter.ToUInt32(state.Bytes, offset)
                    };
                    // Indices are added in file order, three per triangle, shifted by baseVertex.
                    state.Mesh.TriangleIndices.Add(baseVertex + (int)local);
                }
            }
            else
            {
                // A primitive without indices uses its vertices in order, so 6 positions make
                // triangles (0,1,2) and (3,4,5) after the offset.
                for (var i = 0; i < position.Count; i++)
                {
                    state.Mesh.TriangleIndices.Add(baseVertex + i);
                }
            }
        }
    }

    /// <summary>
    /// A "matrix" property takes precedence, and scale, rotation and translation are then not read.
    /// glTF stores the matrix column-major, and feeding it straight into the row-major constructor
    /// gives the transposed form that Matrix3D's row-vector convention expects.
    /// </summary>
    internal static Matrix3D ReadTransform(JsonElement node)
    {
        var transform = Matrix3D.Identity;
        if (node.TryGetProperty("matrix", out var matrix))
        {
            var values = matrix.EnumerateArray().Select(value => value.GetDouble()).ToArray();
            return new Matrix3D(
                values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7],
                values[8], values[9], values[10], values[11], values[12], values[13], values[14], values[15]);
        }

        // Scale, Rotate and Translate each append to the matrix, so points are scaled, then
        // rotated, then translated.
        if (node.TryGetProperty("scale", out var scale))
        {
            var values = scale.EnumerateArray().Select(value => value.GetDouble()).ToArray();
            transform.Scale(new Vector3D(values[0], values[1], values[2]));
        }

        if (node.TryGetProperty("rotation", out var rotation))
        {
            var values = rotation.EnumerateArray().Select(value => value.GetDouble()).ToArray();
            transform.Rotate(new Quaternion(values[0], values[1], values[2], values[3]));
        }

        if (node.TryGetProperty("translation", out var translation))
        {
            var values = translation.EnumerateArray().Select(value => value.GetDouble()).ToArray();
            transform.Translate(new Vector3D(values[0], values[1], values[2]));
        }

        return transform;
    }

    /// <summary>Estado de la lectura de un GLB: el fichero, su JSON y la malla que se va llenando.</summary>
    private struct GlbState
    {
        /// <summary>
        /// The whole GLB file. Every accessor offset indexes into it.
        /// </summary>
        public byte[] Bytes;
        /// <summary>
        /// Absolute offset of the first byte of binary chunk data.
        /// </summary>
        public int BinOffset;
        public JsonElement Root;
        public JsonElement Accessors;
        public JsonElement BufferViews;
        /// <summary>
        /// The mesh being filled. Every append shares it through the ref parameter.
        /// </summary>
        public Mesh3D Mesh;
        /// <summary>
        /// Left as the default element when the file has no nodes, and read only on the scene path.
        /// </summary>
        public JsonElement Nodes;
    }
}
