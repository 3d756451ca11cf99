using System.Security.Claims;
using System.Text;
using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;
using SelriTo.Web.Services;
using SelriTo.Web.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The customer list: search, segments, detail, notes, merge, CSV, custom attributes.
///
/// Scoping follows the workspace's visibility rule (REQ 15): a restricted agent sees only the
/// customers they have conversed with, an administrator sees them all. Export, import, attribute
/// management and every change to a record need <c>contacts.manage</c>.
/// </summary>
[ApiController]
[Route("api/v1/contacts")]
[Authorize]
public class ContactsController : ControllerBase
{
    /// <summary>The hard ceiling on a page.</summary>
    private const int MaxPageSize = 100;

    /// <summary>The most rows one export will carry.</summary>
    private const int MaxExportRows = 50000;

    /// <summary>How many segments a workspace may keep.</summary>
    private const int MaxSegments = 100;

    /// <summary>The cap on returned history rows, reported skipped rows and search text length.</summary>
    private const int MaxHistory = 200;

    private readonly IContactRepository _contacts;
    private readonly ContactService _service;
    private readonly ISessionRepository _sessions;
    private readonly ConversationService _conversations;
    private readonly IConversationRepository _conversationData;
    private readonly ISettingsRepository _settings;
    private readonly AuditLogService _audit;

    // Channel identities, companies and the activity timeline are not load-bearing for the
    // Contacts page itself, so they are optional: a test can build this controller without
    // them, and the page degrades to what it can show rather than failing.
    private readonly IChannelRepository? _channels;
    private readonly ICompanyRepository? _companies;
    private readonly CompanyService? _companyService;
    private readonly IActivityTimelineRepository? _timeline;

    public ContactsController(
        IContactRepository contacts,
        ContactService service,
        ISessionRepository sessions,
        ConversationService conversations,
        IConversationRepository conversationData,
        ISettingsRepository settings,
        AuditLogService audit,
        IChannelRepository? channels = null,
        ICompanyRepository? companies = null,
        CompanyService? companyService = null,
        IActivityTimelineRepository? timeline = null)
    {
        _contacts = contacts;
        _service = service;
        _sessions = sessions;
        _conversations = conversations;
        _conversationData = conversationData;
        _settings = settings;
        _audit = audit;
        _channels = channels;
        _companies = companies;
        _companyService = companyService;
        _timeline = timeline;
    }

    // ---------------------------------------------------------------- list

    /// <summary>
    /// Search and page the contacts. <paramref name="segmentId"/> and <paramref name="filter"/> are
    /// alternatives: a saved segment by id, or a JSON filter typed ad hoc. Sent together, the
    /// request is ambiguous and rejected rather than one silently winning.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? q, [FromQuery] int? segmentId, [FromQuery] string? filter,
        [FromQuery] string? sort, [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25, CancellationToken ct = default,
        [FromQuery] int? companyId = null)
    {
        var (query, failure) = await BuildQueryAsync(q, segmentId, filter, sort, companyId, ct);
        if (failure != null)
            return failure;

        // An out-of-range page is clamped, not rejected. For example, page=0 becomes 1 and
        // pageSize=500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, MaxPageSize);
        // Skip is derived from the clamped values. For example, page 3 at 25 per page gives Skip
        // 50 and Take 25.
        var result = await _contacts.QueryAsync(query with { Skip = (page - 1) * pageSize, Take = pageSize }, ct);

        // Names are read by id rather than joined: contact storage is a separate database, so a
        // join across the two would fail (REQ 302).
        var companyNames = _companies is null
            ? new Dictionary<int, string>()
            : await _companies.GetNamesAsync(result.Items
                .Where(r => r.Contact.CompanyId.HasValue)
                .Select(r => r.Contact.CompanyId!.Value).ToList(), ct);

        // The page and pageSize echoed back are the clamped values, so the client can see what was
        // actually applied.
        return Ok(new
        {
            items = result.Items.Select(r => new
            {
                contactId = r.Contact.ContactId,
                name = r.Contact.Name,
                email = r.Contact.Email,
                phone = r.Contact.Phone,
                company = r.Contact.Company,
                companyId = r.Contact.CompanyId,
                companyName = r.Contact.CompanyId is { } companyId
                    && companyNames.TryGetValue(companyId, out var companyName) ? companyName : null,
                location = r.Contact.Location,
                country = r.Contact.Country,
                labels = SessionTags.Split(r.Contact.Labels),
                createdAt = r.Contact.CreatedAt,
                lastSeenAt = r.Contact.LastSeenAt,
                conversationCount = r.ConversationCount
            }),
            total = result.Total,
            page,
            pageSize
        });
    }

    /// <summary>
    /// Turns the request's filtering choices into a validated <see cref="ContactQuery"/>, or an
    /// <c>IActionResult</c> describing why the choices cannot be combined, named, or resolved.
    /// Both the list and the export use this, so a link the grid is showing downloads exactly the
    /// rows it is showing.
    /// </summary>
    private async Task<(ContactQuery? Query, IActionResult? Failure)> BuildQueryAsync(
        string? q, int? segmentId, string? filterJson, string? sort, int? companyId, CancellationToken ct)
    {
        // This is checked before anything is read, so an ambiguous request never costs a segment
        // lookup.
        if (segmentId.HasValue && !string.IsNullOrWhiteSpace(filterJson))
            return (null, BadRequest(new { error = "Use segmentId or filter, not both." }));

        // MaxHistory (200) also caps the search text, so a 201-character q is refused here.
        if (q?.Length > MaxHistory)
            return (null, BadRequest(new { error = $"Search text must be {MaxHistory} characters or fewer." }));

        // Sort names are compared lower-cased and trimmed, so " Name " and "name" are the same
        // choice.
        var requestedSort = sort?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(requestedSort) && !ContactQuery.Sorts.Contains(requestedSort))
            return (null, BadRequest(new { error = $"sort must be one of: {string.Join(", ", ContactQuery.Sorts)}." }));

