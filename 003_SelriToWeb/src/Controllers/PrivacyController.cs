using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using SelriTo.Web.Services.Ai;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Controllers;

/// <summary>
/// GDPR "my data" tooling for a support widget, where the visitor is an anonymous
/// session id plus whatever email the visitor happened to type, so the data cuts
/// across two repositories:
///
/// - <see cref="ISessionRepository"/> + <see cref="IMessageRepository"/> (entity
///   <see cref="SupportSession"/> / <see cref="SupportMessage"/> / <see cref="SupportMissChat"/>);
/// - the contact DB (<see cref="IContactRepository"/>, <see cref="IChannelRepository"/>):
///   the identified person, the notes staff keep about them, and the channel
///   identities behind them.
///
/// Export (subject access request):
///   POST /api/v1/privacy/export?email={email}
///   POST /api/v1/privacy/export?phone={E.164 number}
///   POST /api/v1/privacy/export?kind={phone|telegram|messenger|api:<n>}&amp;identifier={value}
///     -&gt; application/zip with sessions.json / messages.json / misschats.json,
///     contacts.json / contact-notes.json / channel-identities.json, one file per
///     related analytics table, and manifest.json.
///
/// Erase (right to be forgotten):
///   POST /api/v1/privacy/erase?email={email}            (or phone, or kind+identifier)
///     -&gt; 200 summary. Erases the related analytics rows, scrubs sessions, messages,
///     conversation notes and missed chats, deletes attachments linked from the
///     message bodies, and erases the matched contacts.
///
/// Requires contacts.manage.
/// </summary>
[ApiController]
[Route("api/v1/privacy")]
[Authorize(Policy = "perm:contacts.manage")]
public class PrivacyController : ControllerBase
{
    private const int MaxEmailQueryLength = 320;

    // Channel kinds accepted for an identity lookup.
    private static readonly Regex IdentityKindPattern = new(
        @"^(phone|telegram|messenger|instagram|line|email|api:\d{1,9})$",
        RegexOptions.CultureInvariant);

    private readonly ISessionRepository _sessions;
    private readonly IMessageRepository _messages;
    private readonly IMissChatRepository _missChats;
    private readonly ILogger<PrivacyController> _logger;
    private readonly AuditLogService _audit;

    /// <summary>
    /// These dependencies are optional. When one is null, the step that uses it is skipped and
    /// contributes zero or an empty list.
    /// </summary>
    private readonly IConversationRepository? _conversations;
    private readonly IContactRepository? _contacts;
    private readonly IChannelRepository? _channels;
    private readonly IPrivacyRepository? _privacy;
    private readonly SelriTo.Web.Channels.ChannelMediaStore? _media;
    private readonly ICompanyRepository? _companies;

    // Hard page for GetSessionsAsync. It has no page parameter, so one capped call
    // is made instead of a paging loop.
    private const int MaxSessionsPerContact = 500;

    /// <summary>
    /// ScopeOf filters this value out, so it never counts as a real visitor id.
    /// </summary>
    public const string ErasedVisitorId = "erased";

    public PrivacyController(ISessionRepository sessions, IMessageRepository messages, IMissChatRepository missChats,
        ILogger<PrivacyController> logger, AuditLogService audit,
        IConversationRepository? conversations = null, IContactRepository? contacts = null,
        IChannelRepository? channels = null, IPrivacyRepository? privacy = null,
        SelriTo.Web.Channels.ChannelMediaStore? media = null, ICompanyRepository? companies = null)
    {
        _companies = companies;
        _privacy = privacy; _media = media; _channels = channels;
        _conversations = conversations; _contacts = contacts;
        _sessions = sessions; _messages = messages; _missChats = missChats;
        _logger = logger; _audit = audit;
    }

