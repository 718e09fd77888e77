namespace NorroNia.Engine3D.Generation;

/// <summary>Utilidades de polígonos planos.</summary>
public static class PolygonMath
{
    /// <summary>Área con signo (fórmula del lazo): positiva si el polígono va en sentido antihorario.</summary>
    public static double SignedArea(IReadOnlyList<(double X, double Y)> points)
    {
        double sum = 0;
        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            // The modulo adds the closing edge from last point to first. Fewer than three points
            // give zero.
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum * 0.5;
    }

    public static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
