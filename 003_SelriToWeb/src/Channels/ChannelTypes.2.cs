/*
 * Holds a fixed catalogue of ten channel types: their string keys, one ChannelTypeInfo record per
 * type carrying the config fields and setup steps, and lookups over those keys. The list All is
 * built once when the class initializes and is then indexed by type in a private dictionary, which
 * Get searches after trimming and lowercasing the caller's string. IsPaid reads the paid flag
 * through Get. IdentityKind and HasReplyWindow instead match the raw string against the constants.
 * Nothing in the class assigns these fields after static initialization, so callers need no set-up
 * call before using it.
 */
using System.Linq;

namespace SelriTo.Web.Channels
{
    /// <summary>
    /// The catalogue of channel types, with everything the inbox settings page needs to
    /// render a setup wizard for each one and everything the API needs to validate a config.
    /// </summary>
    public static class ChannelTypes
    {
        /// <summary>
        /// These lowercase strings are both the dictionary keys and the values the switches match,
        /// and Get lowercases its input before looking it up, so any new constant must also be all
        /// lowercase or Get will never find it. Api also serves as the fallback identity prefix: an
        /// API inbox with id 7 gets "api:7", and so does any type string that IdentityKind does not
        /// name.
        /// </summary>
        public const string Api = "api";
        /// <summary>
        /// Telegram has an identity kind of its own, equal to this string, so its contacts are not
        /// merged with phone channels, and HasReplyWindow returns false for it.
        /// </summary>
        public const string Telegram = "telegram";
        /// <summary>
        /// The four phone-based types (twilio_sms, twilio_whatsapp, whatsapp and twilio_voice) all
        /// map to the single identity kind "phone", so one customer number meets the same contact
        /// whichever of them it arrives through.
        /// </summary>
        public const string TwilioSms = "twilio_sms";
        public const string TwilioWhatsApp = "twilio_whatsapp";
        /// <summary>
        /// This is the Meta Cloud API variant, separate from TwilioWhatsApp. Both are paid, share
        /// the "phone" identity kind and have a reply window, but they take different config
        /// fields.
        /// </summary>
        public const string WhatsApp = "whatsapp";
        /// <summary>
        /// Messenger and Instagram each key identities by their own type string. Both have a reply
        /// window and are free, and they reuse the field keys pageId, pageAccessToken, appSecret
        /// and verifyToken with different labels.
        /// </summary>
        public const string Messenger = "messenger";
        public const string Instagram = "instagram";
        /// <summary>
        /// LINE gets its own identity kind and is free. Unlike the Meta channels, HasReplyWindow
        /// returns false for it.
        /// </summary>
        public const string Line = "line";
        /// <summary>
        /// Email is the only entry in All built with false as its third constructor argument, and
        /// it comes last in the list.
        /// </summary>
        public const string Email = "email";
        /// <summary>
        /// Twilio voice shares the "phone" identity kind with the messaging types, so a caller and
        /// an SMS sender with the same number resolve to the same identity kind. It is the only
        /// Twilio type marked free.
        /// </summary>
        public const string TwilioVoice = "twilio_voice";

        /// <summary>
        /// Holds the same phrase the setup step strings below use when they refer to the inbox's
        /// webhook URL.
        /// </summary>
        private const string PasteUrl = "the webhook URL shown above";

        /// <summary>
        /// Declared static readonly rather than const because a TimeSpan cannot be a constant. The
        /// 24 hours match the window described in the setup steps of the four types HasReplyWindow
        /// returns true for: whatsapp, twilio_whatsapp, messenger and instagram.
        /// </summary>
        public static readonly System.TimeSpan ReplyWindow = System.TimeSpan.FromHours(24);