    [HttpPost("export")]
    public async Task<IActionResult> Export([FromQuery] string? email, CancellationToken ct,
        [FromQuery] string? phone = null, [FromQuery] string? kind = null, [FromQuery] string? identifier = null)
    {
        // Export and Erase share this resolution, so both act on exactly the same sessions,
        // contacts and identities.
        var (subject, error) = await ResolveSubjectAsync(email, phone, kind, identifier, ct);
        if (error != null) return error;
        var needle = subject!.Label;
        var matchedSessions = subject.Sessions;

        var allMessages = new List<object>();
        foreach (var s in matchedSessions)
        {
            var msgs = await _messages.GetBySessionIdAsync(s.SessionId, ct: ct);
            foreach (var m in msgs)
                allMessages.Add(new { m.MessageId, m.SessionId, m.MsgTime, m.Sender, m.SenderId, m.Text, m.Html, m.MsgType });
        }

        // Missed chats are keyed only by email, so phone and identity lookups export an empty
        // list.
        var matchedMissed = subject.Email == null
            ? new List<SupportMissChat>()
            : (await _missChats.GetByEmailAsync(subject.Email, ct)).ToList();

        // Contact/channel data of every contact the subject resolved to.
        var contactIds = subject!.ContactIds;
        var contactRows = new List<object>();
        var contactNotes = new List<object>();
        if (_contacts != null)
        {
            foreach (var id in contactIds)
            {
                var c = await _contacts.GetAsync(id, ct);
                // A contact id that no longer resolves is skipped, so the contacts count can be
                // lower than the number of ids.
                if (c == null) continue;
                // Export the company name, not just its id, so it's portable on its own.
                string? companyName = null;
                // The company is looked up only when the contact has a company id and a company
                // repository is registered. Otherwise the name stays null.
                if (c.CompanyId is int cid && _companies != null)
                {
                    var comp = await _companies.GetAsync(cid, ct);
                    companyName = comp?.Name;
                }
                contactRows.Add(new
                {
                    c.ContactId, c.Name, c.Email, c.Phone, c.Company, CompanyName = companyName, c.Location, c.Country, c.Labels,
                    c.CreatedAt, c.UpdatedAt, c.LastSeenAt,
                    Attributes = await _contacts.GetAttributesAsync(id, ct),
                });
                foreach (var n in await _contacts.GetNotesAsync(id, ct))
                    contactNotes.Add(new { n.NoteId, n.ContactId, n.AuthorName, n.Body, n.CreatedAt });
            }
        }

        var jsonOpts = new JsonSerializerOptions { WriteIndented = true };
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream alive after the archive is disposed. The central
        // directory is written on dispose, so the bytes are complete only after this block ends.
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
        {
            WriteEntry(zip, "sessions.json", JsonSerializer.Serialize(
                matchedSessions.Select(s => new
                {
                    s.SessionId, s.BeginTime, s.ActiveTime, s.AgentUserId, s.DepartmentId,
                    s.DisplayName, s.Email, s.Question, s.AgentRating, s.Tags,
                    s.IPAddress, s.Browser, s.Platform, s.CustomerId, s.OAuthInfo,
                    s.CustomData, s.ContextData, s.FeedbackEmail, s.FeedbackRating, s.FeedbackMessage,
                    s.PageTitle, s.PageUrl, s.Referrer, s.ExternalThreadId, s.CsatReviewNote,
                }), jsonOpts));
            WriteEntry(zip, "messages.json", JsonSerializer.Serialize(allMessages, jsonOpts));
            WriteEntry(zip, "misschats.json", JsonSerializer.Serialize(
                matchedMissed.Select(m => new {
                    m.MissChatId, m.BeginTime, m.DisplayName, m.Email, m.Question,
                    m.IPAddress, m.PageUrl, m.PageTitle, m.Browser, m.Platform, m.Referrer,
                }).ToList(), jsonOpts));
            WriteEntry(zip, "contacts.json", JsonSerializer.Serialize(contactRows, jsonOpts));
            WriteEntry(zip, "contact-notes.json", JsonSerializer.Serialize(contactNotes, jsonOpts));
            WriteEntry(zip, "channel-identities.json", JsonSerializer.Serialize(
                subject.Identities.Select(i => new
                {
                    i.IdentityId, i.ContactId, i.Kind, i.Identifier, i.InboxId, i.DisplayName, i.CreatedAt, i.LastSeenAt,
                }), jsonOpts));

            // Analytics rows that mention the subject, one file per table.
            var extra = _privacy == null
                ? new Dictionary<string, IReadOnlyList<object>>()
                : await _privacy.ExportAsync(ScopeOf(subject), ct);
            foreach (var (table, rows) in extra)
                WriteEntry(zip, $"{table}.json", JsonSerializer.Serialize(rows, jsonOpts));

            // The manifest is written last so its counts cover every file above. Its subject is
            // null for phone and identity lookups, and the lookup label identifies them instead.
            WriteEntry(zip, "manifest.json", JsonSerializer.Serialize(new
            {
                exportDate = DateTime.UtcNow,
                subject = subject.Email,
                lookup = needle,
                totalSessions = matchedSessions.Count,
                totalMessages = allMessages.Count,
                totalMissedChats = matchedMissed.Count,
                totalContacts = contactRows.Count,
                totalContactNotes = contactNotes.Count,
                totalChannelIdentities = subject.Identities.Count,
                counts = extra.ToDictionary(kv => kv.Key, kv => kv.Value.Count),
                note = "GDPR Article 15 data export. All records matching the supplied email, phone number or "
                     + "channel identity, and every conversation of the contacts they identify.",
            }, jsonOpts));
        }

        _logger.LogInformation("Privacy export for '{Email}': {Sessions} sessions, {Messages} messages, {Missed} missed chats",
            needle, matchedSessions.Count, allMessages.Count, matchedMissed.Count);
        await _audit.RecordAsync(HttpContext, "privacy.export", needle,
            $"sessions={matchedSessions.Count},messages={allMessages.Count},missed={matchedMissed.Count},contacts={contactRows.Count},identities={subject.Identities.Count}", ct);

        ms.Position = 0;
        // A forgotten download URL (history, shared cache, an intermediary) is a GDPR export
        // outliving the request that made it: make nothing on this response cacheable.
        Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        Response.Headers.Pragma = "no-cache";
        Response.Headers.Expires = "0";
        Response.Headers.XContentTypeOptions = "nosniff";
        return File(ms.ToArray(), "application/zip", $"selrito-privacy-export-{SafeFileSegment(needle)}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip");
    }

