using System.Net;
using System.Text.Json;

namespace SelriTo.Web.Channels;

/// <summary>
/// Facebook Messenger and Instagram DMs through one Meta webhook.
/// The two have the same payload shape and the same signature check, so one provider serves
/// both; only the webhook object type and the channel name differ.
/// </summary>
public sealed class MetaMessagingChannel(bool instagram) : IChannelProvider
{
    /// <summary>
    /// The channel name is also used as the media source label in FetchMediaAsync.
    /// </summary>
    public string ChannelType => instagram ? "instagram" : "messenger";

    public bool Verify(ChannelInboundRequest request, InboxSettings settings, out string? reason) =>
        MetaWebhook.Verify(request, settings, out reason);

    public InboundParseResult Parse(ChannelInboundRequest request, InboxSettings settings)
    {
        if (!ChannelHttp.TryParse(request.BodyText, out var doc))
            return InboundParseResult.Bad("body is not JSON");

        using (doc)
        {
            var root = doc.RootElement;
            var wantedObject = instagram ? "instagram" : "page";
            // A webhook for the other object type is reported as Nothing, not Bad. Messenger and
            // Instagram inboxes can then share the endpoint without errors.
            if (ChannelHttp.Str(root, "object") != wantedObject)
                return InboundParseResult.Nothing($"not a {wantedObject} webhook");

            // One app could carry several pages. The inbox is pinned to its Page ID so it never
            // picks up another page's DMs.
            var expectedPage = settings.Get("pageId");

            var found = new List<InboundChannelMessage>();
            foreach (var entry in ChannelHttp.Arr(root, "entry"))
            {
                if (expectedPage is not null)
                {
                    var entryPage = ChannelHttp.Str(entry, "id");
                    // An entry with no id is still read. Only an id that differs from the pinned
                    // page is skipped.
                    if (entryPage is not null && entryPage != expectedPage)
                        continue;
                }

                foreach (var messaging in ChannelHttp.Arr(entry, "messaging"))
                {
                    // Read receipts, deliveries and reactions arrive in the same array; only real
                    // messages belong in the inbox.
                    if (!messaging.TryGetProperty("message", out var message) ||
                        message.ValueKind != JsonValueKind.Object)
                        continue;

                    // is_echo marks messages the page itself sent; recording those would answer
                    // the page's own words.
                    if (message.TryGetProperty("is_echo", out var echo) &&
                        echo.ValueKind == JsonValueKind.True)
                        continue;

                    // The reply goes to the sender id, which is also used as the customer id.
                    var sender = ChannelHttp.Str(messaging, "sender", "id");
                    var mid = ChannelHttp.Str(message, "mid");
                    if (sender is null || mid is null)
                        continue;

                    // Same self-filter as Telegram's is_bot: the page ID shows up as a sender for
                    // echoes that slip past is_echo, and answering it would loop forever.
                    if (sender == expectedPage)
                        continue;

                    var media = ChannelHttp.Arr(message, "attachments")
                        .Select(a => (
                            Type: ChannelHttp.Str(a, "type"),
                            Url: ChannelHttp.Str(a, "payload", "url")))
                        .Where(a => a.Url is not null && a.Type is "image" or "file")
                        .Select(a => new InboundMedia(a.Url, null, null, null))
                        .ToList();

                    var text = ChannelHttp.Str(message, "text");
                    // The placeholder covers attachments that are not image or file, so the
                    // message is not empty. The customer's text is never replaced.
                    if (text is null && media.Count == 0)
                        text = $"[attachment - open {(instagram ? "Instagram" : "Messenger")} to see it]";

                    found.Add(new InboundChannelMessage(
                        ThreadId: sender,     // who to reply to (sender id)
                        ExternalMessageId: mid,
                        IdentityValue: sender,
                        SenderName: null,
                        Text: text,
                        Media: media));
                }
            }

            // An update holding only receipts, echoes or reactions ends as Nothing, not an empty
            // list.
            return found.Count == 0
                ? InboundParseResult.Nothing("no customer messages")
                : new InboundParseResult(found);
        }
    }

