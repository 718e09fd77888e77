/*
 * Puts a scanned foot mesh into a fixed frame: the longest extent on X, the width on Y, the floor
 * at Z = 0 and the XY centre at the origin. It also picks a left or right side and removes loose
 * pieces. Orient copies and rescales the input, then keeps the best-scoring connected part as a
 * foot-only mesh. It then applies each axis swap, rotation and translation to both the full copy
 * and the foot-only mesh, so the two stay aligned. All decisions are taken from the foot-only
 * mesh. Every transform helper rewrites vertices in place and recalculates bounds, so the next
 * step can read fresh Bounds.
 */
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Domain.ValueObjects;

namespace NorroNia.Engine3D.Processing;

/// <summary>
/// Has no instance state; every pipeline step acts on the meshes it is passed.
/// </summary>
public sealed class FootOrientationService
{
    public OrientationResult Orient(Mesh3D rawMesh, FootSide hint)
    {
        // Works on a clone because the scaling and transform helpers below rewrite vertex lists in
        // place; the caller's mesh is left unchanged.
        var baseMesh = rawMesh.Clone();
        baseMesh.RecalculateBounds();
        baseMesh = ScaleMillimetersIfNeeded(baseMesh);

        // RemoveIslands returns a separate instance, so baseMesh keeps the stray parts while
        // footOnly holds only the chosen component.
        var footOnly = RemoveIslands(baseMesh);
        // The 8%–92% percentile box ignores thin spikes, so the axis ranking below reflects the
        // main body of the foot.
        var bounds = RobustBounds(footOnly, 0.08d, 0.92d);

        var sizes = new[] { bounds.SizeX, bounds.SizeY, bounds.SizeZ };
        int longestAxis = 0;
        int shortestAxis = 0;
        for (int i = 1; i < 3; i++)
        {
            if (sizes[i] > sizes[longestAxis]) longestAxis = i;
            if (sizes[i] < sizes[shortestAxis]) shortestAxis = i;
        }

        // The three axis indices sum to 0+1+2 = 3, so the remaining one is 3 minus the other two.
        int middleAxis = 3 - longestAxis - shortestAxis;
        // A flat print is much thinner than it is long; for example, sizes 260, 100 and 60 give 60
        // < 0.45 × 260 = 117, so this is true.
        bool expectedPlantarPrint = sizes[shortestAxis] < sizes[longestAxis] * 0.45d;
        // The pairs (0,1), (1,2) and (2,0) are the cyclic orderings, and their axis mappings are
        // rotations. Any other pairing, such as longest = Y and middle = X, swaps two axes and
        // mirrors the mesh. Negating Y afterwards turns that into a proper rotation.
        bool mirroredAxes =
            (longestAxis != 0 || middleAxis != 1) &&
            (longestAxis != 1 || middleAxis != 2) &&
            (longestAxis != 2 || middleAxis != 0);

        // Both meshes get the same permutation so that vertex positions decided on footOnly still
        // apply to baseMesh.
        MapAxes(baseMesh, longestAxis, middleAxis, shortestAxis);
        MapAxes(footOnly, longestAxis, middleAxis, shortestAxis);

        if (mirroredAxes)
        {
            ApplyRotation(baseMesh, static p => new Point3D(p.X, -p.Y, p.Z));
            ApplyRotation(footOnly, static p => new Point3D(p.X, -p.Y, p.Z));
        }

        // Aligns the main XY direction with X. That direction has no sign, so the heel may still
        // face either way; the checks below settle it.
        ApplyRigidRegistration(baseMesh, footOnly);
        ApplySymmetryDescent(baseMesh, footOnly);

        // A 180° turn about Z (negate X and Y) swaps heel and toe ends without mirroring.
        // Re-centring afterwards keeps the floor at Z = 0.
        if (IsProbablyHeelLow(footOnly))
        {
            ApplyRotation(baseMesh, static p => new Point3D(-p.X, -p.Y, p.Z));
            ApplyRotation(footOnly, static p => new Point3D(-p.X, -p.Y, p.Z));
            ApplySymmetryDescent(baseMesh, footOnly);
        }

        // A thin print is judged by which Z extreme holds more vertices, a thicker scan by the
        // spread of Z in each half. A positive result turns the foot over by 180° about X.
        if (expectedPlantarPrint ? HasMoreMassNearTop(footOnly) : IsProbablyHeelLowByBellyDirection(footOnly))
        {
            ApplyRotation(baseMesh, static p => new Point3D(p.X, -p.Y, -p.Z));
            ApplyRotation(footOnly, static p => new Point3D(p.X, -p.Y, -p.Z));
            ApplySymmetryDescent(baseMesh, footOnly);
        }

        // The floor tilt is removed only after the foot is right side up, because the plane fit
        // uses the lowest point in each cell.
        FitFootCrossSection(baseMesh, footOnly);
        ApplySymmetryDescent(baseMesh, footOnly);

        // An explicit hint skips detection entirely; only Auto runs the geometric side test.
        var side = hint == FootSide.Auto ? DetectSide(footOnly, expectedPlantarPrint) : hint;
        // Normals are rebuilt once at the end because every earlier step moved vertices without
        // touching normals.
        baseMesh.RecalculateNormals();
        footOnly.RecalculateNormals();

        return new OrientationResult
        {
            OrientedMesh = baseMesh,
            FootOnlyMesh = footOnly,
            DetectedSide = side,
            IsPlantarPrint = expectedPlantarPrint
        };
    }

