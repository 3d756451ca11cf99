/*
 * Stores and queries the messaging-channel data with Entity Framework Core: inboxes, inbound
 * messages and their dedup receipts, email thread links, contact identities, the outbound delivery
 * queue and synced message templates. All methods share one injected context. Reads use
 * no-tracking queries, and most single-row writes detach or clear the saved entity so the next
 * call does not meet a stale tracked copy. Inbound ingest checks for a receipt keyed by the
 * provider's message id both before and after inserting, so a duplicate reports false instead of
 * failing. Outbox methods use NextAttemptAt as due time, claim lease end or hold end, and
 * LastError as the hold marker that the release methods match on.
 */
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelriTo.Infrastructure.Data
{
    /// <summary>
    /// EF-backed <see cref="IChannelRepository"/>. The one place that knows
    /// <c>ChannelMessageReceipts</c> exists — delivery dedup stays encapsulated in Infrastructure.
    /// </summary>
    public class ChannelRepository : IChannelRepository
    {
        /// <summary>
        /// Threshold used by GetQueueAheadAsync: an in-progress delivery counts as slow once its
        /// claim is older than this.
        /// </summary>
        public static readonly TimeSpan SlowSend = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Shared by every method here, so leftover tracked entities from one call would affect the
        /// next; the write paths detach or clear them for that reason.
        /// </summary>
        private readonly SelriToDbContext _db;

        public ChannelRepository(SelriToDbContext db) => _db = db;

        // ---------- inbox records (slice 1) ----------

        public async Task<IReadOnlyList<Inbox>> GetInboxesAsync(CancellationToken ct = default)
            => await _db.Inboxes.AsNoTracking()
                .OrderBy(i => i.Name)
                .ThenBy(i => i.InboxId)
                .ToListAsync(ct);

        /// <summary>
        /// Returns null when no inbox has this id; the result is untracked, so changes to it are
        /// saved only through UpdateInboxAsync.
        /// </summary>
        public async Task<Inbox?> GetInboxAsync(int inboxId, CancellationToken ct = default)
            => await _db.Inboxes.AsNoTracking()
                .FirstOrDefaultAsync(i => i.InboxId == inboxId, ct);

        public async Task<Inbox> AddInboxAsync(Inbox inbox, CancellationToken ct = default)
        {
            _db.Inboxes.Add(inbox);
            await _db.SaveChangesAsync(ct);
            // Detach so a later update of the same row is not handed this
            // tracked copy again.
            _db.Entry(inbox).State = EntityState.Detached;
            return inbox;
        }

        public async Task UpdateInboxAsync(Inbox inbox, CancellationToken ct = default)
        {
            // Update marks every column modified, so the caller's object must carry the full row,
            // not just the changed fields.
            _db.Inboxes.Update(inbox);
            await _db.SaveChangesAsync(ct);
            // Detach once the row is persisted, the same way AddInboxAsync does,
            // so a caller's next write of the row does not meet a stale tracked copy.
            _db.Entry(inbox).State = EntityState.Detached;
        }

        /// <summary>
        /// The dependent rows are deleted; everything goes in one SaveChanges together with the
        /// inbox. Attachments are files keyed by their own id, so none is touched.
        /// </summary>
        public async Task DeleteInboxAsync(int inboxId, CancellationToken ct = default)
        {
            // Every table that keys off an inbox is cleared before the inbox
            // itself.
            _db.ContactChannelIdentities.RemoveRange(
                await _db.ContactChannelIdentities.Where(i => i.InboxId == inboxId).ToListAsync(ct));
            // Support messages, receipts, thread links, queued deliveries and templates of the
            // inbox are loaded and marked for removal here; nothing is written until the single
            // SaveChanges below.
            _db.SupportMessages.RemoveRange(
                await _db.SupportMessages.Where(m => m.InboxId == inboxId).ToListAsync(ct));
            _db.ChannelMessageReceipts.RemoveRange(
                await _db.ChannelMessageReceipts.Where(r => r.InboxId == inboxId).ToListAsync(ct));
            _db.EmailThreadMessages.RemoveRange(
                await _db.EmailThreadMessages.Where(m => m.InboxId == inboxId).ToListAsync(ct));
            _db.ChannelOutbox.RemoveRange(
                await _db.ChannelOutbox.Where(o => o.InboxId == inboxId).ToListAsync(ct));
            _db.ChannelTemplates.RemoveRange(
                await _db.ChannelTemplates.Where(t => t.InboxId == inboxId).ToListAsync(ct));

            // A missing inbox is not an error: the dependent rows found above are still removed.
            var inbox = await _db.Inboxes.FirstOrDefaultAsync(i => i.InboxId == inboxId, ct);
            if (inbox != null)
                _db.Inboxes.Remove(inbox);

            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Sessions with no inbox are skipped, and an inbox with no sessions has no key at all, so
        /// callers should treat a missing key as zero.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, int>> CountConversationsAsync(CancellationToken ct = default)
        {
            var rows = await _db.SupportSessions.AsNoTracking()
                .Where(s => s.InboxId != null)
                .GroupBy(s => s.InboxId!.Value)
                .Select(g => new { InboxId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.InboxId, x => x.Count, ct);
            return rows;
        }

        // ---------- inbound ingest (slice 2) ----------

        public async Task<SupportSession?> FindThreadSessionAsync(int inboxId, string threadId, CancellationToken ct = default)
            => await _db.SupportSessions.AsNoTracking()
                .Where(s => s.InboxId == inboxId && s.ExternalThreadId == threadId)
                .OrderByDescending(s => s.SessionId)
                .FirstOrDefaultAsync(ct);

        /// <summary>
        /// Looks only at the receipt table, so a message saved without a provider id can never
        /// match here.
        /// </summary>
        public async Task<bool> MessageExistsAsync(string externalMessageId, CancellationToken ct = default)
            => await _db.ChannelMessageReceipts.AsNoTracking()
                .AnyAsync(r => r.ExternalMessageId == externalMessageId, ct);

        /// <summary>
        /// Returns true when the message was stored and false when a message with the same provider
        /// id already exists. A message with a provider id is written in two saves, because the
        /// receipt needs the MessageId generated by the first insert.
        /// </summary>
        public async Task<bool> TryAddMessageAsync(SupportMessage message, CancellationToken ct = default)
        {
            // No provider id, there is nothing to dedup on; persist directly.
            if (message.ExternalMessageId == null)
            {
                _db.SupportMessages.Add(message);
                await _db.SaveChangesAsync(ct);
                _db.Entry(message).State = EntityState.Detached;
                return true;
            }

            // Fast path for the common duplicate; the unique receipt index in the catch below
            // covers a race between this check and the insert.
            if (await MessageExistsAsync(message.ExternalMessageId, ct))
                return false;

            // Only relational providers support transactions; on others tx stays null and the two
            // saves run without one.
            await using var tx = _db.Database.IsRelational()
                ? await _db.Database.BeginTransactionAsync(ct)
                : null;
            try
            {
                _db.SupportMessages.Add(message);
                await _db.SaveChangesAsync(ct);

                // The receipt ties the provider id to the stored message and inbox; the second
                // save is what fails when another ingest already wrote the same provider id.
                _db.ChannelMessageReceipts.Add(new ChannelMessageReceipt
                {
                    ExternalMessageId = message.ExternalMessageId,
                    MessageId = message.MessageId,
                    InboxId = message.InboxId,
                    CreatedAt = DateTime.UtcNow,
                });
                await _db.SaveChangesAsync(ct);

                if (tx != null)
                    await tx.CommitAsync(ct);
                return true;
            }
            catch (DbUpdateException)
            {
                // A concurrent ingest of the same message won the race — the
                // unique receipt index is the backstop beneath the check above.
                if (tx != null)
                    await tx.RollbackAsync(ct);
                // Clears the failed entities so the follow-up query and later calls on this
                // context do not resend them.
                _db.ChangeTracker.Clear();
                // If the receipt now exists, the failure was a duplicate and is reported as false;
                // any other update failure is rethrown.
                if (await MessageExistsAsync(message.ExternalMessageId, ct))
                    return false;
                throw;
            }
            finally
            {
                // Runs on every path, including success, so neither the message nor the receipt
                // stays tracked after the call.
                _db.ChangeTracker.Clear();
            }
        }

        /// <summary>
        /// Latest time the customer wrote in this session. The cast to a nullable type makes an
        /// empty result null rather than DateTime.MinValue.
        /// </summary>
        public async Task<DateTime?> LastInboundAtAsync(int sessionId, string customerId, CancellationToken ct = default)
            => await _db.SupportMessages.AsNoTracking()
                .Where(m => m.SessionId == sessionId && m.SenderId == customerId)
                .OrderByDescending(m => m.MsgTime)
                .Select(m => (DateTime?)m.MsgTime)
                .FirstOrDefaultAsync(ct);

        /// <summary>
        /// Orders by MessageId, not MsgTime, so "last" means the most recently stored message from
        /// the customer that carries a provider id.
        /// </summary>
        public async Task<string?> LastInboundExternalIdAsync(int sessionId, string customerId, CancellationToken ct = default)
            => await _db.SupportMessages.AsNoTracking()
                .Where(m => m.SessionId == sessionId && m.SenderId == customerId && m.ExternalMessageId != null)
                .OrderByDescending(m => m.MessageId)
                .Select(m => m.ExternalMessageId)
                .FirstOrDefaultAsync(ct);

        // ---------- email threading (slice 3) ----------

        public async Task AddEmailThreadMessageAsync(EmailThreadMessage row, CancellationToken ct = default)
        {
            // Single insert with no dedup check; a uniqueness failure surfaces to the caller as
            // DbUpdateException.
            _db.EmailThreadMessages.Add(row);
            await _db.SaveChangesAsync(ct);
            _db.Entry(row).State = EntityState.Detached;
        }

        /// <summary>
        /// Maps reply or reference header ids from an inbound mail to stored thread rows of the
        /// same inbox.
        /// </summary>
        public async Task<IReadOnlyList<EmailThreadMessage>> FindEmailThreadMessagesAsync(
            int inboxId, IReadOnlyCollection<string> headerMessageIds, CancellationToken ct = default)
        {
            // An empty header list returns an empty result without querying the database.
            if (headerMessageIds.Count == 0)
                return Array.Empty<EmailThreadMessage>();

            // Newest first (highest ids) under a hard cap: headers come straight
            // off an inbound mail, and the cap bounds the DB work.
            var ids = headerMessageIds.Distinct().ToList();
            // At most 200 rows return even when many headers match, and the newest are kept.
            return await _db.EmailThreadMessages.AsNoTracking()
                .Where(m => m.InboxId == inboxId && ids.Contains(m.HeaderMessageId))
                .OrderByDescending(m => m.EmailThreadMessageId)
                .Take(200)
                .ToListAsync(ct);
        }

        /// <summary>
        /// Returns the newest max rows of the session in oldest-first order, for example with rows
        /// 1 to 10 and max 3 it fetches 10, 9, 8.
        /// </summary>
        public async Task<IReadOnlyList<EmailThreadMessage>> GetEmailThreadAsync(int sessionId, int max, CancellationToken ct = default)
        {
            var list = await _db.EmailThreadMessages.AsNoTracking()
                .Where(m => m.SessionId == sessionId)
                .OrderByDescending(m => m.EmailThreadMessageId)
                .Take(max)
                .ToListAsync(ct);
            // Reversing turns the newest-first fetch into chronological order, so the example
            // above returns 8, 9, 10.
            list.Reverse();
            return list;
        }

        /// <summary>
        /// Maps each known provider message id to the session of the message its receipt points at;
        /// ids with no receipt are left out of the result.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, int>> FindReceiptSessionsAsync(
            IReadOnlyCollection<string> externalMessageIds, CancellationToken ct = default)
        {
            // An empty input returns an empty dictionary without querying.
            if (externalMessageIds.Count == 0)
                return new Dictionary<string, int>();

            var ids = externalMessageIds.Distinct().ToList();
            // Receipts hold only the message id, so the join to SupportMessages supplies the
            // session id.
            var rows = await _db.ChannelMessageReceipts.AsNoTracking()
                .Join(_db.SupportMessages.AsNoTracking(),
                    r => r.MessageId, m => m.MessageId,
                    (r, m) => new { r.ExternalMessageId, m.SessionId })
                .Where(x => ids.Contains(x.ExternalMessageId))
                .ToListAsync(ct);

            // Grouping with an ordinal comparer keeps one entry per id even if several rows match,
            // taking the first row's session.
            return rows.GroupBy(x => x.ExternalMessageId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().SessionId, StringComparer.Ordinal);
        }

        /// <summary>
        /// Finds recent sessions of one email participant in an inbox, most recently active first,
        /// with session id breaking ties.
        /// </summary>
        public async Task<IReadOnlyList<SupportSession>> FindEmailSenderSessionsAsync(
            int inboxId, string address, DateTime sinceUtc, int max, CancellationToken ct = default)
        {
            // ExternalThreadId for an email-channel conversation is either the
            // participant's bare address or "<address>#<suffix>".
            var prefix = address + "#";
            // For address A, threads A and A#2 match, while AB does not, because the prefix
            // includes the hash; sessions last active before sinceUtc are skipped, and at most max
            // rows return.
            return await _db.SupportSessions.AsNoTracking()
                .Where(s => s.InboxId == inboxId && s.ActiveTime >= sinceUtc
                    && (s.ExternalThreadId == address || s.ExternalThreadId.StartsWith(prefix)))
                .OrderByDescending(s => s.ActiveTime)
                .ThenByDescending(s => s.SessionId)
                .Take(max)
                .ToListAsync(ct);
        }

        // ---------- identities ----------

        public async Task<ContactChannelIdentity?> FindIdentityAsync(string kind, string identifier, CancellationToken ct = default)
            => await _db.ContactChannelIdentities.AsNoTracking()
                .FirstOrDefaultAsync(i => i.Kind == kind && i.Identifier == identifier, ct);

        /// <summary>
        /// Returns false when an identity with the same kind and identifier already exists, so
        /// concurrent first contacts do not both fail.
        /// </summary>
        public async Task<bool> TryAddIdentityAsync(ContactChannelIdentity identity, CancellationToken ct = default)
        {
            _db.ContactChannelIdentities.Add(identity);
            try
            {
                // A uniqueness clash on kind plus identifier surfaces here as DbUpdateException.
                await _db.SaveChangesAsync(ct);
                _db.Entry(identity).State = EntityState.Detached;
                return true;
            }
            catch (DbUpdateException)
            {
                // Drops the unsaved identity so it is not retried by the next SaveChanges on this
                // context.
                _db.ChangeTracker.Clear();
                // A row now found under the same kind and identifier means the insert lost a race
                // and counts as a duplicate; any other failure is rethrown.
                if (await FindIdentityAsync(identity.Kind, identity.Identifier, ct) != null)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// Loads the row tracked, so the assignments below are saved by SaveChanges; an unknown id
        /// is silently ignored.
        /// </summary>
        public async Task TouchIdentityAsync(int identityId, DateTime seenAt, string? displayName, CancellationToken ct = default)
        {
            var identity = await _db.ContactChannelIdentities.FirstOrDefaultAsync(i => i.IdentityId == identityId, ct);
            if (identity == null)
                return;
            identity.LastSeenAt = seenAt;
            // A null or blank name keeps the stored display name instead of wiping it.
            if (!string.IsNullOrWhiteSpace(displayName))
                identity.DisplayName = displayName;
            await _db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Ordered by kind, then by id, so the order is stable across calls.
        /// </summary>
        public async Task<IReadOnlyList<ContactChannelIdentity>> GetIdentitiesAsync(int contactId, CancellationToken ct = default)
            => await _db.ContactChannelIdentities.AsNoTracking()
                .Where(i => i.ContactId == contactId)
                .OrderBy(i => i.Kind)
                .ThenBy(i => i.IdentityId)
                .ToListAsync(ct);

        // ---------- outbox (slice 4) ----------

        public async Task<ChannelOutbox> EnqueueAsync(ChannelOutbox row, CancellationToken ct = default)
        {
            // The row is detached after saving; later changes must go through UpdateOutboxAsync.
            _db.ChannelOutbox.Add(row);
            await _db.SaveChangesAsync(ct);
            _db.Entry(row).State = EntityState.Detached;
            return row;
        }

        public async Task<ChannelOutbox?> GetOutboxAsync(long id, CancellationToken ct = default)
            => await _db.ChannelOutbox.AsNoTracking().FirstOrDefaultAsync(o => o.ChannelOutboxId == id, ct);

        /// <summary>
        /// Pending rows whose due time has passed, oldest due first, capped at max.
        /// </summary>
        public async Task<IReadOnlyList<ChannelOutbox>> GetDueAsync(DateTime nowUtc, int max, CancellationToken ct = default)
            => await _db.ChannelOutbox.AsNoTracking()
                .Where(o => o.Status == ChannelOutboxState.Pending && o.NextAttemptAt <= nowUtc)
                .OrderBy(o => o.NextAttemptAt)
                .Take(max)
                .ToListAsync(ct);

        /// <summary>
        /// Writes the whole row back, so it must be a complete copy, typically one read with
        /// GetOutboxAsync.
        /// </summary>
        public async Task UpdateOutboxAsync(ChannelOutbox row, CancellationToken ct = default)
        {
            _db.ChannelOutbox.Update(row);
            await _db.SaveChangesAsync(ct);
            _db.Entry(row).State = EntityState.Detached;
        }

        /// <summary>
        /// One entry per inbox with due pending rows, holding its earliest due time; inboxes that
        /// have waited longest come first, and max caps the number of inboxes, not rows.
        /// </summary>
        public async Task<IReadOnlyList<(int InboxId, DateTime Oldest)>> GetDueInboxesAsync(
            DateTime nowUtc, int max, CancellationToken ct = default)
        {
            var rows = await _db.ChannelOutbox.AsNoTracking()
                .Where(o => o.Status == ChannelOutboxState.Pending
                    && o.NextAttemptAt <= nowUtc)
                .GroupBy(o => o.InboxId)
                .Select(g => new { InboxId = g.Key, Oldest = g.Min(o => o.NextAttemptAt) })
                .OrderBy(d => d.Oldest)
                .Take(max)
                .ToListAsync(ct);
            // Converts the anonymous rows to tuples so the result type does not expose an
            // anonymous type.
            return rows.Select(d => (d.InboxId, d.Oldest)).ToList();
        }

        /// <summary>
        /// Same filter as GetDueAsync limited to one inbox; the id tie-break keeps rows with equal
        /// due times in insertion order.
        /// </summary>
        public async Task<IReadOnlyList<ChannelOutbox>> GetDueForInboxAsync(
            int inboxId, DateTime nowUtc, int max, CancellationToken ct = default)
            => await _db.ChannelOutbox.AsNoTracking()
                .Where(o => o.InboxId == inboxId
                    && o.Status == ChannelOutboxState.Pending
                    && o.NextAttemptAt <= nowUtc)
                .OrderBy(o => o.NextAttemptAt)
                .ThenBy(o => o.ChannelOutboxId)
                .Take(max)
                .ToListAsync(ct);

        /// <summary>
        /// Claims a row with one conditional UPDATE: the lease end becomes the new NextAttemptAt,
        /// so with leaseUntil at now plus 60 seconds a second worker checking at the same now no
        /// longer matches and gets false. True means exactly one row changed.
        /// </summary>
        public async Task<bool> TryClaimAsync(long id, DateTime nowUtc, DateTime leaseUntil, CancellationToken ct = default)
            => await _db.ChannelOutbox
                .Where(o => o.ChannelOutboxId == id && o.Status == ChannelOutboxState.Pending
                    && o.DeliveryStartedAt == null
                    && o.NextAttemptAt <= nowUtc)
                .ExecuteUpdateAsync(s => s.SetProperty(o => o.NextAttemptAt, leaseUntil), ct) == 1;

        /// <summary>
        /// Puts a claimed row back with a new due time and error text; rows no longer Pending are
        /// left as they are.
        /// </summary>
        public async Task ReturnClaimAsync(long id, DateTime dueAt, string lastError)
            => await _db.ChannelOutbox
                .Where(o => o.ChannelOutboxId == id && o.Status == ChannelOutboxState.Pending)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(o => o.NextAttemptAt, dueAt)
                    .SetProperty(o => o.LastError, lastError));

        /// <summary>
        /// The lowest-id pending row of the session that was queued before beforeId, or null when
        /// none waits ahead of it.
        /// </summary>
        public async Task<ChannelOutbox?> GetOlderPendingAsync(int sessionId, long beforeId, CancellationToken ct = default)
            => await _db.ChannelOutbox.AsNoTracking()
                .Where(o => o.SessionId == sessionId
                    && o.ChannelOutboxId < beforeId
                    && o.Status == ChannelOutboxState.Pending)
                .OrderBy(o => o.ChannelOutboxId)
                .FirstOrDefaultAsync(ct);

        /// <summary>
        /// Holds the row until until and marks it as waiting behind an earlier reply. It applies
        /// only when the row is not started and not already due later, so an existing longer hold
        /// is never shortened; the result is false in that case.
        /// </summary>
        public async Task<bool> HoldBehindEarlierAsync(long id, DateTime until, CancellationToken ct = default)
            => await _db.ChannelOutbox
                .Where(o => o.ChannelOutboxId == id && o.Status == ChannelOutboxState.Pending
                    && o.DeliveryStartedAt == null
                    && o.NextAttemptAt <= until)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(o => o.NextAttemptAt, until)
                    .SetProperty(o => o.LastError, ChannelOutboxState.EligibilityHeld), ct) == 1;

        /// <summary>
        /// Reports for one row whether an earlier reply of its session is still pending, and
        /// whether the inbox is held, with the hold's end time and reason; Until and Kind are null
        /// when no hold applies.
        /// </summary>
        public async Task<(bool Ahead, DateTime? Until, string? Kind)> GetQueueAheadAsync(
            int inboxId, int sessionId, long rowId, DateTime nowUtc, CancellationToken ct = default)
        {
            // An earlier reply of the same conversation that has not gone out yet.
            var ahead = await _db.ChannelOutbox.AsNoTracking()
                .AnyAsync(o => o.SessionId == sessionId
                    && o.ChannelOutboxId < rowId
                    && o.Status == ChannelOutboxState.Pending, ct);

            // A hold already placed on another row of the inbox; the latest one wins.
            var held = await _db.ChannelOutbox.AsNoTracking()
                .Where(o => o.InboxId == inboxId && o.ChannelOutboxId != rowId
                    && o.Status == ChannelOutboxState.Pending
                    && o.NextAttemptAt > nowUtc
                    && o.LastError != "Delivery in progress."
                    && o.LastError != "Queued: waiting for an earlier reply in this conversation to go out first.")
                .OrderByDescending(o => o.NextAttemptAt)
                .Select(o => new { o.NextAttemptAt, o.LastError })
                .FirstOrDefaultAsync(ct);
            // An explicit hold wins over the slow-delivery check below, and its own reason text is
            // returned as Kind.
            if (held != null)
                return (ahead, held.NextAttemptAt, held.LastError);

            // A delivery in progress whose claim started more than SlowSend ago.
            var slowSince = nowUtc + ChannelOutboxState.ClaimLease - SlowSend;
            var slow = await _db.ChannelOutbox.AsNoTracking()
                .Where(o => o.InboxId == inboxId && o.ChannelOutboxId != rowId
                    && o.Status == ChannelOutboxState.Pending
                    && o.LastError == "Delivery in progress."
                    && o.NextAttemptAt < slowSince)
                .Select(o => (DateTime?)o.NextAttemptAt)
                .FirstOrDefaultAsync(ct);
            // Until is the slow row's lease end; Kind is set only when such a row was found.
            return (ahead, slow,
                slow.HasValue ? "Held: the provider is slow to answer a delivery in progress." : null);
        }

        /// <summary>
        /// Pushes pending rows of the inbox, other than exceptId, to until with the given reason
        /// and returns how many changed. It takes rows due by until that carry no hold or
        /// in-progress marker, plus in-progress rows whose lease end has passed and that have a row
        /// version.
        /// </summary>
        public async Task<int> HoldInboxAsync(int inboxId, long exceptId, DateTime until, string reason)
            => await _db.ChannelOutbox
                .Where(r => r.InboxId == inboxId && r.ChannelOutboxId != exceptId
                    && ((r.Status == ChannelOutboxState.Pending
                            && r.NextAttemptAt <= until
                            && r.LastError != ChannelOutboxState.EligibilityHeld
                            && r.LastError != ChannelOutboxState.EligibilityAwaitingAck
                            && !r.LastError.StartsWith(ChannelOutboxState.EligibilityHeldCredentials)
                            && r.LastError != ChannelOutboxState.DeliveryInProgress)
                        || (r.Status == ChannelOutboxState.Pending
                            && r.LastError == ChannelOutboxState.DeliveryInProgress
                            && r.NextAttemptAt < DateTime.UtcNow
                            && r.RowVersion != null)))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.NextAttemptAt, until)
                    .SetProperty(r => r.LastError, reason));

        /// <summary>
        /// Marks pending rows of the inbox created before the cutoff as Failed with the given
        /// reason and returns the count; exceptId is spared.
        /// </summary>
        public async Task<int> FailStaleAsync(int inboxId, long exceptId, DateTime createdBefore, string reason)
            => await _db.ChannelOutbox
                .Where(r => r.Status == ChannelOutboxState.Pending
                    && r.InboxId == inboxId && r.ChannelOutboxId != exceptId && r.CreatedAt < createdBefore)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.Status, ChannelOutboxState.Failed)
                    .SetProperty(r => r.LastError, reason));

        /// <summary>
        /// Clears the eligibility, awaiting-acknowledgement and credential holds on an inbox by
        /// making those rows due at nowUtc and removing their error text; other pending rows,
        /// including in-progress ones, are untouched.
        /// </summary>
        public async Task<int> ReleaseInboxAsync(int inboxId, DateTime nowUtc)
            => await _db.ChannelOutbox
                .Where(r => r.Status == ChannelOutboxState.Pending
                    && r.InboxId == inboxId
                    && (r.LastError == ChannelOutboxState.EligibilityHeld
                        || r.LastError == ChannelOutboxState.EligibilityAwaitingAck
                        || r.LastError.StartsWith(ChannelOutboxState.EligibilityHeldCredentials)))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.NextAttemptAt, nowUtc)
                    .SetProperty(r => r.LastError, (string?)null));

        /// <summary>
        /// Same release as ReleaseInboxAsync, limited to one conversation.
        /// </summary>
        public async Task<int> ReleaseConversationAsync(int sessionId, DateTime nowUtc)
            => await _db.ChannelOutbox
                .Where(r => r.Status == ChannelOutboxState.Pending
                    && r.SessionId == sessionId
                    && (r.LastError == ChannelOutboxState.EligibilityHeld
                        || r.LastError == ChannelOutboxState.EligibilityAwaitingAck
                        || r.LastError.StartsWith(ChannelOutboxState.EligibilityHeldCredentials)))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.NextAttemptAt, nowUtc)
                    .SetProperty(r => r.LastError, (string?)null));

        /// <summary>
        /// Builds one health summary per inbox that has pending rows or rows that failed in the
        /// last 24 hours.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, ChannelDeliveryHealth>> GetDeliveryHealthAsync(
            DateTime nowUtc, CancellationToken ct = default)
        {
            // Failed rows only count within the last day.
            var since = nowUtc.AddHours(-24);
            // Per inbox: pending count, rows held into the future (excluding in-progress and
            // queued-behind markers), credential-hold rows, oldest creation time and earliest due
            // time.
            var rows = await _db.ChannelOutbox.AsNoTracking()
                .Where(o => o.Status == ChannelOutboxState.Pending)
                .GroupBy(o => o.InboxId)
                .Select(g => new
                {
                    InboxId = g.Key,
                    Count = g.Count(),
                    Held = g.Count(o => o.NextAttemptAt > nowUtc
                        && o.LastError != "Delivery in progress."
                        && o.LastError != "Queued: waiting for an earlier reply in this conversation to go out first."),
                    Credentials = g.Count(o => o.LastError != null
                        && o.LastError.StartsWith("Held: the provider rejected this inbox's credentials")),
                    Oldest = g.Min(o => o.CreatedAt),
                    Next = g.Min(o => o.NextAttemptAt),
                })
                .ToListAsync(ct);
            // Failed rows are counted by creation time, so a row created 25 hours ago that failed
            // recently is not counted.
            var failed = await _db.ChannelOutbox.AsNoTracking()
                .Where(o => o.Status == ChannelOutboxState.Failed && o.CreatedAt >= since)
                .GroupBy(o => o.InboxId)
                .Select(g => new { InboxId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.InboxId, x => x.Count, ct);
            // Union with the failed keys, so an inbox that has only ever lost
            // rows still reports them.
            var result = new Dictionary<int, ChannelDeliveryHealth>();
            // An inbox with no pending rows but 2 recent failures still gets an entry: Count 0,
            // Held 0, null Oldest and Next, failed 2.
            foreach (var inboxId in rows.Select(r => r.InboxId).Union(failed.Keys))
            {
                // The newest row with a meaningful error among the pending and recently failed
                // rows supplies the displayed error; this runs one query per inbox.
                var lastError = await _db.ChannelOutbox.AsNoTracking()
                    .Where(o => o.InboxId == inboxId
                        && o.LastError != null
                        && o.LastError != "Delivery in progress."
                        && o.LastError != "Queued: waiting for an earlier reply in this conversation to go out first."
                        && (o.Status == ChannelOutboxState.Pending
                            || (o.Status == ChannelOutboxState.Failed && o.CreatedAt >= since)))
                    .OrderByDescending(o => o.ChannelOutboxId)
                    .Select(o => o.LastError)
                    .FirstOrDefaultAsync(ct);
                // Null when the inbox appears only in the failed set, so the defaults above apply.
                var any = rows.FirstOrDefault(r => r.InboxId == inboxId);
                result[inboxId] = new ChannelDeliveryHealth(
                    inboxId,
                    any?.Count ?? 0,
                    any?.Held ?? 0,
                    (any?.Credentials ?? 0) > 0,
                    any?.Oldest, any?.Next,
                    failed.GetValueOrDefault(inboxId),
                    lastError);
            }
            return result;
        }

        /// <summary>
        /// Maps each message id to its delivery row; ids with no outbox row are absent, and an
        /// empty input returns an empty map without querying.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, ChannelOutbox>> GetDeliveriesAsync(
            IReadOnlyCollection<int> messageIds, CancellationToken ct = default)
        {
            if (messageIds.Count == 0)
                return new Dictionary<int, ChannelOutbox>();
            var rows = await _db.ChannelOutbox.AsNoTracking()
                .Where(o => messageIds.Contains(o.MessageId))
                .ToListAsync(ct);
            // Newest row per message wins.
            return rows.GroupBy(o => o.MessageId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(o => o.ChannelOutboxId).First());
        }

        // ---------- templates (slice 5) ----------

        public async Task<IReadOnlyList<ChannelTemplate>> GetTemplatesAsync(int inboxId, CancellationToken ct = default)
            => await _db.ChannelTemplates.AsNoTracking()
                .Where(t => t.InboxId == inboxId)
                .OrderBy(t => t.Name)
                .ThenBy(t => t.Language)
                .ToListAsync(ct);

        /// <summary>
        /// Returns null for an unknown template id.
        /// </summary>
        public async Task<ChannelTemplate?> GetTemplateAsync(int templateId, CancellationToken ct = default)
            => await _db.ChannelTemplates.AsNoTracking()
                .FirstOrDefaultAsync(t => t.ChannelTemplateId == templateId, ct);

        // Keyed on the natural identity, not ProviderRef.
        internal static string Key(string name, string language) => name + "|" + language;

        /// <summary>
        /// Syncs the stored templates of one inbox to a provider list matched on name plus
        /// language, returning how many rows were added, updated and removed. Everything is saved
        /// in one SaveChanges.
        /// </summary>
        public async Task<(int Added, int Updated, int Removed)> ReplaceTemplatesAsync(
            int inboxId, IReadOnlyList<ChannelTemplate> templates, CancellationToken ct = default)
        {
            // Loaded tracked, so the property assignments below are saved without an explicit
            // Update call.
            var current = await _db.ChannelTemplates.Where(t => t.InboxId == inboxId).ToListAsync(ct);
            var byKey = current.ToDictionary(t => Key(t.Name, t.Language), StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);

            int added = 0, updated = 0;
            foreach (var incoming in templates)
            {
                var key = Key(incoming.Name, incoming.Language);
                // The first entry for a name and language wins; later duplicates in the same list
                // are skipped.
                if (!seen.Add(key))
                    continue; // the same name+language twice in one response
                if (byKey.TryGetValue(key, out var row))
                {
                    row.Category = incoming.Category;
                    row.Status = incoming.Status;
                    row.Body = incoming.Body;
                    row.VariableCount = incoming.VariableCount;
                    row.ProviderRef = incoming.ProviderRef;
                    row.SyncedAt = incoming.SyncedAt;
                    updated++;
                }
                else
                {
                    // A new row is built rather than adding the incoming object, so InboxId is set
                    // here and nothing else on the incoming object is copied.
                    _db.ChannelTemplates.Add(new ChannelTemplate
                    {
                        InboxId = inboxId,
                        Name = incoming.Name,
                        Language = incoming.Language,
                        Category = incoming.Category,
                        Status = incoming.Status,
                        Body = incoming.Body,
                        VariableCount = incoming.VariableCount,
                        ProviderRef = incoming.ProviderRef,
                        SyncedAt = incoming.SyncedAt,
                    });
                    added++;
                }
            }

            // Stored templates absent from the provider list are removed: with stored hello/en and
            // bye/en and incoming hello/en and hi/fr, the result is one update, one add and one
            // removal.
            var gone = current.Where(t => !seen.Contains(Key(t.Name, t.Language))).ToList();
            _db.ChannelTemplates.RemoveRange(gone);

            await _db.SaveChangesAsync(ct);
            return (added, updated, gone.Count);
        }
    }
}
