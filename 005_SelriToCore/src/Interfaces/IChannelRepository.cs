/*
 * Backs the messaging channels. It covers inboxes, inbound message storage keyed by external ids,
 * email threading by header message ids, contact channel identities, delivery templates, and an
 * outbound outbox. Outbox rows are enqueued, selected when due against a UTC time the caller
 * supplies, claimed with a lease that ends at a given time, then updated or handed back with a new
 * due time and error text. Inbox-wide and per-conversation holds and releases work on the same
 * outbox rows and return counts.
 */
using SelriTo.Core.Domain;

namespace SelriTo.Core.Interfaces;

public interface IChannelRepository
{
    Task<IReadOnlyList<Inbox>> GetInboxesAsync(CancellationToken ct = default);
    Task<Inbox?> GetInboxAsync(int inboxId, CancellationToken ct = default);
    Task<Inbox> AddInboxAsync(Inbox inbox, CancellationToken ct = default);
    Task UpdateInboxAsync(Inbox inbox, CancellationToken ct = default);
    Task DeleteInboxAsync(int inboxId, CancellationToken ct = default);
    /// <summary>
    /// Returns an int count per int key, built from one query with no filter argument.
    /// </summary>
    Task<IReadOnlyDictionary<int, int>> CountConversationsAsync(CancellationToken ct = default);
    Task<SupportSession?> FindThreadSessionAsync(int inboxId, string threadId, CancellationToken ct = default);
    Task<bool> MessageExistsAsync(string externalMessageId, CancellationToken ct = default);
    /// <summary>
    /// Returns a bool so the caller can tell whether the message was stored. It sits beside
    /// MessageExistsAsync, which checks an external id on its own.
    /// </summary>
    Task<bool> TryAddMessageAsync(SupportMessage message, CancellationToken ct = default);
    /// <summary>
    /// Both last-inbound lookups are scoped to one session and one customer id.
    /// </summary>
    Task<DateTime?> LastInboundAtAsync(int sessionId, string customerId, CancellationToken ct = default);
    Task<string?> LastInboundExternalIdAsync(int sessionId, string customerId, CancellationToken ct = default);
    Task AddEmailThreadMessageAsync(EmailThreadMessage row, CancellationToken ct = default);
    /// <summary>
    /// Looks up stored email-thread rows in one inbox by a set of header message ids.
    /// </summary>
    Task<IReadOnlyList<EmailThreadMessage>> FindEmailThreadMessagesAsync( int inboxId, IReadOnlyCollection<string> headerMessageIds, CancellationToken ct = default);
    Task<IReadOnlyList<EmailThreadMessage>> GetEmailThreadAsync(int sessionId, int max, CancellationToken ct = default);
    /// <summary>
    /// Maps external message ids to an int session id, for the ids found.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> FindReceiptSessionsAsync( IReadOnlyCollection<string> externalMessageIds, CancellationToken ct = default);
    /// <summary>
    /// Finds sessions for a sender address in one inbox. The search is bounded by a since time and
    /// a max count.
    /// </summary>
    Task<IReadOnlyList<SupportSession>> FindEmailSenderSessionsAsync( int inboxId, string address, DateTime sinceUtc, int max, CancellationToken ct = default);
    Task<ContactChannelIdentity?> FindIdentityAsync(string kind, string identifier, CancellationToken ct = default);
    /// <summary>
    /// The bool result reports whether the identity row was added.
    /// </summary>
    Task<bool> TryAddIdentityAsync(ContactChannelIdentity identity, CancellationToken ct = default);
    /// <summary>
    /// Updates a last-seen time and an optional display name on an existing identity.
    /// </summary>
    Task TouchIdentityAsync(int identityId, DateTime seenAt, string? displayName, CancellationToken ct = default);
    Task<IReadOnlyList<ContactChannelIdentity>> GetIdentitiesAsync(int contactId, CancellationToken ct = default);
    /// <summary>
    /// Returns the stored outbox row. Outbox ids are long, not int.
    /// </summary>
    Task<ChannelOutbox> EnqueueAsync(ChannelOutbox row, CancellationToken ct = default);
    Task<ChannelOutbox?> GetOutboxAsync(long id, CancellationToken ct = default);
    Task<IReadOnlyList<ChannelOutbox>> GetDueAsync(DateTime nowUtc, int max, CancellationToken ct = default);
    Task UpdateOutboxAsync(ChannelOutbox row, CancellationToken ct = default);
    /// <summary>
    /// Returns one entry per inbox with its oldest due time, capped at max.
    /// </summary>
    Task<IReadOnlyList<(int InboxId, DateTime Oldest)>> GetDueInboxesAsync( DateTime nowUtc, int max, CancellationToken ct = default);
    /// <summary>
    /// Same due selection as GetDueAsync, narrowed to one inbox.
    /// </summary>
    Task<IReadOnlyList<ChannelOutbox>> GetDueForInboxAsync( int inboxId, DateTime nowUtc, int max, CancellationToken ct = default);
    /// <summary>
    /// Claims one row until leaseUntil. The bool result tells the caller whether the claim was
    /// taken.
    /// </summary>
    Task<bool> TryClaimAsync(long id, DateTime nowUtc, DateTime leaseUntil, CancellationToken ct = default);
    /// <summary>
    /// Takes no cancellation token. It sets a new due time and records the error text for the row.
    /// </summary>
    Task ReturnClaimAsync(long id, DateTime dueAt, string lastError);
    /// <summary>
    /// Looks in one session for a pending row whose id is before beforeId.
    /// </summary>
    Task<ChannelOutbox?> GetOlderPendingAsync(int sessionId, long beforeId, CancellationToken ct = default);
    Task<bool> HoldBehindEarlierAsync(long id, DateTime until, CancellationToken ct = default);
    /// <summary>
    /// Returns whether something is ahead of the row in the queue, plus an optional until time and
    /// kind.
    /// </summary>
    Task<(bool Ahead, DateTime? Until, string? Kind)> GetQueueAheadAsync( int inboxId, int sessionId, long rowId, DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Holds an inbox's rows until a time, leaving out the exceptId row, and returns how many rows
    /// changed. It takes no cancellation token.
    /// </summary>
    Task<int> HoldInboxAsync(int inboxId, long exceptId, DateTime until, string reason);
    /// <summary>
    /// Works like HoldInboxAsync but selects rows created before a cutoff, and returns a count.
    /// </summary>
    Task<int> FailStaleAsync(int inboxId, long exceptId, DateTime createdBefore, string reason);
    /// <summary>
    /// Release is offered both per inbox and per conversation, and each returns a count. Neither
    /// takes a cancellation token.
    /// </summary>
    Task<int> ReleaseInboxAsync(int inboxId, DateTime nowUtc);
    Task<int> ReleaseConversationAsync(int sessionId, DateTime nowUtc);
    /// <summary>
    /// Health is keyed by inbox id and computed against the caller's current UTC time.
    /// </summary>
    Task<IReadOnlyDictionary<int, ChannelDeliveryHealth>> GetDeliveryHealthAsync( DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Maps message ids to their outbox row.
    /// </summary>
    Task<IReadOnlyDictionary<int, ChannelOutbox>> GetDeliveriesAsync( IReadOnlyCollection<int> messageIds, CancellationToken ct = default);
    Task<IReadOnlyList<ChannelTemplate>> GetTemplatesAsync(int inboxId, CancellationToken ct = default);
    Task<ChannelTemplate?> GetTemplateAsync(int templateId, CancellationToken ct = default);
    /// <summary>
    /// Replaces one inbox's template set in one call. It returns separate added, updated and
    /// removed counts.
    /// </summary>
    Task<(int Added, int Updated, int Removed)> ReplaceTemplatesAsync( int inboxId, IReadOnlyList<ChannelTemplate> templates, CancellationToken ct = default);
}
