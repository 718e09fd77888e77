/*
 * Builds a height model of an insole's top surface from a plantar height field, an outline and
 * parameters, then answers height queries at any (x, y) point. The constructor derives a smoothed
 * edge-distance grid, a relief grid extrapolated outward from the foot interior and measured from
 * a low-percentile baseline, a more heavily blurred copy of that relief, and the placed elements,
 * which it splits into hole contours and raised or recessed patches. TopZ adds capped relief,
 * arch, heel-cup, rim, wedge and per-element terms on top of a local thickness above BottomZ. It
 * then optionally lowers that surface by a skin depth, which fades near the edge and near holes,
 * and by pad recesses. DetectMedialSign is static and reads only the field and outline it is
 * given.
 */
using NorroNia.Domain.ValueObjects;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Engine3D.Generation;

/// <summary>
/// Superficie del núcleo y de la piel que lo recubre. Se construye una sola vez por plantilla
/// y se evalúa después.
/// </summary>
public sealed class InsoleSurfaceModel
{
    /// <summary>Grosor mínimo del núcleo que queda bajo la piel (mm).</summary>
    public const double MinCoreMm = 0.8;
    /// <summary>Anchura de la transición de la piel a partir de <see cref="SkinStartMm"/> (mm).</summary>
    public const double SkinRampMm = 2.0;

    private const double DistanceBandMm = 6.0;
    private const double DistanceCell = 1.0;

    /// <summary>
    /// Each pair is a normalised length position T and a depth fraction W. TopZ interpolates both
    /// tables at t, blends them by medial position and multiplies the result by outline length.
    /// </summary>
    private static readonly (double T, double W)[] HeelProfile =
    {
        (0, 0.050), (0.16, 0.050), (0.28, 0.068), (0.42, 0.085),
        (0.56, 0.065), (0.68, 0.026), (0.80, 0.013), (1.00, 0.010),
    };

    private static readonly (double T, double W)[] ForefootProfile =
    {
        (0, 0.050), (0.16, 0.046), (0.30, 0.034), (0.45, 0.028),
        (0.58, 0.022), (0.70, 0.018), (0.82, 0.012), (1.00, 0.010),
    };
    /// <summary>
    /// Set once in the constructor as the relief baseline minus Thickness.
    /// </summary>
    public double BottomZ { get; }
    public double Thickness { get; }
    /// <summary>
    /// Because BottomZ is the baseline minus Thickness, this equals the relief baseline, where
    /// relief is zero.
    /// </summary>
    public double GroundZ => BottomZ + Thickness;
    /// <summary>
    /// The public three-argument TopZ passes this value as the skin depth.
    /// </summary>
    public double TopOffsetMm { get; set; }
    public double SkinStartMm { get; set; } = 3.0;

    public double SkinDepth(double x, double y, double edgeDistance, double skin)
    {
        // A zero or negative skin means no recess, so the hole loop is skipped.
        if (skin <= 0.0) return 0.0;

        // The factor is zero within SkinStartMm of the edge and reaches full value SkinRampMm
        // further in. With the defaults, that is from 3 mm to 5 mm.
        var local = InsoleMath.SmoothRange(SkinStartMm, SkinStartMm + SkinRampMm, edgeDistance);

        foreach (var poly in _holes)
        {
            // Once the factor reaches zero, further products cannot raise it, so the remaining
            // holes are skipped.
            if (local <= 0.0) break;
            var d = DistancePointPolygon(poly, x, y);
            // Each hole multiplies the factor by a term that is zero within 6 mm of its contour
            // and one beyond 8 mm.
            local *= InsoleMath.SmoothRange(6.0, 8.0, d);
        }

        return skin * local;
    }
    /// <summary>
    /// Zero skin gives the surface with no skin recess, while CoreTopZ gives the core top under a
    /// skin of the given depth.
    /// </summary>
    public double FullTopZ(double x, double y, double edgeDistance) => TopZ(x, y, edgeDistance, 0.0);
    public double CoreTopZ(double x, double y, double edgeDistance, double skin) => TopZ(x, y, edgeDistance, skin);

