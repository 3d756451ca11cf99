/*
 * Serves the company API: search and paging, create, update and delete, linking contacts, the
 * conversations, timeline and notes tabs, merging two companies, CSV export and import, and the
 * company attribute schema. Every write validates first, using CompanyRules for names,
 * CheckDomainsAsync for domain ownership and CheckAttributesAsync against the schema from
 * CompanyService, before touching the repository. Most writes then record an audit entry, and
 * create, update and merge re-read the row so DetailAsync can return it. List and export share
 * BuildQueryAsync, so a filter that works on screen works in the file too.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text;
using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>A company and its roll-up: its contacts, conversations, timeline and notes. Everything
/// here needs contacts.manage.</summary>
[ApiController]
[Route("api/v1/companies")]
[Authorize(Policy = "perm:contacts.manage")]
public class CompaniesController : ControllerBase
{
    /// <summary>
    /// Upper bound for pageSize in List; larger requests are clamped, not rejected.
    /// </summary>
    private const int MaxPageSize        = 100;
    /// <summary>
    /// Export stops at this many rows even when more match the query.
    /// </summary>
    private const int MaxExportRows      = 50_000;
    /// <summary>
    /// Cap on contacts per tab and per link request, and also the chunk size for domain-owner and
    /// attribute lookups that take id or host lists.
    /// </summary>
    private const int MaxContacts        = 500;
    /// <summary>
    /// Reused as the session history cap, the search text length limit and the number of skipped
    /// import rows returned.
    /// </summary>
    private const int MaxHistory         = 200;
    /// <summary>
    /// Cap on unlinked candidate contacts fetched by LinkByDomain before they are filtered by best
    /// match.
    /// </summary>
    private const int MaxLinkByDomain    = 1_000;

    /// <summary>
    /// _service supplies the company attribute definitions; _settings is where SaveAttributes
    /// stores them.
    /// </summary>
    private readonly ICompanyRepository _companies;
    private readonly IContactRepository _contacts;
    private readonly CompanyService _service;
    private readonly IActivityTimelineRepository _timeline;
    private readonly ISettingsRepository _settings;
    private readonly AuditLogService _audit;

    public CompaniesController(ICompanyRepository companies, IContactRepository contacts, CompanyService service,
        IActivityTimelineRepository timeline, ISettingsRepository settings, AuditLogService audit)
    {
        _companies = companies;
        _contacts  = contacts;
        _service   = service;
        _timeline  = timeline;
        _settings  = settings;
        _audit     = audit;
    }

    // ---------------------------------------------------------------- read

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? q,
        [FromQuery] string? sort,
        [FromQuery] string? filter,
        [FromQuery] bool withOpen = false,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // BuildQueryAsync returns either a query or an error result, never both, so the error
        // check alone decides.
        var (query, error) = await BuildQueryAsync(q, sort, filter, withOpen, ct);
        if (error is not null) return error;

        // Out-of-range paging is corrected rather than refused: page 0 becomes 1, pageSize 500
        // becomes 100 and 0 becomes 1.
        page     = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, MaxPageSize);

        // Skip is derived from the corrected values, e.g. page 3 with pageSize 25 skips 50 rows;
        // the with expression leaves the built query untouched.
        var result = await _companies.QueryAsync(query with { Skip = (page - 1) * pageSize, Take = pageSize }, ct);
        return Ok(new { items = result.Items.Select(RowDto), total = result.Total, page, pageSize });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id, CancellationToken ct)
    {
        // GetRowAsync brings the counts and domains; DetailAsync adds the attribute values on top.
        var row = await _companies.GetRowAsync(id, ct);
        if (row is null) return NotFound();
        return Ok(await DetailAsync(row, ct));
    }

    // ---------------------------------------------------------------- write

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CompanyRequest? request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        // CleanName yields null for a missing or blank name; the length limit is then checked on
        // the trimmed input text.
        var name = CompanyRules.CleanName(request.Name);
        if (name is null) return BadRequest(new { error = "Name is required." });
        // The null-forgiving operator relies on CleanName having returned a value, so Name is
        // known to be present here.
        if (request.Name!.Trim().Length > CompanyRules.MaxNameLength)
            return BadRequest(new { error = $"Name must be {CompanyRules.MaxNameLength} characters or fewer." });

        // A null selfId means any existing owner of a requested domain is a conflict.
        var (domains, err) = await CheckDomainsAsync(request.Domains, null, ct);
        if (err is not null) return err;

        // An absent attribute map comes back as an empty dictionary, which the Count check below
        // relies on.
        var (attrs, attrError) = await CheckAttributesAsync(request.Attributes, ct);
        if (attrError is not null) return attrError;

        // One timestamp is used for both fields so a new company starts with CreatedAt equal to
        // UpdatedAt.
        var now     = DateTime.UtcNow;
        var company = await _companies.CreateAsync(new Company { Name = name, CreatedAt = now, UpdatedAt = now }, domains, ct);
        // Attributes need the generated CompanyId, so they are written only after the insert.
        if (attrs.Count > 0) await _companies.SetAttributesAsync(company.CompanyId, attrs, ct);

        await _audit.RecordAsync(HttpContext, "company.create", company.CompanyId.ToString(),
            $"name={name},domains={string.Join(";", domains)}", ct);

        // The row is re-read for its counts; it was just created, hence the null-forgiving
        // operator.
        var row = await _companies.GetRowAsync(company.CompanyId, ct);
        return Ok(await DetailAsync(row!, ct));
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] CompanyRequest? request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });

        // The entity is loaded so the name can be compared and UpdatedAt set before the final
        // UpdateAsync.
        var company = await _companies.GetAsync(id, ct);
        if (company is null) return NotFound();

        // Collects what actually changed; it decides whether UpdatedAt moves and whether an audit
        // entry is written.
        var changed = new List<string>();

        // A null Name leaves the name alone, while an empty or blank one is an error.
        if (request.Name is not null)
        {
            var name = CompanyRules.CleanName(request.Name);
            if (name is null) return BadRequest(new { error = "Name cannot be empty." });
            if (request.Name.Trim().Length > CompanyRules.MaxNameLength)
                return BadRequest(new { error = $"Name must be {CompanyRules.MaxNameLength} characters or fewer." });
            if (name != company.Name)
            {
                company.Name = name;
                changed.Add("name");
            }
        }

        // The company's own domains may stay; ownership by anyone else is the conflict.
        IReadOnlyList<string>? domains = null;
        if (request.Domains is not null)
        {
            // Passing the company's own id lets it keep domains it already holds.
            var (checkedDomains, err) = await CheckDomainsAsync(request.Domains, id, ct);
            if (err is not null) return err;

            var existing = await _companies.GetDomainsAsync(id, ct);
            // Order does not count: existing [b.com, a.com] against requested [a.com, b.com]
            // compares equal after sorting, so nothing is rewritten.
            if (!existing.OrderBy(d => d).SequenceEqual(checkedDomains.OrderBy(d => d)))
                domains = checkedDomains;
        }

        // Attributes are validated before the first write below, so a rejected request leaves
        // domains, attributes and name unsaved.
        var (attrs, attrError) = await CheckAttributesAsync(request.Attributes, ct);
        if (attrError is not null) return attrError;

        if (domains is not null)
        {
            await _companies.SetDomainsAsync(id, domains, ct);
            changed.Add("domains");
        }
        if (attrs.Count > 0)
        {
            await _companies.SetAttributesAsync(id, attrs, ct);
            // Every supplied attribute is recorded as changed, whether or not its value differs
            // from the stored one.
            changed.AddRange(attrs.Keys.Select(k => $"attr:{k}"));
        }

        // Only a real change bumps UpdatedAt; the domain and attribute writes above have already
        // been saved separately.
        if (changed.Count > 0)
        {
            company.UpdatedAt = DateTime.UtcNow;
            await _companies.UpdateAsync(company, ct);
            await _audit.RecordAsync(HttpContext, "company.update", id.ToString(),
                string.Join(",", changed), ct);
        }

        var row = await _companies.GetRowAsync(id, ct);
        return Ok(await DetailAsync(row!, ct));
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        // Loaded first for the 404 and to keep the name for the audit entry after the row is gone.
        var company = await _companies.GetAsync(id, ct);
        if (company is null) return NotFound();

        // DeleteAsync reports how many contacts lost their link, and that count is passed back to
        // the caller.
        var unlinked = await _companies.DeleteAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "company.delete", id.ToString(),
            $"name={company.Name},unlinkedContacts={unlinked}", ct);
        return Ok(new { deleted = true, unlinkedContacts = unlinked });
    }

    // ---------------------------------------------------------------- tabs

    [HttpGet("{id:int}/contacts")]
    public async Task<IActionResult> Contacts(int id, CancellationToken ct)
    {
        // The existence check separates an unknown company (404) from one with no contacts (empty
        // list).
        if (await _companies.GetAsync(id, ct) is null) return NotFound();

        // At most MaxContacts contacts are returned.
        var rows = await _companies.GetContactsAsync(id, MaxContacts, ct);
        return Ok(rows.Select(c => new
        {
            id        = c.ContactId,
            name      = c.Name,
            email     = c.Email,
            phone     = c.Phone,
            location  = c.Location,
            country   = c.Country,
            tags      = SessionTags.Split(c.Labels),
            createdAt = c.CreatedAt,
            lastSeen  = c.LastSeenAt,
        }));
    }

    [HttpPost("{id:int}/contacts")]
    public async Task<IActionResult> Link(int id, [FromBody] LinkRequest? request, CancellationToken ct)
    {
        var ids = request?.ContactIds;
        // An empty list is refused as well as a missing one, and more than MaxContacts ids is
        // refused outright rather than truncated.
        if (ids is null || ids.Count == 0) return BadRequest(new { error = "contactIds is required." });
        if (ids.Count > MaxContacts) return BadRequest(new { error = $"Up to {MaxContacts} contacts at a time." });

        var company = await _companies.GetAsync(id, ct);
        if (company is null) return NotFound();

        // The return value is the number of contacts whose company actually changed, used to skip
        // auditing a no-op.
        var linked = await _companies.SetContactsCompanyAsync(ids, id, ct);

        // The audit detail lists at most 50 ids, so 120 ids yields the first 50 followed by
        // ";...".
        if (linked > 0)
            await _audit.RecordAsync(HttpContext, "company.link", id.ToString(),
                $"contacts={string.Join(";", ids.Take(50))}{(ids.Count > 50 ? ";..." : "")},changed={linked}", ct);

        return Ok(new { linked });
    }

    [HttpDelete("{id:int}/contacts/{contactId:int}")]
    public async Task<IActionResult> Unlink(int id, int contactId, CancellationToken ct)
    {
        // A missing contact has a null CompanyId, which never equals id, so it also gets a 404, as
        // does a contact of another company.
        var contact = await _contacts.GetAsync(contactId, ct);
        if (contact?.CompanyId != id) return NotFound();

        // Passing null as the company clears the contact's link.
        await _companies.SetContactsCompanyAsync(new[] { contactId }, null, ct);
        await _audit.RecordAsync(HttpContext, "company.unlink", id.ToString(), $"contact={contactId}", ct);
        return Ok(new { removed = true });
    }

    [HttpPost("{id:int}/contacts/link-by-domain")]
    public async Task<IActionResult> LinkByDomain(int id, [FromQuery] bool preview = false, CancellationToken ct = default)
    {
        var company = await _companies.GetAsync(id, ct);
        if (company is null) return NotFound();

        var domains = await _companies.GetDomainsAsync(id, ct);
        // Without domains there is nothing to match on, so the request is refused.
        if (domains.Count == 0) return BadRequest(new { error = "Give the company a domain first." });

        // Candidates are contacts not yet linked to any company whose email matches one of these
        // domains, capped at MaxLinkByDomain.
        var found = await _companies.FindUnlinkedContactsByDomainsAsync(domains, MaxLinkByDomain, ct);

        // Each candidate's lookup domains, and the owners among them.
        var hosts  = found.SelectMany(c => CompanyRules.LookupDomainsForEmail(c.EmailNormalized)).Distinct().ToList();
        // Maps each host to its owning company; lookups go in chunks of MaxContacts hosts.
        var owners = new Dictionary<string, int>();
        foreach (var chunk in hosts.Chunk(MaxContacts))
            foreach (var (host, id2) in await _companies.FindDomainOwnersAsync(chunk, ct))
                owners[host] = id2;

        // Keep only contacts whose best host lands on the company we're editing.
        var matched = found.Where(c => CompanyRules.BestMatch(c.EmailNormalized, owners) == id).ToList();

        // Preview writes nothing and returns the full match count with up to 10 sample contacts.
        if (preview)
            return Ok(new { count = matched.Count, sample = matched.Take(10).Select(c => new { id = c.ContactId, name = c.Name, email = c.Email }) });

        // Only matched contacts are linked; the audit detail names the domains rather than the
        // contacts.
        var linked = await _companies.SetContactsCompanyAsync(matched.Select(c => c.ContactId).ToList(), id, ct);
        if (linked > 0)
            await _audit.RecordAsync(HttpContext, "company.link", id.ToString(), $"byDomain={string.Join(";", domains)},changed={linked}", ct);
        return Ok(new { linked });
    }

    // ---------------------------------------------------------------- conversations

    [HttpGet("{id:int}/conversations")]
    public async Task<IActionResult> Conversations(int id, CancellationToken ct)
    {
        // 404 for an unknown company, so an empty list always means no sessions.
        if (await _companies.GetAsync(id, ct) is null) return NotFound();

        // Up to MaxHistory sessions are returned.
        var rows = await _companies.GetSessionsAsync(id, MaxHistory, ct);
        return Ok(rows.Select(s => new
        {
            id         = s.SessionId,
            contactId  = s.ContactId,
            beginTime  = s.BeginTime,
            activeTime = s.ActiveTime,
            agent      = s.AgentUserId,
            name       = s.DisplayName,
            email      = s.Email,
            question   = s.Question,
            tags       = s.Tags,
            inboxId    = s.InboxId,
            status     = ConversationState.EffectiveStatus(s),
            priority   = ConversationState.EffectivePriority(s),
            assignee   = ConversationState.EffectiveAssignee(s),
        }));
    }

    // ---------------------------------------------------------------- timeline

    [HttpGet("{id:int}/timeline")]
    public async Task<IActionResult> Timeline(int id, [FromQuery] string? before,
        [FromQuery] string? type, [FromQuery] int? take, CancellationToken ct)
    {
        if (await _companies.GetAsync(id, ct) is null) return NotFound();

        // An unparsable before cursor is a 400 with the parser's message, not an ignored value.
        var error = ActivityTimeline.ParseCursor(before, out var beforeUtc);
        if (error is not null) return BadRequest(new { error });
        // type is parsed into the kinds to include; a bad entry returns the parser's message.
        var bad = ActivityTimeline.ParseTypes(type, out var kinds);
        if (bad is not null) return BadRequest(new { error = bad });

        // IncludeChanges asks for change entries as well; Take is clamped by ActivityTimeline.
        var page = await _timeline.GetAsync(new TimelineQuery
        {
            CompanyId = id, Before = beforeUtc,
            Take = ActivityTimeline.ClampTake(take), Kinds = kinds,
            IncludeChanges = true,
        }, ct);
        return Ok(TimelineView.Page(page));
    }

    // ---------------------------------------------------------------- notes

    [HttpGet("{id:int}/notes")]
    public async Task<IActionResult> GetNotes(int id, CancellationToken ct)
    {
        if (await _companies.GetAsync(id, ct) is null) return NotFound();
        // The caller's id is passed to NoteDto so each note reports whether it is the caller's
        // own.
        var me  = User.FindFirstValue(ClaimTypes.NameIdentifier);
        var rows = await _companies.GetNotesAsync(id, ct);
        return Ok(rows.Select(n => NoteDto(n, me)));
    }

    [HttpPost("{id:int}/notes")]
    public async Task<IActionResult> AddNote(int id, [FromBody] NoteRequest? request, CancellationToken ct)
    {
        // The body is checked before the company lookup, so an invalid note gets a 400 even for an
        // unknown company.
        var body = ConversationMentions.NormalizeBody(request?.Body);
        if (body is null) return BadRequest(new { error = $"Note must be 1 to {ConversationMentions.MaxNoteLength} characters." });

        var company = await _companies.GetAsync(id, ct);
        if (company is null) return NotFound();
        // A missing name claim falls back to the user id, and a missing id to an empty string.
        var me   = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty;
        var name = User.FindFirstValue(ClaimTypes.Name) ?? me;

        var note = await _companies.AddNoteAsync(new CompanyNote
        {
            CompanyId  = id,
            AuthorId   = me,
            AuthorName = name.Length <= 50 ? name : name[..50],
            Body       = body,
            CreatedAt  = DateTime.UtcNow,
        }, ct);

        await _audit.RecordAsync(HttpContext, "company.note", id.ToString(), $"note={note.NoteId}", ct);
        return Ok(NoteDto(note, me));
    }

    [HttpDelete("{id:int}/notes/{noteId:int}")]
    public async Task<IActionResult> DeleteNote(int id, int noteId, CancellationToken ct)
    {
        var note = await _companies.GetNoteAsync(noteId, ct);
        // The note must belong to the company in the route; a note of another company gets a 404.
        if (note is null || note.CompanyId != id) return NotFound();

        var me = User.FindFirstValue(ClaimTypes.NameIdentifier);
        // Admins may delete any note; everyone else only their own, compared case-insensitively.
        if (!User.IsInRole("Admin") && !string.Equals(note.AuthorId, me, StringComparison.OrdinalIgnoreCase))
            return Forbid();

        await _companies.DeleteNoteAsync(noteId, ct);
        await _audit.RecordAsync(HttpContext, "company.note.delete", id.ToString(), $"note={noteId}", ct);
        return Ok(new { deleted = true });
    }

    /// <summary>The server decides own/other, so a note someone else left never reads as yours.</summary>
    private static object NoteDto(CompanyNote n, string? me) => new
    {
        id         = n.NoteId,
        companyId  = n.CompanyId,
        authorId   = n.AuthorId,
        authorName = n.AuthorName,
        body       = n.Body,
        createdAt  = n.CreatedAt,
        mine       = string.Equals(n.AuthorId, me, StringComparison.OrdinalIgnoreCase),
    };

    // ---------------------------------------------------------------- merge

    [HttpPost("merge")]
    public async Task<IActionResult> Merge([FromBody] MergeRequest? request, CancellationToken ct)
    {
        if (request is null) return BadRequest(new { error = "Request body is required." });
        // Same-id merges are refused before any lookup.
        if (request.SurvivorId == request.MergedId)
            return BadRequest(new { error = "Pick two different companies." });

        var survivor = await _companies.GetAsync(request.SurvivorId, ct);
        var merged   = await _companies.GetAsync(request.MergedId, ct);
        if (survivor is null || merged is null)
            return NotFound(new { error = "Both companies must exist." });

        // The union of their domains has to fit within one company's limit.
        var survivorDomains = await _companies.GetDomainsAsync(survivor.CompanyId, ct);
        var mergedDomains   = await _companies.GetDomainsAsync(merged.CompanyId, ct);
        // Shared domains count once: 3 and 4 domains with one in common make a union of 6, checked
        // against MaxDomains.
        if (survivorDomains.Union(mergedDomains).Count() > CompanyRules.MaxDomains)
            return BadRequest(new { error = $"Together they have more than {CompanyRules.MaxDomains} domains; remove some first." });

        // The older of the two is the one to remember.
        if (merged.CreatedAt < survivor.CreatedAt) survivor.CreatedAt = merged.CreatedAt;
        // The survivor entity carries these dates into MergeAsync, which saves it along with the
        // moved data.
        survivor.UpdatedAt = DateTime.UtcNow;

        // MergeAsync returns how many domains, contacts, notes and attributes it handled, which go
        // to the audit entry and the response.
        var (domains, contacts, notes, attributes) = await _companies.MergeAsync(survivor, merged.CompanyId, ct);

        await _audit.RecordAsync(HttpContext, "company.merge", survivor.CompanyId.ToString(),
            $"merged={merged.CompanyId},contacts={contacts},notes={notes},domains={domains},attributes={attributes}", ct);

        var row = await _companies.GetRowAsync(survivor.CompanyId, ct);
        return Ok(new { company = await DetailAsync(row!, ct), contacts, notes, domains, attributes });
    }

    // ---------------------------------------------------------------- export

    [HttpGet("export")]
    public async Task<IActionResult> Export([FromQuery] string? q, [FromQuery] string? filter,
        [FromQuery] bool withOpen = false, CancellationToken ct = default)
    {
        // Export passes no sort, so rows come in the repository's default order.
        var (query, error) = await BuildQueryAsync(q, null, filter, withOpen, ct);
        if (error is not null) return error;

        var rows = await _companies.QueryAllAsync(query, MaxExportRows, ct);
        var defs = await _service.GetDefinitionsAsync(ct);

        var sb = new StringBuilder();
        // Fixed columns come first, then one column per attribute definition, in schema order.
        sb.Append("CompanyId,Name,Domains,Contacts,OpenConversations,LastActivityAt,CreatedAt");
        foreach (var d in defs) sb.Append(',').Append(Csv.Escape(d.Key));
        sb.Append("\r\n");

        foreach (var chunk in rows.Chunk(MaxContacts))
        {
            // Attribute values are fetched per chunk of MaxContacts company ids rather than per
            // row.
            var values = await _companies.GetAttributesAsync(chunk.Select(r => r.Company.CompanyId).ToList(), ct);
            foreach (var row in chunk)
            {
                sb.Append(row.Company.CompanyId).Append(',')
                  .Append(Csv.Escape(row.Company.Name)).Append(',')
                  .Append(Csv.Escape(string.Join("; ", row.Domains))).Append(',')
                  .Append(row.ContactCount).Append(',')
                  .Append(row.OpenConversations).Append(',')
                  .Append(Csv.Escape(row.LastActivityAt?.ToString("u"))).Append(',')
                  .Append(Csv.Escape(row.Company.CreatedAt.ToString("u")));

                // attrs stays null for a company without stored values, leaving every attribute
                // cell empty.
                values.TryGetValue(row.Company.CompanyId, out var attrs);
                foreach (var d in defs)
                    sb.Append(',').Append(Csv.Escape(attrs is not null && attrs.TryGetValue(d.Key, out var v) ? v : null));
                sb.Append("\r\n");
            }
        }

        await _audit.RecordAsync(HttpContext, "company.export", "companies", $"rows={rows.Count}", ct);

        // These headers keep the exported file out of browser and proxy caches.
        Response.Headers.CacheControl     = "no-store, no-cache, max-age=0";
        Response.Headers.Pragma           = "no-cache";
        Response.Headers.Expires          = "0";
        Response.Headers.XContentTypeOptions = "nosniff";

        // A UTF-8 byte order mark is prepended so spreadsheet programs read the text as UTF-8.
        var csv = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        return File(csv, "text/csv; charset=utf-8", $"selrito-companies-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv");
    }

    // ---------------------------------------------------------------- import

    private const long MaxImportBytes = 2 * 1024 * 1024;

    /// <summary>
    /// The request and multipart limits allow 64 KB over the file limit for form overhead, so the
    /// file size check below can give its own message.
    /// </summary>
    [HttpPost("import")]
    [RequestSizeLimit(MaxImportBytes + 64 * 1024)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxImportBytes + 64 * 1024)]
    public async Task<IActionResult> Import(IFormFile? file, CancellationToken ct)
    {
        if (file is null || file.Length == 0) return BadRequest(new { error = "Attach a CSV file as 'file'." });
        if (file.Length > MaxImportBytes)
            return BadRequest(new { error = $"The file must be {MaxImportBytes / (1024 * 1024)} MB or smaller." });

        string text;
        // A byte order mark, if present, overrides the UTF-8 default.
        using (var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            text = await reader.ReadToEndAsync(ct);
        // A NUL character marks the upload as binary rather than CSV text.
        if (text.Contains('\0')) return BadRequest(new { error = "That does not look like a text CSV file." });

        var defs   = await _service.GetDefinitionsAsync(ct);
        var parsed = CompanyCsv.Parse(text, defs);
        if (parsed.Error is not null) return BadRequest(new { error = parsed.Error });

        var created = 0;
        var updated = 0;
        // The skipped list starts with the rows the parser rejected; rows that fail below are
        // added to it.
        var skipped = parsed.Skipped.ToList();
        var now     = DateTime.UtcNow;

        // Rows are saved one by one; a failing row is skipped and the loop goes on, while
        // cancellation still ends the request.
        foreach (var row in parsed.Rows)
        {
            try
            {
                // Matching is by domain first (the whole union, and it must all belong to
                // one company); the name only fills in when no domain is recognised. A row
                // that would need two owners is skipped with the reason.
                var owners = await _companies.FindDomainOwnersAsync(row.Domains, ct);
                // A row whose domains map to two or more companies is skipped with a reason rather
                // than guessed at.
                if (owners.Values.Distinct().Count() > 1)
                {
                    skipped.Add(new ContactCsv.RowError(row.Line, "Its domains belong to different companies; merge them first."));
                    continue;
                }

                // A row with no known domain falls back to a name lookup.
                var existing = owners.Count > 0
                    ? await _companies.GetAsync(owners.Values.First(), ct)
                    : await _companies.GetByNameAsync(row.Name, ct);

                int companyId;
                if (existing is null)
                {
                    // New companies get the row's domains and the same import timestamp for both
                    // dates.
                    var company = await _companies.CreateAsync(new Company { Name = row.Name, CreatedAt = now, UpdatedAt = now }, row.Domains, ct);
                    companyId    = company.CompanyId;
                    created++;
                }
                else
                {
                    companyId = existing.CompanyId;
                    // Only a domain it does not already hold is "new information"; the rest is unchanged.
                    var current = await _companies.GetDomainsAsync(companyId, ct);
                    // Union with the current list, e.g. current [a.com] with row [a.com, b.com]
                    // gives [a.com, b.com]; too many in total skips the row.
                    var merged  = current.Union(row.Domains).ToList();
                    if (merged.Count > CompanyRules.MaxDomains)
                    {
                        skipped.Add(new ContactCsv.RowError(row.Line, $"The company would have more than {CompanyRules.MaxDomains} domains."));
                        continue;
                    }
                    // Domains are rewritten only when the union added at least one.
                    if (merged.Count != current.Count)
                        await _companies.SetDomainsAsync(companyId, merged, ct);

                    // A matched company counts as updated and gets a new UpdatedAt even when no
                    // domain was added.
                    existing.UpdatedAt = now;
                    await _companies.UpdateAsync(existing, ct);
                    updated++;
                }

                if (row.Attributes.Count > 0)
                    await _companies.SetAttributesAsync(companyId,
                        row.Attributes.ToDictionary(kv => kv.Key, kv => (kv.Value.Item1, kv.Value.Item2)), ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                skipped.Add(new ContactCsv.RowError(row.Line, "Could not be saved."));
            }
        }

        await _audit.RecordAsync(HttpContext, "company.import", "companies",
            $"created={created},updated={updated},skipped={skipped.Count}", ct);

        // skippedCount is the full total, but only the first MaxHistory skipped rows by line
        // number are returned.
        return Ok(new
        {
            created,
            updated,
            skippedCount = skipped.Count,
            skipped      = skipped.OrderBy(s => s.Line).Take(MaxHistory).Select(s => new { line = s.Line, reason = s.Reason }),
            ignoredColumns = parsed.IgnoredColumns,
        });
    }

    // ---------------------------------------------------------------- attribute schema

    [HttpGet("attributes")]
    public async Task<IActionResult> GetAttributes(CancellationToken ct)
    {
        // Returns the company attribute definitions exactly as CompanyService supplies them.
        var defs = await _service.GetDefinitionsAsync(ct);
        return Ok(defs);
    }

    [HttpPut("attributes")]
    public async Task<IActionResult> SaveAttributes([FromBody] AttributesRequest? request, CancellationToken ct)
    {
        if (request?.Attributes is null) return BadRequest(new { error = "attributes is required." });

        // Validate produces the cleaned definitions; only those are saved and returned.
        var error = ContactAttributes.Validate(request.Attributes, out var cleaned);
        if (error is not null) return BadRequest(new { error });

        // The whole schema is stored as one serialized setting, replacing the earlier value.
        await _settings.SaveSettingAsync("Companies.AttributeDefinitions", ContactAttributes.Serialize(cleaned), ct);
        await _audit.RecordAsync(HttpContext, "company.attributes", "companies",
            string.Join(",", cleaned.Select(d => $"{d.Key}:{d.Type}")), ct);
        return Ok(cleaned);
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>The shared query string — same shape as the contacts list, with company-side
    /// conditions (name, attr:key) and an onlyWithOpen toggle.</summary>
    private async Task<(CompanyQuery?, IActionResult?)> BuildQueryAsync(
        string? q, string? sort, string? filterJson, bool withOpen, CancellationToken ct)
    {
        // Search text longer than MaxHistory characters is refused rather than truncated.
        if (q?.Length > MaxHistory)
            return (null, BadRequest(new { error = $"Search text must be {MaxHistory} characters or fewer." }));

        // Sort is compared trimmed and in lower case; an empty or missing sort is allowed.
        var sortKey = sort?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(sortKey) && !CompanyQuery.Sorts.Contains(sortKey))
            return (null, BadRequest(new { error = $"sort must be one of: {string.Join(", ", CompanyQuery.Sorts)}." }));

        // The filter JSON uses the contact filter format, then gets narrowed to company fields.
        var error = ContactFilter.TryParse(filterJson, out var filter);
        if (error is not null) return (null, BadRequest(new { error }));

        // attr:<key> and the always-there name. Contact-side fields are a different query.
        if (filter.Conditions?.Any(c => c is not null && !(c.Field ?? "").StartsWith("attr:", StringComparison.OrdinalIgnoreCase)
            && !string.Equals((c.Field ?? "").Trim(), "name", StringComparison.OrdinalIgnoreCase)) == true)
            return (null, BadRequest(new { error = "Company conditions are on name or attr:<key>." }));

        // Name conditions accept only equals, not_equals or contains, compared trimmed and
        // case-insensitively.
        if (filter.Conditions?.Any(c => c is not null && string.Equals((c.Field ?? "").Trim(), "name", StringComparison.OrdinalIgnoreCase)
            && !((c.Op ?? "").Trim().ToLowerInvariant() is "equals" or "not_equals" or "contains")) == true)
            return (null, BadRequest(new { error = "A name condition is equals, not_equals or contains." }));

        // Attribute keys live in the company schema, not the contact one.
        var defs     = await _service.GetDefinitionsAsync(ct);
        // Resolving against the company definitions means attr:<key> must name a company
        // attribute; the wording of the message is adjusted to match.
        error = filter.Resolve(defs, DateTime.UtcNow, out var resolved);
        if (error is not null) return (null, BadRequest(new { error = error.Replace("contact attribute", "company attribute") }));

        // Blank search text becomes null and other text is trimmed.
        return (new CompanyQuery
        {
            Q            = string.IsNullOrWhiteSpace(q) ? null : q.Trim(),
            Sort         = sortKey,
            OnlyWithOpen = withOpen,
            Conditions   = resolved.Conditions,
        }, null);
    }

    /// <summary>Validates the domain list, and refuses a domain that already belongs to another
    /// company.</summary>
    private async Task<(List<string>?, IActionResult?)> CheckDomainsAsync(List<string>? input, int? selfId, CancellationToken ct)
    {
        // ValidateDomains returns the domain list used for both the owner lookup and the result.
        var error = CompanyRules.ValidateDomains(input, out var domains);
        if (error is not null) return (null, BadRequest(new { error }));

        var owners = await _companies.FindDomainOwnersAsync(domains, ct);
        // The first domain owned by another company ends the check with a 409 naming that company
        // and its id, so the caller can offer a merge.
        foreach (var (domain, companyId) in owners)
        {
            if (companyId == selfId) continue;
            var owner = await _companies.GetAsync(companyId, ct);
            return (null, Conflict(new { error = $"{domain} already belongs to {owner?.Name ?? "another company"}. Merge the two companies instead.", companyId }));
        }
        return (domains, null);
    }

    /// <summary>Checks the given values against the company attribute schema and normalises them.</summary>
    private async Task<(Dictionary<string, (string Value, double? Number)>, IActionResult?)> CheckAttributesAsync(
        Dictionary<string, string?>? input, CancellationToken ct)
    {
        // Null or empty input gives an empty map and no error, so callers treat it as nothing to
        // write.
        var values = new Dictionary<string, (string, double?)>();
        if (input is null || input.Count == 0) return (values, null);

        var defs = await _service.GetDefinitionsAsync(ct);
        foreach (var (key, raw) in input)
        {
            // Keys are normalised before matching the schema; an unknown key fails the whole
            // request.
            var normalised = ContactAttributes.NormalizeKey(key);
            var def        = normalised is null ? null : defs.FirstOrDefault(d => d.Key == normalised);
            if (def is null) return (null, BadRequest(new { error = $"No company attribute is called '{key}'." }));

            var error = ContactAttributes.TryNormalizeValue(def, raw, out var value, out var number);
            if (error is not null) return (null, BadRequest(new { error }));

            // Stored under the schema's key, so two input spellings of one key leave only the last
            // value.
            values[def.Key] = (value, number);
        }
        return (values, null);
    }

    /// <summary>
    /// List row shape; attribute values are left out and appear only in the detail view.
    /// </summary>
    private static object RowDto(CompanyRow r) => new
    {
        id        = r.Company.CompanyId,
        name      = r.Company.Name,
        domains   = r.Domains,
        contacts  = r.ContactCount,
        open      = r.OpenConversations,
        lastActivityAt = r.LastActivityAt,
        createdAt = r.Company.CreatedAt,
        updatedAt = r.Company.UpdatedAt,
    };

    /// <summary>
    /// Every defined attribute appears in the result, set to null when the company has no value for
    /// it.
    /// </summary>
    private async Task<object> DetailAsync(CompanyRow r, CancellationToken ct)
    {
        var defs    = await _service.GetDefinitionsAsync(ct);
        var values  = await _companies.GetAttributesAsync(r.Company.CompanyId, ct);
        return new
        {
            id        = r.Company.CompanyId,
            name      = r.Company.Name,
            domains   = r.Domains,
            contacts  = r.ContactCount,
            open      = r.OpenConversations,
            lastActivityAt = r.LastActivityAt,
            createdAt = r.Company.CreatedAt,
            updatedAt = r.Company.UpdatedAt,
            attributes = defs.ToDictionary(d => d.Key, d => values.TryGetValue(d.Key, out var v) ? v : null),
        };
    }

    /// <summary>
    /// Update treats each null member as "leave unchanged"; Create requires Name.
    /// </summary>
    public sealed class CompanyRequest
    {
        public string?                Name        { get; set; }
        public List<string>?          Domains     { get; set; }
        public Dictionary<string, string?>? Attributes { get; set; }
    }

    public sealed record LinkRequest(List<int>? ContactIds);
    public record NoteRequest(string? Body);
    public record MergeRequest(int SurvivorId, int MergedId);

    /// <summary>
    /// Carries the whole attribute schema; SaveAttributes replaces the stored one with its cleaned
    /// form.
    /// </summary>
    public sealed class AttributesRequest
    {
        public List<AttributeDefinition>? Attributes { get; set; }
    }
}
