using NorroNia.Domain.ValueObjects;

namespace NorroNia.Engine3D.Generation;

/// <summary>
/// Entrada clínica del plantillero para la receta asistida: edad, peso, talla,
/// nivel de actividad, condición podológica y (si hay escaneo) la huella plantar
/// del paciente. Todo lo opcional puede quedar a null y la receta seguirá
/// funcionando con las condiciones clínicas marcadas.
/// </summary>
public sealed class PrescriptionInput
{
    public int AgeYears { get; init; } = 30;
    public double? WeightKg { get; init; }
    public double? HeightCm { get; init; }
    public ActivityLevel Activity { get; init; } = ActivityLevel.Normal;
    public FootCondition Conditions { get; init; }
    public FootMeasurements? Foot { get; init; }
}

/// <summary>
/// Mezcla de parámetros de impresión recomendada (material, paredes, capas y
/// los 3 niveles de densidad).
/// </summary>
public sealed class PrintRecommendation
{
    public string Material { get; init; } = FilamentKind.Tpu;
    public int WallLoops { get; init; } = 2;
    public int TopLayers { get; init; } = 5;
    public int BottomLayers { get; init; } = 4;
    public int HeelDensity { get; init; } = 30;
    public int MidDensity { get; init; } = 20;
    public int ForeDensity { get; init; } = 12;
    public string Pattern { get; init; } = PrintPattern.Gyroid;
}

/// <summary>Resultado de <see cref="InsolePrescriptionService.Apply"/>.</summary>
public sealed class Prescription
{
    /// <summary>Mezcla de impresión recomendada.</summary>
    public PrintRecommendation Print { get; init; } = new();

    /// <summary>Elementos de apoyo recomendados (almohadilla metatarsal, calces…).</summary>
    public List<InsoleElement> Elements { get; init; } = [];

    /// <summary>Auditoría en lenguaje llano de cada decisión.</summary>
    public List<string> Reasons { get; init; } = [];
}

