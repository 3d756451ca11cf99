using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelriTo.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SelriTo.Infrastructure.Email
{
    /// <summary>
    /// When the EmailTranscripts setting is enabled (and SMTP is configured), emails the full chat
    /// transcript to the visitor once a session resolves — by natural close, an agent's
    /// "Mark Resolved" click, or chat-timeout auto-close. Fire-and-forget: Enqueue() kicks off
    /// a background task and returns immediately so the caller (end-session) isn't blocked on
    /// SMTP latency; failures only log.
    /// </summary>
    public class TranscriptEmailService
    {
        // Concurrency caps. Configured <= 2 concurrent sends — SMTP is rate-limited and we
        // don't want one customer's resolve to saturate the relay. Extra enqueues wait their
        // turn on the semaphore. Queued tasks also consume memory, so cap the backlog; if a
        // relay is down, the 101st resolved transcript is skipped instead of growing forever.
        private const int MaxConcurrentTranscriptEmails = 2;
        private const int MaxQueuedTranscriptEmails = 100;
        private readonly SemaphoreSlim _transcriptEmailSlots = new(MaxConcurrentTranscriptEmails, MaxConcurrentTranscriptEmails);
        private int _queuedTranscriptEmails;

        private readonly IServiceProvider _services;
        private readonly ILogger<TranscriptEmailService> _logger;

        public TranscriptEmailService(IServiceProvider services, ILogger<TranscriptEmailService> logger)
        {
            _services = services;
            _logger = logger;
        }

        /// <summary>
        /// Fire-and-forget: enqueues a background task that loads the transcript for
        /// <paramref name="sessionId"/> and sends it via SMTP. Returns immediately so the
        /// caller (end-session handler) isn't held up by SMTP latency or failures.
        /// </summary>
        public void Enqueue(int sessionId)
        {
            if (sessionId <= 0)
                return;

            // Bail out early when the backlog is already saturated. Reads-then-Increments
            // race slightly but Interlocked makes the count itself consistent — close
            // enough for a "is the system being frayed" guard.
            if (Interlocked.Increment(ref _queuedTranscriptEmails) > MaxQueuedTranscriptEmails)
            {
                Interlocked.Decrement(ref _queuedTranscriptEmails);
                _logger.LogWarning(
                    "Transcript email queue is full; skipping session {SessionId}",
                    sessionId);
                return;
            }

            // The task is discarded on purpose, and Enqueue returns before the semaphore wait or
            // the SMTP send begins.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Wait for one of the MaxConcurrentTranscriptEmails slots before
                    // sending. The send happens while a slot is held so back-to-back
                    // resolves don't pile concurrent SMTP connections up. When the
                    // slot frees, drop the queued count before yielding control to
                    // other background work.
                    await _transcriptEmailSlots.WaitAsync();
                    try
                    {
                        // CancellationToken.None is passed because no caller can cancel this
                        // fire-and-forget task once it is queued. SendAsync catches its own
                        // exceptions, so the discarded task does not fault on send errors.
                        await SendAsync(sessionId, CancellationToken.None);
                    }
                    finally
                    {
                        // The release is in an inner finally that only runs after WaitAsync has
                        // succeeded. That way a slot is never released that was not acquired, and
                        // SemaphoreSlim would throw past its maximum count of 2.
                        _transcriptEmailSlots.Release();
                    }
                }
                finally
                {
                    // This decrement sits in the outer finally, so the backlog slot is returned
                    // even if WaitAsync or SendAsync throws. Otherwise the counter would leak one
                    // slot per fault.
                    Interlocked.Decrement(ref _queuedTranscriptEmails);
                }
            });
        }

        /// <summary>
        /// Emails the transcript for <paramref name="sessionId"/> to its customer. Returns true if an
        /// email was actually delivered, false if it was skipped (disabled, session/email missing, SMTP
        /// not configured) or failed (logged). Public so the hub can surface per-transcript delivery failures to agents.
        /// </summary>
        public async Task<bool> SendAsync(int sessionId, CancellationToken ct)
        {
            if (sessionId <= 0)
                return false;

            try
            {
                // A new scope is created for each send because this runs off the request path. The
                // repositories are resolved from this scope and are disposed with it when the
                // method returns.
                using var scope = _services.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();

                var enabled = await settings.LoadSettingAsync("EmailTranscripts", ct);
                // Only the case-insensitive string "true" turns transcripts on. Null, empty, "1"
                // or "yes" all leave the feature off.
                if (!string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase))
                    return false;

                var sessionRepository = scope.ServiceProvider.GetRequiredService<ISessionRepository>();
                var messageRepository = scope.ServiceProvider.GetRequiredService<IMessageRepository>();
                var session = await sessionRepository.GetByIdAsync(sessionId, ct);
                if (session == null || string.IsNullOrWhiteSpace(session.Email))
                    return false;

                // The SMTP config is read after the session check, so sessions without an email
                // skip the extra settings lookups.
                var smtp = await LoadSmtpConfigAsync(settings, ct);
                if (smtp == null)
                {
                    _logger.LogDebug(
                        "EmailTranscripts is on but SMTP is not configured — skipping session {SessionId}",
                        sessionId);
                    return false;
                }

                var transcript = await messageRepository.GetBySessionIdAsync(sessionId, ct: ct);
                var text = await LoadTextAsync(settings, ct);
                var html = BuildHtml(session, transcript, text);

                using var mail = new MailMessage(smtp.From, session.Email)
                {
                    Subject = BuildSubject(text, session.BeginTime),
                    Body = html,
                    IsBodyHtml = true
                };

                using var client = new SmtpClient(smtp.Host, smtp.Port)
                {
                    EnableSsl = smtp.UseSsl,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    UseDefaultCredentials = false,
                };

                // Credentials are only set when a user is configured, so an empty user means an
                // unauthenticated relay. A null password becomes an empty string so
                // NetworkCredential still receives a value.
                if (!string.IsNullOrWhiteSpace(smtp.User))
                    client.Credentials = new NetworkCredential(smtp.User, smtp.Password ?? string.Empty);

                await client.SendMailAsync(mail, ct);
                _logger.LogInformation(
                    "Emailed transcript for session {SessionId} to {Email}",
                    sessionId, session.Email);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to email transcript for session {SessionId}", sessionId);
                return false;
            }
        }

        /// <summary>
        /// True when SMTP is configured (host + port + from), so outbound email can work even if
        /// EmailTranscripts is off — e.g. lead-routing notifications. Mirrors the configuration
        /// gate applied by SendAsync so both features share one source of truth.
        /// </summary>
        public async Task<bool> IsConfiguredAsync(CancellationToken ct)
        {
            using var scope = _services.CreateScope();
            return await LoadSmtpConfigAsync(scope.ServiceProvider.GetRequiredService<ISettingsRepository>(), ct)
                   != null;
        }

        /// <summary>
        /// Generic outbound HTML send to an arbitrary address using the configured SMTP settings.
        /// Returns false (no throw) on skip/failure, matching SendAsync.
        /// </summary>
        public async Task<bool> SendHtmlAsync(
            string to, string subject, string html, CancellationToken ct,
            string? replyTo = null,
            IReadOnlyDictionary<string, string>? headers = null,
            IReadOnlyList<EmailAttachment>? attachments = null)
        {
            if (string.IsNullOrWhiteSpace(to))
                return false;

            try
            {
                using var scope = _services.CreateScope();
                var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
                var smtp = await LoadSmtpConfigAsync(settings, ct);
                if (smtp == null)
                {
                    _logger.LogDebug("SendHtmlAsync skipped — SMTP not configured");
                    return false;
                }

                using var mail = new MailMessage(smtp.From, to)
                {
                    Subject = subject,
                    Body = html,
                    IsBodyHtml = true,
                };
                if (!string.IsNullOrWhiteSpace(replyTo) &&
                    System.Net.Mail.MailAddress.TryCreate(replyTo.Trim(), out var replyAddress))
                {
                    mail.ReplyToList.Add(replyAddress);
                }

                if (headers != null)
                {
                    foreach (var (name, value) in headers)
                    {
                        // Values containing CR or LF are dropped so a caller-supplied value cannot
                        // start an extra header line. Blank values are skipped as well. Header
                        // names are not checked here.
                        if (string.IsNullOrWhiteSpace(value) ||
                            value.IndexOfAny(['\r', '\n']) >= 0)
                        {
                            continue;
                        }

                        // The indexer overwrites any earlier value for the same name instead of
                        // adding a second header.
                        mail.Headers[name] = value;
                    }
                }

                foreach (var attachment in attachments ?? [])
                {
                    // Each attachment wraps its byte array in a MemoryStream, which is disposed
                    // together with the MailMessage.
                    mail.Attachments.Add(new Attachment(
                        new MemoryStream(attachment.Content), attachment.FileName, attachment.ContentType));
                }

                using var client = new SmtpClient(smtp.Host, smtp.Port)
                {
                    EnableSsl = smtp.UseSsl,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    UseDefaultCredentials = false,
                };
                if (!string.IsNullOrWhiteSpace(smtp.User))
                    client.Credentials = new NetworkCredential(smtp.User, smtp.Password ?? string.Empty);

                await client.SendMailAsync(mail, ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SendHtmlAsync failed to {To}", to);
                return false;
            }
        }

        private sealed record SmtpConfig(string Host, int Port, string User, string Password, string From, bool UseSsl);

        /// <summary>File attachment for SendHtmlAsync (the agent-contacts .vcf).</summary>
        public sealed record EmailAttachment(string FileName, string ContentType, byte[] Content);

        // Returns null when the SMTP host / from / port aren't all set — the caller treats
        // that as "feature isn't configured" rather than "configured but broken".
        private static async Task<SmtpConfig?> LoadSmtpConfigAsync(ISettingsRepository settings, CancellationToken ct)
        {
            var host = await settings.LoadSettingAsync("Smtp.Host", ct);
            var portRaw = await settings.LoadSettingAsync("Smtp.Port", ct);
            var from = await settings.LoadSettingAsync("Smtp.From", ct);

            // Host, From and a positive integer port are all required. If any is missing or
            // unparseable, the result is "not configured" rather than an error. User, password and
            // SSL are optional and are only read once the required fields pass.
            if (string.IsNullOrWhiteSpace(host) ||
                string.IsNullOrWhiteSpace(from) ||
                !int.TryParse(portRaw, out var port) ||
                port <= 0)
            {
                return null;
            }

            var user = await settings.LoadSettingAsync("Smtp.User", ct);
            var password = await settings.LoadSettingAsync("Smtp.Password", ct);
            var useSslRaw = await settings.LoadSettingAsync("Smtp.UseSsl", ct);

            return new SmtpConfig(
                host.Trim(),
                port,
                user,
                password,
                from.Trim(),
                string.Equals(useSslRaw, "true", StringComparison.OrdinalIgnoreCase));
        }

        internal sealed record TranscriptText(string Subject, string Heading, string QuestionLabel, string Footer)
        {
            public static readonly TranscriptText Default = new(
                "Your chat transcript with our team ({date} UTC)",
                "Your chat transcript",
                "Your initial question:",
                "This is an automatic email. Reply to this address if you need to follow up.");
        }

        private static async Task<TranscriptText> LoadTextAsync(ISettingsRepository settings, CancellationToken ct)
        {
            var d = TranscriptText.Default;
            static async Task<string> Load(ISettingsRepository s, string name, string fallback, CancellationToken c)
            {
                var v = await s.LoadSettingAsync(name, c);
                // Blank or whitespace settings fall back to the default text, and set values are
                // trimmed.
                return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
            }
            return new(
                await Load(settings, "EmailTranscripts.Subject", d.Subject, ct),
                await Load(settings, "EmailTranscripts.Heading", d.Heading, ct),
                await Load(settings, "EmailTranscripts.QuestionLabel", d.QuestionLabel, ct),
                await Load(settings, "EmailTranscripts.Footer", d.Footer, ct));
        }

        // `{date}` in the subject is replaced with the session start time (UTC), matching the
        // message-time format the transcript body uses.
        internal static string BuildSubject(TranscriptText text, DateTime beginTime)
        {
            // For example, a subject of "Chat ({date})" with a start of 2:05 PM becomes "Chat (…
            // 14:05)", using 24-hour time in yyyy-MM-dd HH:mm format. The DateTime is formatted as
            // stored, with no time-zone conversion.
            var subject = text.Subject.Replace("{date}", beginTime.ToString("yyyy-MM-dd HH:mm"));
            // Line breaks are collapsed into spaces so an admin-edited subject cannot break the
            // header into several lines. For example, "A\r\nB" becomes "A B".
            return string.Join(' ',
                subject.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        internal static string BuildHtml(
            Core.Domain.SupportSession session,
            IReadOnlyList<Core.Domain.SupportMessage> transcript,
            TranscriptText? text = null)
        {
            text ??= TranscriptText.Default;
            // Every admin-set or visitor-supplied string is HTML-encoded before it is put into the
            // markup.
            Func<string, string> E = WebUtility.HtmlEncode;
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html><body style=\"font-family: -apple-system, Segoe UI, Roboto, sans-serif; color: #1a1a1a;\">");
            sb.Append("<h2 style=\"margin: 0 0 12px;\">").Append(E(text.Heading)).Append("</h2>");
            // The {1:u} format renders as "yyyy-MM-dd HH:mm:ssZ" and appends Z without converting
            // the value.
            sb.AppendFormat(
                "<p style=\"color: #6b7280; margin: 0 0 16px;\">Session #{0} &middot; started {1:u}</p>",
                session.SessionId, session.BeginTime);

            if (!string.IsNullOrWhiteSpace(session.Question))
            {
                sb.AppendFormat(
                    "<p><strong>{0}</strong> {1}</p>",
                    E(text.QuestionLabel),
                    E(session.Question!));
            }

            sb.Append("<hr style=\"border:0; border-top:1px solid #e5e7eb; margin:18px 0;\"/>");

            foreach (var m in transcript)
            {
                // A message with a null sender is labelled "(system)", and a null text renders as
                // an empty body.
                var who = WebUtility.HtmlEncode(m.Sender ?? "(system)");
                var body = WebUtility.HtmlEncode(m.Text ?? string.Empty);
                sb.AppendFormat(
                    "<div style=\"margin:10px 0;\"><div style=\"color:#9ca3af; font-size:12px;\">{0:HH:mm} &middot; {1}</div><div>{2}</div></div>",
                    m.MsgTime, who, body);
            }

            sb.Append("<hr style=\"border:0; border-top:1px solid #e5e7eb; margin:24px 0 12px;\"/>");
            sb.Append("<p style=\"color:#6b7280; font-size:12px;\">").Append(E(text.Footer)).Append("</p>");
            sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
