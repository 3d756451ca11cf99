using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Util;

/// <summary>
/// The trust boundary of the inbound email gateway — pure decision logic,
/// kept free of transport types so it is unit-testable without a web host.
/// </summary>
public static class InboundEmail
{
    /// <summary>
    /// Decides whether one inbound message should be stored. Every clamp and
    /// normalisation of the stored <see cref="InboundEmailFields"/> happens here.
    /// </summary>
    public static InboundEmailResult Evaluate(InboundEmailPayload payload)
    {
        // Automated mail is screened before any validation, so a bounce with a malformed sender is
        // ignored rather than rejected.
        if (payload.Headers is { Count: > 0 } headers && EmailThreading.IsAutomated(payload.Headers))
            return Ignored("Automated message (autoresponder, bounce, or list mail)");

        var address = EmailThreading.NormalizeAddress(payload.From);
        if (address is null)
            return Rejected("A usable From address is required");
        // The address is rejected rather than clamped, because cutting it short would give a
        // different address.
        if (address.Length > MaxAddressLength)
            return Rejected("From address exceeds the maximum length");

        // Trimmed before the emptiness check, so a body of only whitespace counts as empty.
        var body = (payload.Body ?? string.Empty).Trim();
        var subject = EmailThreading.NormalizeSubject(payload.Subject);
        if (body.Length == 0 && subject.Length == 0)
            return Rejected("Message has no subject or body");

        var fields = new InboundEmailFields(
            FromAddress: address,
            DisplayName: DeriveDisplayName(payload.From, address),
            Subject: Clamp(subject, MaxSubjectLength),
            Body: Clamp(body, MaxBodyLength),
            MessageId: EmailThreading.NormalizeMessageId(payload.MessageId),
            ThreadCandidates: EmailThreading.ThreadingCandidates(payload.InReplyTo, payload.References),
            Verification: Verify(payload, out var verificationDetail),
            VerificationDetail: verificationDetail);
        return new InboundEmailResult(InboundEmailOutcome.Accepted, null, fields);
    }

    /// <summary>
    /// Whether the caller's shared secret satisfies <paramref name="configured"/>.
    /// Empty configuration means the gateway is disabled, so it never matches.
    /// </summary>
    public static bool SecretMatches(string? configured, string? presented)
    {
        // A blank or whitespace-only configured secret disables the gateway, even when the
        // presented value is also blank.
        if (string.IsNullOrWhiteSpace(configured))
            return false;
        if (string.IsNullOrEmpty(presented))
            return false;
        var expected = Encoding.UTF8.GetBytes(configured);
        var actual = Encoding.UTF8.GetBytes(presented);
        // FixedTimeEquals takes the same time for any contents of equal length, so the shared
        // secret is not revealed through timing.
        return expected.Length == actual.Length
            && CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Appends a reply to the stored extract. When the reply's subject does not
    /// already appear in the conversation it is written as a header line, so the
    /// conversation stays readable.
    /// On overflow the <em>newest</em> message is kept, with a marker where
    /// older text was cut.
    /// </summary>
    public static string AppendReply(string? existing, string? subject, string body)
    {
        // True when the stored text already contains the subject, ignoring case; such a reply is
        // stored as its body alone.
        var subjectIsNew = !string.IsNullOrEmpty(subject)
            && existing is not null
            && existing.Contains(subject, StringComparison.OrdinalIgnoreCase);
        var entry = string.IsNullOrEmpty(subject) || subjectIsNew ? body : subject + "\n\n" + body;

        if (string.IsNullOrWhiteSpace(existing))
            return Clamp(entry, MaxConversationLength);

        var stitched = existing.TrimEnd() + "\n\n--- reply ---\n\n" + entry;
        if (stitched.Length <= MaxConversationLength)
            return stitched;

        // Keeps the last MaxConversationLength characters, so the newest reply survives and the
        // oldest text is cut.
        var tail = stitched[^MaxConversationLength..];
        return "[earlier messages truncated]\n\n" + tail;
    }

    /// <summary>
    /// Derives sender authentication from gateway-supplied evidence: the
    /// structured SPF/DKIM/DMARC fields where present and otherwise the
    /// standard <c>Authentication-Results</c> header.
    /// </summary>
    public static SenderVerification Verify(
        InboundEmailPayload payload, out string? detail)
    {
        var results = new List<(string Method, string Result)>();
        Note("spf", payload.Spf);
        Note("dkim", payload.Dkim);
        Note("dmarc", payload.Dmarc);

        // The header is consulted only when no structured field gave a verdict, so structured
        // fields always win. Header names are compared by hand because the dictionary's key
        // comparer is not known here. Only the first Authentication-Results header counts: the
        // receiving server puts its own on top, so any later one was written upstream.
        if (results.Count == 0 && payload.Headers is { } h)
        {
            foreach (var (name, value) in h)
            {
                if (!string.Equals(name, "Authentication-Results", StringComparison.OrdinalIgnoreCase)
                    || value is null)
                    continue;
                // Each match yields a method and its verdict word; for example "spf=pass
                // smtp.mailfrom=x" gives ("spf", "pass"). The method is lowercased because the
                // pattern ignores case.
                foreach (Match match in AuthResult.Matches(value))
                    Note(match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value);
                break;
            }
        }

        // For example "spf=pass, dkim=fail"; this text is shown in UnverifiedWarning.
        detail = results.Count == 0
            ? null
            : string.Join(", ", results.Select(r => $"{r.Method}={r.Result}"));
        if (results.Count == 0)
            return SenderVerification.Unknown;

        // DMARC speaks for the domain the message is addressed as, so its
        // verdict carries most weight.
        var dmarc = results.Where(r => r.Method == "dmarc").Select(r => r.Result).ToList();
        if (dmarc.Contains("pass"))
            return SenderVerification.Pass;
        if (dmarc.Any(IsFailure))
            return SenderVerification.Fail;
        // Reached only when DMARC is absent or inconclusive (for example "none"); then any SPF or
        // DKIM pass is enough.
        if (results.Any(r => r.Method != "dmarc" && r.Result == "pass"))
            return SenderVerification.Pass;
        var others = results.Where(r => r.Method != "dmarc").ToList();
        // Fail only when every SPF/DKIM verdict is a failure or "none" and at least one is a
        // failure. For example, spf=softfail with dkim=none gives Fail, while spf=fail with
        // dkim=neutral gives Unknown.
        if (others.Count > 0
            && others.All(r => IsFailure(r.Result) || r.Result == "none")
            && others.Any(r => IsFailure(r.Result)))
            return SenderVerification.Fail;
        return SenderVerification.Unknown;

        void Note(string method, string? value)
        {
            var normalized = value?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(normalized))
                return;
            // Keep the verdict, drop the parenthetical/version noise after it.
            results.Add((method, normalized.Split(new[] { ' ', ';', '(' })[0]));
        }

        static bool IsFailure(string r) =>
            r is "fail" or "softfail" or "permerror" or "reject" or "quarantine";
    }

