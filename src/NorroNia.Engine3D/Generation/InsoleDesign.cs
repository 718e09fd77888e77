using System.Windows.Media.Media3D;
using NorroNia.Domain;
using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Domain.ValueObjects;

namespace NorroNia.Engine3D.Generation;

/// <summary>Tabanlık metrikleri.</summary>
public sealed class InsoleMeasurements
{
    /// <summary>Uzunluk (mm).</summary>
    public double LengthMm { get; init; }
    /// <summary>Genişlik (mm).</summary>
    public double WidthMm { get; init; }
    /// <summary>Zirve yükseklik (mm).</summary>
    public double HeightMm { get; init; }
    /// <summary>Topuk kalınlığı (mm).</summary>
    public double HeelThicknessMm { get; init; }
    /// <summary>Kemer kalınlığı (mm).</summary>
    public double ArchThicknessMm { get; init; }
    /// <summary>Ön ayak kalınlığı (mm).</summary>
    public double ForefootThicknessMm { get; init; }
    /// <summary>Topuk yuvası yüksekliği (mm).</summary>
    public double HeelCupHeightMm { get; init; }
    /// <summary>Hacim (cm³).</summary>
    public double VolumeCm3 { get; init; }
    /// <summary>Katı TPU gramajı = VolumeCm3 × 1.21.</summary>
    public double SolidTpuGrams => VolumeCm3 * 1.21;
}

/// <summary>InsoleGeneratorEngine.Design çıktısı.</summary>
public sealed class InsoleDesign
{
    /// <summary>Watertight katı mesh.</summary>
    public required Mesh3D Mesh { get; init; }
    /// <summary>Sol/sağ ayak.</summary>
    public required FootSide Side { get; init; }
    /// <summary>Tabanlık dış çizgisi.</summary>
    public required InsoleOutline Outline { get; init; }
    /// <summary>Taban yüzeyinin zemin Z'si (mm).</summary>
    public required double BottomZ { get; init; }
    /// <summary>Tepe yüzeyinin en yüksek Z'si (mm).</summary>
    public required double TopMaxZ { get; init; }
    /// <summary>Ayaktan ölçülen metrikler.</summary>
    public FootMeasurements Foot { get; init; } = new();
    /// <summary>Tabanlık metrikleri.</summary>
    public InsoleMeasurements Insole { get; init; } = new();
    /// <summary>Üretim uyarıları.</summary>
    public List<string> Warnings { get; init; } = [];
    /// <summary>Katı tabanlığı verilen yükseklikte (mm) taban ve üst katman olarak iki ayrı
    /// watertight katıya böler.</summary>
    public required Func<double, (Mesh3D Bottom, Mesh3D TopLayer)> SplitTopLayer { get; init; }

    /// <summary>Ayak düzlemindeki (x, y) noktasını dış çizginin anatomik koordinatlarına çevirir.</summary>
    public (double T, double U) ToAnatomical(double x, double y) => (Outline.T(x), Outline.U(x, y));
}
