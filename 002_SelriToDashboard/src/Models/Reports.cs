/*
 * Shapes for the home-page stats and the reports endpoints: leaderboard, time series, heatmap,
 * SLA, CSAT, NPS, the live overview, grouped reports and bot reports. Many properties read other
 * JSON keys through JsonPropertyName, so take the wire name from the attribute, not from the
 * property. Nested objects and lists start as empty instances, so a report missing a block reads
 * as zeros and empty lists. GroupReport is the one type with logic: it returns whichever list the
 * server filled.
 */
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

/// <summary>GET dashboard/stats: the live figures on the home page.</summary>
public sealed class DashboardStats
{
    public int OnlineAgents { get; set; }
    public int ActiveSessions { get; set; }
    public int WaitingVisitors { get; set; }
    public int TotalSessionsToday { get; set; }
    public double AvgRating { get; set; }
    /// <summary>
    /// Read from "avgResponseSeconds", so the value is in seconds.
    /// </summary>
    [JsonPropertyName("avgResponseSeconds")] public double AvgResponseTime { get; set; }
}

public sealed class AgentLeaderboardResponse
{
    /// <summary>
    /// Read from "items".
    /// </summary>
    [JsonPropertyName("items")] public List<AgentLeaderboardEntry> Leaderboard { get; set; } = new();
}

public sealed class AgentLeaderboardEntry
{
    public string AgentUserId { get; set; } = "";
    public int SessionCount { get; set; }
    public double AvgRating { get; set; }
    /// <summary>
    /// Read from "avgFirstResponseSeconds"; LastActivity below comes from "lastSessionAt".
    /// </summary>
    [JsonPropertyName("avgFirstResponseSeconds")] public double AvgFirstResponseSec { get; set; }
    [JsonPropertyName("lastSessionAt")] public DateTime LastActivity { get; set; }
}

public sealed class TimeSeriesResponse
{
    public int Days { get; set; }
    /// <summary>
    /// Read from "series".
    /// </summary>
    [JsonPropertyName("series")] public List<TimeSeriesPoint> Points { get; set; } = new();
}

public sealed class TimeSeriesPoint
{
    /// <summary>
    /// Read from "label" and kept as text; nothing here parses it as a date.
    /// </summary>
    [JsonPropertyName("label")] public string Date { get; set; } = "";
    public int Count { get; set; }
}

public sealed class HeatmapResponse
{
    public int Days { get; set; }
    /// <summary>
    /// Max is sent by the server beside the cells; it is not computed from them.
    /// </summary>
    public int Max { get; set; }
    public List<HeatmapCell> Cells { get; set; } = new();
}

public sealed class HeatmapCell
{
    /// <summary>
    /// Day and Hour are plain integers as sent; their ranges are not checked here.
    /// </summary>
    public int Day { get; set; }
    public int Hour { get; set; }
    public int Count { get; set; }
}

public sealed class SlaResponse
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Read from "businessHoursBound".
    /// </summary>
    [JsonPropertyName("businessHoursBound")] public bool BusinessHoursAware { get; set; }
    public int Days { get; set; }
    public int TargetMinutes { get; set; }
    public double AttainmentPercent { get; set; }
    public int Met { get; set; }
    public int Breached { get; set; }
    public int AtRisk { get; set; }
    public int OnTrack { get; set; }
    public List<SlaActionable> Actionable { get; set; } = new();
}

public sealed class SlaActionable
{
    public int SessionId { get; set; }
    /// <summary>
    /// DisplayName comes from "visitor" and StartTime from "startedAt".
    /// </summary>
    [JsonPropertyName("visitor")] public string? DisplayName { get; set; }
    [JsonPropertyName("startedAt")] public DateTime StartTime { get; set; }
    public string State { get; set; } = "";
    /// <summary>
    /// Read from "remainingBusinessMinutes".
    /// </summary>
    [JsonPropertyName("remainingBusinessMinutes")] public double RemainingMinutes { get; set; }
}

public sealed class CsatResponse
{
    public int Days { get; set; }
    /// <summary>
    /// Count comes from "totalRated" and Average from "avgRating".
    /// </summary>
    [JsonPropertyName("totalRated")] public int Count { get; set; }
    [JsonPropertyName("avgRating")] public double Average { get; set; }
    public CsatDistribution Distribution { get; set; } = new();
    public List<CsatComment> RecentComments { get; set; } = new();
    /// <summary>
    /// Read from "perChannel".
    /// </summary>
    [JsonPropertyName("perChannel")] public List<CsatChannelInfo> ByChannel { get; set; } = new();
}

