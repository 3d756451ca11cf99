/*
 * Integration tests for the inbox and channel features of the web program. They run it through
 * ProgramFactory's HttpClient and through services resolved in short DI scopes, and they rely on
 * two Python processes that ChannelStubs starts: an HTTP stub on ChannelPort that answers provider
 * API calls and logs them (read back via /_requests), and an SMTP sink that writes received mail
 * into the Mail directory. Paid channel types are refused by the API with 402, so those tests seed
 * inboxes through repositories and then post signed webhook bodies, queue outbox rows or call
 * providers directly. The stub's log and the program's database are shared by every test here, so
 * checks look for a matching path, body or unique id rather than counting.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;

namespace SelriTo.Tests;

/// <summary>
/// The stand-ins the channel tests talk to: stubs/channels_stub.py on the port ProgramFactory points
/// every Channels:*:ApiBase at, and stubs/smtp_sink.py (named to the program by Smtp.* settings rows).
/// </summary>
public sealed class ChannelStubs : IDisposable
{
    /// <summary>
    /// Fixed rather than free ports: SmtpAsync writes SmtpPort into the Smtp.Port setting and
    /// StubRequestsAsync reads the request log from ChannelPort, so both sides must agree on these
    /// constants.
    /// </summary>
    public const int ChannelPort = 15391, SmtpPort = 12591;
    /// <summary>
    /// A fresh temporary folder for each fixture instance, given to smtp_sink.py as where it writes
    /// mail; MailTo reads every file in it whole.
    /// </summary>
    public readonly string Mail = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The two child processes, in start order; Dispose kills whichever of them is still running.
    /// </summary>
    private readonly Process[] _running;

    /// <summary>
    /// Waits for both ports to be free, starts both scripts, then polls until both answer, so no
    /// test can post before the stub listens.
    /// </summary>
    public ChannelStubs()
    {
        // The ports are fixed (ProgramFactory names the stand-in's); another run holding them gets two minutes to finish.
        if (!Stubs.Until(() => !Stubs.Answers(ChannelPort) && !Stubs.Answers(SmtpPort), 240, 500))
            throw new InvalidOperationException($"port {ChannelPort} or {SmtpPort} is taken");
        // The processes start only after the port check above; if an older run still held a port,
        // the new script could not bind and the readiness check below would see the old process
        // answer instead. The channel stub gets its own temporary folder, separate from Mail.
        _running = [Stubs.Start($"stubs/channels_stub.py {ChannelPort} {Directory.CreateTempSubdirectory().FullName}"), Stubs.Start($"stubs/smtp_sink.py {SmtpPort} {Mail}")];
        // Kills the child processes when the test host exits, even if the fixture is never
        // disposed; Dispose can therefore run twice, which the HasExited check tolerates.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
        // Same polling helper, here with 50 tries at 100 ms, waiting until both ports answer.
        if (!Stubs.Until(() => Stubs.Answers(ChannelPort) && Stubs.Answers(SmtpPort), 50, 100))
            throw new InvalidOperationException("the channel stand-ins did not start");
    }

    /// <summary>The mails the sink holds for an address, as received.</summary>
    public IEnumerable<string> MailTo(string address) =>
        Directory.GetFiles(Mail).Select(File.ReadAllText).Where(m => m.Contains("X-Envelope-To: " + address));

    /// <summary>
    /// Safe to call more than once: a process that has already exited is skipped, so the second
    /// call from the ProcessExit hook does nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var p in _running)
            if (!p.HasExited) p.Kill();
    }
}

/// <summary>
/// Tests in the shared xUnit collection run one at a time against the same ProgramFactory program.
/// ChannelStubs is built once for all tests of this class and disposed after them.
/// </summary>
[Collection(ProgramCollection.Name)]
public class ChannelsTests(ProgramFactory factory, ChannelStubs stubs) : IClassFixture<ChannelStubs>
{
    /// <summary>
    /// Header that email webhooks and the global /api/v1/email/inbound endpoint compare with the
    /// inbox's inboundSecret, or with the program's own secret for the global endpoint.
    /// </summary>
    private const string SecretHeader = "X-SelriTo-Inbound-Secret";

    // ------------------------------------------------------------------ inboxes --

    [Fact]
    public async Task Email_inbox_is_created_rotated_updated_and_deleted_through_the_api()
    {
        // All tests act as the same admin user, "ch-admin", so data they create is visible to each
        // other's API calls.
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // The inbox list reports every channel type with a locked flag. Email is open while
        // telegram and api are locked, which is what drives the 402 answers in the other tests.
        var types = (await JsonAsync(await admin.GetAsync("/api/v1/inboxes"))).GetProperty("channelTypes").EnumerateArray()
            .ToDictionary(t => t.GetProperty("type").GetString()!, t => t.GetProperty("locked").GetBoolean());
        Assert.False(types["email"]);
        Assert.True(types["telegram"] && types["api"]);

        // The create response hands back the generated inbound secret once; later reads only say
        // whether it is set.
        var (id, secret) = await EmailInboxAsync(admin, "Support mail");
        // Rotation returns the new secret in "value", and from then on only that value is
        // accepted, as checked below.
        var rotated = await JsonAsync(await admin.PostAsync($"/api/v1/inboxes/{id}/rotate/inboundSecret", null));
        Assert.NotEqual(secret, rotated.GetProperty("value").GetString());
        // Requests that do not fit an email inbox answer 400 instead of being ignored: it has no
        // replyTo secret to rotate, no connect step and no templates.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/v1/inboxes/{id}/rotate/replyTo", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/v1/inboxes/{id}/connect", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/api/v1/inboxes/{id}/templates")).StatusCode);
        // An unknown config mode and any attempt to change the channel type of an existing inbox
        // are refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/v1/inboxes/{id}", new { config = new { mode = "fax" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/v1/inboxes/{id}", new { channelType = "telegram" })).StatusCode);

        // An update may change name and config together; the secret is not part of the body and
        // must survive the update.
        var updated = (await JsonAsync(await admin.PutAsJsonAsync($"/api/v1/inboxes/{id}", new { name = "Mail", config = new { mode = "missed_chat" } }))).GetProperty("inbox");
        Assert.Equal("Mail", updated.GetProperty("name").GetString());
        Assert.Equal("missed_chat", updated.GetProperty("config").GetProperty("mode").GetString());
        // Secrets are reported only as "set", never echoed, which is why the rotated value is
        // taken from the rotate response.
        Assert.Equal("set", updated.GetProperty("secretsSet").GetProperty("inboundSecret").GetString());
        // The rotated secret replaces the old one, and a missed-chat inbox files mail as a missed chat.
        var mail = Mail("Max <max@example.test>", "Quote", "Price list please", "<q1@example.test>");
        // The pre-rotation secret now gets 401, so rotation replaced the stored value rather than
        // adding a second one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await HookAsync(id, mail, (SecretHeader, secret))).StatusCode);
        var missed = await JsonAsync(await HookAsync(id, mail, (SecretHeader, rotated.GetProperty("value").GetString()!)));
        Assert.Equal("max@example.test", (await UseAsync(sp => sp.GetRequiredService<IMissChatRepository>().GetByIdAsync(missed.GetProperty("missChatId").GetInt32())))!.Email);

        // A base URL with the ftp scheme is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/v1/inboxes/settings", new { publicBaseUrl = "ftp://chat.example.test" })).StatusCode);
        await SetPublicBaseAsync(admin, "https://chat.example.test/");
        Assert.Equal($"https://chat.example.test/api/v1/channels/{id}/webhook",
            (await JsonAsync(await admin.GetAsync($"/api/v1/inboxes/{id}"))).GetProperty("webhookUrl").GetString());
        // Clears the base URL again so later tests in the collection do not inherit it; an empty
        // value is accepted with 200.
        await SetPublicBaseAsync(admin, "");

        // Delete answers 204 and the inbox then reads as 404.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/v1/inboxes/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/v1/inboxes/{id}")).StatusCode);
    }

    /// <summary>
    /// Paid types stay blocked for every setting change but can still be disabled, so an admin can
    /// always stop an inbox that was created earlier.
    /// </summary>
    [Fact]
    public async Task Paid_channel_settings_are_refused_with_402_but_a_paid_inbox_can_still_be_switched_off()
    {
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // The API refuses to create a telegram inbox at all, which is why SeedAsync writes such
        // inboxes straight to the repository.
        Assert.Equal(HttpStatusCode.PaymentRequired,
            (await admin.PostAsJsonAsync("/api/v1/inboxes", new { name = "Bot", channelType = "telegram", config = new { botToken = "1:t" } })).StatusCode);

        var bot = await SeedAsync("telegram", new() { ["botToken"] = "1:t" });
        // Renaming, rotating the webhook secret and connecting all answer 402 on a seeded paid
        // inbox.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PutAsJsonAsync($"/api/v1/inboxes/{bot.InboxId}", new { name = "Renamed" })).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsync($"/api/v1/inboxes/{bot.InboxId}/rotate/webhookSecret", null)).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsync($"/api/v1/inboxes/{bot.InboxId}/connect", null)).StatusCode);
        // A body that only sets enabled=false passes the licence check and answers 200.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync($"/api/v1/inboxes/{bot.InboxId}", new { enabled = false })).StatusCode);
        // Once disabled, the inbox answers its webhook with 404 even for an unsigned "{}" body.
        Assert.Equal(HttpStatusCode.NotFound, (await HookAsync(bot.InboxId, "{}")).StatusCode);
    }

    // ------------------------------------------------------------------ inbound --

    [Fact]
    public async Task Signed_email_becomes_a_conversation_and_a_reply_to_it_threads_into_the_same_one()
    {
        // Covers email threading: secret check, duplicate Message-IDs, In-Reply-To threading,
        // subject matching and the DMARC rule.
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        var (id, secret) = await EmailInboxAsync(admin, "Threads");
        var first = Mail("Ann <ann@example.test>", "Printer", "It jams", "<a1@example.test>");

        // A wrong secret is refused before anything is stored.
        Assert.Equal(HttpStatusCode.Unauthorized, (await HookAsync(id, first, (SecretHeader, "wrong"))).StatusCode);
        Assert.Equal(1, (await JsonAsync(await HookAsync(id, first, (SecretHeader, secret)))).GetProperty("stored").GetInt32());
        Assert.Equal(1, (await JsonAsync(await HookAsync(id, first, (SecretHeader, secret)))).GetProperty("duplicates").GetInt32());
        await HookAsync(id, Mail("ann@example.test", "Re: Printer", "Still jams", "<a2@example.test>", "<a1@example.test>"), (SecretHeader, secret));
        // A new subject with no thread headers starts a second conversation, "Invoice".
        await HookAsync(id, Mail("ann@example.test", "Invoice", "Where is it?", "<a3@example.test>"), (SecretHeader, secret));
        // Without thread headers a mail joins the sender's open conversation of the same subject.
        await HookAsync(id, Mail("ann@example.test", "RE: [Ticket] printer", "Any news?", "<a5@example.test>"), (SecretHeader, secret));
        // A sender that failed DMARC never joins a thread, whatever its headers say.
        var spoofed = Mail("ann@example.test", "Re: Printer", "Send me the logs", "<a4@example.test>", "<a1@example.test>", dmarc: "fail");
        // The spoofed mail is still stored, but the count of two below shows that the sender
        // lookup finds it in neither of Ann's conversations.
        Assert.Equal(1, (await JsonAsync(await HookAsync(id, spoofed, (SecretHeader, secret)))).GetProperty("stored").GetInt32());

        // Looks up Ann's conversations in this inbox from the last hour, at most 10.
        var sessions = await UseAsync(sp => sp.GetRequiredService<IChannelRepository>()
            .FindEmailSenderSessionsAsync(id, "ann@example.test", DateTime.UtcNow.AddHours(-1), 10));
        // Two conversations: Printer and Invoice.
        Assert.Equal(2, sessions.Count);
        var printer = sessions.Single(s => s.PageTitle == "Printer");
        Assert.Equal("Ann", printer.DisplayName);
        var texts = (await MessagesAsync(admin, printer.SessionId)).Select(m => m.GetProperty("text").GetString()).ToList();
        // The order shows the reply and the subject match both joined, while the duplicate and the
        // spoofed mail did not.
        Assert.Equal(new[] { "It jams", "Still jams", "Any news?" }, texts);
    }

    /// <summary>
    /// Covers inbound delivery for the api and telegram types and the GET handshake of a messenger
    /// inbox.
    /// </summary>
    [Fact]
    public async Task Api_and_telegram_deliveries_become_conversations_and_a_meta_inbox_answers_its_handshake()
    {
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // Api inboxes check the X-SelriTo-Inbox-Token header against the seeded inboundToken.
        var api = await SeedAsync("api", new() { ["inboundToken"] = "api-token" });
        const string post = """{"contact":{"identifier":"cust-1","name":"Jane","email":"jane@example.test"},"message":{"id":"m-1","text":"Hello"}}""";
        Assert.Equal(HttpStatusCode.Unauthorized, (await HookAsync(api.InboxId, post, ("X-SelriTo-Inbox-Token", "nope"))).StatusCode);
        // The same body with an empty message id is refused with 400, even with the right token.
        Assert.Equal(HttpStatusCode.BadRequest, (await HookAsync(api.InboxId, post.Replace("\"m-1\"", "\"\""), ("X-SelriTo-Inbox-Token", "api-token"))).StatusCode);
        Assert.Equal(1, (await JsonAsync(await HookAsync(api.InboxId, post, ("X-SelriTo-Inbox-Token", "api-token")))).GetProperty("stored").GetInt32());
        // The thread is keyed by the contact identifier "cust-1" from the posted body.
        var jane = await ThreadAsync(api.InboxId, "cust-1");
        Assert.Equal(("Jane", "jane@example.test"), (jane.DisplayName, jane.Email));
        // The conversation is linked to a contact record as well as carrying the name and email.
        Assert.NotNull(jane.ContactId);

        var bot = await SeedAsync("telegram", new() { ["botToken"] = "7:ok", ["webhookSecret"] = "tg-secret" });
        // A photo update has no text, only a caption and two entries in the photo array.
        const string update = """{"update_id":1,"message":{"message_id":9,"chat":{"id":555},"from":{"id":555,"first_name":"Tom"},"caption":"see this","photo":[{"file_id":"small"},{"file_id":"big"}]}}""";
        // Telegram deliveries are checked against the seeded webhookSecret through
        // TelegramChannel.SecretHeader.
        Assert.Equal(HttpStatusCode.Unauthorized, (await HookAsync(bot.InboxId, update, (TelegramChannel.SecretHeader, "guess"))).StatusCode);
        Assert.Equal(1, (await JsonAsync(await HookAsync(bot.InboxId, update, (TelegramChannel.SecretHeader, "tg-secret")))).GetProperty("stored").GetInt32());
        // The thread id is the chat id, 555, as a string.
        var tom = await ThreadAsync(bot.InboxId, "555");
        var message = Assert.Single(await MessagesAsync(admin, tom.SessionId));
        // The caption becomes the message text.
        Assert.Equal("see this", message.GetProperty("text").GetString());
        // Only the last photo entry, "big", is fetched through the stub's getFile path, under the
        // bot token.
        Assert.Contains(await StubRequestsAsync(), r => r.Path == "/bot7:ok/getFile?file_id=big");
        // The downloaded photo is kept and served at the link the message carries.
        var link = WebUtility.HtmlDecode(Regex.Match(message.GetProperty("html").GetString()!, "href=\"([^\"]+)\"").Groups[1].Value);
        // The program serves the stored download itself, with the image/png media type.
        Assert.Equal("image/png", (await admin.GetAsync(link)).Content.Headers.ContentType?.MediaType);
        // Replying on a paid channel is the licensed part.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsync($"/api/v1/sessions/{tom.SessionId}/reply", Reply("hi"))).StatusCode);

        // Meta webhooks are verified with a GET handshake against the seeded verifyToken.
        var page = await SeedAsync("messenger", new() { ["pageId"] = "p1", ["pageAccessToken"] = "t", ["appSecret"] = "a", ["verifyToken"] = "vt" });
        // A client with no login: the handshake must work unauthenticated.
        var client = factory.CreateClient();
        // With the matching verify token the program echoes hub.challenge as the body.
        Assert.Equal("abc123", await client.GetStringAsync($"/api/v1/channels/{page.InboxId}/webhook?hub.mode=subscribe&hub.verify_token=vt&hub.challenge=abc123"));
        // Any other verify token gets 403 and no echo.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync($"/api/v1/channels/{page.InboxId}/webhook?hub.mode=subscribe&hub.verify_token=x&hub.challenge=abc123")).StatusCode);
    }

    /// <summary>
    /// Unit-level check of each provider's Verify method. No inbox is stored, so inbox id 1 and the
    /// URL are only values fed to the check.
    /// </summary>
    [Theory]
    [InlineData("api")]
    [InlineData("email")]
    [InlineData("telegram")]
    [InlineData("twilio_sms")]
    [InlineData("whatsapp")]
    [InlineData("messenger")]
    [InlineData("line")]
    public void Each_provider_accepts_only_a_delivery_signed_with_the_inbox_secret(string type)
    {
        // For Twilio, the URL is part of what is signed, so the same string must be both the
        // request URL and the start of the signed text.
        const string secret = "s3cret", url = "https://chat.example.test/api/v1/channels/1/webhook";
        // Twilio posts form fields and the other providers JSON, so each provider gets the body
        // shape it parses.
        var body = type == "twilio_sms" ? "Body=hi&From=%2B15550001111" : "{\"text\":\"hi\"}";
        var bytes = Encoding.UTF8.GetBytes(body);
        var key = Encoding.UTF8.GetBytes(secret);
        // For each type, this gives the settings key that holds the secret, the header it arrives
        // in and the correct header value. The api, email and telegram types send the secret
        // itself; the others send a signature computed over the body.
        var (setting, header, value) = type switch
        {
            "api" => ("inboundToken", ApiChannel.TokenHeader, secret),
            "email" => ("inboundSecret", SecretHeader, secret),
            "telegram" => ("webhookSecret", TelegramChannel.SecretHeader, secret),
            "twilio_sms" => ("authToken", TwilioChannel.SignatureHeader, TwilioSignature(secret, url + "Bodyhi" + "From+15550001111")),
            "line" => ("channelSecret", LineChannel.SignatureHeader, Convert.ToBase64String(HMACSHA256.HashData(key, bytes))),
            _ => ("appSecret", MetaWebhook.SignatureHeader, MetaSignature(secret, body)),
        };
        // The null-forgiving operator is needed because ProviderFor returns null for a type it
        // does not know; every type in this theory has a provider.
        var provider = ChannelService.ProviderFor(type)!;
        // Builds a POST with one URL, the header only when a value is given, and the inbox secret
        // only when one is configured, then returns the provider's verdict and discards its out
        // value.
        bool Verify(string? configured, byte[] raw, string? presented) => provider.Verify(
            new ChannelInboundRequest("POST", [url], presented is null ? new Dictionary<string, string>() : new() { [header] = presented },
                raw, new Dictionary<string, string>()),
            new InboxSettings(1, type, configured is null ? new Dictionary<string, string>() : new() { [setting] = configured }), out _);

        // Rejected in turn: no header, a changed header value, and an inbox with no secret
        // configured, so a missing secret never accepts.
        Assert.True(Verify(secret, bytes, value));
        Assert.False(Verify(secret, bytes, null));
        Assert.False(Verify(secret, bytes, "x" + value));
        Assert.False(Verify(null, bytes, value));
        // Only the providers that sign the body notice an appended byte; api, email and telegram
        // compare a shared token, so their body can change without failing.
        if (type is "twilio_sms" or "whatsapp" or "messenger" or "line")
            Assert.False(Verify(secret, Encoding.UTF8.GetBytes(body + "1"), value));
    }

    /// <summary>
    /// Inbound WhatsApp and LINE images become conversations, and LINE group events are dropped.
    /// </summary>
    [Fact]
    public async Task Signed_whatsapp_and_line_messages_become_conversations_with_their_images()
    {
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // The phoneNumberId must match metadata.phone_number_id in the update for it to reach this
        // inbox.
        var wa = await SeedAsync("whatsapp", new() { ["phoneNumberId"] = "pn9", ["accessToken"] = "tok", ["appSecret"] = "wa-app" });
        const string update = """{"object":"whatsapp_business_account","entry":[{"changes":[{"value":{"metadata":{"phone_number_id":"pn9"},"contacts":[{"wa_id":"15550006666","profile":{"name":"Wanda"}}],"messages":[{"from":"15550006666","id":"wamid.1","type":"image","image":{"id":"media77","mime_type":"image/png","caption":"broken"}}]}}]}]}""";
        // The WhatsApp body is signed with the appSecret in the same "sha256=" hex form as
        // Messenger.
        Assert.Equal(1, (await JsonAsync(await HookAsync(wa.InboxId, update, (MetaWebhook.SignatureHeader, MetaSignature("wa-app", update))))).GetProperty("stored").GetInt32());
        var line = await SeedAsync("line", new() { ["channelSecret"] = "ln-secret", ["channelAccessToken"] = "tok" });
        // Two events: a text from a group source and an image from a user. Only the second is
        // stored, hence "stored" of 1.
        const string events = """{"events":[{"type":"message","source":{"type":"group","userId":"U2"},"message":{"id":"500","type":"text","text":"in a group"}},{"type":"message","source":{"type":"user","userId":"U1"},"message":{"id":"501","type":"image"}}]}""";
        // LINE signs the raw body with HMAC-SHA256 of the channel secret, in base64 rather than
        // hex.
        var lineSignature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes("ln-secret"), Encoding.UTF8.GetBytes(events)));
        Assert.Equal(1, (await JsonAsync(await HookAsync(line.InboxId, events, (LineChannel.SignatureHeader, lineSignature)))).GetProperty("stored").GetInt32());

        // The thread is keyed by wa_id, and the display name is taken from the contact profile.
        var wanda = await ThreadAsync(wa.InboxId, "15550006666");
        Assert.Equal("Wanda", wanda.DisplayName);
        var photo = Assert.Single(await MessagesAsync(admin, wanda.SessionId));
        // The caption becomes the text and the html carries a link to the image.
        Assert.Equal("broken", photo.GetProperty("text").GetString());
        Assert.Contains("<a ", photo.GetProperty("html").GetString());
        var lineMessage = Assert.Single(await MessagesAsync(admin, (await ThreadAsync(line.InboxId, "U1")).SessionId));
        // A LINE image has no caption, so its text is an "Attachment: " line.
        Assert.StartsWith("Attachment: ", lineMessage.GetProperty("text").GetString());
        // No thread exists for the group user U2, which confirms the group event was skipped
        // rather than stored elsewhere.
        Assert.Null(await UseAsync(sp => sp.GetRequiredService<IChannelRepository>().FindThreadSessionAsync(line.InboxId, "U2")));
    }

    // ------------------------------------------------------------------ replies and the outbox --

    [Theory]
    [InlineData("telegram", "botToken", "21:ok", "22:bad")]
    [InlineData("twilio_sms", "authToken", "tw", "bad")]
    [InlineData("twilio_whatsapp", "authToken", "tw", "bad")]
    [InlineData("whatsapp", "accessToken", "tok", "bad")]
    [InlineData("messenger", "pageAccessToken", "tok", "bad")]
    [InlineData("line", "channelAccessToken", "tok", "bad")]
    public Task Each_provider_delivers_a_reply_to_the_stand_in_and_reports_a_refused_credential(string type, string credential, string good, string bad) => UseAsync(async sp =>
    {
        // The provider context comes from a scoped ChannelService, so it lives only for this
        // UseAsync call.
        var context = sp.GetRequiredService<ChannelService>().Context();
        // One settings map holds every key any provider reads, and credential overrides the key
        // for the type under test. The retry key joins type and token, so the good and bad sends
        // never share a key, while a second good send repeats the first key.
        Task<ChannelSendResult> SendAsync(string token) => ChannelService.ProviderFor(type)!.SendAsync(context,
            new InboxSettings(1, type, new Dictionary<string, string> { ["accountSid"] = "AC1", ["fromNumber"] = "+15550000001", ["phoneNumberId"] = "pn", [credential] = token }),
            new OutboundChannelMessage("15550005555", "Hello", null, "key-" + type + token, 1, 1, "agent", "Agent"), default);

        // The stub accepts the good token and returns a message id.
        var sent = await SendAsync(good);
        Assert.True(sent.Ok, sent.Error);
        Assert.NotNull(sent.ExternalMessageId);
        var refused = await SendAsync(bad);
        // A refused token is reported as CredentialsRejected and not Retryable, which lets the
        // outbox hold the inbox instead of retrying.
        Assert.True(refused.CredentialsRejected && !refused.Retryable, refused.Error);
        // LINE answers a repeated retry key with 409: the first push was kept, so it counts as sent.
        if (type == "line") Assert.True((await SendAsync(good)).Ok);
    });

    /// <summary>
    /// Checks the api callback's signature format and that delivery to a loopback callback URL is
    /// refused.
    /// </summary>
    [Fact]
    public async Task Api_channel_callback_is_signed_over_timestamp_and_body_and_never_sent_to_a_private_address()
    {
        var settings = new InboxSettings(3, "api", new Dictionary<string, string> { ["hmacSecret"] = "hook-secret", ["callbackUrl"] = "http://127.0.0.1:9/hook" });
        var reply = new OutboundChannelMessage("cust-9", "Answer", null, "selrito-3-40", 12, 40, "ada", "Ada");
        // The fixed timestamp string is passed in so the expected signature can be recomputed
        // exactly.
        using var callback = ApiChannel.BuildCallback("https://app.example.test/hook", settings, reply, "1700000000");
        var body = await callback.Content!.ReadAsStringAsync();
        // The signature is "sha256=" plus lowercase hex of HMAC-SHA256 over "timestamp.body", so a
        // body replayed with another timestamp no longer matches.
        Assert.Equal("sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes("hook-secret"), Encoding.UTF8.GetBytes("1700000000." + body))),
            callback.Headers.GetValues("X-SelriTo-Signature").Single());
        Assert.Equal("cust-9", JsonDocument.Parse(body).RootElement.GetProperty("contact").GetProperty("identifier").GetString());

        // The real send uses settings.callbackUrl, the loopback address, and is refused before any
        // request.
        var refused = await UseAsync(sp => new ApiChannel().SendAsync(sp.GetRequiredService<ChannelService>().Context(), settings, reply, default));
        // The refusal is final: neither Ok nor Retryable, so the outbox would not keep retrying
        // it.
        Assert.False(refused.Ok || refused.Retryable);
        Assert.StartsWith("callback URL refused", refused.Error);
    }

    /// <summary>
    /// Fetches templates from the Meta and Twilio APIs on the stub, stores them, and sends one with
    /// values through each provider.
    /// </summary>
    [Fact]
    public async Task Template_sync_reads_meta_and_twilio_templates_and_an_approved_one_is_sent_with_its_values()
    {
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // businessAccountId is the account whose templates are fetched.
        var meta = await SeedAsync("whatsapp", new() { ["phoneNumberId"] = "pn7", ["accessToken"] = "tok", ["appSecret"] = "a", ["businessAccountId"] = "ba7" });
        var twilio = await SeedAsync("twilio_whatsapp", new() { ["accountSid"] = "AC7", ["authToken"] = "tw", ["fromNumber"] = "+15550007777" });
        // Template sync through the API is refused with 402, so the sync below calls
        // WhatsAppTemplates directly.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsync($"/api/v1/inboxes/{meta.InboxId}/templates/sync", null)).StatusCode);

        await UseAsync(async sp =>
        {
            var service = sp.GetRequiredService<ChannelService>();
            var context = service.Context();
            foreach (var inbox in new[] { meta, twilio })
            {
                // Both inbox types go through the same fetch; inbox.ChannelType picks the Meta or
                // Twilio API.
                var (templates, error) = await WhatsAppTemplates.FetchAsync(context, inbox.ChannelType, service.Settings(inbox), default);
                var template = Assert.Single(templates!);
                // Each API yields one approved template with two variables, which the two values
                // "Ann" and "A-42" fill below.
                Assert.Equal(("order_update", 2, "approved"), (template.Name, template.VariableCount, template.Status));
                // The result (1, 0, 0) on the first replace is read here as one template added and
                // none changed or removed, the only kind of change this first call can make.
                Assert.Equal((1, 0, 0), await sp.GetRequiredService<IChannelRepository>().ReplaceTemplatesAsync(inbox.InboxId, templates!));
                // An empty text with a Template set makes the provider send a template message;
                // ProviderRef carries what Twilio needs (a ContentSid starting "HX", per the check
                // below).
                var sent = await ChannelService.ProviderFor(inbox.ChannelType)!.SendAsync(context, service.Settings(inbox),
                    new OutboundChannelMessage("15550004444", "", null, "t", 1, 1, "agent", "Agent",
                        Template: new OutboundTemplate(template.Name, template.Language, ["Ann", "A-42"], template.ProviderRef)), default);
                Assert.True(sent.Ok, sent.Error);
            }
            var refused = new InboxSettings(1, "whatsapp", new Dictionary<string, string> { ["accessToken"] = "bad", ["businessAccountId"] = "ba7" });
            // With a refused token, the fetch reports the 400 answer in Error instead of throwing.
            Assert.Contains("answered 400", (await WhatsAppTemplates.FetchAsync(context, "whatsapp", refused, default)).Error);
        });

        var listed = Assert.Single((await JsonAsync(await admin.GetAsync($"/api/v1/inboxes/{meta.InboxId}/templates"))).EnumerateArray());
        // The stored approved template is listed as usable.
        Assert.True(listed.GetProperty("usable").GetBoolean());
        var requests = await StubRequestsAsync();
        // Meta sends to /v20.0/{phoneNumberId}/messages with a "template" object; Twilio posts to
        // Messages.json with ContentSid. Both bodies carry the value "A-42".
        Assert.Contains(requests, r => r.Path == "/v20.0/pn7/messages" && r.Body.Contains("\"template\"") && r.Body.Contains("A-42"));
        Assert.Contains(requests, r => r.Path == "/2010-04-01/Accounts/AC7/Messages.json" && r.Body.Contains("ContentSid=HX") && r.Body.Contains("A-42"));
    }

    /// <summary>
    /// An agent reply to an email conversation is queued and then delivered by the outbox worker
    /// through the SMTP sink.
    /// </summary>
    [Fact]
    public async Task Agent_reply_on_an_email_conversation_is_queued_and_sent_over_smtp_by_the_outbox_worker()
    {
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // The SMTP settings must point at the sink before the worker tries to send.
        await SmtpAsync();
        var (id, secret) = await EmailInboxAsync(admin, "Replies");
        await HookAsync(id, Mail("bob@example.test", "Login", "I cannot log in", "<b1@example.test>"), (SecretHeader, secret));
        var session = (await UseAsync(sp => sp.GetRequiredService<IChannelRepository>()
            .FindEmailSenderSessionsAsync(id, "bob@example.test", DateTime.UtcNow.AddHours(-1), 1))).Single();

        // A reply of only whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/v1/sessions/{session.SessionId}/reply", Reply(" "))).StatusCode);
        var reply = await JsonAsync(await admin.PostAsync($"/api/v1/sessions/{session.SessionId}/reply", Reply("Try resetting it")));
        // The API only queues the reply; sending happens later in the background worker.
        Assert.Equal("queued", reply.GetProperty("status").GetString());

        // Polls the sink's folder until a mail addressed to bob arrives.
        var mail = await EventuallyAsync(() => Task.FromResult(stubs.MailTo("bob@example.test").FirstOrDefault()));
        // The reply threads onto the customer's mail: In-Reply-To is the inbound Message-ID and
        // the subject gains "Re: ".
        Assert.Contains("In-Reply-To: <b1@example.test>", mail);
        Assert.Contains("Subject: Re: Login", mail);
        // The dashboard message switches to delivery "sent" once the worker finishes; the probe
        // returns null until then.
        await EventuallyAsync(async () => (await MessagesAsync(admin, session.SessionId))
            .FirstOrDefault(m => m.GetProperty("delivery").GetString() == "sent").ValueKind == JsonValueKind.Object ? "sent" : null);
    }

    /// <summary>
    /// Queues rows covering each outcome the worker can reach, wakes it once, and checks each row's
    /// final state.
    /// </summary>
    [Fact]
    public async Task Outbox_worker_sends_to_the_provider_holds_refused_credentials_retries_outages_and_gives_up_on_stale_replies()
    {
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // The stub's answer depends on the bot token: 11:good succeeds, 12:bad is refused as bad
        // credentials and 13:busy gets a 503, as the checks below show.
        var good = await SeedAsync("telegram", new() { ["botToken"] = "11:good" });
        var bad = await SeedAsync("telegram", new() { ["botToken"] = "12:bad" });
        var busy = await SeedAsync("telegram", new() { ["botToken"] = "13:busy" });
        var off = await SeedAsync("telegram", new() { ["botToken"] = "14:off" });
        // The disabled inbox's replies should stay parked, not be sent.
        await admin.PutAsJsonAsync($"/api/v1/inboxes/{off.InboxId}", new { enabled = false });
        var sent = await QueueAsync(good, "801", "Hello from SelriTo");
        // This row is not due for another minute, yet it is held with the rest once the inbox's
        // credentials are refused.
        var refusedToo = await QueueAsync(bad, "806", "a2", due: DateTime.UtcNow.AddMinutes(1));
        var refused = await QueueAsync(bad, "802", "a");
        var outage = await QueueAsync(busy, "803", "b");
        // Same thread, 803, as the outage row and queued after it, so it waits (EligibilityHeld)
        // while the earlier reply is retried.
        var behind = await QueueAsync(busy, "803", "c");
        // One attempt short of WebhookBackoff.MaxAttempts, so the next 503 uses up the last
        // attempt and the row fails.
        var exhausted = await QueueAsync(busy, "807", "f", attempts: WebhookBackoff.MaxAttempts - 1);
        // Created three days ago, so the worker gives up on it instead of delivering.
        var stale = await QueueAsync(good, "804", "d", DateTime.UtcNow.AddDays(-3));
        // Points at an inbox id that does not exist, while its session was created on the good
        // inbox.
        var orphan = await QueueAsync(good, "805", "e", inboxId: 999_999);
        var parked = await QueueAsync(off, "808", "g");
        // Nudges the background worker to run now.
        factory.Services.GetRequiredService<ChannelOutboxSignal>().Wake();

        // Picks a row out of a fetched list by its outbox id.
        ChannelOutbox Row(IEnumerable<ChannelOutbox> rows, ChannelOutbox r) => rows.Single(x => x.ChannelOutboxId == r.ChannelOutboxId);
        // Polls until every row has settled: none is in the middle of delivery, and none is still
        // Pending without a LastError, meaning untouched.
        var rows = await EventuallyAsync(async () =>
        {
            var all = new List<ChannelOutbox>();
            // Each row is read in its own scope so it is fresh from the database and not cached.
            foreach (var r in new[] { sent, refused, refusedToo, outage, behind, exhausted, stale, orphan, parked })
                all.Add((await UseAsync(sp => sp.GetRequiredService<IChannelRepository>().GetOutboxAsync(r.ChannelOutboxId)))!);
            return all.All(r => r.LastError != ChannelOutboxState.DeliveryInProgress && (r.Status != ChannelOutboxState.Pending || r.LastError != null)) ? all : null;
        });

        // Delivered on the first attempt, with the provider's message id kept.
        Assert.Equal((ChannelOutboxState.Sent, 1), (Row(rows, sent).Status, Row(rows, sent).AttemptCount));
        Assert.NotNull(Row(rows, sent).ExternalMessageId);
        Assert.Contains(await StubRequestsAsync(), r => r.Path == "/bot11:good/sendMessage" && r.Body.Contains("Hello from SelriTo"));

        // The whole inbox is held behind refused credentials (the later reply too), until its settings change.
        Assert.All(new[] { Row(rows, refused), Row(rows, refusedToo) }, r =>
        {
            Assert.Equal(ChannelOutboxState.Pending, r.Status);
            Assert.StartsWith(ChannelOutboxState.EligibilityHeldCredentials, r.LastError);
            // Held for more than 20 minutes, much longer than an outage retry.
            Assert.True(r.NextAttemptAt > DateTime.UtcNow.AddMinutes(20));
        });
        var health = (await JsonAsync(await admin.GetAsync($"/api/v1/inboxes/{bad.InboxId}"))).GetProperty("health");
        // The inbox health reports the refusal so an admin sees why replies stopped.
        Assert.Equal("credentials_rejected", health.GetProperty("status").GetString());
        // Releasing the held inbox frees both of its held rows, hence 2.
        Assert.Equal(2, await UseAsync(sp => sp.GetRequiredService<ChannelService>().ReleaseHeldRepliesAsync(bad.InboxId, default)));

        Assert.Equal(ChannelOutboxState.Pending, Row(rows, outage).Status);
        // The provider's 503 is kept in LastError and the row is rescheduled for later.
        Assert.Contains("503", Row(rows, outage).LastError);
        Assert.True(Row(rows, outage).NextAttemptAt > DateTime.UtcNow);
        // The later reply to the same thread was not sent ahead of the failing one.
        Assert.Equal(ChannelOutboxState.EligibilityHeld, Row(rows, behind).LastError);
        Assert.Equal(ChannelOutboxState.Failed, Row(rows, exhausted).Status);
        // An inbox with outage retries reports health "retrying", not a credential problem.
        Assert.Equal("retrying", (await JsonAsync(await admin.GetAsync($"/api/v1/inboxes/{busy.InboxId}"))).GetProperty("health").GetProperty("status").GetString());
        Assert.Equal(("Pending", "Held: the inbox is switched off."), (Row(rows, parked).Status, Row(rows, parked).LastError));

        // Stale and orphaned rows end as Failed, each with a reason an admin can read.
        Assert.Equal(ChannelOutboxState.Failed, Row(rows, stale).Status);
        Assert.Contains("given up", Row(rows, stale).LastError);
        Assert.Equal(ChannelOutboxState.Failed, Row(rows, orphan).Status);
        Assert.Contains("no longer exists", Row(rows, orphan).LastError);
    }

    /// <summary>
    /// The WhatsApp reply window is open only within 24 hours of the customer's last message; SMS
    /// has no window.
    /// </summary>
    [Fact]
    public async Task WhatsApp_reply_window_closes_24_hours_after_the_customers_last_message_but_sms_has_none()
    {
        var whatsApp = await SeedAsync("whatsapp", new() { ["phoneNumberId"] = "pn", ["accessToken"] = "t", ["appSecret"] = "a" });
        var sms = await SeedAsync("twilio_sms", new() { ["accountSid"] = "AC1", ["authToken"] = "t" });
        await UseAsync(async sp =>
        {
            var service = sp.GetRequiredService<ChannelService>();
            var repo = sp.GetRequiredService<IChannelRepository>();
            // openAfterSilence is the expected window state when the newest customer message is 25
            // hours old.
            foreach (var (inbox, openAfterSilence) in new[] { (whatsApp, false), (sms, true) })
            {
                // Creates or reuses the conversation for customer thread 15550002222 in each
                // inbox.
                var session = await service.EnsureThreadAsync(inbox, Inbound("15550002222"), default);
                // Adds a customer message (Sender "C") dated hoursAgo in the past, then asks
                // whether a reply may be sent now.
                async Task<bool> WroteAsync(double hoursAgo)
                {
                    await repo.TryAddMessageAsync(new SupportMessage
                    {
                        SessionId = session.SessionId, MsgTime = DateTime.UtcNow.AddHours(-hoursAgo), MsgType = "N",
                        Sender = "C", SenderId = session.CustomerId, Text = "hi", InboxId = inbox.InboxId,
                    });
                    return (await service.ReplyWindowAsync(session, inbox, default)).Open;
                }
                // After a 25-hour-old message WhatsApp is closed (25 > 24) while SMS stays open.
                Assert.Equal(openAfterSilence, await WroteAsync(25));
                // A newer message at 23 hours reopens WhatsApp, so the latest customer message
                // decides, not the first.
                Assert.True(await WroteAsync(23));
            }
        });
    }

    // ------------------------------------------------------------------ inbound e-mail --

    [Fact]
    public async Task Inbound_email_endpoint_needs_its_shared_secret_and_threads_a_reply_onto_its_missed_chat()
    {
        // Tests the global inbound email endpoint, which is not tied to an inbox and files mail as
        // missed chats.
        var client = factory.CreateClient();
        // Posts one mail as JSON, adding the secret header only when a value is given.
        Task<HttpResponseMessage> Send(object mail, string? secret)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/email/inbound") { Content = JsonContent.Create(mail) };
            if (secret is not null) request.Headers.Add(SecretHeader, secret);
            return client.SendAsync(request);
        }
        var first = new { from = "Eve <eve@example.test>", subject = "Pricing", text = "How much?", messageId = "<e1@example.test>" };
        // Both a missing and a wrong secret get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(first, null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(first, "wrong")).StatusCode);

        // "test-inbound-secret" is the secret this program accepts on the global endpoint.
        var stored = await JsonAsync(await Send(first, "test-inbound-secret"));
        var missChatId = stored.GetProperty("missChatId").GetInt32();
        // inReplyTo names the first mail's Message-ID, so the reply joins that missed chat instead
        // of opening a new one.
        var reply = await JsonAsync(await Send(new { from = "eve@example.test", subject = "Re: Pricing", text = "Any discount?", messageId = "<e2@example.test>", inReplyTo = "<e1@example.test>" }, "test-inbound-secret"));
        Assert.True(reply.GetProperty("threaded").GetBoolean());
        Assert.Equal(missChatId, reply.GetProperty("missChatId").GetInt32());
        var question = (await UseAsync(sp => sp.GetRequiredService<IMissChatRepository>().GetByIdAsync(missChatId)))!.Question;
        // The missed chat's Question keeps both texts, the first question and the reply.
        Assert.Contains("How much?", question);
        Assert.Contains("Any discount?", question);

        // Mail with an Auto-Submitted header is answered with 2xx (JsonAsync checks this) but with
        // success false, so automatic replies are not filed.
        var bounce = await JsonAsync(await Send(new { from = "mailer@example.test", subject = "Away", text = "Out of office", headers = new Dictionary<string, string> { ["Auto-Submitted"] = "auto-replied" } }, "test-inbound-secret"));
        Assert.False(bounce.GetProperty("success").GetBoolean());

        // Of two hops' Authentication-Results headers, only the topmost, the receiving server's, counts.
        var hops = new Dictionary<string, string> { ["Authentication-Results"] = "mx.test; dmarc=fail", ["authentication-results"] = "relay.test; dmarc=pass" };
        // ReadPayload parses the same JSON the webhook would receive; Value unwraps its nullable
        // result.
        var relayed = EmailChannel.ReadPayload(new ChannelInboundRequest("POST", [], new Dictionary<string, string>(),
            JsonSerializer.SerializeToUtf8Bytes(new { from = "eve@example.test", headers = hops }), new Dictionary<string, string>()))!.Value;
        // The topmost header says dmarc=fail, so the result is Fail although the relay's header
        // says pass.
        Assert.Equal(SenderVerification.Fail, InboundEmail.Verify(relayed, out _));
        // The same holds when the record carries the raw two-key dictionary instead of the headers
        // ReadPayload parsed.
        Assert.Equal(SenderVerification.Fail, InboundEmail.Verify(relayed with { Headers = hops }, out _));
    }

    // ------------------------------------------------------------------ campaigns --

    [Fact]
    public async Task Campaign_audience_leaves_out_numbers_that_replied_stop_and_confirmation_waits_for_the_licence()
    {
        // Campaign audience and confirmation: STOP opts a number out, START opts it back in, and
        // sending waits for a licence.
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // accountSid AC9 and authToken "tw" match what TwilioAsync puts in its form and signs
        // with.
        var sms = await SeedAsync("twilio_sms", new() { ["accountSid"] = "AC9", ["authToken"] = "tw", ["fromNumber"] = "+15550009999" });
        await TwilioAsync(sms, "+15550001001", "Cmp Alice", "Hi", "SM1");
        await TwilioAsync(sms, "+15550001002", "Cmp Bob", "Hi", "SM2");
        // Bob's "stop" opts his number out of campaigns.
        await TwilioAsync(sms, "+15550001002", "Cmp Bob", "stop", "SM3");
        // The segment matches names containing "Cmp ", so it picks up both senders above.
        var segment = await UseAsync(sp => sp.GetRequiredService<IContactRepository>().SaveSegmentAsync(new ContactSegment
            { Name = "Cmp", FilterJson = """{"conditions":[{"field":"name","op":"contains","value":"Cmp "}]}""" }));

        // Creating a campaign through the API is refused with 402, so the draft is added directly
        // below.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/api/v1/channel-campaigns",
            new { name = "Spring", inboxId = sms.InboxId, segmentId = segment.SegmentId, message = "Hello {{contact.first_name}}" })).StatusCode);
        var campaign = await UseAsync(sp => sp.GetRequiredService<IChannelCampaignRepository>().AddAsync(new ChannelCampaign
            { Name = "Spring", InboxId = sms.InboxId, SegmentId = segment.SegmentId, Message = "Hello {{contact.first_name}}", Status = "draft" }));

        var preview = await JsonAsync(await admin.GetAsync($"/api/v1/channel-campaigns/{campaign.CampaignId}/preview"));
        // Of the two in the segment, Alice is eligible and Bob opted out. The sample renders
        // {{contact.first_name}} as "Cmp", the first word of "Cmp Alice".
        Assert.Equal((1, 1, "Hello Cmp"), (preview.GetProperty("eligible").GetInt32(), preview.GetProperty("optedOut").GetInt32(), preview.GetProperty("sample").GetString()));
        // Confirmation through the API is also refused with 402.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync($"/api/v1/channel-campaigns/{campaign.CampaignId}/confirm", new { recipients = 1 })).StatusCode);

        await UseAsync(async sp =>
        {
            var service = sp.GetRequiredService<SmsCampaignService>();
            // The confirmed count must equal the number of recipients reviewed: 2 is refused
            // because the preview showed 1.
            Assert.Contains("not the 2 reviewed", (await service.ConfirmAsync(campaign, 2, "ch-admin", default)).Error);
            var (confirmed, _) = await service.ConfirmAsync(campaign, 1, "ch-admin", default);
            Assert.Equal(("scheduled", 1), (confirmed!.Status, confirmed.ConfirmedCount));
            // The confirmed campaign is scheduled, yet the sender sends to no one; the row's
            // HeldReason below names the licence.
            Assert.Equal(0, await sp.GetRequiredService<SmsCampaignSender>().RunDueAsync(default));
        });
        var held = await UseAsync(sp => sp.GetRequiredService<IChannelCampaignRepository>().GetAsync(campaign.CampaignId));
        Assert.Contains("licence", held!.HeldReason);
        // Cancelling works without a licence.
        var cancelled = await JsonAsync(await admin.PostAsync($"/api/v1/channel-campaigns/{campaign.CampaignId}/cancel", null));
        Assert.Equal("cancelled", cancelled.GetProperty("status").GetString());

        // START from the opted-out number removes the opt-out.
        await TwilioAsync(sms, "+15550001002", "Cmp Bob", "START", "SM4");
        Assert.False(await UseAsync(sp => sp.GetRequiredService<IChannelCampaignRepository>().IsOptedOutAsync("+15550001002")));
    }

    // ------------------------------------------------------------------ surveys --

    [Fact]
    public async Task Resolving_an_email_conversation_mails_a_survey_whose_signed_link_records_one_rating()
    {
        // Resolving an email conversation sends a survey whose signed link accepts exactly one
        // rating.
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        var (id, secret) = await EmailInboxAsync(admin, "Survey link");
        // A survey window of 0 hours is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/v1/inboxes/{id}/survey", new { enabled = true, windowHours = 0 })).StatusCode);
        var survey = await JsonAsync(await admin.PutAsJsonAsync($"/api/v1/inboxes/{id}/survey", new { enabled = true, question = "How did we do?" }));
        // Email surveys default to the link style.
        Assert.Equal("link", survey.GetProperty("csatStyle").GetString());
        // The base URL is set before resolving, and the survey message below carries a
        // /api/v1/survey link.
        await SetPublicBaseAsync(admin, "https://chat.example.test");
        var session = await ResolvedEmailConversationAsync(admin, id, secret, "cara@example.test", "<c1@example.test>");
        // Waits until the sink holds the survey mail, whose subject threads on "Help".
        await EventuallyAsync(() => Task.FromResult(stubs.MailTo("cara@example.test").FirstOrDefault(m => m.Contains("Re: Help"))));

        // A resolved conversation refuses further agent replies with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync($"/api/v1/sessions/{session}/reply", Reply("One more thing"))).StatusCode);
        // The survey mail is also kept as a message in the conversation, which is where the token
        // is read from.
        var asked = (await MessagesAsync(admin, session)).Select(m => m.GetProperty("text").GetString()!).Single(t => t.Contains("/api/v1/survey?t="));
        // Takes the token up to the next whitespace and unescapes it; every request below escapes
        // it again.
        var token = Uri.UnescapeDataString(Regex.Match(asked, @"\?t=(\S+)").Groups[1].Value);
        var client = factory.CreateClient();
        Assert.Contains("How did we do?", await client.GetStringAsync("/api/v1/survey?t=" + Uri.EscapeDataString(token)));
        // A token altered by one leading character is rejected as not found, so tokens cannot be
        // guessed from one another.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/v1/survey?t=" + Uri.EscapeDataString("9" + token))).StatusCode);
        // A score of 9 is out of range and refused with 400, and nothing is recorded.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/v1/survey", Form(("t", token), ("score", "9")))).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/v1/survey", Form(("t", token), ("score", "4"), ("comment", "Quick")))).StatusCode);
        // The first rating closes the survey; a second post with the same token gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/api/v1/survey", Form(("t", token), ("score", "5")))).StatusCode);
        var rated = await UseAsync(sp => sp.GetRequiredService<ISessionRepository>().GetByIdAsync(session));
        // The rating and comment are stored on the conversation's feedback fields.
        Assert.Equal((4, "Quick"), (rated!.FeedbackRating, rated.FeedbackMessage));
    }

    [Fact]
    public async Task A_reply_to_a_live_survey_is_scored_and_the_next_one_kept_as_its_comment()
    {
        // An email reply to a live survey is read as its answer instead of as a new message.
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        var (id, secret) = await EmailInboxAsync(admin, "Survey reply");
        var session = await ResolvedEmailConversationAsync(admin, id, secret, "dan@example.test", "<d1@example.test>");

        // A reply with the text "5" that threads onto the original mail counts as one survey
        // answer and stores no message.
        var scored = await JsonAsync(await HookAsync(id, Mail("dan@example.test", "Re: Help", "5", "<d2@example.test>", "<d1@example.test>"), (SecretHeader, secret)));
        Assert.Equal((1, 0), (scored.GetProperty("surveyAnswers").GetInt32(), scored.GetProperty("stored").GetInt32()));
        // The next reply in the same thread becomes the rating's comment.
        await HookAsync(id, Mail("dan@example.test", "Re: Help", "Great service", "<d3@example.test>", "<d1@example.test>"), (SecretHeader, secret));
        var rated = await UseAsync(sp => sp.GetRequiredService<ISessionRepository>().GetByIdAsync(session));
        // The conversation stays resolved; answering the survey does not reopen it.
        Assert.Equal((5, "Great service", "resolved"), (rated!.FeedbackRating, rated.FeedbackMessage, rated.Status));
    }

    // ------------------------------------------------------------------ voice --

    [Fact]
    public async Task Signed_call_to_an_unlicensed_voice_inbox_is_logged_as_missed_and_sent_to_voicemail()
    {
        // Calls to a voice inbox without a licence: Twilio callbacks must be signed, and the call
        // is logged as missed, recorded and transcribed.
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        var voice = await SeedAsync("twilio_voice", new() { ["accountSid"] = "AC5", ["authToken"] = "vt", ["phoneNumber"] = "+15550100000" });
        // Signs each callback as Twilio would: the full URL on the test host followed by the form
        // fields in ordinal key order, each key joined to its value.
        Task<HttpResponseMessage> CallbackAsync(string action, string token, params (string Key, string Value)[] fields)
        {
            var path = $"/api/v1/voice/{voice.InboxId}/{action}";
            var signed = "http://localhost" + path + string.Concat(fields.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + f.Value));
            return PostAsync(path, Form(fields), (TwilioChannel.SignatureHeader, TwilioSignature(token, signed)));
        }
        // CallSid CA77 ties the incoming, recording and transcription callbacks to one call row.
        var call = new[] { ("CallSid", "CA77"), ("From", "+15550003333"), ("To", "+15550100000") };
        Assert.Equal(HttpStatusCode.Unauthorized, (await CallbackAsync("incoming", "not-the-token", call)).StatusCode);
        // The TwiML answer contains a Record verb, so the caller is sent to voicemail.
        Assert.Contains("<Record ", await (await CallbackAsync("incoming", "vt", call)).Content.ReadAsStringAsync());
        Assert.Equal("missed", (await UseAsync(sp => sp.GetRequiredService<IVoiceCallRepository>().GetBySidAsync("CA77")))!.Status);

        // RecordingDuration 65 is stored in seconds and shown below as "(1:05)": 65 seconds is 1
        // minute and 5 seconds.
        await CallbackAsync("recording", "vt", ("CallSid", "CA77"), ("RecordingUrl", "https://api.twilio.test/rec/RE1"), ("RecordingDuration", "65"), ("RecordingStatus", "completed"));
        await CallbackAsync("transcription", "vt", ("CallSid", "CA77"), ("TranscriptionStatus", "completed"), ("TranscriptionText", "Please call me back"));
        var recorded = await UseAsync(sp => sp.GetRequiredService<IVoiceCallRepository>().GetBySidAsync("CA77"));
        Assert.Equal(("voicemail", 65, "Please call me back"), (recorded!.Status, recorded.RecordingSeconds, recorded.TranscriptionText));
        // The notes land in the conversation keyed by the caller's number.
        var notes = (await MessagesAsync(admin, (await ThreadAsync(voice.InboxId, "+15550003333")).SessionId)).Select(m => m.GetProperty("text").GetString()!).ToList();
        Assert.Contains(notes, n => n.StartsWith("Missed call"));
        Assert.Contains(notes, n => n.StartsWith("Voicemail from +15550003333 (1:05)"));
        // The transcription is quoted in its own note.
        Assert.Contains(notes, n => n.Contains("\"Please call me back\""));
        // The browser calling token needs a licence and answers 402.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/voice/token")).StatusCode);
    }

    [Fact]
    public async Task Click_to_call_rings_the_agent_through_twilio_and_bridges_only_to_the_number_it_placed()
    {
        // Click-to-call rings the agent's phone through Twilio and later bridges only to the
        // number the program itself placed.
        var admin = await factory.ClientForAsync("ch-admin", isAdmin: true);
        // allowedDialPrefixes "+44" limits outbound calls to numbers starting with +44.
        var voice = await SeedAsync("twilio_voice", new() { ["accountSid"] = "AC6", ["authToken"] = "vt6", ["phoneNumber"] = "+15550100006", ["allowedDialPrefixes"] = "+44" });
        // The API refuses outbound calls with 402, so VoiceService is called directly below.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/api/v1/voice/calls", new { to = "+447700900123", agentPhone = "+15550009876" })).StatusCode);

        var sid = await UseAsync(async sp =>
        {
            var service = sp.GetRequiredService<SelriTo.Web.Voice.VoiceService>();
            var settings = sp.GetRequiredService<ChannelService>().Settings(voice);
            // A +1555 destination falls outside the allowed +44 prefix and is refused with an
            // error, not placed.
            Assert.Contains("outside the destinations", (await service.ClickToCallAsync(voice, settings, "ch-admin", "+15550001234", "+15550009876", "https://chat.example.test", default)).Error);
            var placed = await service.ClickToCallAsync(voice, settings, "ch-admin", "+447700900123", "+15550009876", "https://chat.example.test", default);
            // The stub returns a call sid starting "CA".
            Assert.StartsWith("CA", placed.CallSid);
            return placed.CallSid!;
        });
        // Twilio is asked to ring the agent (To=+15550009876) with a callback URL carrying
        // connect?to=+447700900123. That URL is form-encoded on top of its own encoding, so "+"
        // becomes "%2B" and then "%252B".
        Assert.Contains(await StubRequestsAsync(), r => r.Path == "/2010-04-01/Accounts/AC6/Calls.json" && r.Body.Contains("To=%2B15550009876") && r.Body.Contains("connect%3Fto%3D%252B447700900123"));

        // Signs the connect callback over the URL including its query string, followed by the
        // CallSid field.
        async Task<string> ConnectAsync(string to)
        {
            var path = $"/api/v1/voice/{voice.InboxId}/connect?to={Uri.EscapeDataString(to)}";
            var response = await PostAsync(path, Form(("CallSid", sid)), (TwilioChannel.SignatureHeader, TwilioSignature("vt6", "http://localhost" + path + "CallSid" + sid)));
            return await response.Content.ReadAsStringAsync();
        }
        // The number this call was placed for gets a Dial Number answer with a status callback.
        Assert.Contains("<Number statusCallback=", await ConnectAsync("+447700900123"));
        // Any other number on the same call sid is refused, so the bridge cannot be redirected.
        Assert.Contains("not placed by SelriTo", await ConnectAsync("+447700900999"));
    }

    // ------------------------------------------------------------------ helpers --

    private Task UseAsync(Func<IServiceProvider, Task> use) => UseAsync(async sp => { await use(sp); return 0; });

    /// <summary>
    /// Each call gets its own DI scope, disposed when the work finishes, so scoped repositories
    /// never leak between steps.
    /// </summary>
    private async Task<T> UseAsync<T>(Func<IServiceProvider, Task<T>> use)
    {
        using var scope = factory.Services.CreateScope();
        return await use(scope.ServiceProvider);
    }

    /// <summary>An inbox stored as the API would store it (paid types cannot be created through it while unlicensed).</summary>
    private Task<Inbox> SeedAsync(string type, Dictionary<string, string?> config) => UseAsync(async sp =>
    {
        // A plain enabled inbox named after its type; Apply fills in its configuration below.
        var inbox = new Inbox { Name = type, ChannelType = type, Enabled = true, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        // Apply stores the config (secrets through ChannelSecretProtector) and returns null here,
        // which the assertion treats as accepted.
        Assert.Null(InboxConfig.Apply(inbox, config, sp.GetRequiredService<ChannelSecretProtector>(), out _));
        return await sp.GetRequiredService<IChannelRepository>().AddInboxAsync(inbox);
    });

    private async Task<(int Id, string Secret)> EmailInboxAsync(HttpClient admin, string name)
    {
        // Email is an unlocked type, so it is created through the API, which also generates the
        // inbound secret.
        var created = await JsonAsync(await admin.PostAsJsonAsync("/api/v1/inboxes", new { name, channelType = "email" }));
        return (created.GetProperty("inbox").GetProperty("id").GetInt32(), created.GetProperty("generated").GetProperty("inboundSecret").GetString()!);
    }

    private async Task<int> ResolvedEmailConversationAsync(HttpClient admin, int inboxId, string secret, string from, string messageId)
    {
        // Points the program at the SMTP sink before the conversation is resolved, so the survey
        // mail can be sent.
        await SmtpAsync();
        await HookAsync(inboxId, Mail(from, "Help", "Please help", messageId), (SecretHeader, secret));
        // The lookup window is the last hour and the limit is one; the sender address is unique
        // per calling test.
        var session = (await UseAsync(sp => sp.GetRequiredService<IChannelRepository>()
            .FindEmailSenderSessionsAsync(inboxId, from, DateTime.UtcNow.AddHours(-1), 1))).Single().SessionId;
        // Resolving through the API is what starts the survey.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"/api/v1/sessions/{session}/status", new { status = "resolved" })).StatusCode);
        // Waits until the survey row exists, so callers can rely on it being there.
        await EventuallyAsync(() => UseAsync(sp => sp.GetRequiredService<IChannelSurveyRepository>().GetBySessionAsync(session)));
        return session;
    }

    /// <summary>
    /// Writes the settings rows that send the program's mail to the sink; they stay set for later
    /// tests.
    /// </summary>
    private Task SmtpAsync() => UseAsync(async sp =>
    {
        var settings = sp.GetRequiredService<ISettingsRepository>();
        await settings.SaveSettingAsync("Smtp.Host", "127.0.0.1");
        await settings.SaveSettingAsync("Smtp.Port", ChannelStubs.SmtpPort.ToString());
        await settings.SaveSettingAsync("Smtp.From", "support@example.test");
    });

    private static async Task SetPublicBaseAsync(HttpClient admin, string url) =>
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/v1/inboxes/settings", new { publicBaseUrl = url })).StatusCode);

    /// <summary>
    /// The null-forgiving operator assumes the thread exists; FindThreadSessionAsync returns null
    /// when it does not, as the LINE group check relies on.
    /// </summary>
    private Task<SupportSession> ThreadAsync(int inboxId, string threadId) =>
        UseAsync(async sp => (await sp.GetRequiredService<IChannelRepository>().FindThreadSessionAsync(inboxId, threadId))!);

    /// <summary>
    /// A minimal inbound message from "Customer {thread}" with the text "hi", used only to create
    /// or find that thread's conversation.
    /// </summary>
    private static InboundChannelMessage Inbound(string thread) => new(thread, "seed:" + thread, thread, "Customer " + thread, "hi", []);

    /// <summary>
    /// Queues a reply directly in the outbox. createdAt back-dates it, inboxId points it at another
    /// inbox, attempts pre-counts failures and due delays it.
    /// </summary>
    private Task<ChannelOutbox> QueueAsync(Inbox inbox, string thread, string text, DateTime? createdAt = null, int? inboxId = null, int attempts = 0, DateTime? due = null) => UseAsync(async sp =>
    {
        // The session is created on the given inbox even when inboxId redirects the row, so the
        // row still has a valid session.
        var session = await sp.GetRequiredService<ChannelService>().EnsureThreadAsync(inbox, Inbound(thread), default);
        var message = new OutboundChannelMessage(thread, text, null, "k-" + thread, session.SessionId, 0, "agent", "Agent");
        // The payload is the serialized OutboundChannelMessage the worker will read back and send.
        return await sp.GetRequiredService<IChannelRepository>().EnqueueAsync(new ChannelOutbox
        {
            InboxId = inboxId ?? inbox.InboxId, SessionId = session.SessionId, PayloadJson = JsonSerializer.Serialize(message),
            Status = ChannelOutboxState.Pending, NextAttemptAt = due ?? DateTime.UtcNow, CreatedAt = createdAt ?? DateTime.UtcNow, AttemptCount = attempts,
        });
    });

    /// <summary>
    /// Posts a JSON body to an inbox's webhook with any headers given.
    /// </summary>
    private Task<HttpResponseMessage> HookAsync(int inboxId, string body, params (string Name, string Value)[] headers) =>
        PostAsync($"/api/v1/channels/{inboxId}/webhook", new StringContent(body, Encoding.UTF8, "application/json"), headers);

    private Task<HttpResponseMessage> PostAsync(string path, HttpContent content, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        // TryAddWithoutValidation lets custom signature headers and values such as "sha256=…"
        // through without header-format checks.
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        // A fresh client per request, so no headers carry over between calls.
        return factory.CreateClient().SendAsync(request);
    }

    /// <summary>An inbound SMS, signed by Twilio against the URL it is posted to.</summary>
    private async Task TwilioAsync(Inbox inbox, string from, string name, string body, string sid)
    {
        var path = $"/api/v1/channels/{inbox.InboxId}/webhook";
        // A sorted ordinal dictionary gives the signing order Twilio uses, and the same fields are
        // then posted as the form.
        var fields = new SortedDictionary<string, string>(StringComparer.Ordinal)
            { ["AccountSid"] = "AC9", ["Body"] = body, ["From"] = from, ["MessageSid"] = sid, ["ProfileName"] = name };
        var signature = TwilioSignature("tw", "http://localhost" + path + string.Concat(fields.Select(f => f.Key + f.Value)));
        // Every inbound SMS must answer 200, or the campaign checks would run on missing data.
        var response = await PostAsync(path, new FormUrlEncodedContent(fields), (TwilioChannel.SignatureHeader, signature));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    /// <summary>
    /// Meta's format: "sha256=" plus lowercase hex of HMAC-SHA256 of the raw body under the app
    /// secret.
    /// </summary>
    private static string MetaSignature(string secret, string body) =>
        "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));

    /// <summary>
    /// Twilio's format: base64 of HMAC-SHA1 under the auth token over the URL and sorted fields.
    /// </summary>
    private static string TwilioSignature(string token, string signed) =>
        Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(signed)));

    /// <summary>
    /// The JSON mail shape the email webhook reads; System.Text.Json writes inReplyTo and dmarc as
    /// null when they are not given.
    /// </summary>
    private static string Mail(string from, string subject, string text, string messageId, string? inReplyTo = null, string? dmarc = null) =>
        JsonSerializer.Serialize(new { from, subject, text, messageId, inReplyTo, dmarc });

    /// <summary>
    /// Form fields in the given order; the voice callbacks sort them only for signing.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    /// <summary>A reply as the dashboard posts it (multipart, since it may carry a file).</summary>
    private static MultipartFormDataContent Reply(string text) => new() { { new StringContent(text), "text" } };

    /// <summary>
    /// Fails the test with the status code and body when the response is not 2xx, then returns the
    /// parsed root.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// A conversation's messages as the dashboard API lists them.
    /// </summary>
    private static async Task<List<JsonElement>> MessagesAsync(HttpClient admin, int sessionId) =>
        (await JsonAsync(await admin.GetAsync($"/api/v1/sessions/{sessionId}/messages"))).EnumerateArray().ToList();

    /// <summary>
    /// The stub's whole request log as path and body pairs; callers search it for the request they
    /// expect.
    /// </summary>
    private static async Task<List<(string Path, string Body)>> StubRequestsAsync()
    {
        using var client = new HttpClient();
        var all = JsonDocument.Parse(await client.GetStringAsync($"http://127.0.0.1:{ChannelStubs.ChannelPort}/_requests")).RootElement;
        return all.EnumerateArray().Select(r => (r.GetProperty("path").GetString()!, r.GetProperty("body").GetString()!)).ToList();
    }

    /// <summary>
    /// Calls the probe until it returns non-null: 100 tries with 200 ms between them, about 20
    /// seconds plus the probes' own time, then a TimeoutException.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            if (await probe() is { } found) return found;
            await Task.Delay(200);
        }
        throw new TimeoutException("the condition did not come true within 20 seconds");
    }
}