    public static HttpRequestMessage BuildSend(
        ChannelEndpoints ep, InboxSettings settings, string recipient, string text,
        IReadOnlyList<string>? choices = null)
    {
        var message = new Dictionary<string, object?> { ["text"] = text };

        // Choices go out as quick replies, at most 13 of them.
        if (choices is { Count: > 0 })
        {
            message["quick_replies"] = choices
                .Take(13)
                .Select(c => new Dictionary<string, object?>
                {
                    ["content_type"] = "text",
                    ["title"] = c,
                    ["payload"] = $"SELRITO_SURVEY_{c}",   // sent back verbatim on tap
                })
                .ToArray();
        }

        return ChannelHttp.JsonPost(
            MetaWebhook.GraphUrl(ep, "me/messages"),
            new Dictionary<string, object?>
            {
                ["recipient"] = new Dictionary<string, object?> { ["id"] = recipient },
                ["messaging_type"] = "RESPONSE",
                ["message"] = message,
            },
            settings.Get("pageAccessToken"));
    }

    public static string? ReadId(string body)
    {
        // JsonDocument.Parse throws on a body that is not JSON, so this expects a successful Graph
        // response.
        using var doc = JsonDocument.Parse(body);
        return ChannelHttp.Str(doc.RootElement, "message_id");
    }

    public async Task<ChannelSendResult> SendAsync(
        ChannelContext context, InboxSettings settings, OutboundChannelMessage message, CancellationToken ct)
    {
        if (message.Attachment is not null)
        {
            // A reply with a file is refused as a whole; its text is not sent either.
            return ChannelSendResult.Fail($"sending files through {(instagram ? "Instagram" : "Messenger")} is not supported yet; send the text only");
        }

        using var request = BuildSend(
            context.Endpoints, settings, message.ThreadId, message.Text, message.Choices);
        return await ChannelHttp.SendAndReadAsync(context.Http, request, ReadId, ct);
    }

    public Task<FetchedMedia?> FetchMediaAsync(
        ChannelContext context, InboxSettings settings, InboundMedia media, CancellationToken ct)
    {
        // Media without a URL cannot be fetched, so it returns null and sends no request.
        if (media.Url is null) return Task.FromResult<FetchedMedia?>(null);
        return ChannelHttp.FetchPublicAsync(
            context, media.Url, media.ContentType, media.FileName,
            instagram ? "instagram" : "messenger", ct);
    }
}

/// <summary>
/// Telegram. The webhook is chosen by us (setWebhook) and authenticated by the secret_token we
/// register, which Telegram echoes in X-Telegram-Bot-Api-Secret-Token on every delivery.
/// </summary>
public sealed class TelegramChannel : IChannelProvider
{
    /// <summary>The header Telegram puts the token in; exposed for the bot-setup instructions.</summary>
    public const string SecretHeader = "X-Telegram-Bot-Api-Secret-Token";

    public string ChannelType => "telegram";

    public bool Verify(ChannelInboundRequest request, InboxSettings settings, out string? reason)
    {
        reason = null;
        // The configured secret is compared with the header through SecretEquals. Any mismatch or
        // missing header fails.
        if (ChannelSignatures.SecretEquals(
                settings.Get("webhookSecret"), request.Header(SecretHeader)))
            return true;

        reason = "missing or wrong X-Telegram-Bot-Api-Secret-Token";
        return false;
    }

