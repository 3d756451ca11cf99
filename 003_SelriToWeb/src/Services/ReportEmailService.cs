using System.Linq;
using System.Net.Mail;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.Email;
using SelriTo.Web.Auth;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

// ---------------------------------------------------------------- transport --

/// <summary>
/// Our SMTP transport for report emails: an explicit adapter over the transcript mailer. This is also where
/// the report specifies the CSV's encoding: UTF-8 with a byte-order mark, so that it opens cleanly in Excel.
/// </summary>
public sealed class SmtpReportEmailTransport(TranscriptEmailService email) : IReportEmailTransport
{
    public Task<bool> IsConfiguredAsync(CancellationToken ct)
        => email.IsConfiguredAsync(ct);

    /// <summary>
    /// The UTF-8 preamble (EF BB BF) is prepended to the CSV bytes, so the attachment is three
    /// bytes longer than the encoded text.
    /// </summary>
    public Task<bool> SendAsync(string to, ReportEmailMessage message, CancellationToken ct)
        => email.SendHtmlAsync(
            to,
            message.Subject,
            message.Html,
            ct,
            attachments: new[]
            {
                // utf-8-sig: Excel only sniffs a file as Unicode when it starts with the signature.
                new TranscriptEmailService.EmailAttachment(
                    message.CsvFileName,
                    "text/csv",
                    System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(message.Csv)).ToArray()),
            });
}

// ------------------------------------------------------------------ status --

/// <summary>
/// The runner's most recent tick, for the admin page.
/// </summary>
public sealed class ReportEmailStatus
{
    public DateTime? LastCheckedUtc { get; set; }

    /// <summary>When the runner first noticed that SMTP was off; null while it is on.</summary>
    public DateTime? SmtpMissingSinceUtc { get; set; }
}

// ---------------------------------------------------------------- service --

