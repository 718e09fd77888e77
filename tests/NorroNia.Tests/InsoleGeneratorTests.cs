/*
 * Tests the insole generator end to end on the synthetic foot. A class fixture builds the foot and
 * its default-parameter design once. Tests either read that shared design or run a fresh one
 * through the Design helper, which starts from defaults and applies one change. Most tests measure
 * a changed design against the fixture's baseline and check that every mesh produced is
 * watertight. The rest cover the generator interface and its argument errors, the arch-description
 * thresholds, and a signed-volume helper that the mesh tool tests also call.
 */
using System.Windows.Media.Media3D;
using NorroNia.Application.Interfaces;
using NorroNia.Domain;
using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Domain.ValueObjects;
using NorroNia.Engine3D.Generation;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Tests;

/// <summary>Diseño por defecto del pie sintético, compartido por las pruebas que sólo lo leen.</summary>
public sealed class DefaultDesign
{
    public Mesh3D Foot { get; } = SyntheticFoot.Build();
    public InsoleDesign Design { get; }
    /// <summary>
    /// The default design serves as the baseline for relative assertions such as the thickness and
    /// BottomZ differences, so its parameters must stay at their defaults.
    /// </summary>
    public DefaultDesign() => Design = new InsoleGeneratorEngine().Design(Foot, new InsoleParameters());
}

public class InsoleGeneratorTests(DefaultDesign fixture) : IClassFixture<DefaultDesign>
{
    /// <summary>
    /// Starts from default InsoleParameters so that any difference from the fixture comes only from
    /// the caller's change; a null set keeps every default.
    /// </summary>
    private static InsoleDesign Design(Mesh3D foot, Action<InsoleParameters>? set = null)
    {
        var p = new InsoleParameters();
        set?.Invoke(p);
        return new InsoleGeneratorEngine().Design(foot, p);
    }

    [Fact]
    public void DesignOnARawScanGivesAWatertightInsoleWithPlausibleMeasurements()
    {
        // El escaneo llega con el largo en Z, el ancho en X y la altura en Y.
        var raw = SyntheticFoot.Transform(fixture.Foot, p => new Point3D(p.Y, p.Z, p.X));
        // Collects every reported progress value so the test can check that the last report is
        // exactly 1.0.
        var progress = new List<double>();
        var d = new InsoleGeneratorEngine().Design(raw, new InsoleParameters(), new Progress(progress));

        Assert.True(MeshWatertightValidator.IsWatertight(d.Mesh));
        Assert.Equal(FootSide.Right, d.Side);
        // The outline must be a little longer than the foot: with the foot between 245 and 265 mm,
        // the outline is allowed only 257 to 265 mm.
        Assert.InRange(d.Outline.Length, 255 + 2, 255 + 10);
        Assert.True(d.BottomZ < d.TopMaxZ);
        Assert.InRange(d.Foot.LengthMm, 245, 265);
        Assert.InRange(d.Foot.BallWidthMm, 85, 110);
        Assert.InRange(d.Foot.HeelWidthMm, 50, 75);
        Assert.InRange(d.Foot.ArchHeightMm, 8, 25);
        Assert.InRange(d.Foot.ArchIndex, 0.15, 0.32);
        Assert.InRange(d.Foot.MedialContactPercent, 20, 55);
        Assert.InRange(d.Insole.LengthMm, 250, 270);
        Assert.InRange(d.Insole.HeelThicknessMm, 3, 6);
        Assert.InRange(d.Insole.HeelCupHeightMm, 6, 14);
        Assert.InRange(d.Insole.VolumeCm3, 50, 200);
        Assert.Equal(1.0, progress[^1]);
        // A default design on an ordinary scan yields no warnings, which the shoe-template and
        // hole tests rely on when they look for their specific warning texts.
        Assert.Empty(d.Warnings);
    }

