using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Core.Contacts;

/// <summary>One condition of a contact filter: a field (a built-in one or attr:&lt;key&gt;), an operator and a value.</summary>
public sealed class ContactCondition
{
    public string? Field { get; set; }
    public string? Op { get; set; }
    public string? Value { get; set; }
}

/// <summary>
/// A contact filter as the list sends it and a segment stores it: conditions combined with AND,
/// plus labels, last-seen and company. <see cref="Resolve"/> checks it against the attribute
/// definitions and turns it into a <see cref="ContactQuery"/>.
/// </summary>
public sealed class ContactFilter
{
    public const int MaxConditions = 20, MaxJsonLength = 4000, MaxTextLength = 200;

    /// <summary>The contact's own fields a condition may test.</summary>
    public static readonly IReadOnlyList<string> Fields = new[] { "name", "email", "phone", "company", "location", "country" };

    public string? Q { get; set; }
    public List<ContactCondition?>? Conditions { get; set; }
    public string? ConversationLabel { get; set; }
    public string? ContactLabel { get; set; }
    public int? LastSeenWithinDays { get; set; }
    /// <summary>A company id; 0 selects contacts without a company.</summary>
    public int? CompanyId { get; set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Reads a filter; blank text is the empty filter. Returns the error, or null.</summary>
    public static string? TryParse(string? json, out ContactFilter filter)
    {
        filter = new ContactFilter();
        if (string.IsNullOrWhiteSpace(json)) return null;
        if (json.Length > MaxJsonLength) return "The filter is too large.";
        try
        {
            filter = JsonSerializer.Deserialize<ContactFilter>(json, Json) ?? new ContactFilter();
            return null;
        }
        catch (JsonException)
        {
            return "filter is not a valid filter (JSON).";
        }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Checks every condition against the fields and the attribute definitions and builds the
    /// query; relative dates are taken from <paramref name="nowUtc"/>. Returns the error, or null.
    /// </summary>
    public string? Resolve(IReadOnlyList<AttributeDefinition> definitions, DateTime nowUtc, out ContactQuery query)
    {
        query = new ContactQuery();
        var conditions = new List<ResolvedContactCondition>();
        var given = Conditions?.Where(c => c is not null).Select(c => c!).ToList() ?? new();
        if (given.Count > MaxConditions) return $"Up to {MaxConditions} conditions.";

        foreach (var c in given)
        {
            var field = (c.Field ?? "").Trim();
            string label, type;
            AttributeDefinition? definition = null;
            if (Fields.Contains(field.ToLowerInvariant()))
            {
                field = field.ToLowerInvariant();
                label = field;
                type = "text";
            }
            else if (field.StartsWith("attr:", StringComparison.OrdinalIgnoreCase))
            {
                var key = ContactAttributes.NormalizeKey(field[5..]);
                definition = key is null ? null : definitions.FirstOrDefault(d => d.Key == key);
                if (definition is null) return $"No contact attribute is called '{field[5..]}'.";
                field = definition.Key;
                label = definition.Label;
                type = definition.Type;
            }
            else return $"'{c.Field}' is not a field to filter on.";

            var op = (c.Op ?? "").Trim().ToLowerInvariant();
            var applies = op switch
            {
                "equals" or "not_equals" or "is_set" or "is_not_set" => true,
                "contains" => type is "text" or "list",
                "gt" or "lt" => type is "number" or "date",
                _ => false,
            };
            if (!applies) return $"'{c.Op}' is not an operator for {label}.";

            string? text = null;
            double? number = null;
            if (op is not ("is_set" or "is_not_set"))
            {
                text = c.Value?.Trim();
                if (string.IsNullOrEmpty(text)) return $"Give a value for {label}.";
                if (text.Length > MaxTextLength) return $"The value for {label} must be {MaxTextLength} characters or fewer.";
                // A contains test searches the stored text as typed; every other test compares
                // against the normalised value.
                if (definition is not null && op != "contains")
                {
                    var error = ContactAttributes.TryNormalizeValue(definition, text, out text, out number);
                    if (error is not null) return error;
                }
            }
            conditions.Add(new ResolvedContactCondition(definition is not null, field, op, text, type, number));
        }

        if (LastSeenWithinDays is < 1 or > 3650) return "lastSeenWithinDays must be 1 to 3650.";
        if (CompanyId is < 0) return "companyId must be a company id, or 0 for contacts without a company.";
        var q = Q?.Trim();
        if (q?.Length > MaxTextLength) return $"Search text must be {MaxTextLength} characters or fewer.";

        query = new ContactQuery
        {
            Q = string.IsNullOrEmpty(q) ? null : q,
            Conditions = conditions,
            ConversationLabel = string.IsNullOrWhiteSpace(ConversationLabel) ? null : ConversationLabel.Trim(),
            ContactLabel = string.IsNullOrWhiteSpace(ContactLabel) ? null : ContactLabel.Trim(),
            LastSeenSince = LastSeenWithinDays is { } days ? nowUtc.AddDays(-days) : null,
            CompanyId = CompanyId,
        };
        return null;
    }
}
