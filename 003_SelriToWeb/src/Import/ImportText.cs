using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelriTo.Core.Contacts;
using SelriTo.Core.Domain;
using SelriTo.Core.Portal;
using SelriTo.Web.Channels;

namespace SelriTo.Web.Import;

/// <summary>Cleaning and normalising values that come from somewhere else. Everything in here exists because text and identifiers can arrive in any shape at all.</summary>
public static class ImportText
{
    /// <summary>How many messages of one conversation are read.</summary>
    public const int MaxMessagesPerConversation = 5000;

    /// <summary>A note's body.</summary>
    public const int MaxNoteLength = 4000;

    /// <summary>A canned response's body.</summary>
    public const int MaxCannedBodyLength = 4000;

    /// <summary>The longest identifier we keep as it was. A longer one is reduced to a stable stand-in rather than refused.</summary>
    public const int MaxExternalIdLength = 100;

    /// <summary>
    /// Block-closing tags and line breaks become newlines before anything else touches the HTML,
    /// because sanitising first would drop the tags and run paragraphs and list items together on
    /// one line.
    /// </summary>
    private static readonly Regex BlockBreak = new(@"<\s*(br\s*/?|/p|/div|/li|/h[1-6]|/tr|/blockquote)\s*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromSeconds(2));

    /// <summary>
    /// A run of blank or space-only lines collapses to a single empty line, so "a\n \n\n\nb"
    /// becomes "a\n\nb". NonBacktracking with a two-second timeout keeps a hostile body from tying
    /// the thread up.
    /// </summary>
    private static readonly Regex Blank = new(@"[ \t]*\n[ \t\n]*\n", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, TimeSpan.FromSeconds(2));

    /// <summary>Turns message HTML into text, keeping the shape of it: block tags keep their line breaks so a message that was a list or paragraphs in Chatwoot is still that in D Chat.</summary>
    public static string FromHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        // The order matters: breaks are inserted, then tags are stripped, then entities are
        // decoded. Decoding before sanitising would turn "&lt;p&gt;" into a live tag.
        var breaks = BlockBreak.Replace(html, "\n");
        var bare = ChatHtmlSanitizer.Sanitize(breaks);
        var text = WebUtility.HtmlDecode(bare).Replace("\r", "");
        text = Blank.Replace(text, "\n\n");
        return Clean(text);
    }

    /// <summary>Control characters and carriage returns are not wanted anywhere, and a message can nominally be empty once they are gone.</summary>
    public static string Clean(string? text) => ChannelService.CleanText(text);

    /// <summary>An identifier off a JSON value as text. Sources send it as a string or as a number, so it is accepted as either.</summary>
    public static string? Id(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetRawText(),
        _ => null
    } is { } raw ? Id(raw) : null;

    /// <summary>An identifier as it is to be stored: kept exactly as the source has it when it fits, and reduced to a stable, collision-resistant stand-in when it does not. A record is never skipped for its identifier being long.</summary>
    public static string? Id(string? raw)
    {
        raw = raw?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;

        // An identifier is kept verbatim only when it is at most 100 characters and every
        // character is printable ASCII (0x20 to 0x7E). Anything else, including a short identifier
        // with a tab or an accented letter, is hashed.
        if (raw.Length <= MaxExternalIdLength && raw.All(c => c > 0x1F && c < 0x7F))
            return raw;

        // Hashing rather than truncating, because truncating would collide: two long identifiers that share a beginning would be the same mapping.
        return "sha256:" + Hash(raw)[..40];
    }

    /// <summary>The SHA-256 of a string, as lower-case hex. The same on any platform, so a mapping made today still matches a re-import made after the server has been reinstalled.</summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>A timestamp off a source. Chatwoot sends seconds as a number and the API as an ISO 8601 string depending on the endpoint, so both are accepted and the result is always UTC.</summary>
    public static DateTime? Time(JsonElement element)
    {
        // Numbers are read as seconds since the epoch and may carry a fraction; 1700000000.5
        // becomes 1700000000500 ms. Values at or below zero, and those at or past 32503680000, are
        // rejected rather than producing a year the calendar cannot hold.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var seconds) && seconds > 0 && seconds < 32503680000)
            return DateTime.SpecifyKind(DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000)).UtcDateTime, DateTimeKind.Utc);

        // A string without an offset is read as UTC rather than server-local time, so the same
        // export gives the same instants on any machine.
        if (element.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(element.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when))
            return DateTime.SpecifyKind(when.UtcDateTime, DateTimeKind.Utc);

        return null;
    }

    /// <summary>A property off a JSON object, or the default element (undefined) when it is not there.</summary>
    public static JsonElement Prop(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    /// <summary>A property off a JSON object as text, where the source uses a number for what is meant to be text.</summary>
    public static string? Str(JsonElement element, string name) => Prop(element, name).ValueKind switch
    {
        JsonValueKind.String => Prop(element, name).GetString(),
        JsonValueKind.Number => Prop(element, name).GetRawText(),
        _ => null
    };

    /// <summary>Builds a contact from the fields a source gives, cleaning every one of them. The email is dropped rather than stored malformed, and the fact is recorded as a problem.</summary>
    public static ImportContact Contact(string externalId, string? name, string? email, string? phone, string? company, string? location, string? country, List<ImportProblem> problems)
    {
        // Only an address that was given and failed normalisation is reported. A missing email is
        // not a problem.
        var normalised = ContactRules.NormalizeEmail(email);
        if (!string.IsNullOrWhiteSpace(email) && normalised is null)
            problems.Add(new ImportProblem("contact", externalId, "The email address is not valid; the contact is imported without it."));

        return new ImportContact
        {
            ExternalId = externalId,
            Name = ContactRules.Clean(name, MaxExternalIdLength),
            Email = normalised is null ? null : ContactRules.Clean(email, 254),
            EmailNormalized = normalised,
            Phone = ContactRules.Clean(phone, 40),
            Company = ContactRules.Clean(company, 120),
            Location = ContactRules.Clean(location, 120),
            Country = ContactRules.Clean(country, 60)
        };
    }

    /// <summary>Normalises an agent's label into what can be stored, dropping one that cannot be.</summary>
    public static string? LabelName(string? raw)
    {
        return SelriTo.Web.Util.ConversationLabels.NormalizeName(raw, out _);
    }

    /// <summary>Adds a label name to a list without keeping a duplicate, and without having to read the stored labels to do it.</summary>
    public static void AddLabel(List<string> labels, string? raw)
    {
        var name = LabelName(raw);
        // The duplicate check ignores case, so "Billing" and "billing" become one label, and the
        // spelling that arrived first is kept.
        if (name is not null && !labels.Contains(name, StringComparer.OrdinalIgnoreCase))
            labels.Add(name);
    }

    /// <summary>The note left behind for a message's attachments, which are not copied.</summary>
    public static string AttachmentNote(int count) => count == 1 ? "[1 attachment was not imported]" : $"[{count} attachments were not imported]";

    /// <summary>Joins a message body to the note left for its attachments, leaving the body as it is when there were none.</summary>
    public static string WithAttachments(string text, int attachments)
    {
        if (attachments <= 0) return text;

        var note = AttachmentNote(attachments);

        // A body that is empty after cleaning becomes just the note, so an attachment-only message
        // still has text.
        return text.Length == 0 ? note : text + "\n" + note;
    }
}
