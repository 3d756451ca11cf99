using System.Linq;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelriTo.Core.Domain;

namespace SelriTo.Web.Channels;

/// <summary>
/// The pure, testable rules behind channel surveys: parsing the channel's survey settings, when
/// an NPS survey is due, the prompt text, and reading replies back as a CSAT rating or an NPS
/// score. Nothing here touches the database.
///
/// CSAT follows a resolved support session; NPS is a periodic invitation. Customers reply to the
/// prompt with a score, or tap a button carrying <see cref="PayloadPrefix"/> on channels that can
/// show buttons. Reply text comes from the customer, so it is capped and matched on exhaustively
/// rather than echoed into anything.
/// </summary>
public static class ChannelSurveyRules
{
    public const int DefaultWindowHours = 24;

    public const int MinWindowHours = 1;

    public const int MaxWindowHours = 168;

    public const int DefaultNpsIntervalDays = 90;

    public const int MinNpsIntervalDays = 7;

    public const int MaxNpsIntervalDays = 730;

    public const int MaxQuestionLength = 500;

    public const int MaxCommentLength = 1000;

    /// <summary>Defaults for the wording when a separate question is not configured.</summary>
    public const string DefaultCsatQuestion = "How would you rate the help you received?";

    public const string DefaultNpsQuestion = "How likely are you to recommend us to a friend or colleague?";

    /// <summary>The asks that follow the question.</summary>
    public const string CsatInstruction = "Reply with a number from 1 (poor) to 5 (excellent).";

    public const string NpsInstruction = "Reply with a number from 0 (not at all likely) to 10 (extremely likely).";

    /// <summary>The closing after a rating.</summary>
    public const string ThanksText = "Thank you for your feedback! " +
        "If you would like to tell us more, just reply with a comment.";

    /// <summary>Carried in an interactive option's id and a quick reply's payload.</summary>
    public const string PayloadPrefix = "SELRITO_SURVEY_";

    /// <summary>
    /// Whether surveys run on a channel at all. Twilio Voice is excluded because it has no way to
    /// reply: a survey message would be spoken and then could only time out.
    /// </summary>
    public static bool Supports(string channelType) =>
        channelType is not null and not "twilio_voice" &&
        ChannelTypes.Get(channelType) is not null;

    /// <summary>Whether a channel can show tappable buttons for the ask.</summary>
    public static bool HasButtons(string channelType, string kind) => channelType switch
    {
        "telegram" or "messenger" or "instagram" or "line" => true,
        "whatsapp" => kind == "csat",
        _ => false,
    };

    /// <summary>The accepted numbers for a kind, in order, for showing as choices.</summary>
    public static IReadOnlyList<string> Choices(string kind) => kind == "nps"
        ? Enumerable.Range(0, 11).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray()
        : Enumerable.Range(1, 5).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray();

    /// <summary>The inclusive range a kind's reply must fall in.</summary>
    public static (int Min, int Max) Range(string kind) => kind == "nps" ? (0, 10) : (1, 5);