    public InboundParseResult Parse(ChannelInboundRequest request, InboxSettings settings)
    {
        if (!ChannelHttp.TryParse(request.BodyText, out var doc))
            return InboundParseResult.Bad("body is not JSON");

        using (doc)
        {
            var root = doc.RootElement;

            // Updates are a union: only `message` carries customer content. Edits, callback
            // queries, channel posts etc. are ignored rather than turned into empty tickets.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("message", out var message) ||
                message.ValueKind != JsonValueKind.Object)
                return InboundParseResult.Nothing("not a new message");

            var chatId = ChannelHttp.Str(message, "chat", "id");
            var messageId = ChannelHttp.Str(message, "message_id");
            if (chatId is null || messageId is null)
                return InboundParseResult.Bad("message without chat.id or message_id");

            // A bot can be @mentioned in a group; answering a bot with a bot would loop forever.
            if (message.TryGetProperty("from", out var from) &&
                from.TryGetProperty("is_bot", out var isBot) && isBot.ValueKind == JsonValueKind.True)
                return InboundParseResult.Nothing("sent by a bot");

            // Without a from object, the chat id stands in as the customer.
            var customerId = ChannelHttp.Str(message, "from", "id") ?? chatId;
            var first = ChannelHttp.Str(message, "from", "first_name");
            var last = ChannelHttp.Str(message, "from", "last_name");
            var username = ChannelHttp.Str(message, "from", "username");
            // First "Ana" with no last name gives "Ana". When both are blank the username is used,
            // then "Telegram 123".
            var name = string.Join(' ', new[] { first, last }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (name.Length == 0) name = username ?? $"Telegram {customerId}";

            var media = new List<InboundMedia>();

            // Photos arrive as several sizes; the last entry is the largest.
            if (message.TryGetProperty("photo", out var photos) &&
                photos.ValueKind == JsonValueKind.Array && photos.GetArrayLength() > 0)
            {
                // Telegram lists the sizes smallest first, so the last index is the largest. For
                // three sizes that is photos[2].
                var largest = photos[photos.GetArrayLength() - 1];
                media.Add(new InboundMedia(null, ChannelHttp.Str(largest, "file_id"), null, null));
            }
            if (message.TryGetProperty("document", out var document) &&
                document.ValueKind == JsonValueKind.Object)
            {
                media.Add(new InboundMedia(
                    null,
                    ChannelHttp.Str(document, "file_id"),
                    ChannelHttp.Str(document, "mime_type"),
                    ChannelHttp.Str(document, "file_name")));
            }

            // A photo or file may come with a caption instead of text.
            var text = ChannelHttp.Str(message, "text") ?? ChannelHttp.Str(message, "caption");
            // Whitespace-only text with no media counts as empty, so stickers or voice notes never
            // become blank tickets.
            if (string.IsNullOrWhiteSpace(text) && media.Count == 0)
                return InboundParseResult.Nothing("message type not supported (sticker, location, voice...)");

            return new InboundParseResult(
            [
                new InboundChannelMessage(
                    ThreadId: chatId,
                    // update_id identifies the *delivery*; chat:message_id identifies the message,
                    // which is what a retried webhook repeats.
                    ExternalMessageId: $"{chatId}:{messageId}",
                    IdentityValue: customerId,
                    SenderName: name,
                    Text: text,
                    Media: media),
            ]);
        }
    }

    public static HttpRequestMessage BuildSendMessage(
        ChannelEndpoints ep, string botToken, string chatId, string text,
        IReadOnlyList<string>? choices = null)
    {
        var body = new Dictionary<string, object?> { ["chat_id"] = chatId, ["text"] = text };
        if (choices is { Count: > 0 })
        {
            // Up to six choices per keyboard row.
            body["reply_markup"] = new Dictionary<string, object?>
            {
                ["keyboard"] = choices
                    .Chunk(6)
                    .Select(row => row.Select(c => new Dictionary<string, object?> { ["text"] = c }).ToArray())
                    .ToArray(),
                ["one_time_keyboard"] = true,
                ["resize_keyboard"] = true,
            };
        }

        return ChannelHttp.JsonPost(ep.TelegramApiBase + $"/bot{botToken}/sendMessage", body, null);
    }

    public static HttpRequestMessage BuildSendFile(
        ChannelEndpoints ep, string botToken, string chatId, string? caption,
        byte[] bytes, string fileName, string contentType)
    {
        // Only these four types go through sendPhoto. Every other type, including other image
        // types, is sent as a document.
        var image = contentType is "image/jpeg" or "image/png" or "image/webp" or "image/gif";
        var method = image ? "sendPhoto" : "sendDocument";
        var field = image ? "photo" : "document";

        var content = new MultipartFormDataContent { { new StringContent(chatId), "chat_id" } };
        if (!string.IsNullOrWhiteSpace(caption))
            content.Add(new StringContent(caption), "caption");
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        content.Add(part, field, fileName);

        return new HttpRequestMessage(
            HttpMethod.Post, ep.TelegramApiBase + $"/bot{botToken}/{method}") { Content = content };
    }

    public static HttpRequestMessage BuildSetWebhook(
        ChannelEndpoints ep, string botToken, string url, string secret) =>
        ChannelHttp.JsonPost(ep.TelegramApiBase + $"/bot{botToken}/setWebhook", new Dictionary<string, object?>
        {
            ["url"] = url,
            ["secret_token"] = secret,
            // Only plain messages; edits and callback queries are not tickets.
            ["allowed_updates"] = new[] { "message" },
        }, null);

