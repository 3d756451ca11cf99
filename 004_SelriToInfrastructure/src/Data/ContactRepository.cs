/*
 * Stores and queries contacts with EF Core, along with their attributes, notes, linked sessions,
 * labels and segments. Reads use AsNoTracking, and most writes detach the saved entity or clear
 * the change tracker afterwards, so the shared context holds no entities between calls. QueryAsync
 * and QueryAllAsync both start from Build: it takes the non-erased contacts, applies the Scope
 * visibility predicate, then adds the text search, per-condition filters and label, date and
 * company filters. Sort and paging are applied only in QueryAsync. EraseAsync and MergeAsync
 * change several tables together: Erase in one SaveChanges, Merge inside a transaction when the
 * provider is relational.
 */
using SelriTo.Core.Interfaces;
using SelriTo.Core.Domain;
using SelriTo.Core.Contacts;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace SelriTo.Infrastructure.Data;

/// <summary>EF Core Contact-Datenhaltung (Light-Tier C3.4).</summary>
public partial class ContactRepository : IContactRepository
{
    /// <summary>
    /// The context is shared by every method here. Because reads are untracked and saves detach or
    /// clear, a later Update of a contact with the same key does not collide with an instance that
    /// is still tracked.
    /// </summary>
    private readonly SelriToDbContext _db;
    public ContactRepository(SelriToDbContext db) { _db = db; }

    /// <summary>
    /// Unlike the email and visitor lookups, this one has no ErasedAt filter, so an erased contact
    /// is still returned with its redacted fields.
    /// </summary>
    public async Task<Contact?> GetAsync(int contactId, CancellationToken ct = default) =>
        await _db.Contacts.AsNoTracking().FirstOrDefaultAsync(c => c.ContactId == contactId, ct);

    /// <summary>
    /// The argument must already be normalized, because it is compared by equality with
    /// EmailNormalized. Erased rows never match, since erasure also nulls that column.
    /// </summary>
    public async Task<Contact?> GetByEmailAsync(string emailNormalized, CancellationToken ct = default) =>
        // OrderBy ContactId: nach der Auto-Verschmelzung gibt es nie mehrere aktive Kontakte mit derselben Adresse;
        // falls doch (Altdaten), gewinnt deterministisch der aelteste.
        await _db.Contacts.AsNoTracking().Where(c => c.EmailNormalized == emailNormalized && c.ErasedAt == null)
            .OrderBy(c => c.ContactId).FirstOrDefaultAsync(ct);

    /// <summary>Kontakt einer Session dieses Besuchers (select-then-fetch).</summary>
    public async Task<Contact?> GetByVisitorIdAsync(string visitorId, int exceptSessionId, CancellationToken ct = default)
    {
        // Picks the newest other session of the same visitor that has a contact (highest
        // SessionId), skipping exceptSessionId. With no such session, FirstOrDefault on int?
        // yields null.
        int? id = await _db.SupportSessions.AsNoTracking()
            .Where(s => s.CustomerId == visitorId && s.ContactId != null && s.SessionId != exceptSessionId)
            .OrderByDescending(s => s.SessionId).Select(s => s.ContactId).FirstOrDefaultAsync(ct);
        if (id == null) return null;
        // If that newest linked contact has been erased, the result is null. Older sessions of the
        // visitor are not tried.
        return await _db.Contacts.AsNoTracking().FirstOrDefaultAsync(c => c.ContactId == id && c.ErasedAt == null, ct);
    }

    public async Task<Contact> CreateAsync(Contact contact, CancellationToken ct = default)
    {
        // On success, the generated ContactId is written into the passed object before it is
        // detached and returned.
        _db.Contacts.Add(contact);
        // The finally block detaches even when the save throws, so a failed insert is not left
        // tracked and does not reappear in the next SaveChanges on this context.
        try { await _db.SaveChangesAsync(ct); }
        finally { _db.Entry(contact).State = EntityState.Detached; }
        return contact;
    }

    public async Task UpdateAsync(Contact contact, CancellationToken ct = default)
    {
        // Update marks every property as modified, so the whole row is written from the passed
        // object rather than only the changed fields.
        _db.Contacts.Update(contact);
        try { await _db.SaveChangesAsync(ct); }
        finally { _db.Entry(contact).State = EntityState.Detached; }
    }

