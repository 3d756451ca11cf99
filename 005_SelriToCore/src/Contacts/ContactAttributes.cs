using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SelriTo.Core.Contacts;

/// <summary>One custom field a contact, a company or a conversation can carry.</summary>
public sealed class AttributeDefinition
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>text, number, date, list or checkbox.</summary>
    public string Type { get; set; } = "text";
    /// <summary>The choices of a list attribute; null for every other type.</summary>
    public List<string>? Options { get; set; }
}

/// <summary>
/// Rules of the custom attributes: the stored definition list (one settings row), keys, and the
/// normalised form of a value (a number keeps its numeric form beside the text).
/// </summary>
public static class ContactAttributes
{
    public static readonly IReadOnlyList<string> Types = new[] { "text", "number", "date", "list", "checkbox" };
    public const int MaxDefinitions = 50, MaxKeyLength = 40, MaxLabelLength = 60, MaxOptions = 50,
        MaxOptionLength = 60, MaxValueLength = 500;

    private static readonly Regex KeyShape = new("^[a-z][a-z0-9_]{0,39}$", RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The stored definitions; a missing or unreadable row is an empty list.</summary>
    public static List<AttributeDefinition> Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return new();
        try
        {
            return (JsonSerializer.Deserialize<List<AttributeDefinition?>>(stored, Json) ?? new())
                .Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Key)).Select(d => d!).ToList();
        }
        catch (JsonException) { return new(); }
    }

    public static string Serialize(IEnumerable<AttributeDefinition> definitions)
        => JsonSerializer.Serialize(definitions.ToList(), Json);

    /// <summary>
    /// The canonical key: trimmed, lower case, spaces and hyphens as underscores; 1 to 40 letters,
    /// digits or underscores starting with a letter. Null when the text cannot be a key.
    /// </summary>
    public static string? NormalizeKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var key = raw.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
        return KeyShape.IsMatch(key) ? key : null;
    }

    /// <summary>Checks a whole replacement set of definitions and returns it cleaned, or the first error.</summary>
    public static string? Validate(IReadOnlyList<AttributeDefinition>? input, out List<AttributeDefinition> cleaned)
    {
        cleaned = new();
        if (input is null) return "attributes is required.";
        if (input.Count > MaxDefinitions) return $"Up to {MaxDefinitions} attributes.";
        foreach (var d in input)
        {
            if (d is null) return "An attribute is empty.";
            var key = NormalizeKey(d.Key);
            if (key is null)
                return $"'{d.Key}' is not a valid key: 1 to {MaxKeyLength} letters, digits or underscores, starting with a letter.";
            if (cleaned.Any(c => c.Key == key)) return $"The key '{key}' is used twice.";

            var label = d.Label?.Trim();
            if (string.IsNullOrEmpty(label)) label = key;
            if (label.Length > MaxLabelLength) return $"The label of '{key}' must be {MaxLabelLength} characters or fewer.";

            var type = string.IsNullOrWhiteSpace(d.Type) ? "text" : d.Type.Trim().ToLowerInvariant();
            if (!Types.Contains(type)) return $"The type of '{key}' must be one of: {string.Join(", ", Types)}.";

            List<string>? options = null;
            if (type == "list")
            {
                options = new();
                foreach (var o in d.Options ?? new List<string>())
                {
                    var option = o?.Trim();
                    if (string.IsNullOrEmpty(option)) continue;
                    if (option.Length > MaxOptionLength) return $"An option of '{key}' is longer than {MaxOptionLength} characters.";
                    if (!options.Contains(option, StringComparer.OrdinalIgnoreCase)) options.Add(option);
                }
                if (options.Count == 0) return $"The list '{key}' needs at least one option.";
                if (options.Count > MaxOptions) return $"The list '{key}' may have up to {MaxOptions} options.";
            }
            cleaned.Add(new AttributeDefinition { Key = key, Label = label, Type = type, Options = options });
        }
        return null;
    }

    /// <summary>
    /// The stored form of a value for this definition, or the error to show. A blank value is no
    /// error: it comes back as a null value, which clears the attribute.
    /// </summary>
    public static string? TryNormalizeValue(AttributeDefinition definition, string? raw, out string? value, out double? number)
    {
        value = null;
        number = null;
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        var label = string.IsNullOrEmpty(definition.Label) ? definition.Key : definition.Label;
        if (text.Length > MaxValueLength) return $"{label} must be {MaxValueLength} characters or fewer.";

        switch (definition.Type)
        {
            case "number":
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || !double.IsFinite(n))
                    return $"{label} must be a number.";
                value = n.ToString(CultureInfo.InvariantCulture);
                number = n;
                return null;
            case "date":
                if (!DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssK", "o" },
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var date))
                    return $"{label} must be a date (YYYY-MM-DD).";
                value = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return null;
            case "checkbox":
                switch (text.ToLowerInvariant())
                {
                    case "true" or "yes" or "1" or "on" or "x": value = "true"; return null;
                    case "false" or "no" or "0" or "off": value = "false"; return null;
                    default: return $"{label} must be true or false.";
                }
            case "list":
                var option = definition.Options?.FirstOrDefault(o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase));
                if (option is null) return $"{label} must be one of: {string.Join(", ", definition.Options ?? new())}.";
                value = option;
                return null;
            default:
                if (text.Any(char.IsControl)) return $"{label} must be one line of text.";
                value = text;
                return null;
        }
    }

    /// <summary>The first non-blank pre-chat answer stored under one of these names (case ignored).</summary>
    public static string? PreChatField(string? customData, IEnumerable<string> names)
    {
        var answers = ReadAnswers(customData);
        foreach (var name in names)
            foreach (var (key, value) in answers)
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
                    return value.Trim();
        return null;
    }

    /// <summary>The pre-chat answers whose name is an attribute key and whose value that attribute accepts.</summary>
    public static Dictionary<string, (string Value, double? Number)> FromPreChat(string? customData,
        IReadOnlyList<AttributeDefinition> definitions)
    {
        var result = new Dictionary<string, (string Value, double? Number)>();
        foreach (var (name, raw) in ReadAnswers(customData))
        {
            var key = NormalizeKey(name);
            var definition = key is null ? null : definitions.FirstOrDefault(d => d.Key == key);
            if (definition is null) continue;
            if (TryNormalizeValue(definition, raw, out var value, out var number) is null && value is not null)
                result[definition.Key] = (value, number);
        }
        return result;
    }

    /// <summary>The scalar members of a stored JSON object; anything unreadable is no answers.</summary>
    private static List<(string Key, string Value)> ReadAnswers(string? json)
    {
        var answers = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(json)) return answers;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return answers;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var value = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Number => p.Value.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => null,
                };
                if (value is not null) answers.Add((p.Name, value));
            }
        }
        catch (JsonException) { }
        return answers;
    }
}
