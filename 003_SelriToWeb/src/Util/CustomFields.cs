using System.Text.Json;

namespace SelriTo.Web.Util;

/// Helpers for the widget's custom fields: a customer answering the questions an agency asks before it will help them.
///
/// The definition is a JSON array under the `Widget.CustomFields` setting; each item describes one field. The answers a
/// customer gives while opening a chat are stored alongside the conversation as a JSON object keyed by field name. Both
/// forms are validated and trimmed here so a malformed payload can never reach the database.
public static class CustomFields
{
    public const string SettingName = "Widget.CustomFields";
    public const int MaxFields = 10;
    public const int MaxNameLength = 40;
    public const int MaxLabelLength = 60;
    public const int MaxOptions = 20;
    public const int MaxOptionLength = 60;
    public const int MaxAnswerLength = 500;
    public const int MaxAnswersJsonLength = 4000;

    /// The input types the widget can render. Anything else is treated as free text on the way in, so an unknown value
    /// degrades gracefully rather than breaking the form for every visitor.
    public static readonly string[] AllowedTypes = { "text", "email", "select" };

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// The stored shape of one field. `Options` is only meaningful for `select`.
    public sealed class FieldDefinition
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public string Type { get; set; } = "text";
        public bool Required { get; set; }
        public List<string> Options { get; set; }
    }

    /// Reads the definition stored under the setting, validating it and defaulting safely. A value that does not parse
    /// yields an empty (disabled) form rather than an error, so a bad setting cannot lock visitors out; fields beyond the
    /// cap are dropped. Field names must be safe identifiers because they are used as the answer keys.
    public static List<FieldDefinition> ParseDefinition(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new();
        List<FieldDefinition> parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<List<FieldDefinition>>(raw, Json);
        }
        catch (JsonException)
        {
            return new();
        }
        if (parsed is null) return new();

        var fields = new List<FieldDefinition>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in parsed)
        {
            var name = NormalizeName(f?.Name);
            // Duplicate names are compared case-insensitively, and the first one wins; a null item
            // or an invalid name is skipped.
            if (name is null || !seen.Add(name)) continue;
            var type = (f.Type ?? "").Trim().ToLowerInvariant();
            // An unknown or missing type falls back to text rather than dropping the field.
            if (!AllowedTypes.Contains(type)) type = "text";
            var label = Trim(f.Label, MaxLabelLength);
            if (string.IsNullOrEmpty(label)) label = name;
            List<string> options = null;
            if (type == "select")
            {
                // The options are trimmed and clipped, blanks are removed, case-insensitive
                // duplicates are dropped, and then the list is capped at 20 in that order.
                options = (f.Options ?? new List<string>())
                    .Select(o => Trim(o, MaxOptionLength))
                    .Where(o => o.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MaxOptions)
                    .ToList();
                // A select field with no usable options is downgraded to text, so the widget never
                // shows an empty dropdown.
                if (options.Count == 0) { type = "text"; options = null; }
            }
            fields.Add(new FieldDefinition
            {
                Name = name,
                Label = label,
                Type = type,
                Required = f.Required,
                Options = options,
            });
            // The cap counts kept fields, not input items, so invalid entries do not use up the
            // ten slots.
            if (fields.Count >= MaxFields) break;
        }
        return fields;
    }

    /// Serializes a definition back to the stored form.
    public static string SerializeDefinition(IEnumerable<FieldDefinition> fields)
    {
        return JsonSerializer.Serialize(fields.ToList(), Json);
    }

    /// Validates the answers a customer submitted against the active definition and returns the JSON object to store, or
    /// null when there are none. Only known fields are kept, values are trimmed (and clipped, since they are stored on the
    /// customer's record), and a select value is dropped unless it matches one of the offered options.
    ///
    /// Returns null as well when the stored JSON would exceed the length cap.
    public static string SanitizeAnswers(string rawJson, IReadOnlyList<FieldDefinition> definition)
    {
        if (string.IsNullOrWhiteSpace(rawJson) || definition.Count == 0) return null;
        // Input over 8000 characters is refused before parsing. Non-string values make
        // deserialization throw, and the whole submission then yields null.
        if (rawJson.Length > 8000) return null; // bound the input before parsing it

        Dictionary<string, string> submitted;
        try
        {
            submitted = JsonSerializer.Deserialize<Dictionary<string, string>>(rawJson);
        }
        catch (JsonException)
        {
            return null;
        }
        if (submitted is null || submitted.Count == 0) return null;

        var clean = new Dictionary<string, string>();
        foreach (var field in definition)
        {
            // Iterating the definition, not the submission, is what drops unknown keys. Lookup is
            // by exact, case-sensitive name.
            if (!submitted.TryGetValue(field.Name, out var value) || value is null) continue;
            var trimmed = Trim(value, MaxAnswerLength);
            if (trimmed.Length == 0) continue;
            // The match against options is case-insensitive, but the value is stored as the
            // customer typed it.
            if (field.Type == "select" && field.Options is not null
                && !field.Options.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                continue;
            clean[field.Name] = trimmed;
        }
        if (clean.Count == 0) return null;

        var json = JsonSerializer.Serialize(clean);
        // Clean answers over the 4000-character cap are discarded entirely rather than truncated.
        return json.Length <= MaxAnswersJsonLength ? json : null;
    }

    /// Turns a stored answers object into ordered label/value pairs for display, using the definition for labels where it
    /// still knows the field and falling back to the raw key otherwise. Tolerant of malformed input, which yields no rows.
    public static List<KeyValuePair<string, string>> Describe(string answersJson, string definitionJson)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrWhiteSpace(answersJson)) return pairs;

        Dictionary<string, string> answers;
        try
        {
            answers = JsonSerializer.Deserialize<Dictionary<string, string>>(answersJson);
        }
        catch (JsonException)
        {
            return pairs;
        }
        if (answers is null || answers.Count == 0) return pairs;

        // Labels come from the current definition, so renamed labels apply to old answers too.
        var definition = ParseDefinition(definitionJson);

        foreach (var field in definition)
        {
            if (!answers.TryGetValue(field.Name, out var value) || string.IsNullOrWhiteSpace(value)) continue;
            pairs.Add(new KeyValuePair<string, string>(field.Label, value));
            // The key is removed so the leftover loop does not show the same answer twice.
            answers.Remove(field.Name);
        }
        // Anything that no longer matches the current definition is still shown, under its key, rather than dropped.
        foreach (var leftover in answers)
        {
            if (string.IsNullOrWhiteSpace(leftover.Value)) continue;
            pairs.Add(new KeyValuePair<string, string>(leftover.Key, leftover.Value));
        }
        return pairs;
    }

    // A field name is used as a JSON key and echoed into HTML, so keep it to a conservative identifier.
    private static string NormalizeName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var name = raw.Trim();
        // Names are clipped to 40 characters before the character check, so two long names sharing
        // a prefix can collapse to one and be deduplicated.
        if (name.Length > MaxNameLength) name = name[..MaxNameLength];
        return name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-') ? name : null;
    }

    private static string Trim(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var t = value.Trim();
        // The clipped text is trimmed again so a cut never leaves trailing whitespace.
        return t.Length > max ? t[..max].TrimEnd() : t;
    }
}
