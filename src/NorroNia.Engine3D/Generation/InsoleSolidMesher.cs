/*
 * Turns an insole outline and a surface model into a closed triangle mesh: a top face that follows
 * the surface, a flat sole, and a side wall that rounds over at the rim and flares toward the
 * sole, with a similar wall around each hole kept far enough from the edge. BuildTop fills the
 * shared instance lists: grid points, grid triangles, side vertices with their core variants, and
 * the row lists of each ring. BuildManifold then turns those lists into a mesh, so BuildTop must
 * run first, and every build overwrites the previous state. For a top layer, the lists are read
 * twice, with full and with core heights, and the two meshes are compared vertex by vertex.
 */
using System.Windows.Media.Media3D;
using NorroNia.Application.Models;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Generation;

/// <summary>
/// Plantilla como sólido cerrado para imprimir: la cara superior sigue la superficie,
/// la suela es plana y la pared lateral une ambas con un borde redondeado e inclinado.
/// </summary>
public sealed class InsoleSolidMesher
{
    /// <summary>
    /// Row counts of the lower wall profile in AddRing: with a core layer, the first CurveRows rows
    /// follow the curved part above the core cut and the remaining LowerRows minus CurveRows rows
    /// follow the rest. ClosingRows flat rows then run across the sole toward the grid.
    /// </summary>
    private const int CurveRows = 8;
    private const int LowerRows = 13;
    private const int ClosingRows = 3;
    /// <summary>
    /// Added to a grid index to mark its flat copy on the sole inside a ring's last row; SoleVertex
    /// subtracts it again and redirects the index into the sole block of the mesh.
    /// </summary>
    private const int SoleIndexOffset = 268_435_456;

    /// <summary>
    /// Top grid vertices in creation order. EdgeDistance is the value passed as the third argument
    /// of the height functions, and a point's position in this list is its mesh vertex index.
    /// </summary>
    private readonly List<(double X, double Y, double EdgeDistance)> TopPoints = new();
    /// <summary>
    /// SidePos, SideCorePos and SideCoreZ are kept parallel by SidePoint, so one side index
    /// addresses the outer position, the core position and the core height.
    /// </summary>
    private readonly List<Point3D> SidePos = new();
    private readonly List<double> SideCoreZ = new();
    private readonly List<int> TopIdx = new();
    private List<List<int[]>> TopHoleRings = new();
    private readonly List<Point3D> SideCorePos = new();
    /// <summary>
    /// Core height function used while BuildTop runs. When it is null, AddRing records core heights
    /// equal to the outer ones.
    /// </summary>
    private Func<double, double, double, double>? CoreTop;
    private double FlareSlope;

    /// <summary>
    /// Number of surface holes that the last BuildTop left out because they were too close to the
    /// outline.
    /// </summary>
    public int SkippedHoles { get; private set; }

    /// <summary>
    /// Single solid: the grid uses surface.TopZ, while the wall heights come from the FullTopZ
    /// values recorded in SidePos during BuildTop.
    /// </summary>
    public Mesh3D Build(InsoleOutline outline, InsoleSurfaceModel surface, double rimRoundMm, double wallFlareDeg)
    {
        CoreTop = null;
        BuildTop(outline, surface, rimRoundMm, wallFlareDeg);
        return BuildManifold(surface, (x, y, c) => surface.TopZ(x, y, c), SidePos.Select(p => p.Z).ToList());
    }

    /// <summary>
    /// CoreTop is set before BuildTop so AddRing records core heights and positions next to the
    /// outer ones, and the finally block clears it again. Both meshes come from the same lists, so
    /// their vertex counts and indices match one to one, which SubtractContainedGeometry requires.
    /// </summary>
    public (Mesh3D Core, Mesh3D TopLayer) BuildWithTopLayer(
        InsoleOutline outline, InsoleSurfaceModel surface, double rimRoundMm, double wallFlareDeg, double skinMm)
    {
        Func<double, double, double, double> coreTop = (x, y, c) => surface.CoreTopZ(x, y, c, skinMm);
        CoreTop = coreTop;
        try
        {
            BuildTop(outline, surface, rimRoundMm, wallFlareDeg);

            var full = BuildManifold(surface, (x, y, c) => surface.FullTopZ(x, y, c), SidePos.Select(p => p.Z).ToList());

            // Passing SideCoreZ itself, not a copy, makes BuildManifold detect it by reference and
            // switch to the core side positions.
            var core = BuildManifold(surface, coreTop, SideCoreZ);
            return (core, SubtractContainedGeometry(full, core));
        }
        finally
        {
            CoreTop = null;
        }
    }

