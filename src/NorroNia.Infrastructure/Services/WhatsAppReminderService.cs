/*
 * Opens at most one WhatsApp appointment reminder per call to RunOnceAsync by launching a
 * prefilled api.whatsapp.com link through the system shell, and the user presses send. Each call
 * checks a settings flag, a local-time window and a minimum gap since the last opened link. It
 * then takes the soonest due appointment whose patient accepts WhatsApp. Appointments without a
 * usable phone are marked as reminded and counted as skipped so they are not picked again.
 * Progress and errors reach the caller only through StatusChanged.
 */
using System;
using System.Threading.Tasks;
using NorroNia.Application.Interfaces;

namespace NorroNia.Infrastructure.Services;

/// <summary>
/// Servicio de recordatorios de cita vía WhatsApp.
/// 
/// Condiciones de envío:
///  1. Ventana horaria fija (entre 09:00 y 21:00)
///  2. Espaciado mínimo de 15 min entre mensajes
///  3. Consentimiento previo obligatorio (Patient.AcceptsWhatsApp)
/// </summary>
public class WhatsAppReminderService
{
    private readonly IAppointmentRepository _appointments;
    private readonly ISettingsService _settings;

    // Configuración anti-spam
    public static readonly TimeSpan DailyStart = new TimeSpan(9, 0, 0);
    /// <summary>
    /// Start is inclusive and end exclusive, both compared with local time: 20:59 passes and 21:00
    /// does not.
    /// </summary>
    public static readonly TimeSpan DailyEnd   = new TimeSpan(21, 0, 0);
    public static readonly int MinGapMinutes   = 15;

    /// <summary>
    /// Holds the UTC time of the last opened link in round-trip format, which is read back to
    /// enforce MinGapMinutes.
    /// </summary>
    private const string LastSentKey   = "whatsapp.lastSentUtc";
    private const string EnabledKey    = "whatsapp.enabled";
    private const string TemplateKey   = "whatsapp.template";
    public const string DefaultTemplate =
        "Hola {NOMBRE} 👋, le recordamos su cita en la consulta de podología " +
        "mañana {FECHA} a las {HORA}. Tipo: {TIPO}. Si necesita modificarla, " +
        "contacte con nosotros. ¡Hasta pronto!";

    public event Action<string>? StatusChanged;

    public WhatsAppReminderService(IAppointmentRepository appointments, ISettingsService settings)
    {
        _appointments = appointments;
        _settings     = settings;
    }

