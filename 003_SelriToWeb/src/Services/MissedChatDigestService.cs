/*
 * Sends a summary email of recently missed chats to the support address at most once per due slot,
 * driven by settings stored through ISettingsRepository. A polling loop calls TickAsync, which
 * reads the enabled flag, send hour and last-sent date, asks DigestSchedule whether a send is due,
 * then loads recent missed chats and filters them to the lookback window. BuildHtml turns that
 * window into an HTML table, and the last-sent date is written back only after an empty window or
 * a successful send.
 */
using System.Net;
using System.Text;
using SelriTo.Core.Domain;
using SelriTo.Core.Interfaces;
using SelriTo.Infrastructure.Email;
using SelriTo.Web.Util;
using Microsoft.Extensions.Hosting;

namespace SelriTo.Web.Services;

/// <summary>
/// Emails a daily digest of missed chats to the support inbox. It DOES NOT touch the
/// miss-chat table itself (that data is the customer record); it just reads what's been
/// captured in the last 24 h and sends a summary. Runs on a ~15-min poll and fires at a
/// configured UTC hour, so a restart or host sleep never skips or double-sends the day
/// (the "last sent date" is persisted).
/// </summary>
public class MissedChatDigestService : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);
    private const int LookbackHours = 24;
    /// <summary>
    /// Caps how many rows GetRecentAsync returns, and the 24-hour filter runs on those rows, so one
    /// digest lists at most this many chats.
    /// </summary>
    private const int MaxItems = 200;

    private readonly IServiceProvider _services;
    private readonly TranscriptEmailService _email;
    private readonly ILogger<MissedChatDigestService> _logger;
    /// <summary>
    /// Counts failed ticks in a row so that only the first failure of a streak is logged; for
    /// example, three failures in a row give one warning.
    /// </summary>
    private int _consecutiveFailures;

    public MissedChatDigestService(
        IServiceProvider services,
        TranscriptEmailService email,
        ILogger<MissedChatDigestService> logger)
    {
        _services = services;
        _email = email;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Missed-chat digest service started");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await TickAsync(stoppingToken);
                _consecutiveFailures = 0;
            }
            catch (Exception ex)
            {
                // The post-increment compares the old value, so only the failure that follows a
                // success or startup logs.
                if (_consecutiveFailures++ == 0)
                    _logger.LogWarning(ex, "Missed-chat digest tick failed (will keep retrying quietly)");
            }

            // Stopping cancels the delay with TaskCanceledException, and the break leaves the loop
            // instead of waiting out the interval.
            try { await Task.Delay(PollInterval, stoppingToken); }
            catch (TaskCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Scoped repositories are resolved from a new scope on each tick and disposed when the
        // tick returns.
        using var scope = _services.CreateScope();
        var settings = scope.ServiceProvider.GetService<ISettingsRepository>();
        if (settings == null) return;

        var enabled = await settings.LoadSettingAsync("MissedChatDigest.Enabled", ct);
        // Only the text "true", in any case, enables the digest; a missing or other value leaves
        // it off.
        if (!string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase)) return;

        var hourStr = await settings.LoadSettingAsync("MissedChatDigest.HourUtc", ct);
        // A missing or unparsable hour falls back to 8; no range check is applied here.
        var hour = int.TryParse(hourStr, out var h) ? h : 8;
        var lastStr = await settings.LoadSettingAsync("MissedChatDigest.LastSentDate", ct);
        // A date that was never saved or cannot be parsed becomes DateTime.MinValue.
        var lastSent = DateTime.TryParse(lastStr, out var ls) ? ls : DateTime.MinValue;

        var now = DateTime.UtcNow;
        if (!DigestSchedule.ShouldSend(now, hour, lastSent)) return;

        var recipient = await settings.LoadSettingAsync("SupportEmail", ct);
        if (string.IsNullOrWhiteSpace(recipient))
        {
            _logger.LogDebug("Missed-chat digest is due but SupportEmail is not set — skipping");
            return;
        }

        var repo = scope.ServiceProvider.GetRequiredService<IMissChatRepository>();
        var all = await repo.GetRecentAsync(MaxItems, ct);
        var cutoff = now.AddHours(-LookbackHours);
        // Keeps chats whose BeginTime is at or after now minus 24 hours; at 09:00 UTC the cutoff
        // is 09:00 UTC the day before.
        var window = all.Where(m => m.BeginTime >= cutoff).ToList();
        if (window.Count == 0)
        {
            // Nothing to report, but still mark the day so we don't re-check it all day.
            await settings.SaveSettingAsync("MissedChatDigest.LastSentDate", now.ToString("yyyy-MM-dd"), ct);
            return;
        }

        var html = BuildHtml(window, cutoff, now);
        // The subject is pluralised by count, so 1 gives "1 missed chat" and 3 gives "3 missed
        // chats".
        var sent = await _email.SendHtmlAsync(recipient.Trim(),
            $"SelriTo: {window.Count} missed chat{(window.Count == 1 ? "" : "s")} in the last {LookbackHours}h",
            html, ct);
        // When the send fails, the saved date stays unchanged, so a later tick reads the old date
        // again.
        if (sent)
        {
            // The "yyyy-MM-dd" form is what the earlier DateTime.TryParse reads back on later
            // ticks.
            await settings.SaveSettingAsync("MissedChatDigest.LastSentDate", now.ToString("yyyy-MM-dd"), ct);
            _logger.LogInformation("Sent missed-chat digest ({Count} items) to {Recipient}", window.Count, recipient);
        }
    }

    private static string BuildHtml(IReadOnlyList<SupportMissChat> items, DateTime fromUtc, DateTime toUtc)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><body style=\"font-family:-apple-system,Segoe UI,Roboto,sans-serif;color:#1a1a1a;\">");
        sb.AppendFormat("<h2 style=\"margin:0 0 4px;\">Missed chats &mdash; {0} in the last 24 hours</h2>", items.Count);
        sb.AppendFormat("<p style=\"color:#6b7280;margin:0 0 16px;\">{0:u} &rarr; {1:u}</p>", fromUtc, toUtc);
        sb.Append("<table style=\"border-collapse:collapse;width:100%;font-size:14px;\">");
        sb.Append("<tr style=\"text-align:left;border-bottom:2px solid #e5e7eb;\"><th style=\"padding:6px;\">Time (UTC)</th><th style=\"padding:6px;\">Name</th><th style=\"padding:6px;\">Email</th><th style=\"padding:6px;\">Message</th></tr>");
        // Rows are listed newest first, whatever order the repository returned them in.
        foreach (var m in items.OrderByDescending(x => x.BeginTime))
        {
            sb.Append("<tr style=\"border-bottom:1px solid #f0f0f0;vertical-align:top;\">");
            sb.AppendFormat("<td style=\"padding:6px;white-space:nowrap;\">{0:yyyy-MM-dd HH:mm}</td>", m.BeginTime);
            // Name, email and question are HTML-encoded before they are inserted into the table
            // markup.
            sb.AppendFormat("<td style=\"padding:6px;\">{0}</td>", HtmlEncode(m.DisplayName));
            sb.AppendFormat("<td style=\"padding:6px;\">{0}</td>", HtmlEncode(m.Email));
            sb.AppendFormat("<td style=\"padding:6px;\">{0}</td>", HtmlEncode(m.Question));
            sb.Append("</tr>");
        }
        sb.Append("</table>");
        sb.Append("<p style=\"color:#6b7280;font-size:12px;margin-top:18px;\">Automatic daily summary from SelriTo. Adjust or disable this in Settings.</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string, so a missing field shows as an empty cell.
    /// </summary>
    internal static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