    /// <summary>
    /// Builds the shell between two meshes that share their vertex indexing. A vertex that moved by
    /// more than 1e-7 is marked grown, and only triangles touching a grown vertex are kept. Unmoved
    /// vertices are emitted once and shared by both faces, so the outer and inner faces join along
    /// that seam. It throws if no vertex moved.
    /// </summary>
    private static Mesh3D SubtractContainedGeometry(Mesh3D outer, Mesh3D contained)
    {
        // Sólo quedan los triángulos que tocan vértices donde ambas mallas difieren:
        // la cara de la malla completa y, con la orientación invertida, la de la capa contenida.
        var state = new SubtractState { Outer = outer, Contained = contained };
        // Indexing contained.Vertices with the outer count assumes both meshes have the same
        // number of vertices.
        var count = outer.Vertices.Count;
        state.Grown = new bool[count];
        for (var i = 0; i < count; i++)
            state.Grown[i] = (outer.Vertices[i] - contained.Vertices[i]).Length > 1e-7;

        state.Result = new Mesh3D();
        // The maps start at -1, meaning the vertex has not yet been copied into Result;
        // OuterVertex and ContainedVertex fill them lazily.
        state.OuterMap = new int[count];
        state.ContainedMap = new int[count];
        Array.Fill(state.OuterMap, -1);
        Array.Fill(state.ContainedMap, -1);

        var triangles = outer.TriangleIndices;
        for (var t = 0; t < triangles.Count; t += 3)
        {
            var a = triangles[t]; var b = triangles[t + 1]; var c = triangles[t + 2];
            if (!state.Grown[a] && !state.Grown[b] && !state.Grown[c])
                continue;

            state.Result.TriangleIndices.AddRange(new[] { OuterVertex(a, ref state), OuterVertex(b, ref state), OuterVertex(c, ref state) });
            // The contained triangle is written as a, c, b so that it faces the opposite way to
            // the outer copy.
            state.Result.TriangleIndices.AddRange(new[] { ContainedVertex(a, ref state), ContainedVertex(c, ref state), ContainedVertex(b, ref state) });
        }

        if (state.Result.TriangleIndices.Count == 0)
            throw new InvalidOperationException("La capa interior no encontró geometría contenida: reportar este modelo.");

        state.Result.RecalculateBounds();
        state.Result.RecalculateNormals();
        return state.Result;
    }

    /// <summary>
    /// Prepara la cara superior en grilla dentro del contorno desplazado, descarta los
    /// agujeros demasiado cercanos al borde y genera los anillos de pared del contorno
    /// exterior y de cada agujero.
    /// </summary>
    private void BuildTop(InsoleOutline outline, InsoleSurfaceModel surface, double rimRoundMm, double wallFlareDeg)
    {
        // The angle is clamped to 0..40 degrees before its tangent is taken; 20 degrees gives a
        // slope of about 0.364, which is the horizontal inset per unit of wall height.
        FlareSlope = Math.Tan(Math.Clamp(wallFlareDeg, 0, 40) * Math.PI / 180);
        TopPoints.Clear();
        SidePos.Clear();
        SideCoreZ.Clear();
        SideCorePos.Clear();
        TopIdx.Clear();

        // Grid step and wall spacing scale with outline length, clamped to 0.9..1.6; a length of
        // 255 gives 1.5.
        var scale = Math.Clamp(outline.Length / 170, 0.9, 1.6);
        var round = Math.Clamp(rimRoundMm, 0.8, 5);
        var maxSurf = outline.Points.Max(p => surface.FullTopZ(p.X, p.Y, 0)) - surface.BottomZ;
        // Wall band width from the outline to the top grid. Example: round 2, scale 1.5, surface
        // rise 20 above the sole and slope 0.364 give max(5.75, 7.28 + 3 + 1) = 11.28.
        var bandH = Math.Max(round + 2.5 * scale, maxSurf * FlareSlope + 2 * scale + 1);
        // Band width used for hole walls and as the clearance the grid keeps around each hole:
        // with round 2 and scale 1.5 it is 4.25.
        var bandBase0 = round + 1.5 * scale;

        var validHoles = new List<InsoleOutline>();
        SkippedHoles = 0;
        foreach (var hole in surface.HolePolygons)
        {
            // Un agujero demasiado cerca del borde no deja sitio para la pared de ambos lados.
            if (hole.All(p => outline.SignedDistance(p.X, p.Y) > bandH + bandBase0 + 0.5))
                validHoles.Add(new InsoleOutline(new List<(double, double)>(hole)));
            else
                SkippedHoles++;
        }

        // The grid stops bandH inside the outline and bandBase0 outside each hole, leaving room
        // for the wall bands that AddRing builds toward the contours.
        var borderLoops = BuildTopGrid(outline, validHoles, scale, bandH, bandBase0);
        var loops = new List<List<int[]>>();
        var coreTop = CoreTop;
        // The outer ring is added first; BuildManifold treats every entry of TopHoleRings the same
        // way.
        loops.Add(AddRing(outline,
            (x, y, c) => surface.FullTopZ(x, y, c),
            coreTop,
            surface.BottomZ, borderLoops.Outer, round, bandH, scale, FlareSlope));
        foreach (var (hole, ring) in borderLoops.Holes)
        {
            // For hole walls, the third argument of both height functions is replaced by the
            // distance to the outer outline, not by the band parameter around the hole.
            Func<double, double, double, double>? holeCore = coreTop is null
                ? null
                : (x, y, c) => coreTop(x, y, outline.SignedDistance(x, y));
            // Hole walls use bandBase0 as their band width and zero flare, so their foot sits at
            // the minimum inset of 0.4.
            loops.Add(AddRing(hole,
                (x, y, c) => surface.FullTopZ(x, y, outline.SignedDistance(x, y)),
                holeCore,
                surface.BottomZ, ring, round, bandBase0, scale, 0));
        }
        TopHoleRings = loops;
    }

