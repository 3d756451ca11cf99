/*
 * Holds a fixed catalogue of the channel types an inbox can use. Each type has a string constant
 * and one ChannelTypeInfo entry in All, which carries its label, whether it is paid, the settings
 * an admin fills in, its setup instructions and whether agent replies on it can carry attachments.
 * ByType is built from All once, and Get and IsPaid look types up through it after trimming and
 * lowercasing the input. IdentityKind and HasReplyWindow instead compare the raw string against
 * the constants, so callers must pass the stored lowercase value. ReplyWindow gives the 24-hour
 * limit that HasReplyWindow switches on for four of the types.
 */
namespace SelriTo.Web.Channels;

/// <summary>
/// A channel type an inbox can use. <see cref="Fields"/> lists the settings
/// an admin fills in; <see cref="Setup"/> holds the setup instructions.
/// </summary>
public sealed record ChannelTypeInfo(
    string Type,
    string Label,
    bool Paid,
    IReadOnlyList<ChannelField> Fields,
    IReadOnlyList<string> Setup,
    bool SupportsOutboundAttachments);

/// <summary>
/// The catalogue of channel types. Only <see cref="Email"/> is free.
/// </summary>
public static class ChannelTypes
{
    /// <summary>
    /// The type constants are all lowercase because Get lowercases its input before looking it up
    /// in ByType. A constant containing an upper-case letter would be in the dictionary under that
    /// spelling, but Get could never produce a key that matches it, so Get would return null and
    /// IsPaid would report the type as paid.
    /// </summary>
    public const string Api = "api";
    /// <summary>
    /// Telegram is also returned by IdentityKind as the identity kind for this type, so renaming
    /// this value changes both the stored type and the identity kind.
    /// </summary>
    public const string Telegram = "telegram";
    /// <summary>
    /// Twilio SMS and Twilio WhatsApp have the same four settings (accountSid, authToken,
    /// fromNumber, messagingServiceSid). IdentityKind maps both to "phone".
    /// </summary>
    public const string TwilioSms = "twilio_sms";
    /// <summary>
    /// Twilio WhatsApp is one of the four types for which HasReplyWindow returns true. This matches
    /// its setup text about the 24-hour free-form limit and approved templates.
    /// </summary>
    public const string TwilioWhatsApp = "twilio_whatsapp";
    public const string WhatsApp = "whatsapp"; // Meta Cloud API
    public const string Messenger = "messenger";
    public const string Instagram = "instagram";
    public const string Line = "line";
    /// <summary>
    /// Email is the only entry in All created with Paid: false, so it is the one type for which
    /// IsPaid returns false.
    /// </summary>
    public const string Email = "email";
    /// <summary>
    /// Twilio Voice is grouped with the messaging phone types in IdentityKind, which returns
    /// "phone" for it. HasReplyWindow returns false for it, so no 24-hour window applies.
    /// </summary>
    public const string TwilioVoice = "twilio_voice";

    // Shown in setup instructions in place of the inbox's webhook URL.
    private const string PasteUrl = "the webhook URL shown above";