    /// <summary>
    /// Ejecuta un ciclo de envío. Devuelve cuántos se abrieron y cuántos se saltaron.
    /// Sólo envía si todas las condiciones se cumplen.
    /// </summary>
    public async Task<(int sent, int skipped)> RunOnceAsync()
    {
        // opened counts links that were launched, not messages confirmed as delivered.
        int opened = 0, skipped = 0;

        try
        {
            var enabled = await _settings.GetAsync(EnabledKey, "false");
            if (enabled != "true")
            {
                StatusChanged?.Invoke("WhatsApp deshabilitado");
                return (0, 0);
            }

            // ⚠️ Anti-spam: ventana horaria
            var now = DateTime.Now;
            if (now.TimeOfDay < DailyStart || now.TimeOfDay >= DailyEnd)
            {
                StatusChanged?.Invoke(
                    $"Fuera de ventana horaria " +
                    $"({DailyStart:hh\\:mm}–{DailyEnd:hh\\:mm}). Se reintentará más tarde.");
                return (0, 0);
            }

            var lastSentStr = await _settings.GetAsync(LastSentKey);
            if (!string.IsNullOrEmpty(lastSentStr) &&
                DateTime.TryParse(lastSentStr, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var lastSent))
            {
                // If the last link opened at 10:00 UTC and it is now 10:07:30, the gap is 7.5, so
                // 15 − 7 = 8 minutes are reported as remaining. A stored value that cannot be
                // parsed skips this check.
                var gap = (DateTime.UtcNow - lastSent.ToUniversalTime()).TotalMinutes;
                if (gap < MinGapMinutes)
                {
                    var remaining = MinGapMinutes - (int)gap;
                    StatusChanged?.Invoke($"Esperando espaciado anti-spam ({remaining} min restantes)");
                    return (0, 0);
                }
            }

            // Consent is filtered in memory. The repository already orders by start, so pending[0]
            // is the earliest due appointment.
            var pending = (await _appointments.GetPendingWhatsAppRemindersAsync(DateTime.UtcNow))
                .Where(a => a.Patient?.AcceptsWhatsApp == true)
                .ToList();

            if (pending.Count == 0)
            {
                StatusChanged?.Invoke("Sin recordatorios pendientes");
                return (0, 0);
            }

            var template = await _settings.GetAsync(TemplateKey, DefaultTemplate);
            var ap = pending[0];

            if (ap.Patient == null || string.IsNullOrWhiteSpace(ap.Patient.Phone))
            {
                // The name is captured before UpdateAsync, which clears ap.Patient; patientName
                // below is captured early for the same reason.
                var skippedName = ap.Patient?.FullName ?? "?";
                ap.WhatsAppReminderSent = true;
                await _appointments.UpdateAsync(ap);
                skipped++;
                StatusChanged?.Invoke($"Saltada cita sin teléfono ({skippedName})");
                return (opened, skipped);
            }

            var patientName = ap.Patient.FullName;
            var rawPhone = ap.Patient.Phone;
            var phone = NormalizePhone(rawPhone);
            if (string.IsNullOrEmpty(phone))
            {
                ap.WhatsAppReminderSent = true;
                await _appointments.UpdateAsync(ap);
                skipped++;
                StatusChanged?.Invoke($"Teléfono no válido: {rawPhone}");
                return (opened, skipped);
            }

            var msg = BuildMessage(template, ap);
            var url = "https://api.whatsapp.com/send?phone=" + phone
                    + "&text=" + Uri.EscapeDataString(msg);

            try
            {
                // UseShellExecute passes the URL to the system's default handler instead of
                // starting it as an executable.
                var psi = new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
                opened++;

                // The appointment is marked only after Process.Start succeeds. If launching
                // throws, it stays pending and is tried again on a later run.
                ap.WhatsAppReminderSent = true;
                ap.WhatsAppSentAtUtc    = DateTime.UtcNow;
                await _appointments.UpdateAsync(ap);
                await _settings.SetAsync(LastSentKey, DateTime.UtcNow.ToString("O"));
                StatusChanged?.Invoke($"Abierto WhatsApp para {patientName}. " +
                    $"Pulsa Enviar en la pestaña abierta.");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke($"Error abriendo WhatsApp: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            // Any failure, including settings or repository errors, ends the cycle with the counts
            // reached so far.
            StatusChanged?.Invoke($"Error: {ex.Message}");
        }

        return (opened, skipped);
    }

    /// <summary>Normaliza un teléfono a formato E.164 (sin + ni separadores).
    /// Acepta formatos españoles (9 dígitos) y E.164 genéricos.</summary>
    public static string NormalizePhone(string raw)
    {
        // Empty input returns "", which the caller treats as an invalid phone.
        if (string.IsNullOrWhiteSpace(raw)) return "";

        var digits = new System.Text.StringBuilder();
        foreach (var c in raw)
            if (c >= '0' && c <= '9') digits.Append(c);

        // Examples: "+34 612 345 678" keeps 34612345678 (11 digits, valid). "612 345 678" has 9
        // digits and becomes 34612345678. "0044 20 7946 0958" loses the leading 00 and yields
        // 442079460958. Any other length outside 11–15 digits returns "".
        var num = digits.ToString();

        // Strip leading double zero (00)
        if (num.StartsWith("00")) num = num.Substring(2);

        // Spanish 9-digit number → prefix with 34
        if (num.Length == 9) num = "34" + num;

        // Sanity: must be 11-15 digits in E.164
        if (num.Length < 11 || num.Length > 15) return "";

        return num;
    }

    public static string BuildMessage(string template, Domain.Entities.Appointment ap)
    {
        var local = ap.StartLocal;
        // Each placeholder includes its closing brace, so replacing {NOMBRE} leaves
        // {NOMBRE_COMPLETO} intact. The date always uses Spanish day and month names. A missing
        // patient gives empty names, and a missing type becomes "Consulta".
        return template
            .Replace("{NOMBRE}", ap.Patient?.FirstName ?? "")
            .Replace("{NOMBRE_COMPLETO}", ap.Patient?.FullName ?? "")
            .Replace("{FECHA}", local.ToString("dddd dd 'de' MMMM",
                new System.Globalization.CultureInfo("es-ES")))
            .Replace("{HORA}", local.ToString("HH:mm"))
            .Replace("{TIPO}", ap.AppointmentType ?? "Consulta");
    }
}