    /// <summary>
    /// Each contour holds 72 vertices in angle order, built by BuildElements.
    /// </summary>
    public IReadOnlyList<List<(double X, double Y)>> HolePolygons => _holes;

    private readonly InsoleOutline _outline;
    private readonly InsoleParameters _p;
    private readonly PlantarHeightField _field;
    private readonly double[,] _relief;
    private readonly List<ElementMeta> _elements = new();
    private readonly double[,] _edgeDistance;
    private readonly double[,] _smoothRelief;
    private readonly double _length;
    private readonly List<List<(double X, double Y)>> _holes = new();
    public InsoleSurfaceModel(PlantarHeightField field, InsoleOutline outline, InsoleParameters p)
    {
        _field = field;
        _outline = outline;
        _p = p;
        _length = outline.Length;
        // Out-of-range thickness is clamped, for example 15 mm becomes 12 mm.
        Thickness = Math.Clamp(p.ThicknessMm, 1.2, 12.0);

        // Interior band width scales with length, for example 260 mm × 0.035 = 9.1, which is
        // clamped to 9 mm.
        var band = Math.Clamp(_length * 0.035, 4.0, 9.0);
        var insideSeed = InsoleMath.RemoveSecondarySheets(InsoleMath.FillHoles(field.Covered));
        var outsideSeed = new bool[field.Nx, field.Ny];
        for (var i = 0; i < field.Nx; i++)
            for (var j = 0; j < field.Ny; j++)
                outsideSeed[i, j] = !insideSeed[i, j];

        // Distance from each cell to the nearest non-foot cell. The cell size is passed, so this
        // is presumably in millimetres, matching the 2 mm blur below.
        var distanceToOutside = InsoleMath.DistanceTransform(outsideSeed, field.Cell);
        // The 2 mm blur is converted to cells before blurring.
        _edgeDistance = InsoleMath.GaussianBlur(distanceToOutside, 2.0 / field.Cell);

        // Sólo el interior del pie, lejos del borde, marca el relieve; el resto se extrapola.
        var interior = new bool[field.Nx, field.Ny];
        for (var i = 0; i < field.Nx; i++)
            for (var j = 0; j < field.Ny; j++)
                interior[i, j] = field.Covered[i, j] && distanceToOutside[i, j] > band;

        // Heights near the rim and outside the foot are replaced by averages spreading out from
        // the interior, so edge artefacts do not shape the relief.
        var extended = ExtendFromMask(field.Height, interior);
        // Blur width scales with length, for example 260 × 0.018 = 4.68 mm, which is then
        // converted to cells.
        var dropSigma = Math.Clamp(_length * 0.018, 2.5, 5.5) / field.Cell;
        var inwardCore = InsoleMath.GaussianBlur(extended, dropSigma);
        // The baseline is the 3rd percentile of the blurred heights inside the outline, so most
        // relief ends up at or above zero.
        var coreBaselineAbovePlantarPeak = LowPercentileInside(inwardCore, field, outline);
        BottomZ = coreBaselineAbovePlantarPeak - Thickness;

        _relief = new double[field.Nx, field.Ny];
        for (var i = 0; i < field.Nx; i++)
            for (var j = 0; j < field.Ny; j++)
                _relief[i, j] = inwardCore[i, j] - coreBaselineAbovePlantarPeak;

        // Twice the blur width; BlendedRelief fades to this copy toward the toe.
        _smoothRelief = InsoleMath.GaussianBlur(_relief, dropSigma * 2.0);
        // Must run after _length and _outline are set, because element placement uses both.
        BuildElements();
    }