    public static string? ReadMessageId(string body)
    {
        using var doc = JsonDocument.Parse(body);
        return ChannelHttp.Str(doc.RootElement, "result", "message_id");
    }

    public async Task<ChannelSendResult> SendAsync(
        ChannelContext context, InboxSettings settings, OutboundChannelMessage message, CancellationToken ct)
    {
        var token = settings.Get("botToken");
        if (token is null) return ChannelSendResult.Fail("the bot token is not set");

        if (message.Attachment is { } attachment)
        {
            // The whole file is read into memory before anything is sent, so a read failure stops
            // both sends.
            var bytes = await File.ReadAllBytesAsync(attachment.FilePath, ct);

            // A file's caption is capped at 1024 characters; anything longer goes as its own
            // message first.
            string? caption = message.Text.Length <= 1024 ? message.Text : null;
            // Empty text never produces a separate message, even though an empty string also fits
            // as a caption.
            if (caption is null && message.Text.Length > 0)
            {
                var textResult = await ChannelHttp.SendAndReadAsync(
                    context.Http,
                    BuildSendMessage(context.Endpoints, token, message.ThreadId, message.Text),
                    ReadMessageId, ct);
                // If the long text fails, the file is never sent, so the customer never gets a
                // file without its explanation.
                if (!textResult.Ok) return textResult;
            }

            using var fileRequest = BuildSendFile(
                context.Endpoints, token, message.ThreadId, caption, bytes, attachment.FileName, attachment.ContentType);
            return await ChannelHttp.SendAndReadAsync(context.Http, fileRequest, ReadMessageId, ct);
        }

        using var request = BuildSendMessage(
            context.Endpoints, token, message.ThreadId, message.Text, message.Choices);
        return await ChannelHttp.SendAndReadAsync(context.Http, request, ReadMessageId, ct);
    }

    public async Task<FetchedMedia?> FetchMediaAsync(
        ChannelContext context, InboxSettings settings, InboundMedia media, CancellationToken ct)
    {
        var token = settings.Get("botToken");
        if (token is null || media.ProviderId is null) return null;

        // getFile turns an id into a path; the bytes then come from the file endpoint.
        using var lookup = new HttpRequestMessage(
            HttpMethod.Get,
            $"{context.Endpoints.TelegramApiBase}/bot{token}/getFile?file_id={ChannelHttp.UrlEncode(media.ProviderId)}");
        var (code, body, _) = await ChannelHttp.SendAsync(context.Http, lookup, ct);
        if (code != HttpStatusCode.OK || !ChannelHttp.TryParse(body, out var doc)) return null;

        string? path;
        // The path string is read out before the document is disposed. JsonElement values are not
        // usable after disposal.
        using (doc) path = ChannelHttp.Str(doc.RootElement, "result", "file_path");
        // A returned path containing ".." is refused, so the download URL stays under the bot's
        // file endpoint.
        if (string.IsNullOrWhiteSpace(path) || path.Contains("..")) return null;

        using var download = new HttpRequestMessage(
            HttpMethod.Get, $"{context.Endpoints.TelegramApiBase}/file/bot{token}/{path}");
        return await ChannelHttp.DownloadAsync(
            context.Http, download, media.FileName ?? Path.GetFileName(path), media.ContentType,
            "telegram", ct);
    }
}

/// <summary>
/// Twilio: inbound SMS/MMS arrive as form posts signed with the auth token; outbound goes
/// through Twilio's Messages API.
/// WhatsApp is the same API on a different sender, so one provider serves both channel types.
/// </summary>
public sealed class TwilioChannel(bool whatsApp) : IChannelProvider
{
    public string ChannelType => whatsApp ? "twilio_whatsapp" : "twilio_sms";
    public const string SignatureHeader = "X-Twilio-Signature";

    /// <summary>WhatsApp senders and recipients are "whatsapp:"-prefixed E.164 numbers.</summary>
    private const string WhatsAppPrefix = "whatsapp:";

    public bool Verify(ChannelInboundRequest request, InboxSettings settings, out string? reason)
    {
        reason = null;
        if (ChannelSignatures.VerifyTwilio(
                settings.Get("authToken"), request.CandidateUrls, request.Form(), request.Header(SignatureHeader)))
            return true;

        // Naming the body length and every URL that was tried shows a proxy rewrite behind a failure.
        reason = $"missing or wrong {SignatureHeader} for {string.Join(" or ", request.CandidateUrls)} ({request.Body.Length} body bytes); the public URL must match the one configured in Twilio";
        return false;
    }

