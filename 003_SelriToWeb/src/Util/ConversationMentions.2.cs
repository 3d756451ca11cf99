using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>
/// "@login" mentions in conversation notes. Pure so the app and the tests
/// agree on what a mention was. Resolution is against the agents who really
/// exist - "see @everyone..." in a prose note must not page the team.
/// </summary>
public static partial class ConversationMentions
{
    public const int MaxNoteLength = 4000;
    public const int MaxMentionsPerNote = 20;

    /// <summary>
    /// The lookbehind rejects a '@' that follows a word character, '@' or '.', so the domain part
    /// of an email address such as "name@host" is never read as a mention.
    /// </summary>
    [GeneratedRegex(@"(?<![\w@.])@([A-Za-z0-9_.\-]{1,50})")]
    private static partial Regex MentionPattern();

    /// <summary>
    /// Case-insensitive resolution of every "@login" in the note body to one of
    /// the known logins, in order of first appearance, deduplicated. Unknown
    /// tokens and repeats are dropped.
    /// </summary>
    public static IReadOnlyList<string> Resolve(string body, IEnumerable<string> knownLogins)
    {
        var resolved = new List<string>();
        if (string.IsNullOrWhiteSpace(body)) return resolved;

        var byLogin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var login in knownLogins)
        {
            if (string.IsNullOrWhiteSpace(login)) continue;
            // TryAdd keeps the first of two logins that differ only by case, and that one becomes
            // the canonical form.
            byLogin.TryAdd(login, login);
        }

        foreach (Match match in MentionPattern().Matches(body))
        {
            // A trailing '.' or '-' is taken to come from the sentence, so
            // "@login." still resolves to that login.
            var token = match.Groups[1].Value.TrimEnd('.', '-');
            if (!byLogin.TryGetValue(token, out var canonical)) continue;
            // Dedup compares without case, so "@Ann" and "@ann" count once and the first
            // spelling's canonical login is kept.
            if (resolved.Contains(canonical, StringComparer.OrdinalIgnoreCase)) continue;
            resolved.Add(canonical);
            // Twenty resolved logins end the scan; later mentions in the same note are not
            // returned.
            if (resolved.Count >= MaxMentionsPerNote) break;
        }

        return resolved;
    }

    /// <summary>Trims the body; null when there is nothing worth saving.</summary>
    public static string? NormalizeBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        var trimmed = body.Trim();
        // A body over 4000 characters after trimming gives null, the same result as an empty one,
        // not a shortened note.
        return trimmed.Length <= MaxNoteLength ? trimmed : null;
    }
}
