/*
 * Runs the insole engine on an already oriented foot scan, and on the opposite foot when one is
 * given, to get measurements, then combines them with patient data into one Result. Analyze fills
 * the Result in a fixed order: measurements and width class, load estimates, symmetry, condition
 * flags, risk level, prescription texts, findings and finally the summary. Later steps read fields
 * that earlier steps set, such as ForefootWidth, PronationPattern, LoadSymmetryPercent and the
 * pressures. A NaN field means the value could not be estimated, and later steps test for NaN
 * rather than zero. Condition flags come both from the arch index and from keyword matches in the
 * patient's free-text fields.
 */
namespace NorroNia.Engine3D.Processing;

using NorroNia.Domain.Entities;
using NorroNia.Domain.Enums;
using NorroNia.Domain.ValueObjects;
using NorroNia.Engine3D.Generation;

/// <summary>
/// Turns the FootMeasurements that InsoleGeneratorEngine computes from a 3D scan,
/// together with the patient's data, into the biomechanical analysis result:
/// measurements, risk level, insole prescription, findings and a summary text.
/// </summary>
public class BiomechanicalAnalysisService
{
    /// <summary>
    /// One engine instance is shared by every Analyze call on this service; only the Foot part of
    /// each Design result is used.
    /// </summary>
    private readonly InsoleGeneratorEngine _engine = new();

