/*
 * Declares two immutable records: one carries a report-email run's figures for a period, already
 * aggregated, and the other holds a finished message.
 */
using SelriTo.Core.AI.Knowledge;
using SelriTo.Web.Channels;
using SelriTo.Web.Util;

namespace SelriTo.Web.Services;

/// <summary>
/// Already-aggregated results for one report-email run.
/// </summary>
public sealed record ReportEmailFigures(
    ReportEmailSchedule.Period Period,
    string? TimeZone,
    Reports.GroupRow Totals,
    NpsSummary Nps,
    int? FirstResponseTargetMinutes,
    SlaReport.FirstResponseRow FirstResponse,
    int AdvancedSlaBreaches,
    BotResolutionSummary Bot,
    IReadOnlyList<Reports.GroupRow> TopLabels,
    IReadOnlyList<Reports.GroupRow> ByChannel,
    IReadOnlyList<Reports.GroupRow> BySite,
    bool Truncated);

/// <summary>
/// Holds the rendered message as plain strings: subject, HTML body, and a CSV file name with its
/// text.
/// </summary>
public sealed record ReportEmailMessage(string Subject, string Html, string CsvFileName, string Csv);
