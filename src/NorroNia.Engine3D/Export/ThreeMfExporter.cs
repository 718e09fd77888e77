/*
 * Writes one or more insole meshes into a zip package in the 3MF layout Bambu Studio reads, one
 * object per insole, each on its own plate. Export builds each insole's part list (base mesh,
 * clipped density-zone modifiers, optional engraving and comfort parts) and writes those meshes to
 * a per-insole model file via BuildObjectModel. It also accumulates text for the main model, its
 * relationships file and model_settings.config in StringBuilders. Those shared builders are closed
 * and written only after the loop, because each one must list every insole. WriteEntry, F and
 * XmlEscape handle the encoding, invariant number formatting and attribute escaping that every
 * entry relies on.
 */
using System.IO.Compression;
using System.Text;
using System.Windows.Media.Media3D;
using System.Globalization;
using System.Linq;
using NorroNia.Domain.Entities;
using NorroNia.Domain.ValueObjects;
using System.Collections.Generic;

namespace NorroNia.Engine3D.Export;

/// <summary>
/// Exporta plantillas como proyecto 3MF de Bambu Studio. Cada plantilla es un
/// objeto en su propia placa; cada zona de relleno es una pieza modificadora aparte
/// con su propio "sparse_infill_density" en model_settings.config.
/// </summary>
public sealed class ThreeMfExporter
{
    /// <summary>
    /// Written both into the main model's Application metadata and into slice_info.config, so the
    /// two always carry the same version text.
    /// </summary>
    private const string BambuStudioVersion = "02.07.01.57";
    /// <summary>
    /// Height in millimetres above the mesh bottom where zone modifiers start when an insole has an
    /// open bottom.
    /// </summary>
    public const double UniformBottomMm = 1.2;