        /// <summary>
        /// The array is exposed as an IReadOnlyList, and its order is the order callers get when
        /// they enumerate it. Each entry passes, in order: the type key, a display label, a
        /// boolean, the config fields, the setup step strings and the named paid flag. Paid types
        /// are api, telegram, twilio_sms, twilio_whatsapp and whatsapp; the other five are free.
        /// Field keys such as accountSid, authToken, appSecret and verifyToken repeat across
        /// entries, so a key only has meaning inside its own type. The ChannelField calls that end
        /// with a string array (ringMode, voicemail, transcribe, mode) list the only values offered
        /// for that field. Calls with fewer arguments take the constructor's defaults for the rest.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<ChannelTypeInfo> All =
            new ChannelTypeInfo[]
            {
                new(Api, "API (your own app)", true, new[]
                    {
                        new ChannelField("callbackUrl", "Callback URL", false, false, false,
                            "Where SelriTo POSTs agent replies (JSON, signed with the HMAC secret). Must be a public http(s) address."),
                        new ChannelField("inboundToken", "Inbound token", true, false, true,
                            "Your app sends this in the X-SelriTo-Inbox-Token header (X-ZChat-Inbox-Token is also accepted) when it posts a customer message."),
                        new ChannelField("hmacSecret", "HMAC secret", true, false, true,
                            "SelriTo signs each callback: X-SelriTo-Signature: sha256=HMAC(secret, timestamp + \".\" + body)."),
                    },
                    new[]
                    {
                        "Your application POSTs customer messages as JSON to the webhook URL shown above with the header X-SelriTo-Inbox-Token.",
                        "Body: {\"contact\":{\"identifier\":\"customer-42\",\"name\":\"Jane\",\"email\":\"jane@example.com\"},\"message\":{\"id\":\"your-unique-id\",\"text\":\"Hello\"}}. message.id makes retries safe.",
                        "Agent replies are POSTed to your callback URL with X-SelriTo-Timestamp and X-SelriTo-Signature headers (also sent as X-ZChat-Timestamp and X-ZChat-Signature).",
                    }, paid: true),

                new(Telegram, "Telegram bot", true, new[]
                    {
                        new ChannelField("botToken", "Bot token", true, true, false, "From @BotFather (/newbot)."),
                        new ChannelField("webhookSecret", "Webhook secret", true, false, true, "Telegram sends it in X-Telegram-Bot-Api-Secret-Token; set automatically by Connect webhook."),
                    },
                    new[]
                    {
                        "Create a bot with @BotFather and paste its token here.",
                        "Save, then press Connect webhook: SelriTo calls Telegram's setWebhook with the webhook URL shown above and the secret. The server must be reachable over public HTTPS.",
                    }, paid: true),

                new(TwilioSms, "SMS (Twilio)", true, new[]
                    {
                        new ChannelField("accountSid", "Account SID", false, true),
                        new ChannelField("authToken", "Auth token", true, true, false, "Verifies X-Twilio-Signature and authenticates sends."),
                        new ChannelField("fromNumber", "From number", false, false, false, "Your Twilio number in E.164, e.g. +14155550100. Or use a messaging service SID."),
                        new ChannelField("messagingServiceSid", "Messaging service SID"),
                    },
                    new[]
                    {
                        "In the Twilio console open the phone number (or messaging service) and set 'A message comes in' to Webhook, HTTP POST, the webhook URL shown above.",
                        "Twilio signs each request against the exact URL it calls, so the public URL above must match what Twilio has, scheme and host included.",
                    }, paid: true),

                new(TwilioWhatsApp, "WhatsApp (Twilio)", true, new[]
                    {
                        new ChannelField("accountSid", "Account SID", false, true),
                        new ChannelField("authToken", "Auth token", true, true),
                        new ChannelField("fromNumber", "WhatsApp sender", false, false, false, "Your WhatsApp-enabled number, e.g. +14155238886 (the whatsapp: prefix is added for you)."),
                        new ChannelField("messagingServiceSid", "Messaging service SID"),
                    },
                    new[]
                    {
                        "In the Twilio console (Messaging > WhatsApp senders, or the sandbox settings) set 'When a message comes in' to the webhook URL shown above, HTTP POST.",
                        "WhatsApp only allows free-form replies within 24 hours of the customer's last message; after that only an approved template. Create templates in Twilio's Content Template Builder, submit them for WhatsApp approval, then press Sync templates here; agents pick one under the reply box.",
                    }, paid: true),

                new(WhatsApp, "WhatsApp Cloud API (Meta)", true, new[]
                    {
                        new ChannelField("phoneNumberId", "Phone number ID", false, true),
                        new ChannelField("accessToken", "Access token", true, true, false, "A system-user token with whatsapp_business_messaging."),
                        new ChannelField("appSecret", "App secret", true, true, false, "Verifies X-Hub-Signature-256."),
                        new ChannelField("verifyToken", "Verify token", true, false, true, "Paste into Meta's webhook setup; SelriTo answers the hub.challenge."),
                        new ChannelField("businessAccountId", "WhatsApp Business Account ID", false, false, false, "Needed to list your message templates (Sync templates)."),
                    },
                    new[]
                    {
                        "In the Meta app dashboard, WhatsApp > Configuration: callback URL = the webhook URL shown above, verify token = the value shown once when the inbox was created (rotate to see a new one).",
                        "Subscribe the 'messages' webhook field.",
                        "Free-form replies are only allowed within 24 hours of the customer's last message; after that only an approved message template. Set the WhatsApp Business Account ID and press Sync templates; agents pick one under the reply box.",
                    }, paid: true),

                new(Messenger, "Facebook Messenger", true, new[]
                    {
                        new ChannelField("pageId", "Page ID", false, true),
                        new ChannelField("pageAccessToken", "Page access token", true, true),
                        new ChannelField("appSecret", "App secret", true, true),
                        new ChannelField("verifyToken", "Verify token", true, false, true),
                    },
                    new[]
                    {
                        "In the Meta app dashboard, Messenger > Settings > Webhooks: callback URL = the webhook URL shown above, verify token = the value shown once when the inbox was created.",
                        "Subscribe the page to 'messages'. Replies are allowed within Messenger's 24-hour standard messaging window.",
                    }, paid: false),

                new(Instagram, "Instagram DMs", true, new[]
                    {
                        new ChannelField("pageId", "Instagram account ID", false, true, false),
                        new ChannelField("pageAccessToken", "Page access token", true, true, false, "The access token of the Facebook page linked to the Instagram professional account."),
                        new ChannelField("appSecret", "App secret", true, true),
                        new ChannelField("verifyToken", "Verify token", true, false, true),
                    },
                    new[]
                    {
                        "In the Meta app dashboard, Instagram > Webhooks: callback URL = the webhook URL shown above, verify token = the value shown once when the inbox was created.",
                        "Subscribe to 'messages'. Replies are allowed within 24 hours of the customer's last message.",
                    }, paid: false),

                new(Line, "LINE", true, new[]
                    {
                        new ChannelField("channelSecret", "Channel secret", true, true, false, "Verifies X-Line-Signature."),
                        new ChannelField("channelAccessToken", "Channel access token", true, true),
                    },
                    new[]
                    {
                        "In the LINE Developers console, Messaging API tab: webhook URL = the webhook URL shown above, turn 'Use webhook' on and auto-reply messages off.",
                        "Replies use the push API, which counts against your LINE plan's message quota.",
                    }, paid: false),

                new(TwilioVoice, "Voice (Twilio)", true, new[]
                    {
                        new ChannelField("accountSid", "Account SID", false, true),
                        new ChannelField("authToken", "Auth token", true, true, false, "Verifies X-Twilio-Signature on every call webhook, fetches recordings, places click-to-call calls."),
                        new ChannelField("phoneNumber", "Phone number", false, true, false, "Your Twilio voice number in E.164, e.g. +14155550100. Customers call it; outbound calls show it."),
                        new ChannelField("ringMode", "Ring", false, false, false, "browser: agents with the softphone switched on (Calls page); forward: the number below; browser_then_forward: browser first, then the number.",
                            new[] { "browser", "forward", "browser_then_forward" }),
                        new ChannelField("forwardTo", "Forward to", false, false, false, "A phone number (E.164) to ring: a team line or an agent's mobile."),
                        new ChannelField("ringSeconds", "Ring for (seconds)", false, false, false, "How long to ring before voicemail. Default 20, between 5 and 60."),
                        new ChannelField("voicemail", "Voicemail", false, false, false, "Record a message when nobody answers (default on).",
                            new[] { "on", "off" }),
                        new ChannelField("transcribe", "Transcribe voicemail", false, false, false, "Twilio's transcription of voicemails up to 2 minutes (English); default on.",
                            new[] { "on", "off" }),
                        new ChannelField("greeting", "Voicemail greeting", false, false, false, "Read to callers when nobody answers."),
                        new ChannelField("apiKeySid", "API key SID", false, false, false, "For the browser softphone: a Twilio API key (SK...)."),
                        new ChannelField("apiKeySecret", "API key secret", true, false, false),
                        new ChannelField("twimlAppSid", "TwiML app SID", false, false, false, "For calls agents place from the browser: a TwiML App (AP...) whose Voice URL is the outbound URL shown on the Calls page."),
                        new ChannelField("allowedDialPrefixes", "Outbound destinations", false, false, false, "Optional: comma-separated country codes agents may call, e.g. +1, +44. Empty allows any number. Outbound calls are billed to your Twilio account."),
                    },
                    new[]
                    {
                        "In the Twilio console open the phone number, Voice configuration: 'A call comes in' = Webhook, HTTP POST, the webhook URL shown above; 'Call status changes' = the same URL with /incoming replaced by /status.",
                        "For the browser softphone create an API key and a TwiML App (Voice URL: the outbound URL on the Calls page, HTTP POST) and paste their SIDs here.",
                        "Twilio signs each request against the exact URL it calls, so the public URL above must match what Twilio has.",
                    }, paid: false),

                new(Email, "Email", false, new[]
                    {
                        new ChannelField("mode", "Deliver as", false, false, false, "conversation: a conversation in this inbox that agents answer from Conversations. missed_chat: the pre-2.1 behaviour, an offline message in Missed chats.",
                            new[] { "conversation", "missed_chat" }),
                        new ChannelField("inboundSecret", "Inbound secret", true, false, true, "Your mail gateway sends it in the X-SelriTo-Inbound-Secret header (X-ZChat-Inbound-Secret is also accepted)."),
                        new ChannelField("replyTo", "Reply-To address", false, false, false, "Optional: where customers' answers to agent replies should go (your support address, which the gateway forwards back here)."),
                        new ChannelField("subjectThreadDays", "Subject threading window (days)", false, false, false, "Mail is threaded by Message-ID / In-Reply-To / References: a reply continues its conversation, a new mail starts a new one. A mail with no thread headers joins its sender's latest open conversation only when the subject matches and it was active within this many days. Default 7; 0 turns the subject fallback off."),
                    },
                    new[]
                    {
                        "Point your mail gateway (Postfix pipe, relay, or a hosted inbound-parse webhook) at the webhook URL shown above, POSTing JSON {from, subject, text, messageId, inReplyTo, references, headers} with the X-SelriTo-Inbound-Secret header. Pass messageId, inReplyTo and references through: they are how replies find their conversation.",
                        "Agent replies are sent over the SMTP server configured in Settings.",
                        "The older single endpoint /api/v1/email/inbound keeps working unchanged and still files mail as missed chats.",
                    }, paid: false),
            };