    public InboundParseResult Parse(ChannelInboundRequest request, InboxSettings settings)
    {
        // Twilio form keys can repeat; the first value wins and keys match case-sensitively.
        var form = request.Form()
            .GroupBy(p => p.Key)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);

        // Blank or whitespace-only fields count as missing everywhere below.
        string? Get(string k) => form.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

        // SmsSid is accepted when MessageSid is absent, so either field identifies the message.
        var messageSid = Get("MessageSid") ?? Get("SmsSid");
        var fromRaw = Get("From");
        if (messageSid is null || fromRaw is null)
            return InboundParseResult.Bad("MessageSid and From are required");

        // A signed request is not proof it is meant for *this* inbox; the account check is defence
        // in depth across two Twilio accounts sharing one webhook domain.
        if (!string.Equals(settings.Get("accountSid"), Get("AccountSid"), StringComparison.Ordinal))
            return InboundParseResult.Bad("AccountSid does not match this inbox");

        // The prefix is matched case-insensitively, so "WhatsApp:+1..." also counts as WhatsApp.
        var isWhatsApp = fromRaw.StartsWith(WhatsAppPrefix, StringComparison.OrdinalIgnoreCase);
        if (isWhatsApp != whatsApp)
            // The other provider of the same account/webhook domain owns this message.
            return InboundParseResult.Nothing(whatsApp
                ? "an SMS arrived at a WhatsApp inbox"
                : "a WhatsApp message arrived at an SMS inbox");

        // The stored sender is what agents see and what the reply is addressed to; keep it bare
        // so both channels show, and send to, the same shape.
        var from = isWhatsApp ? fromRaw[WhatsAppPrefix.Length..] : fromRaw;

        var media = new List<InboundMedia>();
        // A non-numeric NumMedia yields no media. A negative one runs the loop zero times. Only
        // MediaUrl0 to MediaUrl9 are ever read.
        if (int.TryParse(Get("NumMedia"), out var numMedia))
        {
            // Capped: a spoofed form cannot queue an unbounded download list.
            for (var i = 0; i < Math.Min(numMedia, 10); i++)
            {
                var url = Get($"MediaUrl{i}");
                // Missing slots are skipped without shifting the index, so MediaUrl0 and MediaUrl2
                // still give two items.
                if (url is not null)
                    media.Add(new InboundMedia(url, null, Get($"MediaContentType{i}"), null));
            }
        }

        var body = Get("Body");
        if (body is null && media.Count == 0)
            return InboundParseResult.Nothing("empty message");

