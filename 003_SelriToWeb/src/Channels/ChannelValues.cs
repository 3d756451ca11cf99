using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace SelriTo.Web.Channels;

/// <summary>
/// One inbound webhook delivery as received: the raw body (signatures are computed over its exact
/// bytes), the headers, the query and every URL the sender may have signed.
/// </summary>
public sealed record ChannelInboundRequest(
    string Method,
    IReadOnlyList<string> CandidateUrls,
    IReadOnlyDictionary<string, string> Headers,
    byte[] Body,
    IReadOnlyDictionary<string, string> Query)
{
    /// <summary>A header's value, or null; names match without regard to case.</summary>
    public string? Header(string name)
    {
        if (Headers.TryGetValue(name, out var value)) return value;
        foreach (var (key, v) in Headers)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }

    public string BodyText => Encoding.UTF8.GetString(Body);

    /// <summary>The body read as an url-encoded form, every value of a repeated key kept.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Form()
    {
        var pairs = new List<KeyValuePair<string, string>>();
        foreach (var (key, values) in QueryHelpers.ParseQuery(BodyText))
            foreach (var value in values)
                pairs.Add(new(key, value ?? ""));
        return pairs;
    }
}

/// <summary>An inbox's connection settings with its secrets decrypted, for the providers.</summary>
public sealed record InboxSettings(int InboxId, string ChannelType, IReadOnlyDictionary<string, string> Values)
{
    /// <summary>A setting's value; null when it is missing or blank.</summary>
    public string? Get(string key) =>
        Values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}

/// <summary>A file a platform announced in a message: a URL or the platform's own id for it.</summary>
public sealed record InboundMedia(string? Url, string? ProviderId, string? ContentType, string? FileName);

/// <summary>An approved WhatsApp template to send, with its values in placeholder order.</summary>
public sealed record OutboundTemplate(string Name, string Language, IReadOnlyList<string> Variables, string? ProviderRef);

/// <summary>
/// One setting of a channel type as the inbox form shows it. A secret is stored encrypted and never
/// sent back; a generated one is minted by the server and shown once.
/// </summary>
public sealed record ChannelField(
    string Key,
    string Label,
    bool Secret,
    bool Required,
    bool Generated,
    string? Help = null,
    IReadOnlyList<string>? Options = null);

/// <summary>An inbox's CSAT and NPS survey settings (stored as JSON in Inbox.SurveyJson).</summary>
public sealed record SurveySettings(
    bool Enabled,
    string? Question,
    int WindowHours,
    bool NpsEnabled,
    int NpsIntervalDays,
    string? NpsQuestion)
{
    /// <summary>Surveys off, with the default window and NPS interval.</summary>
    public static readonly SurveySettings Off = new(false, null, ChannelSurveyRules.DefaultWindowHours,
        false, ChannelSurveyRules.DefaultNpsIntervalDays, null);
}