    [HttpPost("erase")]
    public async Task<IActionResult> Erase([FromQuery] string? email, CancellationToken ct,
        [FromQuery] string? phone = null, [FromQuery] string? kind = null, [FromQuery] string? identifier = null)
    {
        var (subject, error) = await ResolveSubjectAsync(email, phone, kind, identifier, ct);
        if (error != null) return error;
        var needle = subject!.Label;
        var matchedSessions = subject.Sessions;
        var contactIds = subject.ContactIds;

        // Analytics first, while the session bodies below still carry the visitor ids.
        var scope = ScopeOf(subject);
        // This runs before any session is rewritten, because the scope's visitor ids and emails
        // come from the live session rows. The result stays null when no privacy repository is
        // registered, and the response reports that null as is.
        var related = _privacy == null ? null : await _privacy.EraseAsync(scope, ct);
        // Visitor ids compare case-insensitively, so a changed case is no way to dodge
        // which message gets scrubbed.
        var visitorIds = scope.VisitorIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var sessionsScrubbed = 0;
        var messagesScrubbed = 0;
        var missedScrubbed = 0;
        var attachmentsDeleted = 0;

        foreach (var s in matchedSessions)
        {
            ScrubSession(s);
            await _sessions.UpdateAsync(s, ct);
            sessionsScrubbed++;

            // A message's Text/Html is the only place an attachment link lives, so the
            // linked files are deleted before the bodies are rewritten.
            var sessionMessages = await _messages.GetBySessionIdAsync(s.SessionId, ct: ct);
            // The attachment deletion runs only when a media store is registered, and its count
            // covers both the Text and Html of every message in the session.
            if (_media != null)
                attachmentsDeleted += _media.DeleteLinkedFrom(sessionMessages.SelectMany(m => new[] { m.Text, m.Html }));

            var changed = new List<SupportMessage>();
            foreach (var m in sessionMessages)
            {
                // Every non-null sender name in these sessions is replaced, whichever side of the
                // conversation wrote the message.
                if (m.Sender != null) m.Sender = "REDACTED";
                // Only ids that belong to the visitor are replaced.
                if (m.SenderId != null && visitorIds.Contains(m.SenderId)) m.SenderId = ErasedVisitorId;
                if (m.TargetId != null && visitorIds.Contains(m.TargetId)) m.TargetId = ErasedVisitorId;
                // Every message body in the session is replaced, and the Html is dropped, so no
                // copy of the text survives in markup.
                m.Text = "[redacted]";
                m.Html = null;
                changed.Add(m);
                messagesScrubbed++;
            }
            // One round trip per conversation rather than one per message.
            if (changed.Count > 0) await _messages.UpdateRangeAsync(changed, ct);
        }

        // The repository call is skipped when no sessions matched, and the count is then 0.
        var notesScrubbed = _conversations == null || matchedSessions.Count == 0
            ? 0
            : await _conversations.RedactNotesAsync(matchedSessions.Select(s => s.SessionId).ToList(), ct);

        int contactsScrubbed, contactNotesScrubbed;
        (contactsScrubbed, contactNotesScrubbed) = _contacts == null
            ? (0, 0)
            : await _contacts.EraseAsync(contactIds, ct);

        // Missed chats only for the email path - they are keyed by email alone; there
        // is nothing to match a phone number or channel identity against there.
        var changedMissed = new List<SupportMissChat>();
        // An email lookup that finds no missed chats leaves the list empty, and no update is sent.
        foreach (var m in subject.Email == null ? Array.Empty<SupportMissChat>() : (await _missChats.GetByEmailAsync(subject.Email, ct)))
        {
            m.DisplayName = "REDACTED";
            m.Email = null;
            m.IPAddress = "0.0.0.0";
            m.Question = "[redacted]";
            ScrubMissedContext(m);
            changedMissed.Add(m);
            missedScrubbed++;
        }
        if (changedMissed.Count > 0) await _missChats.UpdateRangeAsync(changedMissed, ct);

        _logger.LogWarning("Privacy erase for '{Email}': {Sessions} sessions, {Messages} messages, {Missed} missed chats anonymised",
            needle, sessionsScrubbed, messagesScrubbed, missedScrubbed);
        await _audit.RecordAsync(HttpContext, "privacy.erase", needle,
            $"sessions={sessionsScrubbed},messages={messagesScrubbed},missed={missedScrubbed},notes={notesScrubbed},contacts={contactsScrubbed},contactNotes={contactNotesScrubbed},identities={subject.Identities.Count},attachments={attachmentsDeleted}", ct);

        return Ok(new { Ok = true, Subject = subject.Email, Lookup = needle, ChannelIdentities = subject.Identities.Count,
            Sessions = sessionsScrubbed, Messages = messagesScrubbed, MissedChats = missedScrubbed,
            Notes = notesScrubbed, Contacts = contactsScrubbed, ContactNotes = contactNotesScrubbed, AttachmentsDeleted = attachmentsDeleted,
            // Counts from the analytics/reporting tables, or null when that is not
            // configured on this deployment.
            related });
    }