    /// <summary>
    /// Each Type in this list must be distinct, because ByType is built from it with ToDictionary,
    /// which throws on a duplicate key and would fail the class's static initialisation. The Setup
    /// lines are interpolated strings that insert PasteUrl, so they read as instructions to paste
    /// the URL. In the Email setup line the doubled braces {{ }} produce literal { and }
    /// characters. The API body example is not interpolated, so its braces are written singly. The
    /// optional last argument to some ChannelField entries, such as ringMode's ["browser",
    /// "forward", "browser_then_forward"], is the fixed set of values that setting accepts.
    /// </summary>
    public static readonly IReadOnlyList<ChannelTypeInfo> All =
    [
        new ChannelTypeInfo(
            Api, "API (your own app)", Paid: true,
            Fields:
            [
                new ChannelField("callbackUrl", "Callback URL", false, false, false,
                    "Where SelriTo POSTs agent replies (JSON, signed with the HMAC secret). Must be a public http(s) address."),
                new ChannelField("inboundToken", "Inbound token", true, false, true,
                    "Your app sends this in the X-SelriTo-Inbox-Token header (X-ZChat-Inbox-Token is also accepted) when it posts a customer message."),
                new ChannelField("hmacSecret", "HMAC secret", true, false, true,
                    "SelriTo signs each callback: X-SelriTo-Signature: sha256=HMAC(secret, timestamp + \".\" + body).")
            ],
            Setup:
            [
                $"Your application POSTs customer messages as JSON to {PasteUrl} with the header X-SelriTo-Inbox-Token.",
                "Body: {\"contact\":{\"identifier\":\"customer-42\",\"name\":\"Jane\",\"email\":\"jane@example.com\"},\"message\":{\"id\":\"your-unique-id\",\"text\":\"Hello\"}}. message.id makes retries safe.",
                "Agent replies are POSTed to your callback URL with X-SelriTo-Timestamp and X-SelriTo-Signature headers (also sent as X-ZChat-Timestamp and X-ZChat-Signature)."
            ],
            SupportsOutboundAttachments: true),

        new ChannelTypeInfo(
            Telegram, "Telegram bot", Paid: true,
            Fields:
            [
                new ChannelField("botToken", "Bot token", true, true, false,
                    "From @BotFather (/newbot)."),
                new ChannelField("webhookSecret", "Webhook secret", true, false, true,
                    "Telegram sends it in X-Telegram-Bot-Api-Secret-Token; set automatically by Connect webhook.")
            ],
            Setup:
            [
                "Create a bot with @BotFather and paste its token here.",
                $"Save, then press Connect webhook: SelriTo calls Telegram's setWebhook with {PasteUrl} and the secret. The server must be reachable over public HTTPS."
            ],
            SupportsOutboundAttachments: true),

        new ChannelTypeInfo(
            TwilioSms, "SMS (Twilio)", Paid: true,
            Fields:
            [
                new ChannelField("accountSid", "Account SID", false, true, false),
                new ChannelField("authToken", "Auth token", true, true, false,
                    "Verifies X-Twilio-Signature and authenticates sends."),
                new ChannelField("fromNumber", "From number", false, false, false,
                    "Your Twilio number in E.164, e.g. +14155550100. Or use a messaging service SID."),
                new ChannelField("messagingServiceSid", "Messaging service SID", false, false, false)
            ],
            Setup:
            [
                $"In the Twilio console open the phone number (or messaging service) and set 'A message comes in' to Webhook, HTTP POST, {PasteUrl}.",
                "Twilio signs each request against the exact URL it calls, so the public URL above must match what Twilio has, scheme and host included."
            ],
            SupportsOutboundAttachments: true),

        new ChannelTypeInfo(
            TwilioWhatsApp, "WhatsApp (Twilio)", Paid: true,
            Fields:
            [
                new ChannelField("accountSid", "Account SID", false, true, false),
                new ChannelField("authToken", "Auth token", true, true, false),
                new ChannelField("fromNumber", "WhatsApp sender", false, false, false,
                    "Your WhatsApp-enabled number, e.g. +14155238886 (the whatsapp: prefix is added for you)."),
                new ChannelField("messagingServiceSid", "Messaging service SID", false, false, false)
            ],
            Setup:
            [
                $"In the Twilio console (Messaging > WhatsApp senders, or the sandbox settings) set 'When a message comes in' to {PasteUrl}, HTTP POST.",
                "WhatsApp only allows free-form replies within 24 hours of the customer's last message; after that only an approved template. Create templates in Twilio's Content Template Builder, submit them for WhatsApp approval, then press Sync templates here; agents pick one under the reply box."
            ],
            SupportsOutboundAttachments: true),

        new ChannelTypeInfo(
            WhatsApp, "WhatsApp Cloud API (Meta)", Paid: true,
            Fields:
            [
                new ChannelField("phoneNumberId", "Phone number ID", false, true, false),
                new ChannelField("accessToken", "Access token", true, true, false,
                    "A system-user token with whatsapp_business_messaging."),
                new ChannelField("appSecret", "App secret", true, true, false,
                    "Verifies X-Hub-Signature-256."),
                new ChannelField("verifyToken", "Verify token", true, false, true,
                    "Paste into Meta's webhook setup; SelriTo answers the hub.challenge."),
                new ChannelField("businessAccountId", "WhatsApp Business Account ID", false, false, false,
                    "Needed to list your message templates (Sync templates).")
            ],
            Setup:
            [
                $"In the Meta app dashboard, WhatsApp > Configuration: callback URL = {PasteUrl}, verify token = the value shown once when the inbox was created (rotate to see a new one).",
                "Subscribe the 'messages' webhook field.",
                "Free-form replies are only allowed within 24 hours of the customer's last message; after that only an approved message template. Set the WhatsApp Business Account ID and press Sync templates; agents pick one under the reply box."
            ],
            SupportsOutboundAttachments: true),

        new ChannelTypeInfo(
            Messenger, "Facebook Messenger", Paid: true,
            Fields:
            [
                new ChannelField("pageId", "Page ID", false, true, false),
                new ChannelField("pageAccessToken", "Page access token", true, true, false),
                new ChannelField("appSecret", "App secret", true, true, false),
                new ChannelField("verifyToken", "Verify token", true, false, true)
            ],
            Setup:
            [
                $"In the Meta app dashboard, Messenger > Settings > Webhooks: callback URL = {PasteUrl}, verify token = the value shown once when the inbox was created.",
                "Subscribe the page to 'messages'. Replies are allowed within Messenger's 24-hour standard messaging window."
            ],
            SupportsOutboundAttachments: false),

        new ChannelTypeInfo(
            Instagram, "Instagram DMs", Paid: true,
            Fields:
            [
                new ChannelField("pageId", "Instagram account ID", false, true, false),
                new ChannelField("pageAccessToken", "Page access token", true, true, false,
                    "The access token of the Facebook page linked to the Instagram professional account."),
                new ChannelField("appSecret", "App secret", true, true, false),
                new ChannelField("verifyToken", "Verify token", true, false, true)
            ],
            Setup:
            [
                $"In the Meta app dashboard, Instagram > Webhooks: callback URL = {PasteUrl}, verify token = the value shown once when the inbox was created.",
                "Subscribe to 'messages'. Replies are allowed within 24 hours of the customer's last message."
            ],
            SupportsOutboundAttachments: false),

        new ChannelTypeInfo(
            Line, "LINE", Paid: true,
            Fields:
            [
                new ChannelField("channelSecret", "Channel secret", true, true, false,
                    "Verifies X-Line-Signature."),
                new ChannelField("channelAccessToken", "Channel access token", true, true, false)
            ],
            Setup:
            [
                $"In the LINE Developers console, Messaging API tab: webhook URL = {PasteUrl}, turn 'Use webhook' on and auto-reply messages off.",
                "Replies use the push API, which counts against your LINE plan's message quota."
            ],
            SupportsOutboundAttachments: false),

        new ChannelTypeInfo(
            TwilioVoice, "Voice (Twilio)", Paid: true,
            Fields:
            [
                new ChannelField("accountSid", "Account SID", false, true, false),
                new ChannelField("authToken", "Auth token", true, true, false,
                    "Verifies X-Twilio-Signature on every call webhook, fetches recordings, places click-to-call calls."),
                new ChannelField("phoneNumber", "Phone number", false, true, false,
                    "Your Twilio voice number in E.164, e.g. +14155550100. Customers call it; outbound calls show it."),
                new ChannelField("ringMode", "Ring", false, false, false,
                    "browser: agents with the softphone switched on (Calls page); forward: the number below; browser_then_forward: browser first, then the number.",
                    ["browser", "forward", "browser_then_forward"]),
                new ChannelField("forwardTo", "Forward to", false, false, false,
                    "A phone number (E.164) to ring: a team line or an agent's mobile."),
                new ChannelField("ringSeconds", "Ring for (seconds)", false, false, false,
                    "How long to ring before voicemail. Default 20, between 5 and 60."),
                new ChannelField("voicemail", "Voicemail", false, false, false,
                    "Record a message when nobody answers (default on).",
                    ["on", "off"]),
                new ChannelField("transcribe", "Transcribe voicemail", false, false, false,
                    "Twilio's transcription of voicemails up to 2 minutes (English); default on.",
                    ["on", "off"]),
                new ChannelField("greeting", "Voicemail greeting", false, false, false,
                    "Read to callers when nobody answers."),
                new ChannelField("apiKeySid", "API key SID", false, false, false,
                    "For the browser softphone: a Twilio API key (SK...)."),
                new ChannelField("apiKeySecret", "API key secret", true, false, false),
                new ChannelField("twimlAppSid", "TwiML app SID", false, false, false,
                    "For calls agents place from the browser: a TwiML App (AP...) whose Voice URL is the outbound URL shown on the Calls page."),
                new ChannelField("allowedDialPrefixes", "Outbound destinations", false, false, false,
                    "Optional: comma-separated country codes agents may call, e.g. +1, +44. Empty allows any number. Outbound calls are billed to your Twilio account.")
            ],
            Setup:
            [
                $"In the Twilio console open the phone number, Voice configuration: 'A call comes in' = Webhook, HTTP POST, {PasteUrl}; 'Call status changes' = the same URL with /incoming replaced by /status.",
                "For the browser softphone create an API key and a TwiML App (Voice URL: the outbound URL on the Calls page, HTTP POST) and paste their SIDs here.",
                "Twilio signs each request against the exact URL it calls, so the public URL above must match what Twilio has."
            ],
            SupportsOutboundAttachments: false),

        new ChannelTypeInfo(
            Email, "Email", Paid: false,
            Fields:
            [
                new ChannelField("mode", "Deliver as", false, false, false,
                    "conversation: a conversation in this inbox that agents answer from Conversations. missed_chat: the pre-2.1 behaviour, an offline message in Missed chats.",
                    ["conversation", "missed_chat"]),
                new ChannelField("inboundSecret", "Inbound secret", true, false, true,
                    "Your mail gateway sends it in the X-SelriTo-Inbound-Secret header (X-ZChat-Inbound-Secret is also accepted)."),
                new ChannelField("replyTo", "Reply-To address", false, false, false,
                    "Optional: where customers' answers to agent replies should go (your support address, which the gateway forwards back here)."),
                new ChannelField("subjectThreadDays", "Subject threading window (days)", false, false, false,
                    "Mail is threaded by Message-ID / In-Reply-To / References: a reply continues its conversation, a new mail starts a new one. A mail with no thread headers joins its sender's latest open conversation only when the subject matches and it was active within this many days. Default 7; 0 turns the subject fallback off.")
            ],
            Setup:
            [
                $"Point your mail gateway (Postfix pipe, relay, or a hosted inbound-parse webhook) at {PasteUrl}, POSTing JSON {{from, subject, text, messageId, inReplyTo, references, headers}} with the X-SelriTo-Inbound-Secret header. Pass messageId, inReplyTo and references through: they are how replies find their conversation.",
                "Agent replies are sent over the SMTP server configured in Settings.",
                "The older single endpoint /api/v1/email/inbound keeps working unchanged and still files mail as missed chats."
            ],
            SupportsOutboundAttachments: false)
    ];