        ContactFilter filter;
        // The saved segment's filter is read from storage, and the request's filter string is not
        // consulted on this path.
        if (segmentId.HasValue)
        {
            var segment = await _contacts.GetSegmentAsync(segmentId.Value, ct);
            if (segment is null)
                return (null, NotFound(new { error = "No such segment." }));
            ContactFilter.TryParse(segment.FilterJson, out filter);
        }
        else
        {
            var parseError = ContactFilter.TryParse(filterJson, out filter);
            if (parseError != null)
                return (null, BadRequest(new { error = parseError }));
        }

        // Typed search text replaces any text the saved segment carried. Blank text leaves the
        // segment's own text in place.
        if (!string.IsNullOrWhiteSpace(q))
            filter.Q = q;

        var definitions = await _service.GetDefinitionsAsync(ct);
        // Resolve takes the current UTC time, so relative date conditions are evaluated at request
        // time rather than when the segment was saved.
        var resolveError = filter.Resolve(definitions, DateTime.UtcNow, out var resolveFilter);
        if (resolveError != null)
            return (null, BadRequest(new { error = resolveError }));

        // Zero is a valid filter value meaning "contacts without a company", so only negative ids
        // are refused.
        if (companyId.HasValue && companyId.Value < 0)
            return (null, BadRequest(new { error = "companyId must be a company id, or 0 for contacts without a company." }));
        if (companyId.HasValue)
            resolveFilter = resolveFilter with { CompanyId = companyId };