    private void BuildElements()
    {
        // A negative medial sign is treated as a left foot when filtering elements.
        var isLeft = _outline.MedialSign < 0;
        foreach (var e in _p.Elements)
        {
            if (!e.AppliesTo(isLeft)) continue;

            // The element's T is a fraction of length measured from the heel, clamped to 0..1.
            var cx = _outline.HeelX + Math.Clamp(e.T, 0, 1) * _length;
            var (low, high) = _outline.ExtentAt(cx);
            // U is measured in half-widths from the local midline and mirrored by MedialSign. For
            // example, low −40, high 40, U 0.5 and sign −1 give cy = −20. The ±1.2 clamp allows
            // centres slightly past the outline.
            var cy = 0.5 * (high + low) + Math.Clamp(e.U, -1.2, 1.2) * (high - low) * 0.5 * _outline.MedialSign;
            // Rotation is mirrored as well, so one element definition serves both feet.
            var angle = e.RotationDeg * Math.PI / 180.0 * _outline.MedialSign;
            var meta = new ElementMeta
            {
                Element = e, Cx = cx, Cy = cy,
                Cos = Math.Cos(angle), Sin = Math.Sin(angle),
                Hx = Math.Max(1, e.LengthMm * 0.5), Hy = Math.Max(1, e.WidthMm * 0.5),
            };

            if (e.Type == InsoleElementType.Hole)
            {
                // Los huecos no elevan la superficie: se guardan como contorno elíptico.
                var hole = new List<(double X, double Y)>(72);
                // 72 steps of 5° trace the ellipse with half-axes Hx and Hy, rotated by the
                // element angle about its centre.
                for (var k = 0; k < 72; k++)
                {
                    var a = 2.0 * Math.PI * k / 72.0;
                    var lx = meta.Hx * Math.Cos(a);
                    var ly = meta.Hy * Math.Sin(a);
                    hole.Add((cx + lx * meta.Cos - ly * meta.Sin, cy + lx * meta.Sin + ly * meta.Cos));
                }
                _holes.Add(hole);
            }
            else
            {
                // Every other element type is evaluated per point in TopZ's element loop.
                _elements.Add(meta);
            }
        }
    }

    public double ReliefAt(double x, double y) => SampleBilinear(_relief, x, y);

    /// <summary>
    /// Sentido del eje medial: +1 si el lado medial está en y positivas, según la carga
    /// plantar del mediopié y la posición de la punta del contorno.
    /// </summary>
    public static int DetectMedialSign(PlantarHeightField field, InsoleOutline outline)
    {
        // Sums heights over covered cells in the midfoot (t from 0.32 to 0.56) in two side bands,
        // each spanning 0.15 to 0.85 half-widths from the midline.
        double pressureHigh = 0, pressureLow = 0;
        int nHigh = 0, nLow = 0;
        for (var i = 0; i < field.Nx; i++)
        {
            var x = field.X(i);
            var t = outline.T(x);
            if (t is < 0.32 or > 0.56) continue; // sólo mediopié
            var (low, high) = outline.ExtentAt(x);
            var cy = 0.5 * (low + high);
            var half = 0.5 * (high - low);
            for (var j = 0; j < field.Ny; j++)
            {
                if (!field.Covered[i, j]) continue;
                var v = (field.Y(j) - cy) / Math.Max(1.0, half);
                if (v > 0.15 && v < 0.85) { pressureHigh += field.Height[i, j]; nHigh++; }
                else if (v < -0.15 && v > -0.85) { pressureLow += field.Height[i, j]; nLow++; }
            }
        }
        // Mean height difference between the high-y and low-y bands, or zero if either band has no
        // cells.
        var asymmetry = nHigh > 0 && nLow > 0
            ? pressureHigh / nHigh - pressureLow / nLow : 0.0;
        // The toe is taken as the outline point with the largest X.
        var toe = outline.Points.OrderByDescending(p => p.X).First();
        var (toeLow, toeHigh) = outline.ExtentAt(outline.HeelX + outline.Length * 0.8);
        // Toe offset from the midline at 80% of length, in half-widths, divided by 0.25 and
        // clamped. For example, 5 mm above centre with a 40 mm half-width gives 0.125 / 0.25 =
        // 0.5.
        var offset = Math.Clamp((toe.Y - 0.5 * (toeLow + toeHigh)) / Math.Max(1.0, (toeHigh - toeLow) * 0.5) / 0.25, -1.0, 1.0);
        // A 3-unit asymmetry saturates the pressure term at ±1, and the toe term carries 1.2
        // weight, so a clear toe offset can outweigh the pressure evidence.
        var medialScore = Math.Clamp(asymmetry / 3.0, -1.0, 1.0) + offset * 1.2;
        // A score of exactly zero resolves to +1.
        return medialScore >= 0 ? 1 : -1;
    }