    /// <summary>
    /// The number is read from the whole reply: "8/10" or "4 stars!" gives 8 or 4. The denominator
    /// is not compared with the kind, so only the range check in ParseRating limits the number.
    /// </summary>
    private static readonly Regex Rating = new(
        @"^(?<n>\d{1,2})\s*(?:/\s*(?:5|10))?\s*(?:stars?|points?|⭐+)?\s*[.!]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lines are trimmed before this is tested, so a customer's own line starting "From: " also
    /// ends their text there.
    /// </summary>
    private static readonly Regex QuoteHeader = new(
        @"^(On .+ wrote:|-{2,}\s*Original Message\s*-{2,}|From: .+)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A settings document in the shape the inbox editor sends and the server stores. A missing or
    /// malformed document yields <see cref="SurveySettings.Off"/>.
    /// </summary>
    public static SurveySettings Parse(string? json)
    {
        // Null, empty and whitespace-only documents all read as surveys off.
        if (string.IsNullOrWhiteSpace(json))
        {
            return SurveySettings.Off;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return SurveySettings.Off;
            }

            // Out-of-range numbers are clamped rather than rejected: windowHours 500 reads as 168
            // and 0 as 1.
            return new SurveySettings(
                GetBool(root, "enabled"),
                GetText(root, "question"),
                GetInt(root, "windowHours", DefaultWindowHours, MinWindowHours, MaxWindowHours),
                GetBool(root, "npsEnabled"),
                GetInt(root, "npsIntervalDays", DefaultNpsIntervalDays,
                    MinNpsIntervalDays, MaxNpsIntervalDays),
                GetText(root, "npsQuestion"));
        }
        catch (JsonException)
        {
            // A bad settings document must not take the channel's whole API down with it; treat
            // it as surveys off and let the admin save a corrected one.
            return SurveySettings.Off;
        }
    }

    /// <summary>
    /// The survey settings for a newly created inbox: CSAT on where the channel supports surveys,
    /// and <see langword="null"/> where it does not or the channel is the built-in API.
    /// </summary>
    public static string? NewInboxJson(string channelType)
    {
        // Any channel Supports accepts, other than the API channel, starts with CSAT on.
        if (!Supports(channelType) || channelType == "api")
        {
            return null;
        }

        // Only Enabled differs from Off; every other field keeps Off's values.
        return Serialize(SurveySettings.Off with { Enabled = true });
    }

    /// <summary>
    /// These property names must stay the same as the ones Parse reads, or a saved document loses
    /// its values on the next read.
    /// </summary>
    public static string Serialize(SurveySettings s) => JsonSerializer.Serialize(new
    {
        enabled = s.Enabled,
        question = s.Question,
        windowHours = s.WindowHours,
        npsEnabled = s.NpsEnabled,
        npsIntervalDays = s.NpsIntervalDays,
        npsQuestion = s.NpsQuestion,
    });

    /// <summary>The error message for settings out of range, or <see langword="null"/> when they are valid.</summary>
    public static string? Validate(int windowHours, int npsIntervalDays, string? question, string? npsQuestion)
    {
        if (windowHours is < MinWindowHours or > MaxWindowHours)
        {
            return $"windowHours must be between {MinWindowHours} and {MaxWindowHours}.";
        }

        if (npsIntervalDays is < MinNpsIntervalDays or > MaxNpsIntervalDays)
        {
            return $"npsIntervalDays must be between {MinNpsIntervalDays} and {MaxNpsIntervalDays}.";
        }

        // Lengths are measured after trimming, the same way GetText trims before it cuts to
        // MaxQuestionLength.
        if ((question?.Trim().Length ?? 0) > MaxQuestionLength ||
            (npsQuestion?.Trim().Length ?? 0) > MaxQuestionLength)
        {
            return $"A question must be at most {MaxQuestionLength} characters.";
        }

        return null;
    }

    /// <summary>
    /// The survey message: the configured or default question and the instruction, with the
    /// rating page's link when there is one.
    /// </summary>
    public static string MessageText(SurveySettings settings, string kind, string? ratingLink)
    {
        var nps = kind == "nps";
        var question = (nps ? settings.NpsQuestion : settings.Question)
            ?? (nps ? DefaultNpsQuestion : DefaultCsatQuestion);
        var instruction = nps ? NpsInstruction : CsatInstruction;
        if (ratingLink is null)
        {
            return question + "\n" + instruction;
        }

        // The instruction's first letter is lowered so that it reads as part of the sentence, as
        // in "(Or reply with a number from 1 (poor) to 5 (excellent).)".
        return question + "\n\nRate us here: " + ratingLink + "\n\n(Or " +
            char.ToLowerInvariant(instruction[0]) + instruction[1..] + ")";
    }

    /// <summary>A hashed key for the session's contact, or its visitor when there is no contact.</summary>
    public static string ContactKeyHash(SupportSession session)
    {
        // The "c:" and "v:" prefixes keep a contact id and a visitor id with the same text from
        // hashing alike. When there is a contact, its id is used whatever the visitor is.
        var key = session.ContactId is { } contactId
            ? "c:" + contactId.ToString(CultureInfo.InvariantCulture)
            : "v:" + session.CustomerId;
        // The fixed prefix keeps these hashes apart from other SHA-256 hashes of the same ids. The
        // result is always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("selrito-survey-contact:" + key)))
            .ToLowerInvariant();
    }

    /// <summary>Whether an NPS survey is due: enabled, and never sent or sent at least the interval ago.</summary>
    public static bool NpsDue(SurveySettings settings, DateTime? lastNpsSentUtc, DateTime nowUtc) =>
        settings.NpsEnabled &&
        (lastNpsSentUtc is null || nowUtc - lastNpsSentUtc.Value >= TimeSpan.FromDays(settings.NpsIntervalDays));

    /// <summary>
    /// Only a JSON true counts. The string "true", 1 and a missing property all read as false.
    /// </summary>
    private static bool GetBool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.True;

    private static int GetInt(JsonElement root, string name, int fallback, int min, int max)
    {
        // A fraction such as 12.5 fails TryGetInt32 and falls back to the default instead of being
        // rounded.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Number ||
            !el.TryGetInt32(out var v))
        {
            return fallback;
        }

        return Math.Clamp(v, min, max);
    }

    private static string? GetText(JsonElement root, string name)
    {
        // A blank question reads as null, so MessageText uses the default wording.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(el.GetString()))
        {
            return null;
        }

        return Clamp(el.GetString()!.Trim(), MaxQuestionLength);
    }

    /// <summary>How long after a rating a follow-up comment is still accepted.</summary>
    public static readonly TimeSpan CommentWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// The customer's own text, without what their mail client quoted. Everything from the first
    /// quoted line or quote header is dropped.
    /// </summary>
    public static string OwnText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Lines are trimmed before the header check, so an indented "> ..." still counts as a quote.
        var own = new List<string>();
        // Everything after the first quote line is dropped, even unquoted text below it. Blank
        // lines above it are kept until the final trim.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('>') || QuoteHeader.IsMatch(line))
            {
                break;
            }