    /// <summary>
    /// Returns only the kept foot component, with bounds and normals refreshed. No translation or
    /// rotation is applied.
    /// </summary>
    public Mesh3D ExtractFootOnly(Mesh3D canonicalMesh)
    {
        var footMesh = RemoveIslands(canonicalMesh.Clone());
        footMesh.RecalculateBounds();
        footMesh.RecalculateNormals();
        return footMesh;
    }

    /// <summary>
    /// Same as ExtractFootOnly but also re-centres the result. XY is centred on the 3%–97%
    /// percentile box, and the lowest vertex is moved to Z = 0. That Z uses the true minimum, not a
    /// percentile.
    /// </summary>
    public Mesh3D ExtractFootOnlyFromCanonical(Mesh3D canonicalMesh)
    {
        var footMesh = RemoveIslands(canonicalMesh.Clone());
        footMesh.RecalculateBounds();
        var bounds = RobustBounds(footMesh, 0.03d, 0.97d);
        // The arguments are evaluated before Translate runs, so Bounds.Min.Z is still the pre-move
        // value from the RecalculateBounds call above.
        Translate(
            footMesh,
            -(bounds.Min.X + bounds.Max.X) * 0.5d,
            -(bounds.Min.Y + bounds.Max.Y) * 0.5d,
            -footMesh.Bounds.Min.Z);
        footMesh.RecalculateNormals();
        return footMesh;
    }

    /// <summary>
    /// Keeps the single connected part that scores most like a foot, then trims far outliers from
    /// it. Connectivity runs on welded vertices, so seams of duplicated vertices do not split one
    /// surface into several parts.
    /// </summary>
    private static Mesh3D RemoveIslands(Mesh3D mesh)
    {
        // Meshes with fewer than one triangle or three vertices are returned as a copy without any
        // analysis.
        if (mesh.TriangleIndices.Count < 3 || mesh.Vertices.Count < 3)
            return mesh.Clone();

        const double weldEpsilon = 0.08d;
        var buckets = new Dictionary<(long X, long Y, long Z), int>(mesh.Vertices.Count);
        var weldedIndex = new int[mesh.Vertices.Count];
        var uniqueVertices = new List<Point3D>();

        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            // Welding rounds each coordinate to a 0.08 grid, so only points in the same cell
            // merge. For example, X = 0.039 and X = 0.041 round to cells 0 and 1 and stay
            // separate.
            var key = (
                (long)Math.Round(point.X / weldEpsilon),
                (long)Math.Round(point.Y / weldEpsilon),
                (long)Math.Round(point.Z / weldEpsilon));

            if (!buckets.TryGetValue(key, out var index))
            {
                index = uniqueVertices.Count;
                buckets.Add(key, index);
                uniqueVertices.Add(point);
            }

            weldedIndex[i] = index;
        }

        int vertexCount = uniqueVertices.Count;
        var adjacency = new List<int>[vertexCount];
        for (int i = 0; i < vertexCount; i++)
            adjacency[i] = new List<int>(6);

        for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
        {
            int a0 = mesh.TriangleIndices[i];
            int b0 = mesh.TriangleIndices[i + 1];
            int c0 = mesh.TriangleIndices[i + 2];
            // Triangles with out-of-range indices are skipped rather than raising an exception.
            if (a0 < 0 || b0 < 0 || c0 < 0 ||
                a0 >= mesh.Vertices.Count || b0 >= mesh.Vertices.Count || c0 >= mesh.Vertices.Count)
                continue;

            int a = weldedIndex[a0];
            int b = weldedIndex[b0];
            int c = weldedIndex[c0];
            // Triangles collapsed by welding add no edges; duplicate neighbour entries are
            // harmless because the BFS checks the visited flags.
            if (a == b || b == c || a == c)
                continue;

            adjacency[a].Add(b);
            adjacency[a].Add(c);
            adjacency[b].Add(a);
            adjacency[b].Add(c);
            adjacency[c].Add(a);
            adjacency[c].Add(b);
        }

        var visited = new bool[vertexCount];
        var bestScore = double.NegativeInfinity;
        var bestComponent = new bool[vertexCount];
        // Small parts are ignored. With 30,000 welded vertices the limit is max(120, 300) = 300.
        int minimumComponentSize = Math.Max(120, vertexCount / 100);

