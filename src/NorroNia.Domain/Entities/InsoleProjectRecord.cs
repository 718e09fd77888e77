/*
 * Stores a patient's insole project, with its parameters kept as JSON text that starts as an empty
 * object. Its link to a scan is optional.
 */
using System;

namespace NorroNia.Domain.Entities;

public class InsoleProjectRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PatientId { get; set; }
    public Patient? Patient { get; set; }
    public Guid? ScanId { get; set; }
    public ScanRecord? Scan { get; set; }

    public string Name { get; set; } = "Nueva plantilla";
    public string Preset { get; set; } = "Confort";
    /// <summary>
    /// Status and Preset are free strings that start as "Borrador" and "Confort".
    /// </summary>
    public string Status { get; set; } = "Borrador";
    /// <summary>JSON con InsoleParameters.</summary>
    public string ParametersJson { get; set; } = "{}";
    public string? ExportedStlPath { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// UpdatedAt is set only at construction, and nothing in this class refreshes it when other
    /// fields change.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