/// <summary>
/// Receta determinista de plantilla: edad + peso + actividad + condición
/// podológica + huella plantar del escaneo → parámetros de esculpido de
/// <see cref="InsoleParameters"/> y mezcla de impresión recomendada.
/// </summary>
public static class InsolePrescriptionService
{
    /// <summary>Aplica la receta sobre <paramref name="p"/> ("Aplicar receta").</summary>
    public static Prescription Apply(PrescriptionInput input, InsoleParameters p)
    {
        var reasons = new List<string>();
        var elements = new List<InsoleElement>();
        var conditions = input.Conditions;

        // Toddlers are also children. The thresholds are < 6, < 12 and ≥ 65 years.
        bool isChild = input.AgeYears < 12;
        bool isToddler = input.AgeYears < 6;
        bool isSenior = input.AgeYears >= 65;
        bool diabetic = conditions.HasFlag(FootCondition.Diabetic);

        // Pie plano infantil: se trata como pie plano pediátrico.
        if (isChild && conditions.HasFlag(FootCondition.FlatFoot))
        {
            // This runs before anything reads the flags. pediatricFlat is captured here, so it
            // does not see the flags added later from the scan.
            conditions = (conditions & ~FootCondition.FlatFoot) | FootCondition.PediatricFlatFoot;
        }
        bool pediatricFlat = conditions.HasFlag(FootCondition.PediatricFlatFoot);

        // Missing weight defaults to 30 kg for children and 75 kg otherwise.
        double weight = input.WeightKg ?? (isChild ? 30 : 75);
        if (input.WeightKg is null)
        {
            reasons.Add($"Sin peso indicado: se asume {weight:0} kg de referencia en el cálculo de soporte.");
        }

        // IMC orientativo (sobrepeso/obesidad desplaza a más soporte): solo si
        // hay peso y talla.
        double? bmi = input.WeightKg is double wk && input.HeightCm > 50
            ? wk / Math.Pow(input.HeightCm!.Value / 100.0, 2) : null;

        // Índice de esfuerzo EFECTIVO (kg-equivalentes): la actividad pondera
        // el peso — sedentaria puntúa más bajo, deportiva más alto.
        double weightEquiv = weight * input.Activity switch
        {
            ActivityLevel.Sedentary => 0.9,
            ActivityLevel.Sport => 1.25,
            _ => 1.0,
        };

        // Calibre del soporte por escalón de esfuerzo efectivo.
        p.ThicknessMm = weightEquiv switch
        {
            < 40 => 2.5,
            < 60 => 3.0,
            < 85 => 3.5,
            < 110 => 4.0,
            _ => 4.5,
        };
        reasons.Add($"Peso {weight:0} kg, actividad {ActivityLabel(input.Activity)} → soporte de {p.ThicknessMm:0.0} mm.");

        // Paredes y densidades de relleno según el esfuerzo efectivo.
        int paredes = weightEquiv switch { < 60 => 2, < 100 => 3, _ => 4 };
        // Example: an effort of 75 gives heel 31, mid 23 and fore 14. Math.Round takes 13.5 to the
        // even value 14.
        int heelDensity = (int)Math.Round(Math.Clamp(12 + weightEquiv * 0.25, 18, 50));
        int midDensity = (int)Math.Round(Math.Clamp(heelDensity - 8.0, 12, 40));
        int foreDensity = (int)Math.Round(Math.Clamp(6 + weightEquiv * 0.1, 10, 25));
        string material = FilamentKind.Tpu;
        reasons.Add($"Densidad de relleno: talón {heelDensity} %, medio {midDensity} %, antepié {foreDensity} %; {paredes} paredes.");

        // A null BMI never matches.
        if (bmi is >= 30)
        {
            paredes = Math.Max(paredes, 3);
            heelDensity = Math.Min(55, heelDensity + 5);
            reasons.Add($"IMC {bmi:0.0}: refuerzo de densidad y paredes por sobrepeso/obesidad.");
        }

        // Geometría base: se parte de valores neutros.
        p.HeelCupDepthMm = 12;
        p.RimLipMm = 2;
        p.MedialArchHeightMm = 0;
        p.ArchBoostPercent = 0;
        p.LateralArchHeightMm = 0;
        p.RearfootPostDeg = 0;
        p.ForefootPostDeg = 0;
        p.MetatarsalPadHeightMm = 0;
        p.FirstRadiusElevationMm = 0;

        if (isChild)
        {
            p.ToeExtensionMm = Math.Max(p.ToeExtensionMm, 5);
            // Child and senior both select PLA. The diabetic branch later replaces this with TPU.
            material = "PLA";
            reasons.Add("Puntera con más juego (+5 mm mínimo) por el crecimiento del pie infantil.");
        }
        if (isSenior)
        {
            material = "PLA";
            foreDensity = Math.Max(10, foreDensity - 3);
            reasons.Add("Adulto mayor: antepié más blando para mayor comodidad.");
        }

        // ---- Huella plantar del escaneo → decisiones clínicas ----
        FootMeasurements? foot = input.Foot;
        // An ArchIndex of 0 (no contact measured) is handled as if there were no scan.
        if (foot is not null && foot.ArchIndex > 0)
        {
            // Checked first, so a flat-looking print in a toddler never adds a flag.
            if (foot.ArchIndex > 0.26 && isToddler && !pediatricFlat)
            {
                reasons.Add("En menores de 6 años el pie PLANO es FISIOLÓGICO: se descarta soporte pediátrico por la huella.");
            }
            else if (foot.ArchIndex > FootMeasurements.ClearlyLowArch && !conditions.HasFlag(FootCondition.CavusFoot))
            {
                // Flat is not added when cavus is already marked. Cavus is added only without a
                // flat or pediatric flag.
                conditions |= isChild ? FootCondition.PediatricFlatFoot : FootCondition.FlatFoot;
            }
            else if (foot.ArchIndex < FootMeasurements.ClearlyHighArch && !conditions.HasFlag(FootCondition.FlatFoot) && !pediatricFlat)
            {
                conditions |= FootCondition.CavusFoot;
            }
            reasons.Add($"Huella escaneada: índice del arco {foot.ArchIndex:0.000} → {foot.ArchType.ToLowerInvariant()}.");
            // Only warns when the index lies in a borderline band and no flat or cavus flag was
            // set.
            if ((foot.ArchIndex is > 0.26 and <= FootMeasurements.ClearlyLowArch || foot.ArchIndex is >= FootMeasurements.ClearlyHighArch and < 0.21)
                && !conditions.HasFlag(FootCondition.FlatFoot) && !conditions.HasFlag(FootCondition.CavusFoot))
            {
                reasons.Add("Arco en zona límite: revisar el examen clínico antes de imprimir (los defaults neutros se mantienen).");
            }
        }

        // Escala de los elementos según la longitud del pie escaneado.
        double escala = foot is not null && foot.LengthMm > 50
            ? Math.Clamp(foot.LengthMm / 260, 0.5, 1.2)
            : isChild ? 0.65 : 1.0;
        // Arco deducido de la huella ESCANEADA (mm reales).
        double archMmReceta = foot?.ArchHeightMm ?? 0;

        // The three flat-foot branches exclude each other, with pediatric checked first. Cavus is
        // handled separately after them.
        if (conditions.HasFlag(FootCondition.PediatricFlatFoot) && isToddler)
        {
            // Para <6 años el pie plano es fisiológico → plataforma mínima y
            // casi plana.
            p.HeelCupDepthMm = 16;
            string expresion = ExpresionPlataformaPlantar(1.0, 8 * escala);
            p.RearfootPostDeg = 0;
            reasons.Add($"Pie plano PEDIÁTRICO (<6 años, FISIOLÓGICO): plataforma media interna casi plana {expresion}SIN corrección agresiva.");
        }
        else if (conditions.HasFlag(FootCondition.PediatricFlatFoot))
        {
            p.HeelCupDepthMm = 20;
            string expresion = ExpresionPlataformaPlantar(2.5, 12 * escala);
            p.RearfootPostDeg = 2;
            reasons.Add($"Pie plano PEDIÁTRICO (6–12 años): refuerzo medial {expresion}Postes de retropié a 2° y copa profunda 20 mm.");
        }
        else if (conditions.HasFlag(FootCondition.FlatFoot))
        {
            double elevacionMm = bmi is >= 30 ? 1.5 : 2.0;
            p.HeelCupDepthMm = 16;
            string expresion = ExpresionPlataformaPlantar(elevacionMm, 12 * escala);
            p.RearfootPostDeg = 2;
            reasons.Add($"Pie plano: refuerzo de la pared MEDIAL {expresion}Copa profunda 16 mm estabilizadora y postes de retropié a 2°.");
        }

        if (conditions.HasFlag(FootCondition.CavusFoot))
        {
            p.LateralArchHeightMm = Math.Round(6 * escala);
            // Max keeps any deeper cup already set by a flat-foot branch.
            p.HeelCupDepthMm = Math.Max(p.HeelCupDepthMm, 14);
            foreDensity = Math.Max(10, foreDensity - 2);
            reasons.Add("Pie cavo: apoyo del arco lateral 6 mm, copa de 14 mm mínimo y antepié más blando; NUNCA valgo forzado.");
        }

        // ---- Otras afecciones clínicas ----
        if (conditions.HasFlag(FootCondition.PlantarFasciitis))
        {
            p.HeelCupDepthMm = Math.Max(p.HeelCupDepthMm, 16);
            heelDensity = Math.Max(15, heelDensity - 8);
            // Calce en el TACÓN.
            var calce = InsoleElement.CreateDefault(InsoleElementType.KineticWedge);
            calce.T = 0.17;
            calce.U = 0.10;
            calce.LengthMm = Math.Round(22 * escala);
            calce.WidthMm = Math.Round(20 * escala);
            calce.HeightMm = 2.5;
            elements.Add(calce);
            reasons.Add("Fascitis plantar: calce en tacón y talón más blando para amortiguar el retropié.");
        }

        if (conditions.HasFlag(FootCondition.Metatarsalgia))
        {
            // Almohadilla metatarsal sobre los metatarsos centrales.
            var padM = InsoleElement.CreateDefault(InsoleElementType.MetatarsalPad);
            padM.T = 0.62;
            padM.U = 0.05;
            padM.LengthMm = Math.Round(32 * escala);
            padM.WidthMm = Math.Round(24 * escala);
            padM.HeightMm = weight > 90 ? 4 : 5;
            elements.Add(padM);
            reasons.Add($"Metatarsalgia: almohadilla metatarsal de {padM.HeightMm:0} mm sobre los metatarsos centrales.");
        }

        if (conditions.HasFlag(FootCondition.HalluxLimitus))
        {
            // Elemento bajo el primer radio.
            var juanete = InsoleElement.CreateDefault(InsoleElementType.KineticWedge);
            juanete.T = 0.74;
            juanete.U = 0.72;
            juanete.LengthMm = Math.Round(26 * escala);
            juanete.WidthMm = Math.Round(22 * escala);
            juanete.HeightMm = 2;
            elements.Add(juanete);
            reasons.Add("Hallux limitus/valgus (juanete): elemento de 2 mm bajo el primer radio.");
        }

        if (diabetic)
        {
            // Paciente diabético: base amortiguadora, copa suave, postes
            // neutros, densidades bajas y material TPU.
            material = "TPU";
            // The diabetic branch runs last, so its limits override earlier choices. Thickness is
            // at least 4.5 mm and at least 1.5 mm above the computed value. For example, 3.5
            // becomes 5.0.
            p.ThicknessMm = Math.Max(p.ThicknessMm + 1.5, 4.5);        // COLCHÓN: amortiguación real ≥4.5 mm
            p.HeelCupDepthMm = Math.Min(p.HeelCupDepthMm, 12);          // copa SUAVE que protege sin "atrapar"
            p.RearfootPostDeg = 0;                                      // postes neutros
            p.ForefootPostDeg = 0;
            p.MedialArchHeightMm = Math.Min(p.MedialArchHeightMm, 10 * escala);  // refuerzo medial ≤10 mm
            p.ScanFidelity = 1;
            heelDensity = Math.Max(12, heelDensity - 12);
            midDensity = Math.Max(10, midDensity - 8);
            foreDensity = 10;
            paredes = 2;                                                // capa blanda y flexible
            reasons.Add("Protocolo diabético: colchón ≥4.5 mm, copa suave, postes neutros, refuerzo medial ≤10 mm, " +
                        "densidades reducidas, 2 paredes, fidelidad total al escaneo y material TPU.");
        }

        // This floor applies to every prescription. The diabetic value of 1 is above it and is
        // kept.
        p.ScanFidelity = Math.Max(p.ScanFidelity, 0.9);
        reasons.Add("Fidelidad al escaneo mínima del 90 %: la plantilla sigue la planta real digitalizada.");

        return new Prescription
        {
            Print = new PrintRecommendation
            {
                Material = material,
                WallLoops = paredes,
                TopLayers = diabetic ? 4 : 5,
                BottomLayers = 4,
                HeelDensity = heelDensity,
                MidDensity = midDensity,
                ForeDensity = foreDensity,
            },
            Elements = elements,
            Reasons = reasons,
        };

        // This writes to p as a side effect. With a scanned arch above 2 mm it sets
        // ArchBoostPercent, otherwise MedialArchHeightMm.
        string ExpresionPlataformaPlantar(double elevacionMm, double refuerzoMedialMm)
        {
            if (archMmReceta > 2)
            {
                // Example: 2 mm elevation on a 10 mm arch gives 20 %. On a 4 mm arch the 50 %
                // result is capped at 35.
                p.ArchBoostPercent = Math.Round(Math.Clamp(elevacionMm / archMmReceta * 100, 8, 35));
                return $"(+{p.ArchBoostPercent:0} % del arco escaneado = {archMmReceta * p.ArchBoostPercent / 100:0.#} mm sobre el arco escaneado de {archMmReceta:0.#} mm). ";
            }

            p.MedialArchHeightMm = Math.Round(refuerzoMedialMm, 1);
            // The returned text ends in a space because callers join it directly to the next
            // sentence.
            return $"(+{p.MedialArchHeightMm:0.#} mm de refuerzo medial — preliminar sin escaneo). ";
        }
    }

    private static string ActivityLabel(ActivityLevel activity) =>
        activity switch
        {
            ActivityLevel.Sedentary => "sedentaria",
            ActivityLevel.Sport => "deportiva",
            _ => "normal",
        };
}
