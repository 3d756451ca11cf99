/*
 * Stores Web Push subscriptions, each identified by a hash of its endpoint and assigned to a login
 * name. UpsertAsync registers an endpoint or re-binds it to a login with fresh keys.
 * RecordResultAsync tracks delivery outcomes for each subscription id. Subscriptions can be
 * removed by login and endpoint, by id, or for a whole login. Reads use no tracking, and the
 * upsert detaches its entity after saving, so the context holds no subscriptions between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class PushSubscriptionRepository : IPushSubscriptionRepository {
    private readonly SelriToDbContext _db;

    public PushSubscriptionRepository(SelriToDbContext db) {
        _db = db;
    }

    /// <summary>
    /// A null collection matches every subscription, while an empty one matches none.
    /// </summary>
    public async Task<IReadOnlyList<PushSubscription>> GetForLoginsAsync(IReadOnlyCollection<string> logins, CancellationToken ct = default) {
        return await _db.PushSubscriptions
            .AsNoTracking()
            .Where(s => logins == null || logins.Contains(s.LoginName))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns the login's subscriptions, newest first.
    /// </summary>
    public async Task<IReadOnlyList<PushSubscription>> GetForLoginAsync(string login, CancellationToken ct = default) {
        return await _db.PushSubscriptions
            .AsNoTracking()
            .Where(s => s.LoginName == login)
            .OrderByDescending(s => s.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Keyed on EndpointHash, so an endpoint registered again under another login moves to that
    /// login; the returned entity is detached.
    /// </summary>
    public async Task<PushSubscription> UpsertAsync(PushSubscription subscription, CancellationToken ct = default) {
        var existing = await _db.PushSubscriptions.FirstOrDefaultAsync(
            s => s.EndpointHash == subscription.EndpointHash, ct);
        if (existing == null) {
            _db.PushSubscriptions.Add(subscription);
            await _db.SaveChangesAsync(ct);
            _db.Entry(subscription).State = EntityState.Detached;
            return subscription;
        }
        existing.LoginName = subscription.LoginName;
        existing.P256dh = subscription.P256dh;
        existing.Auth = subscription.Auth;
        existing.UserAgent = subscription.UserAgent;
        // A re-registration restarts failure counting from zero.
        existing.FailureCount = 0;
        await _db.SaveChangesAsync(ct);
        _db.Entry(existing).State = EntityState.Detached;
        return existing;
    }

    /// <summary>
    /// A hash registered under a different login is left untouched and false is returned.
    /// </summary>
    public async Task<bool> DeleteAsync(string login, string endpointHash, CancellationToken ct = default) {
        var rows = await _db.PushSubscriptions
            .Where(s => s.LoginName == login && s.EndpointHash == endpointHash)
            .ExecuteDeleteAsync(ct);
        return rows > 0;
    }

    public Task DeleteByIdAsync(int id, CancellationToken ct = default) {
        return _db.PushSubscriptions.Where(s => s.PushSubscriptionId == id).ExecuteDeleteAsync(ct);
    }

    public Task DeleteForLoginAsync(string login, CancellationToken ct = default) {
        return _db.PushSubscriptions.Where(s => s.LoginName == login).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Success stamps LastSuccessAt and zeroes FailureCount. Failure increments the counter inside
    /// the UPDATE statement itself, so concurrent failures each add one. An unknown id updates
    /// nothing.
    /// </summary>
    public Task RecordResultAsync(int id, bool success, DateTime at, CancellationToken ct = default) {
        var rows = _db.PushSubscriptions.Where(s => s.PushSubscriptionId == id);
        return success
            ? rows.ExecuteUpdateAsync(u => u.SetProperty(s => s.LastSuccessAt, at).SetProperty(s => s.FailureCount, 0), ct)
            : rows.ExecuteUpdateAsync(u => u.SetProperty(s => s.FailureCount, s => s.FailureCount + 1), ct);
    }
}