    /// <summary>
    /// Only the requested foot is required: an exception from its Design call reaches the caller,
    /// while a failure on otherFoot is swallowed. The steps after the Result initializer must keep
    /// their order, because risk, findings and summary read fields set by the earlier steps.
    /// </summary>
    public Result Analyze(
        Mesh3D orientedFoot,
        Patient? patient,
        FootSide side,
        Mesh3D? otherFoot = null)
    {
        // The engine processes one foot at a time. It runs on the requested foot
        // first, then on the opposite one if it exists, so load symmetry can be computed.
        FootMeasurements foot = _engine.Design(orientedFoot, CreateAnalysisParameters(side), null).Foot;

        FootMeasurements? other = null;
        if (otherFoot is not null)
        {
            // Any exception here leaves other null, so ApplySymmetry is skipped and
            // LoadSymmetryPercent keeps its NaN default.
            try
            {
                // A side that is neither Left nor Right maps to default(FootSide) rather than to a
                // mirror side.
                var oppositeSide = side == FootSide.Left ? FootSide.Right :
                                   side == FootSide.Right ? FootSide.Left : default;
                other = _engine.Design(otherFoot, CreateAnalysisParameters(oppositeSide), null).Foot;
            }
            catch { /* one-sided analysis is fine — symmetry will stay NaN */ }
        }

        // Non-positive weights and heights of 50 cm or less count as unknown. BMI is computed only
        // when both are known, e.g. 70 kg and 175 cm give 70 / 1.75² ≈ 22.9.
        double? weight = patient?.WeightKg is > 0 ? patient.WeightKg : null;
        double? heightCm = patient?.HeightCm is > 50 ? patient.HeightCm : null;
        double? bmi = weight is not null && heightCm is not null
            ? weight.Value / Math.Pow(heightCm.Value / 100, 2)
            : null;

        // Math.Round here uses banker's rounding, so a midpoint goes to the even integer. For
        // example, a 260 mm foot gives EU (260 + 15) × 3 / 20 = 41.25, which rounds to 41. Lateral
        // share is taken as the complement of the medial share, not measured separately.
        var result = new Result
        {
            FootLengthMm     = foot.LengthMm,
            ForefootWidthMm  = foot.BallWidthMm,
            RearfootWidthMm  = foot.HeelWidthMm,
            ArchHeightMm     = foot.ArchHeightMm,
            ArchIndex        = foot.ArchIndex,
            MondopointMm     = (int)Math.Round(foot.LengthMm),
            EuSize           = (int)Math.Round((foot.LengthMm + 15) * 3.0 / 20.0), // EU = (length + 15) * 3/20
            ArchMorphology   = foot.ArchType,
            ArchMorphologySub = $"Índice Cavo-Valgismo = {foot.ArchIndex:F3}",

            RearContactCm2  = foot.RearContactCm2,
            MidContactCm2   = foot.MidContactCm2,
            ForeContactCm2  = foot.ForeContactCm2,
            MedialContactPercent = foot.MedialContactPercent,
            PronationPattern = $"Medial: {foot.MedialContactPercent:F1}%  ·  Lateral: {100.0 - foot.MedialContactPercent:F1}%",
            CenterOfPressureMm = (foot.ContactCenterXMm, foot.ContactCenterYMm),
            ForefootWidth     = ClassifyWidth(foot.BallWidthMm, foot.LengthMm),
        };

        // Load estimate — if weight is known it is apportioned to the heel and
        // forefoot contact regions in proportion to area (a classical simplification).
        if (weight is not null)
        {
            // TotalLoadKg stays NaN when weight is unknown.
            result.TotalLoadKg = weight.Value;
            // Example: 80 kg gives 40 kg per foot. With 40 cm² of rearfoot contact, heel pressure
            // is 40 × 0.60 / 40 = 0.6 kg/cm². With 50 cm² of forefoot contact, forefoot pressure
            // is 40 × 0.40 / 50 = 0.32 kg/cm².
            var bodyWeightOnFoot = weight.Value * 0.5;  // weight split evenly between both feet
            // A region of 1 cm² or less keeps its pressure as NaN instead of producing a huge or
            // infinite value.
            if (foot.RearContactCm2 > 1)
                result.HeelPressureKgCm2 = bodyWeightOnFoot * 0.60 / foot.RearContactCm2;
            if (foot.ForeContactCm2 > 1)
                result.ForefootPressureKgCm2 = bodyWeightOnFoot * 0.40 / foot.ForeContactCm2;
        }

        // The requested foot is passed first, so it sits in the parameter ApplySymmetry calls
        // left, whatever its actual side.
        if (other is not null)
        {
            ApplySymmetry(result, foot, other);
        }

        var conditions = FootCondition.None;
        // isChild is true for ages above 0 and below 12. A missing patient, or an age of 0, counts
        // as adult.
        var isChild = patient is { Age: > 0 and < 12 };
        // The pediatric baseline is tested first, so a qualifying young child gets only the label
        // suffix and neither the flat-foot nor the cavus flag. A higher ArchIndex means a lower
        // arch in this comparison.
        if (IsPediatricBaseline(foot, patient))
        {
            result.ArchMorphology += " (Baseline Pediátrico)";
        }
        else if (foot.ArchIndex > FootMeasurements.ClearlyLowArch)
        {
            // Children get PediatricFlatFoot instead of FlatFoot. Later checks that test only
            // FlatFoot, such as the shoe advice, therefore treat a child's flat foot like a
            // neutral foot.
            conditions |= isChild ? FootCondition.PediatricFlatFoot : FootCondition.FlatFoot;
        }
        else if (foot.ArchIndex is > 0 and < FootMeasurements.ClearlyHighArch)
        {
            // Requiring an index above 0 means a zero or negative index sets no morphology flag.
            conditions |= FootCondition.CavusFoot;
        }
        // HasAny does case-insensitive substring matches over several free-text fields. Any text
        // containing "plantar" sets PlantarFasciitis, and one note can set several flags.
        if (HasAny(patient, "diabetes", "diabética"))                  conditions |= FootCondition.Diabetic;
        if (HasAny(patient, "plantar", "fascitis"))                    conditions |= FootCondition.PlantarFasciitis;
        if (HasAny(patient, "metatarsalgia", "metatarso"))             conditions |= FootCondition.Metatarsalgia;
        if (HasAny(patient, "hallux", "rigidus"))                      conditions |= FootCondition.HalluxLimitus;
        result.Conditions = conditions;

        // The risk score reads result.LoadSymmetryPercent, so it must run after ApplySymmetry.
        result.RiskLevel = ComputeRiskLevel(foot, result, conditions, bmi, weight, patient);
        PopulatePrescription(result, foot, conditions, patient, weight, heightCm, isChild);
        BuildFindings(result, foot, conditions, patient, weight, bmi);
        BuildDiagnosticSummary(result, foot, patient, side, weight);

        return result;
    }

    private static bool IsPediatricBaseline(FootMeasurements foot, Patient? patient)
    {
        // True only for ages above 0 and below 6 whose arch index exceeds 0.26. Callers use it to
        // suppress low-arch penalties for those children.
        return patient?.Age is > 0 and < 6 && foot.ArchIndex > 0.26;
    }

