using SelriTo.Core.Contacts;
using SelriTo.Core.Conversations;
using SelriTo.Core.Interfaces;
using SelriTo.Core.Licensing;

namespace SelriTo.Web.Services;

/// <summary>
/// The conversation-attribute definitions and the resolve rule as one concept: which definitions
/// exist, which of them resolving requires (Premium), and which of a conversation's values are
/// still missing. Owned here once, so every reader uses the SAME required-on-resolve list.
/// </summary>
public sealed class ConversationAttributeService
{
    private readonly ISettingsRepository _settings;
    private readonly IAutomationRepository _automation;
    /// <summary>
    /// A null gate means enforcement is off; see RequiredEnforced.
    /// </summary>
    private readonly IFeatureGate? _gate;

    public ConversationAttributeService(ISettingsRepository settings, IAutomationRepository automation, IFeatureGate? gate = null)
    {
        _gate = gate;
        _settings = settings;
        _automation = automation;
    }

    /// <summary>Current definitions. Cheap: one settings row.</summary>
    public async Task<List<AttributeDefinition>> GetDefinitionsAsync(CancellationToken ct = default)
    {
        var stored = await _settings.LoadSettingAsync("Conversations.AttributeDefinitions", ct);
        return SelriTo.Core.Contacts.ContactAttributes.Parse(stored);
    }

    /// <summary>
    /// The required keys exactly as stored (not license-masked): this is the admin editor's view,
    /// and enforcement lapsing must not silently erase what the admin configured.
    /// </summary>
    public async Task<List<string>> GetRequiredAsync(
        IReadOnlyList<AttributeDefinition> definitions, CancellationToken ct = default)
    {
        var stored = await _settings.LoadSettingAsync("Conversations.RequiredOnResolve", ct);
        return ConversationAttributes.ParseRequired(stored, definitions);
    }

    /// <summary>
    /// Missing required definitions for resolving <paramref name="sessionId"/> — the gate's whole
    /// decision. Empty when nothing is required, when the conversation has everything, or when the
    /// license no longer covers enforcement (checked first: definitions a lapsed license collects
    /// but cannot require must never block a resolve).
    /// </summary>
    public async Task<List<AttributeDefinition>> GetMissingForResolveAsync(
        int sessionId, CancellationToken ct = default)
    {
        // The license check comes first so a lapsed license neither blocks resolving nor costs any
        // reads.
        if (!RequiredEnforced) return new List<AttributeDefinition>();
        var definitions = await GetDefinitionsAsync(ct);
        // With no definitions nothing can be required, so the required list is not loaded.
        if (definitions.Count == 0) return new List<AttributeDefinition>();
        var required = await GetRequiredAsync(definitions, ct);
        // Conversation values are only read when at least one key is required.
        if (required.Count == 0) return new List<AttributeDefinition>();
        var current = await _automation.GetConversationAttributesAsync(sessionId, ct);
        return ConversationAttributes.MissingForResolve(definitions, required, current);
    }

    /// <summary>
    /// Whether a stored required list blocks resolving under the current license.
    /// </summary>
    public bool RequiredEnforced => _gate?.IsEnabled(PaidFeature.ConversationAttributes) ?? false;

    /// <summary>
    /// The body returned when resolving is refused: a message plus every missing definition at
    /// once, so the UI can render all the gaps instead of chasing retries.
    /// </summary>
    public static object MissingError(IReadOnlyList<AttributeDefinition> missing) => new
    {
        message = $"Fill in {string.Join(", ", missing.Select(m => m.Label))} before resolving this conversation.",
        empty = missing.Select(m => new { key = m.Key, label = m.Label, type = m.Type, options = m.Options }),
    };
}
