using NorroNia.Domain.ValueObjects;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Engine3D.Generation;

/// <summary>
/// Contorno en planta de la plantilla: la silueta de la huella (sin agujeros ni islas),
/// suavizada, con el talón en la X menor y la punta en la mayor, y con los márgenes y
/// ajustes de anchura y de puntera de los parámetros.
/// </summary>
public sealed class InsoleOutlineBuilder
{
    /// <summary>Ventana del suavizado del perfil (mm).</summary>
    private const double SmoothWindowMm = 8.0;
    /// <summary>Desde aquí (fracción del largo) empieza la puntera.</summary>
    private const double ToeStart = 0.7;

    public InsoleOutline Build(PlantarHeightField field, InsoleParameters parameters)
    {
        var mask = InsoleMath.RemoveSecondarySheets(InsoleMath.FillHoles(field.Covered));
        var xs = new List<double>();
        var lows = new List<double>();
        var highs = new List<double>();
        // Each covered column gives its outer edges. Interior gaps are ignored, and empty columns
        // are skipped, so xs may jump.
        for (var i = 0; i < field.Nx; i++)
        {
            int first = -1, last = -1;
            for (var j = 0; j < field.Ny; j++)
            {
                if (!mask[i, j]) continue;
                if (first < 0) first = j;
                last = j;
            }
            if (first < 0) continue;
            xs.Add(field.X(i));
            lows.Add(field.Y(first) - field.Cell * 0.5);
            highs.Add(field.Y(last) + field.Cell * 0.5);
        }
        if (xs.Count < 2)
            throw new InvalidOperationException("La huella no tiene superficie suficiente para trazar el contorno.");

        // Moving-average radius in cells. For example, a 0.8 mm cell gives 5, which means an
        // 11-sample window.
        var radius = Math.Max(1, (int)Math.Round(SmoothWindowMm * 0.5 / field.Cell));
        var low = Smooth(lows, radius);
        var high = Smooth(highs, radius);

        var heel = xs[0] - field.Cell * 0.5;
        var toe = xs[^1] + field.Cell * 0.5;
        var length = toe - heel;
        var trim = Math.Max(0, parameters.TrimMarginMm);
        for (var k = 0; k < xs.Count; k++)
        {
            var t = (xs[k] - heel) / length;
            // Each side grows by trim plus half the regional offset, so the offset is the total
            // width change. Example: trim 1 and offset 4 give +3 per side and +6 in width.
            var widen = trim + 0.5 * RegionalOffset(t, parameters);
            low[k] -= widen;
            high[k] += widen;
        }

        // Talón con su margen; la puntera se alarga y luego se escala desde el inicio de los dedos.
        var newHeel = heel - trim;
        var toeBase = heel + ToeStart * length;
        var toeTarget = toe + trim + parameters.ToeExtensionMm + parameters.ToeMarginMm;
        // Beyond toeBase, X is stretched so the toe lands on toeTarget, then scaled by
        // ToeLengthFactor, with both factors floored at 0.05. Example: heel 0, toe 250, target 260
        // gives stretch 85/75 ≈ 1.133.
        var stretch = Math.Max(0.05, (toeTarget - toeBase) / (toe - toeBase)) * Math.Max(0.05, parameters.ToeLengthFactor);
        double MapX(double x) => x <= toeBase ? x : toeBase + (x - toeBase) * stretch;

        // Polygon order is heel midpoint, low edge heel to toe, toe midpoint, then high edge toe
        // to heel.
        var points = new List<(double X, double Y)> { (newHeel, 0.5 * (low[0] + high[0])) };
        for (var k = 0; k < xs.Count; k++) points.Add((MapX(xs[k]), low[k]));
        points.Add((MapX(toe), 0.5 * (low[^1] + high[^1])));
        for (var k = xs.Count - 1; k >= 0; k--) points.Add((MapX(xs[k]), high[k]));

        // El suavizado redondea las puntas; se devuelven los extremos a su sitio.
        points = SmoothClosed(points, 3);
        var (minX, maxX) = (points.Min(p => p.X), points.Max(p => p.X));
        // Only X is rescaled so the smoothed outline spans exactly newHeel to the mapped toe. Y
        // keeps the shrink from smoothing.
        var scaleX = (MapX(toe) - newHeel) / (maxX - minX);
        return new InsoleOutline(points.Select(p => (newHeel + (p.X - minX) * scaleX, p.Y)).ToList());
    }

    /// <summary>
    /// Coloca el contorno de una plantilla de calzado importada talón con talón sobre el
    /// anatómico, con su lado medial en el del pie y ajustado al largo del pie salvo que se
    /// pida conservar su forma.
    /// </summary>
    public static InsoleOutline FromShoeTemplate(
        InsoleOutline anatomical, List<PlanarPoint> template, int medialSign, InsoleParameters parameters)
    {
        var raw = new InsoleOutline(template.Select(p => (p.X, p.Y)).ToList());
        // Scales to the anatomical length unless the shape must be kept or the raw length is near
        // zero. Y uses the same factor, so proportions stay the same.
        var scale = parameters.ShoeTemplateKeepShape || raw.Length < 1e-6 ? 1.0 : anatomical.Length / raw.Length;
        // A medialSign of 0 is treated as +1. The template is mirrored in Y when its big-toe side
        // differs.
        var mirror = MedialSideOf(raw) == (medialSign >= 0 ? 1 : -1) ? 1.0 : -1.0;
        // Both outlines are centred on their width at 15 % of length, which aligns them at the
        // heel.
        var (rawLow, rawHigh) = raw.ExtentAt(raw.HeelX + raw.Length * 0.15);
        var rawCenter = 0.5 * (rawLow + rawHigh);
        var (low, high) = anatomical.ExtentAt(anatomical.HeelX + anatomical.Length * 0.15);
        var center = 0.5 * (low + high);
        var placed = raw.Points
            .Select(p => (anatomical.HeelX + (p.X - raw.HeelX) * scale, center + (p.Y - rawCenter) * scale * mirror))
            .ToList();
        return new InsoleOutline(placed);
    }

