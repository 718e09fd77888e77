/*
 * Computes foot measurements from a plantar height field and insole measurements from a generated
 * mesh, through static methods. MeasureFoot cleans the field's coverage mask, takes a low height
 * percentile as ground, and derives length, widths, arch height and contact areas split into rear,
 * mid and fore thirds. MeasureInsole samples the surface model's thickness at fixed stations along
 * the outline and integrates the mesh volume.
 */
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Engine3D.Generation;

/// <summary>Medidas del pie (sobre la huella plantar) y de la plantilla generada.</summary>
public static class InsoleMeasurementService
{
    /// <summary>Altura sobre el suelo hasta la que una celda de la huella cuenta como apoyo (mm).</summary>
    private const double ContactToleranceMm = 3.0;
    /// <summary>Fracción del largo donde empiezan los dedos: el índice del arco se mide sin ellos.</summary>
    private const double ToeLine = 0.8;

    public static FootMeasurements MeasureFoot(PlantarHeightField field, InsoleOutline anatomicalOutline, InsoleSurfaceModel surface)
    {
        // Holes are filled before keeping the largest 8-connected region, so enclosed gaps count
        // as foot and stray patches drop out.
        var mask = InsoleMath.RemoveSecondarySheets(InsoleMath.FillHoles(field.Covered));
        var cells = new List<(int I, int J)>();
        for (var i = 0; i < field.Nx; i++)
            for (var j = 0; j < field.Ny; j++)
                if (mask[i, j] && !double.IsNaN(field.Height[i, j])) cells.Add((i, j));
        // With no usable cell, a default-initialised measurements object is returned.
        if (cells.Count == 0) return new FootMeasurements();

        var heights = cells.Select(c => field.Height[c.I, c.J]).OrderBy(z => z).ToList();
        // Ground is the 2nd-percentile height, not the minimum, so a few stray low cells don't set
        // it; with 100 cells it is heights[2].
        var ground = heights[(int)(heights.Count * 0.02)];
        // Heel and length reach half a cell past the outermost column centres: centres at 10 and
        // 250 with 2 mm cells give heel 9 and length 242.
        var heel = field.X(cells.Min(c => c.I)) - field.Cell * 0.5;
        var length = field.X(cells.Max(c => c.I)) + field.Cell * 0.5 - heel;
        double T(int i) => (field.X(i) - heel) / length;

        // Each column's width spans its outermost covered rows, ignoring gaps inside; the widest
        // column in the range wins, or 0 if none.
        double MaxWidth(double from, double to) => cells
            .Where(c => T(c.I) >= from && T(c.I) <= to)
            .GroupBy(c => c.I)
            .Select(g => (g.Max(c => c.J) - g.Min(c => c.J) + 1) * field.Cell)
            .DefaultIfEmpty(0).Max();

        // Heights above ground in the 35–55% band, with outline coordinate U between 0.2 and 0.9,
        // are sorted so the 90th percentile can be picked.
        var archRise = cells
            .Where(c => T(c.I) is >= 0.35 and <= 0.55)
            .Where(c => anatomicalOutline.U(field.X(c.I), field.Y(c.J)) is >= 0.2 and <= 0.9)
            .Select(c => field.Height[c.I, c.J] - ground)
            .OrderBy(z => z).ToList();

        var contact = cells.Where(c => field.Height[c.I, c.J] <= ground + ContactToleranceMm).ToList();
        var cellCm2 = field.Cell * field.Cell / 100.0;
        double rear = 0, mid = 0, fore = 0;
        foreach (var c in contact)
        {
            // Dividing by ToeLine splits 0–80% of the length into thirds: T 0.5 gives 1.875,
            // midfoot; cells past 0.8 exceed 3 and are not counted.
            var third = T(c.I) / ToeLine * 3.0;
            if (third < 1) rear += cellCm2;
            else if (third < 2) mid += cellCm2;
            else if (third <= 3) fore += cellCm2;
        }
        var medial = contact.Count(c => anatomicalOutline.U(field.X(c.I), field.Y(c.J)) > 0);

        return new FootMeasurements
        {
            LengthMm = length,
            BallWidthMm = MaxWidth(0.6, 0.8),
            HeelWidthMm = MaxWidth(0.05, 0.25),
            ArchHeightMm = archRise.Count > 0 ? archRise[(int)(archRise.Count * 0.9)] : 0,
            ArchIndex = rear + mid + fore > 0 ? mid / (rear + mid + fore) : 0,
            RearContactCm2 = rear,
            MidContactCm2 = mid,
            ForeContactCm2 = fore,
            MedialContactPercent = contact.Count > 0 ? 100.0 * medial / contact.Count : 0,
            ContactCenterXMm = contact.Count > 0 ? contact.Average(c => field.X(c.I)) : 0,
            ContactCenterYMm = contact.Count > 0 ? contact.Average(c => field.Y(c.J)) : 0,
        };
    }

    public static InsoleMeasurements MeasureInsole(Mesh3D mesh, InsoleOutline outline, InsoleSurfaceModel surface)
    {
        // Bounds are recomputed so the sizes read below match the current vertices.
        mesh.RecalculateBounds();
        var b = mesh.Bounds;

        (double X, double Y, double Low, double High) Station(double t)
        {
            var x = outline.HeelX + t * outline.Length;
            var (low, high) = outline.ExtentAt(x);
            return (x, 0.5 * (low + high), low, high);
        }
        double Thickness(double x, double y) => surface.TopZ(x, y, outline.SignedDistance(x, y)) - surface.BottomZ;

        var heel = Station(0.15);
        var arch = Station(0.45);
        var fore = Station(0.75);
        // The arch is sampled a quarter of the local width from centre toward the medial side.
        var archY = arch.Y + 0.25 * (arch.High - arch.Low) * outline.MedialSign;
        var heelCenter = Thickness(heel.X, heel.Y);
        // The rim is the thickest of 21 evenly spaced samples across the heel; cup height is rim
        // minus centre, floored at 0.
        var heelRim = Enumerable.Range(0, 21)
            .Select(k => Thickness(heel.X, heel.Low + (heel.High - heel.Low) * k / 20.0))
            .Max();

        double volume = 0;
        var v = mesh.Vertices;
        var tris = mesh.TriangleIndices;
        // Each triangle adds the signed volume of its tetrahedron with the origin; the absolute
        // total in mm³ is divided by 1000 for cm³.
        for (var k = 0; k + 2 < tris.Count; k += 3)
            volume += Vector3D.DotProduct((Vector3D)v[tris[k]], Vector3D.CrossProduct((Vector3D)v[tris[k + 1]], (Vector3D)v[tris[k + 2]])) / 6.0;

        return new InsoleMeasurements
        {
            LengthMm = b.SizeX,
            WidthMm = b.SizeY,
            HeightMm = b.SizeZ,
            HeelThicknessMm = heelCenter,
            ArchThicknessMm = Thickness(arch.X, archY),
            ForefootThicknessMm = Thickness(fore.X, fore.Y),
            HeelCupHeightMm = Math.Max(0, heelRim - heelCenter),
            VolumeCm3 = Math.Abs(volume) / 1000.0,
        };
    }
}
