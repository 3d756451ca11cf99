/*
 * Declares the storage contract for push subscriptions, keyed by a login name and an endpoint
 * hash. Lookups cover one login or many, and each send's result is recorded against the
 * subscription's int id.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IPushSubscriptionRepository
{
    Task<IReadOnlyList<PushSubscription>> GetForLoginsAsync(IReadOnlyCollection<string> logins, CancellationToken ct = default);
    Task<IReadOnlyList<PushSubscription>> GetForLoginAsync(string login, CancellationToken ct = default);
    /// <summary>
    /// The stored subscription comes back as the result, so a caller that needs the saved row
    /// should use it.
    /// </summary>
    Task<PushSubscription> UpsertAsync(PushSubscription subscription, CancellationToken ct = default);
    /// <summary>
    /// Deletes by login plus endpoint hash, unlike DeleteByIdAsync. The bool result is the only
    /// sign of the outcome.
    /// </summary>
    Task<bool> DeleteAsync(string login, string endpointHash, CancellationToken ct = default);
    Task DeleteByIdAsync(int id, CancellationToken ct = default);
    Task DeleteForLoginAsync(string login, CancellationToken ct = default);
    /// <summary>A send's outcome: success sets LastSuccessAt and clears the failure count; failure adds one.</summary>
    Task RecordResultAsync(int id, bool success, DateTime at, CancellationToken ct = default);
}
