/*
 * Persists insole project records, creating and disposing a separate clinic database context for
 * every call. The repository keeps UpdatedAt current: AddAsync sets both timestamps, and
 * UpdateAsync refreshes UpdatedAt before saving. Both list queries sort on UpdatedAt descending,
 * so the most recently saved project comes first.
 */
using NorroNia.Domain.Entities;
using NorroNia.Application.Interfaces;
using NorroNia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorroNia.Infrastructure.Repositories;

public class InsoleProjectRepository : IInsoleProjectRepository
{
    public async Task<List<InsoleProjectRecord>> GetAllAsync()
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.InsoleProjects.Include(s => s.Patient).Include(s => s.Scan)
            .OrderByDescending(s => s.UpdatedAt).ToListAsync();
    }

    public async Task<List<InsoleProjectRecord>> GetByPatientAsync(Guid patientId)
    {
        using var db = ClinicDbContextFactory.Create();
        // Only Scan is loaded eagerly here; Patient is not.
        return await db.InsoleProjects.Include(s => s.Scan)
            .Where(s => s.PatientId == patientId)
            .OrderByDescending(s => s.UpdatedAt).ToListAsync();
    }

    public async Task<InsoleProjectRecord?> GetByIdAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.InsoleProjects.AsNoTracking()
            .Include(s => s.Patient).Include(s => s.Scan)
            .FirstOrDefaultAsync(s => s.Id == id);
    }

    public async Task<InsoleProjectRecord> AddAsync(InsoleProjectRecord project)
    {
        using var db = ClinicDbContextFactory.Create();
        // Any caller-set timestamps are overwritten. Later, UpdateAsync writes back whatever
        // CreatedAt value the instance carries.
        project.CreatedAt = DateTime.Now;
        project.UpdatedAt = DateTime.Now;
        db.InsoleProjects.Add(project);
        await db.SaveChangesAsync();
        return project;
    }

    public async Task UpdateAsync(InsoleProjectRecord project)
    {
        using var db = ClinicDbContextFactory.Create();
        // Refreshing UpdatedAt before Update moves this project to the front of the GetAllAsync
        // and GetByPatientAsync results.
        project.UpdatedAt = DateTime.Now;
        db.InsoleProjects.Update(project);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();
        var p = await db.InsoleProjects.FindAsync(id);
        // Deleting an id that does not exist does nothing.
        if (p == null) return;
        db.InsoleProjects.Remove(p);
        await db.SaveChangesAsync();
    }

    public async Task<int> CountAsync()
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.InsoleProjects.CountAsync();
    }
}