    [Fact]
    public void AlreadyOrientedScanKeepsItsPlaceAndTheSideComesFromTheParameters()
    {
        // With orientation skipped, the side comes from FootSide; Left shows up as a medial sign
        // of -1, and the heel stays within 5 mm behind X = 0.
        var d = Design(fixture.Foot, p => { p.InputAlreadyOriented = true; p.FootSide = FootSide.Left; });
        Assert.Equal(FootSide.Left, d.Side);
        Assert.Equal(-1, d.Outline.MedialSign);
        Assert.InRange(d.Outline.HeelX, -5, 0);
        Assert.InRange(d.Foot.LengthMm, 245, 265);
        Assert.True(MeshWatertightValidator.IsWatertight(d.Mesh));
    }

    [Fact]
    public void ThicknessTargetLengthAndMirrorMedialChangeTheInsole()
    {
        var d = Design(fixture.Foot, p => { p.ThicknessMm = 6.5; p.TargetLengthMm = 280; p.MirrorMedial = true; });
        // Raising thickness to 6.5 mm adds about 3 mm at the heel, and that extra goes downward:
        // BottomZ drops by the same amount, with 0.5 mm tolerance either way.
        Assert.InRange(d.Insole.HeelThicknessMm - fixture.Design.Insole.HeelThicknessMm, 2.5, 3.5);
        Assert.InRange(d.BottomZ - fixture.Design.BottomZ, -3.5, -2.5);
        // The precision argument 1 compares to one decimal, so TargetLengthMm sets the outline
        // length to 280 mm almost exactly.
        Assert.Equal(280, d.Outline.Length, 1);
        Assert.InRange(d.Insole.LengthMm, 275, 285);
        Assert.Equal(FootSide.Left, d.Side);
    }

    [Fact]
    public void FlipScanTurnsAnUpsideDownScanBack()
    {
        var max = fixture.Foot.Bounds.Max.Z;
        // Reflecting z as max − z puts the sole on top. FlipScan has to undo this for the arch
        // index to match the plain run to two decimals and the arch height to the nearest
        // millimetre.
        var upsideDown = SyntheticFoot.Transform(fixture.Foot, p => new Point3D(p.X, p.Y, max - p.Z));
        var flipped = Design(upsideDown, p => { p.InputAlreadyOriented = true; p.FlipScan = true; });
        var plain = Design(fixture.Foot, p => p.InputAlreadyOriented = true);
        Assert.Equal(plain.Foot.ArchIndex, flipped.Foot.ArchIndex, 2);
        Assert.Equal(plain.Foot.ArchHeightMm, flipped.Foot.ArchHeightMm, 0);
    }

