/*
 * Builds one page of a contact's or company's activity timeline by querying each requested kind of
 * activity as a separate stream. These sources include sessions, ratings, surveys, notes, visitor
 * events, campaign sends, audit changes and imports. All streams are restricted through a shared
 * subquery of member contact IDs and a time cursor, and each is cut to one row more than the page
 * size. ActivityTimeline.Merge combines them into the page. DecorateAsync then adds message counts
 * and, for company timelines, contact names.
 */
using System.Collections.Concurrent;
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

public class ActivityTimelineRepository : IActivityTimelineRepository
{
    private readonly SelriToDbContext _db;

    public ActivityTimelineRepository(SelriToDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Requires exactly one of ContactId or CompanyId; anything else throws ArgumentException
    /// before any query runs. Only the kinds listed in q.Kinds are queried, and change and import
    /// also need IncludeChanges.
    /// </summary>
    public async Task<TimelinePage> GetAsync(TimelineQuery q, CancellationToken ct = default)
    {
        if ((q.ContactId is null) == (q.CompanyId is null))
            throw new ArgumentException("Exactly one of ContactId and CompanyId.", nameof(q));

        // Out-of-range page sizes are pinned, for example Take 0 becomes 1 and Take 500 becomes
        // 100.
        var take = Math.Clamp(q.Take, 1, 100);
        // Each stream returns its newest take + 1 rows before the cursor. Any row in the overall
        // top take is then present in its own stream's result.
        var feedTake = take + 1;
        // Without a cursor every row qualifies, because MaxValue is later than any stored time.
        var before = q.Before ?? DateTime.MaxValue;
        // A stricter cutoff 5000 ticks (0.5 ms) earlier, used only for BeginTime and ActiveTime.
        // For example, a cursor of 12:00:00.0010000 gives a cutoff of 12:00:00.0005000.
        var beforeLegacy = q.Before is { } b ? b.AddTicks(-5000) : DateTime.MaxValue;

        // companyId is read only by the company branch of the audit query, so the 0 in the contact
        // case is never compared.
        int companyId;
        // members stays an unexecuted query and is embedded as a subquery in each stream below.
        // For a contact request it yields that contact's ID only if the contact row exists.
        IQueryable<int> members;
        if (q.CompanyId is { } companyValue)
        {
            companyId = companyValue;
            members = _db.Contacts.Where(c => c.CompanyId == companyId).Select(c => c.ContactId);
        }
        else
        {
            companyId = 0;
            members = _db.Contacts.Where(c => c.ContactId == q.ContactId).Select(c => c.ContactId);
        }

        // Session-based streams (started, resolved, rating, survey) all build on this query, so
        // the participant filter affects only them. Notes, events, campaigns, changes and imports
        // ignore it.
        var sessions = _db.SupportSessions.AsNoTracking()
            .Where(s => s.ContactId != null && members.Contains(s.ContactId.Value));
        if (q.Participant != null)
        {
            var me = q.Participant;
            // A participant matches as the session's agent, its assignee, or through a mention row
            // for that session.
            sessions = sessions.Where(s => s.AgentUserId == me || s.AssigneeId == me
                || _db.AgentMentions.Any(m => m.SessionId == s.SessionId && m.AgentUserId == me));
        }
        var inboxes = _db.Inboxes.AsNoTracking();

        // Every stream is ordered newest first, with the row ID descending as a tiebreaker when
        // timestamps are equal.
        var streams = new List<IReadOnlyList<TimelineItem>>();
        bool Want(string kind) => q.Kinds.Contains(kind);

        if (Want("conversation_started"))
        {
            streams.Add(await sessions
                .Where(s => s.BeginTime < beforeLegacy)
                .OrderByDescending(s => s.BeginTime).ThenByDescending(s => s.SessionId).Take(feedTake)
                .Select(s => new TimelineItem
                {
                    Kind = "conversation_started", At = s.BeginTime, ContactId = s.ContactId,
                    SessionId = s.SessionId, Channel = s.InboxId == null ? "web" : inboxes.Where(i => i.InboxId == s.InboxId).Select(i => i.ChannelType).FirstOrDefault(),
                    Text = s.Question, Actor = s.AgentUserId,
                    RefId = s.SessionId,
                }).ToListAsync(ct));
        }
        if (Want("conversation_resolved"))
        {
            streams.Add(await sessions
                .Where(s => s.ResolvedAt != null && s.ResolvedAt < before)
                .OrderByDescending(s => s.ResolvedAt).ThenByDescending(s => s.SessionId).Take(feedTake)
                .Select(s => new TimelineItem
                {
                    Kind = "conversation_resolved", At = s.ResolvedAt!.Value, ContactId = s.ContactId,
                    SessionId = s.SessionId, Channel = s.InboxId == null ? "web" : inboxes.Where(i => i.InboxId == s.InboxId).Select(i => i.ChannelType).FirstOrDefault(),
                    RefId = s.SessionId,
                }).ToListAsync(ct));
        }
        if (Want("rating"))
        {
            streams.Add(await sessions
                .Where(s => s.InboxId == null && s.FeedbackRating != null && (s.ResolvedAt != null ? s.ResolvedAt < before : s.ActiveTime < beforeLegacy))
                .OrderByDescending(s => s.ResolvedAt ?? s.ActiveTime).ThenByDescending(s => s.SessionId).Take(feedTake)
                .Select(s => new TimelineItem
                {
                    Kind = "rating", At = s.ResolvedAt ?? s.ActiveTime, ContactId = s.ContactId, SessionId = s.SessionId,
                    Channel = "web", Score = s.FeedbackRating, Text = s.FeedbackMessage, RefId = s.SessionId,
                }).ToListAsync(ct));
        }
        if (Want("survey"))
        {
            streams.Add(await _db.ChannelSurveys.AsNoTracking()
                .Where(v => v.Score != null && v.RespondedAt != null && v.RespondedAt < before)
                .Join(sessions, v => v.SessionId, s => s.SessionId, (v, s) => new { v, ContactId = s.ContactId })
                .OrderByDescending(x => x.v.RespondedAt).ThenByDescending(x => x.v.SurveyId).Take(feedTake)
                .Select(x => new TimelineItem
                {
                    Kind = "survey", At = x.v.RespondedAt!.Value, ContactId = x.ContactId, SessionId = x.v.SessionId,
                    Channel = x.v.ChannelType, Score = x.v.Score, Subtype = x.v.Kind, Text = x.v.Comment, RefId = x.v.SurveyId,
                }).ToListAsync(ct));
        }
        if (Want("note"))
        {
            streams.Add(await _db.ContactNotes.AsNoTracking()
                .Where(nt => members.Contains(nt.ContactId) && nt.CreatedAt < before)
                .OrderByDescending(nt => nt.CreatedAt).ThenByDescending(nt => nt.NoteId).Take(feedTake)
                .Select(nt => new TimelineItem
                {
                    Kind = "note", At = nt.CreatedAt, ContactId = nt.ContactId, Text = nt.Body,
                    Actor = nt.AuthorName ?? nt.AuthorId, RefId = nt.NoteId,
                }).ToListAsync(ct));

            // Company notes are added only for company timelines and carry no ContactId.
            var cid = q.CompanyId;
            if (cid.HasValue)
            {
                streams.Add(await _db.CompanyNotes.AsNoTracking()
                    .Where(nt => nt.CompanyId == cid && nt.CreatedAt < before)
                    .OrderByDescending(nt => nt.CreatedAt).ThenByDescending(nt => nt.NoteId).Take(feedTake)
                    .Select(nt => new TimelineItem
                    {
                        Kind = "note", At = nt.CreatedAt, Subtype = "company", Text = nt.Body,
                        Actor = nt.AuthorName ?? nt.AuthorId, RefId = -nt.NoteId,
                    }).ToListAsync(ct));
            }
        }
        if (Want("shop_event"))
        {
            streams.Add(await _db.VisitorEvents.AsNoTracking()
                .Where(e => e.ContactId != null && members.Contains(e.ContactId!.Value) && e.OccurredAt < before)
                .OrderByDescending(e => e.OccurredAt).ThenByDescending(e => e.EventId).Take(feedTake)
                .Select(e => new TimelineItem
                {
                    Kind = "shop_event", At = e.OccurredAt, ContactId = e.ContactId, Subtype = e.Name, Text = e.PageUrl, RefId = e.EventId,
                }).ToListAsync(ct));
        }
        if (Want("campaign"))
        {
            // Web campaign deliveries, with the campaign name looked up per row by a correlated
            // subquery.
            streams.Add(await _db.CampaignDeliveries.AsNoTracking()
                .Where(d => d.ContactId != null && members.Contains(d.ContactId!.Value) && d.ShownAt < before)
                .OrderByDescending(d => d.ShownAt).ThenByDescending(d => d.DeliveryId).Take(feedTake)
                .Select(d => new TimelineItem
                {
                    Kind = "campaign", At = d.ShownAt, ContactId = d.ContactId, Subtype = "web", Channel = "web",
                    Text = _db.Campaigns.Where(c => c.CampaignId == d.CampaignId).Select(c => c.Name).FirstOrDefault(),
                    RefId = d.DeliveryId,
                }).ToListAsync(ct));

            // Channel campaign sends form a second "campaign" stream. The channel is resolved
            // through the campaign's inbox, and RefId is negated to set these apart from delivery
            // IDs.
            streams.Add(await _db.ChannelCampaignRecipients.AsNoTracking()
                .Where(r => members.Contains(r.ContactId) && r.SentAt != null && r.SentAt < before)
                .OrderByDescending(r => r.SentAt).ThenByDescending(r => r.RecipientId).Take(feedTake)
                .Select(r => new TimelineItem
                {
                    Kind = "campaign", At = r.SentAt!.Value, ContactId = r.ContactId, SessionId = r.SessionId,
                    Subtype = "channel",
                    Channel = _db.ChannelCampaigns.Where(c => c.CampaignId == r.CampaignId)
                        .Select(c => inboxes.Where(i => i.InboxId == c.InboxId).Select(i => i.ChannelType).FirstOrDefault()).FirstOrDefault(),
                    Text = _db.ChannelCampaigns.Where(c => c.CampaignId == r.CampaignId).Select(c => c.Name).FirstOrDefault(),
                    RefId = -r.RecipientId,
                }).ToListAsync(ct));
        }

        if (q.IncludeChanges && Want("change"))
        {
            // Audit Target is text, so IDs are compared as strings. A company timeline takes
            // contact actions on any member plus company actions on the company itself. A contact
            // timeline takes only contact actions on that contact.
            var auditRows = q.CompanyId is not null
                ? _db.AuditLogs.AsNoTracking()
                    .Where(a => ((a.Action == "contact.update" || a.Action == "contact.label" || a.Action == "contact.merge" || a.Action == "contact.company") && a.Target != null && members.Select(id => id.ToString()).Contains(a.Target))
                             || ((a.Action == "company.update" || a.Action == "company.merge" || a.Action == "company.link" || a.Action == "company.unlink") && a.Target == companyId.ToString()))
                : _db.AuditLogs.AsNoTracking()
                    .Where(a => (a.Action == "contact.update" || a.Action == "contact.label" || a.Action == "contact.merge" || a.Action == "contact.company") && a.Target == q.ContactId!.Value.ToString());
            // Rows are projected and materialized first, so the mapping below, including
            // int.TryParse, runs in memory rather than in the database.
            var changeRows = await auditRows
                .Where(a => a.At < before)
                .OrderByDescending(a => a.At).ThenByDescending(a => a.AuditLogId)
                .Select(a => new { a.At, a.Action, a.Target, a.Details, a.Actor, a.AuditLogId })
                .Take(feedTake).ToListAsync(ct);
            streams.Add(changeRows.Select(a =>
            {
                // ContactId is filled only for contact.* actions whose Target parses as an
                // integer; company actions get null.
                var it = new TimelineItem
                {
                    Kind = "change", At = a.At,
                    ContactId = a.Action.StartsWith("contact.", StringComparison.Ordinal) && int.TryParse(a.Target, out var cid) ? cid : null,
                    Subtype = a.Action, Text = a.Details, Actor = a.Actor, RefId = a.AuditLogId,
                };
                return it;
            }).ToList());
        }

        if (q.IncludeChanges && Want("import"))
        {
            // Imports are matched by LocalId against members, and only records of kind "contact"
            // count. The import job's Source becomes the text.
            streams.Add(await _db.ImportedRecords.AsNoTracking()
                .Where(r => r.Kind == "contact" && members.Contains(r.LocalId) && r.ImportedAt < before)
                .OrderByDescending(r => r.ImportedAt).ThenByDescending(r => r.ImportedRecordId).Take(feedTake)
                .Select(r => new TimelineItem
                {
                    Kind = "import", At = r.ImportedAt, ContactId = r.LocalId,
                    Text = _db.ImportJobs.Where(j => j.ImportJobId == r.ImportJobId).Select(j => j.Source).FirstOrDefault(),
                    RefId = r.ImportedRecordId,
                }).ToListAsync(ct));
        }

        // Merge receives every stream's rows and the page size and returns the page items together
        // with the next cursor.
        var page = ActivityTimeline.Merge(streams, take);
        // Contact names are needed only when the page can span several contacts, that is, for
        // company timelines.
        var decorated = await DecorateAsync(page.Items, q.CompanyId is not null, ct);
        return new TimelinePage(decorated, page.NextBefore);
    }

    /// <summary>
    /// Adds derived fields with at most two extra queries and returns copies made with with, so the
    /// input items stay unchanged.
    /// </summary>
    private async Task<IReadOnlyList<TimelineItem>> DecorateAsync(IReadOnlyList<TimelineItem> items, bool withNames, CancellationToken ct)
    {
        // Message counts are gathered only for conversation_started items, with duplicate session
        // IDs removed before the query.
        var started = items.Where(i => i.Kind == "conversation_started" && i.SessionId is not null)
            .Select(i => i.SessionId!.Value).Distinct().ToList();
        // A single grouped query counts messages per session. It is skipped when there are no
        // sessions, and sessions with no messages are absent from the dictionary.
        var counts = started.Count == 0 ? new Dictionary<int, int>()
            : await _db.SupportMessages.AsNoTracking().Where(m => started.Contains(m.SessionId))
                .GroupBy(m => m.SessionId).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count, ct);

        var names = new Dictionary<int, string>();
        if (withNames)
        {
            // The name query is skipped when no item has a ContactId.
            var ids = items.Where(i => i.ContactId is not null).Select(i => i.ContactId!.Value).Distinct().ToList();
            if (ids.Count > 0)
                names = await _db.Contacts.AsNoTracking().Where(c => ids.Contains(c.ContactId))
                    .ToDictionaryAsync(c => c.ContactId, c => c.Name, ct);
        }

        return items.Select(i => i with
        {
            MessageCount = i.Kind == "conversation_started" && i.SessionId is { } sid ? (counts.TryGetValue(sid, out var n) ? n : 0) : null,
            ContactName = i.ContactId is { } cid && names.TryGetValue(cid, out var nm) ? nm : null,
        }).ToList();
    }
}
