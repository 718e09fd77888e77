/*
 * Stores application users and the access log, each call opening its own context from
 * ClinicDbContextFactory and disposing it on return. User-name lookup ignores case and surrounding
 * whitespace of the input. Log queries cover a half-open time window capped at a row count.
 */
using Microsoft.EntityFrameworkCore;
using NorroNia.Application.Interfaces;
using NorroNia.Domain.Entities;
using NorroNia.Infrastructure.Persistence;

namespace NorroNia.Infrastructure.Repositories;

public class UserRepository : IUserRepository
{
    public async Task<int> CountAsync()
    {
        using var db = ClinicDbContextFactory.Create();

        return await db.Users.CountAsync();
    }

    public async Task<List<AppUser>> GetAllAsync()
    {
        using var db = ClinicDbContextFactory.Create();

        return await db.Users
            .AsNoTracking()
            .OrderBy(u => u.FullName)
            .ToListAsync();
    }

    public async Task<AppUser?> GetByUserNameAsync(string userName)
    {
        using var db = ClinicDbContextFactory.Create();
        // Only the argument is trimmed; stored names are lowered but not trimmed, so " Admin "
        // matches a stored "admin" while a stored "admin " does not.
        var name = userName.Trim().ToLower();

        return await db.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.UserName.ToLower() == name);
    }

    public async Task AddAsync(AppUser user)
    {
        using var db = ClinicDbContextFactory.Create();
        db.Users.Add(user);
        await db.SaveChangesAsync();
    }

    public async Task UpdateAsync(AppUser user)
    {
        using var db = ClinicDbContextFactory.Create();
        // Update marks every user column modified on the detached instance, so the caller must
        // pass a fully populated user.
        db.Users.Update(user);
        await db.SaveChangesAsync();
    }

    public async Task LogAsync(AccessLogEntry entry)
    {
        using var db = ClinicDbContextFactory.Create();
        db.AccessLog.Add(entry);
        await db.SaveChangesAsync();
    }

    public async Task<List<AccessLogEntry>> GetLogAsync(DateTime from, DateTime to, int max = 5000)
    {
        using var db = ClinicDbContextFactory.Create();
        // from is inclusive and to exclusive, so back-to-back windows never count an entry twice;
        // Take runs after newest-first ordering, so with more than max matches the oldest are
        // dropped.
        return await db.AccessLog
            .AsNoTracking()
            .Where(e => e.Time >= from && e.Time < to)
            .OrderByDescending(e => e.Time)
            .Take(max)
            .ToListAsync();
    }
}
