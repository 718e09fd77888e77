using Microsoft.EntityFrameworkCore;
using NorroNia.Application.Interfaces;
using NorroNia.Domain.Entities;
using NorroNia.Infrastructure.Persistence;

namespace NorroNia.Infrastructure.Services;

/// <summary>Ajustes guardados en la tabla Settings de la base de la clínica.</summary>
public class SettingsService : ISettingsService
{
    public async Task<string> GetAsync(string key, string defaultValue = "")
    {
        using var db = ClinicDbContextFactory.Create();
        var setting = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key);
        // A missing key and a stored null both return defaultValue.
        return setting?.Value ?? defaultValue;
    }

    public async Task SetAsync(string key, string value)
    {
        using var db = ClinicDbContextFactory.Create();
        // This is an upsert by primary key. The found entity is tracked, so changing its Value is
        // saved.
        var setting = await db.Settings.FindAsync(key);
        if (setting == null) db.Settings.Add(new AppSetting { Key = key, Value = value });
        else setting.Value = value;
        await db.SaveChangesAsync();
    }
}