        return new InboundParseResult(
        [
            new InboundChannelMessage(
                ThreadId: from,
                ExternalMessageId: messageSid,
                IdentityValue: NormalizePhone(from),
                SenderName: Get("ProfileName") ?? from,
                Text: body,
                Media: media,
                Phone: from),
        ]);
    }

    /// <summary>
    /// Customers write the same number in different formats ("(555) 010-2222", "+1 555 010 2222");
    /// keeping only the digits lets the same customer be matched by phone. A leading "+" is kept
    /// as the country-code marker, so "0102222" and "+0102222" stay different.
    /// </summary>
    public static string NormalizePhone(string phone)
    {
        // "(555) 010-2222" becomes "5550102222". " +1 555 010 2222" becomes "+15550102222",
        // because leading spaces are trimmed before the plus is checked.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        return phone.TrimStart().StartsWith('+') ? "+" + digits : digits;
    }

    public static HttpRequestMessage BuildSend(
        ChannelEndpoints ep, InboxSettings settings, bool whatsApp, string to, string text, string? mediaUrl)
    {
        var accountSid = settings.Get("accountSid") ?? "";
        var form = new List<KeyValuePair<string, string>>
        {
            new("To", whatsApp ? WhatsAppPrefix + to : to),
            new("Body", text),
        };

        // A messaging service wins over a raw From number when both are set.
        var service = settings.Get("messagingServiceSid");
        var from = settings.Get("fromNumber");
        if (service is not null)
            form.Add(new("MessagingServiceSid", service));
        else if (from is not null)
            form.Add(new("From", whatsApp && !from.StartsWith(WhatsAppPrefix, StringComparison.OrdinalIgnoreCase)
                ? WhatsAppPrefix + from : from));

        // Twilio fetches MediaUrl itself; it must be publicly reachable.
        if (mediaUrl is not null)
            form.Add(new("MediaUrl", mediaUrl));

        var request = new HttpRequestMessage(
            HttpMethod.Post, ep.TwilioApiBase + $"/2010-04-01/Accounts/{Uri.EscapeDataString(accountSid)}/Messages.json")
        { Content = new FormUrlEncodedContent(form) };
        request.Headers.Authorization = ChannelHttp.Basic(accountSid, settings.Get("authToken") ?? "");
        return request;
    }

    public static string? ReadSid(string body)
    {
        using var doc = JsonDocument.Parse(body);
        return ChannelHttp.Str(doc.RootElement, "sid");
    }

    public async Task<ChannelSendResult> SendAsync(
        ChannelContext context, InboxSettings settings, OutboundChannelMessage message, CancellationToken ct)
    {
        // Nowhere Twilio can send from; failing here names the knob to set instead of Twilio's
        // terse "'From' or 'MessagingServiceSid' is required".
        if (settings.Get("fromNumber") is null && settings.Get("messagingServiceSid") is null)
            return ChannelSendResult.Fail("set a From number or a messaging service SID for this inbox");

        // A template is not a free-form Body: it names a pre-registered WhatsApp template.
        if (message.Template is not null)
        {
            if (!whatsApp)
                return ChannelSendResult.Fail("templates are a WhatsApp feature; this is an SMS inbox");

            using var templateRequest = WhatsAppTemplates.BuildTwilioSend(
                context.Endpoints, settings, message.ThreadId, message.Template);
            return await ChannelHttp.SendAndReadAsync(context.Http, templateRequest, ReadSid, ct);
        }

        string? mediaUrl = null;
        if (message.Attachment is not null)
        {
            // The attachment's PublicUrl must be set. Twilio downloads from it, since no bytes are
            // uploaded here.
            mediaUrl = message.Attachment.PublicUrl;
            // Twilio rejects an MMS whose MediaUrl is not public HTTPS, and says so without naming
            // why; failing here keeps the message an actionable sentence.
            if (mediaUrl is null || !mediaUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return ChannelSendResult.Fail(
                    "sending a file through Twilio needs SelriTo's public HTTPS address (Inboxes page, Public URL)");
        }

        using var request = BuildSend(context.Endpoints, settings, whatsApp, message.ThreadId, message.Text, mediaUrl);
        var result = await ChannelHttp.SendAndReadAsync(context.Http, request, ReadSid, ct);

        // Rejected credentials and SMS failures pass through unchanged; only WhatsApp's window
        // error is reworded.
        if (whatsApp && !result.Ok && !result.CredentialsRejected)
        {
            // 63016 is WhatsApp's "outside the 24-hour service window" rejection; say what to
            // do about it instead of passing through the raw Twilio code.
            if (result.Error?.Contains("63016", StringComparison.Ordinal) == true)
                return ChannelSendResult.Fail(
                    "WhatsApp refused: more than 24 hours have passed since the customer's last message, so only a template message can be sent (Send a template, under the reply box).");
        }

        return result;
    }

    /// <summary>
    /// Twilio's own media URLs need account credentials, so the authenticated client does the fetch.
    /// </summary>
    public async Task<FetchedMedia?> FetchMediaAsync(
        ChannelContext context, InboxSettings settings, InboundMedia media, CancellationToken ct)
    {
        // Only absolute URLs are fetched; a relative or malformed one returns null with no request
        // made.
        if (media.Url is null || !Uri.TryCreate(media.Url, UriKind.Absolute, out var url))
            return null;

        // The URL arrives in a webhook payload and this fetch carries the account token, so it
        // must point at one of Twilio's own media hosts: otherwise a crafted request aims the
        // authenticated client at anything reachable from this machine, and the bytes come back.
        if (!context.Endpoints.IsProviderHost(url)) return null;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The separate MediaHttp client does this fetch, not the one used for API sends.
        request.Headers.Authorization = ChannelHttp.Basic(settings.Get("accountSid") ?? "", settings.Get("authToken") ?? "");
        return await ChannelHttp.DownloadAsync(
            context.MediaHttp, request, fileName: null, media.ContentType, "mms", ct);
    }
}
