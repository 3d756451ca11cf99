using System.Net.Http.Headers;
using System.Text.Json;

namespace SelriTo.Web.Channels;

/// <summary>
/// WhatsApp Business Platform via Meta's WhatsApp Cloud API: webhook messages in,
/// text, choice lists, media and templates out.
/// </summary>
public sealed class WhatsAppCloudChannel : IChannelProvider
{
    public string ChannelType => "whatsapp";

    public bool Verify(ChannelInboundRequest request, InboxSettings settings, out string? reason) =>
        MetaWebhook.Verify(request, settings, out reason);

    public InboundParseResult Parse(ChannelInboundRequest request, InboxSettings settings)
    {
        if (!ChannelHttp.TryParse(request.BodyText, out var doc))
            return InboundParseResult.Bad("body is not JSON");
        using (doc)
        {
            var root = doc.RootElement;
            // Other webhook objects sent to this URL are acknowledged as Nothing, not as errors.
            if (ChannelHttp.Str(root, "object") != "whatsapp_business_account")
                return InboundParseResult.Nothing("not a WhatsApp Business webhook");
            var phoneNumberId = settings.Get("phoneNumberId");

            var messages = new List<InboundChannelMessage>();
            foreach (var entry in ChannelHttp.Arr(root, "entry"))
            foreach (var change in ChannelHttp.Arr(entry, "changes"))
            {
                if (!change.TryGetProperty("value", out var value)) continue;
                // A Cloud API number carries one phone_number_id; messages addressed
                // to a different number of the same business are ignored.
                var numberId = ChannelHttp.Str(value, "metadata", "phone_number_id");
                // When either id is missing the change is accepted. An inbox with no phoneNumberId
                // set therefore takes messages for every number.
                if (phoneNumberId != null && numberId != null && numberId != phoneNumberId) continue;

                // contacts carries the WhatsApp profile name the customer set
                var names = ChannelHttp.Arr(value, "contacts")
                    .Select(c => (Wa: ChannelHttp.Str(c, "wa_id"), Name: ChannelHttp.Str(c, "profile", "name")))
                    .Where(c => c.Wa != null)
                    .GroupBy(c => c.Wa!)
                    .ToDictionary(g => g.Key, g => g.First().Name);

                foreach (var m in ChannelHttp.Arr(value, "messages"))
                {
                    var from = ChannelHttp.Str(m, "from");
                    var providerId = ChannelHttp.Str(m, "id");
                    if (from == null || providerId == null) continue;
                    var type = ChannelHttp.Str(m, "type");
                    string? text = null;
                    var media = new List<InboundMedia>();
                    switch (type)
                    {
                        case "text":
                            text = ChannelHttp.Str(m, "text", "body");
                            break;
                        case "image":
                        case "video":
                        case "audio":
                        case "document":
                        case "sticker":
                            // type is non-null inside these cases. If the media object is absent,
                            // the message is kept with no text and no media.
                            if (!m.TryGetProperty(type!, out var mediaEl)) break;
                            text = ChannelHttp.Str(mediaEl, "caption");
                            media.Add(new InboundMedia(null,
                                ChannelHttp.Str(mediaEl, "id"),
                                ChannelHttp.Str(mediaEl, "mime_type"),
                                ChannelHttp.Str(mediaEl, "filename")));
                            break;
                        case "button":
                            text = ChannelHttp.Str(m, "button", "text");
                            break;
                        case "interactive":
                            // Both button and list replies arrive as "interactive". The title is
                            // read, not the row id, so the customer sees the choice text without
                            // the SELRITO_SURVEY_ prefix.
                            text = ChannelHttp.Str(m, "interactive", "button_reply", "title")
                                ?? ChannelHttp.Str(m, "interactive", "list_reply", "title");
                            break;
                        default:
                            text = "[" + (type ?? "unknown") + " message - open WhatsApp to see it]";
                            break;
                    }

                    names.TryGetValue(from, out var name);
                    // Exactly one '+' results whether or not from has one: "15551234567" and
                    // "+15551234567" both become "+15551234567".
                    var phone = "+" + from.TrimStart('+');
                    // ThreadId keeps from as sent. BuildSend later uses it as "to".
                    messages.Add(new InboundChannelMessage(
                        ThreadId: from,
                        ExternalMessageId: providerId,
                        IdentityValue: TwilioChannel.NormalizePhone(phone),
                        SenderName: name ?? phone,
                        Text: text,
                        Media: media,
                        Phone: phone,
                        EmailThread: null));
                }
            }
            // Webhooks carrying only delivery or read statuses have no messages array and end
            // here.
            return messages.Count == 0
                ? InboundParseResult.Nothing("no customer messages (status update)")
                : new InboundParseResult(messages);
        }
    }