    public async Task<ContactPage> QueryAsync(ContactQuery query, CancellationToken ct = default)
    {
        IQueryable<Contact> q = Build(query);
        // Counted before Skip/Take, so total is the number of all matches, not only those on the
        // page.
        int total = await q.CountAsync(ct);
        // A negative Skip becomes 0, and Take is clamped to 1..200: 0 gives 1, 500 gives 200. The
        // session count per contact runs as a correlated subquery in the same SQL statement.
        var list = await Sort(q, query.Sort)
            .Skip(Math.Max(0, query.Skip)).Take(Math.Clamp(query.Take, 1, 200))
            .Select(c => new { Contact = c, Count = _db.SupportSessions.Count(s => s.ContactId == c.ContactId) })
            .ToListAsync(ct);
        return new ContactPage(list.Select(r => new ContactListRow(r.Contact, r.Count)).ToList(), total);
    }

    /// <summary>
    /// Ordered by ContactId so repeated exports come out in the same order. A max below 1 becomes
    /// 1, and there is no Skip.
    /// </summary>
    public async Task<IReadOnlyList<Contact>> QueryAllAsync(ContactQuery query, int max, CancellationToken ct = default) =>
        await Build(query).OrderBy(c => c.ContactId).Take(Math.Max(1, max)).ToListAsync(ct);

    /// <summary>
    /// Applies only the scope predicate to one contact id. ErasedAt is not checked here.
    /// </summary>
    public async Task<bool> IsVisibleAsync(int contactId, ContactScope scope, string agent, CancellationToken ct = default) =>
        await Scope(_db.Contacts.AsNoTracking().Where(c => c.ContactId == contactId), scope, agent).AnyAsync(ct);

    /// <summary>
    /// Sichtbarkeits-Prädikat: Conversations → mindestens eine Session des Kontakts,
    /// Assigned → zuständig/zugewiesen/explizit @erwähnt.
    /// </summary>
    private IQueryable<Contact> Scope(IQueryable<Contact> query, ContactScope scope, string agent)
    {
        switch (scope)
        {
            case ContactScope.Conversations:
                // Sichtbar = mindestens eine Session des Kontakts. Anonyme Sessions (ContactId==null) kommen nie als
                // Contact zurück → fallen schon strukturell aus dem EXISTS (kein SQL-NULL-Fallstrick).
                return query.Where(c => _db.SupportSessions.Any(s => s.ContactId == c.ContactId));
            case ContactScope.Assigned:
                // A null agent becomes "\0", so the comparisons never see a null parameter and an
                // Assigned query without an agent matches no sessions.
                string me = agent ?? "\0";
                // One matching session is enough. The agent must be its AgentUserId or AssigneeId,
                // or appear in an AgentMentions row for that session.
                return query.Where(c => _db.SupportSessions.Any(s => s.ContactId == c.ContactId
                    && (s.AgentUserId == me || s.AssigneeId == me
                        || _db.AgentMentions.Any(m => m.SessionId == s.SessionId && m.AgentUserId == me))));
            default: return query; // übrige Scopes: keine Einschränkung
        }
    }

    // ---------- Abfrage-Aufbau ----------

