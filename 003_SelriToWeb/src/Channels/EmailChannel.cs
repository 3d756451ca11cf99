using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelriTo.Core.Domain;
using SelriTo.Infrastructure.Email;
using SelriTo.Web.Util;

namespace SelriTo.Web.Channels;

/// <summary>
/// The email inbox: a mail gateway POSTs each message as JSON ({from, subject, text, messageId,
/// inReplyTo, references, headers}) with the inbox's shared secret; agent replies go out over SMTP
/// with the threading headers a mail client needs to keep the conversation together.
/// </summary>
public sealed class EmailChannel : IChannelProvider
{
    public const string SecretHeader = "X-SelriTo-Inbound-Secret";

    public string ChannelType => "email";

    /// <summary>"missed_chat" files mail as missed chats; anything else delivers conversations.</summary>
    public static string Mode(InboxSettings settings) =>
        settings.Get("mode") == "missed_chat" ? "missed_chat" : "conversation";

    /// <summary>The address replies on this conversation are sent to.</summary>
    public static string? RecipientFor(SupportSession session) =>
        EmailThreading.NormalizeAddress(session.Email ?? session.ExternalThreadId?.Split('#')[0] ?? "");

    /// <summary>The gateway's JSON as an email payload; null when the body is not a JSON object.</summary>
    public static InboundEmailPayload? ReadPayload(ChannelInboundRequest request)
    {
        if (!ChannelHttp.TryParse(request.BodyText, out var doc)) return null;
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            Dictionary<string, string>? headers = null;
            if (root.TryGetProperty("headers", out var h) && h.ValueKind == JsonValueKind.Object)
            {
                headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A name that repeats in another case keeps its first, topmost value.
                foreach (var p in h.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) headers.TryAdd(p.Name, p.Value.GetString()!);
            }
            string? S(string name) => ChannelHttp.Str(root, name);
            return new InboundEmailPayload(S("from"), S("subject"), S("text") ?? S("body"), S("messageId"),
                S("inReplyTo"), S("references"), headers, S("spf"), S("dkim"), S("dmarc"));
        }
    }

    public bool Verify(ChannelInboundRequest request, InboxSettings settings, out string? reason)
    {
        reason = null;
        if (ChannelSignatures.SecretEquals(settings.Get("inboundSecret"), BrandHeaders.Read(request.Header, SecretHeader)))
            return true;
        reason = "missing or wrong " + SecretHeader;
        return false;
    }

    public InboundParseResult Parse(ChannelInboundRequest request, InboxSettings settings)
    {
        if (ReadPayload(request) is not { } payload) return InboundParseResult.Bad("body is not JSON");
        var evaluated = InboundEmail.Evaluate(payload);
        if (evaluated.Outcome == InboundEmailOutcome.Ignored) return InboundParseResult.Nothing(evaluated.Reason ?? "ignored");
        if (evaluated.Outcome == InboundEmailOutcome.Rejected) return InboundParseResult.Bad(evaluated.Reason ?? "rejected");

        var f = evaluated.Fields;
        var unverified = f.Verification == SenderVerification.Fail;
        // A mail without a Message-ID still gets a stable id, so a redelivery is recognised.
        var key = f.MessageId ?? "nomid:" + Hash(f.FromAddress + "\n" + f.Subject + "\n" + f.Body);
        var body = f.Body.Length > 0 ? f.Body : f.Subject;
        if (unverified) body = InboundEmail.UnverifiedWarning(f) + "\n\n" + body;

        string? Header(string name) => payload.Headers is { } hs && hs.TryGetValue(name, out var v) ? v : null;
        var recipients = EmailThreading.ParseAddressList(Header("To") ?? "")
            .Concat(EmailThreading.ParseAddressList(Header("Cc") ?? "")).Distinct().ToList();

        return new InboundParseResult(
        [
            new InboundChannelMessage(
                // "<address>#<suffix>": each mail starts its own thread unless its headers or
                // subject join it to one; a sender that failed verification never shares one.
                ThreadId: unverified ? "unverified:" + Hash(key) : f.FromAddress + "#" + Hash(key)[..12],
                ExternalMessageId: key,
                IdentityValue: f.FromAddress,
                SenderName: f.DisplayName,
                Text: body,
                Media: Array.Empty<InboundMedia>(),
                Email: f.FromAddress,
                Subject: f.Subject,
                UnverifiedSender: unverified ? f.FromAddress : null,
                EmailThread: new EmailThreadInfo(f.MessageId, f.ThreadCandidates, recipients, EmailThreading.SubjectKey(f.Subject))),
        ]);
    }

    public async Task<ChannelSendResult> SendAsync(ChannelContext context, InboxSettings settings,
        OutboundChannelMessage message, CancellationToken ct)
    {
        if (context.Services.GetService<IEmailReplySender>() is not { } mailer || !await mailer.IsConfiguredAsync(ct))
            return ChannelSendResult.Fail("outbound email is not configured; set up SMTP in Settings");
        if (EmailThreading.NormalizeAddress(message.ThreadId) is not { } to)
            return ChannelSendResult.Fail("the conversation has no email address to reply to");

        var html = new StringBuilder("<div>")
            .Append(WebUtility.HtmlEncode(message.Text).Replace("\r\n", "\n").Replace("\n", "<br>"));
        if (message.Attachment is { } a)
            html.Append("<p><a href=\"").Append(WebUtility.HtmlEncode(a.PublicUrl)).Append("\">")
                .Append(WebUtility.HtmlEncode(a.FileName)).Append("</a></p>");
        html.Append("</div>");

        var headers = new Dictionary<string, string>();
        if (message.MessageIdHeader is { } id) headers["Message-ID"] = id;
        if (message.InReplyTo is { } parent) headers["In-Reply-To"] = parent;
        if (message.References is { } references) headers["References"] = references;

        var sent = await mailer.SendHtmlAsync(to, message.Subject ?? "Re: your message", html.ToString(), ct,
            settings.Get("replyTo"), headers);
        return sent
            ? ChannelSendResult.Sent(message.MessageIdHeader is { } h ? EmailThreading.NormalizeMessageId(h) : null)
            : ChannelSendResult.Retry("the mail server did not accept the message");
    }

    public Task<FetchedMedia?> FetchMediaAsync(ChannelContext context, InboxSettings settings,
        InboundMedia media, CancellationToken ct) => Task.FromResult<FetchedMedia?>(null);

    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..32].ToLowerInvariant();
}

/// <summary>Email replies over the SMTP server configured in Settings (the transcript mailer).</summary>
public sealed class SmtpEmailReplySender(TranscriptEmailService mailer) : IEmailReplySender
{
    public Task<bool> IsConfiguredAsync(CancellationToken ct) => mailer.IsConfiguredAsync(ct);

    public Task<bool> SendHtmlAsync(string to, string subject, string html, CancellationToken ct,
        string? replyTo = null, IReadOnlyDictionary<string, string>? headers = null) =>
        mailer.SendHtmlAsync(to, subject, html, ct, replyTo, headers);
}
