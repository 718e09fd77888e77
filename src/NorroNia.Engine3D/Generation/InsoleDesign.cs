using System.Windows.Media.Media3D;
using NorroNia.Domain;
using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Domain.ValueObjects;

namespace NorroNia.Engine3D.Generation;

/// <summary>Medidas de la plantilla.</summary>
public sealed class InsoleMeasurements
{
    /// <summary>Largo (mm).</summary>
    public double LengthMm { get; init; }
    /// <summary>Ancho (mm).</summary>
    public double WidthMm { get; init; }
    /// <summary>Altura máxima (mm).</summary>
    public double HeightMm { get; init; }
    /// <summary>Grosor en el talón (mm).</summary>
    public double HeelThicknessMm { get; init; }
    /// <summary>Grosor en el arco (mm).</summary>
    public double ArchThicknessMm { get; init; }
    /// <summary>Grosor en el antepié (mm).</summary>
    public double ForefootThicknessMm { get; init; }
    /// <summary>Altura de la copa de talón (mm).</summary>
    public double HeelCupHeightMm { get; init; }
    /// <summary>Volumen (cm³).</summary>
    public double VolumeCm3 { get; init; }
    /// <summary>Gramos de TPU macizo = VolumeCm3 × 1,21.</summary>
    public double SolidTpuGrams => VolumeCm3 * 1.21;
}

/// <summary>Resultado de InsoleGeneratorEngine.Design.</summary>
public sealed class InsoleDesign
{
    /// <summary>Malla sólida y estanca.</summary>
    public required Mesh3D Mesh { get; init; }
    /// <summary>Pie izquierdo o derecho.</summary>
    public required FootSide Side { get; init; }
    /// <summary>Contorno de la plantilla.</summary>
    public required InsoleOutline Outline { get; init; }
    /// <summary>Z de la suela, sobre el suelo (mm).</summary>
    public required double BottomZ { get; init; }
    /// <summary>Z más alta de la cara superior (mm).</summary>
    public required double TopMaxZ { get; init; }
    /// <summary>Medidas tomadas del pie.</summary>
    public FootMeasurements Foot { get; init; } = new();
    /// <summary>Medidas de la plantilla.</summary>
    public InsoleMeasurements Insole { get; init; } = new();
    /// <summary>Avisos de fabricación.</summary>
    public List<string> Warnings { get; init; } = [];
    /// <summary>Divide la plantilla sólida a la altura dada (mm) en dos sólidos estancos:
    /// la base y la capa superior.</summary>
    public required Func<double, (Mesh3D Bottom, Mesh3D TopLayer)> SplitTopLayer { get; init; }

    /// <summary>Pasa el punto (x, y) del plano del pie a las coordenadas anatómicas del contorno.</summary>
    public (double T, double U) ToAnatomical(double x, double y) => (Outline.T(x), Outline.U(x, y));
}