    /// <summary>
    /// Static field initialisers run in the order they are written, so ByType must stay below All.
    /// If it were moved above, All would still be null when ToDictionary runs and type
    /// initialisation would fail. The ordinal comparer matches keys exactly, which is sufficient
    /// only because Get normalises its input first.
    /// </summary>
    private static readonly Dictionary<string, ChannelTypeInfo> ByType =
        All.ToDictionary(t => t.Type, StringComparer.Ordinal);

    /// <summary>
    /// Returns null for a null type or any value not in the catalogue. Otherwise it trims and
    /// lowercases the input with the invariant culture before the exact-match lookup. For example,
    /// " Telegram " becomes "telegram" and finds the Telegram entry, while "sms" finds nothing and
    /// returns null. The invariant culture keeps the lowercasing independent of the server's
    /// locale.
    /// </summary>
    public static ChannelTypeInfo? Get(string? type) =>
        type is not null && ByType.TryGetValue(type.Trim().ToLowerInvariant(), out var t) ? t : null;

    /// <summary>
    /// A type is paid unless known free; an unknown type counts as paid.
    /// </summary>
    public static bool IsPaid(string? type) => Get(type)?.Paid ?? true;

    /// <summary>
    /// Performs no trimming or lowercasing, so type must already equal one of the constants
    /// exactly. SMS, Twilio WhatsApp, Meta WhatsApp and Voice all return "phone". Telegram,
    /// Messenger, Instagram, Line and Email each return their own type string. Api and any
    /// unrecognised string fall to the default, which is the only case that includes inboxId. For
    /// example, type "api" with inbox 7 gives "api:7", and "Telegram" with a capital letter also
    /// lands there as "api:7".
    /// </summary>
    public static string IdentityKind(string type, int inboxId) => type switch
    {
        TwilioSms or TwilioWhatsApp or WhatsApp or TwilioVoice => "phone",
        Telegram => Telegram,
        Messenger => Messenger,
        Instagram => Instagram,
        Line => Line,
        Email => Email,
        _ => $"api:{inboxId}"
    };

    /// <summary>
    /// The 24-hour limit that the WhatsApp, Messenger and Instagram setup texts describe, measured
    /// from the customer's last message. It applies only to types for which HasReplyWindow is true.
    /// </summary>
    public static readonly TimeSpan ReplyWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// Uses an exact constant match with no normalisation. A null type, any unknown value, or a
    /// differently cased one returns false. This is the opposite default to IsPaid, which treats an
    /// unknown type as paid. Twilio WhatsApp, Meta WhatsApp, Messenger and Instagram return true;
    /// Telegram, SMS, Line, Voice, Email and Api return false.
    /// </summary>
    public static bool HasReplyWindow(string? type) =>
        type is WhatsApp or TwilioWhatsApp or Messenger or Instagram;
}
