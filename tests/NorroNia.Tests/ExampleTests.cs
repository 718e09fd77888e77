using NorroNia.Engine3D.Import;
using NorroNia.Infrastructure.Repositories;

namespace NorroNia.Tests;

[Collection("ClinicDb")]
public class ExampleTests
{
    [Fact]
    public async Task ExampleTurnsTheSampleScanIntoRecordsAndPrintableFiles()
    {
        var folder = ClinicDb.NewFolder();
        Assert.Equal(0, await NorroNia.Example.Program.Main(new[] { folder, ClinicDb.RepoPath("examples", "NorroNia.Example", "sample", "foot.obj") }));

        var patient = Assert.Single(await new PatientRepository().GetAllAsync());
        var full = (await new PatientRepository().GetByIdAsync(patient.Id))!;
        var scan = Assert.Single(full.Scans);
        Assert.Equal((1066, 1920), (scan.VertexCount, scan.TriangleCount));
        Assert.InRange(scan.FootLengthMm, 245, 265);
        var analysis = Assert.Single(full.Analyses);
        Assert.Equal(scan.Id, analysis.ScanId);
        Assert.False(string.IsNullOrEmpty(analysis.DiagnosticSummary));
        var project = Assert.Single(full.InsoleProjects);
        Assert.Contains("\"Elements\":[{", project.ParametersJson);
        var order = Assert.Single(await new WorkOrderRepository().GetAllAsync());

        var import = new MeshImportService();
        var stl = import.Load(project.ExportedStlPath!);
        Assert.InRange(stl.Bounds.SizeX, 250, 270);
        var threeMf = order.Files.Split(';')[1];
        Assert.Equal(stl.TriangleCount, import.Load(threeMf).TriangleCount);

        Assert.Equal(1, await NorroNia.Example.Program.Main(new[] { folder, Path.Combine(folder, "no-existe.stl") }));
        Assert.Equal(1, await NorroNia.Example.Program.Main(new[] { folder, Path.Combine(folder, "clinic.db") }));
    }
}