    /// <summary>
    /// Grilla regular sobre el contorno desplazado hacia dentro (y alrededor de los agujeros),
    /// triangulada por celdas; devuelve el anillo exterior y los anillos de cada agujero.
    /// </summary>
    private (List<int> Outer, List<(InsoleOutline Hole, List<int> Ring)> Holes) BuildTopGrid(
        InsoleOutline outline, List<InsoleOutline> holes, double step, double offset, double holeMargin)
    {
        // The grid box is padded by two steps on each side so that the outermost nodes always lie
        // outside the shrunk contour.
        var x0 = outline.Points.Min(p => p.X) - 2 * step;
        var y0 = outline.Points.Min(p => p.Y) - 2 * step;
        var x1 = outline.Points.Max(p => p.X) + 2 * step;
        var y1 = outline.Points.Max(p => p.Y) + 2 * step;
        // Node count per axis includes both ends: a width of 30 with step 1.5 gives 21 nodes.
        var nx = (int)Math.Ceiling((x1 - x0) / step) + 1;
        var ny = (int)Math.Ceiling((y1 - y0) / step) + 1;
        var field = new double[nx, ny];
        var dist = new double[nx, ny];
        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++)
            {
                var d = outline.SignedDistance(x0 + i * step, y0 + j * step);
                dist[i, j] = d;
                // The field is positive where a node lies more than offset inside the outline, so
                // its zero level is the outline shrunk by offset.
                field[i, j] = d - offset;
            }
        }

        // Ningún nodo queda sobre el contorno: así los cruces nunca caen en un vértice.
        var eps = 0.22 * step;
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                if (Math.Abs(field[i, j]) < eps)
                    field[i, j] = field[i, j] >= 0 ? eps : -eps;

        var inside = new bool[nx, ny];
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                inside[i, j] = field[i, j] > 0;

        // Nodes whose inside state differs after MeshMath.OpenMask and CloseMask get a field value
        // of plus or minus eps, so the field agrees with the cleaned mask.
        var cleaned = MeshMath.CloseMask(MeshMath.OpenMask(inside));
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                if (cleaned[i, j] != inside[i, j])
                    field[i, j] = cleaned[i, j] ? eps : -eps;

        // Only nodes within the hole's bounding box, widened by the margin and two steps, are
        // updated; farther nodes keep their field.
        foreach (var hole in holes)
        {
            var hx0 = hole.Points.Min(p => p.X) - holeMargin - 2 * step;
            var hx1 = hole.Points.Max(p => p.X) + holeMargin + 2 * step;
            var hy0 = hole.Points.Min(p => p.Y) - holeMargin - 2 * step;
            var hy1 = hole.Points.Max(p => p.Y) + holeMargin + 2 * step;
            for (var i = 0; i < nx; i++)
            {
                var x = x0 + i * step;
                if (x < hx0 || x > hx1) continue;
                for (var j = 0; j < ny; j++)
                {
                    var y = y0 + j * step;
                    if (y < hy0 || y > hy1) continue;
                    // v is negative inside the hole and within holeMargin of it. Taking the
                    // minimum intersects the shrunk outline with the region outside the widened
                    // holes.
                    var v = -hole.SignedDistance(x, y) - holeMargin;
                    if (Math.Abs(v) < eps)
                        v = v >= 0 ? eps : -eps;
                    field[i, j] = Math.Min(field[i, j], v);
                }
            }
        }

        var index = new int[nx, ny];
        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++)
            {
                index[i, j] = -1;
                if (field[i, j] > 0)
                    index[i, j] = GridPoint(x0 + i * step, y0 + j * step, Math.Max(offset, dist[i, j]));
            }
        }

        // Crossing vertices are cached by the lower node and the axis of their grid edge, so the
        // two cells that share an edge reuse one vertex and the grid stays connected. next links
        // each exit crossing to the entry crossing of the same cell, in corner order.
        var edgeCache = new Dictionary<(int, int, int), int>();
        var next = new Dictionary<int, int>();
        for (var i = 0; i < nx - 1; i++)
        {
            for (var j = 0; j < ny - 1; j++)
            {
                // The corners go round the cell in order; side k lies between corner k and corner
                // k+1, and CellEdge maps each side to its cached crossing.
                var corners = new[] { (i, j), (i + 1, j), (i + 1, j + 1), (i, j + 1) };
                var cornerIn = new bool[4];
                var count = 0;
                for (var k = 0; k < 4; k++)
                {
                    cornerIn[k] = field[corners[k].Item1, corners[k].Item2] > 0;
                    if (cornerIn[k]) count++;
                }
                if (count == 0) continue;

                if (count == 4)
                {
                    Add(index[i, j], index[i + 1, j], index[i + 1, j + 1]);
                    Add(index[i, j], index[i + 1, j + 1], index[i, j + 1]);
                }
                else if (count == 2 && cornerIn[0] == cornerIn[2])
                {
                    // Celda en silla: el promedio decide si los dos lados se unen por el centro.
                    var first = !cornerIn[0] ? 1 : 0;
                    // first picks whichever diagonal pair is inside, so pa and pc are its two
                    // corners and e0..e3 are the sides that follow first in corner order.
                    var pa = index[corners[first].Item1, corners[first].Item2];
                    var pc = index[corners[first + 2].Item1, corners[first + 2].Item2];
                    var e0 = CellEdge(i, j, first);
                    var e1 = CellEdge(i, j, (first + 1) % 4);
                    var e2 = CellEdge(i, j, (first + 2) % 4);
                    var e3 = CellEdge(i, j, (first + 3) % 4);
                    // A positive mean joins both inside corners through a centre vertex as a
                    // six-triangle fan; otherwise each corner is cut off on its own. Both branches
                    // record two exit-to-entry links.
                    if (0.25 * (field[i, j] + field[i + 1, j] + field[i + 1, j + 1] + field[i, j + 1]) > 0)
                    {
                        var center = GridPoint(x0 + (i + 0.5) * step, y0 + (j + 0.5) * step, offset);
                        var hex = new[] { pa, e0, e1, pc, e2, e3 };
                        for (var k = 0; k < 6; k++)
                            Add(center, hex[k], hex[(k + 1) % 6]);
                        next[e0] = e1;
                        next[e2] = e3;
                    }
                    else
                    {
                        Add(pa, e0, e3);
                        Add(pc, e2, e1);
                        next[e0] = e3;
                        next[e2] = e1;
                    }
                }
                else
                {
                    // With one, three or two adjacent inside corners, the inside part is a single
                    // convex polygon of corners and crossings, fanned from its first vertex, with
                    // exactly one exit and one entry crossing.
                    var poly = new List<int>(5);
                    var exit = -1;
                    var entry = -1;
                    for (var k = 0; k < 4; k++)
                    {
                        if (cornerIn[k])
                            poly.Add(index[corners[k].Item1, corners[k].Item2]);
                        var nextIn = cornerIn[(k + 1) % 4];
                        if (cornerIn[k] != nextIn)
                        {
                            var e = CellEdge(i, j, k);
                            poly.Add(e);
                            if (cornerIn[k]) exit = e;
                            else entry = e;
                        }
                    }
                    for (var k = 1; k < poly.Count - 1; k++)
                        Add(poly[0], poly[k], poly[k + 1]);
                    next[exit] = entry;
                }
            }
        }

        // The contour loops are traced by following next from each unvisited crossing until a
        // vertex repeats or a link is missing; chains shorter than three are dropped.
        var loops = new List<List<int>>();
        var visited = new HashSet<int>();
        foreach (var start in next.Keys)
        {
            if (visited.Contains(start)) continue;
            var loop = new List<int>();
            var current = start;
            while (visited.Add(current))
            {
                loop.Add(current);
                if (!next.TryGetValue(current, out current))
                    break;
            }
            if (loop.Count >= 3)
                loops.Add(loop);
        }

        var holeRings = new List<(InsoleOutline Hole, List<int> Ring)>();
        var outer = new List<int>();
        // Loops are taken largest first. A loop whose mean point lies inside a kept hole becomes
        // that hole's ring, the largest remaining loop becomes the outer ring, and any further
        // loop is not returned.
        foreach (var loop in loops.OrderByDescending(l => l.Count))
        {
            var cx = loop.Average(k => TopPoints[k].X);
            var cy = loop.Average(k => TopPoints[k].Y);
            var hole = holes.FirstOrDefault(h => h.Contains(cx, cy));
            if (hole != null)
                holeRings.Add((hole, loop));
            else if (outer.Count == 0)
                outer = loop;
        }
        return (outer, holeRings);

        int EdgeVertex(int a, int b, int dir)
        {
            var key = (a, b, dir);
            if (edgeCache.TryGetValue(key, out var vertex))
                return vertex;
            var a2 = dir == 0 ? a + 1 : a;
            var b2 = dir == 0 ? b : b + 1;
            // Linear interpolation of the zero crossing: field values 0.6 and -0.3 give t = 0.6 /
            // 0.9 = 2/3 along the edge.
            var t = field[a, b] / (field[a, b] - field[a2, b2]);
            var x = x0 + (a + (a2 - a) * t) * step;
            var y = y0 + (b + (b2 - b) * t) * step;
            vertex = GridPoint(x, y, Math.Max(offset, outline.SignedDistance(x, y)));
            edgeCache[key] = vertex;
            return vertex;
        }

        int CellEdge(int a, int b, int side) => side switch
        {
            0 => EdgeVertex(a, b, 0),
            1 => EdgeVertex(a + 1, b, 1),
            2 => EdgeVertex(a, b + 1, 0),
            _ => EdgeVertex(a, b, 1)
        };
    }

    /// <summary>
    /// Builds the rows of one wall ring as arrays of the same length as the grid ring: the grid
    /// contour, band rows toward the rim, the lower profile, closing rows on the sole, and the sole
    /// copy of the contour. The band parameter c runs from 0 at the contour to bandH at the grid
    /// vertex.
    /// </summary>
    private List<int[]> AddRing(
        InsoleOutline o, Func<double, double, double, double> top, Func<double, double, double, double>? coreTop,
        double bottomZ, List<int> ring, double round, double bandH, double band, double flare)
    {
        var n = ring.Count;
        var levels = new List<double>();
        // Level spacing starts at 0.6 and grows with distance from round, capped at band. Example:
        // round 2, band 1.5, bandH 11.28 give 2, 2.6, 3.41, 4.50, then steps of 1.5 up to 10.50.
        // The conditions in BuildTop keep at least one level.
        for (var c = round; c < bandH - 0.45 * band; c += Math.Min(band, 0.6 + 0.35 * (c - round)))
            levels.Add(c);
        var upper = levels.Select(_ => new int[n]).ToList();
        var lower = Enumerable.Range(0, LowerRows).Select(_ => new int[n]).ToList();
        var closing = Enumerable.Range(0, ClosingRows).Select(_ => new int[n]).ToList();

        var vx = new double[n];
        var vy = new double[n];
        var cosX = new double[n];
        var cosY = new double[n];
        var span = new double[n];
        var bandTop = levels.Select(_ => new double[n]).ToList();
        var bandCore = levels.Select(_ => new double[n]).ToList();
        for (var i = 0; i < n; i++)
        {
            var (x, y, _) = TopPoints[ring[i]];
            // Distance returns the contour point (vx, vy) that the unit direction cos points away
            // from toward the grid vertex; a zero distance leaves the direction zero.
            var d = o.Distance(x, y, out vx[i], out vy[i]);
            cosX[i] = d > 1e-9 ? (x - vx[i]) / d : 0;
            cosY[i] = d > 1e-9 ? (y - vy[i]) / d : 0;
            // span stretches each radial line so c = bandH lands exactly on the grid vertex,
            // whatever its real distance d from the contour.
            span[i] = d / bandH;
            for (var k = 0; k < levels.Count; k++)
            {
                var c = levels[k];
                var px = vx[i] + cosX[i] * c * span[i];
                var py = vy[i] + cosY[i] * c * span[i];
                bandTop[k][i] = top(px, py, c);
                bandCore[k][i] = coreTop is null ? bandTop[k][i] : coreTop(px, py, c);
            }
        }

        // Cerca de la cara superior las cotas se suavizan a lo largo del anillo; hacia
        // el borde de la banda el suavizado se desvanece y la capa interior conserva
        // su separación respecto de la superior.
        var smooth = Math.Max(2, (int)Math.Round(5 / band));
        for (var k = 0; k < levels.Count; k++)
        {
            var smoothed = Smooth(bandTop[k], smooth, 4);
            Smooth(bandCore[k], smooth, 4);
            // fade is 1 at the level c = round and falls toward 0 as levels approach bandH, so the
            // rim-side levels take the smoothed heights and the grid-side levels keep their own.
            var fade = 1 - MeshMath.SmoothStep(round, bandH, levels[k]);
            for (var i = 0; i < n; i++)
            {
                var gap = bandTop[k][i] - bandCore[k][i];
                bandTop[k][i] = MeshMath.Lerp(bandTop[k][i], smoothed[i], fade);
                // The core height is rebuilt from the smoothed outer height minus the unsmoothed
                // gap, so the layer thickness is kept.
                bandCore[k][i] = gap > 1e-9 ? bandTop[k][i] - gap : bandTop[k][i];
            }
        }

        for (var i = 0; i < n; i++)
        {
            var path = new RadialPath { X0 = vx[i], DirX = cosX[i], Span = span[i], Y0 = vy[i], DirY = cosY[i] };
            for (var k = 0; k < levels.Count; k++)
            {
                var (px, py) = PointOnPath(levels[k], ref path);
                upper[k][i] = SidePoint(px, py, bandTop[k][i], bandCore[k][i]);
            }
            var zTop = bandTop[0][i];
            // The height gradient along c between the first two levels, extrapolated back over the
            // distance round, gives the wall height at the contour, kept at least 1.2 above the
            // sole.
            var slope = levels.Count > 1 ? (bandTop[1][i] - zTop) / (levels[1] - levels[0]) : 0;
            var desired = Math.Max(bottomZ + 1.2, zTop - round * slope);
            // Inset of the wall foot on the sole, clamped to at least 0.4 and at most bandH minus
            // 1.5 bands. Example: a height of 8 with slope 0.364 gives 2.91.
            var soleOffset = Math.Clamp((desired - bottomZ) * flare, 0.4, bandH - 1.5 * band);
            (double X, double Y) p1 = (soleOffset, bottomZ);
            (double X, double Y) p0 = (0, desired);
            (double X, double Y) pb = (round, zTop);
            var distPq = Math.Sqrt((p0.X - p1.X) * (p0.X - p1.X) + (p0.Y - p1.Y) * (p0.Y - p1.Y));
            // pf lies on the straight line from p0 to the foot, so a curve from pb with control p0
            // reaches pf with the same direction as that line and the profile has no kink. In the
            // example, distPq = 8.51, fk = 2.3 / 8.51 = 0.27 and pf = (0.79, 5.84).
            var fk = Math.Min(round * 1.15, distPq * 0.55) / Math.Max(1e-9, distPq);
            (double X, double Y) pf = (p0.X + (p1.X - p0.X) * fk, p0.Y + (p1.Y - p0.Y) * fk);
            var zCore = bandCore[0][i];
            if (coreTop is not null && zTop - zCore > 1e-6)
            {
                // Con capa interior, el perfil se corta a la altura del núcleo: la parte
                // superior lleva la cota exterior y la del núcleo por separado.
                var (tangentPath, normalPath) = SplitPath(TangentPath(pb, p0, pf, p1), zCore);
                // The outer end of the cut part is where the profile crosses the core height; the
                // core rows run flat from round to that point at height zCore.
                var outer = tangentPath[^1];
                for (var level = 0; level < LowerRows; level++)
                {
                    (double X, double Y) common, core;
                    if (level < CurveRows)
                    {
                        // The first CurveRows rows split the part above the cut by arc length at
                        // 1/8 through 8/8.
                        common = PointAt(tangentPath, (level + 1.0) / CurveRows);
                        var p = (level + 1.0) / CurveRows;
                        core = (round + (outer.X - round) * p, zCore);
                    }
                    else
                    {
                        // Below the cut, the outer and core points coincide, at 1/5 through 5/5 of
                        // the remaining profile.
                        common = core = PointAt(normalPath, (level - CurveRows + 1.0) / (LowerRows - CurveRows));
                    }
                    var (cx, cy) = PointOnPath(common.X, ref path);
                    var (kx, ky) = PointOnPath(core.X, ref path);
                    lower[level][i] = SidePoint(cx, cy, common.Y, core.Y, kx, ky);
                }
                for (var level = 0; level < ClosingRows; level++)
                {
                    // The closing rows lie on the sole at 1/4, 1/2 and 3/4 of the way from the
                    // foot toward c = bandH; the sole copy of the grid vertex closes the ring at c
                    // = bandH.
                    var (kx, ky) = PointOnPath(soleOffset + (bandH - soleOffset) * (level + 1.0) / 4, ref path);
                    closing[level][i] = SidePoint(kx, ky, bottomZ);
                }
            }
            else
            {
                for (var level = 0; level < LowerRows; level++)
                {
                    (double X, double Y) pt;
                    // Without a core, ten rows follow the curve at p = 0.1 to 1.0, ending on pf,
                    // and three follow the straight line to the foot.
                    var split = 10;
                    if (level < split)
                    {
                        var p = (level + 1.0) / split;
                        var a = (1 - p) * (1 - p); var b = 2 * (1 - p) * p; var d = p * p;
                        pt = (a * pb.X + b * p0.X + d * pf.X, a * pb.Y + b * p0.Y + d * pf.Y);
                    }
                    else
                    {
                        var p = (level - split + 1.0) / (LowerRows - split);
                        pt = (pf.X + (p1.X - pf.X) * p, pf.Y + (p1.Y - pf.Y) * p);
                    }
                    var (qx, qy) = PointOnPath(pt.X, ref path);
                    lower[level][i] = SidePoint(qx, qy, pt.Y);
                }
                for (var level = 0; level < ClosingRows; level++)
                {
                    var (kx, ky) = PointOnPath(soleOffset + (bandH - soleOffset) * (level + 1.0) / 4, ref path);
                    closing[level][i] = SidePoint(kx, ky, bottomZ);
                }
            }
        }

        // Filas del anillo de arriba hacia abajo: contorno de la grilla, bandas superiores,
        // perfil inferior, cierre hasta la suela y la copia del contorno en la suela.
        var outerRing = new List<int[]> { ring.ToArray() };
        // The band rows are added from the grid side toward the rim, so consecutive rows are
        // neighbours along the wall.
        for (var k = upper.Count - 1; k >= 0; k--) outerRing.Add(upper[k]);
        outerRing.AddRange(lower);
        outerRing.AddRange(closing);
        // Only the first and last rows hold grid indices; every other row holds side indices, and
        // BuildManifold maps each kind separately.
        outerRing.Add(ring.Select(i => i + SoleIndexOffset).ToArray());
        return outerRing;
    }

    /// <summary>
    /// Samples a quadratic curve from start with the given control point to joint in 48 steps, then
    /// the line from joint to end in 24 more, giving 73 points.
    /// </summary>
    private static List<(double X, double Y)> TangentPath(
        (double X, double Y) start, (double X, double Y) control, (double X, double Y) joint, (double X, double Y) end)
    {
        var path = new List<(double X, double Y)>();
        for (var s = 0; s <= 48; s++)
        {
            var p = s / 48.0;
            var a = (1 - p) * (1 - p); var b = 2 * (1 - p) * p; var d = p * p;
            path.Add((a * start.X + b * control.X + d * joint.X, a * start.Y + b * control.Y + d * joint.Y));
        }
        for (var s = 1; s <= 24; s++)
        {
            var p = s / 24.0;
            path.Add((joint.X + (end.X - joint.X) * p, joint.Y + (end.Y - joint.Y) * p));
        }
        return path;
    }

    /// <summary>
    /// Cuts the profile at the first segment whose end is at or below cutY and repeats the
    /// interpolated point at the end of the head and the start of the tail. If no point is that
    /// low, the tail is the last point twice.
    /// </summary>
    private static (List<(double X, double Y)> Head, List<(double X, double Y)> Tail) SplitPath(
        List<(double X, double Y)> profile, double cutY)
    {
        for (var i = 1; i < profile.Count; i++)
        {
            var a = profile[i - 1];
            var b = profile[i];
            if (b.Y > cutY) continue;
            var p = a.Y - b.Y > 1e-12 ? (a.Y - cutY) / (a.Y - b.Y) : 1.0;
            (double X, double Y) split = (a.X + (b.X - a.X) * p, cutY);
            var head = profile.Take(i).ToList();
            head.Add(split);
            var tail = new List<(double X, double Y)> { split };
            tail.AddRange(profile.Skip(i));
            return (head, tail);
        }
        var last = profile[^1];
        return (profile, new List<(double X, double Y)> { last, last });
    }

    private static (double X, double Y) PointAt(List<(double X, double Y)> path, double p)
    {
        var length = 0.0;
        for (var i = 1; i < path.Count; i++)
            length += Math.Sqrt(Math.Pow(path[i].X - path[i - 1].X, 2) + Math.Pow(path[i].Y - path[i - 1].Y, 2));
        // Returns the point at fraction p of the total polyline length; p of 1 or more, or a zero
        // length, gives the last point, and p of 0 gives the first.
        if (length < 1e-12 || p >= 1) return path[^1];
        var target = p * length;
        var walked = 0.0;
        for (var i = 1; i < path.Count; i++)
        {
            var segment = Math.Sqrt(Math.Pow(path[i].X - path[i - 1].X, 2) + Math.Pow(path[i].Y - path[i - 1].Y, 2));
            if (walked + segment >= target)
            {
                var q = segment > 1e-12 ? (target - walked) / segment : 0.0;
                return (path[i - 1].X + (path[i].X - path[i - 1].X) * q,
                    path[i - 1].Y + (path[i].Y - path[i - 1].Y) * q);
            }
            walked += segment;
        }
        return path[^1];
    }

    /// <summary>
    /// Circular moving average over an array treated as a closed ring. The input is not changed,
    /// and the two buffers swap after each pass, so work holds the latest pass when the loop ends.
    /// </summary>
    private static double[] Smooth(double[] values, int radius, int passes)
    {
        var length = values.Length;
        var work = (double[])values.Clone();
        var result = new double[length];
        for (var pass = 0; pass < passes; pass++)
        {
            for (var i = 0; i < length; i++)
            {
                double sum = 0;
                for (var k = -radius; k <= radius; k++)
                    sum += work[((i + k) % length + length) % length];
                result[i] = sum / (2 * radius + 1);
            }
            (work, result) = (result, work);
        }
        return work;
    }

    /// <summary>
    /// Vertex layout: grid points with top heights, then their sole copies at the same x and y,
    /// then all side vertices. Mesh indices are therefore grid index, grid index plus Count, and
    /// side index plus 2 * Count.
    /// </summary>
    private Mesh3D BuildManifold(InsoleSurfaceModel surface, Func<double, double, double, double> top, List<double> sideZ)
    {
        var rings = TopHoleRings;
        var map = new SoleVertexMap { Count = TopPoints.Count };
        var result = new Mesh3D();
        var bottomZ = surface.BottomZ;

        // Vértices: la grilla superior, su copia plana en la suela y luego los de la pared.
        for (var i = 0; i < map.Count; i++)
            result.Vertices.Add(new Point3D(TopPoints[i].X, TopPoints[i].Y, top(TopPoints[i].X, TopPoints[i].Y, TopPoints[i].EdgeDistance)));
        for (var i = 0; i < map.Count; i++)
            result.Vertices.Add(new Point3D(TopPoints[i].X, TopPoints[i].Y, bottomZ));
        map.SideOffset = result.Vertices.Count;
        // The check is by reference: only the SideCoreZ list itself selects the core side
        // positions.
        var coreSide = ReferenceEquals(sideZ, SideCoreZ);
        for (var i = 0; i < SidePos.Count; i++)
        {
            var p = coreSide ? SideCorePos[i] : SidePos[i];
            result.Vertices.Add(new Point3D(p.X, p.Y, sideZ[i]));
        }

        // Cada triángulo de la grilla se usa arriba y, invertido, en la suela.
        for (var t = 0; t < TopIdx.Count; t += 3)
        {
            result.TriangleIndices.AddRange(new[] { TopIdx[t], TopIdx[t + 1], TopIdx[t + 2] });
            // The sole copy uses the reversed order, so it faces the opposite way from the top.
            result.TriangleIndices.AddRange(new[] { TopIdx[t] + map.Count, TopIdx[t + 2] + map.Count, TopIdx[t + 1] + map.Count });
        }

        // Pared lateral entre filas consecutivas de cada anillo.
        foreach (var loop in rings)
        {
            // Each ring yields one band of quads per pair of consecutive rows, and each row closes
            // on itself through (i + 1) % n.
            var rowCount = loop.Count - 1;
            var n = loop[0].Length;
            for (var k = 0; k < rowCount; k++)
            {
                var a = loop[k];
                var b = loop[k + 1];
                // Only the first and last rows contain grid indices; all other rows are mapped
                // through SideOffset.
                var upper = k == 0;
                var touchesBottom = k + 1 == rowCount;
                for (var i = 0; i < n; i++)
                {
                    var j = (i + 1) % n;
                    var a0 = SoleVertex(a[i], upper, ref map);
                    var a1 = SoleVertex(a[j], upper, ref map);
                    var b0 = SoleVertex(b[i], touchesBottom, ref map);
                    var b1 = SoleVertex(b[j], touchesBottom, ref map);
                    result.TriangleIndices.AddRange(new[] { b0, b1, a1 });
                    result.TriangleIndices.AddRange(new[] { b0, a1, a0 });
                }
            }
        }

        result.RecalculateBounds();
        result.RecalculateNormals();
        return result;
    }

    /// <summary>
    /// Appends a grid point and returns its index, which also serves as its top vertex index in
    /// BuildManifold.
    /// </summary>
    private int GridPoint(double x, double y, double edgeDistance)
    {
        TopPoints.Add((x, y, edgeDistance));
        return TopPoints.Count - 1;
    }

    /// <summary>
    /// Without a core layer, the core position and height equal the outer ones.
    /// </summary>
    private int SidePoint(double x, double y, double z) => SidePoint(x, y, z, z, x, y);

    private int SidePoint(double x, double y, double z, double coreZ) => SidePoint(x, y, z, coreZ, x, y);

    private int SidePoint(double x, double y, double z, double coreZ, double coreX, double coreY)
    {
        SidePos.Add(new Point3D(x, y, z));
        SideCorePos.Add(new Point3D(coreX, coreY, coreZ));
        SideCoreZ.Add(coreZ);
        return SidePos.Count - 1;
    }

    private void Add(int a, int b, int c)
    {
        // Triangles with a grid node outside the field (index -1) or with two equal corners are
        // skipped.
        if (a < 0 || b < 0 || c < 0 || a == b || b == c || a == c)
            return;
        TopIdx.Add(a);
        TopIdx.Add(b);
        TopIdx.Add(c);
    }

    /// <summary>
    /// Copies an outer vertex into the result the first time it is used and returns its new index
    /// afterwards.
    /// </summary>
    private static int OuterVertex(int index, ref SubtractState s)
    {
        if (s.OuterMap[index] < 0)
        {
            s.OuterMap[index] = s.Result.Vertices.Count;
            s.Result.Vertices.Add(s.Outer.Vertices[index]);
        }
        return s.OuterMap[index];
    }

    /// <summary>
    /// An unmoved vertex reuses the outer copy, so the two faces share their seam vertices.
    /// </summary>
    private static int ContainedVertex(int index, ref SubtractState s)
    {
        if (!s.Grown[index])
            return OuterVertex(index, ref s);
        if (s.ContainedMap[index] < 0)
        {
            s.ContainedMap[index] = s.Result.Vertices.Count;
            s.Result.Vertices.Add(s.Contained.Vertices[index]);
        }
        return s.ContainedMap[index];
    }

    /// <summary>
    /// Maps the band parameter c to a point on the radial line: c = 0 at the contour point, c =
    /// bandH at the grid vertex.
    /// </summary>
    private static (double X, double Y) PointOnPath(double c, ref RadialPath p)
        => (p.X0 + p.DirX * c * p.Span, p.Y0 + p.DirY * c * p.Span);

    /// <summary>
    /// Indices below SoleIndexOffset are top vertices; marked indices become their sole copies.
    /// </summary>
    private static int SoleVertex(int index, ref SoleVertexMap m)
        => index < SoleIndexOffset ? index : index - SoleIndexOffset + m.Count;

    private static int SoleVertex(int index, bool grid, ref SoleVertexMap m)
        => grid ? SoleVertex(index, ref m) : index + m.SideOffset;

    private struct RadialPath
    {
        public double X0;
        public double DirX;
        public double Span;
        public double Y0;
        public double DirY;
    }

    /// <summary>
    /// Count is the number of grid points, where the sole copies begin; SideOffset is where the
    /// side vertices begin.
    /// </summary>
    private struct SoleVertexMap
    {
        public int Count;
        public int SideOffset;
    }

    /// <summary>
    /// Shared state of SubtractContainedGeometry, passed by reference to the vertex helpers so
    /// every call fills the same maps and result mesh.
    /// </summary>
    private struct SubtractState
    {
        public int[] OuterMap;
        public Mesh3D Result;
        public Mesh3D Outer;
        public bool[] Grown;
        public int[] ContainedMap;
        public Mesh3D Contained;
    }
}
