using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;

namespace NorroNia.Engine3D.Processing
{
    /// <summary>
    /// FoamMoldConverter: detects when a loaded scan captured the *foam pad* the foot was pressed
    /// into instead of the plantar surface, and converts that negative impression into a plantar
    /// surface mesh so the rest of the pipeline works on the expected input.
    /// </summary>
    public static class FoamMoldConverter
    {
        /// <summary>
        /// Detects a foam mold: a large flat roof-plane patch AND the hollow left by the foot.
        /// The plane patch alone is NOT enough — a solid block has that same plane but no hollow.
        /// Requiring the hollow rejects that.
        /// </summary>
        public static Detection Detect(Mesh3D mesh)
        {
            // Degenerate faces get a zero normal, so every later dot-product test rejects them and
            // they add no area.
            var verts = mesh.Vertices;
            var indices = mesh.TriangleIndices;
            int count = indices.Count / 3;
            if (count == 0)
                return new Detection(false, 0, 0, new Vector3D(0, 0, 1), 0);

            var normals = new Vector3D[count];
            var areas = new double[count];
            double totalArea = 0;
            for (int i = 0; i < count; i++)
            {
                var p0 = verts[indices[3 * i]];
                var p1 = verts[indices[3 * i + 1]];
                var p2 = verts[indices[3 * i + 2]];
                var cross = Vector3D.CrossProduct(p1 - p0, p2 - p0);
                double len = cross.Length;
                areas[i] = len * 0.5;
                totalArea += areas[i];
                normals[i] = len > 1e-12 ? cross / len : default;
            }

            var candidates = new List<Vector3D>
            {
                new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1)
            };
            // Caps the seeds near 400 sampled normals plus the three axes; 10000 faces give stride
            // 25.
            int stride = Math.Max(1, count / 400);
            for (int i = 0; i < count; i += stride)
                candidates.Add(normals[i]);

            // 1) The roof normal is the direction carrying the MOST area. Axis and sampled face
            //    normals as seeds, then refinement passes at tightening tolerances.
            var up = new Vector3D(0, 0, 1);
            double best = -1;
            foreach (var cand in candidates)
            {
                if (cand.LengthSquared < 0.5) continue;
                double area = 0;
                for (int i = 0; i < count; i++)
                    if (Math.Abs(Vector3D.DotProduct(normals[i], cand)) > 0.985) area += areas[i];
                if (area > best) { best = area; up = cand; }
            }
            foreach (var cosCap in new[] { 0.985, 0.995, 0.999 })
            {
                var sum = new Vector3D(0, 0, 0);
                for (int i = 0; i < count; i++)
                {
                    double dot = Vector3D.DotProduct(normals[i], up);
                    if (Math.Abs(dot) > cosCap)
                        sum += normals[i] * areas[i] * Math.Sign(dot);
                }
                // A zero sum leaves up as it was after the previous pass.
                if (sum.Length > 1e-9) { sum.Normalize(); up = sum; }
            }

