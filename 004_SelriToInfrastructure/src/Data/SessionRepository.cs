/*
 * Reads, searches, counts, creates, updates and deletes support sessions through the EF Core
 * context, mostly by building IQueryable filters that run as a single database query. The
 * conversation-list methods share one private Filter, which turns a ConversationQuery into
 * predicates, and Sorted, which orders the result. QueryConversationsAsync and
 * CountConversationsAsync run through ReadListAsync, which can wrap the read in a snapshot
 * transaction when the optional schema state allows it. ApplyTagFilter holds the comma-separated
 * tag matching rule used by the search, lookup and bulk delete paths.
 */
namespace SelriTo.Infrastructure.Data;

using Microsoft.EntityFrameworkCore;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;

/// <summary>
/// SessionRepository implementasyonu.
/// </summary>
public class SessionRepository : ISessionRepository
{
    private readonly SelriToDbContext _db;
    /// <summary>
    /// Optional; when it is null, SnapshotReads is never true, so ReadListAsync always runs the
    /// query directly.
    /// </summary>
    private readonly SchemaBootstrapState? _schema;

    public SessionRepository(SelriToDbContext db, SchemaBootstrapState? schema = null)
    {
        _db = db;
        _schema = schema;
    }

    /// <summary>
    /// Generic over the result so the same wrapper serves both list reads and counts. If read
    /// throws, the transaction is disposed without a commit and EF Core rolls it back.
    /// </summary>
    private async Task<T> ReadListAsync<T>(Func<Task<T>> read, CancellationToken ct)
    {
        // Snapshot okuması yalnızca etkinse, açık bir işlem yoksa ve sağlayıcı SQL Server ise;
        // aksi halde sorgu doğrudan (varsa mevcut işlem içinde) çalıştırılır.
        if (_schema?.SnapshotReads != true || _db.Database.CurrentTransaction != null || !_db.Database.IsSqlServer())
        {
            return await read();
        }
        await using var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Snapshot, ct);
        try
        {
            var result = await read();
            await tx.CommitAsync(ct);
            return result;
        }
        finally
        {
            // Bağlantı yeniden kullanılmadan önce izolasyon seviyesi varsayılana geri alınır.
            try
            {
                // Runs with CancellationToken.None so a cancelled caller still gets the reset. The
                // catch swallows reset errors so they cannot replace the query result or the
                // exception that read threw.
                await _db.Database.ExecuteSqlRawAsync("SET TRANSACTION ISOLATION LEVEL READ COMMITTED", CancellationToken.None);
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <inheritdoc />
    public async Task<SupportSession?> GetByIdAsync(int sessionId, CancellationToken ct = default)
    {
        // FindAsync returns an entity the context already tracks without a query, and only goes to
        // the database otherwise.
        return await _db.SupportSessions.FindAsync(new object[] { sessionId }, ct);
    }

    /// <inheritdoc />
    public async Task<SupportSession?> GetLastByCustomerIdAsync(string customerId, CancellationToken ct = default)
    {
        // No AsNoTracking here, so the returned session is tracked and changes to it are saved by
        // a later SaveChangesAsync. Returns null when the customer has no sessions.
        return await _db.SupportSessions
            .Where(s => s.CustomerId == customerId)
            .OrderByDescending(s => s.BeginTime)
            .FirstOrDefaultAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SupportSession>> GetByCustomerIdAsync(string customerId, CancellationToken ct = default)
    {
        return await _db.SupportSessions
            .Where(s => s.CustomerId == customerId)
            .OrderByDescending(s => s.BeginTime)
            .ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SupportSession>> GetByAgentIdAsync(string agentId, CancellationToken ct = default)
    {
        return await _db.SupportSessions
            .Where(s => s.AgentUserId == agentId)
            .OrderByDescending(s => s.BeginTime)
            .ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SupportSession>> SearchAsync(
        DateTime start, 
        DateTime end,
        string? agentId = null,
        string? departmentId = null,
        string? customer = null,
        string? email = null,
        string? ipAddress = null,
        string? culture = null,
        string? tags = null,
        int? maxResults = null,
        CancellationToken ct = default)
    {
        // Both ends of the range are inclusive.
        var query = _db.SupportSessions.AsNoTracking()
            .Where(s => s.BeginTime >= start && s.BeginTime <= end);

        if (!string.IsNullOrEmpty(agentId))
            query = query.Where(s => s.AgentUserId == agentId);

        // A department id that is not an integer, such as "abc", is ignored rather than matching
        // nothing.
        if (!string.IsNullOrEmpty(departmentId) && int.TryParse(departmentId, out var deptId))
            query = query.Where(s => s.DepartmentId == deptId);

        if (!string.IsNullOrWhiteSpace(customer))
        {
            var customerFilter = customer.Trim();
            // Matches an exact customer id or any display name that contains the trimmed text, so
            // "ali" also finds "Natalia".
            query = query.Where(s => s.CustomerId == customerFilter || s.DisplayName.Contains(customerFilter));
        }

        if (!string.IsNullOrEmpty(email))
            query = query.Where(s => s.Email != null && s.Email.ToLower().Contains(email.ToLower()));

        if (!string.IsNullOrEmpty(ipAddress))
            query = query.Where(s => s.IPAddress.Contains(ipAddress));

        if (!string.IsNullOrEmpty(culture))
            query = query.Where(s => s.Culture == culture);

        if (!string.IsNullOrEmpty(tags))
            query = ApplyTagFilter(query, tags);

        query = query.OrderByDescending(s => s.BeginTime);

        // Null or non-positive maxResults returns every match; the limit is applied after
        // ordering, so it keeps the newest sessions.
        if (maxResults.HasValue && maxResults.Value > 0)
            query = query.Take(maxResults.Value);

        return await query.ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SupportSession>> SearchByCustomerIdAsync(
        DateTime start,
        DateTime end,
        string customerId,
        string? agentId = null,
        string? departmentId = null,
        int? maxResults = null,
        CancellationToken ct = default)
    {
        // Same filtering and limiting as SearchAsync, but the customer id must match exactly and
        // there is no free-text customer match.
        var query = _db.SupportSessions.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.BeginTime >= start && s.BeginTime <= end);

        if (!string.IsNullOrEmpty(agentId))
            query = query.Where(s => s.AgentUserId == agentId);

        if (!string.IsNullOrEmpty(departmentId) && int.TryParse(departmentId, out var deptId))
            query = query.Where(s => s.DepartmentId == deptId);

        query = query.OrderByDescending(s => s.BeginTime);

        if (maxResults.HasValue && maxResults.Value > 0)
            query = query.Take(maxResults.Value);

        return await query.ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task<int> GetCustomerSessionCountAsync(string customerId, CancellationToken ct = default)
    {
        return await _db.SupportSessions.CountAsync(s => s.CustomerId == customerId, ct);
    }

    /// <inheritdoc />
    public async Task<int> CountAsync(DateTime start, DateTime end, string? agentId = null, CancellationToken ct = default)
    {
        var query = _db.SupportSessions.AsNoTracking()
            .Where(s => s.BeginTime >= start && s.BeginTime <= end);

        if (!string.IsNullOrEmpty(agentId))
            query = query.Where(s => s.AgentUserId == agentId);

        return await query.CountAsync(ct);
    }

    public Task<IReadOnlyList<SupportSession>> QueryConversationsAsync(ConversationQuery q, CancellationToken ct = default)
      => ReadListAsync(() => QueryConversationsCoreAsync(q, ct), ct);

    /// <summary>
    /// Paging takes the first MaxResults session ids from the sorted, filtered query, reloads those
    /// sessions by id and sorts them again, because the Contains lookup does not keep order.
    /// Example: MaxResults 20 with sort "oldest" selects the 20 oldest ids, then returns those rows
    /// ordered by BeginTime ascending.
    /// </summary>
    private async Task<IReadOnlyList<SupportSession>> QueryConversationsCoreAsync(ConversationQuery q, CancellationToken ct)
    {
        var filtered = Sorted(Filter(q), q.Sort);

        // MaxResults <= 0: sayfalama yok, tüm filtrelenmiş sonuç döner.
        if (q.MaxResults <= 0)
        {
            return await filtered.ToListAsync(ct);
        }

        var page = filtered.Select(s => s.SessionId).Take(q.MaxResults);
        return await Sorted(_db.SupportSessions.AsNoTracking().Where(s => page.Contains(s.SessionId)), q.Sort)
          .ToListAsync(ct);
    }

    /// <summary>
    /// Null or unknown sort values fall back to newest first. Priority ranks urgent 4, high 3,
    /// medium 2, low 1 and any other value, null included, 0; equal ranks are ordered newest first.
    /// </summary>
    private static IQueryable<SupportSession> Sorted(IQueryable<SupportSession> query, string? sort) => sort switch
    {
        "oldest" => query.OrderBy(s => s.BeginTime),
        "activity" => query.OrderByDescending(s => s.ActiveTime),
        "priority" => query.OrderByDescending(s => s.Priority == "urgent" ? 4 : s.Priority == "high" ? 3 : s.Priority == "medium" ? 2 : s.Priority == "low" ? 1 : 0).ThenByDescending(s => s.BeginTime),
        _ => query.OrderByDescending(s => s.BeginTime),
    };

    /// <summary>
    /// Uses the same Filter as QueryConversationsAsync, so the count matches the unpaged list for
    /// the same query.
    /// </summary>
    public Task<int> CountConversationsAsync(ConversationQuery q, CancellationToken ct = default)
      => ReadListAsync(() => Filter(q).CountAsync(ct), ct);

    public async Task<IReadOnlyList<SupportSession>> GetRecentWebSessionsAsync(int max, CancellationToken ct = default)
    {
        // Keeps the row count between 1 and 500: 0 becomes 1 and 1000 becomes 500.
        var n = Math.Clamp(max, 1, 500);
        // Yalnızca web oturumları (InboxId null); yalnızca gereken alanlar projekte edilir.
        return await _db.SupportSessions.AsNoTracking()
            .Where(s => s.InboxId == null)
            .OrderByDescending(s => s.SessionId)
            .Take(n)
            .Select(s => new SupportSession
            {
                SessionId = s.SessionId,
                BeginTime = s.BeginTime,
                DisplayName = s.DisplayName,
                PageUrl = s.PageUrl,
                CustomerId = s.CustomerId,
            })
            .ToListAsync(ct);
    }

    /// <summary>Devralınan veya aracı olarak atanan oturumlar (Participating filtresi).</summary>
    private IQueryable<int> HandledOrAssigned(string who) =>
      _db.SupportSessions.Where(s => s.AgentUserId == who || s.AssigneeId == who).Select(s => s.SessionId);

    /// <summary>Bu aracının bahsedildiği oturumlar (<see cref="AgentMention"/> satırları).</summary>
    private IQueryable<int> MentionedIn(string who) =>
      _db.AgentMentions.Where(m => m.AgentUserId == who).Select(m => m.SessionId);

    /// <summary>
    /// Every filter is optional and they combine with AND. The query stays untranslated until a
    /// caller enumerates or counts it.
    /// </summary>
    private IQueryable<SupportSession> Filter(ConversationQuery q)
    {
        // Tarih aralığı
        var query = _db.SupportSessions.AsNoTracking()
          .Where(s => s.BeginTime >= q.Start && s.BeginTime <= q.End);

        // Katılım: devralınan/atanan, mesaj gönderilen veya bahsedilen oturumlar
        if (!string.IsNullOrEmpty(q.Participating))
        {
            var who = q.Participating;
            // Concat becomes a UNION ALL of three id subqueries; duplicate ids do no harm because
            // the result is only used in Contains.
            var took = HandledOrAssigned(who)
              .Concat(_db.SupportMessages.Where(m => m.SenderId == who).Select(m => m.SessionId))
              .Concat(MentionedIn(who));
            query = query.Where(s => took.Contains(s.SessionId));
        }

        // Aracı kapsamı: devralınan/atanan oturumlar, isteğe bağlı olarak bahsedilenler de
        if (!string.IsNullOrEmpty(q.ParticipantScope))
        {
            var me = q.ParticipantScope;
            // With mentions included, the scope is the handled-or-assigned ids plus the mention
            // ids. Without them, the same test is applied directly on the session row.
            if (q.ScopeIncludesMentions)
            {
                var scope = HandledOrAssigned(me).Concat(MentionedIn(me));
                query = query.Where(s => scope.Contains(s.SessionId));
            }
            else
                query = query.Where(s => s.AgentUserId == me
                                    || s.AssigneeId == me);
        }

        // Çalışma saati dışı filtresi
        if (q.OutsideHoursOnly)
            query = query.Where(s => s.OutsideHours == true);

        // Ekip — ekipsiz oturumlar "none"
        if (q.Team == "none")
            query = query.Where(s => s.TeamId == null);
        else if (int.TryParse(q.Team, out var teamId))
            query = query.Where(s => s.TeamId == teamId);

        // Müşteri/web sitesi
        if (q.Site == "none")
            query = query.Where(s => s.SiteId == null);
        else if (int.TryParse(q.Site, out var siteId))
            query = query.Where(s => s.SiteId == siteId);

        // Firma — oturumun ilgili kişisinin firması
        if (q.CompanyId is { } companyId)
        {
            // The ids are cast to int? so the comparison with the nullable ContactId translates.
            // Sessions without a contact are always excluded.
            var members = _db.Contacts.Where(c => c.CompanyId == companyId).Select(c => (int?)c.ContactId);
            query = query.Where(s => s.ContactId != null && members.Contains(s.ContactId));
        }

        if (!string.IsNullOrEmpty(q.AgentId))
            query = query.Where(s => s.AgentUserId == q.AgentId);

        if (!string.IsNullOrEmpty(q.DepartmentId) && int.TryParse(q.DepartmentId, out var deptId))
            query = query.Where(s => s.DepartmentId == deptId);

        if (!string.IsNullOrWhiteSpace(q.Customer))
        {
            var customerFilter = q.Customer.Trim();
            // CustomerExact limits the match to the customer id; otherwise a display-name
            // substring also matches, as in SearchAsync.
            query = q.CustomerExact
                ? query.Where(s => s.CustomerId == customerFilter)
                : query.Where(s => s.CustomerId == customerFilter || s.DisplayName.Contains(customerFilter));
        }

        if (!string.IsNullOrEmpty(q.Email))
            query = query.Where(s => s.Email != null && s.Email.Contains(q.Email));

        if (!string.IsNullOrEmpty(q.Tag))
            query = ApplyTagFilter(query, q.Tag);

        // "web" means sessions with no inbox, "channels" means any inbox, and an integer selects
        // one inbox; other values add no filter.
        if (q.Inbox == "web")
            query = query.Where(s => s.InboxId == null);
        else if (q.Inbox == "channels")
            query = query.Where(s => s.InboxId != null);
        else if (int.TryParse(q.Inbox, out var inboxId))
            query = query.Where(s => s.InboxId == inboxId);

        // A null status counts as resolved, and a null priority counts as "none".
        if (!string.IsNullOrEmpty(q.Status))
            query = q.Status == "resolved"
                ? query.Where(s => s.Status == null || s.Status == "resolved")
                : query.Where(s => s.Status == q.Status);

        if (!string.IsNullOrEmpty(q.Priority))
            query = q.Priority == "none"
                ? query.Where(s => s.Priority == null || s.Priority == "none")
                : query.Where(s => s.Priority == q.Priority);

        if (!string.IsNullOrEmpty(q.Assignee))
        {
            // This sentinel value selects unassigned sessions; any other value is treated as an
            // agent login.
            if (q.Assignee == "\0unassigned")
            {
                query = query.Where(s => s.AssigneeId == "");
            }
            else
            {
                var login = q.Assignee;
                // Atanan yoksa oturumu devralan aracı (AgentUserId) esas alınır.
                query = query.Where(s => s.AssigneeId == login
                                         || (s.AssigneeId == null && s.AgentUserId == login));
            }
        }

        return query;
    }

    /// <inheritdoc />
    public async Task<SupportSession?> PatchAsync(int sessionId, Func<SupportSession, bool> mutate, CancellationToken ct = default)
    {
        // Loads a tracked entity so the changes made by mutate are picked up by SaveChangesAsync.
        // Returns null when the id does not exist.
        var session = await _db.SupportSessions.FirstOrDefaultAsync(s => s.SessionId == sessionId, ct);
        if (session == null) return null;
        // mutate false döndürürse değişiklik kaydedilmez.
        if (!mutate(session)) return session;
        await _db.SaveChangesAsync(ct);
        return session;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<int>> GetDueSnoozedIdsAsync(DateTime nowUtc, int max, CancellationToken ct = default)
    {
        // Returns at most max ids, starting with the ones whose snooze ended first; sessions with
        // no SnoozedUntil never qualify.
        return await _db.SupportSessions.AsNoTracking()
            .Where(s => s.Status == "snoozed"
                        && s.SnoozedUntil != null && s.SnoozedUntil <= nowUtc)
            .OrderBy(s => s.SnoozedUntil)
            .Select(s => s.SessionId)
            .Take(max)
            .ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<int>> GetIdsByTagAsync(string tag, CancellationToken ct = default)
    {
        var query = ApplyTagFilter(_db.SupportSessions.AsNoTracking(), tag);
        return await query.Select(s => s.SessionId).ToListAsync(ct);
    }

    /// <inheritdoc />
    public async Task CreateAsync(SupportSession session, CancellationToken ct = default)
    {
        // SaveChangesAsync writes the row at once; after it, database-generated keys are set on
        // the passed entity.
        _db.SupportSessions.Add(session);
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task UpdateAsync(SupportSession session, CancellationToken ct = default)
    {
        // Update marks every property as modified, so the whole entity is written, not only the
        // changed fields.
        _db.SupportSessions.Update(session);
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(
        DateTime start,
        DateTime end,
        string? agentId = null,
        string? departmentId = null,
        string? customer = null,
        string? email = null,
        string? ipAddress = null,
        string? culture = null,
        string? tags = null,
        CancellationToken ct = default)
    {
        // Same filters as SearchAsync, except the email match has no lower-casing. With only the
        // dates given, every session in the range is deleted.
        var query = _db.SupportSessions
            .Where(s => s.BeginTime >= start && s.BeginTime <= end);

        if (!string.IsNullOrEmpty(agentId))
            query = query.Where(s => s.AgentUserId == agentId);

        if (!string.IsNullOrEmpty(departmentId) && int.TryParse(departmentId, out var deptId))
            query = query.Where(s => s.DepartmentId == deptId);

        if (!string.IsNullOrWhiteSpace(customer))
        {
            var customerFilter = customer.Trim();
            query = query.Where(s => s.CustomerId == customerFilter || s.DisplayName.Contains(customerFilter));
        }

        if (!string.IsNullOrEmpty(email))
            query = query.Where(s => s.Email != null && s.Email.Contains(email));

        if (!string.IsNullOrEmpty(ipAddress))
            query = query.Where(s => s.IPAddress.Contains(ipAddress));

        if (!string.IsNullOrEmpty(culture))
            query = query.Where(s => s.Culture == culture);

        if (!string.IsNullOrEmpty(tags))
            query = ApplyTagFilter(query, tags);

        // ExecuteDeleteAsync sends one DELETE statement to the database. It loads no entities,
        // needs no SaveChangesAsync, and leaves sessions already tracked by the context as they
        // were.
        await query.ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Tags holds a comma-separated list, and the trimmed tag must equal one whole entry. Example:
    /// for Tags "vip,billing", "billing" matches through the EndsWith branch but "bill" does not.
    /// Entries are split only on bare commas, so in "vip, billing" the entry is " billing", with
    /// its space.
    /// </summary>
    private static IQueryable<SupportSession> ApplyTagFilter(IQueryable<SupportSession> query, string tags)
    {
        var tagFilter = tags.Trim();
        return query.Where(s => s.Tags != null && (
            s.Tags == tagFilter ||
            s.Tags.StartsWith(tagFilter + ",") ||
            s.Tags.EndsWith("," + tagFilter) ||
            s.Tags.Contains("," + tagFilter + ",")));
    }
}
