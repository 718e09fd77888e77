/*
 * Stores and queries patients, with each method working in its own short-lived clinic database
 * context. Lists are sorted by UpdatedAt, newest first. SearchAsync applies a case-insensitive
 * substring filter on top of that same ordering and falls back to GetAllAsync when the query is
 * blank. GetByIdAsync returns a detached patient with its scans, insole projects and analyses
 * loaded.
 */
using NorroNia.Domain.Entities;
using NorroNia.Application.Interfaces;
using NorroNia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorroNia.Infrastructure.Repositories;

public class PatientRepository : IPatientRepository
{
    public async Task<List<Patient>> GetAllAsync()
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Patients.OrderByDescending(p => p.UpdatedAt).ToListAsync();
    }

    public async Task<Patient?> GetByIdAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Patients
            .Include(p => p.Scans)
            .Include(p => p.InsoleProjects)
            .Include(p => p.Analyses)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id);
    }

    public async Task<List<Patient>> SearchAsync(string query)
    {
        // A null, empty or whitespace-only query returns every patient instead of filtering.
        if (string.IsNullOrWhiteSpace(query)) return await GetAllAsync();

        using var db = ClinicDbContextFactory.Create();
        // The query and each text column are lowered, so "gar" matches a LastName of "Garcia".
        // Phone is compared without lowering.
        var q = query.ToLower();
        return await db.Patients
            .Where(p =>
                p.FirstName.ToLower().Contains(q) ||
                p.LastName.ToLower().Contains(q) ||
                p.Dni.ToLower().Contains(q) ||
                p.Email.ToLower().Contains(q) ||
                p.Phone.Contains(q))
            .OrderByDescending(p => p.UpdatedAt)
            .ToListAsync();
    }

    public async Task<Patient> AddAsync(Patient patient)
    {
        using var db = ClinicDbContextFactory.Create();
        // Timestamps set here replace any values supplied by the caller.
        patient.CreatedAt = DateTime.Now;
        patient.UpdatedAt = DateTime.Now;
        db.Patients.Add(patient);
        await db.SaveChangesAsync();
        return patient;
    }

    public async Task UpdateAsync(Patient patient)
    {
        using var db = ClinicDbContextFactory.Create();
        // Stamping UpdatedAt moves this patient to the top of the GetAllAsync and SearchAsync
        // results.
        patient.UpdatedAt = DateTime.Now;
        db.Patients.Update(patient);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();
        var patient = await db.Patients.FindAsync(id);
        // An unknown id returns without error.
        if (patient == null) return;
        db.Patients.Remove(patient);
        await db.SaveChangesAsync();
    }

    public async Task<int> CountAsync()
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Patients.CountAsync();
    }
}
