/*
 * Persists work orders through a new context per call that is disposed on return, reading them
 * untracked and newest first by CreatedAt. Writes stamp UpdatedAt and briefly detach the Patient
 * navigation so only the order row is saved. The patient is then handed back so the caller's
 * object keeps its reference.
 */
using Microsoft.EntityFrameworkCore;
using NorroNia.Application.Interfaces;
using NorroNia.Domain.Entities;
using NorroNia.Infrastructure.Persistence;

namespace NorroNia.Infrastructure.Repositories;

public class WorkOrderRepository : IWorkOrderRepository
{
    public async Task<List<WorkOrder>> GetAllAsync()
    {
        using var db = ClinicDbContextFactory.Create();

        return await db.WorkOrders
            .AsNoTracking()
            .Include(o => o.Patient)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
    }

    public async Task<List<WorkOrder>> GetByPatientAsync(Guid patientId)
    {
        using var db = ClinicDbContextFactory.Create();

        return await db.WorkOrders
            .AsNoTracking()
            .Where(o => o.PatientId == patientId)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();
    }

    public async Task<WorkOrder?> GetByIdAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();

        return await db.WorkOrders
            .AsNoTracking()
            .Include(o => o.Patient)
            .FirstOrDefaultAsync(o => o.Id == id);
    }

    public async Task<WorkOrder> AddAsync(WorkOrder order)
    {
        using var db = ClinicDbContextFactory.Create();

        // Only UpdatedAt is stamped here; CreatedAt is kept as the caller set it.
        order.UpdatedAt = DateTime.Now;
        // Add and Update walk the whole object graph, so an attached Patient would be tracked too
        // and could be inserted or rewritten; nulling it leaves the link to PatientId, and the
        // saved reference is restored afterwards.
        var patient = order.Patient;
        order.Patient = null;
        db.WorkOrders.Add(order);
        await db.SaveChangesAsync();
        order.Patient = patient;

        return order;
    }

    public async Task UpdateAsync(WorkOrder order)
    {
        using var db = ClinicDbContextFactory.Create();

        order.UpdatedAt = DateTime.Now;
        // Same detach-and-restore as AddAsync; if SaveChangesAsync throws, the restore line is
        // skipped and Patient stays null on the caller's order.
        var patient = order.Patient;
        order.Patient = null;
        db.WorkOrders.Update(order);
        await db.SaveChangesAsync();
        order.Patient = patient;
    }

    public async Task DeleteAsync(Guid id)
    {
        using var db = ClinicDbContextFactory.Create();

        // An unknown id returns without error, as in ScanRepository.DeleteAsync.
        var entity = await db.WorkOrders.FindAsync(id);
        if (entity == null) return;

        db.WorkOrders.Remove(entity);
        await db.SaveChangesAsync();
    }
}
