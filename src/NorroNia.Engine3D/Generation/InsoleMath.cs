namespace NorroNia.Engine3D.Generation;

/// <summary>Funciones de forma y operaciones sobre rejillas del modelo de superficie de la plantilla.</summary>
public static class InsoleMath
{
    /// <summary>Paso suave de 0 a 1 entre <paramref name="edge0"/> y <paramref name="edge1"/>; con los bordes
    /// invertidos baja de 1 a 0.</summary>
    public static double SmoothRange(double edge0, double edge1, double x)
    {
        // Equal edges give a hard step, and x == edge0 returns 1.
        if (edge0 == edge1) return x < edge0 ? 0.0 : 1.0;
        var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
        // This is smoothstep 3t² − 2t³. For example, t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
        return t * t * (3.0 - 2.0 * t);
    }

    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>Campana de Gauss de pico 1 centrada en <paramref name="mean"/>.</summary>
    public static double Gaussian(double x, double mean, double sigma)
    {
        var d = (x - mean) / sigma;
        return Math.Exp(-0.5 * d * d);
    }

    /// <summary>Interpolación lineal a tramos en la tabla (T, W), ordenada por T; fuera de ella, el extremo.</summary>
    public static double InterpolateProfile(double t, IReadOnlyList<(double T, double W)> profile)
    {
        // The profile must hold at least one entry. Example: with (0,1),(1,3), t = 0.25 gives 1.5.
        if (t <= profile[0].T) return profile[0].W;
        for (var i = 1; i < profile.Count; i++)
        {
            if (t > profile[i].T) continue;
            var a = profile[i - 1];
            var b = profile[i];
            // The floor on the denominator avoids division by zero when two entries share the same
            // T.
            return Lerp(a.W, b.W, (t - a.T) / Math.Max(1e-12, b.T - a.T));
        }
        return profile[^1].W;
    }

    /// <summary>Mínimo suavizado (polinómico) con una transición de anchura <paramref name="k"/>.</summary>
    public static double SmoothMin(double a, double b, double k)
    {
        if (k <= 0) return Math.Min(a, b);
        // When |a − b| ≥ k the result is the plain minimum. At a == b it dips k/4 below it.
        var h = Math.Clamp(0.5 + 0.5 * (b - a) / k, 0.0, 1.0);
        return Lerp(b, a, h) - k * h * (1.0 - h);
    }

    /// <summary>Máximo suavizado con una transición de anchura <paramref name="k"/>.</summary>
    public static double SmoothMax(double a, double b, double k) => -SmoothMin(-a, -b, k);

    /// <summary>Rellena las regiones vacías que la máscara encierra (las que no llegan al borde de la rejilla).</summary>
    public static bool[,] FillHoles(bool[,] mask)
    {
        var nx = mask.GetLength(0);
        var ny = mask.GetLength(1);
        var outside = new bool[nx, ny];
        var stack = new Stack<(int I, int J)>();
        for (var i = 0; i < nx; i++)
        {
            // Every border cell seeds the flood, so any background reaching the edge counts as
            // outside.
            stack.Push((i, 0));
            stack.Push((i, ny - 1));
        }
        for (var j = 0; j < ny; j++)
        {
            stack.Push((0, j));
            stack.Push((nx - 1, j));
        }
        while (stack.Count > 0)
        {
            var (i, j) = stack.Pop();
            // The flood is 4-connected through false cells, so a diagonal gap in the mask does not
            // open an enclosed region.
            if (i < 0 || j < 0 || i >= nx || j >= ny || outside[i, j] || mask[i, j]) continue;
            outside[i, j] = true;
            stack.Push((i + 1, j));
            stack.Push((i - 1, j));
            stack.Push((i, j + 1));
            stack.Push((i, j - 1));
        }

        var result = new bool[nx, ny];
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                result[i, j] = !outside[i, j];
        return result;
    }

    /// <summary>Conserva sólo la mayor región conexa (8 vecinos) de celdas verdaderas.</summary>
    public static bool[,] RemoveSecondarySheets(bool[,] mask)
    {
        var nx = mask.GetLength(0);
        var ny = mask.GetLength(1);
        var label = new int[nx, ny];
        var best = 0;
        var bestSize = 0;
        var next = 0;
        var stack = new Stack<(int I, int J)>();
        for (var si = 0; si < nx; si++)
            for (var sj = 0; sj < ny; sj++)
            {
                if (!mask[si, sj] || label[si, sj] != 0) continue;
                next++;
                var size = 0;
                label[si, sj] = next;
                stack.Push((si, sj));
                while (stack.Count > 0)
                {
                    var (i, j) = stack.Pop();
                    size++;
                    for (var di = -1; di <= 1; di++)
                        for (var dj = -1; dj <= 1; dj++)
                        {
                            var a = i + di;
                            var b = j + dj;
                            // Uses 8-neighbour connectivity, so diagonal touches join regions.
                            if (a < 0 || b < 0 || a >= nx || b >= ny || !mask[a, b] || label[a, b] != 0) continue;
                            label[a, b] = next;
                            stack.Push((a, b));
                        }
                }
                // A strict comparison keeps the first region found in scan order on ties. An
                // all-false mask returns all false.
                if (size > bestSize) (best, bestSize) = (next, size);
            }

        var result = new bool[nx, ny];
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                result[i, j] = best != 0 && label[i, j] == best;
        return result;
    }

