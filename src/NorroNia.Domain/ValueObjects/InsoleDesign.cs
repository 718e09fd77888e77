/*
 * Defines the value objects for insole design. InsoleParameters holds shaping settings, an
 * optional imported outline made of PlanarPoints, optional InsoleDesignSettings, and a list of
 * InsoleElement add-ons. InsoleParameters.Clone builds new outline points, new settings and new
 * elements, so changes to the copy do not reach the original. InsoleElement places each add-on by
 * normalised T and U with sizes in millimetres. CreateDefault gives each element type its starting
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroNia.Domain.ValueObjects;

/// <summary>
/// Ajustes de diseño de la plantilla.
/// </summary>
public sealed class InsoleDesignSettings
{
    /// <summary>Id del escaneo izquierdo del paciente, o null.</summary>
    public Guid? LeftScanId { get; set; }
    /// <summary>Id del escaneo derecho del paciente, o null.</summary>
    public Guid? RightScanId { get; set; }
    /// <summary>Fascitis plantar.</summary>
    public bool CondFasciitis { get; set; } = false;
    /// <summary>Síndrome metatarsal.</summary>
    public bool CondMetatarsalgia { get; set; } = false;
    /// <summary>Pie plano / hiperpronador.</summary>
    public bool CondFlat { get; set; } = false;
    /// <summary>
    /// The condition flags are independent booleans, so nothing here stops contradictory
    /// combinations such as CondFlat and CondCavus both being true.
    /// </summary>
    public bool CondCavus { get; set; } = false;   // pie cavo
    public bool CondDiabetic { get; set; } = false;   // pie diabético
    public bool CondHallux { get; set; } = false;   // hallux
    /// <summary>Receta del podólogo en texto libre.</summary>
    public string? PrescriptionText { get; set; } = null;
    /// <summary>Capa de confort.</summary>
    public bool ComfortLayer { get; set; } = false;
    /// <summary>Casco abierto.</summary>
    public bool OpenBottom { get; set; } = false;
    public string? ViewMode { get; set; }

    /// <summary>
    /// MemberwiseClone is enough here because every property is a value type, a nullable Guid or a
    /// string. The copy also covers the properties declared below this line.
    /// </summary>
    public InsoleDesignSettings Clone() => (InsoleDesignSettings)MemberwiseClone();

    public bool MirrorMissing { get; set; } = true;
    public bool MatchLength { get; set; } = true;
    public string Preset { get; set; } = "Confort";
    public int ActivityIndex { get; set; } = 1;
    /// <summary>
    /// The zone densities default to 35, 20 and 12, and nothing here enforces an order or range
    /// between them.
    /// </summary>
    public int HeelDensity { get; set; } = 35;
    public int MidDensity { get; set; } = 20;
    public int ForeDensity { get; set; } = 12;
    public string Material { get; set; } = "TPU 95A";
    public string Pattern { get; set; } = "gyroid";
    public int WallLoops { get; set; } = 2;
    public int TopLayers { get; set; } = 5;
    public int BottomLayers { get; set; } = 4;
    public double ComfortMm { get; set; } = 3.0;
    public int ComfortDensity { get; set; } = 10;
    public string BaseColor { get; set; } = "Rosa";
    public bool Engrave { get; set; } = true;
    /// <summary>
    /// EngraveText starts empty even though Engrave defaults to true.
    /// </summary>
    public string EngraveText { get; set; } = string.Empty;
}

/// <summary>
/// Elemento libre posicionado encima de la plantilla. Se define en coordenadas normalizadas
/// sobre el plano long–transversal de la plantilla:
/// <list type="bullet">
/// <item><c>T</c> — posición longitudinal, 0 = talón.</item>
/// <item><c>U</c> — posición transversal, 0.5 = centro.</item>
/// <item><c>HeightMm</c> — altura sobre la plantilla.</item>
/// <item><c>LengthMm</c> y <c>WidthMm</c> — tamaño longitudinal y transversal.</item>
/// </list>
/// </summary>
public sealed class InsoleElement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public InsoleElementType Type { get; set; }
    public InsoleElementSide Side { get; set; }

    /// <summary>
    /// A new element starts at T = 0 and U = 0 unless CreateDefault or the caller sets them.
    /// </summary>
    public double T { get; set; }
    public double U { get; set; }

    public double LengthMm { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }

    /// <summary>
    /// No default in CreateDefault sets RotationDeg, so it stays 0.
    /// </summary>
    public double RotationDeg { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>Si el elemento se aplicará a la plantilla del lado indicado.</summary>
    public bool AppliesTo(bool isLeft) =>
        Enabled && (Side == InsoleElementSide.Both ||
                    (Side == InsoleElementSide.Left) == isLeft);

    /// <summary>
    /// A type with no Spanish label falls back to its enum name.
    /// </summary>
    public string DisplayName => Type switch
    {
        InsoleElementType.MetatarsalPad => "Almohadilla metatarsal",
        InsoleElementType.RetrocapitalBar => "Barra retrocapital",
        InsoleElementType.Relief => "Descarga",
        InsoleElementType.Hole => "Hueco pasante",
        InsoleElementType.HeelLift => "Alza de talón",
        InsoleElementType.MortonExtension => "Extensión de Morton",
        InsoleElementType.KineticWedge => "Cuña cinética (1.er MTT)",
        InsoleElementType.HeelHorseshoe => "Herradura para espolón",
        InsoleElementType.AntiValgusBar => "Barra antivalgo",
        InsoleElementType.MetatarsalOlive => "Oliva metatarsal",
        _ => Type.ToString()
    };

    /// <summary>
    /// The clone keeps the same Id as the original, so a duplicate that must be distinct needs a
    /// new Id assigned.
    /// </summary>
    public InsoleElement Clone() => (InsoleElement)MemberwiseClone();

    /// <summary>Elemento nuevo con tamaños por defecto razonables para su tipo.</summary>
    public static InsoleElement CreateDefault(InsoleElementType type) => type switch
    {
        InsoleElementType.MetatarsalPad => new() { Type = type, T = 0.64, U = 0.05, LengthMm = 32, WidthMm = 24, HeightMm = 5 },
        InsoleElementType.RetrocapitalBar => new() { Type = type, T = 0.63, U = 0.00, LengthMm = 16, WidthMm = 70, HeightMm = 4 },
        InsoleElementType.Relief => new() { Type = type, T = 0.72, U = 0.70, LengthMm = 24, WidthMm = 22, HeightMm = 2.5 },
        InsoleElementType.Hole => new() { Type = type, T = 0.17, U = 0.10, LengthMm = 22, WidthMm = 18, HeightMm = 0 },
        InsoleElementType.HeelLift => new() { Type = type, T = 0.38, U = 0.00, LengthMm = 0, WidthMm = 0, HeightMm = 6 },
        InsoleElementType.MortonExtension => new() { Type = type, T = 0.84, U = 0.62, LengthMm = 70, WidthMm = 26, HeightMm = 2.5 },
        InsoleElementType.KineticWedge => new() { Type = type, T = 0.70, U = 0.68, LengthMm = 30, WidthMm = 24, HeightMm = 2.5 },
        InsoleElementType.HeelHorseshoe => new() { Type = type, T = 0.17, U = 0.10, LengthMm = 40, WidthMm = 36, HeightMm = 3 },
        InsoleElementType.AntiValgusBar => new() { Type = type, T = 0.38, U = 0.62, LengthMm = 70, WidthMm = 30, HeightMm = 4 },
        InsoleElementType.MetatarsalOlive => new() { Type = type, T = 0.66, U = 0.00, LengthMm = 28, WidthMm = 14, HeightMm = 4 },
        _ => new() { Type = type }
    };
}

/// <summary>Punto en el plano XY (mm), contorno de la plantilla.</summary>
public sealed class PlanarPoint
{
    public double X { get; set; }
    public double Y { get; set; }
    public PlanarPoint() { }
    public PlanarPoint(double x, double y) { X = x; Y = y; }
}

/// <summary>
/// This is a mutable set of settings whose only defaults come from the property initializers.
/// Nothing here clamps values to a range.
/// </summary>
public sealed class InsoleParameters
{
    public double ThicknessMm { get; set; } = 3.5;
    public double HeelCupDepthMm { get; set; } = 12.0;
    public double MedialArchHeightMm { get; set; } = 0.0;
    public double ArchBoostPercent { get; set; }
    public double LateralArchHeightMm { get; set; } = 0.0;
    public double MetatarsalPadHeightMm { get; set; } = 0.0;
    public double FirstRadiusElevationMm { get; set; } = 0.0;
    public double MedialWedgeDeg { get; set; } = 0.0;
    public double LateralWedgeDeg { get; set; } = 0.0;
    public double RearfootPostDeg { get; set; } = 0.0;
    public double ForefootPostDeg { get; set; } = 0.0;
    public double BevelEdgeMm { get; set; } = 2.0;
    public double TrimMarginMm { get; set; } = 2.0;
    public double ToeLengthFactor { get; set; } = 1.0;
    public double HeelWidthOffsetMm { get; set; } = 0.0;
    public double MidfootWidthOffsetMm { get; set; } = 0.0;
    public double ForefootWidthOffsetMm { get; set; } = 0.0;
    public double ToeExtensionMm { get; set; } = 0.0;
    public double ToeMarginMm { get; set; } = 2.0;
    public double WallFlareDeg { get; set; } = 20.0;
    public double RimLipMm { get; set; } = 2.0;
    /// <summary>Largo objetivo de la plantilla en mm.</summary>
    public double TargetLengthMm { get; set; } = 0.0;
    /// <summary>Contorno en planta de la plantilla de calzado importada (mm).</summary>
    public List<PlanarPoint>? ShoeTemplateOutline { get; set; } = null;
    /// <summary>Nombre para mostrar del contorno importado (solo informativo).</summary>
    public string? ShoeTemplateName { get; set; } = null;
    /// <summary>Conservar la forma del contorno importado.</summary>
    public bool ShoeTemplateKeepShape { get; set; } = false;
    /// <summary>Cubrir también los dedos con el contorno importado.</summary>
    public bool ShoeTemplateCoverToes { get; set; } = false;
    /// <summary>Ajustes de diseño. Ver <see cref="InsoleDesignSettings"/>.</summary>
    public InsoleDesignSettings? Design { get; set; }
    /// <summary>Elementos libres posicionados encima de la plantilla.</summary>
    public List<InsoleElement> Elements { get; set; } = new();
    /// <summary>0 = calco más suave, 1 = detalle completo.</summary>
    public double ScanFidelity { get; set; } = 1.0;
    public bool MirrorMedial { get; set; } = false;
    public bool FlipScan { get; set; } = false;
    /// <summary>
    /// FootSide and GenerationMode have no initializer, so they start at the enum value 0.
    /// </summary>
    public NorroNia.Domain.Enums.FootSide FootSide { get; set; }
    public NorroNia.Domain.Enums.GenerationMode GenerationMode { get; set; }
    public bool InputAlreadyOriented { get; set; }

    /// <summary>
    /// Every property is copied by name, so a newly added property must also be listed here or the
    /// copy gets its default. Outline points and elements are rebuilt one by one, and a null Design
    /// stays null. Cloned elements keep their Ids.
    /// </summary>
    public InsoleParameters Clone() => new()
    {
        ThicknessMm = ThicknessMm,
        HeelCupDepthMm = HeelCupDepthMm,
        MedialArchHeightMm = MedialArchHeightMm,
        ArchBoostPercent = ArchBoostPercent,
        LateralArchHeightMm = LateralArchHeightMm,
        MetatarsalPadHeightMm = MetatarsalPadHeightMm,
        FirstRadiusElevationMm = FirstRadiusElevationMm,
        MedialWedgeDeg = MedialWedgeDeg,
        LateralWedgeDeg = LateralWedgeDeg,
        RearfootPostDeg = RearfootPostDeg,
        ForefootPostDeg = ForefootPostDeg,
        BevelEdgeMm = BevelEdgeMm,
        TrimMarginMm = TrimMarginMm,
        ToeLengthFactor = ToeLengthFactor,
        ScanFidelity = ScanFidelity,
        HeelWidthOffsetMm = HeelWidthOffsetMm,
        MidfootWidthOffsetMm = MidfootWidthOffsetMm,
        ForefootWidthOffsetMm = ForefootWidthOffsetMm,
        ToeExtensionMm = ToeExtensionMm,
        ToeMarginMm = ToeMarginMm,
        WallFlareDeg = WallFlareDeg,
        RimLipMm = RimLipMm,
        TargetLengthMm = TargetLengthMm,
        ShoeTemplateOutline = ShoeTemplateOutline?.Select(q => new PlanarPoint(q.X, q.Y)).ToList(),
        ShoeTemplateName = ShoeTemplateName,
        ShoeTemplateKeepShape = ShoeTemplateKeepShape,
        ShoeTemplateCoverToes = ShoeTemplateCoverToes,
        Design = Design?.Clone(),
        Elements = Elements.Select(e => e.Clone()).ToList(),
        MirrorMedial = MirrorMedial,
        FlipScan = FlipScan,
        FootSide = FootSide,
        GenerationMode = GenerationMode,
        InputAlreadyOriented = InputAlreadyOriented,
    };

    /// <summary>
    /// This is the same as new(), with every property initializer applied.
    /// </summary>
    public static InsoleParameters Default() => new();
}