            // 2) Bin the faces parallel to the roof by their level along up, keeping area, level sum,
            //    count and in-plane (u,v) extent. Among the bins holding at least half the largest
            //    area, pick the roof.
            var uA = Vector3D.CrossProduct(up, Math.Abs(up.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
            uA.Normalize();
            var vA = Vector3D.CrossProduct(up, uA);
            var level = new Dictionary<long, (double Area, double U, int N, double minU, double maxU, double minV, double maxV)>();
            for (int i = 0; i < count; i++)
            {
                if (Math.Abs(Vector3D.DotProduct(normals[i], up)) <= 0.985) continue;
                // Faces here lie within about 10 degrees of the plane, so one vertex stands for
                // the face's level.
                var p = (Vector3D)verts[indices[3 * i]];
                double u = Vector3D.DotProduct(p, up);
                double uu = Vector3D.DotProduct(p, uA);
                double uv = Vector3D.DotProduct(p, vA);
                // e.g. a level of 5.2 gives bin 3 (5.2 / 2 = 2.6, rounded).
                long bin = (long)Math.Round(u / 2.0); // level bin 2 mm wide
                level[bin] = level.TryGetValue(bin, out var l)
                    ? (l.Area + areas[i], l.U + u, l.N + 1,
                       Math.Min(l.minU, uu), Math.Max(l.maxU, uu),
                       Math.Min(l.minV, uv), Math.Max(l.maxV, uv))
                    : (areas[i], u, 1, uu, uu, uv, uv);
            }
            double levelCap = level.Values.Max(l => l.Area);
            // Zones are ordered by mean level, so the first and last are the lowest and highest
            // qualifying levels.
            var zones = level.Values.Where(l => l.Area >= 0.5 * levelCap).OrderBy(l => l.U / l.N).ToList();
            // Only the outermost zones compete; the one with less area is the roof, and a tie
            // picks the lowest.
            var roof = zones.Count == 1 ? zones[0]
                : (zones[0].Area <= zones[zones.Count - 1].Area ? zones[0] : zones[zones.Count - 1]);
            double roofLevel = roof.U / roof.N;
            // Orient up so that the bulk of the vertices lies below the roof level.
            int below = 0, above = 0;
            foreach (var p in verts)
            {
                double d = Vector3D.DotProduct((Vector3D)p, up) - roofLevel;
                // The 1 mm dead band keeps vertices of the roof itself out of both counts.
                if (d < -1.0) below++; else if (d > 1.0) above++;
            }
            double sign = below >= above ? 1 : -1;
            up *= sign;
            roofLevel *= sign;

            // 3) Height map on the roof plane: 2 mm cells, highest point per cell relative to the roof.
            var cell = new Dictionary<(int, int), double>();
            foreach (var p in verts)
            {
                var v = (Vector3D)p;
                // Floor, not a cast, so small negative coordinates land in cell -1 rather than
                // sharing cell 0.
                var key = ((int)Math.Floor(Vector3D.DotProduct(v, uA) / 2.0),
                           (int)Math.Floor(Vector3D.DotProduct(v, vA) / 2.0));
                double u = Vector3D.DotProduct(v, up) - roofLevel;
                if (!cell.TryGetValue(key, out var cur) || u > cur) cell[key] = u;
            }
            // Deepest cell top below the roof (the hollow the roof leaves open), ignoring anything
            // more than 80 mm down. A solid block's far face lies under its roof and is no hollow.
            double cavity = 0;
            // Starting at 0 means only cells below the roof can set the cavity; cells deeper than
            // 80 mm are skipped.
            foreach (var d in cell.Values)
                if (d < cavity && d > -80) cavity = d;
            // The roof's in-plane extent, inset by 4 mm.
            double fLoU = roof.minU + 4, fHiU = roof.maxU - 4, fLoV = roof.minV + 4, fHiV = roof.maxV - 4;
            // Probe every 4 mm along the border of that extent.
            var probes = new List<(double a, double b)>();
            // An extent narrower than 8 mm yields no probes, which leaves probed at 0 and fails
            // the flat-border test.
            for (double a = fLoU; a <= fHiU; a += 4.0)
            {
                probes.Add((a, fLoV));
                probes.Add((a, fHiV));
            }
            for (double b = fLoV; b <= fHiV; b += 4.0)
            {
                probes.Add((fLoU, b));
                probes.Add((fHiU, b));
            }
            int probed = 0, flat = 0;
            foreach (var (a, b) in probes)
            {
                var key = ((int)Math.Floor(a / 2.0), (int)Math.Floor(b / 2.0));
                double depth = double.NaN;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (cell.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var d))
                            if (double.IsNaN(depth) || d > depth) depth = d; // highest point in the 3x3 neighbourhood
                // Probes with no vertex nearby are left out of the ratio rather than counted as
                // not flat.
                if (double.IsNaN(depth)) continue;
                probed++;
                if (Math.Abs(depth) < 1.5) flat++; // roof-flat at this probe
            }

            // Most reachable border probes must read roof-flat.
            bool flatBorder = probed >= 20 && flat >= 0.85 * probed;
            double plane = totalArea > 0 ? levelCap / totalArea : 0;
            double depthMm = -cavity;
            // All three must hold: over 20% of the area in one level, a hollow deeper than 8 mm,
            // and a flat rim.
            bool isMold = plane > 0.20 && depthMm > 8.0 && flatBorder;
            return new Detection(isMold, plane, depthMm, up, roofLevel);
        }