    [Fact]
    public void ShoeTemplateOutlineReplacesTheAnatomicalOneAndWarnsForTheToes()
    {
        // Plantilla de calzado corta (220 mm), con la punta hacia -Y: se coloca talón con talón
        // y con su lado medial en +Y, y los dedos del pie quedan fuera.
        var template = Enumerable.Range(0, 60).Select(k =>
        {
            var a = 2 * Math.PI * k / 60;
            // Worked: k = 0 gives a = 0 and the point (220, −8), because points with cos a > 0.8
            // move 8 mm toward −Y. k = 15 gives (110, 58). The exponent 0.5 on |sin a| makes the
            // sides fuller than an ellipse.
            return new PlanarPoint(110 + 110 * Math.Cos(a), 58 * Math.Sign(Math.Sin(a)) * Math.Pow(Math.Abs(Math.Sin(a)), 0.5) - (Math.Cos(a) > 0.8 ? 8 : 0));
        }).ToList();
        var d = Design(fixture.Foot, p => { p.ShoeTemplateOutline = template; p.ShoeTemplateKeepShape = true; });

        // The template's 220 mm length replaces the anatomical one, matched to the nearest
        // millimetre, and the template is placed so its heel X matches the fixture's.
        Assert.Equal(220, d.Outline.Length, 0);
        Assert.Equal(fixture.Design.Outline.HeelX, d.Outline.HeelX, 0);
        var tip = d.Outline.Points.MaxBy(q => q.X);
        // ExtentAt returns the (Inferior, Superior) Y edges at an X; the tip point has to lie
        // above the inferior edge at its own X.
        Assert.True(tip.Y > d.Outline.ExtentAt(tip.X).Inferior);
        Assert.Contains(d.Warnings, w => w.Contains("toes exceed"));
        Assert.True(MeshWatertightValidator.IsWatertight(d.Mesh));

        var covered = Design(fixture.Foot, p => { p.ShoeTemplateOutline = template; p.ShoeTemplateKeepShape = true; p.ShoeTemplateCoverToes = true; });
        Assert.DoesNotContain(covered.Warnings, w => w.Contains("toes exceed"));
        // With ShoeTemplateCoverToes the outline reaches the toes, moving ToeX forward by more
        // than 20 mm and removing the toes warning.
        Assert.True(covered.Outline.ToeX > d.Outline.ToeX + 20);

        // Plantilla larga que cubre los dedos pero es más estrecha que el pie en el talón: sin aviso.
        var narrow = Enumerable.Range(0, 60).Select(k =>
        {
            var a = 2 * Math.PI * k / 60;
            // A 280 mm template whose half-width is 60 except where cos a < −0.3, that is template
            // X below 98, where it drops to 20; worked: a = π/2 gives (140, 60).
            return new PlanarPoint(140 + 140 * Math.Cos(a), (Math.Cos(a) < -0.3 ? 20 : 60) * Math.Sin(a));
        }).ToList();
        var inside = Design(fixture.Foot, p => { p.ShoeTemplateOutline = narrow; p.ShoeTemplateKeepShape = true; });
        // 20 mm ahead of the heel falls inside the template's narrow rear part, so the width there
        // must be more than 10 mm below the anatomical width.
        var heelX = fixture.Design.Outline.HeelX + 20;
        Assert.True(inside.Outline.ExtentAt(heelX).Superior - inside.Outline.ExtentAt(heelX).Inferior
                    < fixture.Design.Outline.ExtentAt(heelX).Superior - fixture.Design.Outline.ExtentAt(heelX).Inferior - 10);
        Assert.DoesNotContain(inside.Warnings, w => w.Contains("toes exceed"));
    }

    [Fact]
    public void HoleElementCutsTheSolidOrWarnsNearTheEdge()
    {
        var hole = InsoleElement.CreateDefault(InsoleElementType.Hole);
        hole.T = 0.45;
        hole.U = 0;
        var d = Design(fixture.Foot, p => p.Elements.Add(hole));
        Assert.Empty(d.Warnings);
        Assert.True(MeshWatertightValidator.IsWatertight(d.Mesh));
        // Converts T = 0.45 back to x = HeelX + 0.45·Length; the Y extent at that x gives the
        // mid-width that matches U = 0.
        var (x, y) = (d.Outline.HeelX + 0.45 * d.Outline.Length, d.Outline.ExtentAt(d.Outline.HeelX + 0.45 * d.Outline.Length));
        // No Z crossings on the vertical line through the hole centre means the hole cuts through
        // the whole solid.
        Assert.Empty(MeshSection.ZsAt(MeshSection.Slice(d.Mesh, x), 0.5 * (y.Inferior + y.Superior)));

        var edge = InsoleElement.CreateDefault(InsoleElementType.Hole);
        // U = 1.1 lies past the edge (U = 1 is the medial edge), so no hole is cut and a warning
        // is expected instead.
        edge.U = 1.1;
        var warned = Design(fixture.Foot, p => p.Elements.Add(edge));
        Assert.Contains(warned.Warnings, w => w.Contains("hole(s) were left open"));
    }