    public double TopZ(double x, double y, double edgeDistance) =>
        TopZ(x, y, edgeDistance, TopOffsetMm);

    private double TopZ(double x, double y, double edgeDistance, double skin)
    {
        // Positions outside the outline's length range are evaluated at the nearest end.
        var t = Math.Clamp(_outline.T(x), 0.0, 1.0);
        var u = _outline.U(x, y);
        var halfWidth = _outline.WidthAt(x);
        // Medial position weight: it blends the forefoot and heel depth tables and shifts the
        // heel-cup boundary.
        var medialT = InsoleMath.SmoothRange(-0.3, 0.55, u);
        var scanFidelity = Math.Clamp(_p.ScanFidelity, 0.0, 1.0);
        var plantarRelief = BlendedRelief(x, y, t);

        var profileDepth = _length * InsoleMath.Lerp(
            InsoleMath.InterpolateProfile(t, ForefootProfile),
            InsoleMath.InterpolateProfile(t, HeelProfile),
            medialT);
        // Negative relief is dropped, softly capped by the profile depth, then scaled by scan
        // fidelity, so a fidelity of 0 removes scanned relief entirely.
        var topZ = InsoleMath.SmoothMin(Math.Max(0.0, plantarRelief), profileDepth, 2.0) * scanFidelity;

        // Profiled arch scaled with relief, peaking under the arch: proportional rather
        // than additive.
        if (_p.ArchBoostPercent > 0.0)
        {
            // Under the arch, the boost is proportional to existing height. For example, 10 mm
            // with a 20% boost and full mask becomes 12 mm; boosts are capped at 60%.
            var archMask = InsoleMath.Gaussian(t, 0.44, 0.12) * InsoleMath.SmoothRange(-0.2, 0.6, u);
            topZ += topZ * (Math.Clamp(_p.ArchBoostPercent, 0.0, 60.0) / 100.0) * archMask;
        }

        var medialArch = _p.MedialArchHeightMm * InsoleMath.Gaussian(t, 0.41, 0.115)
                         * InsoleMath.SmoothRange(-0.35, 0.85, u);
        var lateralArch = _p.LateralArchHeightMm * InsoleMath.Gaussian(t, 0.45, 0.1)
                          * InsoleMath.SmoothRange(0.3, -0.9, u);
        // Parametric arch heights only take effect where they exceed the current height, blended
        // by a soft maximum.
        topZ = InsoleMath.SmoothMax(topZ, medialArch + lateralArch, 1.5);

        var heelCup = Math.Max(0.0, _p.HeelCupDepthMm);
        if (heelCup > 0.01)
        {
            // The heel region ends earlier laterally (t 0.36) than medially (t 0.52).
            var heelMask = InsoleMath.Lerp(0.36, 0.52, medialT);
            var heelPositionMask = 1.0 - InsoleMath.SmoothRange(heelMask - 0.18, heelMask, t);
            var heelSupport = Math.Clamp(_length * 0.095, 9.0, 26.0);
            // Linear from 1 at the edge to 0 at heelSupport, then squared. With length 260,
            // heelSupport is 24.7, so at 12.35 mm the factor is 0.5² = 0.25.
            var heelEdgeMask = Math.Clamp(1.0 - edgeDistance / heelSupport, 0.0, 1.0);
            var heelCupDepth = heelCup * heelPositionMask * heelEdgeMask * heelEdgeMask;
            // Cup depth is softly limited by RetentionLift, then merged with the surface by a soft
            // maximum.
            topZ = InsoleMath.SmoothMax(
                topZ,
                InsoleMath.SmoothMin(heelCupDepth, RetentionLift(x, y, t, edgeDistance, heelCup), 1.5),
                1.0);
        }

        // The rim lip drops to 40% of its height over the last 14% of length toward the toe.
        var rim = Math.Clamp(_p.RimLipMm, 0.0, 8.0) * (1.0 - 0.6 * InsoleMath.SmoothRange(0.86, 1.0, t));
        var lipSupport = Math.Clamp(_length * 0.035, 5.0, 10.0);
        var lipEdgeMask = Math.Clamp(1.0 - edgeDistance / lipSupport, 0.0, 1.0);
        topZ = InsoleMath.SmoothMax(topZ, rim * lipEdgeMask * lipEdgeMask, 1.2);

        topZ += _p.MetatarsalPadHeightMm
                * InsoleMath.Gaussian(t, 0.655, 0.05)
                * InsoleMath.Gaussian(u, 0.05, 0.3);

        topZ += _p.FirstRadiusElevationMm
                * InsoleMath.Gaussian(t, 0.72, 0.065)
                * InsoleMath.SmoothRange(0.3, 0.9, u);

        var uNorm = (u + 1.0) * 0.5;
        var hindMask = 1.0 - InsoleMath.SmoothRange(0.24, 0.36, t);
        var foreMask = InsoleMath.SmoothRange(0.55, 0.7, t);
        // Wedges tilt linearly across the width. Negating the lateral wedge angle makes it rise
        // toward the opposite side.
        topZ += ProfileHeight(_p.MedialWedgeDeg, halfWidth, uNorm);
        topZ += ProfileHeight(-_p.LateralWedgeDeg, halfWidth, uNorm);
        topZ += ProfileHeight(_p.RearfootPostDeg, halfWidth, uNorm) * hindMask;
        topZ += ProfileHeight(_p.ForefootPostDeg, halfWidth, uNorm) * foreMask;
        // Largest recess depth requested by any element. It is subtracted from the final height
        // rather than added to it.
        var padAdditive = 0.0;

        foreach (var patch in _elements)
        {
            // Dividing by the half-sizes puts the element's elliptical boundary at ax² + ay² = 1.
            var (lx, ly) = patch.LocalCoordinates(x, y); var ax = lx / patch.Hx;
            var ay = ly / patch.Hy;
            var height = patch.Element.HeightMm;
            switch (patch.Element.Type)
            {
                case InsoleElementType.MetatarsalPad:
                    {
                        var distance = ax * ax + ay * ay;
                        if (distance < 1.0)
                            topZ += height * (1.0 - distance) * (1.0 - distance);
                        break;
                    }
                case InsoleElementType.RetrocapitalBar:
                    {
                        if (Math.Abs(ax) < 1.0)
                        {
                            var envelope = (1.0 - ax * ax) * (1.0 - ax * ax);
                            var ridge = 1.0 - InsoleMath.SmoothRange(0.75, 1.0, Math.Abs(ay));
                            topZ += height * envelope * ridge;
                        }
                        break;
                    }
                case InsoleElementType.HeelLift:
                    {
                        // HeelLift ignores local coordinates. Everything behind its apex along the
                        // length is raised by the full height, tapering over the 0.12 before the
                        // apex.
                        var apexTravel = Math.Clamp(patch.Element.T, 0.15, 0.8);
                        topZ += height * (1.0 - InsoleMath.SmoothRange(apexTravel - 0.12, apexTravel, t));
                        break;
                    }
                case InsoleElementType.Relief:
                    {
                        var distance = Math.Sqrt(ax * ax + ay * ay);
                        // A recess rather than a lift: full depth inside 0.65 of the ellipse,
                        // fading out by its boundary.
                        padAdditive = Math.Max(padAdditive, height * (1.0 - InsoleMath.SmoothRange(0.65, 1.0, distance)));
                        break;
                    }
                case InsoleElementType.AntiValgusBar:
                    {
                        var span = 1.0 - InsoleMath.SmoothRange(0.8, 1.0, Math.Abs(ax));
                        var lateral = 1.0 - InsoleMath.SmoothRange(0.7, 1.0, Math.Abs(ay));
                        topZ += height * span * lateral;
                        break;
                    }
                case InsoleElementType.MortonExtension:
                    {
                        var span = 1.0 - InsoleMath.SmoothRange(0.65, 1.0, Math.Abs(ax));
                        var width = 1.0 - InsoleMath.SmoothRange(0.6, 1.0, Math.Abs(ay));
                        padAdditive = Math.Max(padAdditive, height * span * width);
                        break;
                    }
                case InsoleElementType.HeelHorseshoe:
                    {
                        var distance = Math.Sqrt(ax * ax + ay * ay);
                        if (distance < 1.0)
                        {
                            // A raised ring between about 0.45 and 1.0 of the radius, reduced on
                            // the positive-ax side near the axis. The centre gets a recess of 0.6
                            // of the height.
                            var pressureRing = InsoleMath.SmoothRange(0.45, 0.62, distance) * (1.0 - InsoleMath.SmoothRange(0.85, 1.0, distance));
                            var lessAbsorbed = 1.0 - InsoleMath.SmoothRange(0.15, 0.55, ax) * (1.0 - InsoleMath.SmoothRange(0.35, 0.65, Math.Abs(ay)));
                            topZ += height * pressureRing * lessAbsorbed;
                            padAdditive = Math.Max(padAdditive, height * 0.6 * (1.0 - InsoleMath.SmoothRange(0.3, 0.5, distance)));
                        }
                        break;
                    }
                case InsoleElementType.KineticWedge:
                    if (Math.Abs(ax) < 1.0 && Math.Abs(ay) < 1.0)
                    {
                        var envelope = (1.0 - ax * ax) * (1.0 - ax * ax);
                        // Mirrored by MedialSign so the wedge rises on the medial half.
                        var medialOnly = InsoleMath.SmoothRange(-1.0, 0.6, ay * _outline.MedialSign);
                        var independentColumns = 1.0 - InsoleMath.SmoothRange(0.8, 1.0, Math.Abs(ay));
                        topZ += height * envelope * independentColumns * medialOnly;
                    }
                    break;
                case InsoleElementType.MetatarsalOlive:
                    {
                        var spread = 1.0 - 0.45 * InsoleMath.SmoothRange(-0.2, 1.0, ax);
                        // The olive narrows toward positive ax, down to 0.55 of its width. The
                        // 0.30 floor keeps the divisor away from zero.
                        var normalizedY = ay / Math.Max(0.30, spread);
                        var distance = ax * ax + normalizedY * normalizedY;
                        if (distance < 1.0)
                            topZ += height * (1.0 - distance) * (1.0 - distance);
                        break;
                    }
            }
        }

        // Toward the toe (t from 0.72 to 0.94), thickness thins to max(1.6, 0.65 × Thickness). For
        // example, 4 mm thins to 2.6 mm.
        var minThickness = Math.Max(1.6, Thickness * 0.65);
        var arch = InsoleMath.SmoothRange(0.72, 0.94, t);
        var localThickness = InsoleMath.Lerp(Thickness, Math.Min(Thickness, minThickness), arch);
        // Negative heights do not thin the insole below its local thickness.
        var bottomLocalZ = BottomZ + localThickness + Math.Max(0.0, topZ);

        if (skin > 0.0)
        {
            var skinDepth = SkinDepth(x, y, edgeDistance, skin);
            if (skinDepth > 0.0)
            {
                // The skin may lower the surface no further than MinCoreMm (or localThickness, if
                // smaller) above BottomZ. A surface already below that floor is left where it is.
                bottomLocalZ = Math.Max(bottomLocalZ - skinDepth, Math.Min(bottomLocalZ, BottomZ + Math.Min(MinCoreMm, localThickness)));
            }
        }

        if (padAdditive > 0.0)
        {
            var floor = BottomZ + Math.Min(1.0, localThickness);
            // Recesses stop 1 mm (or localThickness) above BottomZ, and the outer Min ensures a
            // recess never raises the surface.
            bottomLocalZ = Math.Min(bottomLocalZ, Math.Max(bottomLocalZ - padAdditive, floor));
        }

        return bottomLocalZ;
    }
    /// <summary>
    /// Rise equals tan(angle) × halfWidth × fraction. For example, 5° with halfWidth 40 at uNorm 1
    /// gives about 3.5 mm. Negative angles rise toward uNorm 0.
    /// </summary>
    private static double ProfileHeight(double angleDeg, double halfWidth, double normalized)
    {
        if (Math.Abs(angleDeg) < 1e-6) return 0.0;
        var slope = Math.Tan(Math.Abs(angleDeg) * Math.PI / 180.0);
        var rise = angleDeg > 0.0 ? normalized : 1.0 - normalized;
        return slope * halfWidth * rise;
    }

