using System;

namespace NorroNia.Domain.Entities;

public class Appointment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PatientId { get; set; }
    public Patient? Patient { get; set; }
    public DateTime StartUtc { get; set; }
    public int DurationMinutes { get; set; } = 45;
    public string AppointmentType { get; set; } = "Consulta";
    public string Status { get; set; } = "Programada";
    public string Color { get; set; } = "#3B82F6";       // etiqueta de categoría
    public string Notes { get; set; } = "";

    /// <summary>Indica que ya se ha enviado el email de recordatorio.</summary>
    public bool ReminderEmailSent { get; set; }
    public DateTime? ReminderSentAtUtc { get; set; }

    /// <summary>Indica que ya se ha preparado el recordatorio por WhatsApp.</summary>
    public bool WhatsAppReminderSent { get; set; }
    public DateTime? WhatsAppSentAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The end time is derived, not stored. A start at 10:00 UTC with the default 45 minutes gives
    /// 10:45 UTC.
    /// </summary>
    public DateTime EndUtc => StartUtc.AddMinutes(DurationMinutes);
    /// <summary>
    /// ToLocalTime converts with the machine's time zone on every read and treats an Unspecified
    /// Kind as UTC.
    /// </summary>
    public DateTime StartLocal => StartUtc.ToLocalTime();
    public DateTime EndLocal => EndUtc.ToLocalTime();
}
