/*
 * Describes a closed 2D outline measured along x, from the heel (minimum x) to the toe (maximum
 * x), and answers geometric queries about it. The constructor sets the winding with
 * PolygonMath.SignedArea and places every edge in a grid of 6-unit cells. It also records the
 * lowest and highest edge crossing at about one station per unit of length. ExtentAt interpolates
 * those samples, and WidthAt and U are built on it; U also uses MedialSign, which SetMedialSign
 * sets. Distance and Contains search the cell grid, and SignedDistance combines the two.
 */
namespace NorroNia.Engine3D.Generation;

public sealed class InsoleOutline
{
    public IReadOnlyList<(double X, double Y)> Points { get; }
    public double HeelX { get; }
    public double ToeX { get; }
    public double Length => ToeX - HeelX;
    public double MaxWidth { get; }

    private const double CellSize = 6.0;
    private readonly double _minX;
    private readonly double _minY;
    private readonly int _cellsX;
    private readonly int _cellsY;
    private readonly List<int>[,] _cells;
    private readonly double[] _inferiorByStation;
    private readonly double[] _superiorByStation;

    public InsoleOutline(List<(double X, double Y)> points)
    {
        // Reverses the caller's list in place when the signed area is negative, so Points never
        // has negative signed area.
        if (PolygonMath.SignedArea(points) < 0) points.Reverse();
        Points = points;
        HeelX = points.Min(p => p.X);
        ToeX = points.Max(p => p.X);
        // The grid extends a cell beyond the bounds on each side, and the +1 below adds another
        // column and row, so no edge endpoint falls outside it.
        _minX = HeelX - CellSize;
        _minY = points.Min(p => p.Y) - CellSize;
        var maxY = points.Max(p => p.Y) + CellSize;
        _cellsX = (int)Math.Ceiling((ToeX + CellSize - _minX) / CellSize) + 1;
        _cellsY = (int)Math.Ceiling((maxY - _minY) / CellSize) + 1;
        _cells = new List<int>[_cellsX, _cellsY];
        for (var x = 0; x < _cellsX; x++)
            for (var y = 0; y < _cellsY; y++)
                _cells[x, y] = new();
        // Edge i runs from point i to point i+1, wrapping to point 0. It is listed in every cell
        // its bounding box touches, so a cell can list edges that never pass through it.
        for (var i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            var ix0 = Cx(Math.Min(a.X, b.X));
            var ix1 = Cx(Math.Max(a.X, b.X));
            var iy0 = Cy(Math.Min(a.Y, b.Y));
            var iy1 = Cy(Math.Max(a.Y, b.Y));
            for (var ix = ix0; ix <= ix1; ix++)
                for (var iy = iy0; iy <= iy1; iy++)
                    _cells[ix, iy].Add(i);
        }
        // There are at least two stations, so ExtentAt always has a pair to blend. For example, a
        // Length of 250.3 gives 252 stations spaced 250.3/251 apart.
        var stations = Math.Max(2, (int)Math.Ceiling(Length) + 1);
        _inferiorByStation = new double[stations];
        _superiorByStation = new double[stations];
        for (var i = 0; i < stations; i++)
        {
            var x = HeelX + Length * i / (stations - 1);
            x = Math.Clamp(x, HeelX + .05, ToeX - .05);
            var lowest = double.PositiveInfinity;
            var highest = double.NegativeInfinity;
            for (var p = 0; p < points.Count; p++)
            {
                var a = points[p];
                var b = points[(p + 1) % points.Count];
                // Skips edges whose ends lie strictly on the same side of x. It also skips
                // vertical edges, which would divide by zero below.
                if ((a.X - x) * (b.X - x) > 0 || Math.Abs(b.X - a.X) < 1e-12) continue;
                var y = a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
                lowest = Math.Min(lowest, y);
                highest = Math.Max(highest, y);
            }
            // A station that no edge crosses keeps an infinite value here; FillGaps replaces it.
            _inferiorByStation[i] = lowest;
            _superiorByStation[i] = highest;
        }
        FillGaps(_inferiorByStation);
        FillGaps(_superiorByStation);
        MaxWidth = Enumerable.Range(0, stations).Max(WidthAtStation);
    }

    /// <summary>
    /// Zero and every positive value become 1.
    /// </summary>
    public void SetMedialSign(int sign) => MedialSign = sign >= 0 ? 1 : -1;

