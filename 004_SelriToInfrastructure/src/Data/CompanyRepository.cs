using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SelriTo.Infrastructure.Data;

/// <summary>
/// Organisations linked to contacts. Listing reads the companies with
/// their figures in one set-based, non-tracking query and their domains
/// in a second one.
/// </summary>
public class CompanyRepository : ICompanyRepository
{
    private readonly SelriToDbContext _db;

    public CompanyRepository(SelriToDbContext db) => _db = db;

    // ----------------------------------------------------------- lookups

    public async Task<Company?> GetAsync(int companyId, CancellationToken ct = default)
        => await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.CompanyId == companyId, ct);

    /// <summary>Names by id — one read, nothing tracked, the caller builds
    /// its own response type.</summary>
    public async Task<IReadOnlyDictionary<int, string>> GetNamesAsync(
        IReadOnlyCollection<int> companyIds, CancellationToken ct = default)
    {
        if (companyIds.Count == 0) return new Dictionary<int, string>();
        // Distinct shortens the IN list when ids repeat. The result has one entry per existing id,
        // and unknown ids are simply absent.
        var ids = companyIds.Distinct().ToList();
        return await _db.Companies.AsNoTracking()
            .Where(c => ids.Contains(c.CompanyId))
            .ToDictionaryAsync(c => c.CompanyId, c => c.Name, ct);
    }

    public async Task<Company?> GetByNameAsync(string name, CancellationToken ct = default)
    {
        // Exact, case-insensitive; the lowest id wins.
        var lowered = name.ToLower();
        // When names collide regardless of case, the lowest id is returned.
        return await _db.Companies.AsNoTracking()
            .Where(c => c.Name.ToLower() == lowered)
            .OrderBy(c => c.CompanyId)
            .FirstOrDefaultAsync(ct);
    }

    // ------------------------------------------------------------ query

    /// <summary>Figures (contacts, open cases, last seen, last
    /// conversation) — correlated scalar subqueries, so one query
    /// regardless of offset. Erased contacts are not counted.</summary>
    private IQueryable<Figures> WithFigures(IQueryable<Company> companies) => companies
        .Select(c => new Figures
        {
            Company = c,
            Contacts = _db.Contacts
                .Where(x => x.CompanyId == c.CompanyId && x.ErasedAt == null)
                .Count(),
            Open = _db.SupportSessions
                .Where(s => s.ContactId != null
                    && (s.Status == "open" || s.Status == "pending" || s.Status == "snoozed")
                    && _db.Contacts.Any(x => x.ContactId == s.ContactId && x.CompanyId == c.CompanyId))
                .Count(),
            LastSeen = _db.Contacts
                .Where(x => x.CompanyId == c.CompanyId)
                .Max(x => (DateTime?)x.LastSeenAt),
            LastConversation = _db.SupportSessions
                .Where(s => s.ContactId != null
                    && _db.Contacts.Any(x => x.ContactId == s.ContactId && x.CompanyId == c.CompanyId))
                .Max(s => (DateTime?)s.BeginTime),
        });

    /// <summary>One company with its figures and domains, or null.</summary>
    public async Task<CompanyRow?> GetRowAsync(int companyId, CancellationToken ct = default)
    {
        var row = await WithFigures(_db.Companies.AsNoTracking().Where(c => c.CompanyId == companyId))
            .FirstOrDefaultAsync(ct);
        // No domain query is made for a company that doesn't exist.
        if (row is null) return null;

        var domains = await DomainsForAsync(new[] { companyId }, ct);
        return ToRow(row, domains);
    }

    /// <summary>
    /// One screenful of companies with their figures, ordered for the
    /// chosen column. The domains are read in a second query rather than
    /// joined in, so there are never N queries.
    /// </summary>
    public async Task<CompanyPage> QueryAsync(CompanyQuery query, CancellationToken ct = default)
    {
        var filtered = Build(query);
        // The total counts the filtered companies before paging and without the figure subqueries.
        var total = await filtered.CountAsync(ct);

        // Sorting comes before Skip/Take so page boundaries follow the chosen column. A negative
        // Skip becomes 0, and Take is held to 1–200: for example, 0 gives 1 row and 500 gives 200.
        var rows = await Sort(WithFigures(filtered), query.Sort)
            .Skip(Math.Max(0, query.Skip))
            .Take(Math.Clamp(query.Take, 1, 200))
            .ToListAsync(ct);

        var domains = await DomainsForAsync(rows.Select(r => r.Company.CompanyId).ToList(), ct);

        return new CompanyPage(
            rows.Select(r => ToRow(r, domains)).ToList(),
            total);
    }

    /// <summary>Everything matching, up to <paramref name="max"/>, in id
    /// order.</summary>
    public async Task<IReadOnlyList<CompanyRow>> QueryAllAsync(CompanyQuery query, int max, CancellationToken ct = default)
    {
        // A max below 1 is read as 1. The id order makes repeated exports come out in the same
        // order.
        var rows = await WithFigures(Build(query))
            .OrderBy(f => f.Company.CompanyId)
            .Take(Math.Max(1, max))
            .ToListAsync(ct);

        // Chunked — keeps memory and query sizes predictable.
        var result = new List<CompanyRow>(rows.Count);
        // For example, 1,200 rows cost three domain queries, for 500, 500 and 200 ids, which keeps
        // each IN list bounded.
        foreach (var chunk in rows.Chunk(500))
        {
            var domains = await DomainsForAsync(chunk.Select(r => r.Company.CompanyId).ToList(), ct);
            result.AddRange(chunk.Select(r => ToRow(r, domains)));
        }
        return result;
    }

    /// <summary>
    /// A company without domains gets an empty list, never null.
    /// </summary>
    private static CompanyRow ToRow(Figures f, IReadOnlyDictionary<int, List<string>> domains)
        => new(f.Company,
            (IReadOnlyList<string>)(domains.TryGetValue(f.Company.CompanyId, out var d) ? d : new List<string>()),
            f.Contacts, f.Open, f.Last);

    private async Task<IReadOnlyDictionary<int, List<string>>> DomainsForAsync(
        IReadOnlyCollection<int> companyIds, CancellationToken ct)
    {
        if (companyIds.Count == 0) return new Dictionary<int, List<string>>();
        var ids = companyIds.ToList();
        // Ordering by CompanyDomainId before grouping keeps each company's domains in insertion
        // order. GetDomainsAsync uses the same order.
        return (await _db.CompanyDomains.AsNoTracking()
                .Where(d => ids.Contains(d.CompanyId))
                .OrderBy(d => d.CompanyDomainId)
                .ToListAsync(ct))
            .GroupBy(d => d.CompanyId)
            .ToDictionary(g => g.Key, g => g.Select(d => d.Domain).ToList());
    }

    /// <summary>The filter, composed from the query's text, its open-cases
    /// flag and its conditions. Name conditions test the company row;
    /// attribute conditions test the company's key/value attributes.
    /// Conditions are ANDed.</summary>
    private IQueryable<Company> Build(CompanyQuery q)
    {
        var query = _db.Companies.AsNoTracking();

        if (!string.IsNullOrEmpty(q.Q))
        {
            var needle = q.Q;
            // Both tests use the lower-cased needle; the name is lowered too, so case never matters.
            var lowered = needle.ToLowerInvariant();
            query = query.Where(c =>
                c.Name.ToLower().Contains(lowered)
                || _db.CompanyDomains.Any(d => d.CompanyId == c.CompanyId && d.Domain.Contains(lowered)));
        }

        if (q.OnlyWithOpen)
        {
            query = query.Where(c => _db.SupportSessions.Any(s =>
                s.ContactId != null
                && (s.Status == "open" || s.Status == "pending" || s.Status == "snoozed")
                && _db.Contacts.Any(x => x.ContactId == s.ContactId && x.CompanyId == c.CompanyId)));
        }

        foreach (var cond in q.Conditions)
        {
            query = cond.IsAttribute ? ApplyAttribute(query, cond) : ApplyName(query, cond);
        }

        return query;
    }

    private static IQueryable<Company> ApplyName(IQueryable<Company> query, ResolvedContactCondition cond)
    {
        var text = cond.Text ?? string.Empty;
        // An unknown operator leaves the query unfiltered rather than failing.
        return cond.Op switch
        {
            "equals" => query.Where(c => c.Name == text),
            "not_equals" => query.Where(c => c.Name != text),
            "contains" => query.Where(c => c.Name.Contains(text)),
            _ => query,
        };
    }

    /// <remarks>
    /// Number-typed conditions compare <c>num_value</c>; other ordered
    /// comparisons compare the text value.
    /// </remarks>
    private IQueryable<Company> ApplyAttribute(IQueryable<Company> query, ResolvedContactCondition cond)
    {
        var key = cond.Target;
        var text = cond.Text ?? string.Empty;
        var attrs = _db.CompanyAttributes;

        return cond.Op switch
        {
            "equals" => query.Where(c => attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key && a.Value == text)),
            "not_equals" => query.Where(c => !attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key && a.Value == text)),
            "contains" => query.Where(c => attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key && a.Value.Contains(text))),
            "is_set" => query.Where(c => attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key)),
            "is_not_set" => query.Where(c => !attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key)),
            "gt" when cond.Type == "number" => query.Where(c => attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key && a.NumValue > (double?)cond.Number.GetValueOrDefault())),
            "lt" when cond.Type == "number" => query.Where(c => attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key && a.NumValue < (double?)cond.Number.GetValueOrDefault())),
            "gt" => query.Where(c => attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key && string.Compare(a.Value, text) > 0)),
            "lt" => query.Where(c => attrs.Any(a => a.CompanyId == c.CompanyId && a.AttrKey == key && string.Compare(a.Value, text) < 0)),
            _ => query,
        };
    }

    /// <summary>
    /// Every sort ends on CompanyId, so ties have a fixed order and Skip/Take pages neither repeat
    /// nor drop rows.
    /// </summary>
    private static IQueryable<Figures> Sort(IQueryable<Figures> query, string sort) => sort switch
    {
        "contacts" => query.OrderByDescending(f => f.Contacts).ThenBy(f => f.Company.Name).ThenBy(f => f.Company.CompanyId),
        "open" => query.OrderByDescending(f => f.Open).ThenBy(f => f.Company.Name).ThenBy(f => f.Company.CompanyId),
        "last_activity" => query.OrderByDescending(f => (f.LastSeen ?? DateTime.MinValue) > (f.LastConversation ?? DateTime.MinValue)
            ? f.LastSeen
            : f.LastConversation)
            .ThenBy(f => f.Company.Name).ThenBy(f => f.Company.CompanyId),
        "created" => query.OrderByDescending(f => f.Company.CreatedAt).ThenByDescending(f => f.Company.CompanyId),
        _ => query.OrderBy(f => f.Company.Name).ThenBy(f => f.Company.CompanyId),
    };

    // ---------------------------------------------------------- mutation

    public async Task<Company> CreateAsync(Company company, IReadOnlyCollection<string> domains, CancellationToken ct = default)
    {
        // One transaction: a company is never left without its domains.
        await using var tx = _db.Database.IsRelational()
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        // The first save assigns CompanyId, and the domain rows below need it.
        _db.Companies.Add(company);

        // The change tracker is cleared whatever happens: the context is
        // scoped per request, so entities added here would otherwise stay
        // tracked for later reads in the same scope.
        try
        {
            await _db.SaveChangesAsync(ct);

            foreach (var domain in domains)
                _db.CompanyDomains.Add(new CompanyDomain { CompanyId = company.CompanyId, Domain = domain });
            await _db.SaveChangesAsync(ct);

            if (tx is not null) await tx.CommitAsync(ct);
        }
        finally { _db.ChangeTracker.Clear(); }
        return company;
    }

    public async Task UpdateAsync(Company company, CancellationToken ct = default)
    {
        // Untracked on the way out, so a later read in the same scope gets
        // what was just written rather than a stale tracked copy.
        _db.Companies.Update(company);
        try { await _db.SaveChangesAsync(ct); }
        finally { _db.Entry(company).State = EntityState.Detached; }
    }

    public async Task SetDomainsAsync(int companyId, IReadOnlyCollection<string> domains, CancellationToken ct = default)
    {
        // Reconcile against what exists rather than delete-all-then-insert,
        // so unchanged domains keep their rows and ids.
        await using var tx = _db.Database.IsRelational()
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        // Ordinal comparison means domains differing only in case are separate entries.
        var wanted = domains.ToHashSet(StringComparer.Ordinal);
        var existing = await _db.CompanyDomains.Where(d => d.CompanyId == companyId).ToListAsync(ct);

        // Removals are saved before inserts are queued, so deletions reach the database first
        // within the transaction.
        _db.CompanyDomains.RemoveRange(existing.Where(d => !wanted.Contains(d.Domain)));
        await _db.SaveChangesAsync(ct);

        // Only domains with no existing row are added. Unchanged ones keep their rows and ids.
        foreach (var domain in wanted.Where(w => existing.All(e => e.Domain != w)))
            _db.CompanyDomains.Add(new CompanyDomain { CompanyId = companyId, Domain = domain });

        try
        {
            await _db.SaveChangesAsync(ct);
            if (tx is not null) await tx.CommitAsync(ct);
        }
        finally { _db.ChangeTracker.Clear(); }
    }

    public async Task<IReadOnlyList<string>> GetDomainsAsync(int companyId, CancellationToken ct = default)
        => await _db.CompanyDomains.AsNoTracking().Where(d => d.CompanyId == companyId)
            .OrderBy(d => d.CompanyDomainId).Select(d => d.Domain).ToListAsync(ct);

    /// <summary>
    /// Which companies already own one of these exact domains, by domain.
    /// One read regardless of how many domains are passed.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> FindDomainOwnersAsync(
        IReadOnlyCollection<string> domains, CancellationToken ct = default)
    {
        if (domains.Count == 0) return new Dictionary<string, int>();
        // Duplicate domains are removed from the query list. ToDictionaryAsync throws if one
        // domain is owned by two companies, so each domain is expected to appear once.
        var list = domains.Distinct().ToList();
        return (await _db.CompanyDomains.AsNoTracking()
            .Where(d => list.Contains(d.Domain))
            .ToDictionaryAsync(d => d.Domain, d => d.CompanyId, ct));
    }

    public async Task<int> DeleteAsync(int companyId, CancellationToken ct = default)
    {
        // Clear the references first, in one transaction, then the row
        // itself — undone as a whole if any step fails.
        await using var tx = _db.Database.IsRelational()
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        // Sessions, mail and notes keep their rows and only lose the link. A contact keeps the
        // company text it was given; linking never copied the company's name into it.
        await _db.SupportSessions
            .Where(s => s.CompanyId == companyId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.CompanyId, (int?)null), ct);
        var detached = await _db.Contacts.Where(c => c.CompanyId == companyId)
            .ExecuteUpdateAsync(c => c
                    .SetProperty(x => x.CompanyId, (int?)null),
                ct);
        await _db.CompanyNotes.Where(n => n.CompanyId == companyId)
            .ExecuteUpdateAsync(n => n.SetProperty(x => x.CompanyId, (int?)null), ct);

        var deleted = await _db.Companies.Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(ct);

        try { if (tx is not null) await tx.CommitAsync(ct); }
        finally { _db.ChangeTracker.Clear(); }
        // The result counts the contacts left without a company, which the caller reports; the
        // sessions and notes that lost the link are not in it.
        return detached;
    }

    // ------------------------------------------------------- attributes

    public async Task<IReadOnlyDictionary<string, string>> GetAttributesAsync(int companyId, CancellationToken ct = default)
        => await _db.CompanyAttributes.AsNoTracking().Where(a => a.CompanyId == companyId)
            .ToDictionaryAsync(a => a.AttrKey, a => a.Value, ct);

    public async Task<IReadOnlyDictionary<int, IReadOnlyDictionary<string, string>>> GetAttributesAsync(
        IReadOnlyCollection<int> companyIds, CancellationToken ct = default)
    {
        if (companyIds.Count == 0) return new Dictionary<int, IReadOnlyDictionary<string, string>>();
        var ids = companyIds.ToList();
        return (await _db.CompanyAttributes.AsNoTracking()
                .Where(a => ids.Contains(a.CompanyId))
                .ToListAsync(ct))
            .GroupBy(a => a.CompanyId)
            .ToDictionary(g => g.Key, g => (IReadOnlyDictionary<string, string>)g.ToDictionary(a => a.AttrKey, a => a.Value));
    }

    public async Task SetAttributesAsync(
        int companyId,
        IReadOnlyDictionary<string, (string? text, double? num)> changes,
        CancellationToken ct = default)
    {
        // An empty change set returns without touching the database.
        if (changes.Count == 0) return;
        var keys = changes.Keys.ToList();
        var existing = await _db.CompanyAttributes
            .Where(a => a.CompanyId == companyId && keys.Contains(a.AttrKey))
            .ToListAsync(ct);

        // A null text removes the key. Otherwise text and number are written together, so a
        // text-only change clears the number.
        foreach (var (key, (text, num)) in changes)
        {
            var row = existing.FirstOrDefault(a => a.AttrKey == key);
            if (text is null)
            {
                // null = remove.
                if (row is not null) _db.CompanyAttributes.Remove(row);
            }
            else if (row is null)
            {
                _db.CompanyAttributes.Add(new CompanyAttribute
                {
                    CompanyId = companyId, AttrKey = key, Value = text, NumValue = num,
                });
            }
            else
            {
                row.Value = text;
                row.NumValue = num;
            }
        }
        await _db.SaveChangesAsync(ct);
        // The tracker is cleared only after a successful save. If the save fails, the changes stay
        // tracked in this scope.
        _db.ChangeTracker.Clear();
    }

    // ------------------------------------------------------------ notes

    public async Task<CompanyNote> AddNoteAsync(CompanyNote note, CancellationToken ct = default)
    {
        _db.CompanyNotes.Add(note);
        await _db.SaveChangesAsync(ct);
        // The note is detached after the save that assigns NoteId, so later reads in the scope hit
        // the database.
        _db.Entry(note).State = EntityState.Detached;
        return note;
    }

    public async Task<IReadOnlyList<CompanyNote>> GetNotesAsync(int companyId, CancellationToken ct = default)
        => await _db.CompanyNotes.AsNoTracking().Where(n => n.CompanyId == companyId)
            .OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.NoteId).ToListAsync(ct);

    public async Task<CompanyNote?> GetNoteAsync(int noteId, CancellationToken ct = default)
        => await _db.CompanyNotes.AsNoTracking().FirstOrDefaultAsync(n => n.NoteId == noteId, ct);

    public async Task DeleteNoteAsync(int noteId, CancellationToken ct = default)
        => await _db.CompanyNotes.Where(n => n.NoteId == noteId).ExecuteDeleteAsync(ct);

    // ---------------------------------------------------------- detail

    public async Task<IReadOnlyList<Contact>> GetContactsAsync(int companyId, int max, CancellationToken ct = default)
        => await _db.Contacts.AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.ErasedAt == null)
            .OrderByDescending(c => c.LastSeenAt ?? c.CreatedAt).ThenByDescending(c => c.ContactId)
            .Take(Math.Clamp(max, 1, 2000)).ToListAsync(ct);

    /// <summary>Moves the given contacts to a company, or out of any with
    /// null — one write.</summary>
    public async Task<int> SetContactsCompanyAsync(IReadOnlyCollection<int> contactIds, int? companyId, CancellationToken ct = default)
    {
        // An empty list returns 0 without a query. The count is the number of rows updated, and
        // CompanyName is left as it was.
        if (contactIds.Count == 0) return 0;
        return await _db.Contacts
            .Where(c => contactIds.Contains(c.ContactId))
            .ExecuteUpdateAsync(c => c.SetProperty(x => x.CompanyId, companyId), ct);
    }

    /// <summary>
    /// Contacts with no company yet whose email sits under one of these
    /// domains or one of their subdomains, up to <paramref name="max"/>,
    /// in id order. Erased contacts are skipped.
    /// </summary>
    public async Task<IReadOnlyList<Contact>> FindUnlinkedContactsByDomainsAsync(
        IReadOnlyCollection<string> domains, int max, CancellationToken ct = default)
    {
        var seen = new Dictionary<int, Contact>();
        foreach (var domain in domains.Distinct())
        {
            // max caps the total across all domains, and each query asks only for the remainder.
            // For example, with max 50 and 30 already found, the next domain gets Take(20). A max
            // of zero or less returns an empty list at once.
            if (seen.Count >= max) break;
            var at = "@" + domain;
            var sub = "." + domain;
            foreach (var c in await _db.Contacts.AsNoTracking()
                .Where(c => c.CompanyId == null && c.ErasedAt == null
                    && c.EmailNormalized != null
                    && (c.EmailNormalized.EndsWith(at) || c.EmailNormalized.EndsWith(sub)))
                .OrderBy(c => c.ContactId).Take(max - seen.Count)
                .ToListAsync(ct))
            {
                var host = c.EmailNormalized![(c.EmailNormalized.IndexOf('@') + 1)..];
                if (host != domain && !host.EndsWith(sub, StringComparison.Ordinal)) continue;
                // TryAdd keeps the first hit, so a contact matching both example.com and
                // sub.example.com appears once.
                seen.TryAdd(c.ContactId, c);
            }
        }
        // Results from all domains are merged into a single id order.
        return seen.Values.OrderBy(c => c.ContactId).ToList();
    }

    public async Task<IReadOnlyList<SupportSession>> GetSessionsAsync(int companyId, int max, CancellationToken ct = default)
    {
        // This stays a subquery sent with the session query and is not run on its own. Erased
        // members are included.
        var members = _db.Contacts.Where(c => c.CompanyId == companyId).Select(c => (int?)c.ContactId);
        return await _db.SupportSessions.AsNoTracking()
            .Where(s => s.ContactId != null && members.Contains(s.ContactId))
            .OrderByDescending(s => s.BeginTime)
            .Take(Math.Clamp(max, 1, 500)).ToListAsync(ct);
    }

    // ----------------------------------------------------------- merge

    /// <summary>
    /// Folds <paramref name="mergedId"/> into <paramref name="survivor"/>:
    /// domains, contacts, mail, notes and the attributes the survivor does
    /// not carry yet move over, then the merged company is deleted.
    /// </summary>
    public async Task<(int domains, int contacts, int notes, int attrs)> MergeAsync(
        Company survivor, int mergedId, CancellationToken ct = default)
    {
        // One transaction — a merge that moved the contacts but died
        // before removing the company would leave an empty shell behind.
        await using var tx = _db.Database.IsRelational()
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        var survivorId = survivor.CompanyId;

        var domains = await _db.CompanyDomains.Where(d => d.CompanyId == mergedId)
            .ExecuteUpdateAsync(d => d.SetProperty(x => x.CompanyId, survivorId), ct);
        // The merged company's domain rows have all been re-pointed to the survivor at this point,
        // so the domain count returned is the number moved.
        await _db.CompanyDomains.Where(d => d.CompanyId == mergedId).ExecuteDeleteAsync(ct);

        var contacts = await _db.Contacts.Where(c => c.CompanyId == mergedId)
            .ExecuteUpdateAsync(c => c.SetProperty(x => x.CompanyId, survivorId), ct);

        // The mail moves with it.
        await _db.SupportSessions.Where(m => m.CompanyId == mergedId)
            .ExecuteUpdateAsync(m => m.SetProperty(x => x.CompanyId, survivorId), ct);

        var notes = await _db.CompanyNotes.Where(n => n.CompanyId == mergedId)
            .ExecuteUpdateAsync(n => n.SetProperty(x => x.CompanyId, survivorId), ct);

        // Attributes: attr_key is part of the primary key — move, as far as
        // the survivor doesn't already carry that key, then drop the rest.
        var survivorKeys = await _db.CompanyAttributes.Where(a => a.CompanyId == survivorId)
            .Select(a => a.AttrKey).ToListAsync(ct);
        // survivorKeys is read before this update, so only keys the survivor held beforehand are
        // excluded. Keys it lacked move over with their text and number values.
        var attrs = await _db.CompanyAttributes
            .Where(a => a.CompanyId == mergedId && !survivorKeys.Contains(a.AttrKey))
            .ExecuteUpdateAsync(a => a.SetProperty(x => x.CompanyId, survivorId), ct);
        // What the update above left behind are keys the survivor already carries. Those keep the
        // survivor's value, and the merged company's value is dropped.
        await _db.CompanyAttributes.Where(a => a.CompanyId == mergedId).ExecuteDeleteAsync(ct);

        // Every reference has been re-pointed above before this delete runs. ExecuteUpdate and
        // ExecuteDelete go straight to the database and bypass the change tracker, which is why it
        // is cleared at the end.
        await _db.Companies.Where(c => c.CompanyId == mergedId).ExecuteDeleteAsync(ct);
        // The survivor's own values (the earlier creation date, the update time) are saved too.
        _db.Companies.Update(survivor);

        try { await _db.SaveChangesAsync(ct); if (tx is not null) await tx.CommitAsync(ct); }
        finally { _db.ChangeTracker.Clear(); }
        return (domains, contacts, notes, attrs);
    }

    /// <summary>Raw figures before the shared <see cref="CompanyRow"/> shape is
    /// built.</summary>
    private sealed class Figures
    {
        public Company Company { get; init; } = null!;
        public int Contacts { get; init; }
        public int Open { get; init; }
        public DateTime? LastSeen { get; init; }
        public DateTime? LastConversation { get; init; }
        /// <summary>
        /// This is the same "later of the two" rule as the last_activity sort, computed in memory.
        /// It is null only when both times are null, and the two must be kept in step.
        /// </summary>
        public DateTime? Last => LastSeen is null ? LastConversation
            : LastConversation is null ? LastSeen
            : LastSeen > LastConversation ? LastSeen : LastConversation;
    }
}
