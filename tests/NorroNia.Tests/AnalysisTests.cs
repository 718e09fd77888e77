using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Domain.ValueObjects;
using NorroNia.Engine3D.Generation;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Tests;

public class AnalysisTests
{
    /// <summary>
    /// The mesh is built once and shared by the tests that do not build their own.
    /// </summary>
    private static readonly Mesh3D Right = SyntheticFoot.Build();

    [Fact]
    public void AnalyzeAnAdultWithBothFeet()
    {
        var patient = new Patient
        {
            FirstName = "Ana", LastName = "Ruiz", DateOfBirth = DateTime.Today.AddYears(-45),
            WeightKg = 98, HeightCm = 170, Diagnosis = "Fascitis plantar; diabetes tipo 2",
        };
        var r = new BiomechanicalAnalysisService().Analyze(Right, patient, FootSide.Right, SyntheticFoot.Build(left: true));

        Assert.InRange(r.FootLengthMm, 245, 265);
        // Example: 250 mm gives (250+15)*0.15 = 39.75, which rounds to 40.
        Assert.Equal((int)Math.Round((r.FootLengthMm + 15) * 0.15), r.EuSize);
        Assert.Equal(FootMeasurements.DescribeArch(r.ArchIndex), r.ArchMorphology);
        Assert.Equal("Normal", r.ForefootWidth);
        Assert.Equal(FootCondition.Diabetic | FootCondition.PlantarFasciitis, r.Conditions);
        Assert.Equal("Alto", r.RiskLevel);
        Assert.Equal("Plantilla para pie diabético", r.RecommendedType);
        Assert.Contains("cuña cinética", r.Justification);
        // 98 kg * 0.5 * 0.6 = 29.4 kg over the rear contact area, compared to 9 decimals.
        Assert.Equal(98 * 0.5 * 0.6 / r.RearContactCm2, r.HeelPressureKgCm2, 9);
        // The left foot comes from the same synthetic model, so the load is nearly symmetric.
        Assert.InRange(r.LoadSymmetryPercent, 97, 100);
        Assert.Contains(r.Findings, f => f.Category == "Simetría");
        Assert.Contains(r.Findings, f => f.Title == "Pie diabético");
        Assert.Contains(r.Findings, f => f.Title == "Peso corporal elevado");
        Assert.StartsWith("Ana Ruiz · 45 años · 98 kg · pie derecho. Longitud", r.DiagnosticSummary);
    }

    [Fact]
    public void ChildrenAndElderlyPatientsTakeTheirOwnBranches()
    {
        var service = new BiomechanicalAnalysisService();
        var flat = SyntheticFoot.Build(archMm: 2);

        // An archMm of 2 gives an index above 0.28, the low-arch band.
        var child = service.Analyze(flat, new Patient { DateOfBirth = DateTime.Today.AddYears(-8) }, FootSide.Right);
        Assert.True(child.ArchIndex > 0.28, $"{child.ArchIndex}");
        Assert.Equal(FootCondition.PediatricFlatFoot, child.Conditions);
        Assert.Equal("Plantilla pediátrica", child.RecommendedType);
        Assert.Contains(child.Findings, f => f.Title == "Paciente pediátrico");
        Assert.Contains(child.Findings, f => f.Title == "Peso no registrado");
        // With no weight, heel pressure cannot be computed and comes back as NaN.
        Assert.True(double.IsNaN(child.HeelPressureKgCm2));

        // At age 4 the same flat print is treated as a baseline with no condition.
        var toddler = service.Analyze(flat, new Patient { DateOfBirth = DateTime.Today.AddYears(-4) }, FootSide.Right);
        Assert.EndsWith("(Baseline Pediátrico)", toddler.ArchMorphology);
        Assert.Equal(FootCondition.None, toddler.Conditions);
        Assert.Contains(toddler.Findings, f => f.Title == "Arco en desarrollo");

        var adult = service.Analyze(flat, new Patient { DateOfBirth = DateTime.Today.AddYears(-40) }, FootSide.Right);
        Assert.Equal(FootCondition.FlatFoot, adult.Conditions);
        Assert.Equal("Plantilla con soporte de arco", adult.RecommendedType);

        // The mesh is the right foot but the side passed is Left. The summary follows the side
        // argument.
        var elderly = service.Analyze(Right, new Patient { DateOfBirth = DateTime.Today.AddYears(-75), Pathology = "Hallux rigidus" }, FootSide.Left);
        Assert.Equal(FootCondition.HalluxLimitus, elderly.Conditions);
        Assert.Contains(elderly.Findings, f => f.Title == "Paciente mayor");
        Assert.Contains("pie izquierdo", elderly.DiagnosticSummary);
        Assert.Equal("Plantilla de confort", elderly.RecommendedType);
    }

    /// <summary>
    /// Weight defaults to 80. Pass null to test the missing-weight branch.
    /// </summary>
    private static (Prescription Rx, InsoleParameters P) Apply(int age, FootCondition conditions, double? weight = 80, FootMeasurements? foot = null, double? height = null)
    {
        var p = new InsoleParameters();
        return (InsolePrescriptionService.Apply(new PrescriptionInput { AgeYears = age, WeightKg = weight, HeightCm = height, Conditions = conditions, Foot = foot }, p), p);
    }