    private static InsoleParameters CreateAnalysisParameters(FootSide side)
    {
        // Only the side and orientation flag differ from the defaults; these parameters drive
        // measurement only, not the prescription.
        var p = InsoleParameters.Default();
        p.InputAlreadyOriented = true;  // scan is already in foot local coordinates
        p.FootSide = side;
        return p;
    }

    /// <summary>Compares both feet and stores a 0–100 symmetry score plus the per-measure differences.</summary>
    private static void ApplySymmetry(Result result, FootMeasurements left, FootMeasurements right)
    {
        // Length, width and contact area are percent gaps from SymmetryGap. The arch gap is an
        // absolute millimetre value that appears only in the detail text and does not enter the
        // score.
        double lenDiff   = SymmetryGap(left.LengthMm,     right.LengthMm);
        double widthDiff = SymmetryGap(left.BallWidthMm,  right.BallWidthMm);
        double archDiff  = Math.Abs(left.ArchHeightMm - right.ArchHeightMm);
        double loadDiff  = SymmetryGap(left.TotalContactCm2, right.TotalContactCm2);

        // Example: gaps of 2 %, 4 % and 9 % average 5, giving 95. The clamp keeps the score at 0
        // when the average gap exceeds 100 %.
        result.LoadSymmetryPercent = Math.Clamp(100 - (lenDiff + widthDiff + loadDiff) / 3.0, 0, 100);
        result.SymmetryDetail = $"Δ longitud {Math.Abs(left.LengthMm - right.LengthMm):F1} mm · " +
                                $"Δ ancho {Math.Abs(left.BallWidthMm - right.BallWidthMm):F1} mm · " +
                                $"Δ arco {archDiff:F1} mm · Δ área {loadDiff:F1} %";
    }

    /// <summary>
    /// Adds points and maps the total to a label: 4 or more is Alto, 2–3 Moderado, else Bajo.
    /// Example: a diabetic patient aged 70 with a normal arch and no symmetry data scores 3 + 1 =
    /// 4, which gives Alto.
    /// </summary>
    private static string ComputeRiskLevel(
        FootMeasurements foot,
        Result result,
        FootCondition conditions,
        double? bmi,
        double? weight,
        Patient? patient)
    {
        int score = 0;
        if (!IsPediatricBaseline(foot, patient))
        {
            // An index above 0.30 or below 0.15 scores 2. An index in (0.26, 0.30] or [0.15, 0.21)
            // scores 1. An index of 0 or less scores nothing.
            if (foot.ArchIndex > 0.30 || foot.ArchIndex is > 0 and < 0.15)
                score += 2;
            else if (foot.ArchIndex > 0.26 || foot.ArchIndex is > 0 and < 0.21)
                score += 1;
        }
        // Comparisons with a null bmi or weight are false, so missing data adds no points.
        if (bmi >= 30 || weight > 95) score++;
        if (patient?.Age >= 65) score++;
        if (conditions.HasFlag(FootCondition.Diabetic)) score += 3;
        // An absent opposite foot leaves the value NaN, so it adds no point.
        if (!double.IsNaN(result.LoadSymmetryPercent) && result.LoadSymmetryPercent < 95) score++;

        return score switch
        {
            >= 4 => "Alto",
            >= 2 => "Moderado",
            _    => "Bajo",
        };
    }

