/*
 * Records one foot analysis for a patient: measured dimensions in millimetres, an arch index, and
 * free-text classification, risk, insole recommendation and notes.
 */
using System;

namespace NorroNia.Domain.Entities;

public class ClinicalAnalysis
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PatientId { get; set; }
    public Patient? Patient { get; set; }
    /// <summary>
    /// ScanId is nullable, so an analysis can exist without being linked to a scan.
    /// </summary>
    public Guid? ScanId { get; set; }
    public ScanRecord? Scan { get; set; }

    public double FootLengthMm { get; set; }
    public double ForefootWidthMm { get; set; }
    public double RearfootWidthMm { get; set; }
    public double ArchHeightMm { get; set; }
    public double ArchIndex { get; set; }

    public string ArchMorphology { get; set; } = string.Empty;
    public string PronationPattern { get; set; } = string.Empty;
    /// <summary>
    /// RiskLevel and RecommendedInsoleType start as "Bajo" and "Confort". They are free text, and
    /// nothing here checks them against a fixed list.
    /// </summary>
    public string RiskLevel { get; set; } = "Bajo";
    public string RecommendedInsoleType { get; set; } = "Confort";
    public string Justification { get; set; } = string.Empty;

    public string DiagnosticSummary { get; set; } = string.Empty;
    public string ClinicalNotes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