        /// <summary>
        /// This initializer must stay below All, because static field initializers run in textual
        /// order. If it were placed above, All would still be null and ToDictionary would throw.
        /// ToDictionary also throws if two entries share a Type, so a duplicate key in All makes
        /// the whole class fail to initialize. The ordinal comparer is exact and case-sensitive,
        /// which is why Get normalizes its input first.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ChannelTypeInfo> ByType =
            All.ToDictionary(t => t.Type, System.StringComparer.Ordinal);

        /// <summary>
        /// Returns null for a null input or an unknown type rather than throwing. The input is
        /// trimmed and lowercased with the invariant culture before the ordinal lookup, so "
        /// Telegram " becomes "telegram" and finds the Telegram entry, and "TWILIO_SMS" finds the
        /// SMS entry. An empty or whitespace-only string normalizes to "" and returns null. IsPaid
        /// relies on this: IsPaid("Messenger") is false, while IsPaid(null) and IsPaid("fax") are
        /// true.
        /// </summary>
        public static ChannelTypeInfo? Get(string? type) =>
            type is not null && ByType.TryGetValue(type.Trim().ToLowerInvariant(), out var info) ? info : null;

        /// <summary>Unknown types count as paid.</summary>
        public static bool IsPaid(string? type) => Get(type)?.Paid ?? true;

        /// <summary>
        /// The per-instance dedup key. Phone channels share a namespace because a customer
        /// must converge somewhere when they switch channels. The API channel is scoped to
        /// the inbox, since each API inbox is its own identity namespace by design.
        /// </summary>
        public static string IdentityKind(string type, int inboxId) => type switch
        {
            TwilioSms or TwilioWhatsApp or WhatsApp or TwilioVoice => "phone",
            Telegram => Telegram,
            Messenger => Messenger,
            Instagram => Instagram,
            Line => Line,
            Email => Email,
            _ => $"{Api}:{inboxId}",
        };

        /// <summary>
        /// Unlike Get, this method neither trims nor lowercases, so it is an exact, case-sensitive
        /// match on the constants. "whatsapp" returns true, but "WhatsApp" or " whatsapp" returns
        /// false, so callers should pass a normalized type. Only the four Meta and WhatsApp
        /// messaging types return true; Telegram, LINE, SMS, voice, email and api all return false.
        /// </summary>
        public static bool HasReplyWindow(string type) => type is WhatsApp or TwilioWhatsApp or Messenger or Instagram;
    }
}
