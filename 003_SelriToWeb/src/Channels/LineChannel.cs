/*
 * Connects an inbox to LINE, reading "channelSecret" and "channelAccessToken" from the inbox
 * settings. Verify checks the X-Line-Signature header against the channel secret. Parse turns each
 * user message event into an inbound message whose thread is the LINE user id. SendAsync replies
 * to that thread id through a push built by BuildPush, and FetchMediaAsync downloads an inbound
 * image or file by its LINE message id.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace SelriTo.Web.Channels;

/// <summary>
/// LINE: webhook events in, reply/push messages out. The access token can only be
/// issued from LINE Console, so it is entered by hand on the inbox.
/// </summary>
public sealed class LineChannel : IChannelProvider
{
    public string ChannelType => "line";
    public const string SignatureHeader = "X-Line-Signature";

    /// <summary>
    /// Returns true as soon as VerifyLine accepts the raw body bytes; reason is filled only on the
    /// failing path.
    /// </summary>
    public bool Verify(ChannelInboundRequest request, InboxSettings settings, out string? reason)
    {
        reason = null;
        if (ChannelSignatures.VerifyLine(settings.Get("channelSecret"), request.Body,
                request.Header(SignatureHeader))) return true;
        reason = "missing or wrong " + SignatureHeader;
        return false;
    }

    public InboundParseResult Parse(ChannelInboundRequest request, InboxSettings settings)
    {
        // A body that is not JSON yields Bad, while valid JSON with no usable events yields
        // Nothing further down.
        if (!ChannelHttp.TryParse(request.BodyText, out var doc))
            return InboundParseResult.Bad("body is not JSON");
        using (doc)
        {
            var messages = new List<InboundChannelMessage>();
            foreach (var ev in ChannelHttp.Arr(doc.RootElement, "events"))
            {
                // LINE also delivers "follow", "join", delivery and read events;
                // only message events from a user are kept.
                if (ChannelHttp.Str(ev, "type") != "message") continue;
                if (ChannelHttp.Str(ev, "source", "type") != "user") continue;
                var userId = ChannelHttp.Str(ev, "source", "userId");
                var providerId = ChannelHttp.Str(ev, "message", "id");
                // An event lacking a user id or message id is skipped on its own, so one malformed
                // event does not drop the rest of the batch.
                if (userId == null || providerId == null) continue;

                var type = ChannelHttp.Str(ev, "message", "type");
                string? text = null;
                var media = new List<InboundMedia>();
                switch (type)
                {
                    case "text":
                        text = ChannelHttp.Str(ev, "message", "text");
                        break;
                    case "image":
                    case "file":
                        // Only the LINE message id and optional file name are kept;
                        // FetchMediaAsync later turns that id into a download, and the content
                        // type stays unknown until then.
                        media.Add(new InboundMedia(null, providerId, null,
                            ChannelHttp.Str(ev, "message", "fileName")));
                        break;
                    default:
                        // sticker, location, video, audio - record that something
                        // arrived rather than losing the message entirely
                        text = "[" + (type ?? "unknown") + " message - open LINE to see it]";
                        break;
                }
                // userId is passed as both the thread id and the identity value, with providerId
                // as the external message id; SendAsync later uses the thread id as the push
                // recipient.
                messages.Add(new InboundChannelMessage(userId, providerId, userId, null, text, media,
                    null, null, null, null, null));
            }
            return messages.Count == 0
                ? InboundParseResult.Nothing("no user messages (follow, verification ping...)")
                : new InboundParseResult(messages);
        }
    }

    public static HttpRequestMessage BuildPush(ChannelEndpoints ep, InboxSettings settings,
        string to, string text, string retryKey, IReadOnlyList<string>? choices = null)
    {
        var msg = new Dictionary<string, object?>
        {
            ["type"] = "text",
            ["text"] = text
        };
        // With 20 choices, only the first 13 become chips, and tapping one sends its label back as
        // an ordinary text message.
        if (choices != null && choices.Count > 0)
        {
            // LINE's quick-reply chips, capped at 13 by the API
            msg["quickReply"] = new Dictionary<string, object?>
            {
                ["items"] = choices.Take(13).Select(c => new Dictionary<string, object?>
                {
                    ["type"] = "action",
                    ["action"] = new Dictionary<string, object?> { ["type"] = "message", ["label"] = c, ["text"] = c }
                }).ToArray()
            };
        }
        // A single message is wrapped in the messages array, and the channel access token from
        // settings goes with the POST.
        var request = ChannelHttp.JsonPost(ep.LineApiBase + "/v2/bot/message/push",
            new Dictionary<string, object?> { ["to"] = to, ["messages"] = new object[] { msg } },
            settings.Get("channelAccessToken"));
        // LINE deduplicates a push carrying the same retry key, so a retry of the
        // same outbound message cannot deliver it twice.
        request.Headers.TryAddWithoutValidation("X-Line-Retry-Key", retryKey);
        return request;
    }

    public async Task<ChannelSendResult> SendAsync(ChannelContext context, InboxSettings settings,
        OutboundChannelMessage message, CancellationToken ct)
    {
        // Attachments are refused before any HTTP request is built, so nothing reaches LINE.
        if (message.Attachment != null)
            return ChannelSendResult.Fail("sending files through LINE is not supported yet; send the text only");

        using var request = BuildPush(context.Endpoints, settings, message.ThreadId, message.Text,
            message.IdempotencyKey, message.Choices);
        // ReadId picks the LINE message id out of a successful response body.
        var result = await ChannelHttp.SendAndReadAsync(context.Http, request, ReadId, ct);
        // 409: the retry key was already used - LINE kept the earlier push
        if (!result.Ok && (result.Error?.StartsWith("provider answered 409") ?? false))
            return ChannelSendResult.Sent(null);
        return result;
    }

    /// <summary>
    /// Returns the id of the first entry in sentMessages, or null when that array is absent or
    /// empty.
    /// </summary>
    public static string? ReadId(string body)
    {
        using var doc = JsonDocument.Parse(body);
        return ChannelHttp.Arr(doc.RootElement, "sentMessages")
            .Select(m => ChannelHttp.Str(m, "id")).FirstOrDefault();
    }

    public async Task<FetchedMedia?> FetchMediaAsync(ChannelContext context, InboxSettings settings,
        InboundMedia media, CancellationToken ct)
    {
        var token = settings.Get("channelAccessToken");
        // The message id must consist only of letters and digits before it is placed into the URL
        // path; id "12345" becomes /v2/bot/message/12345/content. Without a token or id, no
        // request is made.
        if (token == null || media.ProviderId == null || !media.ProviderId.All(char.IsLetterOrDigit)) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get,
            context.Endpoints.LineDataApiBase + "/v2/bot/message/" + media.ProviderId + "/content");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The stored file name and content type are passed along with the provider label "line".
        return await ChannelHttp.DownloadAsync(context.Http, request, media.FileName, media.ContentType, "line", ct);
    }
}