    /// <summary>Agranda el contorno donde los dedos del contorno anatómico se salen (con un margen).</summary>
    public static InsoleOutline InflateToCover(InsoleOutline outline, InsoleOutline anatomical, double marginMm)
    {
        var heel = Math.Min(outline.HeelX, anatomical.HeelX);
        var toe = Math.Max(outline.ToeX, anatomical.ToeX + marginMm);
        // Uses about one station per mm. For example, a 260 mm span gives 261 stations.
        var stations = Math.Max(2, (int)Math.Ceiling(toe - heel) + 1);
        var lows = new List<(double X, double Y)>();
        var highs = new List<(double X, double Y)>();
        for (var s = 0; s < stations; s++)
        {
            var x = heel + (toe - heel) * s / (stations - 1);
            double low = double.PositiveInfinity, high = double.NegativeInfinity;
            if (x >= outline.HeelX && x <= outline.ToeX) (low, high) = outline.ExtentAt(x);
            // Only the anatomical toe region beyond ToeStart widens the outline, and only up to
            // the margin past its tip.
            if (anatomical.T(x) > ToeStart && x <= anatomical.ToeX + marginMm)
            {
                var (aLow, aHigh) = anatomical.ExtentAt(x);
                low = Math.Min(low, aLow - marginMm);
                high = Math.Max(high, aHigh + marginMm);
            }
            // Stations outside both outlines are skipped.
            if (!double.IsFinite(low)) continue;
            lows.Add((x, low));
            highs.Add((x, high));
        }
        // The reversed high edge closes the loop after the low edge.
        highs.Reverse();
        return new InsoleOutline(lows.Concat(highs).ToList());
    }

    /// <summary>Cuánto (mm) se salen los dedos del contorno anatómico del contorno dado; 0 si quedan dentro.</summary>
    public static double ToesOutsideMm(InsoleOutline outline, InsoleOutline anatomical) =>
        Math.Max(0.0, anatomical.Points.Where(p => anatomical.T(p.X) > ToeStart)
            .Select(p => -outline.SignedDistance(p.X, p.Y)).DefaultIfEmpty(0.0).Max());

    /// <summary>Escala el contorno a lo largo de X, desde el talón, hasta el largo pedido.</summary>
    public static InsoleOutline FitLength(InsoleOutline outline, double targetMm)
    {
        // The heel stays fixed and Y is unchanged. For example, 250 mm to 270 mm scales X by 1.08.
        var factor = targetMm / Math.Max(1e-6, outline.Length);
        return new InsoleOutline(outline.Points.Select(p => (outline.HeelX + (p.X - outline.HeelX) * factor, p.Y)).ToList());
    }

    /// <summary>Ajuste de anchura total (mm) de la región de talón, mediopié o antepié, con transiciones suaves.</summary>
    private static double RegionalOffset(double t, InsoleParameters p)
    {
        // Heel offset applies up to 25 %, blends to midfoot by 35 %, then blends to forefoot
        // between 55 % and 65 %.
        var toMid = InsoleMath.SmoothRange(0.25, 0.35, t);
        var toFore = InsoleMath.SmoothRange(0.55, 0.65, t);
        return InsoleMath.Lerp(InsoleMath.Lerp(p.HeelWidthOffsetMm, p.MidfootWidthOffsetMm, toMid), p.ForefootWidthOffsetMm, toFore);
    }

    /// <summary>Lado del dedo gordo (+1 en Y positivas): la punta queda hacia el lado medial.</summary>
    private static int MedialSideOf(InsoleOutline outline)
    {
        var tip = outline.Points.OrderByDescending(p => p.X).First();
        var (low, high) = outline.ExtentAt(outline.HeelX + outline.Length * 0.8);
        // A tip exactly on the centre line counts as +1.
        return tip.Y >= 0.5 * (low + high) ? 1 : -1;
    }

    private static List<double> Smooth(List<double> values, int radius)
    {
        var result = new List<double>(values.Count);
        for (var i = 0; i < values.Count; i++)
        {
            double sum = 0;
            var count = 0;
            // The window is truncated at the ends and divided by its real count, so edge values
            // are not pulled toward zero.
            for (var k = Math.Max(0, i - radius); k <= Math.Min(values.Count - 1, i + radius); k++, count++) sum += values[k];
            result.Add(sum / count);
        }
        return result;
    }

    private static List<(double X, double Y)> SmoothClosed(List<(double X, double Y)> points, int passes)
    {
        for (var pass = 0; pass < passes; pass++)
        {
            var next = new List<(double X, double Y)>(points.Count);
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[(i - 1 + points.Count) % points.Count];
                var b = points[i];
                var c = points[(i + 1) % points.Count];
                // A closed [¼, ½, ¼] kernel wraps around, and each pass shrinks the polygon
                // slightly.
                next.Add((0.25 * a.X + 0.5 * b.X + 0.25 * c.X, 0.25 * a.Y + 0.5 * b.Y + 0.25 * c.Y));
            }
            points = next;
        }
        return points;
    }
}