public sealed class CsatDistribution
{
    /// <summary>
    /// Each property reads one star key, from "oneStar" through "fiveStar".
    /// </summary>
    [JsonPropertyName("oneStar")] public int One { get; set; }
    [JsonPropertyName("twoStar")] public int Two { get; set; }
    [JsonPropertyName("threeStar")] public int Three { get; set; }
    [JsonPropertyName("fourStar")] public int Four { get; set; }
    [JsonPropertyName("fiveStar")] public int Five { get; set; }
}

public sealed class CsatComment
{
    public int? Rating { get; set; }
    /// <summary>
    /// Read from "agentUserId"; When below comes from "at".
    /// </summary>
    [JsonPropertyName("agentUserId")] public string? Agent { get; set; }
    [JsonPropertyName("at")] public DateTime When { get; set; }
    public string? Comment { get; set; }
}

public sealed class CsatChannelInfo
{
    public string Channel { get; set; } = "";
    public string Label { get; set; } = "";
    [JsonPropertyName("avgRating")] public double Average { get; set; }
    public int Count { get; set; }
}

public sealed class CsatResponsesResult
{
    /// <summary>
    /// Read from "items".
    /// </summary>
    [JsonPropertyName("items")] public List<CsatResponseInfo> Responses { get; set; } = new();
}

public sealed class CsatResponseInfo
{
    public int SessionId { get; set; }
    [JsonPropertyName("at")] public DateTime When { get; set; }
    [JsonPropertyName("visitor")] public string? DisplayName { get; set; }
    public string Channel { get; set; } = "";
    public string ChannelLabel { get; set; } = "";
    [JsonPropertyName("agentUserId")] public string? Agent { get; set; }
    /// <summary>
    /// A non-null int here, unlike the nullable CsatComment.Rating.
    /// </summary>
    public int Rating { get; set; }
    public string? Comment { get; set; }
    public string? ReviewNote { get; set; }
    public string? ReviewedBy { get; set; }
    public DateTime? ReviewedAt { get; set; }
}

public sealed class NpsReportInfo
{
    public int Responses { get; set; }
    public int Promoters { get; set; }
    public int Passives { get; set; }
    public int Detractors { get; set; }
    /// <summary>
    /// Read from "score"; nullable, so it is null when the server sends no score.
    /// </summary>
    [JsonPropertyName("score")] public double? Nps { get; set; }
    [JsonPropertyName("channels")] public List<NpsChannelInfo> ByChannel { get; set; } = new();
    public List<NpsAnswerInfo> Recent { get; set; } = new();
}

public sealed class NpsChannelInfo
{
    /// <summary>
    /// Read from "channelType".
    /// </summary>
    [JsonPropertyName("channelType")] public string Channel { get; set; } = "";
    public string Label { get; set; } = "";
    public int Responses { get; set; }
    public int Promoters { get; set; }
    public int Passives { get; set; }
    public int Detractors { get; set; }
    [JsonPropertyName("score")] public double? Nps { get; set; }
}

public sealed class NpsAnswerInfo
{
    public int SessionId { get; set; }
    /// <summary>
    /// Read from "respondedAt"; nullable.
    /// </summary>
    [JsonPropertyName("respondedAt")] public DateTime? When { get; set; }
    public string? Inbox { get; set; }
    [JsonPropertyName("channelType")] public string Channel { get; set; } = "";
    public string Category { get; set; } = "";
    public int Score { get; set; }
    public string? Comment { get; set; }
}

/// <summary>The meta block every reports/* answer carries.</summary>
public sealed class ReportMeta
{
    /// <summary>
    /// False unless the response sets it.
    /// </summary>
    public bool Truncated { get; set; }
}

public sealed class LiveOverview
{
    public DateTime At { get; set; }
    public int Open { get; set; }
    public int Unassigned { get; set; }
    public int AwaitingReply { get; set; }
    /// <summary>
    /// Read from "waitingCustomers"; LiveChats below comes from "activeSupports".
    /// </summary>
    [JsonPropertyName("waitingCustomers")] public int WaitingVisitors { get; set; }
    public int Pending { get; set; }
    public int Snoozed { get; set; }
    public int ResolvedToday { get; set; }
    [JsonPropertyName("activeSupports")] public int LiveChats { get; set; }
    /// <summary>
    /// OnlineAgents comes from "online" and Workload from "byAssignee".
    /// </summary>
    [JsonPropertyName("online")] public List<LiveAgent> OnlineAgents { get; set; } = new();
    [JsonPropertyName("byAssignee")] public List<LiveWorkload> Workload { get; set; } = new();
}