            own.Add(line);
        }

        return string.Join("\n", own).Trim();
    }

    /// <summary>
    /// The rating a customer's reply gives for a survey of this kind, or <see langword="null"/>
    /// when it is not one. A button payload, a bare number (optionally "/5", "/10", "stars" or
    /// "points"), and for CSAT a thumbs up or down or a row of stars are understood; the result
    /// must fall in the kind's range. Matching is on the whole reply, so a number inside a
    /// sentence is not read as a rating.
    /// </summary>
    public static int? ParseRating(string? text, string kind)
    {
        var own = OwnText(text);
        // A rating reply is short, so anything over 40 characters is taken as not a rating before
        // any matching work is done.
        if (own.Length == 0 || own.Length > 40)
        {
            return null;
        }

        // Any kind other than "nps" gets the CSAT range of 1-5.
        var (min, max) = Range(kind);
        int? digit = null;

        if (own.StartsWith(PayloadPrefix, StringComparison.Ordinal))
        {
            // NumberStyles.None allows digits only, so "SELRITO_SURVEY_7" gives 7, while a sign or
            // space gives null. A payload never falls through to the text rules.
            digit = int.TryParse(own[PayloadPrefix.Length..], NumberStyles.None,
                CultureInfo.InvariantCulture, out var payloaded) ? payloaded : null;
        }
        else
        {
            // The keycap mark and the emoji variation selector are dropped, so 2️⃣ reads as 2.
            var sb = new StringBuilder();
            for (var i = 0; i < own.Length; i++)
            {
                var c = own[i];
                if (c is '\u20e3' or '\ufe0f')
                {
                    continue;
                }

                if (char.IsHighSurrogate(c) && i + 1 < own.Length &&
                    own[i + 1] is >= '\udffb' and <= '\udfff' && c == '\ud83c')
                {
                    // A skin tone modifier is dropped, so a toned thumb reads as the plain one.
                    i++;
                    continue;
                }

                sb.Append(c);
            }

            var body = sb.ToString().Trim();

            if (kind == "csat")
            {
                // Thumbs are understood for CSAT only. For NPS they fail the regex below and give
                // null.
                if (body is "👍")
                {
                    return 5;
                }

                if (body is "👎")
                {
                    return 1;
                }

                var stars = body.Replace(" ", "", StringComparison.Ordinal);
                // Both star characters are single UTF-16 units, so "⭐ ⭐ ⭐" counts as 3. Six or
                // more stars fall outside the range and give null.
                if (stars.Length > 0 && stars.All(ch => ch is '\u2b50' or '\u2605'))
                {
                    digit = stars.Length;
                }
            }

            // A mixed reply such as "4 ⭐" is not a pure star row, so the regex reads it as 4.
            if (digit is null)
            {
                var m = Rating.Match(body);
                if (m.Success)
                {
                    digit = int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
                }
            }
        }

        return digit is not null && digit >= min && digit <= max ? digit : null;
    }

    /// <summary>
    /// Whether a reply reads as a follow-up comment: some text that is not a question and not
    /// itself a rating.
    /// </summary>
    public static bool LooksLikeComment(string? ownText, string kind)
    {
        // The fullwidth '？' is checked as well as '?'. A reply that parses as a rating is never a
        // comment.
        if (string.IsNullOrWhiteSpace(ownText) || ownText.Contains('?') || ownText.Contains('？'))
        {
            return false;
        }

        return ParseRating(ownText, kind) is null;
    }

    /// <summary>The NPS counts and score for a set of scores; scores outside 0-10 are ignored.</summary>
    public static NpsSummary Summarise(IEnumerable<int> scores)
    {
        int promoters = 0, passives = 0, detractors = 0;
        foreach (var n in scores)
        {
            if (n is < 0 or > 10)
            {
                continue;
            }
            // Promoter is 9-10, passive is 7-8, anything below is a detractor.
            if (n >= 9)
            {
                promoters++;
            }
            else if (n >= 7)
            {
                passives++;
            }
            else
            {
                detractors++;
            }
        }

        var total = promoters + passives + detractors;
        // With 5 promoters, 3 passives and 2 detractors, the score is 100 × (5 − 2) / 10 = 30.0,
        // and it always falls between -100 and 100. With no valid scores it is null, so no data is
        // not shown as 0.
        double? score = total == 0 ? null : Math.Round(100.0 * (promoters - detractors) / total, 1);

        return new NpsSummary(total, promoters, passives, detractors, score);
    }

    /// <summary>The NPS category of a score, the divider the standard defines.</summary>
    public static string Category(int npsScore) =>
        npsScore >= 9 ? "promoter" : npsScore >= 7 ? "passive" : "detractor";

    private static string Clamp(string value, int max) =>
        value.Length <= max ? value : value[..max];
}

public sealed record NpsSummary(int Responses, int Promoters, int Passives, int Detractors,
    double? Score);