    /// <summary>
    /// bedXMm and bedYMm set where each plate's instance is centred; projectSettingsJson is copied
    /// as-is into the package when it is not blank.
    /// </summary>
    public void Export(string path, IReadOnlyList<ThreeMfInsole> insoles, double bedXMm = 256, double bedYMm = 256, string? projectSettingsJson = null)
    {
        // An empty list throws ArgumentException before any file or directory is touched.
        if (insoles.Count == 0)
            throw new ArgumentException("Minimaal één zool is vereist.");

        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // ZipArchiveMode.Create opens the file as new and fails if it already exists, so a
        // previous export at the same path is removed first.
        if (File.Exists(path))
            File.Delete(path);

        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        WriteEntry(zip, "[Content_Types].xml", ContentTypesXml());
        WriteEntry(zip, "_rels/.rels", RootRelsXml());

        var objectsXml = new StringBuilder();
        var modelRelsXml = new StringBuilder();
        var modelSettingsXml = new StringBuilder();
        objectsXml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        objectsXml.AppendLine("<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015\" xmlns:BambuStudio=\"http://schemas.bambulab.com/package/2021\" xmlns:p=\"http://schemas.microsoft.com/3dmanufacturing/production/2015/06\" requiredextensions=\"p\">");
        objectsXml.AppendLine($"  <metadata name=\"Application\">BambuStudio-{BambuStudioVersion}</metadata>");
        objectsXml.AppendLine("  <metadata name=\"BambuStudio:3mfVersion\">1</metadata>");
        objectsXml.AppendLine("  <metadata name=\"Title\"></metadata>");
        objectsXml.AppendLine("  <resources>");
        modelRelsXml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        modelRelsXml.AppendLine("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        modelSettingsXml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        modelSettingsXml.AppendLine("<config>");

        var buildItemsXml = new StringBuilder();
        var platesXml = new StringBuilder();
        var assembleXml = new StringBuilder();

        for (int i = 0; i < insoles.Count; i++)
        {
            var insole = insoles[i];
            // Outer object ids start at 100 and sit in the main model, while part ids restart at 1
            // inside each per-insole model file.
            int outerObjectId = 100 + i;
            string outerModelRel = $"/3D/Objects/soleboard_outer_{i + 1}.model";

            var mesh = insole.Mesh;
            // Bounds are refreshed before use because they drive zone clipping, modifier height
            // and plate placement below.
            mesh.RecalculateBounds();
            var bounds = mesh.Bounds;
            // Id 1 is always the printable base mesh: subtype "0", base density and extruder 1;
            // later entries are numbered consecutively from 2.
            var parts = new List<(int Id, string Name, Mesh3D Mesh, string Subtype, int Density, int ExtruderId)>
            {
                (1, insole.Name, mesh, "0", insole.BaseDensityPercent, 1),
            };

            // With an open bottom, modifiers start 1.2 mm above the base, capped at 0.5 mm below
            // the top; Z 0..10 gives 1.2, while Z 0..1.5 gives min(1.2, 1.0) = 1.0.
            double modifierBottomZ = insole.OpenBottom ? Math.Min(bounds.Min.Z + UniformBottomMm, bounds.Max.Z - 0.5) : bounds.Min.Z;

            int partId = parts.Count + 1;
            // A comfort layer needs both meshes; if only one is set, zones fall back to plain
            // boxes and no Comfort part is added.
            bool hasComfortLayer = insole.ComfortMesh != null && insole.ComfortBaseMesh != null;
            var comfortBuilder = hasComfortLayer ? new ZoneModifierBuilder(insole.ComfortBaseMesh!) : null;
            foreach (var zone in insole.Zones)
            {
                // Each zone's X range is clipped to the mesh, so a zone 50..300 over a mesh
                // spanning X 0..260 becomes 50..260.
                double xStart = Math.Max(zone.FromX, bounds.Min.X);
                double xEnd = Math.Min(zone.ToX, bounds.Max.X);
                // Zones narrower than 1 mm after clipping, including zones wholly outside the
                // mesh, are skipped and use no part id.
                if (xEnd - xStart < 1.0)
                    continue;
                // Without a comfort layer the modifier is a box over the full mesh width in Y,
                // from modifierBottomZ to the top; with one, the shaped builder may yield null,
                // and such zones are dropped.
                Mesh3D? modifierMesh = comfortBuilder == null
                    ? BuildBox(xStart, bounds.Min.Y, modifierBottomZ, xEnd, bounds.Max.Y, bounds.Max.Z)
                    : comfortBuilder.Build(xStart, xEnd, modifierBottomZ);
                if (modifierMesh == null)
                    continue;

                // Extruder 0 marks modifiers, so no per-part extruder key is written for them
                // later.
                parts.Add((partId++, zone.Name, modifierMesh, "modifier_part", zone.DensityPercent, 0));
            }

            // The engraving patch is a modifier forced to 100 % infill density.
            if (insole.EngravingPatch != null)
                parts.Add((partId++, "Engraving", insole.EngravingPatch, "modifier_part", 100, 0));

            if (hasComfortLayer)
                parts.Add((partId++, "Comfort", insole.ComfortMesh!, "modifier_part", insole.ComfortDensityPercent, 0));
            // A negative part is subtracted from the object, so its density of 0 is never written.
            if (insole.EngravingMesh != null)
                parts.Add((partId++, "EngravingText", insole.EngravingMesh, "negative_part", 0, 0));

            // Every part becomes a separate object in one file; the leading slash is trimmed
            // because zip entry names have none, while the references below keep it.
            WriteEntry(zip, outerModelRel.TrimStart('/'), BuildObjectModel(parts.Select(part => (part.Id, part.Mesh)).ToList()));

            // Relationship ids rel-1, rel-2, … only need to be unique within this relationships
            // file.
            modelRelsXml.AppendLine($"<Relationship Target=\"{outerModelRel}\" Id=\"rel-{i + 1}\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\" />");

            // The outer object holds no mesh; it groups the parts by file path and part id with
            // identity transforms.
            objectsXml.AppendLine($"  <object id=\"{outerObjectId}\" p:UUID=\"{Guid.NewGuid()}\" type=\"model\">");
            objectsXml.AppendLine("    <components>");
            foreach (var part in parts)
                objectsXml.AppendLine($"      <component p:path=\"{outerModelRel}\" objectid=\"{part.Id}\" p:UUID=\"{Guid.NewGuid()}\" transform=\"1 0 0 0 1 0 0 0 1 0 0 0\"/>");
            objectsXml.AppendLine("    </components>");
            objectsXml.AppendLine("  </object>");

            // Cada plantilla va en su propia placa, girada 45° en torno al centro de la placa.
            double cx = (bounds.Min.X + bounds.Max.X) * 0.5, cy = (bounds.Min.Y + bounds.Max.Y) * 0.5;
            const double InstanceSpreadFactor = 1.2;
            // Each insole is centred on its own plate position, spaced 1.2 bed widths apart; with
            // a 256 mm bed, insole 1 goes to X = 128 + 307.2 = 435.2.
            double instanceX = bedXMm * 0.5 + i * bedXMm * InstanceSpreadFactor;
            double instanceY = bedYMm * 0.5;
            const double Cos45 = 0.7071067811865476;
            // In the row-major 3MF matrix, x' = c·(x − y) + posX and y' = c·(x + y) + posY, so
            // these offsets move the rotated bounds centre exactly onto (instanceX, instanceY).
            double posX = instanceX - (cx * Cos45 - cy * Cos45);
            double posY = instanceY - (cx * Cos45 + cy * Cos45);
            // Shifts the mesh so its lowest point sits on the bed at Z = 0.
            double posZ = -bounds.Min.Z;
            // Formatted through the FormattableString overload, so the doubles use invariant
            // full-precision text rather than F's six decimals.
            string transform = F($"{Cos45} {Cos45} 0 {-Cos45} {Cos45} 0 0 0 1 {posX} {posY} {posZ}");

            buildItemsXml.AppendLine($"  <item objectid=\"{outerObjectId}\" p:UUID=\"{Guid.NewGuid()}\" transform=\"{transform}\" partnumber=\"0\" printable=\"1\" />");

            // The assemble entry repeats the build transform so both views place the object
            // identically.
            assembleXml.AppendLine($"    <assemble_item object_id=\"{outerObjectId}\" instance_id=\"0\" transform=\"{transform}\" offset=\"0 0 0\"/>");

            modelSettingsXml.AppendLine($"  <object id=\"{outerObjectId}\">");
            modelSettingsXml.AppendLine($"    <metadata type=\"object\" key=\"name\" value=\"{XmlEscape(insole.Name)}\"/>");
            modelSettingsXml.AppendLine("    <metadata type=\"object\" key=\"extruder\" value=\"\"/>");
            // Object-level density and pattern apply to the base part; modifiers override density
            // individually below.
            modelSettingsXml.AppendLine($"    <metadata type=\"object\" key=\"sparse_infill_density\" value=\"{insole.BaseDensityPercent}\"/>");
            modelSettingsXml.AppendLine($"    <metadata type=\"object\" key=\"sparse_infill_pattern\" value=\"{insole.InfillPattern}\"/>");
            if (insole.WallLoops.HasValue)
                modelSettingsXml.AppendLine($"    <metadata type=\"object\" key=\"wall_loops\" value=\"{insole.WallLoops}\"/>");
            if (insole.TopLayers.HasValue)
                modelSettingsXml.AppendLine($"    <metadata type=\"object\" key=\"top_surface_layers\" value=\"{insole.TopLayers}\"/>");
            // An open bottom forces 30 bottom shell and solid layers and ignores BottomLayers;
            // otherwise only bottom_shell_layers is set, and only when BottomLayers has a value.
            if (insole.OpenBottom)
            {
                modelSettingsXml.AppendLine("    <metadata type=\"object\" key=\"bottom_shell_layers\" value=\"30\"/>");
                modelSettingsXml.AppendLine("    <metadata type=\"object\" key=\"bottom_solid_layers\" value=\"30\"/>");
            }
            else if (insole.BottomLayers.HasValue)
            {
                modelSettingsXml.AppendLine($"    <metadata type=\"object\" key=\"bottom_shell_layers\" value=\"{insole.BottomLayers}\"/>");
            }

            foreach (var part in parts)
            {
                modelSettingsXml.AppendLine($"    <part id=\"{part.Id}\" subtype=\"{part.Subtype}\">");
                modelSettingsXml.AppendLine($"      <metadata key=\"name\" value=\"{XmlEscape(part.Name)}\"/>");
                // A 4×4 identity matrix, matching the identity component transforms in the main
                // model.
                modelSettingsXml.AppendLine($"      <metadata key=\"matrix\" value=\"1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1\"/>");
                if (part.ExtruderId > 0)
                    modelSettingsXml.AppendLine($"      <metadata key=\"extruder\" value=\"{part.ExtruderId}\"/>");
                // Only modifier parts get density and pattern; the base part inherits the object
                // values and negative parts need none.
                if (part.Subtype == "modifier_part")
                {
                    modelSettingsXml.AppendLine($"      <metadata key=\"sparse_infill_density\" value=\"{part.Density}\"/>");
                    modelSettingsXml.AppendLine($"      <metadata key=\"sparse_infill_pattern\" value=\"{insole.InfillPattern}\"/>");
                }
                // The face count comes from the mesh itself, so it matches the triangles written
                // to the part's model file.
                modelSettingsXml.AppendLine($"      <mesh_stat face_count=\"{part.Mesh.TriangleCount}\" edges_fixed=\"0\" degenerate_facets=\"0\" facets_removed=\"0\" facets_reversed=\"0\" backwards_edges=\"0\"/>");
                modelSettingsXml.AppendLine("    </part>");
            }
            modelSettingsXml.AppendLine("  </object>");

            platesXml.AppendLine("  <plate>");
            // Plate numbers are 1-based and follow the order of the input list.
            platesXml.AppendLine($"    <metadata key=\"plater_id\" value=\"{i + 1}\"/>");
            platesXml.AppendLine($"    <metadata key=\"plater_name\" value=\"{XmlEscape(insole.Name)}\"/>");
            platesXml.AppendLine("    <metadata key=\"locked\" value=\"false\"/>");
            platesXml.AppendLine("    <model_instance>");
            platesXml.AppendLine($"      <metadata key=\"object_id\" value=\"{outerObjectId}\"/>");
            platesXml.AppendLine("      <metadata key=\"instance_id\" value=\"0\"/>");
            // Instance identifiers start at 200, one per insole.
            platesXml.AppendLine($"      <metadata key=\"identify_id\" value=\"{200 + i}\"/>");
            platesXml.AppendLine("    </model_instance>");
            platesXml.AppendLine("  </plate>");
        }

        objectsXml.AppendLine("  </resources>");
        // The build section follows resources, listing one transformed item per insole.
        objectsXml.AppendLine($"  <build p:UUID=\"{Guid.NewGuid()}\">");
        objectsXml.Append(buildItemsXml);
        objectsXml.AppendLine("  </build>");
        objectsXml.AppendLine("</model>");
        modelRelsXml.AppendLine("</Relationships>");
        // Plates come after all object blocks and before the assemble block, so the config holds
        // objects, then plates, then assembly.
        modelSettingsXml.Append(platesXml);
        modelSettingsXml.AppendLine("  <assemble>");
        modelSettingsXml.Append(assembleXml);
        modelSettingsXml.AppendLine("  </assemble>");
        modelSettingsXml.AppendLine("</config>");
        WriteEntry(zip, "3D/3dmodel.model", objectsXml.ToString());
        WriteEntry(zip, "3D/_rels/3dmodel.model.rels", modelRelsXml.ToString());
        WriteEntry(zip, "Metadata/model_settings.config", modelSettingsXml.ToString());
        // Blank or whitespace-only settings text omits the project settings entry entirely.
        if (!string.IsNullOrWhiteSpace(projectSettingsJson))
            WriteEntry(zip, "Metadata/project_settings.config", projectSettingsJson);
        WriteEntry(zip, "Metadata/slice_info.config", $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<config>
  <header>
    <header_item key=""X-BBL-Client-Type"" value=""slicer""/>
    <header_item key=""X-BBL-Client-Version"" value=""{BambuStudioVersion}""/>
  </header>
</config>");
    }

    /// <summary>
    /// Each mesh is written as its own object, with vertex and triangle indices unchanged; the
    /// file's build section stays empty because the main model places them.
    /// </summary>
    private static string BuildObjectModel(List<(int Id, Mesh3D Mesh)> parts)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015\" xmlns:BambuStudio=\"http://schemas.bambulab.com/package/2021\" xmlns:p=\"http://schemas.microsoft.com/3dmanufacturing/production/2015/06\" requiredextensions=\"p\">");
        sb.AppendLine("  <metadata name=\"BambuStudio:3mfVersion\">1</metadata>");
        sb.AppendLine("  <resources>");
        foreach (var (id, mesh) in parts)
        {
            sb.AppendLine($"    <object id=\"{id}\" p:UUID=\"{Guid.NewGuid()}\" type=\"model\">");
            sb.AppendLine("      <mesh>");
            sb.AppendLine("        <vertices>");
            foreach (var v in mesh.Vertices)
                sb.Append("          <vertex x=\"").Append(F(v.X)).Append("\" y=\"").Append(F(v.Y)).Append("\" z=\"").Append(F(v.Z)).AppendLine("\"/>");
            sb.AppendLine("        </vertices>");
            sb.AppendLine("        <triangles>");
            var indices = mesh.TriangleIndices;
            // Indices are read in groups of three; one or two trailing indices that do not
            // complete a triangle are not written.
            for (int i = 0; i + 2 < indices.Count; i += 3)
                sb.Append("          <triangle v1=\"").Append(indices[i]).Append("\" v2=\"").Append(indices[i + 1]).Append("\" v3=\"").Append(indices[i + 2]).AppendLine("\"/>");
            sb.AppendLine("        </triangles>");
            sb.AppendLine("      </mesh>");
            sb.AppendLine("    </object>");
        }
        sb.AppendLine("  </resources>");
        sb.AppendLine("  <build/>");
        sb.AppendLine("</model>");
        return sb.ToString();
    }