    private double RetentionLift(double x, double y, double t, double edgeDistance, double crown)
    {
        // A lift of the full crown within 4 mm of the edge, gone by 16 mm.
        var lift = crown * (1.0 - InsoleMath.SmoothRange(4.0, 16.0, edgeDistance));
        var allowance = Math.Clamp(_length * 0.06, 10.0, 18.0);
        var local = Math.Clamp(SampleBilinear(_edgeDistance, x, y), 0.0, allowance);
        // Circular shoulder: rises from the interior at zero slope towards the edge.
        var transition = allowance - Math.Sqrt(Math.Max(0.0, allowance * allowance - (allowance - local) * (allowance - local)));
        // The shoulder uses the blurred grid distance, not the edgeDistance argument, and sits 1
        // mm above the non-negative relief.
        return Math.Max(Math.Max(0.0, BlendedRelief(x, y, t)) + 1.0 + transition, lift);
    }

    private double BlendedRelief(double x, double y, double t)
    {
        var relief = SampleBilinear(_relief, x, y);
        var smooth = SampleBilinear(_smoothRelief, x, y);
        // Raw relief is used up to t 0.74 and fully smoothed relief from t 0.9 toward the toe.
        return InsoleMath.Lerp(relief, smooth, InsoleMath.SmoothRange(0.74, 0.9, t));
    }