    /// <summary>
    /// Fills the recommendation texts from the condition flags and from the parameters object after
    /// InsolePrescriptionService.Apply has received it.
    /// </summary>
    private static void PopulatePrescription(
        Result result,
        FootMeasurements foot,
        FootCondition conditions,
        Patient? patient,
        double? weight,
        double? heightCm,
        bool isChild)
    {
        // A fresh default parameter set is passed to Apply, and the texts below read this same
        // object afterwards.
        var parameters = InsoleParameters.Default();
        Prescription prescription = InsolePrescriptionService.Apply(new PrescriptionInput
        {
            AgeYears   = patient?.Age ?? 30,
            WeightKg   = weight,
            HeightCm   = heightCm,
            Conditions = conditions,
            Foot       = foot,
        }, parameters);

        // The checks run in priority order: the diabetic flag wins over age, and age wins over
        // arch type.
        result.RecommendedType =
            conditions.HasFlag(FootCondition.Diabetic)  ? "Plantilla para pie diabético" :
            isChild                                     ? "Plantilla pediátrica" :
            conditions.HasFlag(FootCondition.FlatFoot)  ? "Plantilla con soporte de arco" :
            conditions.HasFlag(FootCondition.CavusFoot) ? "Plantilla de descarga para pie cavo" :
                                                          "Plantilla de confort";

        // Example: a 20 mm arch with a 15 % boost shows ≈ 3 mm. Element names are lower-cased and
        // joined with " · ".
        result.Justification = string.Concat(
            $"Espesor {parameters.ThicknessMm:F1} mm · copa de talón {parameters.HeelCupDepthMm:F1} mm. ",
            parameters.ArchBoostPercent > 0
                ? $"Refuerzo de arco {parameters.ArchBoostPercent:F1}% (≈ {foot.ArchHeightMm * parameters.ArchBoostPercent / 100.0:F0} mm sobre la altura medida). "
                : parameters.MedialArchHeightMm > 0
                    ? $"Arco medial de {parameters.MedialArchHeightMm:F0} mm. "
                    : "Sin soporte de arco adicional. ",
            parameters.RearfootPostDeg == 0
                ? ""
                : $"Cuña de retropié {parameters.RearfootPostDeg:F1}°. ",
            prescription.Elements.Count > 0
                ? " · " + string.Join(" · ", prescription.Elements.Select(e => e.DisplayName.ToLowerInvariant()))
                : "",
            $"Material {prescription.Print.Material} · relleno talón {prescription.Print.HeelDensity} % / antepié {prescription.Print.ForeDensity} %");

        // Feet with neither flat-foot flag get cavus or standard advice. Flat feet get a boost
        // percentage when it is positive, and otherwise the medial arch height.
        if (!conditions.HasFlag(FootCondition.FlatFoot) && !conditions.HasFlag(FootCondition.PediatricFlatFoot))
        {
            result.ArchSupportRecommendation = conditions.HasFlag(FootCondition.CavusFoot)
                ? "Soporte de arco completo con relleno bajo el arco para repartir la carga."
                : "Soporte de arco estándar.";
        }
        else if (parameters.ArchBoostPercent > 0)
        {
            result.ArchSupportRecommendation =
                $"Elevar el soporte del arco medial un {parameters.ArchBoostPercent:F1}% (≈ {foot.ArchHeightMm * parameters.ArchBoostPercent / 100.0:F0} mm) " +
                "para reducir el colapso del arco durante la fase de apoyo y controlar la pronación.";
        }
        else
        {
            result.ArchSupportRecommendation =
                $"Soporte de arco medial de {parameters.MedialArchHeightMm:F0} mm de altura.";
        }

        result.HeelCupRecommendation =
            $"Copa de talón de {parameters.HeelCupDepthMm:F1} mm para estabilizar el calcáneo y amortiguar el impacto.";

        if (conditions.HasFlag(FootCondition.FlatFoot))
        {
            result.ShoeRecommendation = "Calzado con control de movimiento y contrafuerte firme.";
        }
        else if (conditions.HasFlag(FootCondition.CavusFoot))
        {
            result.ShoeRecommendation = "Calzado con buena amortiguación y suela flexible.";
        }
        else
        {
            // Reuses the width class from ClassifyWidth, so the literal "Ancho" must match that
            // method's output.
            result.ShoeRecommendation = result.ForefootWidth is "Ancho"
                ? "Calzado de horma ancha."
                : "Calzado neutro de horma estándar.";
        }

        result.RehabilitationRecommendation =
            conditions.HasFlag(FootCondition.FlatFoot) || conditions.HasFlag(FootCondition.PediatricFlatFoot)
                ? "Ejercicios de fortalecimiento de la musculatura intrínseca del pie y del tibial posterior."
                : conditions.HasFlag(FootCondition.CavusFoot)
                    ? "Estiramientos de la fascia plantar y de la cadena posterior."
                    : "Mantener la actividad física y control periódico.";
    }

