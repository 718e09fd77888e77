/*
 * Builds a solid insole from a foot scan through a fixed pipeline. Design isolates and orients the
 * foot, samples a plantar height field and derives an outline, fixes which side is medial, and
 * optionally reshapes the outline to a shoe template and a target length. It then builds the
 * surface model, meshes and finalizes the solid, and measures both foot and insole. Progress
 * climbs from 0.05 to 1.0 along the way. The returned SplitTopLayer closure keeps the outline,
 * surface and parameters alive, so the design can be re-meshed into two layers later. Generate is
 * the same run, keeping only the mesh.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using NorroNia.Application.Interfaces;
using NorroNia.Domain;
using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Domain.ValueObjects;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Engine3D.Generation;

/// <summary>
/// Motor que genera el diseño de la plantilla sólida a partir del escaneo del pie.</summary>
public sealed class InsoleGeneratorEngine : IInsoleGenerator
{
    /// <summary>
    /// One orientation service is held per engine instance and reused by every Design call.
    /// </summary>
    private readonly FootOrientationService _orientation = new();

    /// <summary>Genera el diseño y devuelve sólo la malla sólida.</summary>
    public Mesh3D Generate(Mesh3D footScan, InsoleParameters parameters,
        IProgress<double>? progress = null)
        => Design(footScan, parameters, progress).Mesh;

    /// <summary>Orienta el pie, saca el campo de alturas y el contorno, construye y repara la
    /// plantilla sólida y la devuelve con sus medidas.</summary>
    public InsoleDesign Design(Mesh3D footScan, InsoleParameters parameters,
        IProgress<double>? progress = null)
    {
        if (footScan is null) throw new ArgumentNullException(nameof(footScan));
        if (parameters is null) throw new ArgumentNullException(nameof(parameters));
        // A scan needs at least three vertices and three indices, which is enough for one
        // triangle.
        if (footScan.Vertices.Count < 3 || footScan.TriangleIndices.Count < 3)
            throw new InvalidOperationException(Str.ScanTooSmall);

        progress?.Report(0.05);
        // This overwrites the caller's parameters object, so the chosen mode is still set on it
        // after the call returns.
        parameters.GenerationMode = GenerationMode.InsoleMolds;
        var footOnly = parameters.InputAlreadyOriented
            ? _orientation.ExtractFootOnly(footScan)
            : _orientation.Orient(footScan, parameters.FootSide).FootOnlyMesh;
        if (parameters.FlipScan) FlipZ(footOnly);
        progress?.Report(0.15);

        footOnly.RecalculateBounds();
        // Cell size is the foot's X extent divided by 320, kept between 0.5 and 1.0 mm. A 260 mm
        // foot gives 0.8125, a 120 mm foot is raised to 0.5, and a 400 mm foot is capped at 1.0.
        double fieldCell = Math.Clamp(footOnly.Bounds.SizeX / 320.0, 0.5, 1.0);
        var heightField = PlantarHeightField.Build(footOnly, fieldCell, paddingMm: 14);
        progress?.Report(0.3);

        var warnings = new List<string>();
        var outline = new InsoleOutlineBuilder().Build(heightField, parameters);
        int medialSign;
        switch (parameters.FootSide)
        {
            case FootSide.Left:
                medialSign = -1;
                break;
            case FootSide.Right:
                medialSign = +1;
                break;
            default:
                // Detection from the field and outline runs only when the side is neither Left nor
                // Right.
                medialSign = InsoleSurfaceModel.DetectMedialSign(heightField, outline);
                break;
        }
        if (parameters.MirrorMedial) medialSign = -medialSign;
        outline.SetMedialSign(medialSign);
        // The scan-derived outline is kept apart because later steps may replace outline. It is
        // used for the toe check and for the foot measurements.
        var anatomicalOutline = outline;
        var templatePts = parameters.ShoeTemplateOutline;
        // Templates with fewer than eight points are ignored, and the anatomical outline stays in
        // use.
        if (templatePts is not null && templatePts.Count >= 8)
        {
            outline = InsoleOutlineBuilder.FromShoeTemplate(
                anatomicalOutline, templatePts, medialSign, parameters);
            if (parameters.ToeLengthFactor >= 0.995)
            {
                if (parameters.ShoeTemplateCoverToes)
                    outline = InsoleOutlineBuilder.InflateToCover(outline, anatomicalOutline, 0.5);
                double toesOutsideMm = InsoleOutlineBuilder.ToesOutsideMm(
                    outline, anatomicalOutline);
                // Toes that stick out by 1 mm or less give no warning.
                if (toesOutsideMm > 1.0)
                    warnings.Add(
                        $"The wearer's toes exceed the printer-template's forefoot by {toesOutsideMm:0.0} mm " +
                        "(toes silhouette is clipped to the template's contour to stay manufacturable; " +
                        "flattened-foot data is too flat to anchor the big toe's contour).");
            }
        }
        if (parameters.TargetLengthMm > 50)
            outline = InsoleOutlineBuilder.FitLength(outline, parameters.TargetLengthMm);
        // The sign is set again because outline may now point to an outline returned by the
        // template or length steps above.
        outline.SetMedialSign(medialSign);
        progress?.Report(0.45);

        var surface = new InsoleSurfaceModel(heightField, outline, parameters);
        progress?.Report(0.6);

        // A bevel of 0.05 mm or less, including zero or negative, falls back to 2 mm.
        double bevelMm = parameters.BevelEdgeMm > 0.05 ? parameters.BevelEdgeMm : 2.0;
        var solidMesher = new InsoleSolidMesher();
        var solid = solidMesher.Build(outline, surface, bevelMm, parameters.WallFlareDeg);
        if (solidMesher.SkippedHoles > 0)
        {
            warnings.Add($"{solidMesher.SkippedHoles} local mesh/outline hole(s) were left open.");
        }

        progress?.Report(0.85);

        // Una única reparación final para dejarla estanca.
        var finalized = MeshWatertightValidator.FinalizeSolid(solid, parameters.ThicknessMm);

        // Side comes from the final medial sign, so MirrorMedial or detection can differ from the
        // requested FootSide.
        var design = new InsoleDesign
        {
            Mesh = finalized,
            Side = medialSign > 0 ? FootSide.Right : FootSide.Left,
            Outline = outline,
            BottomZ = surface.BottomZ,
            TopMaxZ = finalized.Bounds.Max.Z,
            Foot = InsoleMeasurementService.MeasureFoot(heightField, anatomicalOutline, surface),
            Insole = InsoleMeasurementService.MeasureInsole(finalized, outline, surface),
            Warnings = warnings,
            SplitTopLayer = splitMm =>
            {
                // Locking on the shared surface keeps concurrent split calls from seeing each
                // other's SkinStartMm change. The finally block leaves it at 3 whatever its
                // earlier value was.
                lock (surface)
                {
                    surface.SkinStartMm = -2;
                    try
                    {
                        var (bottom, topLayer) = new InsoleSolidMesher().BuildWithTopLayer(
                            outline, surface, bevelMm, parameters.WallFlareDeg, splitMm);
                        // The top layer is finalized with the split height as its thickness, while
                        // the base uses the configured thickness.
                        return (MeshWatertightValidator.FinalizeSolid(bottom, parameters.ThicknessMm),
                            MeshWatertightValidator.FinalizeSolid(topLayer, splitMm));
                    }
                    finally
                    {
                        surface.SkinStartMm = 3;
                    }
                }
            },
        };
        progress?.Report(1.0);
        return design;
    }

    private static void FlipZ(Mesh3D footOnly)
    {
        footOnly.RecalculateBounds();
        // Z is reflected within the current range: with zMax 80, a vertex at 5 moves to 75, so the
        // range stays the same.
        double zMax = footOnly.Bounds.Max.Z;
        for (int i = 0; i < footOnly.Vertices.Count; i++)
        {
            var v = footOnly.Vertices[i];
            footOnly.Vertices[i] = new Point3D(v.X, v.Y, zMax - v.Z);
        }
        footOnly.RecalculateBounds();
        footOnly.RecalculateNormals();
    }

    /// <summary>Devuelve una copia de la malla reflejada respecto al eje Y; los índices se
    /// intercambian para conservar el sentido de giro de los triángulos.</summary>
    public static Mesh3D MirrorY(Mesh3D mesh)
    {
        var copy = mesh.Clone();
        for (int i = 0; i < copy.Vertices.Count; i++)
        {
            var v = copy.Vertices[i];
            copy.Vertices[i] = new Point3D(v.X, -v.Y, v.Z);
        }
        // Swapping the last two indices of each triple restores outward winding after the Y
        // reflection. An incomplete final triple is skipped.
        for (int t = 0; t + 2 < copy.TriangleIndices.Count; t += 3)
            (copy.TriangleIndices[t + 1], copy.TriangleIndices[t + 2]) =
                (copy.TriangleIndices[t + 2], copy.TriangleIndices[t + 1]);
        copy.RecalculateBounds();
        copy.RecalculateNormals();
        return copy;
    }
}
