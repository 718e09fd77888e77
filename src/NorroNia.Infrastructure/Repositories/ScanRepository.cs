/*
 * Reads and writes scan records, each call opening a fresh database context from
 * ClinicDbContextFactory and disposing it on return. Nothing stays tracked between calls, and each
 * write is saved on its own. Lists come newest first by CreatedAt, sorted in the database.
 */
using Microsoft.EntityFrameworkCore;
using NorroNia.Application.Interfaces;
using NorroNia.Domain.Entities;
using NorroNia.Infrastructure.Persistence;

namespace NorroNia.Infrastructure.Repositories;

public class ScanRepository : IScanRepository
{
    public async Task<List<ScanRecord>> GetAllAsync()
    {
        using var db = ClinicDbContextFactory.Create();

        // Include loads each scan's Patient in the same query.
        return await db.Scans
            .Include(s => s.Patient)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync();
    }

    public async Task<List<ScanRecord>> GetByPatientAsync(Guid patientId)
    {
        using var db = ClinicDbContextFactory.Create();

        // Patient is not included here, so callers needing patient details should use GetAllAsync
        // or GetByIdAsync.
        return await db.Scans
            .Where(s => s.PatientId == patientId)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync();
    }

    public async Task<ScanRecord?> GetByIdAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();

        // Returns null when no scan has this id.
        return await db.Scans
            .AsNoTracking()
            .Include(s => s.Patient)
            .FirstOrDefaultAsync(s => s.Id == id);
    }

    public async Task<ScanRecord> AddAsync(ScanRecord scan)
    {
        using var db = ClinicDbContextFactory.Create();

        // CreatedAt is stamped with local server time, overwriting any caller value;
        // SaveChangesAsync writes any store-generated values back into scan, so the same instance
        // is returned.
        scan.CreatedAt = DateTime.Now;
        db.Scans.Add(scan);
        await db.SaveChangesAsync();

        return scan;
    }

    public async Task UpdateAsync(ScanRecord scan)
    {
        using var db = ClinicDbContextFactory.Create();

        // Update attaches the detached scan and marks it modified, so every column is written, not
        // only the changed ones.
        db.Scans.Update(scan);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();

        // FindAsync looks up by primary key; an unknown id returns quietly rather than throwing.
        var entity = await db.Scans.FindAsync(id);
        if (entity is null) return;

        db.Scans.Remove(entity);
        await db.SaveChangesAsync();
    }

    public async Task<int> CountAsync()
    {
        using var db = ClinicDbContextFactory.Create();

        return await db.Scans.CountAsync();
    }
}
