/*
 * Tests the mesh tools used around insole generation: orienting raw scans, extracting the foot,
 * detecting foam molds, editing, repair, smoothing, watertight checks, sections and height grids.
 * Inputs are SyntheticFoot meshes and boxes, often refined with Subdivide, then transformed or
 * merged to mimic other units, axes, flips and stray pieces. AssertCanonical holds the pose that
 * orientation must produce, and SignedVolume from the generator tests measures the volumes that
 * smoothing and repair must keep.
 */
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Engine3D.Generation;
using NorroNia.Engine3D.Processing;
using static NorroNia.Engine3D.Processing.MeshEditingService;

namespace NorroNia.Tests;

public class MeshToolsTests
{
    /// <summary>
    /// Two subdivisions turn the 12 triangles of a 20×10×10 box into 192 and give 98 vertices, as
    /// later assertions expect; the extra vertices give cuts and smoothing something to act on.
    /// </summary>
    private static Mesh3D FineBox() =>
        MeshIndustrialFinisher.Subdivide(MeshIndustrialFinisher.Subdivide(SyntheticFoot.Box(0, 0, 0, 20, 10, 10)));

    [Theory]
    [InlineData(0.001)]
    [InlineData(0.1)]
    public void OrientBringsAFootGivenInOtherUnitsAndAxesToTheCanonicalPose(double unit)
    {
        var foot = SyntheticFoot.Build();
        // Largo en Z, ancho en X, alto en Y; en metros o centímetros.
        var raw = SyntheticFoot.Transform(foot, p => new Point3D(p.Y * unit, p.Z * unit, p.X * unit));
        // A unit of 0.001 models metres and 0.1 centimetres; AssertCanonical's 245 to 265 mm
        // length means Orient has to bring the scan back to millimetres.
        var r = new FootOrientationService().Orient(raw, FootSide.Auto);
        AssertCanonical(r.FootOnlyMesh);
        Assert.Equal(FootSide.Right, r.DetectedSide);
        Assert.True(r.IsPlantarPrint);
    }

    [Fact]
    public void OrientTurnsUpsideDownAndToesFirstScansDropsIslandsAndDetectsTheSide()
    {
        var service = new FootOrientationService();
        var left = SyntheticFoot.Build(left: true);
        // Negating Y and reflecting Z as 40 − z combine into a half turn about X, so the foot is
        // upside down but still a left foot.
        var upsideDown = SyntheticFoot.Transform(left, p => new Point3D(p.X, -p.Y, 40 - p.Z));
        var r = service.Orient(upsideDown, FootSide.Auto);
        AssertCanonical(r.FootOnlyMesh);
        Assert.Equal(FootSide.Left, r.DetectedSide);

        // Dedos primero, con un trozo de mesa y motas sueltas.
        var scan = SyntheticFoot.Transform(SyntheticFoot.Build(), p => new Point3D(-p.X, -p.Y, p.Z));
        var table = MeshIndustrialFinisher.Subdivide(MeshIndustrialFinisher.Subdivide(MeshIndustrialFinisher.Subdivide(SyntheticFoot.Box(40, 90, -2, 90, 140, 0))));
        var speck = SyntheticFoot.Box(0, -120, 5, 1, -119, 6);
        foreach (var extra in new[] { table, speck })
        {
            // Indices of each extra piece are shifted by the vertex count before the piece is
            // appended, so they point into the merged vertex list.
            var offset = scan.Vertices.Count;
            scan.Vertices.AddRange(extra.Vertices);
            scan.TriangleIndices.AddRange(extra.TriangleIndices.Select(i => i + offset));
        }
        r = service.Orient(scan, FootSide.Left);
        AssertCanonical(r.FootOnlyMesh);
        // The foot-only mesh must have exactly the synthetic foot's vertex count, so the table and
        // the speck are dropped, while the oriented mesh still keeps them.
        Assert.Equal(SyntheticFoot.Build().VertexCount, r.FootOnlyMesh.VertexCount);
        Assert.Equal(FootSide.Left, r.DetectedSide);
        Assert.True(r.OrientedMesh.VertexCount > r.FootOnlyMesh.VertexCount);
    }

