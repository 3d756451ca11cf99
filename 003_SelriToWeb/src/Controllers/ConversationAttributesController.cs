/*
 * Serves the admin definition of conversation attribute fields and the per-conversation reading
 * and editing of their values. Saved definitions pass through ContactAttributes validation into a
 * settings entry, and the list of required keys goes into a second entry only while
 * _attributes.RequiredEnforced is true. Writing values runs a session lookup, an access check and
 * per-key normalization against the current definitions, then stores them through the automation
 * repository. SetValues finishes by calling GetValues, so reads and writes return the same
 * response shape. Each successful write records an audit entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// Conversation-level profile fields. Admins define them, and agents fill them in per
/// conversation. This is a sibling of <see cref="ContactsController"/>'s `/attributes`
/// endpoints: it uses the same validation, but it is scoped to a conversation.
/// </summary>
[ApiController]
[Route("api/v1")]
[Authorize]
public class ConversationAttributesController : ControllerBase
{
    private readonly ConversationAttributeService _attributes;
    /// <summary>
    /// Conversation values are read and written through this repository, while _sessions is used
    /// only to find the conversation and check access.
    /// </summary>
    private readonly IAutomationRepository _repo;
    private readonly ISessionRepository _sessions;
    private readonly ISettingsRepository _settings;
    private readonly ConversationService _conversations;
    private readonly AuditLogService _audit;

    public ConversationAttributesController(
        ConversationAttributeService attributes,
        IAutomationRepository repo,
        ISessionRepository sessions,
        ISettingsRepository settings,
        ConversationService conversations,
        AuditLogService audit)
    {
        _attributes = attributes;
        _repo = repo;
        _sessions = sessions;
        _settings = settings;
        _conversations = conversations;
        _audit = audit;
    }

    [HttpGet("conversation-attributes")]
    public async Task<IActionResult> GetDefinitions(CancellationToken ct)
    {
        var definitions = await _attributes.GetDefinitionsAsync(ct);
        var required = await _attributes.GetRequiredAsync(definitions, ct);
        // The enforced flag tells the client whether the required-field rules currently apply.
        return Ok(new { attributes = definitions, required, enforced = _attributes.RequiredEnforced });
    }

    [HttpPut("conversation-attributes")]
    [Authorize(Policy = "perm:automation.manage")]
    public async Task<IActionResult> SaveDefinitions([FromBody] DefinitionsRequest request, CancellationToken ct)
    {
        if (request?.Attributes == null) return BadRequest(new { error = "attributes is required." });

        // Validate returns an error message or null and gives back the cleaned definitions, so
        // every later key check runs against the cleaned set, not the raw request.
        var error = ContactAttributes.Validate(request.Attributes, out var cleaned);
        if (error != null) return BadRequest(new { error });

        var cleanedKeys = new List<string>();
        // A null Required list means the rules were not sent. Each raw entry must normalize to a
        // key among the cleaned definitions, and entries that normalize to the same key keep one
        // copy at its first position.
        foreach (var raw in request.Required ?? new List<string>())
        {
            var key = ContactAttributes.NormalizeKey(raw);
            if (key == null || !cleaned.Any(d => d.Key == key))
                return BadRequest(new { error = $"Required attribute '{raw}' is not defined." });
            if (!cleanedKeys.Contains(key)) cleanedKeys.Add(key);
        }

        var cleanedRequired = await _attributes.GetRequiredAsync(cleaned, ct);
        // SequenceEqual is order-sensitive, so a reordered list counts as a change: stored [a,b]
        // with requested [b,a] gives requiredChanged = true.
        var requiredChanged = request.Required != null && !cleanedKeys.SequenceEqual(cleanedRequired);

        // Required-field rules are a paid feature. Without a usable license, field definitions
        // can still be saved, but a change to the rules is refused.
        if (!_attributes.RequiredEnforced)
        {
            // Only an actual change is refused here. Omitting Required, or resending the stored
            // list, still saves the definitions, and the RequiredOnResolve setting is left
            // untouched.
            if (requiredChanged) return PaidFeatureResponse.Locked(PaidFeature.CustomerAttributes);
            await _settings.SaveSettingAsync("Conversations.AttributeDefinitions", ContactAttributes.Serialize(cleaned), ct);
            await _audit.RecordAsync(HttpContext, "conversation-attributes.update", "definitions", $"attributes={cleaned.Count}", ct);
            return Ok(new { attributes = cleaned, required = cleanedRequired, enforced = false });
        }

        await _settings.SaveSettingAsync("Conversations.AttributeDefinitions", ContactAttributes.Serialize(cleaned), ct);
        // With Required omitted, cleanedKeys is still empty, so it is filled with the current
        // rules for the audit entry and the response.
        if (request.Required != null)
            await _settings.SaveSettingAsync("Conversations.RequiredOnResolve", ConversationAttributes.SerializeRequired(cleanedKeys), ct);
        else
            cleanedKeys.AddRange(cleanedRequired);
        await _audit.RecordAsync(HttpContext, "conversation-attributes.update", "definitions",
            $"attributes={cleaned.Count},required={string.Join("|", cleanedKeys)}", ct);
        return Ok(new { attributes = cleaned, required = cleanedKeys, enforced = true });
    }

    /// <summary>A conversation's own attribute values. Only values for fields that are
    /// currently defined are returned.</summary>
    [HttpGet("sessions/{id:int}/attributes")]
    public async Task<IActionResult> GetValues(int id, CancellationToken ct)
    {
        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();
        // Reading values needs any access level other than None.
        if (await _conversations.GetAccessAsync(User, session, ct) == ConversationAccess.None) return Forbid();

        var definitions = await _attributes.GetDefinitionsAsync(ct);
        var values = await _repo.GetConversationAttributesAsync(id, ct);
        var required = await _attributes.GetRequiredAsync(definitions, ct);
        return Ok(new
        {
            attributes = definitions,
            required,
            enforced = _attributes.RequiredEnforced,
            values = values.Where(v => definitions.Any(d => d.Key == v.Key)).ToDictionary(v => v.Key, v => v.Value)
        });
    }

    [HttpPut("sessions/{id:int}/attributes")]
    public async Task<IActionResult> SetValues(int id, [FromBody] ValuesRequest request, CancellationToken ct)
    {
        if (request?.Values == null) return BadRequest(new { error = "values is required." });

        var session = await _sessions.GetByIdAsync(id, ct);
        if (session == null) return NotFound();
        // Editing requires full access to the conversation, not just the right to view it.
        if (await _conversations.GetAccessAsync(User, session, ct) != ConversationAccess.Full) return Forbid();

        var definitions = await _attributes.GetDefinitionsAsync(ct);
        // The dictionary is keyed by the definition's key, so two raw keys that normalize to the
        // same key end up with the last value given.
        var cleaned = new Dictionary<string, (string Value, double? Numeric)>();
        foreach (var (rawKey, rawValue) in request.Values)
        {
            var key = ContactAttributes.NormalizeKey(rawKey);
            var def = key == null ? null : definitions.FirstOrDefault(d => d.Key == key);
            // The first unknown key or invalid value rejects the whole request, and nothing is
            // written because storage happens only after the loop.
            if (def == null) return BadRequest(new { error = $"'{rawKey}' is not a conversation attribute." });
            var error = ContactAttributes.TryNormalizeValue(def, rawValue, out var value, out var numeric);
            if (error != null) return BadRequest(new { error });
            cleaned[def.Key] = (value, numeric);
        }

        await _repo.SetConversationAttributesAsync(id, cleaned, ct);
        await _audit.RecordAsync(HttpContext, "conversation.attributes", id.ToString(), string.Join(",", cleaned.Keys), ct);
        // Reusing GetValues re-reads the session and the stored values, so the response shows what
        // was actually persisted, filtered to the defined fields.
        return await GetValues(id, ct);
    }

    /// <summary>
    /// Request bodies are bound from JSON, and a missing Required binds as null, which
    /// SaveDefinitions treats as leaving the rules unchanged.
    /// </summary>
    public sealed record DefinitionsRequest(List<AttributeDefinition> Attributes, List<string> Required);
    public sealed record ValuesRequest(Dictionary<string, string> Values);
}
