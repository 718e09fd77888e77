/*
 * Provides Entity Framework Core data access for appointments. Every method opens its own
 * short-lived context from ClinicDbContextFactory and disposes it when the call ends, so returned
 * entities are detached. Most reads eager-load Patient and sort by StartUtc. The two reminder
 * queries select scheduled or confirmed appointments in a 25-hour window. Writes clear the Patient
 * navigation before saving, so after AddAsync or UpdateAsync the caller's object no longer holds
 * its loaded patient.
 */
using Microsoft.EntityFrameworkCore;
using NorroNia.Application.Interfaces;
using NorroNia.Domain.Entities;
using NorroNia.Infrastructure.Persistence;

namespace NorroNia.Infrastructure.Repositories;

public class AppointmentRepository : IAppointmentRepository
{
    public async Task<List<Appointment>> GetAllAsync()
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Appointments.Include(a => a.Patient)
            .OrderBy(a => a.StartUtc).ToListAsync();
    }

    public async Task<Appointment?> GetByIdAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Appointments.Include(a => a.Patient)
            .FirstOrDefaultAsync(a => a.Id == id);
    }

    /// <summary>
    /// The range is half-open: an appointment starting at fromUtc is included, and one starting
    /// exactly at toUtc is excluded.
    /// </summary>
    public async Task<List<Appointment>> GetInRangeAsync(DateTime fromUtc, DateTime toUtc)
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Appointments.Include(a => a.Patient)
            .Where(a => a.StartUtc >= fromUtc && a.StartUtc < toUtc)
            .OrderBy(a => a.StartUtc).ToListAsync();
    }

    /// <summary>
    /// Unlike the other readers, this one does not load Patient and puts the newest appointments
    /// first.
    /// </summary>
    public async Task<List<Appointment>> GetByPatientAsync(Guid patientId)
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Appointments.Where(a => a.PatientId == patientId)
            .OrderByDescending(a => a.StartUtc).ToListAsync();
    }

    public async Task<List<Appointment>> GetUpcomingAsync(int max = 50)
    {
        using var db = ClinicDbContextFactory.Create();
        // The current time is captured once so the whole query compares against a single instant.
        // Take applies after ordering, so the earliest max appointments are kept.
        var now = DateTime.UtcNow;
        return await db.Appointments.Include(a => a.Patient)
            .Where(a => a.StartUtc >= now && a.Status != "Cancelada" && a.Status != "Completada")
            .OrderBy(a => a.StartUtc).Take(max).ToListAsync();
    }

    public async Task<List<Appointment>> GetPendingRemindersAsync(DateTime nowUtc)
    {
        using var db = ClinicDbContextFactory.Create();
        // Both ends of the window are inclusive: with nowUtc at 08:00, an appointment at 09:00 the
        // next day (25 hours later) still qualifies.
        var limit = nowUtc.AddHours(25);
        return await db.Appointments.Include(a => a.Patient)
            .Where(a => !a.ReminderEmailSent && a.StartUtc >= nowUtc && a.StartUtc <= limit
                     && (a.Status == "Programada" || a.Status == "Confirmada"))
            .ToListAsync();
    }

    public async Task<List<Appointment>> GetPendingWhatsAppRemindersAsync(DateTime nowUtc)
    {
        using var db = ClinicDbContextFactory.Create();
        var limit = nowUtc.AddHours(25);
        // Uses the same window as the e-mail query but is ordered by start, so taking the first
        // item gives the soonest appointment.
        return await db.Appointments.Include(a => a.Patient)
            .Where(a => !a.WhatsAppReminderSent && a.StartUtc >= nowUtc && a.StartUtc <= limit
                     && (a.Status == "Programada" || a.Status == "Confirmada"))
            .OrderBy(a => a.StartUtc)
            .ToListAsync();
    }

    public async Task<List<Appointment>> GetConflictsAsync(DateTime startUtc, DateTime endUtc, Guid? excludeId = null)
    {
        using var db = ClinicDbContextFactory.Create();
        // The database checks only the start bound; the end overlap and the exclusion run in
        // memory on the loaded list. For a 10:00–10:30 slot, 09:45–10:15 conflicts, but
        // 09:30–10:00 does not because its end is not later than 10:00.
        return (await db.Appointments.Include(a => a.Patient)
                .Where(a => a.Status != "Cancelada" && a.Status != "NoAsistio" && a.StartUtc < endUtc)
                .ToListAsync())
            .Where(a => a.EndUtc > startUtc)
            .Where(a => !excludeId.HasValue || a.Id != excludeId.Value)
            .ToList();
    }

    public async Task<Appointment> AddAsync(Appointment a)
    {
        using var db = ClinicDbContextFactory.Create();
        a.CreatedAtUtc = DateTime.UtcNow;
        a.UpdatedAtUtc = a.CreatedAtUtc;
        // With the navigation dropped, PatientId is the only link to the patient.
        a.Patient = null;
        db.Appointments.Add(a);
        await db.SaveChangesAsync();
        return a;
    }

    public async Task UpdateAsync(Appointment a)
    {
        using var db = ClinicDbContextFactory.Create();
        a.UpdatedAtUtc = DateTime.UtcNow;
        a.Patient = null;
        db.Appointments.Update(a);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();
        var a = await db.Appointments.FindAsync(id);
        // A missing id is ignored without error.
        if (a != null) { db.Appointments.Remove(a); await db.SaveChangesAsync(); }
    }

    public async Task<int> CountAsync()
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Appointments.CountAsync();
    }
}