    public double T(double x) => Length <= 1e-9 ? 0 : (x - HeelX) / Length;
    public (double Inferior, double Superior) ExtentAt(double x)
    {
        // Maps x to a fractional station index after clamping x to the heel-to-toe range. With 252
        // stations, x halfway along gives 125.5, which blends stations 125 and 126 equally.
        var station = Math.Clamp((x - HeelX) / Math.Max(1e-9, Length), 0, 1) * (_inferiorByStation.Length - 1);
        // Capping left at the count minus two keeps left+1 in range at the toe, where amount
        // becomes 1.
        var left = Math.Min(_inferiorByStation.Length - 2, (int)station);
        var amount = station - left;
        return (PolygonMath.Lerp(_inferiorByStation[left], _inferiorByStation[left + 1], amount), PolygonMath.Lerp(_superiorByStation[left], _superiorByStation[left + 1], amount));
    }
    public double U(double x, double y)
    {
        var extent = ExtentAt(x);
        var center = (extent.Inferior + extent.Superior) * .5;
        // The half-width is floored at 1, so a collapsed station cannot inflate the ratio.
        var halfWidth = Math.Max(1, (extent.Superior - extent.Inferior) * .5);
        // With MedialSign 1, the inferior edge gives -1 and the superior edge gives 1; with -1
        // this is mirrored. Values beyond the edges are clamped.
        return Math.Clamp((y - center) / halfWidth * MedialSign, -1, 1);
    }

    public int MedialSign { get; private set; } = 1;
    public double WidthAt(double x)
    {
        var extent = ExtentAt(x);
        return Math.Max(0, extent.Superior - extent.Inferior);
    }
    public double SignedDistance(double x, double y)
    {
        var distance = Distance(x, y, out _, out _);
        // The result is positive inside the outline and negative outside.
        return Contains(x, y) ? distance : -distance;
    }

    public double Distance(double x, double y, out double cx, out double cy)
    {
        var cellX = Cx(x); var cellY = Cy(y);
        // cx and cy stay at the query point if no edge is found.
        var best = double.PositiveInfinity; cx = x; cy = y;
        // Visits square rings of cells outward from the query's cell and tests only the edges
        // listed in them.
        for (int maxRadius = Math.Max(_cellsX, _cellsY), radius = 0; radius <= maxRadius; radius++)
        {
            for (var ix = cellX - radius; ix <= cellX + radius; ix++)
                for (var iy = cellY - radius; iy <= cellY + radius; iy++)
                    if (Math.Max(Math.Abs(ix - cellX), Math.Abs(iy - cellY)) == radius &&
                        ix >= 0 && iy >= 0 && ix < _cellsX && iy < _cellsY)
                        foreach (var i in _cells[ix, iy])
                        {
                            var a = Points[i]; var b = Points[(i + 1) % Points.Count];
                            var d = DistanceToSegment(x, y, a, b, out var px, out var py);
                            if (d < best) (best, cx, cy) = (d, px, py);
                        }
            // Every cell in the next ring is at least radius cell sizes from the query's cell, so
            // once a hit is that close, no farther edge can beat it.
            if (best <= radius * CellSize) break;
        }
        return best;
    }

    public bool Contains(double x, double y)
    {
        var cellY = Cy(y);
        if (cellY < 0 || cellY >= _cellsY) return false;
        // Casts a ray toward +x along the query's row of cells and toggles on each edge it
        // crosses. The set keeps an edge that spans several cells from being counted twice.
        var seen = new HashSet<int>(); var inside = false;
        for (var ix = Math.Max(0, Cx(x)); ix < _cellsX; ix++)
            foreach (var i in _cells[ix, cellY])
                if (seen.Add(i))
                {
                    var a = Points[i]; var b = Points[(i + 1) % Points.Count];
                    // Using > on both endpoints counts a vertex on the ray once. Horizontal edges
                    // fail the first test, so the denominator is never zero.
                    if ((a.Y > y) != (b.Y > y) && a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y) > x) inside = !inside;
                }
        return inside;
    }

    /// <summary>
    /// Clamps to the grid, so points beyond it map to the border cells.
    /// </summary>
    private int Cx(double x) => Math.Clamp((int)Math.Floor((x - _minX) / CellSize), 0, _cellsX - 1);
    private int Cy(double y) => Math.Clamp((int)Math.Floor((y - _minY) / CellSize), 0, _cellsY - 1);

    private static double DistanceToSegment(double x, double y, (double X, double Y) a, (double X, double Y) b, out double px, out double py)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var length = dx * dx + dy * dy;
        // t is where the query projects onto the segment, clamped to its ends. A zero-length
        // segment uses its start point.
        var t = length > 1e-18 ? Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / length, 0, 1) : 0;
        px = a.X + dx * t; py = a.Y + dy * t;
        return Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
    }

    private static void FillGaps(double[] values)
    {
        var count = values.Length;
        // Leading gaps take the first finite value, and later gaps copy the value before them. If
        // no value is finite, all become 0.
        var initial = Array.FindIndex(values, double.IsFinite);
        if (initial < 0) { Array.Fill(values, 0); return; }
        for (var i = 0; i < initial; i++) values[i] = values[initial];
        for (var i = initial + 1; i < count; i++)
            if (!double.IsFinite(values[i])) values[i] = values[i - 1];
    }
    /// <summary>
    /// Reads the filled raw samples rather than interpolated ones; only the MaxWidth computation
    /// calls it.
    /// </summary>
    private double WidthAtStation(int index) => _superiorByStation[index] - _inferiorByStation[index];
}