        for (int start = 0; start < vertexCount; start++)
        {
            // Vertices with no surviving triangle are never a component start, so isolated points
            // cannot win.
            if (visited[start] || adjacency[start].Count == 0)
                continue;

            var component = new List<int>();
            var queue = new Queue<int>();
            visited[start] = true;
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                component.Add(current);
                foreach (var next in adjacency[current])
                {
                    if (visited[next])
                        continue;
                    visited[next] = true;
                    queue.Enqueue(next);
                }
            }

            if (component.Count < minimumComponentSize)
                continue;

            var componentBounds = Bounds3D.FromPoints(
                component.Select(i => uniqueVertices[i]));
            var sizes = (new[] { componentBounds.SizeX, componentBounds.SizeY, componentBounds.SizeZ })
                .OrderByDescending(static x => x)
                .ToArray();
            double length = sizes[0];
            double width = sizes[1];
            double height = sizes[2];
            // Prefers parts roughly 2.25 times as long as they are wide. Example: a 250 × 95 × 70
            // part gives 250/95/2.25 ≈ 1.17, with no penalty. At 5,000 vertices the score is 750 +
            // 23,750 × 1.17 ≈ 28,530.
            double footPlausibility = Math.Clamp(length / Math.Max(0.000001d, width) / 2.25d, 0.25d, 1.8d);
            double footLengthPenalty = length < 110d || width < 35d ? 0.25d : 1d;
            double extremityPenalty = height > length * 0.65d ? 0.35d : 1d;
            double score = component.Count * 0.15d + length * width * footPlausibility * footLengthPenalty * extremityPenalty;

            // Ties keep the earlier component, since only a strictly higher score replaces it.
            if (score <= bestScore)
                continue;