    private static void BuildFindings(
        Result result,
        FootMeasurements foot,
        FootCondition conditions,
        Patient? patient,
        double? weight,
        double? bmi)
    {
        // The high-index alert is suppressed by the pediatric baseline, but the low-index alert is
        // not.
        bool archAlert = (foot.ArchIndex > 0.30 && !IsPediatricBaseline(foot, patient))
                         || foot.ArchIndex is > 0 and < 0.15;
        result.Findings.Add(new Finding
        {
            Category    = "Morfología del arco",
            Title       = foot.ArchType,
            Description = $"Índice de arco {foot.ArchIndex:F3} · altura de arco {foot.ArchHeightMm:F1} mm. " +
                          $"Contacto: retropié {foot.RearContactCm2:F1} cm² · mediopié {foot.MidContactCm2:F1} cm² · antepié {foot.ForeContactCm2:F1} cm².",
            Severity    = archAlert ? "Atención" : "Info",
        });

        result.Findings.Add(new Finding
        {
            Category    = "Pisada",
            Title       = "Distribución medial/lateral",
            Description = result.PronationPattern + " del área de contacto.",
            Severity    = foot.MedialContactPercent > 60 || foot.MedialContactPercent < 35 ? "Atención" : "Info",
        });

        if (!double.IsNaN(result.LoadSymmetryPercent))
        {
            result.Findings.Add(new Finding
            {
                Category    = "Simetría",
                Title       = $"Simetría de carga {result.LoadSymmetryPercent:F1}%",
                Description = result.SymmetryDetail,
                Severity    = result.LoadSymmetryPercent < 95 ? "Atención" : "Info",
            });
        }

        // A NaN heel pressure makes the comparison false. Example: 0.32 kg/cm² forefoot against
        // 0.6 kg/cm² heel adds nothing, because the threshold is 0.72.
        if (weight is not null
            && !double.IsNaN(result.ForefootPressureKgCm2)
            && result.ForefootPressureKgCm2 > result.HeelPressureKgCm2 * 1.2)
        {
            result.Findings.Add(new Finding
            {
                Category    = "Carga",
                Title       = "Sobrecarga del antepié",
                Description = $"Presión estimada en antepié {result.ForefootPressureKgCm2:F3} kg/cm² frente a {result.HeelPressureKgCm2:F3} kg/cm² en talón.",
                Severity    = "Atención",
            });
        }

        // Either condition implies weight is known, so the description always has a weight. BMI is
        // appended only when height was also valid.
        if (bmi >= 30 || weight > 95)
        {
            result.Findings.Add(new Finding
            {
                Category    = "Carga",
                Title       = "Peso corporal elevado",
                Description = $"Peso {weight:F0} kg{(bmi is null ? "" : $", IMC {bmi:F1}")}. Se recomiendan materiales de mayor densidad.",
                Severity    = "Info",
            });
        }

        if (weight is null)
        {
            result.Findings.Add(new Finding
            {
                Category    = "Datos",
                Title       = "Peso no registrado",
                Description = "Sin el peso del paciente no se estiman las presiones plantares.",
                Severity    = "Info",
            });
        }

        if (patient is { Age: >= 65 })
        {
            result.Findings.Add(new Finding
            {
                Category    = "Paciente",
                Title       = "Paciente mayor",
                Description = $"Edad: {patient.Age} años. Se recomiendan materiales blandos y control de la estabilidad.",
                Severity    = "Info",
            });
        }

        if (patient is { Age: > 0 and < 12 })
        {
            result.Findings.Add(new Finding
            {
                Category    = "Paciente",
                Title       = "Paciente pediátrico",
                Description = $"Edad: {patient.Age} años. Pie en desarrollo: revisar la plantilla según el crecimiento.",
                Severity    = "Info",
            });
        }

        if (IsPediatricBaseline(foot, patient))
        {
            result.Findings.Add(new Finding
            {
                Category    = "Paciente",
                Title       = "Arco en desarrollo",
                Description = $"A los {patient!.Age} años un arco bajo es habitual. No se clasifica como pie plano.",
                Severity    = "Info",
            });
        }

        if (conditions.HasFlag(FootCondition.Diabetic))
        {
            result.Findings.Add(new Finding
            {
                Category    = "Riesgo",
                Title       = "Pie diabético",
                Description = "Evitar puntos de presión y revisar la piel con frecuencia.",
                Severity    = "Atención",
            });
        }
    }

