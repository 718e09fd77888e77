/*
 * Describes a patient's imported foot scan: its stored file, format, side, mesh counts and foot
 * measurements. This file also defines AccessLogEntry, an activity-log line recording the time,
 * user, action, optional patient, detail and machine.
 */
using System;
using NorroNia.Domain.Enums;

namespace NorroNia.Domain.Entities;

public class ScanRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PatientId { get; set; }
    public Patient? Patient { get; set; }

    public string OriginalFileName { get; set; } = string.Empty;
    public string StoredFilePath { get; set; } = string.Empty;
    public string FileFormat { get; set; } = string.Empty;
    /// <summary>
    /// FootSide defaults to Right when it is not set.
    /// </summary>
    public FootSide FootSide { get; set; } = FootSide.Right;
    public long FileSizeBytes { get; set; }
    public int VertexCount { get; set; }
    public int TriangleCount { get; set; }
    public double FootLengthMm { get; set; }
    public double FootWidthMm { get; set; }
    public double ArchHeightMm { get; set; }
    public string ScannerOrigin { get; set; } = string.Empty;
    public string ImportNotes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>Línea del registro de actividad.</summary>
public class AccessLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Time { get; set; } = DateTime.Now;
    public Guid? UserId { get; set; }
    /// <summary>
    /// The user and patient names are stored as text next to their optional ids, so a log line
    /// still shows them without loading those records.
    /// </summary>
    public string UserName { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>Ficha a la que se refiere, o null.</summary>
    public Guid? PatientId { get; set; }
    public string PatientName { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    /// <summary>
    /// The machine name is captured when the entry object is created, not when it is saved.
    /// </summary>
    public string Computer { get; set; } = Environment.MachineName;
}
