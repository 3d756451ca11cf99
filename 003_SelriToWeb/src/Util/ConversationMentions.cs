using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>
/// `@login` mentions inside an internal note: the pure half.
///
/// A mention is a whole login preceded by a space or the start of the note, and
/// never part of a longer token - that is what keeps an email address from
/// yielding a mention out of its local part. What comes after `@` runs to the
/// next character outside the login set, so trailing dots and dashes are
/// trimmed before it is matched.
///
/// Logins are matched case-insensitively against the known set and reported
/// back as they are registered; a name that resolves to nobody is just words.
/// </summary>
public static partial class ConversationMentions
{
    public const int MaxNoteLength = 4000;

    /// <summary>The most mentions a single note resolves to.</summary>
    public const int MaxMentionsPerNote = 20;

    // `(?<![\w@.])` is why an email address never resolves: the `@` inside
    // `demo.agent@example.com` is preceded by a word character, the one at the
    // start of a line or after a space is not.
    [GeneratedRegex(@"(?<![\w@.])@([A-Za-z0-9_.\-]{1,50})")]
    private static partial Regex MentionPattern();

    /// <summary>
    /// The distinct known logins a note mentions, in the order written, as the
    /// registered login rather than however the note happened to be
    /// capitalised. Matching is case-insensitive and the returned spelling is
    /// the login's own.
    /// Capped at <see cref="MaxMentionsPerNote"/>.
    /// </summary>
    public static IReadOnlyList<string> Resolve(string body, IEnumerable<string> knownLogins)
    {
        var found = new List<string>();
        // A blank note returns the empty list before knownLogins is enumerated.
        if (string.IsNullOrWhiteSpace(body))
            return found;
        // TryAdd keeps the first spelling when two registered logins differ only in case, so that
        // spelling is the one reported.
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var login in knownLogins)
            if (!string.IsNullOrWhiteSpace(login))
                known.TryAdd(login, login);
        foreach (Match m in MentionPattern().Matches(body))
        {
            // A mention closing a sentence, "@agent." or "@agent-", is looked up as "agent".
            var mention = m.Groups[1].Value.TrimEnd('.', '-');
            // `TryGetValue` under `StringComparer.OrdinalIgnoreCase`: a mention in a
            // different case is the same login and comes back as registered.
            if (known.TryGetValue(mention, out var login) && !found.Contains(login, StringComparer.OrdinalIgnoreCase))
            {
                found.Add(login);
                // The cap counts distinct resolved logins. Unknown names and repeats do not use up
                // a slot.
                if (found.Count >= MaxMentionsPerNote)
                    break;
            }
        }
        return found;
    }

    /// <summary>
    /// The note body as stored, or null for anything not accepted: blank (there
    /// is nothing to keep), or past the cap (the note is refused, not trimmed).
    /// Surrounding whitespace is trimmed.
    /// </summary>
    public static string NormalizeBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        var trimmed = body.Trim();
        // Length is checked after trimming, so a 4000-character note with surrounding blank lines
        // is still accepted.
        return trimmed.Length > MaxNoteLength ? null : trimmed;
    }
}