        /// <summary>
        /// Turns the foam impression into a plantar surface: rotates the roof normal onto +Z with the
        /// roof at z = 0, keeps the geometry lying below the roof, keeps the largest connected piece
        /// inside the roof outline and reverses its winding.
        /// </summary>
        public static Mesh3D ToPlantarSurface(Mesh3D mold, out double depthMm)
        {
            // Only Up and Level are used; the conversion runs whatever IsMold says.
            var det = Detect(mold);
            var up = det.Up;

            // Rotate so Up points along +Z and shift the roof to z = 0; weld coincident vertices.
            var rot = AlignVectors(up, new Vector3D(0, 0, 1));
            var welded = new Dictionary<(long, long, long), int>();
            var newVertex = new List<Point3D>();
            var remap = new int[mold.Vertices.Count];
            for (int i = 0; i < mold.Vertices.Count; i++)
            {
                var rp = rot.Transform(mold.Vertices[i]);
                rp = new Point3D(rp.X, rp.Y, rp.Z - det.Level);
                // Keys are multiples of 0.0001 units, so duplicated seam vertices share one index
                // and triangles on both sides join one component.
                var key = ((long)Math.Round(rp.X * 10000), (long)Math.Round(rp.Y * 10000), (long)Math.Round(rp.Z * 10000)); // weld at 0.1 µm
                if (!welded.TryGetValue(key, out int nv))
                {
                    nv = newVertex.Count;
                    newVertex.Add(rp);
                    welded[key] = nv;
                }
                remap[i] = nv;
            }

            // Keep only non-degenerate triangles lying entirely below the roof plane.
            var kept = new List<(int A, int B, int C)>();
            var indices = mold.TriangleIndices;
            for (int i = 0; i + 2 < indices.Count; i += 3)
            {
                int a = remap[indices[i]], b = remap[indices[i + 1]], c = remap[indices[i + 2]];
                // Triangles collapsed by welding are dropped.
                if (a == b || b == c || a == c) continue;
                var pa = newVertex[a];
                // All three corners must lie more than 0.8 below the roof, which removes the roof
                // and a thin band under it.
                if (pa.Z > -0.8) continue;
                var pb = newVertex[b];
                if (pb.Z > -0.8) continue;
                var pc = newVertex[c];
                if (pc.Z > -0.8) continue;
                kept.Add((a, b, c));
            }

            // Fuse triangles sharing vertices into components and keep the one with the largest
            // projected area that stays inside the roof outline and has at least 5 mm of relief.
            var parent = Enumerable.Range(0, newVertex.Count).ToArray();
            static int Find(int[] a, int x) { while (a[x] != x) { a[x] = a[a[x]]; x = a[x]; } return x; }
            foreach (var (u, v, w) in kept)
            {
                parent[Find(parent, u)] = Find(parent, v);
                parent[Find(parent, v)] = Find(parent, w);
            }
            var groups = kept.GroupBy(t => Find(parent, t.A)).ToList();
            // The outline comes from every welded vertex within 0.5 of z = 0, including ones whose
            // triangles were dropped.
            var pts = newVertex.Where(v => Math.Abs(v.Z) < 0.5).ToList();
            // With 10 or fewer roof points the bounds stay unlimited and the outline test is
            // skipped.
            bool hasRoof = pts.Count > 10;
            double lU = hasRoof ? pts.Min(p => p.X) : double.MinValue, hU = hasRoof ? pts.Max(p => p.X) : double.MaxValue;
            double lV = hasRoof ? pts.Min(p => p.Y) : double.MinValue, hV = hasRoof ? pts.Max(p => p.Y) : double.MaxValue;
            List<(int, int, int)>? best = null;
            double bestA = 0;
            foreach (var comp in groups)
            {
                var triangles = comp.ToList();
                double lo = double.MaxValue, hi = double.MinValue, a = 0;
                double slu = double.MaxValue, shu = double.MinValue, slv = double.MaxValue, shv = double.MinValue;
                foreach (var t in triangles)
                {
                    var p0 = newVertex[t.A];
                    var p1 = newVertex[t.B];
                    var p2 = newVertex[t.C];
                    lo = Math.Min(lo, Math.Min(p0.Z, Math.Min(p1.Z, p2.Z)));
                    hi = Math.Max(hi, Math.Max(p0.Z, Math.Max(p1.Z, p2.Z)));
                    slu = Math.Min(slu, Math.Min(p0.X, Math.Min(p1.X, p2.X)));
                    shu = Math.Max(shu, Math.Max(p0.X, Math.Max(p1.X, p2.X)));
                    slv = Math.Min(slv, Math.Min(p0.Y, Math.Min(p1.Y, p2.Y)));
                    shv = Math.Max(shv, Math.Max(p0.Y, Math.Max(p1.Y, p2.Y)));
                    // Area of the triangle projected onto XY; the absolute value makes it
                    // independent of winding.
                    a += Math.Abs((p1.X - p0.X) * (p2.Y - p0.Y) - (p2.X - p0.X) * (p1.Y - p0.Y)) * 0.5;
                }
                // A component coming within 3 mm of the roof outline, such as the foam's outer
                // walls, is rejected.
                if (hasRoof && (slu < lU + 3 || shu > hU - 3 || slv < lV + 3 || shv > hV - 3)) continue;
                if (hi - lo < 5) continue;
                if (a > bestA) { best = triangles; bestA = a; }
            }
            if (best is null)
                throw new InvalidOperationException("No surface remains after mold conversion.");

            // Rebuild the chosen component with reversed winding.
            var result = new Mesh3D();
            var remapV = new Dictionary<int, int>();
            int Add(int i)
            {
                if (!remapV.TryGetValue(i, out var o)) { o = result.Vertices.Count; result.Vertices.Add(newVertex[i]); remapV[i] = o; }
                return o;
            }
            foreach (var t in best)
            {
                int a = Add(t.Item1), b = Add(t.Item2), c = Add(t.Item3);
                result.TriangleIndices.Add(a);
                // Emitting a, c, b reverses each triangle, since the impression faces the opposite
                // way from the plantar surface it stands for.
                result.TriangleIndices.Add(c);
                result.TriangleIndices.Add(b);
            }

            result.RecalculateBounds();
            result.RecalculateNormals();
            // The roof sits at z = 0, so the lowest z is the depth; bounds must be recalculated
            // before this read.
            depthMm = -result.Bounds.Min.Z;
            return result;
        }

