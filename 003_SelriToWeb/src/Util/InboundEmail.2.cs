using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Util
{
    /// <summary>
    /// Validation and normalization for inbound email — the half of the email transport that
    /// <see cref="EmailThreading"/> (reply threading, headers) deliberately leaves alone. Kept
    /// pure and side-effect free so every rule here is unit-testable without a controller,
    /// request, or database behind it.
    /// </summary>
    /// <remarks>
    /// This is the first path through which a message arrives from an untrusted third party (the
    /// gateway forwards whatever a remote sender typed), so it owns the caps, the canonicalization,
    /// and the authentication of that gateway itself.
    /// </remarks>
    public static class InboundEmail
    {
        /// <summary>RFC 5321 section 4.5.3.1's path limit.</summary>
        public const int MaxAddressLength = 254;

        public const int MaxDisplayNameLength = 50;
        public const int MaxSubjectLength = 255;
        public const int MaxBodyLength = 20000;

        /// <summary>
        /// Cap on a conversation's stored email body (the synthesized thread plus all turns).
        /// Without it a sender could grow one conversation without bound by replying repeatedly.
        /// </summary>
        public const int MaxConversationLength = 100000;

        /// <summary>
        /// Constant-time comparison of the gateway's shared secret, so the check cannot be used to
        /// recover the secret byte by byte from response timing.
        /// </summary>
        public static bool SecretMatches(string configured, string presented)
        {
            // An unconfigured or blank secret never matches, so leaving the setting empty cannot
            // accept every request.
            if (string.IsNullOrWhiteSpace(configured) || string.IsNullOrEmpty(presented))
                return false;

            var expected = Encoding.UTF8.GetBytes(configured);
            var actual = Encoding.UTF8.GetBytes(presented);
            // FixedTimeEquals needs spans of equal length to compare them in constant time, so the
            // length check comes first. The comparison is made on UTF-8 bytes, so two secrets that
            // differ only in Unicode normalization do not match.
            return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
        }

        /// <summary>
        /// Decides what an inbound message is and normalizes it. The caller resolves the store and
        /// the threading after this; nothing here touches state.
        /// </summary>
        public static InboundEmailResult Evaluate(InboundEmailPayload payload)
        {
            // Backstop for automated mail when the gateway supplies the raw headers; without
            // them an autoresponder or mailing-list post would still open a "conversation".
            if (payload.Headers is { Count: > 0 } && EmailThreading.IsAutomated(payload.Headers))
                return Ignored("Automated message (autoresponder, bounce, or list mail)");

            // The From header arrives raw. Canonicalizing it here — and validating the
            // canonical form, not the raw string — is what keeps "Alice <a@b.test>" and
            // "a@b.test" from being two different identities downstream.
            var address = EmailThreading.NormalizeAddress(payload.From);
            if (address is null)
                return Rejected("A usable From address is required");
            // The length is checked on the canonical address. An over-long address is rejected
            // rather than clamped, so no truncated address can become an identity.
            if (address.Length > MaxAddressLength)
                return Rejected("From address exceeds the maximum length");

            var body = (payload.Body ?? string.Empty).Trim();
            var subject = EmailThreading.NormalizeSubject(payload.Subject);
            // A message is accepted with only a subject or only a body. The body is checked after
            // Trim, so whitespace alone counts as empty.
            if (body.Length == 0 && subject.Length == 0)
                return Rejected("Message has no subject or body");

            // The subject and body are clamped only after the emptiness check, so clamping never
            // turns a rejected message into an accepted one.
            var fields = new InboundEmailFields(
                FromAddress: address,
                DisplayName: DeriveDisplayName(payload.From, address),
                Subject: Clamp(subject, MaxSubjectLength),
                Body: Clamp(body, MaxBodyLength),
                MessageId: EmailThreading.NormalizeMessageId(payload.MessageId),
                Candidates: EmailThreading.ThreadingCandidates(payload.InReplyTo, payload.References),
                Verification: Verify(payload, out var detail),
                VerificationDetail: detail);

            return new InboundEmailResult(InboundEmailOutcome.Accepted, null, fields);
        }

        /// <summary>
        /// Builds a conversation's email body when a thread already exists — the original
        /// synthesized exchange followed by this message — and trims the front when the result
        /// would exceed <see cref="MaxConversationLength"/>.
        /// </summary>
        public static string AppendReply(string existing, string subject, string body)
        {
            // When the thread already carries this subject, the body alone keeps the transcript clean.
            var repeatsSubject = !string.IsNullOrEmpty(subject)
                                 && existing is not null
                                 && existing.Contains(subject, StringComparison.OrdinalIgnoreCase);
            // The subject is left out when it is empty or already appears anywhere in the existing
            // text. The match is a case-insensitive substring search, so a short subject can also
            // be dropped.
            var entry = string.IsNullOrEmpty(subject) || repeatsSubject ? body : $"{subject}\n\n{body}";

            if (string.IsNullOrWhiteSpace(existing))
                return Clamp(entry, MaxConversationLength);

            // The existing text is trimmed at the end so trailing blank lines do not pile up in
            // front of each separator.
            var combined = existing.TrimEnd() + "\n\n--- reply ---\n\n" + entry;
            if (combined.Length <= MaxConversationLength)
                return combined;

            // Over the cap: keep the tail (the conversation is the latest exchange) and say what
            // was cut rather than silently presenting a partial record as the whole of it.
            var tail = combined.Substring(combined.Length - MaxConversationLength);
            return "[earlier messages truncated]\n\n" + tail;
        }

        /// <summary>
        /// Extracts an SPF/DKIM/DMARC verdict from either a dedicated field (one per method) or the
        /// RFC 8601 <c>Authentication-Results</c> header, which a combined arrives-with-headers
        /// gateway can simply pass through unchanged.
        /// </summary>
        public static SenderVerification Verify(InboundEmailPayload payload, out string detail)
        {
            var results = new List<(string Method, string Value)>();

            void add(string method, string value)
            {
                var normalized = value?.Trim().ToLowerInvariant();
                // Null, empty and whitespace-only values record nothing, so a field the gateway
                // left blank cannot count as a verdict.
                if (string.IsNullOrEmpty(normalized)) return;

                // Keep just the verdict word; strip any trailing reason or property part.
                results.Add((method, normalized.Split(' ', ';', '(')[0]));
            }

            add("spf", payload.Spf);
            add("dkim", payload.Dkim);
            add("dmarc", payload.Dmarc);

            // Header parsing only runs when none of the dedicated fields gave a verdict. The two
            // sources are never merged, so one non-empty Spf field hides every
            // Authentication-Results header. Only the first such header counts: the receiving
            // server puts its own on top, so any later one was written upstream.
            if (results.Count == 0 && payload.Headers is not null)
            {
                foreach (var (key, value) in payload.Headers)
                {
                    if (!string.Equals(key, "Authentication-Results", StringComparison.OrdinalIgnoreCase)
                        || value is null) continue;

                    foreach (Match match in AuthResult.Matches(value))
                        add(match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value);
                    break;
                }
            }

            detail = results.Count == 0
                ? null
                : string.Join(", ", results.Select(r => $"{r.Method}={r.Value}"));

            if (results.Count == 0)
                return SenderVerification.Unknown;

            var dmarc = results.Where(r => r.Method == "dmarc").Select(r => r.Value).ToList();

            // DMARC is the only method here that reasons about the From domain as a whole, rather
            // than about one envelope or one signature — so when it is present it decides.
            if (dmarc.Contains("pass")) return SenderVerification.Pass;

            // A DMARC pass returns before this line, so a failing DMARC verdict decides the
            // outcome even when SPF or DKIM passed.
            if (dmarc.Any(Failed)) return SenderVerification.Fail;

            var others = results.Where(r => r.Method != "dmarc").ToList();
            // This is reached only when DMARC is absent or neither passed nor failed. Here a
            // single passing SPF or DKIM verdict is enough.
            if (others.Any(r => r.Value == "pass")) return SenderVerification.Pass;

            // "none" (no policy published / no signature present) and "neutral" are not evidence
            // of forgery on their own, so a failure needs an all-negative, non-empty set with at
            // least one actual failing verdict.
            var negatives = others.Where(r => Failed(r.Value) || r.Value == "none").ToList();
            // Fail needs every non-DMARC verdict to be negative and at least one to be a real
            // failure. For example, spf=softfail with dkim=none gives Fail, spf=none with
            // dkim=none gives Unknown, and spf=fail with dkim=neutral gives Unknown.
            if (others.Count > 0 && negatives.Count == others.Count && negatives.Any(r => Failed(r.Value)))
                return SenderVerification.Fail;

            return SenderVerification.Unknown;
        }

        /// <summary>
        /// Appended to the thread of a sender that fails verification when it must still be kept
        /// reachable (a completed contact, or an operator who turned strict matching off). It
        /// makes the doubt part of the record, so an agent reading the thread in the admin UI
        /// sees it rather than trusting the bylines the same way they always did.
        /// </summary>
        public static string UnverifiedWarning(InboundEmailFields fields) =>
            $"[Sender not verified: the mail gateway reported {fields.VerificationDetail ?? "a failed check"}. " +
            $"This message may not be from {fields.FromAddress}; it was not added to that sender's existing conversation or contact.]";

        internal static bool Failed(string result) =>
            result is "fail" or "softfail" or "permerror" or "reject" or "quarantine";

        /// <summary>
        /// A captured display name, else the mailbox part of the address.
        /// </summary>
        private static string DeriveDisplayName(string rawFrom, string normalizedAddress)
        {
            var mailbox = normalizedAddress.Split('@')[0];

            if (!string.IsNullOrWhiteSpace(rawFrom))
            {
                var raw = rawFrom.Trim();
                var angle = raw.IndexOf('<');
                if (angle > 0)
                {
                    var name = raw.Substring(0, angle).Trim().Trim('"').Trim();
                    if (name.Length > 0)
                        return Clamp(name, MaxDisplayNameLength);
                }
            }

            return Clamp(mailbox, MaxDisplayNameLength);
        }

        /// <summary>
        /// This cuts by UTF-16 code units, so a cut at a code point above U+FFFF can leave half of
        /// a surrogate pair.
        /// </summary>
        private static string Clamp(string value, int max) => value.Length <= max ? value : value[..max];

        private static InboundEmailResult Ignored(string reason) =>
            new(InboundEmailOutcome.Ignored, reason, default!);

        private static InboundEmailResult Rejected(string reason) =>
            new(InboundEmailOutcome.Rejected, reason, default!);

        /// <summary>One verdict per protocol: &quot;<c>spf=pass</c>&quot;, &quot;<c>dkim=pass</c>&quot;, &amp;c.</summary>
        private static readonly Regex AuthResult = new(@"\b(spf|dkim|dmarc)\s*=\s*([a-z]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