    [Fact]
    public void ExtractFootOnlyKeepsThePoseAndTheCanonicalVariantCentresIt()
    {
        var foot = SyntheticFoot.Transform(SyntheticFoot.Build(), p => new Point3D(p.X + 50, p.Y + 20, p.Z + 7));
        var kept = new FootOrientationService().ExtractFootOnly(foot);
        // ExtractFootOnly keeps the translation, so the minimum corner is unchanged; the canonical
        // variant puts the sole at Z = 0 and centres X and Y within a few millimetres.
        Assert.Equal(foot.Bounds.Min, kept.Bounds.Min);
        var centred = new FootOrientationService().ExtractFootOnlyFromCanonical(foot);
        Assert.Equal(0, centred.Bounds.Min.Z, 9);
        Assert.InRange(centred.Bounds.Center.X, -3, 3);
        Assert.InRange(centred.Bounds.Center.Y, -4, 4);
    }

    private static void AssertCanonical(Mesh3D m)
    {
        m.RecalculateBounds();
        Assert.InRange(m.Bounds.SizeX, 245, 265);
        Assert.InRange(m.Bounds.Min.Z, -1.5, 0.5);
        Assert.InRange(m.Bounds.Center.X, -8, 8);
        Assert.InRange(m.Bounds.Center.Y, -8, 8);
        // Width is the Y spread of the vertices in an open X band; Max and Min throw on an empty
        // band, so both bands must contain vertices.
        double Width(double x0, double x1) { var ys = m.Vertices.Where(p => p.X > x0 && p.X < x1).Select(p => p.Y).ToList(); return ys.Max() - ys.Min(); }
        Assert.True(Width(40, 70) > Width(-90, -60) + 15, "el talón ha de quedar en -X");
    }