    private double SampleBilinear(double[,] grid, double x, double y)
    {
        // Grid coordinates are clamped just below the last index so i + 1 stays in range; points
        // outside the grid take edge values.
        var gx = Math.Clamp((x - _field.X0) / _field.Cell, 0.0, _field.Nx - 1.001);
        var gy = Math.Clamp((y - _field.Y0) / _field.Cell, 0.0, _field.Ny - 1.001);
        var i = (int)gx;
        var j = (int)gy;
        var fx = gx - i;
        var fy = gy - j;
        var bottom = InsoleMath.Lerp(grid[i, j], grid[i + 1, j], fx);
        var top = InsoleMath.Lerp(grid[i, j + 1], grid[i + 1, j + 1], fx);
        return InsoleMath.Lerp(bottom, top, fy);
    }

    /// <summary>
    /// Extiende los valores conocidos hacia las celdas sin dato, capa a capa, con la media
    /// de los vecinos ya conocidos; lo que no alcanza ningún vecino queda a cero.
    /// </summary>
    private static double[,] ExtendFromMask(double[,] values, bool[,] mask)
    {
        var nx = values.GetLength(0);
        var ny = values.GetLength(1);
        // Cells inside the mask keep their original values.
        var result = (double[,])values.Clone();
        var known = (bool[,])mask.Clone();
        var pending = new List<(int I, int J)>();
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                if (!known[i, j]) pending.Add((i, j));

        while (pending.Count > 0)
        {
            var filled = new List<(int I, int J, double V)>();
            var next = new List<(int I, int J)>();
            // Each pass fills only cells adjacent to cells known before the pass. New values are
            // written after the loop, so the visiting order does not matter.
            foreach (var (i, j) in pending)
            {
                double sum = 0;
                var count = 0;
                for (var di = -1; di <= 1; di++)
                    for (var dj = -1; dj <= 1; dj++)
                    {
                        var a = i + di;
                        var b = j + dj;
                        if (a >= 0 && b >= 0 && a < nx && b < ny && known[a, b])
                        {
                            sum += result[a, b];
                            count++;
                        }
                    }

                if (count > 0) filled.Add((i, j, sum / count));
                else next.Add((i, j));
            }

            // Cells unreachable from any known cell are set to zero, so an empty mask yields an
            // all-zero grid.
            if (filled.Count == 0)
            {
                foreach (var (i, j) in next)
                    result[i, j] = 0.0;
                break;
            }

            foreach (var (i, j, v) in filled)
            {
                result[i, j] = v;
                known[i, j] = true;
            }
            pending = next;
        }

        return result;
    }