        // The role decides the scope here, so a caller cannot widen it by editing the query string.
        var (scope, scopeAgent) = ContactService.ScopeFor(User);
        // Sort stays null when none was asked for, which leaves the repository's default order.
        return (resolveFilter with { Scope = scope, ScopeAgent = scopeAgent, Sort = requestedSort }, null);
    }

    /// <summary>One contact with its attribute values and recent conversations.</summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken ct)
    {
        var contact = await _contacts.GetAsync(id, ct);
        // A missing contact answers 404 before the visibility check runs.
        if (contact is null)
            return NotFound();
        if (!await _service.CanViewAsync(User, id, ct))
            return Forbid();

        return Ok(await DetailAsync(contact, ct));
    }

    /// <summary>
    /// The customer attached to a conversation — the detail pane uses this so the display match
    /// a workspace already knows about becomes a real contact link. Creates or links the contact
    /// on demand for sessions that existed before the feature.
    /// </summary>
    [HttpGet("by-session/{sessionId:int}")]
    public async Task<IActionResult> BySession(int sessionId, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(sessionId, ct);
        if (session is null)
            return NotFound();

        // Decided by the conversation itself, the same way its pane and transcript are (REQ 5).
        var access = await _conversations.GetAccessAsync(User, session, ct);
        // Only None is refused. Any other access level may read the linked customer.
        if (access == ConversationAccess.None)
            return Forbid();

        // A stored link is used as is. Otherwise the session is linked now, and a null result
        // means no contact could be found or made for it.
        var contactId = session.ContactId ?? await _service.LinkSessionAsync(sessionId, ct);
        if (contactId is null)
            return NotFound();

        var contact = await _contacts.GetAsync(contactId.Value, ct);
        if (contact is null)
            return NotFound();

        return Ok(await DetailAsync(contact, ct));
    }

    /// <summary>
    /// Corrects a contact's own details (REQ 792). Only the fields the request actually carries are
    /// written, so a client that sends only some of them cannot wipe out the rest.
    /// </summary>
    [HttpPut("{id:int}")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> Update(int id, [FromBody] ContactUpdateRequest request, CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { error = "Request body is required." });

        var contact = await _contacts.GetAsync(id, ct);
        if (contact is null)
            return NotFound();
        // Erased contacts are read-only. The same rule guards the company link and merge.
        if (contact.ErasedAt is not null)
            return BadRequest(new { error = "This contact was erased and cannot be edited." });

        var changed = new List<string>();

        // A null Name means "leave it alone". An empty or blank name is refused, because a contact
        // always keeps a name.
        if (request.Name is not null)
        {
            // Clean caps the value at 100 characters, so the length check below runs against the
            // raw trimmed text.
            var name = ContactRules.Clean(request.Name, 100);
            if (name is null)
                return BadRequest(new { error = "Name cannot be empty." });
            if (request.Name.Trim().Length > 100)
                return BadRequest(new { error = "Name must be 100 characters or fewer." });
            if (name != contact.Name) { contact.Name = name; changed.Add("name"); }
        }

        if (request.Email is not null)
        {
            string? normalized = null;
            // An empty or blank email clears the address. normalized stays null, and the duplicate
            // check is skipped.
            if (request.Email.Trim().Length > 0)
            {
                normalized = ContactRules.NormalizeEmail(request.Email);
                if (normalized is null)
                    return BadRequest(new { error = "That is not a valid email address." });

                // Two contacts with one email would let one person fork into two records again, so
                // point at the existing one and let the agent merge deliberately.
                if (normalized != contact.EmailNormalized)
                {
                    var owner = await _contacts.GetByEmailAsync(normalized, ct);
                    if (owner is not null && owner.ContactId != id)
                        return Conflict(new { error = $"Contact #{owner.ContactId} ({owner.Name}) already has this email. Merge the two contacts instead.", contactId = owner.ContactId });
                }
            }
            if (normalized != contact.EmailNormalized || (normalized != null && request.Email.Trim() != contact.Email))
            {
                contact.Email = normalized == null ? null : ContactRules.Clean(request.Email, 254);
                contact.EmailNormalized = normalized;
                changed.Add("email");
            }
        }

        // The chain stops at the first error, and the request then fails before anything is saved,
        // so no field is written.
        var badText = SetOptional(request.Phone, 40, "Phone", v => contact.Phone, v => contact.Phone = v, changed, "phone")
                      ?? SetOptional(request.Company, 120, "Company", v => contact.Company, v => contact.Company = v, changed, "company")
                      ?? SetOptional(request.Location, 120, "Location", v => contact.Location, v => contact.Location = v, changed, "location")
                      ?? SetOptional(request.Country, 60, "Country", v => contact.Country, v => contact.Country = v, changed, "country");
        if (badText != null)
            return BadRequest(new { error = badText });

        // All attribute values are validated before any write, so one unknown key or bad value
        // rejects the whole request.
        var attributeValues = new Dictionary<string, (string Value, double? Number)>();
        if (request.Attributes is { Count: > 0 })
        {
            var definitions = await _service.GetDefinitionsAsync(ct);
            foreach (var (rawKey, rawValue) in request.Attributes)
            {
                // Keys are matched after normalization, so any spelling NormalizeKey accepts finds
                // the definition.
                var definition = ContactAttributes.NormalizeKey(rawKey) is { } key
                    ? definitions.FirstOrDefault(d => d.Key == key)
                    : null;
                if (definition is null)
                    return BadRequest(new { error = $"No contact attribute is called '{rawKey}'." });

                var error = ContactAttributes.TryNormalizeValue(definition, rawValue, out var value, out var number);
                if (error != null)
                    return BadRequest(new { error });
                // Two raw keys that normalize to the same key leave only the later value.
                attributeValues[definition.Key] = (value, number);
            }
        }

        // Only field edits touch UpdatedAt and the contact row. Attribute keys join the change
        // list afterwards, so an attribute-only edit leaves UpdatedAt as it was.
        if (changed.Count > 0)
        {
            contact.UpdatedAt = DateTime.UtcNow;
            await _contacts.UpdateAsync(contact, ct);
        }
        if (attributeValues.Count > 0)
            await _contacts.SetAttributesAsync(id, attributeValues, ct);
        if (attributeValues.Count > 0)
            changed.AddRange(attributeValues.Keys.Select(k => "attr:" + k));

        // Nothing is audited when nothing changed, so a no-op save leaves no trail.
        if (changed.Count > 0)
        {
            await _audit.RecordAsync(HttpContext, "contact.update", id.ToString(), string.Join(",", changed), ct);
        }

        // The contact is re-read so the response shows stored values, including attributes just
        // written.
        var refreshed = await _contacts.GetAsync(id, ct);
        return Ok(await DetailAsync(refreshed!, ct));
    }

    /// <summary>
    /// Adds or removes a conversation label on the customer's record (REQ 278), so the primary
    /// grouping constraint spans every conversation with them instead of being settable one at a
    /// time. Reuses the workspace's label vocabulary rather than minting a second one — a label
    /// everyone can read off a conversation should mean the same thing on the customer's record.
    /// </summary>
    [HttpPost("{id:int}/labels")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> ChangeLabel(int id, [FromBody] LabelRequest request, CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { error = "Request body is required." });

        // A missing op means add, and it is compared case-insensitively.
        var op = (request.Op ?? "add").Trim().ToLowerInvariant();
        if (op != "add" && op != "remove")
            return BadRequest(new { error = "op must be add or remove." });

        var contact = await _contacts.GetAsync(id, ct);
        if (contact is null)
            return NotFound();

        var wanted = request.Label?.Trim();
        // The label is matched case-insensitively, but the label's own spelling is what gets
        // stored.
        var label = string.IsNullOrEmpty(wanted)
            ? null
            : (await _conversationData.GetLabelsAsync(ct))
                .FirstOrDefault(l => string.Equals(l.Name, wanted, StringComparison.OrdinalIgnoreCase));
        if (label is null)
            return BadRequest(new { error = "No label has that name." });

        var tags = SessionTags.Apply(contact.Labels, op, label.Name);
        // The stored label list is a single string capped at 255 characters, and an add that would
        // overflow is refused.
        if (tags?.Length > 255)
            return BadRequest(new { error = "This contact already carries as many labels as fit." });

        // Adding a label already present or removing an absent one changes nothing, so there is no
        // write and no audit.
        if (!string.Equals(tags, contact.Labels, StringComparison.Ordinal))
        {
            contact.Labels = tags;
            contact.UpdatedAt = DateTime.UtcNow;
            await _contacts.UpdateAsync(contact, ct);
            await _audit.RecordAsync(HttpContext, "contact.label", id.ToString(), $"{op} {label.Name}", ct);
        }

        return Ok(new { contactId = id, labels = SessionTags.Split(contact.Labels) });
    }

    /// <summary>
    /// The customer's conversation history (REQ 15), up to <c>MaxHistory</c> sessions.
    /// </summary>
    [HttpGet("{id:int}/conversations")]
    public async Task<IActionResult> Conversations(int id, CancellationToken ct)
    {
        var contact = await _contacts.GetAsync(id, ct);
        if (contact is null)
            return NotFound();
        if (!await _service.CanViewAsync(User, id, ct))
            return Forbid();

        var (scope, scopeAgent) = ContactService.ScopeFor(User);
        // A restricted agent sees only sessions tied to themselves. Everyone else gets all of the
        // contact's sessions, up to MaxHistory (200).
        var sessions = await _contacts.GetSessionsAsync(
            id, scope == ContactScope.Assigned ? scopeAgent : null, MaxHistory, ct);

        // Effective state, not the raw columns, so the assignee filter and the assignee row
        // agree on every session (REQ 779) — including sessions still running the defaults.
        return Ok(sessions.Select(s => new
        {
            sessionId = s.SessionId,
            beginTime = s.BeginTime,
            activeTime = s.ActiveTime,
            agentUserId = s.AgentUserId,
            displayName = s.DisplayName,
            email = s.Email,
            question = s.Question,
            tags = s.Tags,
            status = ConversationState.EffectiveStatus(s),
            priority = ConversationState.EffectivePriority(s),
            assignee = ConversationState.EffectiveAssignee(s)
        }));
    }

    /// <summary>
    /// The customer's activity timeline (REQ 317) — conversations, messages, comments and,
    /// for people who may edit contacts, changes — one page and one cursor in.
    /// A contact's ownership rule is REQ 15; a message line draws only on messages they may
    /// see, so "follow a number across every conversation" never becomes a way around it
    /// (REQ 56). The whole set is never in hand — the cursor pages it.
    /// </summary>
    [HttpGet("{id:int}/timeline")]
    public async Task<IActionResult> Timeline(
        int id, [FromQuery] string? before, [FromQuery] string? type, [FromQuery] int? take,
        CancellationToken ct)
    {
        // Without a timeline repository the route behaves as absent, not as a server error.
        if (_timeline is null)
            return NotFound();

        var contact = await _contacts.GetAsync(id, ct);
        if (contact is null)
            return NotFound();
        if (!await _service.CanViewAsync(User, id, ct))
            return Forbid();

        // Parsed before anything else touches the repository: a bad cursor is the client's
        // bug, not the server's — it must not surface as a 500 (REQ 317).
        var cursorError = ActivityTimeline.ParseCursor(before, out var cursor);
        if (cursorError != null)
            return BadRequest(new { error = cursorError });
        // Types are validated here too, so an unknown type name is a 400.
        var typeError = ActivityTimeline.ParseTypes(type, out var kinds);
        if (typeError != null)
            return BadRequest(new { error = typeError });

        var (scope, scopeAgent) = ContactService.ScopeFor(User);
        var page = await _timeline.GetAsync(new TimelineQuery
        {
            ContactId = id,
            // A name that matches nobody is the way to say "nobody" at the repository, which
            // treats a null scope as no narrowing at all.
            Participant = scope == ContactScope.Assigned ? scopeAgent ?? "\0" : null,
            Before = cursor,
            Take = ActivityTimeline.ClampTake(take),
            Kinds = kinds,
            IncludeChanges = Permissions.Can(User, "contacts.manage")
        }, ct);

        return Ok(TimelineView.Page(page));
    }

    // ------------------------------------------------------- company (REQ 302)

    /// <summary>
    /// What to suggest for a contact with no company — their email's business domain, resolved
    /// to an existing company if there is one (REQ 302). 204 when there is nothing sensible to
    /// suggest, which the UI renders as its empty state rather than a failure (REQ 325).
    /// </summary>
    [HttpGet("{id:int}/company-suggestion")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> CompanySuggestion(int id, CancellationToken ct)
    {
        // Without the company service the route is reported as absent.
        if (_companyService is null)
            return NotFound();

        var contact = await _contacts.GetAsync(id, ct);
        if (contact is null)
            return NotFound();

        var suggestion = await _companyService.SuggestAsync(contact, ct);
        // An empty 204 means there is nothing to suggest, which is not an error.
        return suggestion is null ? NoContent() : Ok(suggestion);
    }

    /// <summary>
    /// Links a contact to a company, or clears the link (REQ 302). Three shapes:
    /// <list type="bullet">
    /// <item><c>{ "companyId": 4 }</c> — link to a company already chosen from the search result;</item>
    /// <item><c>{ "companyId": null }</c> — clear the link;</item>
    /// <item><c>{ "fromEmailDomain": true }</c> — the suggestion one-click path: create the company
    ///   from the email's domain, or reuse it if it already exists on someone else's record, and
    ///   link to it — all in one step, so the agent never meets an intermediate draft.</item>
    /// </list>
    /// </summary>
    [HttpPut("{id:int}/company")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> SetCompany(int id, [FromBody] CompanyLinkRequest request, CancellationToken ct)
    {
        if (_companies is null || _companyService is null)
            return NotFound();
        if (request == null)
            return BadRequest(new { error = "Request body is required." });

        var contact = await _contacts.GetAsync(id, ct);
        if (contact is null)
            return NotFound();
        if (contact.ErasedAt is not null)
            return BadRequest(new { error = "This contact was erased and cannot be edited." });

        // An explicit CompanyId takes precedence, and FromEmailDomain is ignored when one is
        // given.
        int? target = request.CompanyId;
        var createdCompany = false;

        // A null CompanyId with FromEmailDomain false leaves target null, which clears the link.
        if (target is { } companyId)
        {
            var company = await _companies.GetAsync(companyId, ct);
            if (company is null)
                return NotFound(new { error = "No such company." });
        }
        else if (request.FromEmailDomain)
        {
            var suggestion = await _companyService.SuggestAsync(contact, ct);
            if (suggestion is null)
                return BadRequest(new { error = "This contact's email names no company (none, or a free email provider)." });

            // A company that already owns the domain is reused, so a second contact from that
            // domain never creates a duplicate company.
            if (suggestion.CompanyId is { } existingId)
            {
                target = existingId;
            }
            else
            {
                var now = DateTime.UtcNow;
                var created = await _companies.CreateAsync(new Company
                {
                    Name = suggestion.Name,
                    CreatedAt = now,
                    UpdatedAt = now
                }, [suggestion.Domain], ct);
                target = created.CompanyId;
                // createdCompany tells the client that a company record was created as a side
                // effect of this link.
                createdCompany = true;

                await _audit.RecordAsync(HttpContext, "company.create", target.Value.ToString(),
                    $"name={suggestion.Name},domains={suggestion.Domain},fromContact={id}", ct);
            }
        }

        // Linking to the current company is a no-op, with no write and no audit.
        if (contact.CompanyId != target)
        {
            await _companies.SetContactsCompanyAsync([id], target, ct);
            // The "from" value is read from the contact as loaded, before the link changed.
            await _audit.RecordAsync(HttpContext, "contact.company", id.ToString(),
                $"from={contact.CompanyId?.ToString() ?? "none"},to={target?.ToString() ?? "none"}", ct);
        }

        var refreshed = (await _contacts.GetAsync(id, ct))!;
        return Ok(new
        {
            contact = await DetailAsync(refreshed, ct),
            createdCompany
        });
    }

    // ---------------------------------------------------------------- notes

    /// <summary>
    /// Every note on the record. The rule is REQ 15's — a customer's page is theirs to read if it
    /// is theirs to see.
    /// </summary>
    [HttpGet("{id:int}/notes")]
    public async Task<IActionResult> GetNotes(int id, CancellationToken ct)
    {
        var contact = await _contacts.GetAsync(id, ct);
        if (contact is null)
            return NotFound();
        if (!await _service.CanViewAsync(User, id, ct))
            return Forbid();

        // A caller with no name identifier gets null here, so no note is marked deletable for
        // them.
        var me = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var notes = await _contacts.GetNotesAsync(id, ct);
        return Ok(notes.Select(n => NoteDto(n, me)));
    }

    /// <summary>Adds a note to the contact's record. Any agent who may see the contact may add one.</summary>
    [HttpPost("{id:int}/notes")]
    public async Task<IActionResult> AddNote(int id, [FromBody] NoteRequest request, CancellationToken ct)
    {
        // The body is checked before the contact lookup, so a bad body is a 400 even for an
        // unknown contact.
        var body = ConversationMentions.NormalizeBody(request?.Body);
        if (body is null)
            return BadRequest(new { error = "Note must be 1 to 4000 characters." });

        var contact = await _contacts.GetAsync(id, ct);
        if (contact is null)
            return NotFound();
        if (!await _service.CanViewAsync(User, id, ct))
            return Forbid();

        var me = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;
        var name = User.FindFirstValue(ClaimTypes.Name) ?? me;
        var note = await _contacts.AddNoteAsync(new ContactNote
        {
            ContactId = id,
            AuthorId = me,
            AuthorName = name.Length <= 50 ? name : name[..50],
            Body = body,
            CreatedAt = DateTime.UtcNow
        }, ct);
        await _audit.RecordAsync(HttpContext, "contact.note", id.ToString(), $"note={note.NoteId}", ct);
        return Ok(NoteDto(note, me));
    }

    /// <summary>
    /// Deletes a note. Its author may; an administrator may (REQ 312). Nobody else — a record's
    /// note is history, and someone clearing theirs must not be able to clear another agent's.
    /// </summary>
    [HttpDelete("{id:int}/notes/{noteId:int}")]
    public async Task<IActionResult> DeleteNote(int id, int noteId, CancellationToken ct)
    {
        var note = await _contacts.GetNoteAsync(noteId, ct);
        // A note reached through another contact's route answers 404, as if it did not exist.
        if (note is null || note.ContactId != id)
            return NotFound();

        var me = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Author ids are compared case-insensitively. The Admin role may delete any note.
        if (!User.IsInRole("Admin")
            && !string.Equals(note.AuthorId, me, StringComparison.OrdinalIgnoreCase))
            return Forbid();

        await _contacts.DeleteNoteAsync(noteId, ct);
        await _audit.RecordAsync(HttpContext, "contact.note.delete", id.ToString(), $"note={noteId}", ct);
        return Ok(new { success = true });
    }

    /// <summary>Shapes a note for the wire, marking the ones the requesting agent may delete.</summary>
    private static object NoteDto(ContactNote n, string? me) => new
    {
        noteId = n.NoteId,
        contactId = n.ContactId,
        authorId = n.AuthorId,
        authorName = n.AuthorName,
        body = n.Body,
        createdAt = n.CreatedAt,
        canDelete = string.Equals(n.AuthorId, me, StringComparison.OrdinalIgnoreCase)
    };

    // ---------------------------------------------- merge, attributes, segments

    /// <summary>
    /// Merges a duplicate contact into another (REQ 15, 311). The conversations, notes and
    /// attribute values move to the survivor.
    /// </summary>
    [HttpPost("merge")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> Merge([FromBody] MergeRequest request, CancellationToken ct)
    {
        if (request == null)
            return BadRequest(new { error = "Request body is required." });
        // A contact cannot be merged into itself.
        if (request.SurvivorId == request.MergedId)
            return BadRequest(new { error = "Pick two different contacts." });

        var survivor = await _contacts.GetAsync(request.SurvivorId, ct);
        var merged = await _contacts.GetAsync(request.MergedId, ct);
        if (survivor is null || merged is null)
            return NotFound(new { error = "Both contacts must exist." });
        if (survivor.ErasedAt is not null || merged.ErasedAt is not null)
            return BadRequest(new { error = "An erased contact cannot be merged." });

        // The survivor's own value wins wherever it has one; the merged record only fills gaps.
        if (ContactRules.IsPlaceholderName(survivor.Name) && !ContactRules.IsPlaceholderName(merged.Name))
            survivor.Name = merged.Name;
        // Email and its normalized form move as a pair, so they never describe different
        // addresses.
        if (survivor.EmailNormalized is null && merged.EmailNormalized is not null)
        {
            survivor.Email = merged.Email;
            survivor.EmailNormalized = merged.EmailNormalized;
        }
        survivor.Phone ??= merged.Phone;
        survivor.Company ??= merged.Company;
        survivor.CompanyId ??= merged.CompanyId;
        survivor.Location ??= merged.Location;
        survivor.Country ??= merged.Country;
        // Labels are added one at a time, so a label that would push the list past 255 characters
        // is dropped while the rest still merge.
        foreach (var label in SessionTags.Split(merged.Labels))
        {
            var combined = SessionTags.Apply(survivor.Labels, "add", label);
            if (combined is null || combined.Length <= 255)
                survivor.Labels = combined;
        }
        // The survivor keeps the earlier creation time and the later last-seen time. A null
        // last-seen on the survivor compares as DateTime.MinValue.
        if (merged.CreatedAt < survivor.CreatedAt)
            survivor.CreatedAt = merged.CreatedAt;
        if (merged.LastSeenAt > (survivor.LastSeenAt ?? DateTime.MinValue))
            survivor.LastSeenAt = merged.LastSeenAt;
        survivor.UpdatedAt = DateTime.UtcNow;

        // MergeAsync reports how many conversations, notes and attribute values moved, and those
        // counts go to both the audit and the response.
        var (conversations, notes, attributes) = await _contacts.MergeAsync(survivor, merged.ContactId, ct);
        await _audit.RecordAsync(HttpContext, "contact.merge", survivor.ContactId.ToString(),
            $"merged={merged.ContactId},conversations={conversations},notes={notes},attributes={attributes}", ct);

        var refreshed = (await _contacts.GetAsync(survivor.ContactId, ct))!;
        return Ok(new
        {
            contact = await DetailAsync(refreshed, ct),
            conversations,
            notes,
            attributes
        });
    }

    /// <summary>
    /// Exports the filtered, sorted list as RFC 4180 CSV (UTF-8, byte-order mark, CRLF rows) — the
    /// same rows the grid is showing, up to the export ceiling (REQ 312). Takes the list's own
    /// query parameters, so a link download matches the grid exactly.
    /// </summary>
    [HttpGet("export")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> Export(
        [FromQuery] string? q, [FromQuery] int? segmentId, [FromQuery] string? filter,
        CancellationToken ct, [FromQuery] int? companyId = null)
    {
        // Sort is passed as null, so the export uses the default order whatever the grid is sorted
        // by.
        var (query, failure) = await BuildQueryAsync(q, segmentId, filter, null, companyId, ct);
        if (failure != null)
            return failure;

        // At most MaxExportRows (50,000) rows are exported, and anything beyond is not included.
        var contacts = await _contacts.QueryAllAsync(query, MaxExportRows, ct);
        var defs = await _service.GetDefinitionsAsync(ct);

        var sb = new StringBuilder();
        sb.Append("ContactId,Name,Email,Phone,Company,Location,Country,Labels,CreatedAt,LastSeenAt");
        // One column per attribute definition follows the fixed columns, in definition order.
        foreach (var d in defs)
            sb.Append(',').Append(Csv.Escape(d.Key));
        sb.Append("\r\n");

        // Attribute values are fetched 500 contacts at a time. A full export of 50,000 rows makes
        // 100 lookups.
        foreach (var chunk in contacts.Chunk(500))
        {
            var values = await _contacts.GetAttributesAsync(chunk.Select(c => c.ContactId).ToList(), ct);
            foreach (var c in chunk)
            {
                sb.Append(c.ContactId).Append(',')
                    .Append(Csv.Escape(c.Name)).Append(',')
                    .Append(Csv.Escape(c.Email)).Append(',')
                    .Append(Csv.Escape(c.Phone)).Append(',')
                    .Append(Csv.Escape(c.Company)).Append(',')
                    .Append(Csv.Escape(c.Location)).Append(',')
                    .Append(Csv.Escape(c.Country)).Append(',')
                    .Append(Csv.Escape(c.Labels)).Append(',')
                    .Append(Csv.Escape(c.CreatedAt.ToString("u"))).Append(',')
                    .Append(Csv.Escape(c.LastSeenAt?.ToString("u")));
                // A contact with no stored values leaves row null, and each attribute cell is
                // written empty.
                values.TryGetValue(c.ContactId, out var row);
                foreach (var d in defs)
                    sb.Append(',').Append(Csv.Escape(row != null && row.TryGetValue(d.Key, out var v) ? v : null));
                sb.Append("\r\n");
            }
        }

        // The audit records the row count actually written and the segment when one was used.
        await _audit.RecordAsync(HttpContext, "contact.export", "contacts",
            $"rows={contacts.Count}{(segmentId is { } s ? $",segment={s}" : "")}", ct);

        // A client that caches an export serves yesterday's privileged data as though it were
        // fresh, and an intermediary has no reason to cache this route at all.
        Response.Headers.CacheControl = "no-store, no-cache, max-age=0";
        Response.Headers.Pragma = "no-cache";
        Response.Headers.Expires = "0";
        Response.Headers.XContentTypeOptions = "nosniff";

        // The UTF-8 byte-order mark is prepended so spreadsheet programs read the file as UTF-8.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        // The file name carries the UTC time of the export down to the second.
        return File(bytes, "text/csv; charset=utf-8", $"selrito-contacts-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv");
    }

    /// <summary>
    /// Imports contacts from a CSV in the export's own columns (REQ 311) — email is the matching
    /// key, existing contacts are updated and new ones created, and one bad row never blocks the
    /// rest. The file comes as multipart form data, so both limits are set explicitly.
    /// </summary>
    [HttpPost("import")]
    [Authorize(Policy = "perm:contacts.manage")]
    [RequestSizeLimit(2 * 1024 * 1024 + 64 * 1024)]
    [RequestFormLimits(MultipartBodyLengthLimit = 2 * 1024 * 1024 + 64 * 1024)]
    public async Task<IActionResult> Import(IFormFile file, CancellationToken ct)
    {
        // A missing or zero-length upload is refused before anything is read.
        if (file == null || file.Length == 0)
            return BadRequest(new { error = "Attach a CSV file as 'file'." });
        // The request limits allow 64 KB above 2 MB for multipart framing. This check holds the
        // file itself to 2 MB.
        if (file.Length > 2 * 1024 * 1024)
            return BadRequest(new { error = "The file must be 2 MB or smaller." });

        string text;
        // A byte-order mark, if present, picks the encoding. Otherwise the text is read as UTF-8.
        using (var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            text = await reader.ReadToEndAsync(ct);
        // A binary file read as text turns into control characters; refusing them keeps a mistake
        // from looking like an import with every row broken.
        if (text.Contains('\0'))
            return BadRequest(new { error = "That does not look like a text CSV file." });

        var defs = await _service.GetDefinitionsAsync(ct);
        var labelNames = (await _conversationData.GetLabelsAsync(ct)).Select(l => l.Name).ToList();
        var parsed = ContactCsv.Parse(text, defs, labelNames);
        if (parsed.Error != null)
            return BadRequest(new { error = parsed.Error });

        var created = 0;
        var updated = 0;
        // Rows the parser already refused start the skipped list, and rows that fail to save are
        // added after them.
        var skipped = parsed.Skipped.ToList();
        var now = DateTime.UtcNow;

        foreach (var row in parsed.Rows)
        {
            try
            {
                // A row without an email always creates a new contact, because email is the only
                // matching key.
                var existing = row.EmailNormalized is null
                    ? null
                    : await _contacts.GetByEmailAsync(row.EmailNormalized, ct);

                Contact contact;
                if (existing is null)
                {
                    contact = await _contacts.CreateAsync(new Contact
                    {
                        Name = row.Name ?? ContactRules.NameFor(null, row.EmailNormalized),
                        Email = row.Email,
                        EmailNormalized = row.EmailNormalized,
                        Phone = row.Phone,
                        Company = row.Company,
                        Location = row.Location,
                        Country = row.Country,
                        // "" means remove, and removing something from a brand-new contact is nothing.
                        Labels = row.Labels.Count == 0 ? null : string.Join(",", row.Labels),
                        CreatedAt = now,
                        UpdatedAt = now
                    }, ct);
                    created++;
                }
                else
                {
                    contact = existing;
                    if (row.Name != null) contact.Name = row.Name;
                    // An empty cell keeps the existing value, so an import can fill or overwrite
                    // fields but never clear them.
                    contact.Phone = row.Phone ?? contact.Phone;
                    contact.Company = row.Company ?? contact.Company;
                    contact.Location = row.Location ?? contact.Location;
                    contact.Country = row.Country ?? contact.Country;
                    // Labels accumulate (REQ 278): an import can add a segment's label, but it must
                    // never strip the ones a person still files the contact under. Changing them is
                    // the contacts.manage endpoint's job, where the actor is known.
                    foreach (var label in row.Labels)
                    {
                        // A label that would push the stored list past 255 characters is dropped,
                        // and the remaining labels are still added.
                        var combined = SessionTags.Apply(contact.Labels, "add", label);
                        if (combined is null || combined.Length <= 255)
                            contact.Labels = combined;
                    }
                    // A matched contact is always saved and counted as updated, even when no field
                    // differs.
                    contact.UpdatedAt = now;
                    await _contacts.UpdateAsync(contact, ct);
                    updated++;
                }

                // Attributes are written after the contact exists, so a new row already has its
                // ContactId.
                if (row.Attributes.Count > 0)
                    await _contacts.SetAttributesAsync(contact.ContactId,
                        row.Attributes.ToDictionary(kv => kv.Key, kv => (kv.Value.Item1, (double?)kv.Value.Item2)), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One row that will not save must not abandon the rest, and must not carry a
                // provider's error text onto a page an administrator may read (REQ 311).
                skipped.Add(new ContactCsv.RowError(row.Line, "Could not be saved."));
            }
        }

        await _audit.RecordAsync(HttpContext, "contact.import", "contacts",
            $"created={created},updated={updated},skipped={skipped.Count}", ct);
        return Ok(new
        {
            created,
            updated,
            skipped = skipped.Count,
            skippedRows = skipped.OrderBy(s => s.Line).Take(MaxHistory).Select(s => new { line = s.Line, reason = s.Reason }),
            ignoredColumns = parsed.IgnoredColumns
        });
    }

    /// <summary>The custom-attribute definitions, for the Attributes settings page.</summary>
    [HttpGet("attributes")]
    public async Task<IActionResult> GetAttributes(CancellationToken ct)
        => Ok(await _service.GetDefinitionsAsync(ct));

    /// <summary>
    /// Replaces the whole definition set; values already stored under a removed or repurposed key
    /// are simply ignored on screen rather than deleted (REQ 15).
    /// </summary>
    [HttpPut("attributes")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> SaveAttributes([FromBody] AttributesRequest request, CancellationToken ct)
    {
        // A null list is refused. An empty list is passed on to Validate.
        if (request?.Attributes == null)
            return BadRequest(new { error = "attributes is required." });

        var error = ContactAttributes.Validate(request.Attributes, out var cleaned);
        if (error != null)
            return BadRequest(new { error });

        // The whole definition set is stored as one setting, replacing the previous one.
        await _settings.SaveSettingAsync("Contacts.AttributeDefinitions",
            ContactAttributes.Serialize(cleaned), ct);
        await _audit.RecordAsync(HttpContext, "contact.attributes", "contacts",
            string.Join(",", cleaned.Select(d => d.Key + ":" + d.Type)), ct);

        return Ok(cleaned);
    }

    // ---------------------------------------------------------------- segments

    /// <summary>The workspace's shared segments.</summary>
    [HttpGet("segments")]
    public async Task<IActionResult> GetSegments(CancellationToken ct)
    {
        var segments = await _contacts.GetSegmentsAsync(ct);
        return Ok(segments.Select(SegmentDto));
    }

    /// <summary>Saves the current filter as a named, workspace-wide segment.</summary>
    [HttpPost("segments")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> CreateSegment([FromBody] SegmentRequest request, CancellationToken ct)
    {
        var existing = await _contacts.GetSegmentsAsync(ct);
        // The limit is checked against the current count, so the 101st segment is refused.
        if (existing.Count >= MaxSegments)
            return BadRequest(new { error = $"Up to {MaxSegments} segments." });

        var (built, failure) = await ValidateSegmentAsync(request, existing, null, ct);
        if (failure != null)
            return failure;

        built.CreatedBy = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var saved = await _contacts.SaveSegmentAsync(built, ct);
        await _audit.RecordAsync(HttpContext, "contact.segment.create", saved.Name, null, ct);
        return Ok(SegmentDto(saved));
    }

    /// <summary>Renames a segment or replaces its filter.</summary>
    [HttpPut("segments/{segmentId:int}")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> UpdateSegment(int segmentId, [FromBody] SegmentRequest request, CancellationToken ct)
    {
        var current = await _contacts.GetSegmentAsync(segmentId, ct);
        if (current is null)
            return NotFound();

        var (built, failure) = await ValidateSegmentAsync(
            request, await _contacts.GetSegmentsAsync(ct), segmentId, ct);
        if (failure != null)
            return failure;

        current.Name = built.Name;
        current.FilterJson = built.FilterJson;
        current.UpdatedAt = DateTime.UtcNow;
        var saved = await _contacts.SaveSegmentAsync(current, ct);
        await _audit.RecordAsync(HttpContext, "contact.segment.update", saved.Name, null, ct);
        return Ok(SegmentDto(saved));
    }

    /// <summary>Deletes a segment (REQ 311).</summary>
    [HttpDelete("segments/{segmentId:int}")]
    [Authorize(Policy = "perm:contacts.manage")]
    public async Task<IActionResult> DeleteSegment(int segmentId, CancellationToken ct)
    {
        var current = await _contacts.GetSegmentAsync(segmentId, ct);
        if (current is null)
            return NotFound();

        await _contacts.DeleteSegmentAsync(segmentId, ct);
        await _audit.RecordAsync(HttpContext, "contact.segment.delete", current.Name, null, ct);
        return Ok(new { success = true });
    }

    /// <summary>Checks a segment's name and filter before anything is written.</summary>
    private async Task<(ContactSegment? Segment, IActionResult? Failure)> ValidateSegmentAsync(
        SegmentRequest request, IReadOnlyList<ContactSegment> existing, int? selfId, CancellationToken ct)
    {
        if (request == null)
            return (null, BadRequest(new { error = "Request body is required." }));

        // Clean caps the value at 80 characters, so the raw trimmed length is checked separately
        // and a long name is refused rather than cut.
        var name = ContactRules.Clean(request.Name, 80);
        if (name is null)
            return (null, BadRequest(new { error = "Name is required (up to 80 characters)." }));
        if (request.Name!.Trim().Length > 80)
            return (null, BadRequest(new { error = "Name must be 80 characters or fewer." }));
        // The segment being edited is excluded, so renaming it to its own name or a different case
        // of it is allowed. Names are compared case-insensitively.
        if (existing.Any(s => s.SegmentId != selfId
                              && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            return (null, Conflict(new { error = "A segment with that name already exists." }));

        // A request with no filter saves a default, empty filter.
        var filter = request.Filter ?? new ContactFilter();
        var definitions = await _service.GetDefinitionsAsync(ct);
        // The filter is resolved only to validate it. The unresolved form is stored, so relative
        // dates are worked out again each time the segment is used.
        var error = filter.Resolve(definitions, DateTime.UtcNow, out _);
        if (error != null)
            return (null, BadRequest(new { error }));

        var json = filter.Serialize();
        // The serialized filter is capped at 4,000 characters.
        if (json.Length > 4000)
            return (null, BadRequest(new { error = "The filter is too large." }));

        return (new ContactSegment
        {
            Name = name,
            FilterJson = json,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        }, null);
    }

    private static object SegmentDto(ContactSegment s)
    {
        ContactFilter.TryParse(s.FilterJson, out var filter);
        return new
        {
            segmentId = s.SegmentId,
            name = s.Name,
            filter,
            createdBy = s.CreatedBy,
            createdAt = s.CreatedAt,
            updatedAt = s.UpdatedAt
        };
    }

    // ---------------------------------------------------------------- plumbing

    private async Task<object> DetailAsync(Contact c, CancellationToken ct)
    {
        var defs = await _service.GetDefinitionsAsync(ct);
        var values = await _contacts.GetAttributesAsync(c.ContactId, ct);

        // Channel identities are optional (see field comment); a test without them gets an
        // empty list rather than a null the UI has to defend against.
        var identities = _channels is null
            ? Array.Empty<ContactChannelIdentity>()
            : await _channels.GetIdentitiesAsync(c.ContactId, ct);

        // Company name by id, same rule as the list: a separate lookup, never a join across
        // the two stores (REQ 302).
        var company = c.CompanyId is { } companyId && _companies is not null
            ? await _companies.GetAsync(companyId, ct)
            : null;

        return new
        {
            contactId = c.ContactId,
            name = c.Name,
            email = c.Email,
            phone = c.Phone,
            company = c.Company,
            companyId = company?.CompanyId,
            companyName = company?.Name,
            location = c.Location,
            country = c.Country,
            labels = SessionTags.Split(c.Labels),
            createdAt = c.CreatedAt,
            updatedAt = c.UpdatedAt,
            lastSeenAt = c.LastSeenAt,
            erased = c.ErasedAt != null,
            // keyed by attribute key, including keys with no value yet
            attributes = defs.ToDictionary(d => d.Key, d => values.TryGetValue(d.Key, out var v) ? v : null),
            canManage = Permissions.Can(User, "contacts.manage") && c.ErasedAt == null,
            channels = identities.Select(i => new
            {
                kind = i.Kind,
                identifier = i.Identifier,
                displayName = i.DisplayName,
                inboxId = i.InboxId,
                createdAt = i.CreatedAt,
                lastSeenAt = i.LastSeenAt
            })
        };
    }

    /// <summary>
    /// Applies one optional free-text contact field, failing rather than truncating past the cap.
    /// <c>ContactRules.Clean</c> would silently cut a too-long value, so the cap is checked here
    /// against the raw request instead. Returns the error to report, or null.
    /// </summary>
    private static string? SetOptional(string? requested, int max, string label,
        Func<string?, string?> get, Action<string?> set, List<string> changed, string key)
    {
        // A null field was not sent and is left unchanged.
        if (requested is null)
            return null;
        if (requested.Trim().Length > max)
            return $"{label} must be {max} characters or fewer.";

        // A value that is blank once cleaned becomes null and clears the field.
        var cleaned = ContactRules.Clean(requested, max); // null means "remove it", which is allowed
        // The getter ignores its argument and returns the current value, so an unchanged field is
        // neither set nor reported.
        if (cleaned == get(null))
            return null;

        set(cleaned);
        changed.Add(key);
        return null;
    }

    /// <summary>Editable contact details (REQ 792). Every field is optional — only what is sent is changed.</summary>
    public sealed class ContactUpdateRequest
    {
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? Company { get; set; }
        public string? Location { get; set; }
        public string? Country { get; set; }
        /// <summary>Custom attribute values, keyed by attribute key.</summary>
        public Dictionary<string, string>? Attributes { get; set; }
    }

    /// <summary>A label edit: which label, and whether to put it on or take it off (REQ 278).</summary>
    public record LabelRequest(string? Label, string? Op);

    /// <summary>
    /// Links a contact to a company (REQ 302) — pass <c>CompanyId</c> to pick one (possibly
    /// null to clear), or <c>FromEmailDomain</c> true to create/reuse the company the contact's
    /// email names, without the agent ever picking an id.
    /// </summary>
    public sealed class CompanyLinkRequest
    {
        public int? CompanyId { get; set; }
        /// <summary>
        /// FromEmailDomain is honoured only when CompanyId is null.
        /// </summary>
        public bool FromEmailDomain { get; set; }
    }

    public record NoteRequest(string? Body);
    public record MergeRequest(int SurvivorId, int MergedId);

    /// <summary>The whole replacement set of custom-attribute definitions.</summary>
    public sealed class AttributesRequest
    {
        public List<AttributeDefinition>? Attributes { get; set; }
    }

    /// <summary>A segment's name and the filter it gathers people with.</summary>
    public record SegmentRequest(string? Name, ContactFilter? Filter);
}