    [Fact]
    public void SplitTopLayerGivesTwoWatertightSolidsAndMirrorKeepsTheWinding()
    {
        // Splits off a 2 mm top layer. At 60 % of the length and mid-width, the first and last Z
        // crossings of the top solid must be 2 mm apart, to the nearest millimetre.
        var (bottom, top) = fixture.Design.SplitTopLayer(2.0);
        Assert.True(MeshWatertightValidator.IsWatertight(bottom));
        Assert.True(MeshWatertightValidator.IsWatertight(top));
        var o = fixture.Design.Outline;
        var x = o.HeelX + 0.6 * o.Length;
        var (low, high) = o.ExtentAt(x);
        var zs = MeshSection.ZsAt(MeshSection.Slice(top, x), 0.5 * (low + high));
        Assert.Equal(2.0, zs[^1] - zs[0], 0);

        // Negating Y makes the mirror's max Y equal minus the source's min Y. A reflection alone
        // would reverse triangle winding and flip the sign of the volume, so equal positive
        // volumes show the winding was restored.
        var mirrored = InsoleGeneratorEngine.MirrorY(fixture.Design.Mesh);
        Assert.Equal(-fixture.Design.Mesh.Bounds.Min.Y, mirrored.Bounds.Max.Y, 6);
        Assert.Equal(SignedVolume(fixture.Design.Mesh), SignedVolume(mirrored), 3);
        Assert.True(SignedVolume(mirrored) > 0);
    }

    [Fact]
    public void GenerateThroughTheInterfaceAndItsErrors()
    {
        IInsoleGenerator generator = new InsoleGeneratorEngine();
        var mesh = generator.Generate(fixture.Foot, new InsoleParameters { InputAlreadyOriented = true });
        Assert.True(MeshWatertightValidator.IsWatertight(mesh));

        // The exception's ParamName is checked, so renaming the Generate parameters breaks these
        // assertions.
        Assert.Equal("footScan", Assert.Throws<ArgumentNullException>(() => generator.Generate(null!, new InsoleParameters())).ParamName);
        Assert.Equal("parameters", Assert.Throws<ArgumentNullException>(() => generator.Generate(fixture.Foot, null!)).ParamName);
        // Two points and the degenerate triangle (0, 1, 0) are too small to be a scan; the message
        // must equal the shared Str.ScanTooSmall text.
        var tiny = new Mesh3D(new[] { new Point3D(0, 0, 0), new Point3D(1, 0, 0) }, new[] { 0, 1, 0 });
        Assert.Equal(Str.ScanTooSmall, Assert.Throws<InvalidOperationException>(() => generator.Generate(tiny, new InsoleParameters())).Message);
    }

    /// <summary>
    /// The cases bracket each class boundary: 0 means no data, and 0.19, 0.27 and 0.28 fall in the
    /// borderline bands between the high, medium and low classes.
    /// </summary>
    [Theory]
    [InlineData(0.0, "Sin datos")]
    [InlineData(0.18, "Huella de arco alto")]
    [InlineData(0.19, "Huella de arco medio-alto (en el límite)")]
    [InlineData(0.21, "Huella de arco medio")]
    [InlineData(0.26, "Huella de arco medio")]
    [InlineData(0.27, "Huella de arco medio-bajo (en el límite)")]
    [InlineData(0.28, "Huella de arco medio-bajo (en el límite)")]
    [InlineData(0.29, "Huella de arco bajo")]
    public void DescribeArchAtEachThreshold(double index, string expected) =>
        Assert.Equal(expected, FootMeasurements.DescribeArch(index));

    /// <summary>
    /// Adds the signed volume a·(b×c)/6 of the tetrahedron joining the origin to each triangle. For
    /// a closed mesh with outward winding the sum is the enclosed volume, for example 2000 for the
    /// 20×10×10 box. Reversing every triangle flips the sign.
    /// </summary>
    internal static double SignedVolume(Mesh3D m)
    {
        double v = 0;
        for (var k = 0; k < m.TriangleIndices.Count; k += 3)
            v += Vector3D.DotProduct((Vector3D)m.Vertices[m.TriangleIndices[k]],
                Vector3D.CrossProduct((Vector3D)m.Vertices[m.TriangleIndices[k + 1]], (Vector3D)m.Vertices[m.TriangleIndices[k + 2]])) / 6;
        return v;
    }

    /// <summary>
    /// Appends each report at once, unlike Progress&lt;T&gt;, which posts to a captured context, so
    /// the list is complete as soon as Design returns.
    /// </summary>
    private sealed class Progress(List<double> values) : IProgress<double>
    {
        public void Report(double value) => values.Add(value);
    }
}
