/*
 * Serves the NPS report for a trailing number of days, both as JSON for the dashboard and as a CSV
 * download. Both actions require the reports.view permission, accept days only from 1 to 365, load
 * the answered "nps" surveys through LoadAsync and map inbox ids to names through LabelsAsync. Get
 * runs ChannelSurveyRules.Summarise over all rows and again per channel type, and includes the
 * first 50 rows. Export writes every loaded row as CSV, preceded by a UTF-8 byte-order mark.
 */
using SelriTo.Core.Interfaces;
using SelriTo.Web.Auth;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SelriTo.Web.Controllers;

/// <summary>
/// The NPS report — the score over a period, the counts behind it, and each
/// channel's own slice. The arithmetic is in <see cref="ChannelSurveyRules.Summarise"/>.
/// </summary>
[ApiController]
[Route("api/v1/dashboard/nps")]
[Authorize]
public class NpsReportController : ControllerBase
{
    /// <summary>
    /// Largest accepted period; days outside 1 to 365 get a 400 from both actions.
    /// </summary>
    private const int MaxDays = 365;
    /// <summary>
    /// Passed to GetAnsweredAsync on every load; the score and counts are computed only from the
    /// rows that come back.
    /// </summary>
    private const int MaxRows = 20000;

    private readonly IChannelSurveyRepository _surveys;
    private readonly IChannelRepository _channels;

    public NpsReportController(IChannelSurveyRepository surveys, IChannelRepository channels)
    {
        _surveys = surveys;
        _channels = channels;
    }

    /// <summary>Score, counts and a per-channel breakdown for the last <paramref name="days"/> days.</summary>
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] int days = 30, CancellationToken ct = default)
    {
        // Authorize only requires a signed-in user, so the reports.view permission is checked here
        // as well and answers 403 when it is missing.
        if (!Permissions.Can(User, "reports.view")) return Forbid();
        if (days < 1 || days > MaxDays) return BadRequest(new { error = $"days must be between 1 and {MaxDays}." });

        var rows = await LoadAsync(days, ct);
        // Relies on every row returned as answered having a score, because Score!.Value is read
        // for each one.
        var overall = ChannelSurveyRules.Summarise(rows.Select(r => r.Score!.Value));
        var labels = await LabelsAsync(ct);

        return Ok(new
        {
            days,
            responses = overall.Responses,
            promoters = overall.Promoters,
            passives = overall.Passives,
            detractors = overall.Detractors,
            score = overall.Score,
            channels = rows.GroupBy(r => r.ChannelType).Select(g =>
            {
                // Each channel type's slice is summarised by the same rules as the overall
                // figures; the slices are then ordered by response count, largest first.
                var s = ChannelSurveyRules.Summarise(g.Select(r => r.Score!.Value));
                return new
                {
                    channelType = g.Key,
                    label = ChannelTypes.Get(g.Key)?.Label ?? g.Key,
                    responses = s.Responses,
                    promoters = s.Promoters,
                    passives = s.Passives,
                    detractors = s.Detractors,
                    score = s.Score,
                };
            }).OrderByDescending(c => c.responses).ToList(),
            // The same rows as the CSV below, so a manager can see what is
            // behind the number, not only the number.
            recent = rows.Take(50).Select(r => new
            {
                sessionId = r.SessionId,
                score = r.Score,
                category = ChannelSurveyRules.Category(r.Score!.Value),
                comment = r.Comment,
                channelType = r.ChannelType,
                inbox = labels.GetValueOrDefault(r.InboxId),
                respondedAt = r.RespondedAt,
            }),
        });
    }

    /// <summary>The NPS answers for the period as CSV.</summary>
    [HttpGet("export")]
    public async Task<IActionResult> Export([FromQuery] int days = 30, CancellationToken ct = default)
    {
        if (!Permissions.Can(User, "reports.view")) return Forbid();
        if (days < 1 || days > MaxDays) return BadRequest(new { error = $"days must be between 1 and {MaxDays}." });

        var rows = await LoadAsync(days, ct);
        var labels = await LabelsAsync(ct);

        var csv = new System.Text.StringBuilder();
        // The header order matches the order of the appends below, and rows end in CRLF.
        csv.Append("respondedAt,sessionId,channel,inbox,score,category,source,comment\r\n");
        foreach (var r in rows)
        {
            // Text columns go through Csv escaping, while the session id and score are appended as
            // they are; a missing RespondedAt leaves the first field empty.
            csv.Append(r.RespondedAt?.ToString("yyyy-MM-ddTHH:mm:ssZ")).Append(',')
                .Append(r.SessionId).Append(',')
                .Append(Csv(r.ChannelType)).Append(',')
                .Append(Csv(labels.GetValueOrDefault(r.InboxId))).Append(',')
                .Append(r.Score).Append(',')
                .Append(ChannelSurveyRules.Category(r.Score!.Value)).Append(',')
                .Append(Csv(r.Source)).Append(',')
                .Append(Csv(r.Comment)).Append("\r\n");
        }

        Response.Headers.CacheControl = "no-store";
        // The byte-order mark lets programs that look for one read the file as UTF-8.
        var bytes = System.Text.Encoding.UTF8.GetPreamble()
            .Concat(System.Text.Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        // The file name carries the current UTC date in yyyyMMdd form.
        return File(bytes, "text/csv; charset=utf-8", $"selrito-nps-{DateTime.UtcNow:yyyyMMdd}.csv");
    }

    private async Task<IReadOnlyList<Core.Domain.ChannelSurvey>> LoadAsync(int days, CancellationToken ct)
    {
        // The window ends at the next UTC midnight, so today counts in full; days=30 starts at
        // midnight 29 days before today, covering 30 calendar days including today.
        var to = DateTime.UtcNow.Date.AddDays(1);
        return await _surveys.GetAnsweredAsync("nps", to.AddDays(-days), to, MaxRows, ct);
    }

    private async Task<Dictionary<int, string>> LabelsAsync(CancellationToken ct)
    {
        var inboxes = await _channels.GetInboxesAsync(ct);
        // Maps each inbox id to its name; rows whose inbox is not in the map show a null inbox
        // name through GetValueOrDefault.
        return inboxes.ToDictionary(i => i.InboxId, i => i.Name);
    }

    /// <summary>
    /// Defers to the shared escaper so quoting stays consistent with other CSV exports.
    /// </summary>
    private static string Csv(string? value) => Util.Csv.Escape(value);
}
