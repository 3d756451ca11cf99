/*
 * Stores campaigns and the per-visitor record of deliveries, opens and replies. Running campaigns
 * are selected against a UTC time the caller passes in, and a visitor's deliveries come back as
 * campaign ids.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface ICampaignRepository
{
    Task<IReadOnlyList<Campaign>> GetAllAsync(CancellationToken ct = default);
    Task<Campaign?> GetAsync(int campaignId, CancellationToken ct = default);
    Task<Campaign> SaveAsync(Campaign campaign, CancellationToken ct = default);
    Task DeleteAsync(int campaignId, CancellationToken ct = default);
    Task<IReadOnlyList<Campaign>> GetRunningAsync(DateTime nowUtc, CancellationToken ct = default);
    Task<IReadOnlyCollection<int>> GetDeliveredAsync(string visitorId, CancellationToken ct = default);
    /// <summary>
    /// The bool result tells the caller whether the delivery row was added.
    /// </summary>
    Task<bool> TryAddDeliveryAsync(CampaignDelivery delivery, CancellationToken ct = default);
    /// <summary>
    /// Opens and replies are keyed by campaign id plus visitor id, and each returns a bool.
    /// </summary>
    Task<bool> MarkOpenedAsync(int campaignId, string visitorId, DateTime nowUtc, CancellationToken ct = default);
    Task<bool> MarkRepliedAsync(int campaignId, string visitorId, DateTime nowUtc, CancellationToken ct = default);
    Task<IReadOnlyList<CampaignStats>> GetStatsAsync(CancellationToken ct = default);
}
