using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Util;
using SelriTo.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The conversation-label catalogue: the operator's reusable, coloured vocabulary
/// for filing and finding conversations, created and edited here rather than retyped as
/// free-text tags. Labels catalogue, they don't constrain - an applied tag always stays,
/// matching a label or not, renames follow through to everything carrying it, and deleting
/// one just stops offering it. This controller is the catalogue, and the settings-time
/// `labels.manage` capability.
///
/// Reading the catalogue is plain auth; changing it needs `labels.manage`.
/// </summary>
[ApiController]
[Route("api/v1/labels")]
[Authorize]
public class LabelsController : ControllerBase
{
    private readonly IConversationRepository _repo;
    private readonly ISessionRepository _sessions;
    private readonly AuditLogService _audit;
    // Optional: the test host (and a host without the Contacts pillar registered) carries
    // no contact repository. The conversation catalogue must not need it to resolve.
    private readonly IContactRepository? _contacts;

    /// <summary>
    /// Contacts defaults to null so the controller still resolves where no contact repository is
    /// registered. A rename then updates conversations only.
    /// </summary>
    public LabelsController(IConversationRepository repo, ISessionRepository sessions, AuditLogService audit,
        IContactRepository? contacts = null)
    {
        _repo = repo;
        _sessions = sessions;
        _audit = audit;
        _contacts = contacts;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        var labels = await _repo.GetLabelsAsync(ct);
        return Ok(labels.Select(Dto));
    }

    [HttpPost, Authorize(Policy = "perm:labels.manage")]
    public async Task<IActionResult> Create([FromBody] LabelRequest request, CancellationToken ct)
    {
        var validated = Validate(request, out var name, out var color, out var description);
        if (validated is not null) return validated;

        var existing = await _repo.GetLabelsAsync(ct);
        // The count is taken before inserting, so with 200 labels already present the next create
        // is refused.
        if (existing.Count >= 200)
            return BadRequest(new { error = "Up to 200 labels." });
        // Names are unique case-insensitively, so "VIP" blocks "vip".
        if (existing.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Conflict(new { error = "A label with that name already exists." });

        var label = await _repo.CreateLabelAsync(new ConversationLabel
        {
            Name = name!, Color = color!, Description = description, CreatedAt = DateTime.UtcNow
        }, ct);
        await _audit.RecordAsync(HttpContext, "label.create", label.Name, label.Color, ct);
        return Ok(Dto(label));
    }

    [HttpPut("{id:int}"), Authorize(Policy = "perm:labels.manage")]
    public async Task<IActionResult> Update(int id, [FromBody] LabelRequest request, CancellationToken ct)
    {
        var validated = Validate(request, out var name, out var color, out var description);
        if (validated is not null) return validated;

        var label = await _repo.GetLabelAsync(id, ct);
        if (label is null) return NotFound();

        var others = await _repo.GetLabelsAsync(ct);
        // This label's own id is excluded, so saving it under its current name, or a case variant
        // of it, is not reported as a conflict.
        if (others.Any(l => l.LabelId != id && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
            return Conflict(new { error = "A label with that name already exists." });

        // Captured before the overwrite below, because the retag lookup, the contact rename and
        // the audit detail all need the name the label had before this request.
        var oldName = label.Name;
        label.Name = name!;
        label.Color = color!;
        label.Description = description;
        // The catalogue entry is saved before any retagging starts. Retagging works per
        // conversation and then across contacts, one step at a time.
        await _repo.UpdateLabelAsync(label, ct);

        // Renaming retags every conversation sharing the old name, so the rename reaches
        // everything the label marks rather than leaving the inbox filter pointing at
        // nothing.
        var retagged = 0;
        // Ordinal, not case-insensitive. A case-only rename such as "Urgent" to "urgent" passes
        // the conflict check above and still retags everything carrying the old spelling.
        if (!string.Equals(oldName, name, StringComparison.Ordinal))
        {
            var ids = await _sessions.GetIdsByTagAsync(oldName, ct);
            foreach (var sessionId in ids)
            {
                // Set inside the patch delegate so only rows whose tags actually changed and were
                // accepted count towards the returned total.
                var changed = false;
                await _sessions.PatchAsync(sessionId, s =>
                {
                    var tags = ConversationLabels.RenameTag(s.Tags, oldName, name!);
                    // No change means no write. This covers rows whose tag string already lacks
                    // the old name by the time the patch runs.
                    if (string.Equals(tags, s.Tags, StringComparison.Ordinal)) return false;
                    // A rename's shifted order can push a row over the 500-char tag cap;
                    // skipping it is safer than a half-applied save.
                    if (tags?.Length > 500) return false;
                    s.Tags = tags;
                    changed = true;
                    return true;
                }, ct);
                if (changed) retagged++;
            }

            // Contacts wear the label too, so a rename follows through to them as well.
            if (_contacts is not null)
                await _contacts.RenameLabelAsync(oldName, tags => ConversationLabels.RenameTag(tags, oldName, name!), ct);
        }

        // The audit detail is the colour when the name is unchanged. Otherwise it is a rename
        // summary, for example "renamed from Urgent,conversations=3".
        await _audit.RecordAsync(HttpContext, "label.update", label.Name,
            oldName == label.Name ? label.Color : $"renamed from {oldName},conversations={retagged}", ct);
        // The caller gets the number of conversations retagged, which is zero when the name did
        // not change.
        return Ok(new { label = Dto(label), conversations = retagged });
    }

    [HttpDelete("{id:int}"), Authorize(Policy = "perm:labels.manage")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct)
    {
        var label = await _repo.GetLabelAsync(id, ct);
        if (label is null) return NotFound();

        // Only the catalogue entry goes. Conversations keep their tag - labels catalogue,
        // they never constrain - and simply stop offering it.
        await _repo.DeleteLabelAsync(id, ct);
        await _audit.RecordAsync(HttpContext, "label.delete", label.Name, null, ct);
        return Ok(new { ok = true });
    }

    /// <summary>Normalises and checks the submitted fields, writing the error response when
    /// they're unusable - so Create and Update can't drift apart.</summary>
    private IActionResult? Validate(LabelRequest? request, out string? name, out string? color, out string? description)
    {
        // Every out parameter must be assigned before any return, including the early error exits.
        name = color = description = null;
        if (request is null) return BadRequest(new { error = "Request body is required." });

        name = ConversationLabels.NormalizeName(request.Name, out var error);
        // NormalizeName supplies the error text when it rejects a name.
        if (name is null) return BadRequest(new { error });
        color = ConversationLabels.NormalizeColor(request.Color);
        if (color is null) return BadRequest(new { error = "Colour must be #rrggbb." });

        // A whitespace-only description is stored as null. The 200-character limit applies to the
        // trimmed text.
        description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        if (description?.Length > 200)
            return BadRequest(new { error = "Description must be 200 characters or fewer." });
        return null;
    }

    /// <summary>The shape the inbox/dialog picker and the admin manager both render.</summary>
    private static object Dto(ConversationLabel l) =>
        new { l.LabelId, l.Name, l.Color, description = l.Description };

    public record LabelRequest(string? Name, string? Color, string? Description);
}