    /// <summary>Superficie superior de un bloque de espuma de 320 × 140 mm, con la huella hundida <paramref name="depth"/> mm.</summary>
    private static Mesh3D FoamTop(double depth)
    {
        var mesh = new Mesh3D();
        // A 161×71 grid at 2 mm spacing spans 0 to 320 by 0 to 140. Inside an ellipse centred at
        // (160, 70), with half-length 125 and half-width 48 ahead of x = 160 and 35 behind it, the
        // surface sinks as −depth·√(1 − r), reaching −depth at the centre. Elsewhere it stays at
        // 0.
        const int nx = 160, ny = 70;
        for (var i = 0; i <= nx; i++)
            for (var j = 0; j <= ny; j++)
            {
                double x = i * 2.0, y = j * 2.0;
                var r = Math.Pow((x - 160) / 125, 2) + Math.Pow((y - 70) / (x > 160 ? 48 : 35), 2);
                mesh.Vertices.Add(new Point3D(x, y, r < 1 ? -depth * Math.Sqrt(1 - r) : 0));
            }
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
            {
                // Vertex (i, j) sits at index i·(ny+1)+j, so b is the same row j in the next
                // column; each cell becomes the triangles (a, b, b+1) and (a, b+1, a+1).
                int a = i * (ny + 1) + j, b = a + ny + 1;
                mesh.TriangleIndices.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1 });
            }
        mesh.RecalculateBounds();
        return mesh;
    }

    [Fact]
    public void FoamMoldIsDetectedAndTurnedIntoAPlantarSurface()
    {
        var mold = FoamMoldConverter.Detect(FoamTop(15));
        Assert.True(mold.IsMold);
        // The depth is recovered to one decimal from the 15 mm print, and Up must point along +Z
        // for the upright foam.
        Assert.Equal(15, mold.DepthMm, 1);
        Assert.Equal(1, mold.Up.Z, 6);

        // Volcado: la misma espuma boca abajo.
        var flippedMold = SyntheticFoot.Transform(FoamTop(15), p => new Point3D(p.X, -p.Y, -p.Z));
        // The depth comes back through out. The surface's highest Z must lie between −1.5 and
        // −0.8, its length between 220 and 250 (the ellipse is 2·125 = 250 long), and its normals
        // must average downward.
        var surface = FoamMoldConverter.ToPlantarSurface(flippedMold, out var depth);
        Assert.Equal(15, depth, 1);
        Assert.InRange(surface.Bounds.Max.Z, -1.5, -0.8);
        Assert.InRange(surface.Bounds.SizeX, 220, 250);
        Assert.True(surface.Normals.Average(n => n.Z) < -0.5);

        // Negative cases: the foot itself, a flat foam with no print, and a finely subdivided
        // solid block; converting a flat foam throws.
        Assert.False(FoamMoldConverter.Detect(SyntheticFoot.Build()).IsMold);
        Assert.False(FoamMoldConverter.Detect(FoamTop(0)).IsMold);
        // Un bloque macizo de 30 mm no tiene hueco: su cara de abajo no es la huella de un pie.
        var block = SyntheticFoot.Box(0, 0, 0, 320, 140, 30);
        for (var i = 0; i < 5; i++) block = MeshIndustrialFinisher.Subdivide(block);
        Assert.False(FoamMoldConverter.Detect(block).IsMold);
        Assert.Throws<InvalidOperationException>(() => FoamMoldConverter.ToPlantarSurface(FoamTop(0), out _));
    }

    [Fact]
    public void CutByPlaneEraseSphereAndCountRemoved()
    {
        var editing = new MeshEditingService();
        var box = FineBox();
        // Each row cuts the box at its middle along one axis. The kept side's bound must land
        // exactly on the plane and the triangle count must fall. Every index must be in range, and
        // the distinct-index count equal to the vertex count means every kept vertex is used.
        foreach (var (axis, keep, position, bound) in new[]
                 {
                     (CutAxis.X, KeepSide.LessOrEqual, 10.0, (Func<Mesh3D, double>)(m => m.Bounds.Max.X)),
                     (CutAxis.X, KeepSide.GreaterOrEqual, 10.0, m => m.Bounds.Min.X),
                     (CutAxis.Y, KeepSide.LessOrEqual, 5.0, m => m.Bounds.Max.Y),
                     (CutAxis.Y, KeepSide.GreaterOrEqual, 5.0, m => m.Bounds.Min.Y),
                     (CutAxis.Z, KeepSide.LessOrEqual, 5.0, m => m.Bounds.Max.Z),
                     (CutAxis.Z, KeepSide.GreaterOrEqual, 5.0, m => m.Bounds.Min.Z),
                 })
        {
            var cut = editing.CutByPlane(box, axis, position, keep);
            Assert.Equal(position, bound(cut));
            Assert.True(cut.TriangleCount > 0 && cut.TriangleCount < box.TriangleCount);
            Assert.All(cut.TriangleIndices, i => Assert.InRange(i, 0, cut.VertexCount - 1));
            Assert.Equal(cut.VertexCount, cut.TriangleIndices.Distinct().Count());
        }

        // Erases a 6 mm sphere around the origin corner: no vertex within 6 may remain, and
        // CountRemoved must equal the difference in vertex count.
        var erased = editing.EraseSphere(box, new Point3D(0, 0, 0), 6);
        Assert.DoesNotContain(erased.Vertices, p => (p - new Point3D(0, 0, 0)).Length <= 6);
        Assert.Equal(box.VertexCount - erased.VertexCount, editing.CountRemoved(box, erased));
        Assert.True(editing.CountRemoved(box, erased) > 0);
        // The input box still has its 98 vertices after the cuts and the erase.
        Assert.Equal(98, box.VertexCount);
    }

    [Fact]
    public void FinisherRepairsSmoothsAndCleansMeshes()
    {
        // Triángulos sueltos como en un STL: 36 vértices que se sueldan en 8.
        var box = SyntheticFoot.Box(0, 0, 0, 20, 10, 10);
        // Expands the index list into a soup where each of the 36 corner slots gets its own vertex
        // copy.
        var soup = new Mesh3D(box.TriangleIndices.Select(i => box.Vertices[i]), Enumerable.Range(0, 36));
        // Adds a repeated-index triangle (0, 0, 1), one that refers to the missing vertex 99, and
        // then a collinear triangle through (1,1,1), (2,2,2) and (3,3,3).
        soup.TriangleIndices.AddRange(new[] { 0, 0, 1, 0, 1, 99 });
        soup.Vertices.Add(new Point3D(1, 1, 1));
        soup.Vertices.Add(new Point3D(2, 2, 2));
        soup.Vertices.Add(new Point3D(3, 3, 3));
        soup.TriangleIndices.AddRange(new[] { 36, 37, 38 });
        MeshIndustrialFinisher.RemoveInvalidTriangles(soup);
        // Of the 15 triangles only the box's 12 survive, since all three bad ones are dropped.
        Assert.Equal(12, soup.TriangleCount);
        MeshIndustrialFinisher.WeldCloseVertices(soup);
        // Welding merges the 36 copies into 8 corners, while the three unreferenced points are
        // kept, giving 8 + 3.
        Assert.Equal(8 + 3, soup.VertexCount);
        Assert.True(MeshWatertightValidator.IsWatertight(soup));

        var fine = FineBox();
        Assert.Equal(12 * 16, fine.TriangleCount);
        var volume = InsoleGeneratorTests.SignedVolume(fine);
        var laplacian = InsoleGeneratorTests.SignedVolume(MeshIndustrialFinisher.LaplacianSmooth(FineBox(), 5));
        var taubin = InsoleGeneratorTests.SignedVolume(MeshIndustrialFinisher.TaubinSmooth(FineBox(), 5));
        // Laplacian smoothing shrinks the volume by more than 10 %, and Taubin must lose less than
        // half of what Laplacian loses.
        Assert.True(laplacian < volume * 0.9);
        Assert.True(volume - taubin < (volume - laplacian) * 0.5);

        var inside = SyntheticFoot.Box(0, 0, 0, 20, 10, 10);
        // Swapping the last two indices of each triangle reverses its winding, so the volume turns
        // negative; EnsureOutwardNormals must bring it back to +2000 = 20·10·10.
        for (var k = 0; k < inside.TriangleIndices.Count; k += 3)
            (inside.TriangleIndices[k + 1], inside.TriangleIndices[k + 2]) = (inside.TriangleIndices[k + 2], inside.TriangleIndices[k + 1]);
        Assert.True(InsoleGeneratorTests.SignedVolume(inside) < 0);
        Assert.Equal(2000, InsoleGeneratorTests.SignedVolume(MeshIndustrialFinisher.EnsureOutwardNormals(inside)), 6);

        var two = FineBox();
        var offset = two.VertexCount;
        // Appends a 1 mm cube as a separate shell, so only the 192 triangles of the fine box
        // remain.
        var small = SyntheticFoot.Box(50, 0, 0, 51, 1, 1);
        two.Vertices.AddRange(small.Vertices);
        two.TriangleIndices.AddRange(small.TriangleIndices.Select(i => i + offset));
        Assert.Equal(192, MeshIndustrialFinisher.KeepLargestConnectedShell(two).TriangleCount);
    }

    [Fact]
    public void FinalizeSolidRepairsAClosedMeshAndIsWatertightRejectsOpenOnes()
    {
        var box = SyntheticFoot.Box(0, 0, 0, 20, 10, 10);
        // A soup of the box, plus a duplicate of its first triangle, reversed winding on the first
        // six triangles and a NaN vertex; FinalizeSolid must recover 12 triangles enclosing 2000.
        var broken = new Mesh3D(box.TriangleIndices.Select(i => box.Vertices[i]), Enumerable.Range(0, 36));
        broken.TriangleIndices.AddRange(new[] { 0, 1, 2 });
        for (var k = 0; k < 18; k += 3)
            (broken.TriangleIndices[k + 1], broken.TriangleIndices[k + 2]) = (broken.TriangleIndices[k + 2], broken.TriangleIndices[k + 1]);
        broken.Vertices.Add(new Point3D(double.NaN, 0, 0));
        Assert.False(MeshWatertightValidator.IsWatertight(broken));

        var solid = MeshWatertightValidator.FinalizeSolid(broken, 3);
        Assert.True(MeshWatertightValidator.IsWatertight(solid));
        Assert.Equal(12, solid.TriangleCount);
        Assert.Equal(2000, InsoleGeneratorTests.SignedVolume(solid), 6);

        var open = SyntheticFoot.Box(0, 0, 0, 1, 1, 1);
        // Removing one triangle from a unit cube leaves open edges, which IsWatertight must
        // reject.
        open.TriangleIndices.RemoveRange(0, 3);
        Assert.False(MeshWatertightValidator.IsWatertight(open));
    }

    [Fact]
    public void SectionsAndHeightGrids()
    {
        var box = FineBox();
        var segments = MeshSection.Slice(box, 7.3);
        // A slice at X 7.3 probed at Y 4.2 meets the bottom and top faces at Z 0 and 10; a slice
        // at X 25 lies outside the 0 to 20 box and is empty.
        Assert.Equal(new[] { 0.0, 10.0 }, MeshSection.ZsAt(segments, 4.2).Select(z => Math.Round(z, 9)));
        Assert.Empty(MeshSection.Slice(box, 25));

        // Scales Z by 1 + x/20, so the top rises from 10 at x 0 to 20 at x 20. At x 15.5 the upper
        // grid reads 10·1.775 = 17.75, the lower grid 0, and points outside the mesh give NaN.
        var wedge = SyntheticFoot.Transform(FineBox(), p => new Point3D(p.X, p.Y, p.Z * (1 + p.X / 20)));
        var upper = HeightGrid.Build(wedge, upper: true, new Vector3D(0, 0, 0));
        var lower = HeightGrid.Build(wedge, upper: false, new Vector3D(0, 0, 0));
        Assert.Equal(10 * (1 + 15.5 / 20), upper.At(15.5, 5.5), 6);
        Assert.Equal(0, lower.At(15.5, 5.5), 9);
        Assert.True(double.IsNaN(upper.At(-30, 5)));

        var shift = HeightGrid.HeelAlign(SyntheticFoot.Transform(SyntheticFoot.Build(), p => new Point3D(p.X + 10, p.Y + 3, p.Z - 2)));
        // The shift undoes the +10 offset in X and the −2 offset in Z exactly, and Y comes back as
        // about −3.
        Assert.Equal((-10.0, 2.0), (shift.X, shift.Z));
        Assert.InRange(shift.Y, -3.5, -2.5);

        var field = PlantarHeightField.Build(wedge, 1.0, 2.0);
        // X(12) = −2 + 12 = 10 shows 1 mm cells. The 25×15 cells span −2 to 22 in X and −2 to 12
        // in Y, 2 mm beyond the 20×10 box on each side, so corner cell (0, 0) is uncovered and
        // NaN.
        Assert.Equal((-2.0, -2.0, 25, 15), (field.X0, field.Y0, field.Nx, field.Ny));
        Assert.True(field.Covered[12, 7]);
        Assert.False(field.Covered[0, 0]);
        Assert.True(double.IsNaN(field.Height[0, 0]));
        Assert.Equal(0, field.Height[12, 7], 9);
        Assert.Equal((10.0, 5.0), (field.X(12), field.Y(7)));
    }
}
