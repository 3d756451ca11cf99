/*
 * Reads and writes named settings and per-customer data through the EF Core context.
 * Single-setting loads may go through an optional SettingsCache: a generation token is taken
 * before the query, so a write that commits meanwhile discards the older result. Successful saves
 * push the new value into the cache.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class SettingsRepository : ISettingsRepository
{
    private readonly SelriToDbContext _db;
    private readonly SettingsCache? _cache;

    public SettingsRepository(SelriToDbContext db, SettingsCache? cache = null)
    {
        _db = db;
        _cache = cache;
    }

    public async Task<Dictionary<string, string>> GetAllSettingsAsync(CancellationToken ct = default)
    {
        // Reads straight from the database, bypassing the cache, and maps null setting data to an
        // empty string.
        return await _db.Settings.ToDictionaryAsync(
            s => s.SettingName,
            s => s.SettingData ?? "", ct);
    }

    public async Task<string?> LoadSettingAsync(string name, CancellationToken ct = default)
    {
        if (_cache != null && _cache.TryGet(name, out var cached)) return cached;

        // Without a cache the token is 0 and unused. The token must be captured before the query
        // so that a write landing during the await makes StoreRead drop this result; a missing row
        // is cached as null.
        var token = _cache?.BeginRead() ?? 0;
        var setting = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.SettingName == name, ct);
        _cache?.StoreRead(name, setting?.SettingData, token);
        return setting?.SettingData;
    }

    public async Task SaveSettingAsync(string name, string data, CancellationToken ct = default)
    {
        // FindAsync looks up by primary key, so the name is the key, and an absent row becomes an
        // insert.
        var existing = await _db.Settings.FindAsync(new object[] { name }, ct);
        if (existing != null)
        {
            existing.SettingData = data;
        }
        else
        {
            _db.Settings.Add(new Setting { SettingName = name, SettingData = data });
        }
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch
        {
            // Outcome unknown (the write may have committed before the failure), so
            // drop the cached values rather than serve an unconfirmed write.
            _cache?.Clear();
            throw;
        }
        // The value is cached only after the commit succeeds.
        _cache?.StoreWrite(name, data);
    }

    public async Task<string?> GetCustomerDataAsync(string userId, CancellationToken ct = default)
    {
        var customer = await _db.SupportCustomers.FindAsync(new object[] { userId }, ct);
        return customer?.CustomerData;
    }

    public async Task SetCustomerDataAsync(string userId, string value, CancellationToken ct = default)
    {
        // Upserts by key like SaveSettingAsync but never touches the settings cache.
        var customer = await _db.SupportCustomers.FindAsync(new object[] { userId }, ct);
        if (customer != null)
        {
            customer.CustomerData = value;
        }
        else
        {
            _db.SupportCustomers.Add(new SupportCustomer { CustomerId = userId, CustomerData = value });
        }
        await _db.SaveChangesAsync(ct);
    }
}
