using System.Text.Json;
using SelriTo.Core.Contacts;

namespace SelriTo.Core.Conversations;

/// <summary>
/// The required-on-resolve rule of conversation attributes: the stored key list
/// ("Conversations.RequiredOnResolve", a JSON array) and which required values a conversation lacks.
/// </summary>
public static class ConversationAttributes
{
    /// <summary>The stored required keys that are still defined, in stored order, without repeats.</summary>
    public static List<string> ParseRequired(string? stored, IReadOnlyList<AttributeDefinition> definitions)
    {
        List<string>? keys = null;
        if (!string.IsNullOrWhiteSpace(stored))
        {
            try { keys = JsonSerializer.Deserialize<List<string>>(stored); }
            catch (JsonException) { }
        }
        return (keys ?? [])
            .Where(k => definitions.Any(d => d.Key == k))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    public static string SerializeRequired(IEnumerable<string> keys) => JsonSerializer.Serialize(keys);

    /// <summary>The required definitions without a value on the conversation, in definition order.</summary>
    public static List<AttributeDefinition> MissingForResolve(IReadOnlyList<AttributeDefinition> definitions,
        IReadOnlyCollection<string> required, IReadOnlyDictionary<string, string?> current) =>
        definitions
            .Where(d => required.Contains(d.Key)
                        && (!current.TryGetValue(d.Key, out var v) || string.IsNullOrWhiteSpace(v)
                            || d.Type == "checkbox" && !string.Equals(v.Trim(), "true", StringComparison.OrdinalIgnoreCase)))
            .ToList();
}
