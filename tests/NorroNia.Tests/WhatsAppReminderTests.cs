/*
 * Tests the reminder service in the same database collection as the repository tests. The
 * constructor resets the store, builds the service on an appointment repository and a settings
 * service, and records each StatusChanged message, so tests read the newest as _status[^1].
 * RunOnceAsync returns two counts, appointments sent and appointments skipped, and in these tests
 * each run acts on at most one appointment. LocalEnvironment sets the time zone, PATH and URL log
 * for a test and puts them back when disposed.
 */
using NorroNia.Domain.Entities;
using NorroNia.Infrastructure.Repositories;
using NorroNia.Infrastructure.Services;

namespace NorroNia.Tests;

[Collection("ClinicDb")]
public class WhatsAppReminderTests
{
    private readonly AppointmentRepository _appointments = new();
    private readonly SettingsService _settings = new();
    private readonly List<string> _status = new();
    private readonly WhatsAppReminderService _service;

    public WhatsAppReminderTests()
    {
        ClinicDb.Fresh();
        _service = new WhatsAppReminderService(_appointments, _settings);
        _service.StatusChanged += _status.Add;
    }

    [Fact]
    public async Task ReminderOpensTheBrowserStandInMarksTheAppointmentAndSpacesTheNext()
    {
        // A fresh path with .log appended, passed to LocalEnvironment as the URL log that the test
        // reads back.
        var log = Path.Combine(ClinicDb.NewFolder() + ".log");
        using var env = new LocalEnvironment(log);
        var p = await new PatientRepository().AddAsync(new Patient { FirstName = "Ana", LastName = "Ruiz", Phone = "600 123 456", AcceptsWhatsApp = true });
        var ap = await _appointments.AddAsync(new Appointment { PatientId = p.Id, StartUtc = DateTime.UtcNow.AddHours(20), AppointmentType = "Revisión" });

        // Sending stays off until the whatsapp.enabled setting is set, so the first run does
        // nothing.
        Assert.Equal((0, 0), await _service.RunOnceAsync());
        Assert.Equal("WhatsApp deshabilitado", _status[^1]);

        await _settings.SetAsync("whatsapp.enabled", "true");
        Assert.Equal((1, 0), await _service.RunOnceAsync());
        // Waits for the URL log for up to 100 polls of 50 ms, 5 s in all.
        var url = await env.WaitForUrlAsync();
        // The spaced nine-digit phone becomes 34600123456 in the phone query field.
        Assert.StartsWith("https://api.whatsapp.com/send?phone=34600123456&text=", url);
        // The message text is percent-encoded as UTF-8, so ó appears as %C3%B3.
        Assert.Contains("Revisi%C3%B3n", url);
        Assert.Contains(Uri.EscapeDataString("Hola Ana"), url);
        var sent = await _appointments.GetByIdAsync(ap.Id);
        Assert.True(sent!.WhatsAppReminderSent);
        Assert.NotNull(sent.WhatsAppSentAtUtc);
        // The send is marked on the appointment and recorded in whatsapp.lastSentUtc, which spaces
        // out later sends.
        Assert.False(string.IsNullOrEmpty(await _settings.GetAsync("whatsapp.lastSentUtc")));

        await _appointments.AddAsync(new Appointment { PatientId = p.Id, StartUtc = DateTime.UtcNow.AddHours(21) });
        // The +21 h appointment is pending, but a run made right after a send waits for the
        // spacing and handles nothing.
        Assert.Equal((0, 0), await _service.RunOnceAsync());
        Assert.StartsWith("Esperando espaciado", _status[^1]);
    }