/// <summary>
/// Mails each agent the report on their chosen cadence.
///
/// <para>It wakes periodically and claims <i>zero or one</i> period per agent: the one whose send-time
/// has arrived and which no earlier tick already took. A claim before the send is what makes two
/// overlapping ticks harmless, and failing to send releases it so the next tick tries again.</para>
/// </summary>
public sealed class ReportEmailService(
    IServiceProvider services,
    IReportEmailTransport transport,
    ReportEmailStatus status,
    ILogger<ReportEmailService> logger,
    Microsoft.Extensions.Configuration.IConfiguration? configuration = null) : BackgroundService
{
    /// <summary>
    /// Unparseable or missing values fall back to 300 seconds. The result is then clamped to
    /// 0.5..3600 seconds, so "0.1" polls every half second and "7200" every hour. Invariant culture
    /// means "1.5" parses the same on every server locale.
    /// </summary>
    private readonly TimeSpan _poll = TimeSpan.FromSeconds(
        Math.Clamp(
            double.TryParse(configuration?["ReportEmails:PollSeconds"],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var s) ? s : 300,
            0.5, 3600));

    /// <summary>Ledger rows (and claims) older than this are pruned - far longer than any period key.</summary>
    public static readonly TimeSpan LedgerRetention = TimeSpan.FromDays(90);

    // Pruned at most once a day.
    private DateTime _lastPrune = DateTime.MinValue;
    private int _consecutiveFailures;
    private bool _smtpWarned;

    // The outcomes the UI distinguishes - a stable vocabulary, not result text.
    public const string Sent = "sent";
    public const string AlreadySent = "already-sent";
    public const string Failed = "failed";
    public const string NoSmtp = "smtp-not-configured";
    public const string NotPermitted = "no-reports-permission";
    public const string NoEmail = "no-email";
    public const string UnknownAgent = "unknown-agent";
    public const string Off = "off";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation ends the loop either here or through the Delay below. A cancellation thrown
        // from inside a tick is not caught by the filter.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(DateTime.UtcNow, stoppingToken);
                _consecutiveFailures = 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only the first failure in a streak is logged. The counter is reset on the next
                // successful tick, so a later outage warns again.
                if (_consecutiveFailures++ == 0)
                {
                    logger.LogWarning(ex, "Report email tick failed (will keep retrying quietly)");
                }
            }

            try
            {
                await Task.Delay(_poll, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// One pass. Public so a test can drive it directly - <c>nowUtc</c> is a parameter, not a clock read.
    /// </summary>
    public async Task<IReadOnlyList<Outcome>> RunOnceAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        // Own scope: the runner is a singleton, its repositories are scoped.
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var repo = sp.GetRequiredService<IReportEmailRepository>();
        status.LastCheckedUtc = nowUtc;

        // _lastPrune starts at DateTime.MinValue, so the first tick after startup always prunes.
        // After that it prunes at most once per day of nowUtc.
        if (nowUtc - _lastPrune > TimeSpan.FromDays(1))
        {
            _lastPrune = nowUtc;
            await repo.PruneAsync(nowUtc - LedgerRetention, ct);
        }

        var subscriptions = await repo.ListAsync(ct);
        // With no subscriptions the SMTP check is skipped, so neither the warning nor
        // SmtpMissingSinceUtc changes on this tick.
        if (subscriptions.Count == 0) return [];

        // SMTP first, because it is the one precondition that is the *system's* fault, and the one that is
        // worth saying once.
        if (!await transport.IsConfiguredAsync(ct))
        {
            // ??= keeps the first time the outage was seen rather than moving it forward on every
            // tick.
            status.SmtpMissingSinceUtc ??= nowUtc;
            if (!_smtpWarned)
            {
                _smtpWarned = true;
                logger.LogWarning(
                    "Report emails are due for {Count} recipient(s) but SMTP is not configured - "
                    + "skipping (set Smtp.Host, Smtp.Port and Smtp.From)", subscriptions.Count);
            }

            // No claim is taken while SMTP is off, so every due period is still unclaimed and can
            // be sent once SMTP returns.
            return subscriptions.Select(s => new Outcome(s.AgentUserId, NoSmtp)).ToList();
        }
        // Clearing both here means a later outage gets a fresh timestamp and a fresh warning.
        status.SmtpMissingSinceUtc = null;
        _smtpWarned = false;

        var users = sp.GetRequiredService<IUserRepository>();
        var settings = sp.GetRequiredService<ISettingsRepository>();
        // This repository is optional. Without it every agent is scheduled in UTC.
        var prefs = sp.GetService<IConversationViewRepository>();
        var builder = sp.GetRequiredService<ReportEmailBuilder>();

        var definitions = await settings.LoadSettingAsync("Roles.Definitions", ct);
        var assignments = await settings.LoadSettingAsync("Roles.Assignments", ct);

        // Every agent, once: a subscription schedules the *mail*, but who may receive it is a live
        // question, and it must not grant itself to someone who has lost the right.
        var agents = (await users.GetAllSampleUsersAsync(ct))
            .Where(u => !string.IsNullOrEmpty(u.LoginName))
            .GroupBy(u => u.LoginName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Agents are keyed by login name case-insensitively. For duplicate logins the first user
        // returned wins, and subscriptions are matched against that key.
        var outcomes = new List<Outcome>();

        // The same period's report reaches everyone whose period just closed, so it is built once per period.
        var built = new Dictionary<string, ReportEmailMessage>(StringComparer.Ordinal);

        foreach (var sub in subscriptions)
        {
            if (!agents.TryGetValue(sub.AgentUserId, out var agent))
            {
                outcomes.Add(new Outcome(sub.AgentUserId, UnknownAgent));
                continue;
            }
            if (!ReportEmailRecipients.CanReceive(agent, definitions, assignments))
            {
                outcomes.Add(new Outcome(sub.AgentUserId, NotPermitted));
                continue;
            }
            if (!ReportEmailRecipients.HasEmail(agent))
            {
                // A recorded outcome rather than silence.
                outcomes.Add(new Outcome(sub.AgentUserId, NoEmail));
                continue;
            }

            // "Monday at 09:00" in *their* time, not in the server's.
            var pref = prefs is null ? null : (await prefs.GetPreferenceAsync(sub.AgentUserId, ct));
            var zoneId = pref?.TimeZoneId;
            // A missing or unresolvable zone id falls back to UTC rather than skipping the agent.
            var zone = AgentTimeZone.Resolve(zoneId) ?? TimeZoneInfo.Utc;

            // An out-of-range stored weekday is clamped rather than rejected, so 9 becomes
            // Saturday (6) and -1 becomes Sunday (0).
            var period = ReportEmailSchedule.Due(
                nowUtc,
                sub.Frequency,
                sub.SendHour,
                (DayOfWeek)Math.Clamp(sub.Weekday, 0, 6),
                zone);

            if (period is null)
            {
                outcomes.Add(new Outcome(sub.AgentUserId, Off));
                continue;
            }

            // The idempotency claim: only the tick that claims the period sends it.
            if (!await repo.TryClaimAsync(sub.AgentUserId, period.Key, nowUtc, ct))
            {
                // A failed claim means another tick already holds or has sent this period. It is
                // reported, not retried.
                outcomes.Add(new Outcome(sub.AgentUserId, AlreadySent, period.Key));
                continue;
            }

            // ok stays false if building or sending throws, which routes that case to the release
            // branch below.
            var ok = false;
            try
            {
                // The period key alone is not enough. Agents in different zones can share a key
                // while covering different UTC ranges, so the bounds are part of the key.
                var cacheKey = $"{period.Key}|{period.FromUtc.Ticks}|{period.ToUtc.Ticks}";
                if (!built.TryGetValue(cacheKey, out var message))
                {
                    // The label is "UTC" whenever the fallback zone is in use. Otherwise it is the
                    // agent's own zone id, trimmed.
                    var zoneLabel = ReferenceEquals(zone, TimeZoneInfo.Utc) ? "UTC" : zoneId!.Trim();
                    message = ReportEmailBuilder.Compose(
                        await builder.LoadAsync(period, zoneLabel, nowUtc, ct),
                        product: "SelriTo");
                    built[cacheKey] = message;
                }
                // The cached message object is reused for every recipient of the same period and
                // range.
                ok = await transport.SendAsync(agent.Email!.Trim(), message, ct);
            }
            catch (OperationCanceledException)
            {
                await repo.ReleaseAsync(sub.AgentUserId, period.Key, CancellationToken.None);
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Report email for {Agent} ({Period}) could not be built or sent",
                    sub.AgentUserId, period.Key);
            }

            // The release runs with CancellationToken.None, so a host that is stopping still frees
            // the claim for a later tick.
            if (ok)
            {
                await repo.MarkSentAsync(sub.AgentUserId, period.Key, nowUtc, ct);
                logger.LogInformation("Sent the {Period} report email to {Agent}", period.Key, sub.AgentUserId);
                outcomes.Add(new Outcome(sub.AgentUserId, Sent, period.Key));
            }
            else
            {
                // Not marked sent: the next tick reconsiders, which is how a transient SMTP refusal turns
                // into "tried again on the next tick" instead of "never".
                await repo.ReleaseAsync(sub.AgentUserId, period.Key, CancellationToken.None);
                outcomes.Add(new Outcome(sub.AgentUserId, Failed, period.Key));
            }
        }

        return outcomes;
    }

    /// <summary>
    /// PeriodKey is null for outcomes decided before a period was computed: unknown agent, not
    /// permitted, no email, off, and no SMTP.
    /// </summary>
    public sealed record Outcome(string AgentUserId, string Result, string? PeriodKey = null);
}

// --------------------------------------------------------------- recipients --

/// <summary>
/// Who may receive a report email: an admin, or anyone whose resolved permissions include viewing reports.
/// </summary>
public static class ReportEmailRecipients
{
    /// <summary>
    /// An admin flag of exactly 1 grants access on its own. Otherwise the live role settings must
    /// resolve to include "reports.view", and an agent with no login name cannot qualify.
    /// </summary>
    public static bool CanReceive(SampleUser agent, string? roleDefinitions, string? roleAssignments)
        => agent.IsAdmin == 1
           || (agent.LoginName is { } login
               && Permissions.Resolve(login, roleDefinitions, roleAssignments).Contains("reports.view"));

    /// <summary>A deliverable address, or nothing - a recipient we cannot mail is not silently dropped.</summary>
    public static bool HasEmail(SampleUser agent)
        => !string.IsNullOrWhiteSpace(agent.Email) && MailAddress.TryCreate(agent.Email.Trim(), out _);
}