    public static HttpRequestMessage BuildSend(ChannelEndpoints ep, InboxSettings settings,
        string to, string text, OutboundAttachment? attachment, IReadOnlyList<string>? choices = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["messaging_product"] = "whatsapp",
            ["recipient_type"] = "individual",
            ["to"] = to
        };
        // tapping a list row sends the row id back (prefix keeps survey picks
        // distinct from free text); Meta takes 10 rows, so a longer choice set
        // gets a closing line instead. Media messages cannot be lists.
        if (attachment == null && choices != null && choices.Count is > 0 and <= 10 && text.Length <= 1024)
        {
            payload["type"] = "interactive";
            payload["interactive"] = new Dictionary<string, object?>
            {
                ["type"] = "list",
                ["body"] = new Dictionary<string, object?> { ["text"] = text },
                ["action"] = new Dictionary<string, object?>
                {
                    ["button"] = "Choose",
                    ["sections"] = new object[]
                    {
                        new Dictionary<string, object?>
                        {
                            ["title"] = "Your answer",
                            ["rows"] = choices.Select(c => new Dictionary<string, object?>
                            {
                                ["id"] = "SELRITO_SURVEY_" + c,
                                ["title"] = c
                            }).ToArray()
                        }
                    }
                }
            };
        }
        else if (attachment?.PublicUrl != null)
        {
            // WhatsApp fetches media from a URL SelriTo publishes; images travel
            // as image messages, anything else as a document.
            var kind = attachment.ContentType.StartsWith("image/") ? "image" : "document";
            var media = new Dictionary<string, object?> { ["link"] = attachment.PublicUrl };
            // Empty text adds no caption key rather than an empty caption.
            if (text.Length > 0) media["caption"] = text;
            if (kind == "document") media["filename"] = attachment.FileName;
            payload["type"] = kind;
            payload[kind] = media;
        }
        else
        {
            // preview_url off keeps WhatsApp from adding a link preview
            payload["type"] = "text";
            payload["text"] = new Dictionary<string, object?>
            {
                ["preview_url"] = false,
                ["body"] = text
            };
        }
        var phoneNumberId = settings.Get("phoneNumberId");
        return ChannelHttp.JsonPost(MetaWebhook.GraphUrl(ep, phoneNumberId + "/messages"), payload,
            settings.Get("accessToken"));
    }

    public static string? ReadId(string body)
    {
        using var doc = JsonDocument.Parse(body);
        return ChannelHttp.Arr(doc.RootElement, "messages")
            .Select(m => ChannelHttp.Str(m, "id")).FirstOrDefault();
    }

    public async Task<ChannelSendResult> SendAsync(ChannelContext context, InboxSettings settings,
        OutboundChannelMessage message, CancellationToken ct)
    {
        // Templates skip the attachment check, choice lists and the 24-hour error mapping below.
        if (message.Template != null)
        {
            using var templateRequest = WhatsAppTemplates.BuildMetaSend(
                context.Endpoints, settings, message.ThreadId, message.Template);
            return await ChannelHttp.SendAndReadAsync(context.Http, templateRequest, ReadId, ct);
        }

        // WhatsApp can only fetch a file from a public HTTPS URL; say so instead
        // of failing at Meta.
        if (message.Attachment != null &&
            (message.Attachment.PublicUrl == null || !message.Attachment.PublicUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            return ChannelSendResult.Fail(
                "sending a file through WhatsApp needs SelriTo's public HTTPS address (Inboxes page, Public URL)");

        using var request = BuildSend(context.Endpoints, settings, message.ThreadId, message.Text,
            message.Attachment, message.Choices);
        var result = await ChannelHttp.SendAndReadAsync(context.Http, request, ReadId, ct);
        // a free-form message outside the 24-hour reply window is the one failure
        // an admin can act on
        if (!result.Ok && (result.Error?.Contains("131047") ?? false))
            return ChannelSendResult.Fail("WhatsApp refused: more than 24 hours have passed since the customer's last message, so only a template message can be sent (Send a template, under the reply box).");
        return result;
    }

    public async Task<FetchedMedia?> FetchMediaAsync(ChannelContext context, InboxSettings settings,
        InboundMedia media, CancellationToken ct)
    {
        var token = settings.Get("accessToken");
        // The id becomes a Graph path segment, so only letters and digits are accepted.
        if (token == null || media.ProviderId == null || !media.ProviderId.All(char.IsLetterOrDigit)) return null;
        // Step 1: the Graph API turns the media id into a short-lived download URL.
        // The token goes only to Meta's host; the download then goes to the URL
        // Meta returned, which must itself be a public address.
        using var lookup = new HttpRequestMessage(HttpMethod.Get, MetaWebhook.GraphUrl(context.Endpoints, media.ProviderId));
        lookup.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var (statusCode, body, error) = await ChannelHttp.SendAsync(context.Http, lookup, ct);
        // Any non-200 answer or non-JSON body ends the fetch with null; there is no retry.
        if (statusCode != System.Net.HttpStatusCode.OK || !ChannelHttp.TryParse(body, out var doc)) return null;
        string? url;
        // url is a string copy, so it stays valid after doc is disposed.
        using (doc) { url = ChannelHttp.Str(doc.RootElement, "url"); }
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl)) return null;
        // A known provider host is used directly. Any other host must pass WebhookTarget.Validate,
        // or nothing is downloaded.
        if (!context.Endpoints.IsProviderHost(parsedUrl) &&
            !SelriTo.Web.Util.WebhookTarget.Validate(url, context.AllowPrivateTargets, out _))
            return null;

        using var download = new HttpRequestMessage(HttpMethod.Get, parsedUrl);
        download.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await ChannelHttp.DownloadAsync(context.Http, download, media.FileName,
            media.ContentType, "whatsapp", ct);
    }
}