            Array.Clear(bestComponent);
            foreach (int index in component)
                bestComponent[index] = true;
            bestScore = score;
        }

        // When no part is large enough, only the outlier trim is applied, to a copy of the whole
        // mesh.
        if (!bestComponent.Any(static x => x))
            return TrimOutliers(mesh.Clone());

        var keptOriginals = new bool[mesh.Vertices.Count];
        // Maps the welded-vertex choice back to original indices, so every duplicate of a kept
        // vertex is kept too.
        for (int i = 0; i < keptOriginals.Length; i++)
            keptOriginals[i] = bestComponent[weldedIndex[i]];

        return TrimOutliers(RebuildWithKeptVertices(mesh, keptOriginals));
    }

    /// <summary>
    /// Drops vertices outside a 2%–98% percentile box widened by 18 units on each axis. Meshes
    /// under 100 vertices are returned as the same instance.
    /// </summary>
    private static Mesh3D TrimOutliers(Mesh3D mesh)
    {
        if (mesh.Vertices.Count < 100 || mesh.TriangleIndices.Count < 3)
            return mesh;

        var bounds = RobustBounds(mesh, 0.02d, 0.98d, 18d);
        var keep = new bool[mesh.Vertices.Count];
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            keep[i] = point.X >= bounds.Min.X && point.X <= bounds.Max.X &&
                      point.Y >= bounds.Min.Y && point.Y <= bounds.Max.Y &&
                      point.Z >= bounds.Min.Z && point.Z <= bounds.Max.Z;
        }

        var rebuilt = RebuildWithKeptVertices(mesh, keep);
        // The trim is discarded unless more than 35% of the vertices survive. For 1,000 vertices,
        // the trim takes effect only if at least 351 remain.
        return rebuilt.Vertices.Count > mesh.Vertices.Count * 0.35d ? rebuilt : mesh;
    }

    /// <summary>
    /// Compacts the kept vertices in their original order and rewrites triangle indices through
    /// remap. Any triangle with a dropped or out-of-range corner is left out.
    /// </summary>
    private static Mesh3D RebuildWithKeptVertices(Mesh3D mesh, bool[] keep)
    {
        var remap = new int[mesh.Vertices.Count];
        Array.Fill(remap, -1);
        var vertices = new List<Point3D>();

        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            if (!keep[i])
                continue;
            remap[i] = vertices.Count;
            vertices.Add(mesh.Vertices[i]);
        }

        var triangles = new List<int>();
        for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
        {
            int a = mesh.TriangleIndices[i];
            int b = mesh.TriangleIndices[i + 1];
            int c = mesh.TriangleIndices[i + 2];
            if (a < 0 || b < 0 || c < 0 || a >= keep.Length || b >= keep.Length || c >= keep.Length)
                continue;
            if (!keep[a] || !keep[b] || !keep[c])
                continue;

            triangles.Add(remap[a]);
            triangles.Add(remap[b]);
            triangles.Add(remap[c]);
        }

        return new Mesh3D(vertices, triangles);
    }

    /// <summary>
    /// Looks at the far-X end of the foot and compares the +Y and −Y sides. Each side is scored by
    /// its vertex count plus twice its largest |Y|, and ties favour the +Y side.
    /// </summary>
    private static bool IsProbablyHeelHigh(Mesh3D footMesh)
    {
        var bounds = footMesh.Bounds;
        double xThreshold = bounds.Min.X + bounds.SizeX * 0.92d;
        int minorCount = 0;
        int majorCount = 0;
        double minorMaxHeight = 0d;
        double majorMaxHeight = 0d;

        foreach (var point in footMesh.Vertices)
        {
            if (point.X < xThreshold)
                continue;

            if (point.Y >= 0d)
            {
                majorCount++;
                majorMaxHeight = Math.Max(majorMaxHeight, point.Y);
            }
            else
            {
                minorCount++;
                minorMaxHeight = Math.Max(minorMaxHeight, -point.Y);
            }
        }

        // When fewer than 30 vertices lie in the last 8% of length, the slice is widened to the
        // last 15% and both tallies are rebuilt from zero.
        if (minorCount + majorCount < 30)
        {
            xThreshold = bounds.Min.X + bounds.SizeX * 0.85d;
            minorCount = 0;
            majorCount = 0;
            minorMaxHeight = 0d;
            majorMaxHeight = 0d;

            foreach (var point in footMesh.Vertices)
            {
                if (point.X < xThreshold)
                    continue;

                if (point.Y >= 0d)
                {
                    majorCount++;
                    majorMaxHeight = Math.Max(majorMaxHeight, point.Y);
                }
                else
                {
                    minorCount++;
                    minorMaxHeight = Math.Max(minorMaxHeight, -point.Y);
                }
            }
        }

        // An empty slice gives true, the +Y result.
        if (minorCount == 0 && majorCount == 0)
            return true;
        double majorScore = majorCount + majorMaxHeight * 2d;
        double minorScore = minorCount + minorMaxHeight * 2d;
        return majorScore >= minorScore;
    }

    /// <summary>
    /// Guesses the unit from the largest extent and rescales in place toward millimetres. For
    /// example, 0.27 (metres) becomes 270 and 27 (centimetres) becomes 270. A size of 6,000 is
    /// taken as tenths of a millimetre and becomes 600.
    /// </summary>
    private static Mesh3D ScaleMillimetersIfNeeded(Mesh3D mesh)
    {
        double maxSize = Math.Max(mesh.Bounds.SizeX, Math.Max(mesh.Bounds.SizeY, mesh.Bounds.SizeZ));
        double scale = 1d;
        if (maxSize < 5d)
            scale = 1000d;
        else if (maxSize < 50d)
            scale = 10d;
        else if (maxSize > 5000d)
            scale = 0.1d;

        // Sizes from 50 to 5,000 are left as they are, and the same instance is returned either
        // way.
        if (Math.Abs(scale - 1d) < 1e-6)
            return mesh;

        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            mesh.Vertices[i] = new Point3D(point.X * scale, point.Y * scale, point.Z * scale);
        }

        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Any index other than 0 or 1 reads Z.
    /// </summary>
    private static double GetAxis(Point3D point, int axis) => axis switch
    {
        0 => point.X,
        1 => point.Y,
        _ => point.Z
    };

    /// <summary>
    /// Reorders coordinates only; triangle indices are untouched.
    /// </summary>
    private static void MapAxes(Mesh3D mesh, int longestAxis, int middleAxis, int shortestAxis)
    {
        var mapped = new List<Point3D>(mesh.Vertices.Count);
        foreach (var point in mesh.Vertices)
        {
            mapped.Add(new Point3D(
                GetAxis(point, longestAxis),
                GetAxis(point, middleAxis),
                GetAxis(point, shortestAxis)));
        }

        mesh.Vertices.Clear();
        mesh.Vertices.AddRange(mapped);
        mesh.RecalculateBounds();
    }

    private static void Translate(Mesh3D mesh, double dx, double dy, double dz)
    {
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            mesh.Vertices[i] = new Point3D(point.X + dx, point.Y + dy, point.Z + dz);
        }

        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Centres XY on the 3%–97% percentile box of the foot, then lifts the estimated floor to Z =
    /// 0. Both meshes get the same offset.
    /// </summary>
    private static void ApplySymmetryDescent(Mesh3D mesh, Mesh3D footMesh)
    {
        footMesh.RecalculateBounds();
        var footBounds = RobustBounds(footMesh, 0.03d, 0.97d);
        var centerXY = new Point3D(
            (footBounds.Min.X + footBounds.Max.X) * 0.5d,
            (footBounds.Min.Y + footBounds.Max.Y) * 0.5d,
            0d);

        var translation = new Vector3D(
            -centerXY.X,
            -centerXY.Y,
            -EstimateLocalPlantarFloor(footMesh));

        Translate(mesh, translation.X, translation.Y, translation.Z);
        Translate(footMesh, translation.X, translation.Y, translation.Z);
    }

    /// <summary>
    /// Uses the 2nd percentile of the per-cell lowest points rather than the absolute minimum, so a
    /// few stray low points do not set the floor. With 500 cells the index is 0.02 × 499 = 9.98,
    /// which blends sorted values 9 and 10.
    /// </summary>
    private static double EstimateLocalPlantarFloor(Mesh3D footMesh)
    {
        const double cellSize = 2d;
        var points = DownsampleByXY(footMesh, cellSize);
        // Under 20 cells is too sparse for a percentile, so the plain minimum Z is used.
        if (points.Count < 20)
            return footMesh.Bounds.Min.Z;

        return Percentile(points.Select(static p => p.Z).OrderBy(static z => z).ToArray(), 0.02d);
    }

    /// <summary>
    /// Keeps the lowest-Z vertex in each square XY cell, which gives a rough sample of the
    /// underside. Floor makes negative coordinates land in their own cells.
    /// </summary>
    private static List<Point3D> DownsampleByXY(Mesh3D mesh, double cellSize)
    {
        var buckets = new Dictionary<(int X, int Y), Point3D>();
        foreach (var point in mesh.Vertices)
        {
            var key = ((int)Math.Floor(point.X / cellSize), (int)Math.Floor(point.Y / cellSize));
            if (!buckets.TryGetValue(key, out var existing) || point.Z < existing.Z)
                buckets[key] = point;
        }

        return buckets.Values.ToList();
    }

    /// <summary>
    /// Finds the main direction of the underside samples in XY from their covariance and rotates
    /// about Z to align it with +X.
    /// </summary>
    private static void ApplyRigidRegistration(Mesh3D mesh, Mesh3D footMesh)
    {
        var points = DownsampleByXY(footMesh, 2d);
        if (points.Count < 20)
            return;

        double meanX = points.Average(static p => p.X);
        double meanY = points.Average(static p => p.Y);
        double sumXX = 0d;
        double sumYY = 0d;
        double sumXY = 0d;

        foreach (var point in points)
        {
            double x = point.X - meanX;
            double y = point.Y - meanY;
            sumXX += x * x;
            sumYY += y * y;
            sumXY += x * y;
        }

        // This is the angle of the covariance's major axis. Points along y = x give Sxx = Syy and
        // Sxy > 0, so θ = ½·atan2(+, 0) = 45°, and the rotation is −45°.
        double theta = 0.5d * Math.Atan2(2d * sumXY, sumXX - sumYY);
        if (Math.Abs(theta) < 1e-4)
            return;

        double c = Math.Cos(-theta);
        double s = Math.Sin(-theta);
        // The rotation is about the origin, not the sample mean; the next symmetry descent
        // re-centres both meshes.
        ApplyRotation(mesh, p => new Point3D(p.X * c - p.Y * s, p.X * s + p.Y * c, p.Z));
        ApplyRotation(footMesh, p => new Point3D(p.X * c - p.Y * s, p.X * s + p.Y * c, p.Z));
    }

    /// <summary>
    /// Removes any remaining floor tilt. A plane is fitted to the underside samples, refitted up to
    /// ten times on the lowest 30% of them, and the rotation takes its normal onto +Z.
    /// </summary>
    private static void FitFootCrossSection(Mesh3D mesh, Mesh3D footMesh)
    {
        var points = DownsampleByXY(footMesh, 2d);
        if (points.Count < 40)
            return;

        var current = points;
        double intercept = 0d;
        double slopeX = 0d;
        double slopeY = 0d;
        for (int iteration = 0; iteration < 10; iteration++)
        {
            // A failed fit in any round leaves the mesh untouched, even if an earlier round
            // succeeded.
            if (!FitPlane(current, out intercept, out slopeX, out slopeY))
                return;

            double a = intercept;
            double b = slopeX;
            double c = slopeY;
            // Residuals are taken over all samples, not only the current subset, so a point
            // dropped in one round can return in the next.
            double[] heights = points.Select(p => p.Z - (a + b * p.X + c * p.Y)).OrderBy(static h => h).ToArray();
            double threshold = Percentile(heights, 0.30d);

            var nextPoints = points
                .Where(p => p.Z - (a + b * p.X + c * p.Y) <= threshold)
                .ToList();
            // Stops when the next subset would have fewer than 20 points; the slopes from the last
            // successful fit are used.
            if (nextPoints.Count < 20)
                break;
            current = nextPoints;
        }

        // Tilt angle of the plane, from its gradient. The fit is skipped when the tilt is almost
        // zero or above 20°, so a larger slope is left alone.
        double magnitude = Math.Atan(Math.Sqrt(slopeX * slopeX + slopeY * slopeY));
        if (magnitude < 1e-4 || magnitude > 20d * Math.PI / 180d)
            return;

        var fittedNormal = new Vector3D(-slopeX, -slopeY, 1d);
        fittedNormal.Normalize();
        var target = new Vector3D(0d, 0d, 1d);
        // The cross product has length sin θ and the dot product equals cos θ, both between the
        // unit normal and +Z. The axis is normalised only after its length is read.
        var axis = Vector3D.CrossProduct(fittedNormal, target);
        double sinTheta = axis.Length;
        double cosTheta = Vector3D.DotProduct(fittedNormal, target);
        axis.Normalize();
        double oneMinusCos = 1d - cosTheta;

        // Rodrigues' rotation formula about the origin, using the axis and angle found above.
        Point3D Apply(Point3D p)
        {
            var v = new Vector3D(p.X, p.Y, p.Z);
            var rotated = v * cosTheta +
                          Vector3D.CrossProduct(axis, v) * sinTheta +
                          axis * Vector3D.DotProduct(axis, v) * oneMinusCos;
            return new Point3D(rotated.X, rotated.Y, rotated.Z);
        }

        ApplyRotation(mesh, Apply);
        ApplyRotation(footMesh, Apply);
    }

    /// <summary>
    /// Least-squares plane z = a + b·x + c·y from centred sums. It fails when the XY points are
    /// nearly collinear, because then the determinant sxx·syy − sxy² is about zero.
    /// </summary>
    private static bool FitPlane(
        List<Point3D> points,
        out double a,
        out double b,
        out double c)
    {
        a = b = c = 0d;
        if (points.Count < 3)
            return false;

        double meanX = points.Average(static p => p.X);
        double meanY = points.Average(static p => p.Y);
        double meanZ = points.Average(static p => p.Z);

        double sxx = 0d, syy = 0d, sxy = 0d, sxz = 0d, syz = 0d;
        foreach (var point in points)
        {
            double x = point.X - meanX;
            double y = point.Y - meanY;
            double z = point.Z - meanZ;
            sxx += x * x;
            syy += y * y;
            sxy += x * y;
            sxz += x * z;
            syz += y * z;
        }

        double denominator = sxx * syy - sxy * sxy;
        if (Math.Abs(denominator) < 1e-9)
            return false;

        b = (sxz * syy - syz * sxy) / denominator;
        c = (syz * sxx - sxz * sxy) / denominator;
        a = meanZ - b * meanX - c * meanY;
        return true;
    }

    private static void ApplyRotation(Mesh3D mesh, Func<Point3D, Point3D> transform)
    {
        for (int i = 0; i < mesh.Vertices.Count; i++)
            mesh.Vertices[i] = transform(mesh.Vertices[i]);
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Each axis is trimmed separately, so Min and Max may come from different vertices. The
    /// padding widens both ends equally. An empty mesh returns its stored Bounds.
    /// </summary>
    private static Bounds3D RobustBounds(Mesh3D mesh, double lowerPercentile, double upperPercentile, double padding = 0d)
    {
        if (mesh.Vertices.Count == 0)
            return mesh.Bounds;

        var xs = new double[mesh.Vertices.Count];
        var ys = new double[mesh.Vertices.Count];
        var zs = new double[mesh.Vertices.Count];

        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            xs[i] = point.X;
            ys[i] = point.Y;
            zs[i] = point.Z;
        }

        Array.Sort(xs);
        Array.Sort(ys);
        Array.Sort(zs);

        var min = new Point3D(
            Percentile(xs, lowerPercentile) - padding,
            Percentile(ys, lowerPercentile) - padding,
            Percentile(zs, lowerPercentile) - padding);
        var max = new Point3D(
            Percentile(xs, upperPercentile) + padding,
            Percentile(ys, upperPercentile) + padding,
            Percentile(zs, upperPercentile) + padding);
        return new Bounds3D(min, max);
    }

    /// <summary>
    /// Linear interpolation between neighbouring sorted values. For 5 values at 0.3, the index is
    /// 1.2, giving 0.8·s[1] + 0.2·s[2]. An empty array gives 0, and percentiles outside 0–1 are
    /// clamped.
    /// </summary>
    private static double Percentile(double[] sorted, double percentile)
    {
        if (sorted.Length == 0)
            return 0d;

        double idx = Math.Clamp(percentile, 0d, 1d) * (sorted.Length - 1);
        int lower = (int)Math.Floor(idx);
        int upper = Math.Min(sorted.Length - 1, lower + 1);
        double t = idx - lower;
        return sorted[lower] * (1d - t) + sorted[upper] * t;
    }

    /// <summary>
    /// Negates X, then shifts the mesh so its X extent is centred on zero again.
    /// </summary>
    private static void MirrorX(Mesh3D mesh)
    {
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            mesh.Vertices[i] = new Point3D(-point.X, point.Y, point.Z);
        }

        mesh.RecalculateBounds();
        var deltaX = -(mesh.Bounds.Min.X + mesh.Bounds.Max.X) * 0.5d;
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            mesh.Vertices[i] = new Point3D(point.X + deltaX, point.Y, point.Z);
        }

        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Reverses Z within the current extent. For example, a Z range of 2..10 becomes 0..8, with 10
    /// going to 0 and 2 going to 8.
    /// </summary>
    private static void FlipZ(Mesh3D mesh)
    {
        double maxZ = mesh.Bounds.Max.Z;
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            mesh.Vertices[i] = new Point3D(point.X, point.Y, maxZ - point.Z);
        }

        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Negating one axis reverses triangle orientation, so the last two indices of each triangle
    /// are swapped to keep the winding consistent.
    /// </summary>
    private static void MirrorY(Mesh3D mesh)
    {
        for (int i = 0; i < mesh.Vertices.Count; i++)
        {
            var point = mesh.Vertices[i];
            mesh.Vertices[i] = new Point3D(point.X, -point.Y, point.Z);
        }

        for (int i = 0; i < mesh.TriangleIndices.Count; i += 3)
        {
            (mesh.TriangleIndices[i + 1], mesh.TriangleIndices[i + 2]) =
                (mesh.TriangleIndices[i + 2], mesh.TriangleIndices[i + 1]);
        }

        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Compares the Y width 25% in from each X end; the side that is wider by more than 6% decides.
    /// For example, widths 95 and 88 give 95 &gt; 88 × 1.06 = 93.3, so a wider min-X side returns
    /// true.
    /// </summary>
    private static bool IsProbablyHeelLow(Mesh3D footMesh)
    {
        var bounds = RobustBounds(footMesh, 0.01d, 0.99d);
        double sizeX = bounds.SizeX;
        if (sizeX > 1e-6)
        {
            double widthNearMinX = WidthInBand(footMesh, bounds.Min.X + sizeX * 0.25d, sizeX * 0.04d);
            double widthNearMaxX = WidthInBand(footMesh, bounds.Max.X - sizeX * 0.25d, sizeX * 0.04d);
            if (widthNearMinX > widthNearMaxX * 1.06d)
                return true;
            if (widthNearMaxX > widthNearMinX * 1.06d)
                return false;
        }

        // Reached when the widths are within 6% of each other, both bands are too sparse, or the
        // length is near zero.
        return IsProbablyPlantarPrint(footMesh);
    }

    /// <summary>
    /// Uses a band of ±xBandWidth around xCenter and measures the 2%–98% Y spread inside it. Fewer
    /// than 10 vertices give 0.
    /// </summary>
    private static double WidthInBand(Mesh3D footMesh, double xCenter, double xBandWidth)
    {
        var ys = footMesh.Vertices
            .Where(v => Math.Abs(v.X - xCenter) <= xBandWidth)
            .Select(static v => v.Y)
            .OrderBy(static y => y)
            .ToArray();
        if (ys.Length < 10)
            return 0d;
        return Percentile(ys, 0.98d) - Percentile(ys, 0.02d);
    }

    /// <summary>
    /// Compares the variance of Y in the first and last 12% of length and returns true when the
    /// min-X end is more spread out. Fewer than 10 vertices at either end gives false.
    /// </summary>
    private static bool IsProbablyPlantarPrint(Mesh3D footMesh)
    {
        var bounds = footMesh.Bounds;
        double sizeX = bounds.SizeX;
        if (sizeX < 1e-6)
            return false;

        double band = sizeX * 0.12d;
        double xLo = bounds.Min.X + band;
        double xHi = bounds.Max.X - band;

        double sumYLo = 0d, sumY2Lo = 0d;
        int n1 = 0;
        double sumYHi = 0d, sumY2Hi = 0d;
        int n2 = 0;

        foreach (var point in footMesh.Vertices)
        {
            if (point.X <= xLo)
            {
                sumYLo += point.Y;
                sumY2Lo += point.Y * point.Y;
                n1++;
            }
            else if (point.X >= xHi)
            {
                sumYHi += point.Y;
                sumY2Hi += point.Y * point.Y;
                n2++;
            }
        }

        if (n1 < 10 || n2 < 10)
            return false;

        double varLo = sumY2Lo / n1 - Math.Pow(sumYLo / n1, 2);
        double varHi = sumY2Hi / n2 - Math.Pow(sumYHi / n2, 2);
        return varLo > varHi;
    }

    /// <summary>
    /// Counts vertices within 15% of the bottom and within 15% of the top of the Z extent. Returns
    /// true when the top band holds more.
    /// </summary>
    private static bool HasMoreMassNearTop(Mesh3D footMesh)
    {
        var bounds = footMesh.Bounds;
        int lowCount = 0;
        int highCount = 0;
        double lowThreshold = bounds.Min.Z + bounds.SizeZ * 0.15d;
        double highThreshold = bounds.Max.Z - bounds.SizeZ * 0.15d;

        foreach (var point in footMesh.Vertices)
        {
            if (point.Z <= lowThreshold)
                lowCount++;
            if (point.Z >= highThreshold)
                highCount++;
        }

        return lowCount < highCount;
    }

    /// <summary>
    /// Splits the vertices at mid-height and compares the variance of Z in each half. Returns true
    /// when the lower half is more spread out. An empty half gives false.
    /// </summary>
    private static bool IsProbablyHeelLowByBellyDirection(Mesh3D footMesh)
    {
        var bounds = footMesh.Bounds;
        double zMid = (bounds.Min.Z + bounds.Max.Z) * 0.5d;

        double sumLo = 0, sumSqLo = 0;
        int countLo = 0;
        double sumHi = 0, sumSqHi = 0;
        int countHi = 0;

        foreach (var point in footMesh.Vertices)
        {
            if (point.Z < zMid)
            {
                sumLo += point.Z;
                sumSqLo += point.Z * point.Z;
                countLo++;
            }
            else
            {
                sumHi += point.Z;
                sumSqHi += point.Z * point.Z;
                countHi++;
            }
        }

        if (countLo == 0 || countHi == 0)
            return false;

        double meanLo = sumLo / countLo;
        double varLo = (sumSqLo / countLo) - (meanLo * meanLo);
        double meanHi = sumHi / countHi;
        double varHi = (sumSqHi / countHi) - (meanHi * meanHi);

        return varHi < varLo;
    }

    /// <summary>
    /// Adds midfoot asymmetry in [−1, 1] to ±0.6 from the far-end test, so an asymmetry above 0.6
    /// in size overrides that test. For example, 0.2 + (−0.6) = −0.4 gives Left, while 0.8 − 0.6 =
    /// 0.2 gives Right. Zero counts as Right.
    /// </summary>
    private static FootSide DetectSide(Mesh3D footMesh, bool plantarDetected)
    {
        double midfootAsymmetry = MidfootAsymmetry(footMesh);
        double fallback = IsProbablyHeelHigh(footMesh) ? 1d : -1d;
        return (midfootAsymmetry + fallback * 0.6d) >= 0d ? FootSide.Right : FootSide.Left;
    }

    /// <summary>
    /// Takes underside samples from 32% to 56% of the length. It compares their mean Z on the +Y
    /// and −Y sides, using only the 15%–85% part of each half-width, and scales the difference by
    /// 1/3. For example, 4.5 and 1.5 give (4.5 − 1.5)/3 = 1.0, the clamp limit.
    /// </summary>
    private static double MidfootAsymmetry(Mesh3D footMesh)
    {
        var points = DownsampleByXY(footMesh, 2d);
        if (points.Count < 40)
            return 0d;

        double minX = points.Min(static p => p.X);
        double rangeX = points.Max(static p => p.X) - minX;

        // If all samples share one X, relX is 0/0 = NaN, every comparison fails and the method
        // returns 0 below.
        var midfootRegion = points.Where(p =>
        {
            double relX = (p.X - minX) / rangeX;
            return relX > 0.32d && relX < 0.56d;
        }).ToList();

        if (midfootRegion.Count < 20)
            return 0d;

        double minY = midfootRegion.Min(static p => p.Y);
        double maxY = midfootRegion.Max(static p => p.Y);
        double centerMidY = (minY + maxY) * 0.5d;
        // The half-width floor of 1 avoids dividing by zero when the midfoot samples share one Y.
        double halfWidthMid = Math.Max(1d, (maxY - minY) * 0.5d);

        var majorRegion = midfootRegion.Where(p =>
        {
            double relY = (p.Y - centerMidY) / halfWidthMid;
            return relY > 0.15d && relY < 0.85d;
        }).Select(static p => p.Z).ToList();

        var minorRegion = midfootRegion.Where(p =>
        {
            double relY = (p.Y - centerMidY) / halfWidthMid;
            return relY < -0.15d && relY > -0.85d;
        }).Select(static p => p.Z).ToList();

        if (majorRegion.Count == 0 || minorRegion.Count == 0)
            return 0d;

        double majorAvg = majorRegion.Average();
        double minorAvg = minorRegion.Average();
        return Math.Clamp((majorAvg - minorAvg) / 3d, -1d, 1d);
    }

    /// <summary>
    /// Output of Orient. The two meshes share one frame: FootOnlyMesh is the kept component and
    /// OrientedMesh is the full copy with the same transforms. IsPlantarPrint is the thickness test
    /// taken before any rotation.
    /// </summary>
    public sealed class OrientationResult
    {
        public Mesh3D OrientedMesh { get; init; }
        public Mesh3D FootOnlyMesh { get; init; }
        public FootSide DetectedSide { get; init; }
        public bool IsPlantarPrint { get; init; }
    }
}
