/*
 * Validates and holds an interactive message read from JSON, and renders it for channels. Parse
 * caps the input length, deserializes it, lower-cases the type and runs that type's checks,
 * stopping at the first failure. Only then does it default each option's value to its label.
 * ToJson writes the same shape back without null members, Choices lists option labels for pick
 * lists, and FallbackText flattens the message to plain lines.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Core.Conversations;

/// <summary>
/// A message the visitor answers by tapping or filling in: "options" (buttons), "form" (fields)
/// or "card" (a product card with a link). Channels that cannot show one send <see cref="FallbackText"/>.
/// </summary>
public sealed class InteractiveMessage
{
    public const int MaxJsonLength = 8000;
    public const int MaxItems = 10;

    public string Type { get; set; } = "";
    public string? Text { get; set; }
    public List<InteractiveOption>? Options { get; set; }
    public string? Title { get; set; }
    public List<InteractiveField>? Fields { get; set; }
    public string? Body { get; set; }
    public string? Price { get; set; }
    public string? Image { get; set; }
    public string? ButtonLabel { get; set; }
    public string? ButtonUrl { get; set; }

    /// <summary>
    /// Web defaults read and write camelCase names case-insensitively, so "buttonUrl" and
    /// "ButtonUrl" both bind; null members are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The message, or null with the reason in <paramref name="error"/>.</summary>
    public static InteractiveMessage? Parse(string? json, out string? error)
    {
        error = null;
        // The length cap is checked before deserializing, so oversized input is never parsed.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxJsonLength)
        {
            error = "The interactive message is empty or too long.";
            return null;
        }
        InteractiveMessage? m;
        try { m = JsonSerializer.Deserialize<InteractiveMessage>(json, Json); }
        catch (JsonException) { m = null; }
        // Deserialize returns null for the JSON literal null, so that case shares the invalid-JSON
        // error.
        if (m == null)
        {
            error = "The interactive message is not valid JSON.";
            return null;
        }
        // Normalised before the switch, so " Form " matches "form"; a missing type becomes empty
        // and falls to the default error.
        m.Type = m.Type?.Trim().ToLowerInvariant() ?? "";
        // Each arm tests in order and keeps the first failing message. An option without a value
        // is checked through its label instead. A card's image and button link are optional,
        // because WebUrl accepts null.
        error = m.Type switch
        {
            "options" => m.Options is not { Count: > 0 and <= MaxItems } ? "Give 1 to 10 options."
                : m.Options.Any(o => Blank(o.Label, 100) || Blank(o.Value ?? o.Label, 100)) ? "Each option needs a label and value of at most 100 characters."
                : TooLong(m.Text, 1024) ? "The text is too long." : null,
            "form" => m.Fields is not { Count: > 0 and <= MaxItems } ? "Give 1 to 10 fields."
                : m.Fields.Any(f => Blank(f.Name, 40) || Blank(f.Label, 100) || f.Type is not ("text" or "email")) ? "Each field needs a name, a label and the type text or email."
                : m.Fields.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != m.Fields.Count ? "Field names must differ."
                : TooLong(m.Title, 200) ? "The title is too long." : null,
            "card" => Blank(m.Title, 200) ? "A card needs a title of at most 200 characters."
                : TooLong(m.Body, 1024) || TooLong(m.Price, 40) || TooLong(m.ButtonLabel, 40) ? "The card's text is too long."
                : !WebUrl(m.Image) || !WebUrl(m.ButtonUrl) ? "Card links must be http or https addresses."
                : m.ButtonUrl != null && Blank(m.ButtonLabel, 40) ? "A card button needs a label." : null,
            _ => "The type must be options, form or card.",
        };
        if (error != null) return null;
        // Runs only after validation: {"label":"Yes"} gets Value "Yes", so every option returns
        // something when tapped.
        foreach (var o in m.Options ?? []) o.Value ??= o.Label;
        return m;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>The option labels a channel can offer as a pick list; empty for forms and cards.</summary>
    public IReadOnlyList<string> Choices() =>
        Type == "options" ? (Options ?? []).Select(o => o.Label).ToList() : [];

    /// <summary>The plain-text form: the question with numbered options, the form's labels, or the card's lines.</summary>
    public string FallbackText()
    {
        var sb = new StringBuilder();
        // Skips blank pieces and puts a newline only between lines, so the result never starts
        // with one.
        void Line(string? s) { if (!string.IsNullOrWhiteSpace(s)) sb.Append(sb.Length > 0 ? "\n" : "").Append(s.Trim()); }
        switch (Type)
        {
            case "options":
                Line(Text);
                var i = 0;
                // Options A and B under the text "Pick one" give "Pick one\n1. A\n2. B".
                foreach (var o in Options ?? []) Line($"{++i}. {o.Label}");
                break;
            case "form":
                Line(Title);
                // A required field is marked with " *" before its colon.
                foreach (var f in Fields ?? []) Line(f.Label + (f.Required ? " *" : "") + ":");
                break;
            // Cards, and any type other than options and form, land here.
            default:
                Line(Title);
                Line(Body);
                Line(Price);
                // The button line appears only with a link; Parse has then required a label, so it
                // reads "label: url".
                Line(ButtonUrl == null ? null : $"{ButtonLabel}: {ButtonUrl}");
                break;
        }
        return sb.ToString();
    }

    private static bool TooLong(string? s, int max) => s != null && s.Length > max;
    /// <summary>
    /// Over-length counts as blank, so one check covers both presence and size.
    /// </summary>
    private static bool Blank(string? s, int max) => string.IsNullOrWhiteSpace(s) || s.Length > max;
    /// <summary>
    /// Null passes; a relative or non-web address, such as a mailto link, fails.
    /// </summary>
    private static bool WebUrl(string? s) =>
        s == null || Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
}

/// <summary>A button: what the visitor sees and what comes back.</summary>
public sealed class InteractiveOption
{
    public string? Value { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>A form field: "text" or "email".</summary>
public sealed class InteractiveField
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Type { get; set; } = "text";
    public bool Required { get; set; }
}