        /// <summary>Rotation mapping <paramref name="from"/> onto <paramref name="to"/>.</summary>
        static RotateTransform3D AlignVectors(Vector3D from, Vector3D to)
        {
            from.Normalize();
            to.Normalize();
            var axis = Vector3D.CrossProduct(from, to);
            double dot = Vector3D.DotProduct(from, to);
            // Clamping keeps Acos inside its domain when rounding pushes the dot product past ±1.
            dot = Math.Clamp(dot, -1, 1);
            // Parallel vectors give a zero axis; opposite ones are turned 180 degrees about X,
            // which maps -Z onto +Z.
            if (axis.Length < 1e-9)
                return dot > 0
                    ? new RotateTransform3D()
                    : new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 180));
            // AxisAngleRotation3D takes degrees.
            return new RotateTransform3D(new AxisAngleRotation3D(axis, Math.Acos(dot) * 180.0 / Math.PI));
        }

        /// <param name="IsMold">True when the scan is the foam impression rather than a plantar surface.</param>
        /// <param name="PlaneFraction">Fraction of surface area in the largest flat level (≈0 for a foot).</param>
        /// <param name="DepthMm">Depth of the deepest point below the roof plane.</param>
        /// <param name="Up">Roof normal, oriented so the bulk of the scan lies below the roof.</param>
        /// <param name="Level">Position of the roof plane along <paramref name="Up"/>.</param>
        public sealed record Detection(bool IsMold, double PlaneFraction, double DepthMm, Vector3D Up, double Level);
    }
}