    /// <summary>
    /// Anonymises a session body. Name, email and IP become fixed placeholder values,
    /// the visitor id becomes <see cref="ErasedVisitorId"/>, and the free-text, OAuth,
    /// custom/context data, feedback and page-context columns are cleared.
    /// </summary>
    public static void ScrubSession(SupportSession s)
    {
        s.DisplayName = "REDACTED";
        // Empty rather than null. ScopeOf skips blank session emails, so a scrubbed session adds
        // no email to a later scope.
        s.Email = string.Empty;
        s.IPAddress = "0.0.0.0";
        // The opening message: the single most personal free-text field on the row.
        s.Question = null;
        // No direct identifier left on the row.
        s.CustomerId = ErasedVisitorId;
        // The foreign thread id is often the Telegram/Messenger/Instagram id itself.
        if (s.ExternalThreadId != null) s.ExternalThreadId = "[redacted]";
        // Free-text notes routinely hold exactly what this erase exists to remove -
        // a phone number, an address, a document number.
        if (s.InternalNotes != null) s.InternalNotes = "[redacted]";
        s.OAuthKey = null;
        s.OAuthInfo = null;
        s.CustomData = null;
        s.ContextData = null;
        s.SessionData = null;
        // Pages, the offering site and the feedback the visitor volunteers.
        s.FeedbackEmail = null;
        s.FeedbackMessage = null;
        s.PageTitle = null;
        s.PageUrl = null;
        s.Referrer = null;
        s.CsatReviewNote = null;
    }