    private IQueryable<Contact> Build(ContactQuery q)
    {
        // Every list and export goes through this filter, so erased contacts never appear in them.
        IQueryable<Contact> query = _db.Contacts.AsNoTracking().Where(c => c.ErasedAt == null);
        query = Scope(query, q.Scope, q.ScopeAgent);
        // Narrows the query to one id on top of the other filters. A contact outside the scope or
        // erased still yields nothing.
        if (q.OnlyContactId != null) { int only = q.OnlyContactId.Value; query = query.Where(c => c.ContactId == only); }

        if (!string.IsNullOrEmpty(q.Q))
        {
            // The email column is stored normalized; name and company are lowered with the needle,
            // so the search ignores case on every database (not only under a case-insensitive
            // collation). The phone uses the text as entered.
            string needle = q.Q; string lowered = needle.ToLowerInvariant();
            query = query.Where(c => c.Name.ToLower().Contains(lowered)
                || (c.EmailNormalized != null && c.EmailNormalized.Contains(lowered))
                || (c.Phone != null && c.Phone.Contains(needle))
                || (c.Company != null && c.Company.ToLower().Contains(lowered)));
        }

        // Conditions are combined with AND in list order. IsAttribute sends a condition to the
        // ContactAttributes subqueries, otherwise to ApplyField.
        foreach (ResolvedContactCondition cond in q.Conditions)
            query = cond.IsAttribute ? ApplyAttribute(query, cond) : ApplyField(query, cond);

        // ---- Session-Filter: Conversation-Label (last_conversation_tag) ----
        if (!string.IsNullOrEmpty(q.ConversationLabel))
        {
            string t = q.ConversationLabel;
            // Tags is a comma-separated list, and the four tests match t as a whole token at the
            // start, the end, the middle or alone. For Tags "vip,sales", t "vip" matches through
            // StartsWith("vip,") and t "sales" through EndsWith(",sales"), but t "vi" matches none
            // of the four.
            query = query.Where(c => _db.SupportSessions.Any(s => s.ContactId == c.ContactId && s.Tags != null
                && (s.Tags == t || s.Tags.StartsWith(t + ",") || s.Tags.EndsWith("," + t) || s.Tags.Contains("," + t + ","))));
        }
        if (q.LastSeenSince != null) { DateTime since = q.LastSeenSince.Value;
            // Contacts never seen (LastSeenAt null) are excluded once a since date is given.
            query = query.Where(c => c.LastSeenAt != null && c.LastSeenAt >= since); }

        // ---- Kontakt-Label (ContactsTableView per "label" / company-Filter) ----
        // Filter "Firma/Team leer" per company=0 — Kontakte ohne Zuordnung.
        if (q.CompanyId != null && q.CompanyId.Value == 0) query = query.Where(c => c.CompanyId == null);
        else if (q.CompanyId != null) { int companyId = q.CompanyId.Value; query = query.Where(c => c.CompanyId == companyId); }
        if (!string.IsNullOrEmpty(q.ContactLabel))
        {
            string t = q.ContactLabel; // exaktes Komma-Token
            // Same four-way whole-token test as the conversation label, here applied to the
            // contact's own Labels column.
            query = query.Where(c => c.Labels != null && (c.Labels == t || c.Labels.StartsWith(t + ",") || c.Labels.EndsWith("," + t) || c.Labels.Contains("," + t + ",")));
        }
        return query;
    }

    /// <summary>
    /// Maps lower-case condition field keys to the Contact property names they stand for.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> FieldColumns = new Dictionary<string, string>
    {
        ["name"] = "Name", ["email"] = "EmailNormalized", ["phone"] = "Phone",
        ["company"] = "Company", ["location"] = "Location", ["country"] = "Country"
    };

