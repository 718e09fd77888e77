/*
 * Tests the outline builder and the top-surface model of the insole over a height field of the
 * synthetic foot. The field and a default outline are built once and shared, with the medial side
 * fixed to +Y. Top places a probe by t, the fraction of the length from the heel, and u, the
 * position across the width, then asks the surface model for its height. Rise subtracts the
 * default height at the same point, so each assertion isolates one parameter's effect.
 */
using NorroNia.Domain.ValueObjects;
using NorroNia.Engine3D.Generation;
using NorroNia.Engine3D.Processing;

namespace NorroNia.Tests;

/// <summary>Cara superior de la plantilla según los parámetros, sobre la huella del pie sintético.</summary>
public class InsoleSurfaceTests
{
    private static readonly PlantarHeightField Field = PlantarHeightField.Build(SyntheticFoot.Build(), 0.8, 14);
    private static readonly InsoleOutline Outline = BuildOutline();

    private static InsoleOutline BuildOutline()
    {
        var outline = new InsoleOutlineBuilder().Build(Field, new InsoleParameters());
        // Fixing the medial sign to +1 makes u = 1 always the +Y edge, so the signs of u in the
        // assertions below keep their meaning.
        outline.SetMedialSign(1);
        return outline;
    }

    /// <summary>Cota de la cara superior en (t, u) del contorno (u = 1 medial).</summary>
    private static double Top(Action<InsoleParameters> set, double t, double u)
    {
        var p = new InsoleParameters();
        set(p);
        var surface = new InsoleSurfaceModel(Field, Outline, p);
        var x = Outline.HeelX + t * Outline.Length;
        var (low, high) = Outline.ExtentAt(x);
        // Worked: u = 0 is the midpoint between the edges, u = 1 the medial edge and u = −1 the
        // lateral one; multiplying by MedialSign points the offset toward the medial side.
        var y = 0.5 * (low + high) + u * 0.5 * (high - low) * Outline.MedialSign;
        return surface.TopZ(x, y, Outline.SignedDistance(x, y));
    }

    /// <summary>
    /// Rise is zero wherever the changed parameter has no effect, so tests can check both where a
    /// feature raises the top and where it must leave it alone.
    /// </summary>
    private static double Rise(Action<InsoleParameters> set, double t, double u) => Top(set, t, u) - Top(_ => { }, t, u);

    [Fact]
    public void OutlineFollowsTheFootprintWithItsMargins()
    {
        var wide = new InsoleOutlineBuilder().Build(Field, new InsoleParameters { TrimMarginMm = 2, ForefootWidthOffsetMm = 10, ToeExtensionMm = 8, ToeLengthFactor = 1 });
        Assert.InRange(Outline.HeelX, -2.6, -1.6);
        Assert.InRange(Outline.Length, 258, 264);
        Assert.True(Outline.ExtentAt(Outline.HeelX + 0.2 * Outline.Length).Superior > 0);
        // Width at 15 % of the length must not change with the forefoot offset, to the nearest
        // millimetre, while at 72 % the 10 mm offset shows up as 8 to 12 mm more width.
        Assert.Equal(Outline.WidthAt(Outline.HeelX + 0.15 * Outline.Length), wide.WidthAt(Outline.HeelX + 0.15 * Outline.Length), 0);
        Assert.InRange(wide.WidthAt(Outline.HeelX + 0.72 * Outline.Length) - Outline.WidthAt(Outline.HeelX + 0.72 * Outline.Length), 8, 12);
        Assert.InRange(wide.ToeX - Outline.ToeX, 7, 9);

        var shorter = new InsoleOutlineBuilder().Build(Field, new InsoleParameters { ToeLengthFactor = 0.5 });
        // Halving ToeLengthFactor pulls the toe end back by 35 to 45 mm.
        Assert.InRange(Outline.ToeX - shorter.ToeX, 35, 45);
        // FitLength keeps the heel and sets the length to exactly 240, compared after rounding to
        // six decimals.
        var fitted = InsoleOutlineBuilder.FitLength(Outline, 240);
        Assert.Equal((Outline.HeelX, 240), (fitted.HeelX, Math.Round(fitted.Length, 6)));
        // Zero when the wide outline covers the default one's toes, and 35 to 45 mm when the
        // shorter outline leaves them out, matching the ToeX difference above.
        Assert.Equal(0, InsoleOutlineBuilder.ToesOutsideMm(wide, Outline), 2);
        Assert.InRange(InsoleOutlineBuilder.ToesOutsideMm(shorter, Outline), 35, 45);
    }