    /// <summary>
    /// Distancia euclídea (mm) de cada celda a la celda verdadera más cercana de la semilla
    /// (transformada exacta separable); sin semilla, todas quedan muy lejos.
    /// </summary>
    public static double[,] DistanceTransform(bool[,] seed, double cell)
    {
        // Far is a squared-distance sentinel that stays finite when parabola offsets are added.
        // With no seed, results come out around 1e10 × cell.
        const double Far = 1e20;
        var nx = seed.GetLength(0);
        var ny = seed.GetLength(1);
        var squared = new double[nx, ny];
        var line = new double[Math.Max(nx, ny)];
        var output = new double[Math.Max(nx, ny)];
        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++) line[j] = seed[i, j] ? 0.0 : Far;
            SquaredDistance1D(line, output, ny);
            for (var j = 0; j < ny; j++) squared[i, j] = output[j];
        }
        var result = new double[nx, ny];
        for (var j = 0; j < ny; j++)
        {
            for (var i = 0; i < nx; i++) line[i] = squared[i, j];
            SquaredDistance1D(line, output, nx);
            // Separable passes over j and then over i give exact distances. A seed 3 cells across
            // and 4 along yields 5 × cell.
            for (var i = 0; i < nx; i++) result[i, j] = Math.Sqrt(output[i]) * cell;
        }
        return result;
    }

    /// <summary>Desenfoque gaussiano separable con sigma en celdas; los bordes se prolongan.</summary>
    public static double[,] GaussianBlur(double[,] grid, double sigmaCells)
    {
        var nx = grid.GetLength(0);
        var ny = grid.GetLength(1);
        if (sigmaCells <= 1e-6) return (double[,])grid.Clone();
        // The radius covers 3 sigma and is at least 1. For example, sigma 1.5 gives radius 5 and
        // 11 taps.
        var radius = Math.Max(1, (int)Math.Ceiling(3.0 * sigmaCells));
        var kernel = new double[2 * radius + 1];
        double total = 0;
        for (var k = -radius; k <= radius; k++) total += kernel[k + radius] = Gaussian(k, 0, sigmaCells);
        // Normalizing the kernel keeps a constant grid unchanged. Edge samples are clamped to the
        // border value.
        for (var k = 0; k < kernel.Length; k++) kernel[k] /= total;

        var pass = new double[nx, ny];
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
            {
                double sum = 0;
                for (var k = -radius; k <= radius; k++) sum += kernel[k + radius] * grid[Math.Clamp(i + k, 0, nx - 1), j];
                pass[i, j] = sum;
            }
        var result = new double[nx, ny];
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
            {
                double sum = 0;
                for (var k = -radius; k <= radius; k++) sum += kernel[k + radius] * pass[i, Math.Clamp(j + k, 0, ny - 1)];
                result[i, j] = sum;
            }
        return result;
    }

    /// <summary>Envolvente inferior de parábolas (Felzenszwalb–Huttenlocher) en una fila.</summary>
    private static void SquaredDistance1D(double[] f, double[] d, int n)
    {
        var v = new int[n];
        // n must be at least 1, because z[1] is always written. v holds the parabola vertices of
        // the lower envelope and z holds their boundaries.
        var z = new double[n + 1];
        var k = 0;
        z[0] = double.NegativeInfinity;
        z[1] = double.PositiveInfinity;
        for (var q = 1; q < n; q++)
        {
            var s = Intersection(f, q, v[k]);
            while (s <= z[k]) s = Intersection(f, q, v[--k]);
            v[++k] = q;
            z[k] = s;
            z[k + 1] = double.PositiveInfinity;
        }
        k = 0;
        for (var q = 0; q < n; q++)
        {
            while (z[k + 1] < q) k++;
            d[q] = (q - v[k]) * (double)(q - v[k]) + f[v[k]];
        }
    }

    /// <summary>
    /// Gives the x where the parabolas rooted at p and q meet. q &gt; p, so the denominator is
    /// positive.
    /// </summary>
    private static double Intersection(double[] f, int q, int p) =>
        (f[q] + (double)q * q - (f[p] + (double)p * p)) / (2.0 * (q - p));
}
