using System.Text.Json;
using SelriTo.Web.Util;

namespace SelriTo.Web.Channels;

/// <summary>
/// The API channel (issue #7): a developer's own backend relays an end user's message in and
/// receives agent replies at their own URL. Authenticated inside the body so no public endpoint
/// can create conversations (the #12 lesson). One URL, the envelope names the event.
/// </summary>
public sealed class ApiChannel : IChannelProvider
{
    public string ChannelType => "api";

    /// <summary>The header the Settings UI documents and the callback carries both ways.</summary>
    public const string TokenHeader = "X-SelriTo-Inbox-Token";

    /// <summary>
    /// Longest accepted identifier or message id, the one cap the docs state the same way
    /// per channel. Ids are key material: an unbounded one inflates the real_contact row, the
    /// conversation.channelThreadId, every log line that touches it, and the message-dedup
    /// pre-check.
    /// </summary>
    public const int MaxIdentifierLength = 150;

    public bool Verify(ChannelInboundRequest request, InboxSettings settings, out string? reason)
    {
        reason = null;
        // The brand header wins; a Bearer authorization header is read only when it is absent.
        var supplied = BrandHeaders.Read(request.Header, TokenHeader);
        if (supplied is null)
        {
            var authorization = request.Header("Authorization");
            if (authorization is not null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // Seven characters is the length of "Bearer " including the space; the rest is
                // trimmed.
                supplied = authorization[7..].Trim();
            }
        }

        // The comparison goes through SecretEquals for both values, including a null supplied
        // token or an unset inbound token.
        if (ChannelSignatures.SecretEquals(settings.Get("inboundToken"), supplied))
        {
            return true;
        }

        reason = $"missing or wrong {TokenHeader}";
        return false;
    }

    public InboundParseResult Parse(ChannelInboundRequest request, InboxSettings settings)
    {
        if (!ChannelHttp.TryParse(request.BodyText, out var root))
        {
            return InboundParseResult.Bad("body is not JSON");
        }

        using (root)
        {
            var element = root.RootElement;

            // Trimmed in the parser so the logs, the contact row and the conversation id_thread all
            // see one value; the identifier doubles as the route key agents reply to.
            var identifier = ChannelHttp.Str(element, "contact", "identifier")?.Trim();
            var messageId = ChannelHttp.Str(element, "message", "id")?.Trim();
            var text = ChannelHttp.Str(element, "message", "text");

            // The length cap applies after trimming, so padding around a 150-character id does not
            // make it fail.
            if (string.IsNullOrEmpty(identifier) || identifier.Length > MaxIdentifierLength)
            {
                return InboundParseResult.Bad($"contact.identifier is required (at most {MaxIdentifierLength} characters)");
            }
            // The message id is required because redelivered posts are deduplicated on it.
            if (string.IsNullOrEmpty(messageId) || messageId.Length > MaxIdentifierLength)
            {
                return InboundParseResult.Bad($"message.id is required (at most {MaxIdentifierLength} characters): it is what makes a retried post safe");
            }
            // An all-whitespace text counts as missing.
            if (string.IsNullOrWhiteSpace(text))
            {
                return InboundParseResult.Bad("message.text is required");
            }

            var message = new InboundChannelMessage(
                identifier,
                messageId,
                identifier,
                ChannelHttp.Str(element, "contact", "name"),
                text,
                Array.Empty<InboundMedia>(),
                ChannelHttp.Str(element, "contact", "email"),
                ChannelHttp.Str(element, "contact", "phone"));

            return new InboundParseResult(new[] { message });
        }
    }

    /// <summary>
    /// The signed callback for one agent message (issue #7 §5): body and signature are the same
    /// bytes the request carries, because the sink verifies the raw body it receives.
    /// </summary>
    public static HttpRequestMessage BuildCallback(
        string url, InboxSettings settings, OutboundChannelMessage message, string timestamp)
    {
        // The body is serialized once and that same string is both sent and signed, so a
        // re-serialization cannot make the signature disagree.
        var body = JsonSerializer.Serialize(new
        {
            @event = "message.created",
            inboxId = settings.InboxId,
            conversationId = message.SessionId,
            contact = new { identifier = message.ThreadId },
            message = new
            {
                id = message.MessageId.ToString(),
                text = message.Text,
                attachments = message.Attachment is null
                    ? Array.Empty<object>()
                    : new object[] { new { url = message.Attachment.PublicUrl, filename = message.Attachment.FileName, contentType = message.Attachment.ContentType } },
            },
            agent = new { id = message.AgentId, name = message.AgentName },
        });

        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
        };
        BrandHeaders.AddBoth(request.Headers, "X-SelriTo-Event", "message.created");
        // The timestamp goes into the signature as well as the header, so the receiver must use
        // the header value when recomputing.
        BrandHeaders.AddBoth(request.Headers, "X-SelriTo-Timestamp", timestamp);
        // The logical delivery key: identical on every retry, so the developer dedupes one
        // logical event instead of seeing a fresh key (and a duplicate) on each redelivery.
        BrandHeaders.AddBoth(request.Headers, "X-SelriTo-Delivery", message.IdempotencyKey);

        var secret = settings.Get("hmacSecret");
        // Without hmacSecret the callback is sent unsigned rather than refused.
        if (secret is not null)
        {
            // Signature computed over the exact body sent: the developer hashes what they received.
            BrandHeaders.AddBoth(request.Headers, "X-SelriTo-Signature", WebhookSignature.BodySha256Header(secret, timestamp, body));
        }
        return request;
    }

    public async Task<ChannelSendResult> SendAsync(
        ChannelContext context, InboxSettings settings, OutboundChannelMessage message, CancellationToken ct)
    {
        var url = settings.Get("callbackUrl");
        if (url is null)
        {
            // The form requires it, but a row created by hand or imported half-filled must not
            // become a message that silently never leaves the dashboard.
            return ChannelSendResult.Fail("this API inbox has no callback URL, so replies have nowhere to go");
        }

        // Held to the same egress policy the webhook subscribers use: a stored URL is an SSRF
        // primitive, so every server-side fetch goes through one destination policy.
        if (!WebhookTarget.Validate(url, context.AllowPrivateTargets, out var reason))
        {
            return ChannelSendResult.Fail($"callback URL refused: it {reason}");
        }

        // Unix seconds as a string, for example "1700000000", the same value placed in the header
        // and in the signature.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        using var request = BuildCallback(url, settings, message, timestamp);
        // No refusal text to add: an attachment URL already belongs to the developer's server, so a
        // refusal has no third party to name.
        return await ChannelHttp.SendAndReadAsync(context.Http, request, _ => null, ct);
    }

    public Task<FetchedMedia?> FetchMediaAsync(
        ChannelContext context, InboxSettings settings, InboundMedia media, CancellationToken ct)
        => Task.FromResult<FetchedMedia?>(null); // the developer keeps the file; the body carries its URL
}