    private static void BuildDiagnosticSummary(
        Result result,
        FootMeasurements foot,
        Patient? patient,
        FootSide side,
        double? weight)
    {
        // Blank names fall back to a generic label, and an age of 0 or less is reported as not
        // recorded.
        string name = string.IsNullOrWhiteSpace(patient?.FullName) ? "Paciente" : patient!.FullName;
        string age = patient is { Age: > 0 } ? $"{patient.Age} años" : "edad no registrada";
        string weightText = weight is null ? "peso no registrado" : $"{weight:F0} kg";
        string sideText = side switch
        {
            FootSide.Right => "derecho",
            FootSide.Left  => "izquierdo",
            _              => "sin lado",
        };

        // Reads ForefootWidth and PronationPattern from the Result, so it must run after the
        // initializer in Analyze has set them.
        result.DiagnosticSummary =
            $"{name} · {age} · {weightText} · pie {sideText}. Longitud {foot.LengthMm:F1} mm, ancho de antepié {foot.BallWidthMm:F1} mm ({result.ForefootWidth.ToLowerInvariant()}), " +
            $"ancho de retropié {foot.HeelWidthMm:F1} mm. {foot.ArchType} (índice {foot.ArchIndex:F3}, altura {foot.ArchHeightMm:F1} mm). {result.PronationPattern}.";
    }

    /// <summary>
    /// Classifies ball width as a fraction of length. For example, 100 / 260 ≈ 0.385 gives Normal.
    /// A length of 0 or less returns N/A, which avoids division by zero.
    /// </summary>
    private static string ClassifyWidth(double ballWidthMm, double lengthMm)
    {
        if (lengthMm <= 0) return "N/A";
        double ratio = ballWidthMm / lengthMm;
        return ratio switch
        {
            < 0.35           => "Angosto",
            < 0.43           => "Normal",
            _                => "Ancho",
        };
    }

    private static bool HasAny(Patient? p, params string[] tokens)
    {
        if (p is null) return false;
        // Null text fields become empty strings in the interpolation, so a match can come from any
        // of the three fields.
        var blob = $"{p.Diagnosis} {p.Pathology} {p.ClinicalNotes}";
        return tokens.Any(t => blob.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Relative difference between two values, in percent of their mean.</summary>
    internal static double SymmetryGap(double a, double b)
    {
        // Example: 250 and 260 differ by 10 around a mean of 255, giving ≈ 3.92 %. The 1e-6 floor
        // avoids dividing by zero, or by a negative mean.
        return Math.Abs(a - b) / Math.Max(1e-6, (a + b) * 0.5) * 100;
    }

    /// <summary>
    /// One entry in the findings list. Severity is either Info or Atención.
    /// </summary>
    public class Finding
    {
        public string Category { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Severity { get; set; } = "Info";
    }

    /// <summary>
    /// Analysis output. The pressures, TotalLoadKg and LoadSymmetryPercent default to NaN and stay
    /// NaN when their inputs are missing.
    /// </summary>
    public class Result
    {
        public double FootLengthMm { get; set; }
        public double ForefootWidthMm { get; set; }
        public double RearfootWidthMm { get; set; }
        public double ArchHeightMm { get; set; }
        public double ArchIndex { get; set; }
        public int EuSize { get; set; }
        public int MondopointMm { get; set; }
        public string ArchMorphology { get; set; } = "";
        public string ArchMorphologySub { get; set; } = "";
        public string PronationPattern { get; set; } = "";
        public double MedialContactPercent { get; set; }
        public string ForefootWidth { get; set; } = "N/A";
        public string RiskLevel { get; set; } = "Bajo";
        public double RearContactCm2 { get; set; }
        public double MidContactCm2 { get; set; }
        public double ForeContactCm2 { get; set; }
        public double HeelPressureKgCm2 { get; set; } = double.NaN;
        public double ForefootPressureKgCm2 { get; set; } = double.NaN;
        public double LoadSymmetryPercent { get; set; } = double.NaN;
        public string SymmetryDetail { get; set; } = "";
        public (double X, double Y) CenterOfPressureMm { get; set; }
        public double TotalLoadKg { get; set; } = double.NaN;
        public FootCondition Conditions { get; set; }
        public string RecommendedType { get; set; } = "";
        public string Justification { get; set; } = "";
        public string ShoeRecommendation { get; set; } = "";
        public string ArchSupportRecommendation { get; set; } = "";
        public string HeelCupRecommendation { get; set; } = "";
        public string RehabilitationRecommendation { get; set; } = "";
        public string DiagnosticSummary { get; set; } = "";
        public List<Finding> Findings { get; set; } = new();
    }
}
