namespace NorroNia.Application.Models;

/// <summary>Utilidades numéricas del mallado: máscaras de rejilla e interpolación.</summary>
public static class MeshMath
{
    /// <summary>Apertura morfológica 3×3 (erosión y luego dilatación): quita islas y salientes de una celda.</summary>
    public static bool[,] OpenMask(bool[,] mask) => Morph(Morph(mask, erode: true), erode: false);

    /// <summary>Cierre morfológico 3×3 (dilatación y luego erosión): tapa entrantes y huecos de una celda.</summary>
    public static bool[,] CloseMask(bool[,] mask) => Morph(Morph(mask, erode: false), erode: true);

    /// <summary>
    /// Requires edge0 ≠ edge1. Eases from 0 to 1: x halfway between the edges gives t = 0.5 and
    /// 0.5·0.5·(3 − 1) = 0.5.
    /// </summary>
    public static double SmoothStep(double edge0, double edge1, double x)
    {
        // Clamping holds the result at 0 below edge0 and at 1 above edge1.
        var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// t is not clamped, so a t outside 0..1 extrapolates past a or b.
    /// </summary>
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>Erosión (todas las vecinas dentro) o dilatación (alguna vecina dentro) 3×3; fuera de la rejilla cuenta como vacío.</summary>
    private static bool[,] Morph(bool[,] mask, bool erode)
    {
        var nx = mask.GetLength(0);
        var ny = mask.GetLength(1);
        var result = new bool[nx, ny];
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
            {
                // Start from the value that needs every neighbour to agree; one disagreeing
                // neighbour flips it.
                var value = erode;
                // This condition ends the scan once a row has broken out; the inner break only
                // leaves that row.
                for (var di = -1; di <= 1 && value == erode; di++)
                    for (var dj = -1; dj <= 1; dj++)
                    {
                        var a = i + di;
                        var b = j + dj;
                        // Since cells outside the grid count as empty, erosion always clears the
                        // border cells.
                        var inside = a >= 0 && b >= 0 && a < nx && b < ny && mask[a, b];
                        if (inside != erode) { value = !erode; break; }
                    }
                result[i, j] = value;
            }
        return result;
    }
}
