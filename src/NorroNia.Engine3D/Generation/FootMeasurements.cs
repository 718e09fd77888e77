using NorroNia.Domain;

namespace NorroNia.Engine3D.Generation;

/// <summary>Ayaktan ölçülen metrikler. Ölçüler ayak düzleminde milimetre, alanlar santimetre karedir.</summary>
public sealed class FootMeasurements
{
    /// <summary>Kemer sınıflandırmasında kullanılan Arch Index eşikleri.</summary>
    public const double ClearlyHighArch = 0.19;
    public const double ClearlyLowArch = 0.28;

    /// <summary>Ayak uzunluğu (mm).</summary>
    public double LengthMm { get; init; }
    /// <summary>Metatars (top) genişliği (mm).</summary>
    public double BallWidthMm { get; init; }
    /// <summary>Topuk genişliği (mm).</summary>
    public double HeelWidthMm { get; init; }
    /// <summary>Kemer yüksekliği (mm).</summary>
    public double ArchHeightMm { get; init; }
    /// <summary>Arch Index.</summary>
    public double ArchIndex { get; init; }
    /// <summary>Topuk bölgesi temas alanı (cm²).</summary>
    public double RearContactCm2 { get; init; }
    /// <summary>Orta ayak bölgesi temas alanı (cm²).</summary>
    public double MidContactCm2 { get; init; }
    /// <summary>Ön ayak (metatars) bölgesi temas alanı (cm²).</summary>
    public double ForeContactCm2 { get; init; }
    /// <summary>Toplam temas alanı (cm²).</summary>
    public double TotalContactCm2 => RearContactCm2 + MidContactCm2 + ForeContactCm2;
    /// <summary>Medial teması yüzde olarak (0–100).</summary>
    public double MedialContactPercent { get; init; }
    /// <summary>Temas alanı merkezi X (mm).</summary>
    public double ContactCenterXMm { get; init; }
    /// <summary>Temas alanı merkezi Y (mm).</summary>
    public double ContactCenterYMm { get; init; }

    /// <summary>ArchIndex'ten kemer sınıfını türetir.</summary>
    public string ArchType => DescribeArch(ArchIndex);

    /// <summary>Arch Index'ten kemer sınıflandırması.</summary>
    public static string DescribeArch(double index)
    {
        if (index <= 0) return Str.ArchNoData;
        if (index < ClearlyHighArch) return Str.ArchHigh;
        if (index < 0.21) return Str.ArchMidHigh;
        if (index <= 0.26) return Str.ArchMid;
        if (index <= ClearlyLowArch) return Str.ArchMidLow;
        return Str.ArchLow;
    }
}