public sealed class LiveAgent
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Read from "id".
    /// </summary>
    [JsonPropertyName("id")] public string Login { get; set; } = "";
    public string? Status { get; set; }
    [JsonPropertyName("open")] public int OpenConversations { get; set; }
}

public sealed class LiveWorkload
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Read from "id"; Conversations below comes from "open".
    /// </summary>
    [JsonPropertyName("id")] public string Login { get; set; } = "";
    [JsonPropertyName("open")] public int Conversations { get; set; }
}

public sealed class ConversationsReport
{
    public ReportMeta Meta { get; set; } = new();
    /// <summary>
    /// Read from "totals"; it reuses the grouped-report row type for the overall figures.
    /// </summary>
    [JsonPropertyName("totals")] public GroupReportRow Summary { get; set; } = new();
    public Dictionary<string, int> ByStatus { get; set; } = new();
    public Dictionary<string, int> ByChannel { get; set; } = new();
    /// <summary>
    /// Read from "sentiment".
    /// </summary>
    [JsonPropertyName("sentiment")] public Dictionary<string, int> BySentiment { get; set; } = new();
    public List<ReportDay> Daily { get; set; } = new();
}

public sealed class ReportDay
{
    public string Date { get; set; } = "";
    public int Total { get; set; }
    public Dictionary<string, int> ByStatus { get; set; } = new();
    public Dictionary<string, int> ByChannel { get; set; } = new();
}

/// <summary>
/// A grouped report (labels, departments, teams, sites, inboxes, agents): the server names the
/// list after the tab, so each name fills <see cref="Rows"/>.
/// </summary>
public sealed class GroupReport
{
    public ReportMeta Meta { get; set; } = new();
    // Set-only properties are not filled by System.Text.Json, so each list is kept and Rows reads it.
    [JsonIgnore] public List<GroupReportRow> Rows => Labels ?? Departments ?? Teams ?? Sites ?? Inboxes ?? Agents ?? [];
    /// <summary>
    /// Rows tries these lists in the order declared and returns the first one that is not null. For
    /// a body with only "teams", Labels and Departments stay null and Rows returns Teams. When none
    /// is present, Rows returns a new empty list on every read, so items added to that result are
    /// not kept.
    /// </summary>
    public List<GroupReportRow>? Labels { get; set; }
    public List<GroupReportRow>? Departments { get; set; }
    public List<GroupReportRow>? Teams { get; set; }
    public List<GroupReportRow>? Sites { get; set; }
    public List<GroupReportRow>? Inboxes { get; set; }
    public List<GroupReportRow>? Agents { get; set; }
}

public sealed class GroupReportRow
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Conversations { get; set; }
    public int Open { get; set; }
    public int Resolved { get; set; }
    /// <summary>
    /// The time and CSAT figures are nullable, so a row with no data carries null rather than zero.
    /// </summary>
    public double? AvgFirstResponseSeconds { get; set; }
    public double? MedianFirstResponseSeconds { get; set; }
    public double? AvgResolutionSeconds { get; set; }
    public double? CsatAverage { get; set; }
    public int CsatResponses { get; set; }
}

public sealed class BotReport
{
    public ReportMeta Meta { get; set; } = new();
    public int Conversations { get; set; }
    public int HandledByBot { get; set; }
    public int HandedOff { get; set; }
    public double? AvgTurns { get; set; }
    public List<BotReportDay> Daily { get; set; } = new();
    public List<BotHandoffReason> TopHandoffReasons { get; set; } = new();
}

public sealed class BotReportDay
{
    public string Date { get; set; } = "";
    /// <summary>
    /// Read from "conversations".
    /// </summary>
    [JsonPropertyName("conversations")] public int Handled { get; set; }
    public int HandedOff { get; set; }
}

public sealed class BotHandoffReason
{
    public string Reason { get; set; } = "";
    public int Count { get; set; }
}

