/*
 * Reads and writes clinical analysis rows through the clinic database context. Every method opens
 * a fresh context from ClinicDbContextFactory and disposes it before returning, so no tracked
 * state is shared between calls. Returned entities are therefore detached, and UpdateAsync
 * reattaches them before saving. List queries sort newest CreatedAt first, and lookups by id or
 * scan return null when nothing matches.
 */
using NorroNia.Domain.Entities;
using NorroNia.Application.Interfaces;
using NorroNia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorroNia.Infrastructure.Repositories;

public class ClinicalAnalysisRepository : IClinicalAnalysisRepository
{
    public async Task<List<ClinicalAnalysis>> GetAllAsync()
    {
        using var db = ClinicDbContextFactory.Create();
        // Patient and Scan are loaded eagerly because the context is disposed as soon as the list
        // is returned.
        return await db.Analyses.Include(a => a.Patient).Include(a => a.Scan)
            .OrderByDescending(a => a.CreatedAt).ToListAsync();
    }

    public async Task<List<ClinicalAnalysis>> GetByPatientAsync(Guid patientId)
    {
        using var db = ClinicDbContextFactory.Create();
        // Unlike GetAllAsync, this query does not load the Patient and Scan navigations.
        return await db.Analyses.Where(a => a.PatientId == patientId)
            .OrderByDescending(a => a.CreatedAt).ToListAsync();
    }

    public async Task<ClinicalAnalysis?> GetByScanAsync(Guid scanId)
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Analyses.AsNoTracking().FirstOrDefaultAsync(a => a.ScanId == scanId);
    }

    public async Task<ClinicalAnalysis?> GetByIdAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Analyses.AsNoTracking()
            .Include(a => a.Patient).Include(a => a.Scan)
            .FirstOrDefaultAsync(a => a.Id == id);
    }

    public async Task<ClinicalAnalysis> AddAsync(ClinicalAnalysis analysis)
    {
        using var db = ClinicDbContextFactory.Create();
        // The creation time is set here in local time, overwriting any value the caller supplied;
        // the same instance is returned after the save.
        analysis.CreatedAt = DateTime.Now;
        db.Analyses.Add(analysis);
        await db.SaveChangesAsync();
        return analysis;
    }

    public async Task UpdateAsync(ClinicalAnalysis analysis)
    {
        using var db = ClinicDbContextFactory.Create();
        // Update attaches the detached instance to this new context and marks it modified, so all
        // of its columns are written.
        db.Analyses.Update(analysis);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();
        var a = await db.Analyses.FindAsync(id);
        // An unknown id is ignored and no error is raised.
        if (a == null) return;
        db.Analyses.Remove(a);
        await db.SaveChangesAsync();
    }

    public async Task<int> CountAsync()
    {
        using var db = ClinicDbContextFactory.Create();
        return await db.Analyses.CountAsync();
    }
}