    private static double LowPercentileInside(double[,] values, PlantarHeightField field, InsoleOutline outline)
    {
        var samples = new List<double>();
        // Samples every second cell, within t 0.03 to 0.97, strictly inside the outline extent and
        // covered.
        for (var i = 0; i < field.Nx; i += 2)
        {
            var x = field.X(i);
            var t = outline.T(x);
            if (t < 0.03 || t > 0.97) continue;
            var (low, high) = outline.ExtentAt(x);
            for (var j = 0; j < field.Ny; j += 2)
            {
                var y = field.Y(j);
                if (y <= low || y >= high || !field.Covered[i, j]) continue;
                samples.Add(values[i, j]);
            }
        }

        if (samples.Count == 0) return 0.0;
        samples.Sort();
        // The index floors count × 0.03; for example, 200 samples select the seventh-lowest value
        // (index 6).
        return samples[(int)(samples.Count * 0.03)];
    }

    private static double DistancePointPolygon(IReadOnlyList<(double X, double Y)> poly, double x, double y)
    {
        var minSq = double.PositiveInfinity;
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            // The modulo joins the last vertex back to the first, closing the contour.
            var b = poly[(i + 1) % poly.Count];
            var dx = b.X - a.X; var dy = b.Y - a.Y; var len2 = dx * dx + dy * dy;
            // Projection onto the segment is clamped to its ends; a zero-length segment uses its
            // start vertex.
            var tt = len2 > 1e-12 ? Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / len2, 0.0, 1.0) : 0.0;
            var ex = a.X + tt * dx - x; var ey = a.Y + tt * dy - y;
            if (ex * ex + ey * ey < minSq) minSq = ex * ex + ey * ey;
        }
        // An empty contour returns positive infinity.
        return Math.Sqrt(minSq);
    }

    private sealed class ElementMeta
    {
        public required InsoleElement Element { get; init; }
        public double Cx { get; init; }
        public double Cy { get; init; }
        public double Cos { get; init; }
        public double Sin { get; init; }
        public double Hx { get; init; }
        public double Hy { get; init; }
        public (double X, double Y) LocalCoordinates(double x, double y)
        {
            var dx = x - Cx;
            var dy = y - Cy;
            // Applies the inverse rotation, so local x runs along the element's length axis.
            return (dx * Cos + dy * Sin, -dx * Sin + dy * Cos);
        }
    }
}
