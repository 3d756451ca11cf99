/*
 * Stores outbound channel campaigns, their queue of recipients and a phone opt-out list.
 * Recipients go in as contact-id and phone pairs, are taken from the queue in batches capped by a
 * caller-given max, and are written back one at a time. Queued rows left for a campaign can be
 * skipped with a reason. Opt-out can be checked for one phone or for a batch at once.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IChannelCampaignRepository
{
    Task<IReadOnlyList<ChannelCampaign>> GetAllAsync(CancellationToken ct = default);
    Task<ChannelCampaign?> GetAsync(int campaignId, CancellationToken ct = default);
    Task<ChannelCampaign> AddAsync(ChannelCampaign campaign, CancellationToken ct = default);
    Task UpdateAsync(ChannelCampaign campaign, CancellationToken ct = default);
    Task<bool> DeleteAsync(int campaignId, CancellationToken ct = default);
    Task<IReadOnlyList<ChannelCampaign>> GetDueAsync(DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Each recipient is a pair of a contact id and a phone string.
    /// </summary>
    Task AddRecipientsAsync(int campaignId, IReadOnlyCollection<(int ContactId, string Phone)> recipients, CancellationToken ct = default);
    /// <summary>
    /// The max argument caps how many queued recipients come back in one batch.
    /// </summary>
    Task<IReadOnlyList<ChannelCampaignRecipient>> NextQueuedAsync(int campaignId, int max, CancellationToken ct = default);
    Task UpdateRecipientAsync(ChannelCampaignRecipient recipient, CancellationToken ct = default);
    /// <summary>
    /// Returns an int count and records the given reason text.
    /// </summary>
    Task<int> SkipQueuedAsync(int campaignId, string reason, CancellationToken ct = default);
    /// <summary>
    /// Returns per-campaign counts keyed by a string.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> CountsAsync(int campaignId, CancellationToken ct = default);
    Task<IReadOnlyList<ChannelCampaignRecipient>> GetRecipientsAsync(int campaignId, int max, CancellationToken ct = default);
    /// <summary>
    /// Maps contact ids to a phone string. Callers should read only the ids present in the
    /// dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<int, string>> PhoneIdentitiesAsync(IReadOnlyCollection<int> contactIds, CancellationToken ct = default);
    Task OptOutAsync(string phone, string source, int? inboxId, CancellationToken ct = default);
    Task<bool> OptInAsync(string phone, CancellationToken ct = default);
    Task<bool> IsOptedOutAsync(string phone, CancellationToken ct = default);
    /// <summary>
    /// For a batch of phones, returns a set of strings instead of one answer per call.
    /// </summary>
    Task<IReadOnlySet<string>> OptedOutAmongAsync(IReadOnlyCollection<string> phones, CancellationToken ct = default);
}