    [Fact]
    public async Task PatientsWithoutAValidPhoneAreSkippedAndMarked()
    {
        using var env = new LocalEnvironment(null);
        await _settings.SetAsync("whatsapp.enabled", "true");
        // Moves the last send an hour back, in round-trip format, so these runs are not held by
        // the spacing wait.
        await _settings.SetAsync("whatsapp.lastSentUtc", DateTime.UtcNow.AddHours(-1).ToString("O"));
        var patients = new PatientRepository();
        var none = await patients.AddAsync(new Patient { FirstName = "Sin", AcceptsWhatsApp = true });
        var bad = await patients.AddAsync(new Patient { FirstName = "Mal", Phone = "12-34", AcceptsWhatsApp = true });
        var refuses = await patients.AddAsync(new Patient { FirstName = "No", Phone = "600123456" });
        // The patient who does not accept messages has the earliest appointment but is never
        // picked. The other two are handled one per run, in start order.
        var a1 = await _appointments.AddAsync(new Appointment { PatientId = none.Id, StartUtc = DateTime.UtcNow.AddHours(2) });
        var a2 = await _appointments.AddAsync(new Appointment { PatientId = bad.Id, StartUtc = DateTime.UtcNow.AddHours(3) });
        await _appointments.AddAsync(new Appointment { PatientId = refuses.Id, StartUtc = DateTime.UtcNow.AddHours(1) });

        // A skipped appointment counts in the second value and is still marked sent, so it is not
        // picked again.
        Assert.Equal((0, 1), await _service.RunOnceAsync());
        Assert.StartsWith("Saltada cita sin teléfono", _status[^1]);
        Assert.Equal((0, 1), await _service.RunOnceAsync());
        Assert.Equal("Teléfono no válido: 12-34", _status[^1]);
        Assert.True((await _appointments.GetByIdAsync(a1.Id))!.WhatsAppReminderSent);
        Assert.True((await _appointments.GetByIdAsync(a2.Id))!.WhatsAppReminderSent);
        Assert.Equal((0, 0), await _service.RunOnceAsync());
        Assert.Equal("Sin recordatorios pendientes", _status[^1]);
    }

    /// <summary>
    /// Spaces and dashes are dropped, a leading 00 or + keeps the international number, nine digits
    /// get 34 prepended, and input that is too short or blank gives the empty string.
    /// </summary>
    [Theory]
    [InlineData("600 12 34 56", "34600123456")]
    [InlineData("0034 600-123-456", "34600123456")]
    [InlineData("+44 20 7946 0958", "442079460958")]
    [InlineData("12345", "")]
    [InlineData("  ", "")]
    public void NormalizePhone(string raw, string expected) =>
        Assert.Equal(expected, WhatsAppReminderService.NormalizePhone(raw));

    [Fact]
    public void BuildMessageFillsTheTemplate()
    {
        // The local 16:30 is stored as UTC. The expected text shows 16:30 again, with Spanish day
        // and month names, so BuildMessage converts back to local time.
        var start = new DateTime(2026, 3, 4, 16, 30, 0, DateTimeKind.Local).ToUniversalTime();
        var ap = new Appointment { StartUtc = start, AppointmentType = "Revisión", Patient = new Patient { FirstName = "Ana", LastName = "Ruiz" } };
        Assert.Equal("Ana|Ana Ruiz|miércoles 04 de marzo|16:30|Revisión",
            WhatsAppReminderService.BuildMessage("{NOMBRE}|{NOMBRE_COMPLETO}|{FECHA}|{HORA}|{TIPO}", ap));
    }

    /// <summary>
    /// Reloj local fijado a media jornada (zona Etc/GMT±N), el sustituto de xdg-open primero
    /// en el PATH y su registro de URLs; todo se restaura al terminar.
    /// </summary>
    private sealed class LocalEnvironment : IDisposable
    {
        private readonly Dictionary<string, string?> _saved = new();
        private readonly string? _log;

        public LocalEnvironment(string? log)
        {
            _log = log;
            // Picks a UTC offset from -12 to +11 that makes local time 13:00. At 09 UTC,
            // (13-9+36)%24-12 = 4, and Etc/GMT-4 means UTC+4, because Etc zone signs are inverted.
            var hours = (13 - DateTime.UtcNow.Hour + 36) % 24 - 12;
            Set("TZ", hours == 0 ? "Etc/GMT" : hours > 0 ? $"Etc/GMT-{hours}" : $"Etc/GMT+{-hours}");
            // Executables in the repository's stubs/bin folder are found before system ones.
            Set("PATH", ClinicDb.RepoPath("stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Set("XDG_OPEN_LOG", log);
        }

        public async Task<string> WaitForUrlAsync()
        {
            // If the log never appears, ReadAllLines throws, and Single requires exactly one URL
            // line.
            for (var i = 0; i < 100 && !File.Exists(_log); i++) await Task.Delay(50);
            return File.ReadAllLines(_log!).Single();
        }

        private void Set(string name, string? value)
        {
            // Keeps the earlier value, null if the variable was unset, for Dispose to restore.
            _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            // TimeZoneInfo caches the local zone, so clearing the cache makes the new TZ take
            // effect.
            TimeZoneInfo.ClearCachedData();
        }

        public void Dispose()
        {
            // Restoring a null value removes the variable again.
            foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