    [Fact]
    public void PrescriptionForFlatFeetByAgeAndScan()
    {
        var (rx, p) = Apply(40, FootCondition.FlatFoot, foot: new FootMeasurements { LengthMm = 260, ArchIndex = 0.3, ArchHeightMm = 12 });
        Assert.Equal((3.5, 16.0, 17.0, 0.0, 2.0), (p.ThicknessMm, p.HeelCupDepthMm, p.ArchBoostPercent, p.MedialArchHeightMm, p.RearfootPostDeg));
        // Tuples compare every value at once, with exact doubles.
        Assert.Equal((FilamentKind.Tpu, PrintPattern.Gyroid, 3, 32, 24, 14), (rx.Print.Material, rx.Print.Pattern, rx.Print.WallLoops, rx.Print.HeelDensity, rx.Print.MidDensity, rx.Print.ForeDensity));

        // Sin escaneo: refuerzo medial preliminar en mm; con obesidad, más paredes y talón más denso.
        (rx, p) = Apply(40, FootCondition.FlatFoot, weight: 100, height: 170);
        Assert.Equal((4.0, 12.0, 0.0), (p.ThicknessMm, p.MedialArchHeightMm, p.ArchBoostPercent));
        Assert.Equal((4, 42), (rx.Print.WallLoops, rx.Print.HeelDensity));

        (rx, p) = Apply(9, FootCondition.FlatFoot, weight: null);
        Assert.Equal((2.5, 20.0, 2.0, 5.0, "PLA"), (p.ThicknessMm, p.HeelCupDepthMm, p.RearfootPostDeg, p.ToeExtensionMm, rx.Print.Material));
        // A 9-year-old with no weight is assumed to weigh 30 kg.
        Assert.Contains(rx.Reasons, r => r.StartsWith("Sin peso indicado: se asume 30 kg"));

        // Con huella de arco alto sigue siendo pie plano pediátrico: sin el apoyo lateral del pie cavo.
        (_, p) = Apply(9, FootCondition.FlatFoot, foot: new FootMeasurements { LengthMm = 200, ArchIndex = 0.15, ArchHeightMm = 20 });
        Assert.Equal((20.0, 0.0), (p.HeelCupDepthMm, p.LateralArchHeightMm));

        (rx, p) = Apply(4, FootCondition.PediatricFlatFoot, weight: 18);
        // The medial arch is 8 * 0.65 = 5.2 mm.
        Assert.Equal((16.0, 0.0, 8 * 0.65), (p.HeelCupDepthMm, p.RearfootPostDeg, p.MedialArchHeightMm));

        // Huella de arco bajo sin condición marcada: se trata como pie plano; en un niño pequeño, no.
        (_, p) = Apply(40, FootCondition.None, foot: new FootMeasurements { LengthMm = 260, ArchIndex = 0.31, ArchHeightMm = 1 });
        // An index of 0.31 is above 0.28, so the scan alone triggers the flat-foot settings.
        Assert.Equal((16.0, 12.0), (p.HeelCupDepthMm, p.MedialArchHeightMm));
        (rx, p) = Apply(4, FootCondition.None, foot: new FootMeasurements { LengthMm = 160, ArchIndex = 0.31 });
        Assert.Equal(12.0, p.HeelCupDepthMm);
        Assert.Contains(rx.Reasons, r => r.Contains("FISIOLÓGICO"));
    }

    [Fact]
    public void PrescriptionForCavusFasciitisMetatarsalgiaHalluxAndDiabetes()
    {
        var (rx, p) = Apply(40, FootCondition.None, foot: new FootMeasurements { LengthMm = 260, ArchIndex = 0.15, ArchHeightMm = 20 });
        Assert.Equal((6.0, 14.0, 12), (p.LateralArchHeightMm, p.HeelCupDepthMm, rx.Print.ForeDensity));

        (rx, p) = Apply(40, FootCondition.PlantarFasciitis | FootCondition.Metatarsalgia | FootCondition.HalluxLimitus, weight: 95);
        Assert.Equal(16.0, p.HeelCupDepthMm);
        // Element order follows the conditions: heel wedge, metatarsal pad, then hallux wedge.
        Assert.Equal(new[] { InsoleElementType.KineticWedge, InsoleElementType.MetatarsalPad, InsoleElementType.KineticWedge }, rx.Elements.Select(e => e.Type));
        var (heel, pad, hallux) = (rx.Elements[0], rx.Elements[1], rx.Elements[2]);
        Assert.Equal((0.17, 0.10, 22.0, 20.0, 2.5), (heel.T, heel.U, heel.LengthMm, heel.WidthMm, heel.HeightMm));
        Assert.Equal((0.62, 0.05, 32.0, 24.0, 4.0), (pad.T, pad.U, pad.LengthMm, pad.WidthMm, pad.HeightMm));
        Assert.Equal((0.74, 0.72, 26.0, 22.0, 2.0), (hallux.T, hallux.U, hallux.LengthMm, hallux.WidthMm, hallux.HeightMm));
        Assert.Equal(28, rx.Print.HeelDensity);

        (rx, p) = Apply(70, FootCondition.Diabetic | FootCondition.FlatFoot, foot: new FootMeasurements { LengthMm = 130, ArchIndex = 0.3 });
        // The very short 130 mm length is kept so its effect on these values is fixed.
        Assert.Equal((5.0, 12.0, 0.0, 5.0, 1.0), (p.ThicknessMm, p.HeelCupDepthMm, p.RearfootPostDeg, p.MedialArchHeightMm, p.ScanFidelity));
        Assert.Equal(("TPU", 2, 4, 10), (rx.Print.Material, rx.Print.WallLoops, rx.Print.TopLayers, rx.Print.ForeDensity));
    }
}
