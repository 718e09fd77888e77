/*
 * Runs a command-line pipeline that takes a foot scan and a data folder through import, optional
 * foam-mold conversion, orientation, biomechanical analysis, prescription, insole generation and
 * export to STL and 3MF. Along the way it stores the patient, scan, analysis, insole project and
 * work order in the clinic database. Order matters: the database factory is configured before any
 * repository is used, and the patient is saved first because its Id keys every later record and
 * the output folder. The scan record is saved before the analysis and project records, which carry
 * its Id. Main returns 2 for a wrong argument count, 1 for an unreadable scan and 0 on success.
 */
using System.Text.Json;
using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Domain.ValueObjects;
using NorroNia.Engine3D.Export;
using NorroNia.Engine3D.Generation;
using NorroNia.Engine3D.Import;
using NorroNia.Engine3D.Processing;
using NorroNia.Infrastructure.Persistence;
using NorroNia.Infrastructure.Repositories;

namespace NorroNia.Example;

/// <summary>
/// Ejemplo: de un escaneo del pie a la plantilla impresa, con los registros de la clínica.
/// Uso: NorroNia.Example &lt;carpeta de datos&gt; &lt;escaneo (.stl, .obj, .ply, .glb, .3mf)&gt;
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Any argument count other than two prints usage and returns 2, which keeps it apart from
        // exit code 1 for a scan that cannot be read.
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Uso: NorroNia.Example <carpeta de datos> <escaneo del pie>");
            return 2;
        }

        // Only the data folder is made absolute here; the scan path stays as given and is made
        // absolute only for StoredFilePath.
        var (dataFolder, scanPath) = (Path.GetFullPath(args[0]), args[1]);
        Mesh3D scan;
        try
        {
            // Only IOException, NotSupportedException and InvalidDataException map to exit code 1;
            // any other exception from the loader propagates out of Main.
            scan = new MeshImportService().Load(scanPath);
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidDataException)
        {
            Console.Error.WriteLine($"No se pudo leer el escaneo: {ex.Message}");
            return 1;
        }

        // Base de datos cifrada de la clínica y ficha del paciente.
        ClinicDbContextFactory.Configure(dataFolder);
        // The patient's data is fixed, and the Patient returned by AddAsync supplies the Id used
        // by every later record and the output folder path.
        var patient = await new PatientRepository().AddAsync(new Patient
        {
            FirstName = "Lucía", LastName = "Martín", DateOfBirth = DateTime.Today.AddYears(-42),
            Gender = Gender.Female, WeightKg = 68, HeightCm = 165, Diagnosis = "Fascitis plantar",
        });

        // Un molde de espuma se convierte antes en superficie plantar.
        var notes = "";
        // Detection runs on the raw scan. When it finds a mold, scan is replaced, so the vertex
        // and triangle counts stored and printed later describe the converted surface, not the
        // file.
        var mold = FoamMoldConverter.Detect(scan);
        if (mold.IsMold)
        {
            scan = FoamMoldConverter.ToPlantarSurface(scan, out var depthMm);
            notes = $"Molde de espuma convertido (profundidad {depthMm:0.0} mm).";
        }

        // FootSide.Auto leaves the choice to orientation; DetectedSide then feeds the analysis,
        // the scan record, the generator parameters and the 3MF object name.
        var oriented = new FootOrientationService().Orient(scan, FootSide.Auto);
        var side = oriented.DetectedSide;
        // The analysis works on FootOnlyMesh from the orientation result, not on the whole scan.
        var analysis = new BiomechanicalAnalysisService().Analyze(oriented.FootOnlyMesh, patient, side);

        var scanRecord = await new ScanRepository().AddAsync(new ScanRecord
        {
            PatientId = patient.Id, OriginalFileName = Path.GetFileName(scanPath), StoredFilePath = Path.GetFullPath(scanPath),
            FileFormat = Path.GetExtension(scanPath).TrimStart('.').ToUpperInvariant(), FootSide = side,
            FileSizeBytes = new FileInfo(scanPath).Length, VertexCount = scan.VertexCount, TriangleCount = scan.TriangleCount,
            FootLengthMm = analysis.FootLengthMm, FootWidthMm = analysis.ForefootWidthMm, ArchHeightMm = analysis.ArchHeightMm,
            ImportNotes = notes,
        });
        await new ClinicalAnalysisRepository().AddAsync(new ClinicalAnalysis
        {
            PatientId = patient.Id, ScanId = scanRecord.Id,
            FootLengthMm = analysis.FootLengthMm, ForefootWidthMm = analysis.ForefootWidthMm, RearfootWidthMm = analysis.RearfootWidthMm,
            ArchHeightMm = analysis.ArchHeightMm, ArchIndex = analysis.ArchIndex, ArchMorphology = analysis.ArchMorphology,
            PronationPattern = analysis.PronationPattern, RiskLevel = analysis.RiskLevel,
            RecommendedInsoleType = analysis.RecommendedType, Justification = analysis.Justification,
            DiagnosticSummary = analysis.DiagnosticSummary,
        });

        // Receta sobre parámetros nuevos y plantilla.
        var parameters = InsoleParameters.Default();
        // Apply receives the same parameters object that is later passed to Design; the elements
        // it returns are added afterwards.
        var prescription = InsolePrescriptionService.Apply(new PrescriptionInput
        {
            AgeYears = patient.Age, WeightKg = patient.WeightKg, HeightCm = patient.HeightCm, Conditions = analysis.Conditions,
            Foot = new FootMeasurements
            {
                LengthMm = analysis.FootLengthMm, BallWidthMm = analysis.ForefootWidthMm, HeelWidthMm = analysis.RearfootWidthMm,
                ArchHeightMm = analysis.ArchHeightMm, ArchIndex = analysis.ArchIndex,
            },
        }, parameters);
        // AddRange appends to whatever elements Default already holds rather than replacing them.
        parameters.Elements.AddRange(prescription.Elements);
        parameters.FootSide = side;
        // Side and this flag are set after the prescription and before Design, and the mesh given
        // to Design is the FootOnlyMesh already produced by Orient.
        parameters.InputAlreadyOriented = true;
        var design = new InsoleGeneratorEngine().Design(oriented.FootOnlyMesh, parameters);

        // Ficheros para imprimir: STL y proyecto 3MF con las densidades de la receta por zonas.
        var output = Path.Combine(dataFolder, "patients", patient.Id.ToString("N"));
        Directory.CreateDirectory(output);
        var stlPath = Path.Combine(output, "plantilla.stl");
        var threeMfPath = Path.Combine(output, "plantilla.3mf");
        new StlExporter().ExportBinary(design.Mesh, stlPath);
        // The three infill zones split the outline along X at 30% and 60% of its length. For
        // example, HeelX 0 and Length 250 give heel 0–75, midfoot 75–150 and forefoot 150–250 mm;
        // the midfoot uses MidDensity, the same value as the base density.
        var (heel, length, print) = (design.Outline.HeelX, design.Outline.Length, prescription.Print);
        new ThreeMfExporter().Export(threeMfPath, new[]
        {
            new ThreeMfInsole
            {
                Name = $"{patient.FullName} ({(side == FootSide.Left ? "izquierda" : "derecha")})", Mesh = design.Mesh,
                BaseDensityPercent = print.MidDensity, InfillPattern = print.Pattern,
                WallLoops = print.WallLoops, TopLayers = print.TopLayers, BottomLayers = print.BottomLayers,
                Zones =
                {
                    new InfillZone { Name = "Talón", FromX = heel, ToX = heel + 0.3 * length, DensityPercent = print.HeelDensity },
                    new InfillZone { Name = "Mediopié", FromX = heel + 0.3 * length, ToX = heel + 0.6 * length, DensityPercent = print.MidDensity },
                    new InfillZone { Name = "Antepié", FromX = heel + 0.6 * length, ToX = heel + length, DensityPercent = print.ForeDensity },
                },
            },
        });

        // Parameters are serialized after Elements, FootSide and the flag were set, so the stored
        // JSON matches what Design received.
        await new InsoleProjectRepository().AddAsync(new InsoleProjectRecord
        {
            PatientId = patient.Id, ScanId = scanRecord.Id, Name = "Plantilla " + analysis.RecommendedType.ToLowerInvariant(),
            ParametersJson = JsonSerializer.Serialize(parameters), ExportedStlPath = stlPath,
        });
        // Grams is rounded to one decimal (83.46 gives 83.5), and Files joins the STL and 3MF
        // paths with a semicolon.
        var order = await new WorkOrderRepository().AddAsync(new WorkOrder
        {
            PatientId = patient.Id, Patient = patient, Title = "Plantillas " + analysis.RecommendedType.ToLowerInvariant(),
            Grams = Math.Round(design.Insole.SolidTpuGrams, 1), Files = $"{stlPath};{threeMfPath}",
        });
        // Called once, after every repository write and before the console summary.
        ClinicDbContextFactory.Checkpoint();

        Console.WriteLine($"Paciente: {patient.FullName} · escaneo {scanRecord.OriginalFileName} ({scan.VertexCount} vértices, {scan.TriangleCount} triángulos) {notes}");
        Console.WriteLine($"Pie {(side == FootSide.Left ? "izquierdo" : "derecho")}: largo {analysis.FootLengthMm:0.0} mm, antepié {analysis.ForefootWidthMm:0.0} mm, " +
                          $"talón {analysis.RearfootWidthMm:0.0} mm, arco {analysis.ArchHeightMm:0.0} mm, índice {analysis.ArchIndex:0.000} ({analysis.ArchMorphology}), talla EU {analysis.EuSize}");
        Console.WriteLine($"Riesgo: {analysis.RiskLevel} · recomendación: {analysis.RecommendedType}");
        Console.WriteLine($"Receta: {string.Join(" ", prescription.Reasons)}");
        Console.WriteLine($"Plantilla: {design.Insole.LengthMm:0.0} × {design.Insole.WidthMm:0.0} mm, {design.Insole.VolumeCm3:0.0} cm³ ({design.Insole.SolidTpuGrams:0} g de TPU macizo)");
        Console.WriteLine($"Ficheros: {stlPath} · {threeMfPath}");
        Console.WriteLine($"Orden de trabajo: {order.Title} ({order.Status})");
        // Generator warnings are only printed; Main still returns 0 when there are any.
        foreach (var warning in design.Warnings) Console.WriteLine($"Aviso: {warning}");
        return 0;
    }
}