    static readonly Regex AuthResult =
        new(@"\b(spf|dkim|dmarc)\s*=\s*([a-z]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The header added to a message whose sender failed
    /// verification — shown to the agent so it knows not to trust it.</summary>
    public static string UnverifiedWarning(InboundEmailFields fields)
        => $"[Sender not verified: the mail gateway reported {fields.VerificationDetail ?? "a failed check"}. " +
           $"This message may not be from {fields.FromAddress}; it was not added to that sender's existing " +
           $"conversation or contact.]";

    // ---- Internals --------------------------------------------------------

    static string DeriveDisplayName(string? rawFrom, string normalizedAddress)
    {
        var local = normalizedAddress.Split('@')[0];
        if (!string.IsNullOrWhiteSpace(rawFrom))
        {
            // `Alice Smith <alice@example.com>` → `Alice Smith`.
            var trimmed = rawFrom.Trim();
            var angle = trimmed.IndexOf('<');
            // The check needs text before '<'; a bare "<a@b>" falls back to the local part.
            if (angle > 0)
            {
                // Strips quotes as well, so "\"Alice Smith\" <a@b>" gives Alice Smith.
                var name = trimmed[..angle].Trim().Trim('"').Trim();
                if (name.Length > 0)
                    return Clamp(name, MaxDisplayNameLength);
            }
        }
        return Clamp(local, MaxDisplayNameLength);
    }

    static string Clamp(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Fields is default on Ignored and Rejected results, so callers must check Outcome before
    /// reading it.
    /// </summary>
    static InboundEmailResult Ignored(string reason) => new(InboundEmailOutcome.Ignored, reason, default);

    static InboundEmailResult Rejected(string reason) => new(InboundEmailOutcome.Rejected, reason, default);

    // ---- Field limits ------------------------------------------------------
    // Oversized subjects and bodies are capped rather than rejected so a long
    // message is still delivered in part.

    public const int MaxAddressLength = 254;
    public const int MaxDisplayNameLength = 50;
    public const int MaxSubjectLength = 255;
    public const int MaxBodyLength = 20_000;

    /// <summary>The stored extract is the agent's whole view of the
    /// conversation, so it is capped independently of the per-message limits.</summary>
    public const int MaxConversationLength = 100_000;
}

/// <summary>What <see cref="InboundEmail.Evaluate"/> concluded.</summary>
public readonly record struct InboundEmailResult(
    InboundEmailOutcome Outcome,
    string? Reason,
    InboundEmailFields Fields);

/// <summary>The normalised, clamped fields of a message that should be stored.</summary>
public readonly record struct InboundEmailFields(
    string FromAddress,
    string DisplayName,
    string Subject,
    string Body,
    string? MessageId,
    IReadOnlyList<string> ThreadCandidates,
    SenderVerification Verification = SenderVerification.Unknown,
    string? VerificationDetail = null);

/// <summary>
/// The raw fields the host submits, before any validation. Kept as its own type
/// so the decision logic can be driven and tested without a web host.
/// </summary>
public readonly record struct InboundEmailPayload(
    string? From,
    string? Subject,
    string? Body,
    string? MessageId = null,
    string? InReplyTo = null,
    string? References = null,
    IReadOnlyDictionary<string, string>? Headers = null,
    string? Spf = null,
    string? Dkim = null,
    string? Dmarc = null);