public sealed class BotResolutionReport
{
    public ReportMeta Meta { get; set; } = new();
    public int Conversations { get; set; }
    public int Resolved { get; set; }
    public int Confirmed { get; set; }
    public int Assumed { get; set; }
    public int HandedOff { get; set; }
    public int Pending { get; set; }
    public int Reopened { get; set; }
    public int NotHelped { get; set; }
    public int ReopenHours { get; set; }
    /// <summary>
    /// The rates and BotCsat are nullable, so a report without them carries null.
    /// </summary>
    public double? ContainmentRate { get; set; }
    public double? ResolutionRate { get; set; }
    public double? BotCsat { get; set; }
    public BotHelpfulVotes Helpful { get; set; } = new();
    /// <summary>
    /// HelpfulYes and HelpfulNo read through Helpful, which starts as an empty BotHelpfulVotes, so
    /// both are 0 when the key is missing; JsonIgnore keeps them out of serialization.
    /// </summary>
    [JsonIgnore] public int HelpfulYes => Helpful.Yes;
    [JsonIgnore] public int HelpfulNo => Helpful.No;
    public List<BotResolutionDay> Daily { get; set; } = new();
    /// <summary>
    /// Sources comes from "worstSources" and Unanswered from "gapThemes".
    /// </summary>
    [JsonPropertyName("worstSources")] public List<BotSourceRow> Sources { get; set; } = new();
    [JsonPropertyName("gapThemes")] public List<BotUnansweredRow> Unanswered { get; set; } = new();
}

public sealed class BotHelpfulVotes
{
    public int Yes { get; set; }
    public int No { get; set; }
}

public sealed class BotResolutionDay
{
    public string Date { get; set; } = "";
    public int Conversations { get; set; }
    public int Resolved { get; set; }
    public int HandedOff { get; set; }
}

public sealed class BotSourceRow
{
    /// <summary>
    /// Read from "name".
    /// </summary>
    [JsonPropertyName("name")] public string Title { get; set; } = "";
    public int Count { get; set; }
    public string Kind { get; set; } = "";
}

public sealed class BotUnansweredRow
{
    /// <summary>
    /// Read from "label".
    /// </summary>
    [JsonPropertyName("label")] public string Question { get; set; } = "";
    public int Count { get; set; }
}

public sealed class SlaReportResult
{
    public ReportMeta Meta { get; set; } = new();
    public SlaFirstResponseReport FirstResponse { get; set; } = new();
    /// <summary>
    /// Read from "resolution".
    /// </summary>
    [JsonPropertyName("resolution")] public SlaAdvancedReport Advanced { get; set; } = new();
}

public sealed class SlaFirstResponseReport
{
    /// <summary>
    /// Enabled comes from "configured" and Message from "note".
    /// </summary>
    [JsonPropertyName("configured")] public bool Enabled { get; set; }
    [JsonPropertyName("note")] public string? Message { get; set; }
    public int TargetMinutes { get; set; }
    /// <summary>
    /// Read from "totals"; the same row type also serves the per-agent and per-department lists.
    /// </summary>
    [JsonPropertyName("totals")] public SlaFirstResponseRow Total { get; set; } = new();
    public List<SlaFirstResponseRow> ByAgent { get; set; } = new();
    public List<SlaFirstResponseRow> ByDepartment { get; set; } = new();
}

public sealed class SlaFirstResponseRow
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Met { get; set; }
    public int Breached { get; set; }
    /// <summary>
    /// Nullable, so a row with no data carries null.
    /// </summary>
    public double? AttainmentPercent { get; set; }
}

public sealed class SlaAdvancedReport
{
    /// <summary>
    /// Read from "configured".
    /// </summary>
    [JsonPropertyName("configured")] public bool Enabled { get; set; }
    public int Total { get; set; }
    public Dictionary<string, int> ByKind { get; set; } = new();
    public List<SlaBreachRow> ByPolicy { get; set; } = new();
    public List<SlaBreachRow> ByAgent { get; set; } = new();
    public List<SlaBreachRow> ByDepartment { get; set; } = new();
    /// <summary>
    /// Read from "recentBreaches".
    /// </summary>
    [JsonPropertyName("recentBreaches")] public List<SlaRecentBreach> Recent { get; set; } = new();
}

public sealed class SlaBreachRow
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Breaches { get; set; }
}

public sealed class SlaRecentBreach
{
    public int SessionId { get; set; }
    public string Kind { get; set; } = "";
    public string? Policy { get; set; }
    /// <summary>
    /// DueAt is non-null, while Policy and Assignee are nullable.
    /// </summary>
    public DateTime DueAt { get; set; }
    public string? Assignee { get; set; }
}