    [Fact]
    public void ThicknessHeelCupArchesPadsWedgesAndPostsRaiseTheTopWhereTheirNamesSay()
    {
        // Each feature is probed at a (t, u) where it should act, and several also where it must
        // not: the heel cup lifts near the heel edge at t 0.1 but not at t 0.8.
        Assert.InRange(Rise(p => p.HeelCupDepthMm = 20, 0.1, 0.95), 3, 20);
        Assert.Equal(0, Rise(p => p.HeelCupDepthMm = 20, 0.8, 0.95), 3);
        Assert.InRange(Rise(p => p.MedialArchHeightMm = 25, 0.41, 0.6), 2, 25);
        Assert.Equal(0, Rise(p => p.MedialArchHeightMm = 25, 0.41, -0.6), 1);
        Assert.InRange(Rise(p => p.ArchBoostPercent = 50, 0.44, 0.6), 0.3, 10);
        Assert.InRange(Rise(p => p.LateralArchHeightMm = 20, 0.45, -0.6), 2, 20);
        Assert.InRange(Rise(p => p.MetatarsalPadHeightMm = 5, 0.655, 0.05), 4, 5);
        Assert.InRange(Rise(p => p.FirstRadiusElevationMm = 4, 0.72, 0.8), 2, 4);

        // Wedges tilt across the width, so the named side rises more than 2 mm above the opposite
        // side. Posts act only on the rear or the front, with zero rise to six decimals on the
        // other part.
        Assert.True(Rise(p => p.MedialWedgeDeg = 5, 0.5, 0.8) > Rise(p => p.MedialWedgeDeg = 5, 0.5, -0.8) + 2);
        Assert.True(Rise(p => p.LateralWedgeDeg = 5, 0.5, -0.8) > Rise(p => p.LateralWedgeDeg = 5, 0.5, 0.8) + 2);
        Assert.True(Rise(p => p.RearfootPostDeg = 4, 0.1, 0.8) > 1);
        Assert.Equal(0, Rise(p => p.RearfootPostDeg = 4, 0.8, 0.8), 6);
        Assert.True(Rise(p => p.ForefootPostDeg = 4, 0.8, 0.8) > 1);
        Assert.Equal(0, Rise(p => p.ForefootPostDeg = 4, 0.1, 0.8), 6);
    }

    [Theory]
    [InlineData(InsoleElementType.MetatarsalPad, 0, 1)]
    [InlineData(InsoleElementType.RetrocapitalBar, 0, 1)]
    [InlineData(InsoleElementType.HeelLift, -0.2, 1)]
    [InlineData(InsoleElementType.Relief, 0, -1)]
    [InlineData(InsoleElementType.AntiValgusBar, 0, 1)]
    [InlineData(InsoleElementType.MortonExtension, 0, -1)]
    [InlineData(InsoleElementType.HeelHorseshoe, 0, -1)]
    [InlineData(InsoleElementType.KineticWedge, 0, 1)]
    [InlineData(InsoleElementType.MetatarsalOlive, 0, 1)]
    public void EachElementRaisesOrRelievesTheTopWhereItSits(InsoleElementType type, double dt, int sign)
    {
        var e = InsoleElement.CreateDefault(type);
        // Probes at the element's own T, shifted by dt for the heel lift, and its U. Sign +1
        // expects a raise of more than 0.5 mm and −1 a relief.
        var rise = Rise(p => p.Elements.Add(e), e.T + dt, e.U);
        Assert.True(rise * sign > 0.5, $"{type}: {rise:0.00} mm");
        // The same element restricted to InsoleElementSide.Left must have no effect to nine
        // decimals, here where the medial sign is +1; the left design in the generator tests has
        // −1.
        Assert.Equal(0, Rise(p => p.Elements.Add(new InsoleElement { Type = type, T = e.T, U = e.U, LengthMm = e.LengthMm, WidthMm = e.WidthMm, HeightMm = e.HeightMm, Side = InsoleElementSide.Left }), e.T + dt, e.U), 9);
    }
}