    /// <summary>Caja cerrada de 12 triángulos.</summary>
    private static Mesh3D BuildBox(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var mesh = new Mesh3D();
        // Vertex index bits select the corner: bit 0 picks x1, bit 1 y1, bit 2 z1, so index 5
        // (binary 101) is (x1, y0, z1).
        for (int i = 0; i < 8; i++)
            mesh.Vertices.Add(new Point3D((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1));
        // Face pairs in order are z0, z1, y0, y1, x0, x1; each triangle winds counter-clockwise
        // seen from outside when x0 < x1, y0 < y1 and z0 < z1.
        var tris = new[]
        {
            0, 2, 1, 1, 2, 3,
            4, 5, 6, 5, 7, 6,
            0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7,
            0, 4, 2, 2, 4, 6,
            1, 3, 5, 3, 7, 5,
        };
        mesh.TriangleIndices.AddRange(tris);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Declares the content types for rels, model, png and gcode entries by extension.
    /// </summary>
    private static string ContentTypesXml() => @"<?xml version=""1.0"" encoding=""utf-8""?>
<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types"">
  <Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml"" />
  <Default Extension=""model"" ContentType=""application/vnd.ms-package.3dmanufacturing-3dmodel+xml"" />
  <Default Extension=""png"" ContentType=""image/png"" />
  <Default Extension=""gcode"" ContentType=""text/x.gcode"" />
</Types>";

    /// <summary>
    /// The package's root relationship points at the main model written at the end of Export.
    /// </summary>
    private static string RootRelsXml() => @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""no""?>
<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">
  <Relationship Target=""/3D/3dmodel.model"" Id=""rel-1"" Type=""http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel"" />
</Relationships>";

    private static void WriteEntry(ZipArchive zip, string name, string content)
    {
        // Text is UTF-8 without a byte order mark, and the entry stream is closed when the writer
        // is disposed at the end of this method.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>
    /// At most six decimals with a dot separator, so 0.7071067811865476 becomes "0.707107" and 2.5
    /// stays "2.5".
    /// </summary>
    private static string F(double value) => value.ToString("0.######", InvariantCulture);
    private static string F(FormattableString s) => s.ToString(InvariantCulture);

    /// <summary>Escapa el texto para valores de atributos XML.</summary>
    private static string XmlEscape(string s) => System.Security.SecurityElement.Escape(s) ?? "";
    private static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;
}