    private IQueryable<Contact> ApplyAttribute(IQueryable<Contact> query, ResolvedContactCondition cond)
    {
        // A null Text becomes empty, so the equals, contains and text compare branches never pass
        // null into the query.
        string key = cond.Target; string text = cond.Text ?? string.Empty;
        var attrs = _db.ContactAttributes;
        switch (cond.Op)
        {
            case "equals": return query.Where(c => attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key && a.Value == text));
            // Negates the whole EXISTS, so contacts that lack the attribute entirely also match
            // not_equals.
            case "not_equals": return query.Where(c => !attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key && a.Value == text));
            case "contains": return query.Where(c => attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key && a.Value.Contains(text)));
            case "is_set": return query.Where(c => attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key));
            case "is_not_set": return query.Where(c => !attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key));
            case "gt":
                // A missing Number compares as 0 through GetValueOrDefault. Rows whose NumValue is
                // null fail the comparison in SQL. Example: gt 5 matches NumValue 7 but not 5 or
                // null.
                if (cond.Type == "number") { double v = cond.Number.GetValueOrDefault(); return query.Where(c => attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key && a.NumValue > (double?)v)); }
                // gt/lt ohne Zahl = Textvergleich
                return query.Where(c => attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key && string.Compare(a.Value, text) > 0));
            case "lt":
                // Mirror of gt for number type. Without number type, it falls back to a string
                // comparison of the stored Value against text.
                if (cond.Type == "number") { double v = cond.Number.GetValueOrDefault(); return query.Where(c => attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key && a.NumValue < (double?)v)); }
                return query.Where(c => attrs.Any(a => a.ContactId == c.ContactId && a.AttrKey == key && string.Compare(a.Value, text) < 0));
            // An unknown operator leaves the query unfiltered instead of failing.
            default: return query;
        }
    }

    /// <summary>
    /// ContactId is the last ordering key, so rows with equal names or times keep a fixed order and
    /// Skip/Take pages neither overlap nor miss rows. The default sort is newest activity first,
    /// using CreatedAt when LastSeenAt is null.
    /// </summary>
    private static IQueryable<Contact> Sort(IQueryable<Contact> query, string sort) => sort switch
    {
        "name" => query.OrderBy(c => c.Name).ThenBy(c => c.ContactId),
        "created" => query.OrderByDescending(c => c.CreatedAt).ThenByDescending(c => c.ContactId),
        _ => query.OrderByDescending(c => c.LastSeenAt ?? c.CreatedAt).ThenByDescending(c => c.ContactId)
    };

    // ---------- ContactAttribute ----------

    public async Task<IReadOnlyDictionary<string, string>> GetAttributesAsync(int contactId, CancellationToken ct = default) =>
        await _db.ContactAttributes.AsNoTracking().Where(a => a.ContactId == contactId)
            .ToDictionaryAsync(a => a.AttrKey, a => a.Value, ct);

    /// <summary>Batch fuer Liste/Export — kein N+1.</summary>
    public async Task<IReadOnlyDictionary<int, IReadOnlyDictionary<string, string>>> GetAttributesAsync(
        IReadOnlyCollection<int> contactIds, CancellationToken ct = default)
    {
        // An empty id list returns an empty map without querying.
        if (contactIds.Count == 0) return new Dictionary<int, IReadOnlyDictionary<string, string>>();
        // One query with an IN list fetches the attributes of all the contacts.
        List<ContactAttribute> all = await _db.ContactAttributes.AsNoTracking()
            .Where(a => contactIds.Contains(a.ContactId)).ToListAsync(ct);
        // Contacts that have no attributes get no entry in the result. A repeated AttrKey for one
        // contact would make ToDictionary throw.
        return all.GroupBy(a => a.ContactId).ToDictionary(
            g => g.Key, g => (IReadOnlyDictionary<string, string>)g.ToDictionary(a => a.AttrKey, a => a.Value));
    }

    /// <summary>
    /// Each change maps a key to (Value, Num). A null Value deletes the attribute, and any other
    /// value inserts or overwrites both Value and NumValue.
    /// </summary>
    public async Task SetAttributesAsync(int contactId,
        IReadOnlyDictionary<string, (string? Value, double? Num)> changes, CancellationToken ct = default)
    {
        // An empty change set does nothing and skips the database.
        if (changes.Count == 0) return;
        List<string> keys = changes.Keys.ToList();
        // Loaded with tracking so that the edits and removals in the loop are saved.
        List<ContactAttribute> existing = await _db.ContactAttributes
            .Where(a => a.ContactId == contactId && keys.Contains(a.AttrKey)).ToListAsync(ct);
        foreach ((string key, (string? value, double? num)) in changes)
        {
            ContactAttribute? row = existing.FirstOrDefault(a => a.AttrKey == key);
            // Deleting a key that has no row is a no-op.
            if (value == null) { if (row != null) _db.ContactAttributes.Remove(row); continue; }
            if (row == null) _db.ContactAttributes.Add(new ContactAttribute { ContactId = contactId, AttrKey = key, Value = value, NumValue = num });
            else { row.Value = value; row.NumValue = num; }
        }
        // All inserts, updates and deletes go out in one SaveChanges, and Clear then drops the
        // tracked rows.
        await _db.SaveChangesAsync(ct); _db.ChangeTracker.Clear();
    }

    /// <summary>Sessions eines Kontakts (Chat-Historie), optional nur die einer Participant-ID sichtbaren.</summary>
    public async Task<IReadOnlyList<SupportSession>> GetSessionsAsync(int contactId, string? participant, int max, CancellationToken ct = default)
    {
        // Returns sessions of any state for the contact. With a null participant no visibility
        // filter is added.
        IQueryable<SupportSession> q = _db.SupportSessions.AsNoTracking().Where(s => s.ContactId == contactId);
        // Participant-ID im sichtbaren Umfang (zuständig/zugewiesen/@erwähnt).
        if (participant != null)
        {
            // Same visibility rule as the Assigned scope: owner, assignee or mentioned in the
            // session.
            string me = participant;
            q = q.Where(s => s.AgentUserId == me || s.AssigneeId == me
                || _db.AgentMentions.Any(m => m.SessionId == s.SessionId && m.AgentUserId == me));
        }
        // Newest first by BeginTime, with max clamped to 1..500.
        return await q.OrderByDescending(s => s.BeginTime).Take(Math.Clamp(max, 1, 500)).ToListAsync(ct);
    }

    /// <summary>Sessions ohne Kontakt (ContactId==null), SessionId-aufsteigend (Backfill).</summary>
    public async Task<IReadOnlyList<int>> GetUnlinkedSessionIdsAsync(int afterSessionId, int max, CancellationToken ct = default) =>
        await _db.SupportSessions.AsNoTracking().Where(s => s.ContactId == null && s.SessionId > afterSessionId)
            .OrderBy(s => s.SessionId).Select(s => s.SessionId).Take(Math.Clamp(max, 1, 1000)).ToListAsync(ct);

    public async Task<ContactNote> AddNoteAsync(ContactNote note, CancellationToken ct = default)
    {
        // The note's generated id is set on the object after the save, then it is detached.
        _db.ContactNotes.Add(note); await _db.SaveChangesAsync(ct);
        _db.Entry(note).State = EntityState.Detached; return note;
    }

    public async Task<IReadOnlyList<ContactNote>> GetNotesAsync(int contactId, CancellationToken ct = default) =>
        // Tiebreak per NoteId: gleichzeitige Notes behalten eine stabile Reihenfolge.
        await _db.ContactNotes.AsNoTracking().Where(n => n.ContactId == contactId)
            .OrderByDescending(n => n.CreatedAt).ThenByDescending(n => n.NoteId).ToListAsync(ct);

    /// <summary>Einzelne Kontakt-Note laden.</summary>
    public async Task<ContactNote?> GetNoteAsync(int noteId, CancellationToken ct = default) =>
        await _db.ContactNotes.AsNoTracking().FirstOrDefaultAsync(n => n.NoteId == noteId, ct);

    /// <summary>Kontakt-Note loeschen (hart).</summary>
    public async Task DeleteNoteAsync(int noteId, CancellationToken ct = default)
    {
        // Loaded with tracking because Remove needs a tracked entity. An unknown id returns
        // without saving.
        ContactNote? n = await _db.ContactNotes.FirstOrDefaultAsync(n => n.NoteId == noteId, ct);
        if (n == null) return;
        _db.ContactNotes.Remove(n); await _db.SaveChangesAsync(ct);
    }

    /// <summary>Erasure (H41): Kontakte + Attribute + Notes + Kanal-Identitäten in EINEM SaveChanges.</summary>
    public async Task<(int contacts, int notes)> EraseAsync(IReadOnlyCollection<int> contactIds, CancellationToken ct = default)
    {
        // An empty input returns (0, 0) and runs no queries.
        if (contactIds.Count == 0) return (0, 0);
        // Distinct keeps the IN list free of repeated ids.
        List<int> ids = contactIds.Distinct().ToList();
        DateTime now = DateTime.UtcNow;
        // Ids without a row are skipped, so the returned contact count can be lower than the
        // number of ids passed in.
        List<Contact> contacts = await _db.Contacts.Where(c => ids.Contains(c.ContactId)).ToListAsync(ct);
        foreach (Contact c in contacts)
        {
            // The row is kept and only its personal fields are blanked. ErasedAt is what Build and
            // the email and visitor lookups filter on.
            c.Name = "REDACTED"; c.Email = null; c.EmailNormalized = null; c.Phone = null;
            c.Company = null; c.CompanyId = null; c.Location = null; c.Country = null; c.Labels = null;
            c.ErasedAt = now; c.UpdatedAt = now;
        }
        List<ContactAttribute> attrs = await _db.ContactAttributes.Where(a => ids.Contains(a.ContactId)).ToListAsync(ct);
        _db.ContactAttributes.RemoveRange(attrs);
        List<ContactNote> notes = await _db.ContactNotes.Where(n => ids.Contains(n.ContactId)).ToListAsync(ct);
        // Note rows remain with a replaced body, and the returned note count is the number
        // redacted.
        foreach (ContactNote n in notes) n.Body = "[redacted]";
        // Kanal-Identitäten werden im Erasure ebenfalls entfernt
        List<ContactChannelIdentity> idents = await _db.ContactChannelIdentities.Where(i => ids.Contains(i.ContactId)).ToListAsync(ct);
        _db.ContactChannelIdentities.RemoveRange(idents);
        // Attribute and identity deletions, contact blanking and note redaction all commit in this
        // single save.
        await _db.SaveChangesAsync(ct); _db.ChangeTracker.Clear();
        return (contacts.Count, notes.Count);
    }

    /// <summary>
    /// Merge: conversations, notes, channel identities and the trail move to the survivor; the
    /// attribute values it lacks move too and the rest are dropped; the duplicate row is deleted
    /// before the survivor is saved, so an adopted email never meets the unique index twice.
    /// </summary>
    public async Task<(int conversations, int notes, int attributes)> MergeAsync(Contact survivor, int mergedId, CancellationToken ct = default)
    {
        // ExecuteUpdate and ExecuteDelete hit the database at once and bypass the change tracker.
        // The transaction is what keeps the steps together. Disposing it without commit rolls them
        // back, and non-relational providers get no transaction.
        await using var tx = _db.Database.IsRelational() ? await _db.Database.BeginTransactionAsync(ct) : null;
        int survivorId = survivor.ContactId;
        // The returned conversation count is the number of sessions moved.
        int conversations = await _db.SupportSessions.Where(s => s.ContactId == mergedId)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.ContactId, (int?)survivorId), ct);
        int notes = await _db.ContactNotes.Where(n => n.ContactId == mergedId)
            .ExecuteUpdateAsync(n => n.SetProperty(x => x.ContactId, survivorId), ct);
        // The survivor's keys are read first so that the merged contact cannot give it a second
        // value for a key. Example: survivor has plan, merged has plan and city; only city moves
        // (attributes = 1).
        List<string> keys = await _db.ContactAttributes.Where(a => a.ContactId == survivorId).Select(a => a.AttrKey).ToListAsync(ct);
        int attributes = await _db.ContactAttributes.Where(a => a.ContactId == mergedId && !keys.Contains(a.AttrKey))
            .ExecuteUpdateAsync(a => a.SetProperty(x => x.ContactId, survivorId), ct);
        // Whatever is still on the merged id here consists of keys the survivor already had, and
        // they are discarded.
        await _db.ContactAttributes.Where(a => a.ContactId == mergedId).ExecuteDeleteAsync(ct);
        await _db.ContactChannelIdentities.Where(i => i.ContactId == mergedId)
            .ExecuteUpdateAsync(i => i.SetProperty(x => x.ContactId, survivorId), ct);
        await _db.VisitorEvents.Where(e => e.ContactId == mergedId).ExecuteUpdateAsync(e => e.SetProperty(x => x.ContactId, (int?)survivorId), ct);
        await _db.CampaignDeliveries.Where(d => d.ContactId == mergedId).ExecuteUpdateAsync(d => d.SetProperty(x => x.ContactId, (int?)survivorId), ct);
        // Moves only recipients of campaigns the survivor is not already in. The others keep
        // mergedId.
        await _db.ChannelCampaignRecipients.Where(r => r.ContactId == mergedId
                && !_db.ChannelCampaignRecipients.Any(o => o.ContactId == survivorId && o.CampaignId == r.CampaignId))
            .ExecuteUpdateAsync(r => r.SetProperty(x => x.ContactId, survivorId), ct);
        // Import mapping rows of kind "contact" are repointed so they refer to the survivor.
        await _db.ImportedRecords.Where(r => r.Kind == "contact" && r.LocalId == mergedId)
            .ExecuteUpdateAsync(r => r.SetProperty(x => x.LocalId, survivorId), ct);
        await _db.Contacts.Where(c => c.ContactId == mergedId).ExecuteDeleteAsync(ct);
        // Writes every survivor field as passed in by the caller, including any adopted email.
        _db.Contacts.Update(survivor);
        try
        {
            await _db.SaveChangesAsync(ct);
            // Commits only after SaveChanges succeeds. The finally block clears the tracker on
            // success and on failure.
            if (tx != null) await tx.CommitAsync(ct);
        }
        finally { _db.ChangeTracker.Clear(); }
        // Only sessions, notes and moved attributes are counted. Identity, event, delivery,
        // recipient and import moves are not reported.
        return (conversations, notes, attributes);
    }

    /// <summary>Label-Rename/Merge (s9): byte-identisches (case-sensitives) Token —
    /// exakte Token-Grenzen vergleichen.</summary>
    public async Task<int> RenameLabelAsync(string oldName, Func<string, string> rename, CancellationToken ct = default)
    {
        string t = oldName;
        // Loaded with tracking, matching oldName as a whole comma token the same way as the label
        // filter in Build.
        List<Contact> withLabel = await _db.Contacts
            .Where(c => c.Labels != null && (c.Labels == t || c.Labels.StartsWith(t + ",") || c.Labels.EndsWith("," + t) || c.Labels.Contains("," + t + ",")))
            .ToListAsync(ct);
        int changed = 0;
        foreach (Contact c in withLabel)
        {
            // rename receives the whole Labels string and returns the new one. A null result
            // clears the contact's labels.
            string? modified = rename(c.Labels!);
            // An unchanged result is neither saved nor counted.
            if (string.Equals(modified, c.Labels, StringComparison.Ordinal)) continue;
            // A result over 255 characters is dropped, and that contact keeps its old labels.
            if (modified?.Length > 255) continue; // über 255 Zeichen: nicht übernehmen
            c.Labels = modified; changed++;
        }
        // One save covers all contacts, and the count returned is the number actually changed.
        await _db.SaveChangesAsync(ct); _db.ChangeTracker.Clear();
        return changed;
    }

    /// <summary>Session→ContactId-Lookup: für die Sessions einer Seite die Kontakt-Id, sonst
    /// keine Zeile. Distinct, ohne Null.</summary>
    public async Task<IReadOnlyList<int>> GetContactIdsForSessionsAsync(IReadOnlyCollection<int> sessionIds, CancellationToken ct = default)
    {
        // An empty input returns an empty array without querying.
        if (sessionIds.Count == 0) return Array.Empty<int>();
        List<int> ids = sessionIds.ToList();
        // Sessions without a contact are left out, and Distinct collapses several sessions of one
        // contact into one id.
        return await _db.SupportSessions.AsNoTracking()
            .Where(s => ids.Contains(s.SessionId) && s.ContactId != null)
            .Select(s => s.ContactId!.Value).Distinct().ToListAsync(ct);
    }

    // ---------- Segmente ----------

    public async Task<IReadOnlyList<ContactSegment>> GetSegmentsAsync(CancellationToken ct = default) =>
        await _db.ContactSegments.AsNoTracking().OrderBy(s => s.Name).ToListAsync(ct);

    /// <summary>
    /// Returns null when no segment has that id.
    /// </summary>
    public async Task<ContactSegment?> GetSegmentAsync(int segmentId, CancellationToken ct = default) =>
        await _db.ContactSegments.AsNoTracking().FirstOrDefaultAsync(s => s.SegmentId == segmentId, ct);

    public async Task<ContactSegment> SaveSegmentAsync(ContactSegment segment, CancellationToken ct = default)
    {
        // SegmentId 0 marks a new segment, which is inserted and gets its key. Any other id
        // overwrites the full row through Update.
        if (segment.SegmentId == 0) _db.ContactSegments.Add(segment);
        else _db.ContactSegments.Update(segment);
        await _db.SaveChangesAsync(ct);
        _db.Entry(segment).State = EntityState.Detached;
        return segment;
    }

    public async Task DeleteSegmentAsync(int segmentId, CancellationToken ct = default)
    {
        // Deletes directly in SQL without loading the row. An unknown id deletes nothing and does
        // not throw.
        await _db.ContactSegments.Where(s => s.SegmentId == segmentId).ExecuteDeleteAsync(ct);
    }
}
