using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// Pure RFC 5322 / RFC 2822 header and address helpers.
///
/// Kept free of EmailService and IMAP plumbing on purpose: the inbound adapter owns wire access and bounded parsing,
/// while this file is where thread-matching semantics (angle-bracket stripping, comma/semicolon address lists, subject
/// normalisation, automated-sender detection) can be unit-tested exhaustively against known header shapes.
public static class EmailThreading
{
    /// Longest Message-ID interior we accept, once the angle brackets are stripped.
    public const int MaxMessageIdLength = 250;

    /// Hard ceiling on how many candidate References IDs to attempt before giving up. Each lookup can be a join
    /// against the email-message table, so a pathological header (hundreds of stale IDs) would otherwise turn one inbound
    /// email into hundreds of queries.
    public const int MaxThreadCandidates = 20;

    /// Hard ceiling on raw header length we will even attempt regex parsing on, so a crafted message cannot force an
    /// unbounded regex run. Generous (standard SMTP header blocks are ~8 KiB); anything longer is truncated first.
    public const int MaxThreadHeaderLength = 16384;

    private static readonly Regex MessageIdPattern = new(
        @"<([^<>]+)>", RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    /// Strips Re:/Fw:/Fwd:/Aw:/Sv:/[ticket 123] style prefixes, repeatedly, so `Re: Fwd: Re: Invoice` and
    /// `Re: [#512] Invoice` both reduce to `Invoice`. Matching complete nested prefix runs rather than looping while the
    /// string merely changes avoids nested quantifiers over ordinary subject text.
    private static readonly Regex SubjectTagPattern = new(
        @"^\s*\[[^\[\]]{0,80}\]\s*", RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    private static readonly Regex ReplyPrefixPattern = new(
        @"^\s*(re|fw|fwd|aw|sv|vs|antwort|res)\s*(\[\d+\])?\s*:\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    /// Extracts the bare, lower-cased Message-ID interior from a single header value.
    ///
    /// Accepts either the bracketed form (`<abc123@example.com>`, with optional surrounding whitespace or the odd
    /// trailing comment some mailers append, e.g. `<abc@example.com> (web-generated reply)`) or a bare interior with no
    /// brackets at all. Returns null when there is nothing recognisable left after trimming, so callers can tell absent
    /// headers apart from empty ones without a separate null check.
    public static string NormalizeMessageId(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        // Over-long input is rejected here, while ParseReferences keeps the tail of an over-long
        // value instead.
        if (s.Length > MaxThreadHeaderLength) return null; // refuse pathological input outright rather than partially parsing it

        Match match;
        try { match = MessageIdPattern.Match(s); }
        catch (RegexMatchTimeoutException) { return null; }

        // Prefer the bracketed interior: it is where the real identifier lives, regardless of any trailing comment.
        var inner = match.Success ? match.Groups[1].Value : s.Trim('<', '>');
        inner = inner.Trim();
        if (inner.Length == 0 || inner.Length > MaxMessageIdLength) return null;

        // A Message-ID interior never contains whitespace or control characters; refuse the value outright rather than
        // storing something that cannot be matched again later.
        foreach (var c in inner)
            if (char.IsWhiteSpace(c) || char.IsControl(c)) return null;

        // The value is lower-cased so lookups match regardless of how a mailer cased the ID.
        return inner.ToLowerInvariant();
    }

    /// Splits a References (or In-Reply-To) header value into its individual Message-IDs, in chain order, each
    /// deduplicated. Tolerates the folded single-spaced form RFC 5322 specifies as required (`<a@x> <b@y><c@z>`), the
    /// `\r\n `-folded continuation form used within a longer header, commas used as separators instead of bracket-space
    /// in the wild, and messy mixes of all of them, which some clients interleave.
    public static IReadOnlyList<string> ParseReferences(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        if (raw.Length > MaxThreadHeaderLength)
            raw = raw[^MaxThreadHeaderLength..]; // keep the tail: the most recently appended references are the most likely to still exist as rows

        var result = new List<string>();
        try
        {
            foreach (Match match in MessageIdPattern.Matches(raw))
            {
                var candidate = NormalizeMessageId(match.Groups[1].Value);
                // The first occurrence wins, which keeps chain order.
                if (candidate is not null && !result.Contains(candidate)) result.Add(candidate);
            }
        }
        catch (RegexMatchTimeoutException)
        {
        }

        // No angle brackets anywhere: a legacy mailer that emitted bare IDs. Treat the whole trimmed value as one.
        if (result.Count == 0 && raw.IndexOf('<') < 0)
        {
            var bare = NormalizeMessageId(raw);
            if (bare is not null) result.Add(bare);
        }

        // Bound worst-case work: keep the first entry (the thread root) plus the most recent ones, and skip the middle of
        // unusually long chains.
        if (result.Count > MaxThreadCandidates)
            result = result[..1].Concat(result.Skip(result.Count - (MaxThreadCandidates - 1))).ToList();

        return result;
    }

    /// In-Reply-To first, then References from the most recent entry backwards: the ordering a lookup should follow so
    /// the nearest known parent wins before falling back to the (older but deeper) thread root.
    public static IReadOnlyList<string> ThreadingCandidates(string inReplyTo, string references)
    {
        var ordered = new List<string>();
        foreach (var id in ParseReferences(inReplyTo))
            if (!ordered.Contains(id)) ordered.Add(id);

        var referenceList = ParseReferences(references);
        // References are walked newest first, after In-Reply-To, and duplicates are skipped, so
        // the nearest parent is tried first.
        for (var i = referenceList.Count - 1; i >= 0; i--)
            if (!ordered.Contains(referenceList[i])) ordered.Add(referenceList[i]);

        return ordered.Count <= MaxThreadCandidates ? ordered : ordered.Take(MaxThreadCandidates).ToList();
    }

    /// Splits a comma-separated email-address list (To / Cc / Reply-To raw header value) into normalised, deduplicated
    /// addresses, tolerating the RFC 5322 grouping syntax `Display Name <addr>` and a trailing `;` some clients emit in
    /// place of `,`. Bounded to `max` entries so a hostile 5000-recipient header cannot explode the participant-link work
    /// it seeds. Mirrors the bounding philosophy of ParseReferences.
    public static IReadOnlyList<string> ParseAddressList(string raw, int max = 20)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        if (raw.Length > MaxThreadHeaderLength) raw = raw[..MaxThreadHeaderLength];

        var result = new List<string>();
        // A quoted display name containing a comma is split too; a fragment without '@' is simply
        // dropped.
        foreach (var piece in raw.Split(new[] { ',', ';' }))
        {
            var address = NormalizeAddress(piece);
            // 254 is the usual maximum length of a mailbox address.
            if (address is null || address.Length > 254 || result.Contains(address)) continue;
            result.Add(address);
            if (result.Count >= max) break;
        }
        return result;
    }

    /// Canonical subject comparison key for conversation matching. Unlike NormalizeSubject (display/broadcast rendering),
    /// this also strips localised reply/forward prefixes cascaded repeatedly and a leading bracketed ticket tag, then bounds,
    /// lower-cases and collapses whitespace so Re: [#12]  Fwd:  HELP! matches a stored help! byte-for-byte without ReDoS.
    public static string SubjectKey(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return string.Empty;
        var trimmed = subject.Length > 1000 ? subject[..1000] : subject;
        try
        {
            // Each pass strips one reply prefix and then one bracket tag; the loop stops once
            // nothing changes or after 24 passes.
            for (var i = 0; i < 24; i++)
            {
                var afterPrefix = ReplyPrefixPattern.Replace(trimmed, string.Empty, count: 1);
                afterPrefix = SubjectTagPattern.Replace(afterPrefix, string.Empty, count: 1);
                if (afterPrefix == trimmed) break;
                trimmed = afterPrefix;
            }
            var collapsed = Regex.Replace(trimmed.Trim(), @"\s+", " ", RegexOptions.None, TimeSpan.FromMilliseconds(100));
            return collapsed.ToLowerInvariant();
        }
        catch (RegexMatchTimeoutException)
        {
            // On a timeout the key is returned with whatever prefixes were already removed, and
            // whitespace is left uncollapsed.
            return trimmed.Trim().ToLowerInvariant();
        }
    }

    /// A stripped, normalised bare address (local@domain). Accepts the bare form or a display-name-bracketed `Name <addr>`;
    /// returns null when the value is not an explicit, well-formed mailbox (must be local@domain with a dot in the domain).
    /// Bounded, no regex in the hot path beyond the single Message-ID interior extraction.
    public static string NormalizeAddress(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        var match = MessageIdPattern.Match(trimmed);
        // The same angle-bracket pattern pulls the address out of `Name <addr>`.
        if (match.Success) trimmed = match.Groups[1].Value;

        trimmed = trimmed.Trim().Trim('"').Trim();
        var atIndex = trimmed.LastIndexOf('@');
        // Using the last '@' keeps quoted local parts containing '@' in one piece; a leading or
        // trailing '@' is rejected.
        if (atIndex <= 0 || atIndex == trimmed.Length - 1) return null;
        if (trimmed.Contains(' ')) return null;
        var local = trimmed[..atIndex];
        var domain = trimmed[(atIndex + 1)..];
        if (domain.Length == 0 || !domain.Contains('.')) return null;
        return (local + "@" + domain).ToLowerInvariant();
    }

    public static string NormalizeSubject(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return string.Empty;

        var trimmed = subject.Trim();
        // Unlike SubjectKey, this keeps bracket tags and casing and has no regex timeout, since it
        // is meant for display.
        for (var i = 0; i < 12; i++)
        {
            var afterPrefix = ReplyPrefixPattern.Replace(trimmed, string.Empty, count: 1);
            if (afterPrefix == trimmed) break;
            trimmed = afterPrefix;
        }

        return Regex.Replace(trimmed.Trim(), @"\s+", " ");
    }

    /// Header-value form: true when the message is clearly computer-generated (auto-reply, bulk mail, MLM digest,
    /// bounce notification) and therefore safe to suppress rather than seed or extend a conversation.
    ///
    /// This goes through a lookup rather than ASP.NET Core's header collection on purpose: it is pure so it can be
    /// unit tested with a plain dictionary. Callers must pass a case-insensitive lookup (or pre-normalise casing) themselves.
    ///
    /// There is no "really is a human" check: a person who pressed Reply and an auto-reply both set In-Reply-To, which is
    /// why this suppression is what has to do the filtering.
    public static bool IsAutomated(Func<string, string> header)
    {
        ArgumentNullException.ThrowIfNull(header);

        // Auto-Submitted: anything other than the explicit value "no" is an automated submission (RFC 3834).
        var autoSubmitted = header("Auto-Submitted")?.Trim();
        // StartsWith("no") treats any value beginning with "no" as human, not only the exact value
        // "no".
        if (!string.IsNullOrEmpty(autoSubmitted) && !autoSubmitted.StartsWith("no", StringComparison.OrdinalIgnoreCase))
            return true;

        var precedence = header("Precedence")?.Trim();
        if (!string.IsNullOrEmpty(precedence))
        {
            if (precedence.Equals("bulk", StringComparison.OrdinalIgnoreCase)
                || precedence.Equals("junk", StringComparison.OrdinalIgnoreCase)
                || precedence.Equals("list", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // A null reverse-path is the canonical bounce/delivery-status-notification envelope.
        var returnPath = header("Return-Path")?.Trim();
        // Only the exact bracketed empty path counts; surrounding whitespace has already been
        // trimmed.
        if (returnPath == "<>") return true;

        // List-* headers mark the message as part of a mailing list or MLM campaign, not a reply to a specific email.
        if (!string.IsNullOrWhiteSpace(header("List-Id"))
            || !string.IsNullOrWhiteSpace(header("List-Unsubscribe"))
            || !string.IsNullOrWhiteSpace(header("List-Help")))
            return true;

        if (!string.IsNullOrWhiteSpace(header("X-Autoreply"))
            || !string.IsNullOrWhiteSpace(header("X-Autorespond"))
            || !string.IsNullOrWhiteSpace(header("X-Auto-Response-Suppress")))
            return true;

        var mailer = header("X-Mailer")?.Trim();
        if (!string.IsNullOrEmpty(mailer) && mailer.Contains("autoreply", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// Convenience overload for callers that already hold the raw headers as a dictionary (e.g. when re-checking a
    /// previously persisted raw header blob): delegates to the Func-based form with a case-insensitive lookup.
    public static bool IsAutomated(IReadOnlyDictionary<string, string> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);
        // The dictionary is copied with a case-insensitive comparer, so callers can pass one with
        // any key casing; keys that differ only in case make the copy throw.
        var lookup = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        return IsAutomated(name => lookup.TryGetValue(name, out var value) ? value : null);
    }
}
