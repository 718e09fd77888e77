using NorroNia.Domain;

namespace NorroNia.Engine3D.Generation;

/// <summary>Medidas tomadas del pie. Las longitudes, en milímetros sobre el plano del pie; las áreas, en centímetros cuadrados.</summary>
public sealed class FootMeasurements
{
    /// <summary>Umbrales del índice del arco para clasificar la huella.</summary>
    public const double ClearlyHighArch = 0.19;
    /// <summary>
    /// Also the inclusive upper limit of the medium-low class; anything above it is low.
    /// </summary>
    public const double ClearlyLowArch = 0.28;

    /// <summary>Largo del pie (mm).</summary>
    public double LengthMm { get; init; }
    /// <summary>Ancho en las cabezas metatarsales (mm).</summary>
    public double BallWidthMm { get; init; }
    /// <summary>Ancho del talón (mm).</summary>
    public double HeelWidthMm { get; init; }
    /// <summary>Altura del arco (mm).</summary>
    public double ArchHeightMm { get; init; }
    /// <summary>Índice del arco.</summary>
    public double ArchIndex { get; init; }
    /// <summary>Área de contacto del retropié (cm²).</summary>
    public double RearContactCm2 { get; init; }
    /// <summary>Área de contacto del mediopié (cm²).</summary>
    public double MidContactCm2 { get; init; }
    /// <summary>Área de contacto del antepié (cm²).</summary>
    public double ForeContactCm2 { get; init; }
    /// <summary>Área de contacto total (cm²).</summary>
    public double TotalContactCm2 => RearContactCm2 + MidContactCm2 + ForeContactCm2;
    /// <summary>Contacto medial en porcentaje (0–100).</summary>
    public double MedialContactPercent { get; init; }
    /// <summary>Centro del área de contacto, X (mm).</summary>
    public double ContactCenterXMm { get; init; }
    /// <summary>Centro del área de contacto, Y (mm).</summary>
    public double ContactCenterYMm { get; init; }

    /// <summary>Clase de huella según el índice del arco.</summary>
    public string ArchType => DescribeArch(ArchIndex);

    /// <summary>Clasificación de la huella por el índice del arco.</summary>
    public static string DescribeArch(double index)
    {
        // Zero or a negative index counts as no data.
        if (index <= 0) return Str.ArchNoData;
        if (index < ClearlyHighArch) return Str.ArchHigh;
        // 0.19 itself falls here, since the high class uses <.
        if (index < 0.21) return Str.ArchMidHigh;
        // Both ends go to this class: 0.21 and 0.26 are medium.
        if (index <= 0.26) return Str.ArchMid;
        // 0.27 and 0.28 are medium-low; 0.29 is low.
        if (index <= ClearlyLowArch) return Str.ArchMidLow;
        return Str.ArchLow;
    }
}