    /// <summary>
    /// The context columns the missed-chat record shares with sessions: custom/context
    /// data, page title/URL, referrer and the OAuth login - leaving those on a row whose
    /// name and email are scrubbed would keep the visitor identifiable.
    /// </summary>
    public static void ScrubMissedContext(SupportMissChat m)
    {
        m.CustomData = null;
        m.ContextData = null;
        m.PageTitle = null;
        m.PageUrl = null;
        m.Referrer = null;
        m.OAuthKey = null;
        m.OAuthInfo = null;
    }

    /// <summary>
    /// Everything export/erase are about to resolve, gathered once so the two cannot
    /// disagree about which rows they mean: the sessions, the visitor ids and their
    /// hashes, the contacts, and every email or identifier the subject carries.
    /// </summary>
    private static PrivacyScope ScopeOf(Subject subject)
    {
        // Distinct first, THEN hash: two sessions on one visitor hash to the same id, and
        // letting the query see the duplicate is harmless but pointless.
        var ids = subject.Sessions.Select(s => s.CustomerId)
            .Where(v => !string.IsNullOrEmpty(v) && v != ErasedVisitorId).Distinct().ToList();
        var emails = new List<string>();
        if (subject.Email != null) emails.Add(subject.Email);
        // Identifiers of every channel kind go into this list, not only email ones, so phone or
        // chat ids also reach the analytics queries. The list is deduplicated ignoring case.
        emails.AddRange(subject.Identities.Select(i => i.Identifier));
        foreach (var s in subject.Sessions)
            if (!string.IsNullOrWhiteSpace(s.Email)) emails.Add(s.Email);

        return new PrivacyScope(
            subject.Sessions.Select(s => s.SessionId).ToList(),
            ids,
            subject.ContactIds,
            ids.Select(AiToolService.HashKey).ToList(),
            emails.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    private async Task<(Subject? Subject, IActionResult? Error)> ResolveSubjectAsync(string? email, string? phone, string? kind, string? identifier, CancellationToken ct)
    {
        // Supplying kind or identifier counts as the single identity choice even if only one of
        // them is given. ParseIdentityQuery then rejects the missing half.
        var given = (string.IsNullOrWhiteSpace(email) ? 0 : 1) + (string.IsNullOrWhiteSpace(phone) ? 0 : 1)
                  + (string.IsNullOrWhiteSpace(kind) && string.IsNullOrWhiteSpace(identifier) ? 0 : 1);
        // A total of 0 means nothing usable was given, and more than 1 means the caller mixed
        // lookups. Each gets its own message.
        if (given != 1)
            return (null, BadRequest(given == 0
                ? (object)new { Error = "email is required (or phone, or kind and identifier)" }
                : new { Error = "Give exactly one of: email, phone, or kind and identifier." }));

        var sessions = new List<SupportSession>();
        string? needleEmail = null;
        List<int> contactIds;
        string label;

        if (!string.IsNullOrWhiteSpace(email))
        {
            // A non-null result is the ready-made 400 response. Null means the needle is valid and
            // trimmed.
            if (NormalizeEmailQuery(email, out var needle) is { } bad) return (null, bad);
            label = needleEmail = needle;
            // Every conversation under this address.
            sessions.AddRange((await _sessions.SearchAsync(DateTime.UtcNow.AddYears(-10), DateTime.UtcNow.AddDays(1), email: needle, ct: ct))
                .Where(s => string.Equals(s.Email, needle, StringComparison.OrdinalIgnoreCase)));
            contactIds = await MatchContactIdsAsync(needle, sessions.Select(s => s.SessionId).ToList(), ct);
        }
        else
        {
            var (identityKind, identifiers, identityError) = ParseIdentityQuery(phone, kind, identifier);
            if (identityError != null) return (null, BadRequest(new { Error = identityError }));
            // For a phone, the label uses the "+" spelling, e.g. "phone:+15550001111". The label
            // names the audit entry, the logs and the export file.
            label = identityKind + ":" + identifiers[0];

            // A phone may span formattings, so every spelling is looked up.
            var ids = new HashSet<int>();
            if (_channels != null)
                foreach (var i in identifiers)
                    if (await _channels.FindIdentityAsync(identityKind, i, ct) is { } found) ids.Add(found.ContactId);
            contactIds = ids.ToList();
        }

        if (_contacts != null)
        {
            // Sessions found through a contact are added only when the email path has not already
            // found them, so no session is exported or scrubbed twice.
            var ids = sessions.Select(s => s.SessionId).ToHashSet();
            foreach (var contactId in contactIds)
                foreach (var s in await _contacts.GetSessionsAsync(contactId, null, MaxSessionsPerContact, ct))
                    if (ids.Add(s.SessionId)) sessions.Add(s);
        }

        // Identities are gathered only for the resolved contacts. A lookup that matched no contact
        // carries none.
        var identities = new List<ContactChannelIdentity>();
        if (_channels != null)
            foreach (var id in contactIds)
                identities.AddRange(await _channels.GetIdentitiesAsync(id, ct));

        return (new Subject(label, needleEmail, sessions, contactIds, identities), null);
    }

    /// <summary>
    /// Splits a caller's kind/identifier into (kind, identifiers, error). Error is
    /// non-null when the pair is malformed; kind is normalised and identifiers is
    /// non-empty otherwise.
    ///
    /// A phone is offered in two spellings - "+15550001111" and "15550001111" - since
    /// one contact can have reached us under either. Looking it up under a single
    /// spelling would let "forget me" miss a contact under the other. Matching stays
    /// exact per identifier.
    /// </summary>
    public static (string Kind, IReadOnlyList<string> Identifiers, string? Error) ParseIdentityQuery(string? phone, string? kind, string? identifier)
    {
        // A phone overrides kind and identifier. ResolveSubjectAsync has already ensured that only
        // one of them was given.
        if (!string.IsNullOrWhiteSpace(phone)) { kind = "phone"; identifier = phone; }
        // The kind is lower-cased before the pattern check, so "API:3" is accepted as "api:3".
        kind = kind?.Trim().ToLowerInvariant() ?? string.Empty;
        identifier = identifier?.Trim() ?? string.Empty;

        if (!IdentityKindPattern.IsMatch(kind))
            return (kind, Array.Empty<string>(), "kind must be one of phone, telegram, messenger, instagram, line, email or api:<inbox id>.");
        // The length limits apply after trimming, so an all-space identifier fails here.
        if (identifier.Length == 0 || identifier.Length > 200)
            return (kind, Array.Empty<string>(), "identifier must be 1 to 200 characters.");

        if (kind != "phone")
            return (kind, new[] { identifier }, null);

        // "+", spaces and punctuation are stripped because phones really do arrive
        // that way ("+1 (555) 000-1111"); anything containing letters is rejected.
        var digits = new string(identifier.Where(char.IsDigit).ToArray());
        // For example, "+1 (555) 000-1111" keeps the 11 digits 15550001111 and yields
        // ["+15550001111", "15550001111"]. "555-CALL" is rejected because it contains letters.
        if (digits.Length is < 5 or > 20 || identifier.Any(char.IsLetter))
            return (kind, Array.Empty<string>(), "phone must be a phone number (5 to 20 digits, optionally with a leading +).");
        return (kind, new[] { "+" + digits, digits }, null);
    }

    private async Task<List<int>> MatchContactIdsAsync(string email, IReadOnlyCollection<int> sessionIds, CancellationToken ct)
    {
        var ids = new HashSet<int>();
        // Without a contact repository the email path resolves to no contacts, and every contact
        // step is skipped.
        if (_contacts == null) return ids.ToList();

        var normalized = ContactRules.NormalizeEmail(email);
        // NormalizeEmail may return null. In that case only the session-linked contacts below are
        // matched.
        if (normalized is not null && await _contacts.GetByEmailAsync(normalized, ct) is { } byEmail)
            ids.Add(byEmail.ContactId);

        // Contacts linked to the matched sessions themselves.
        foreach (var chunk in sessionIds.Chunk(500))
            foreach (var id in await _contacts.GetContactIdsForSessionsAsync(chunk, ct))
                ids.Add(id);

        return ids.ToList();
    }

    /// <summary>
    /// An archive in Create mode allows one open entry at a time. The using declarations dispose
    /// the writer first, which flushes it, then the entry stream, before the next entry is created.
    /// </summary>
    private static void WriteEntry(System.IO.Compression.ZipArchive zip, string name, string content)
    {
        var entry = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
        using var stream = entry.Open();
        // Encoding.UTF8 writes a byte-order mark at the start of each JSON entry.
        using var w = new StreamWriter(stream, Encoding.UTF8);
        w.Write(content);
    }

    private BadRequestObjectResult? NormalizeEmailQuery(string? email, out string needle)
    {
        needle = string.Empty;
        if (string.IsNullOrWhiteSpace(email))
            return BadRequest(new { Error = "email is required" });

        needle = email.Trim();
        // The length is checked after trimming, so surrounding spaces do not count toward the
        // 320-character limit.
        if (needle.Length > MaxEmailQueryLength)
            return BadRequest(new { Error = $"email must be {MaxEmailQueryLength} characters or fewer" });
        return null;
    }

    private static string SafeFileSegment(string value)
    {
        // Any character other than a letter, digit, '-', '.' or '_' becomes '_'. Leading and
        // trailing dots and underscores are then trimmed.
        var cleaned = new string(value.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_').ToArray()).Trim('.', '_');
        // An empty or all-stripped label falls back to "visitor", and anything longer is cut to 80
        // characters.
        if (string.IsNullOrWhiteSpace(cleaned)) return "visitor";
        return cleaned.Length <= 80 ? cleaned : cleaned[..80];
    }

    /// <summary>
    /// Everything export and erase resolve together, so the two cannot disagree about
    /// which rows they mean.
    ///
    /// Sessions are where most of the data lives, but not all of it: identified people
    /// live in the contact layer too, so export/erase walk both paths.
    /// </summary>
    private sealed record Subject(
        string Label,
        string? Email,
        List<SupportSession> Sessions,
        List<int> ContactIds,
        List<ContactChannelIdentity> Identities);
}
