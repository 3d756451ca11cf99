/*
 * Shapes for the settings API: sites, dashboard apps, third-party integrations, SMS campaigns,
 * knowledge sources, the bot test bench and data imports. SiteInfo is what the server returns for
 * a site, and SiteEdit is the body sent back on POST/PUT. Most types only carry data, with many
 * properties renamed from their wire keys through JsonPropertyName. ImportJobInfo adds read-only
 * flags derived from Status, Startable and Source; these are left out of serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

/// <summary>
/// A site's id, name and key only.
/// </summary>
public sealed class SiteName
{
    public int SiteId { get; set; }
    public string Name { get; set; } = "";
    public string SiteKey { get; set; } = "";
}

/// <summary>GET sites: every site, the global widget look and the licence flag.</summary>
public sealed class SiteList
{
    /// <summary>
    /// Mapped from "items".
    /// </summary>
    [JsonPropertyName("items")] public List<SiteInfo> Sites { get; set; } = new();
    /// <summary>
    /// Nullable: null when the response sends no global look.
    /// </summary>
    public SiteGlobalLook? Global { get; set; }
    public bool MultiBrand { get; set; }
    /// <summary>How many sites keep their own look without the multi-brand feature (the server's WidgetSites.FreeOwnLooks; not sent).</summary>
    public int FreeOwnLooks { get; set; } = 1;
}

public sealed class SiteGlobalLook
{
    public string? PrimaryColor { get; set; }
    public string? Position { get; set; }
    public string? Greeting { get; set; }
    public string? OfflineMessage { get; set; }
    public bool? RequireEmail { get; set; }
}

public sealed class SiteInfo
{
    public int SiteId { get; set; }
    public string Name { get; set; } = "";
    public string SiteKey { get; set; } = "";
    /// <summary>
    /// Read from "allowedDomains".
    /// </summary>
    [JsonPropertyName("allowedDomains")] public List<string> AllowedOrigins { get; set; } = new();
    public int? DepartmentId { get; set; }
    public int? TeamId { get; set; }
    public string? PrimaryColor { get; set; }
    public string? Title { get; set; }
    public string? Greeting { get; set; }
    public string? OfflineMessage { get; set; }
    public string? Position { get; set; }
    public string? Locale { get; set; }
    /// <summary>
    /// The nullable bool settings here and below can be null as well as true or false, so each
    /// reader has three cases to handle.
    /// </summary>
    public bool? RequireEmail { get; set; }
    public bool? ShowDepartment { get; set; }
    public bool? PreChatFields { get; set; }
    public bool? ShowPoweredBy { get; set; }
    public bool? BotFlow { get; set; }
    /// <summary>
    /// Read from "hasOwnLook"; HasLookOverrides is a separate flag sent beside it.
    /// </summary>
    [JsonPropertyName("hasOwnLook")] public bool OwnLook { get; set; }
    public bool HasLookOverrides { get; set; }
}

/// <summary>The body of POST/PUT sites (the server's SiteRequest).</summary>
public sealed class SiteEdit
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Nullable here, while SiteInfo.SiteKey is a non-null string, so a request can carry no key.
    /// </summary>
    public string? SiteKey { get; set; }
    public List<string> AllowedOrigins { get; set; } = new();
    public int? DepartmentId { get; set; }
    public int? TeamId { get; set; }
    public string? PrimaryColor { get; set; }
    public string? Title { get; set; }
    public string? Greeting { get; set; }
    public string? OfflineMessage { get; set; }
    public string? Position { get; set; }
    public string? Locale { get; set; }
    /// <summary>
    /// Each bool? setting keeps null apart from false in the request body.
    /// </summary>
    public bool? RequireEmail { get; set; }
    public bool? ShowDepartment { get; set; }
    public bool? PreChatFields { get; set; }
    public bool? ShowPoweredBy { get; set; }
    public bool? BotFlow { get; set; }
}

public sealed class DashboardAppInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>
    /// Sandbox is a string, kept exactly as sent.
    /// </summary>
    public string Sandbox { get; set; } = "";
    public string? Origin { get; set; }
    /// <summary>
    /// Valid is a flag sent by the server; nothing here derives it.
    /// </summary>
    public bool Valid { get; set; }
}

public sealed class LinearAdminInfo
{
    public LinearSettingsModel Settings { get; set; } = new();
    /// <summary>
    /// Active, Available and HasApiKey come straight from the response; the type reports whether a
    /// key is stored but does not carry the key itself.
    /// </summary>
    public bool Active { get; set; }
    public bool Available { get; set; }
    public bool HasApiKey { get; set; }
}

public sealed class LinearSettingsModel
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Nullable: null when no default team is set.
    /// </summary>
    public string? DefaultTeamId { get; set; }
}

public sealed class LinearTeamInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Key { get; set; } = "";
}

public sealed class LinearTestResult
{
    /// <summary>
    /// Ok carries the test's outcome and Error the failure text; Teams starts empty.
    /// </summary>
    public bool Ok { get; set; }
    public string? Organization { get; set; }
    public string? Viewer { get; set; }
    public List<LinearTeamInfo> Teams { get; set; } = new();
    public string? Error { get; set; }
}

/// <summary>GET integrations/linear/status.</summary>
public sealed class LinearStatusInfo
{
    public bool Configured { get; set; }
    public bool Enabled { get; set; }
}

public sealed class ShopifyAdminInfo
{
    public ShopifySettingsModel Settings { get; set; } = new();
    public bool Active { get; set; }
    /// <summary>
    /// Read from "licensed".
    /// </summary>
    [JsonPropertyName("licensed")] public bool Available { get; set; }
    /// <summary>
    /// Read from "tokenSet"; the token itself is not part of this type.
    /// </summary>
    [JsonPropertyName("tokenSet")] public bool HasAccessToken { get; set; }
}

public sealed class ShopifySettingsModel
{
    public bool Enabled { get; set; }
    public string? ShopDomain { get; set; }
}

public sealed class ShopifyTestResult
{
    public bool Ok { get; set; }
    public string? Shop { get; set; }
    /// <summary>
    /// Read from "message".
    /// </summary>
    [JsonPropertyName("message")] public string? Error { get; set; }
}

/// <summary>GET integrations/shopify/status.</summary>
public sealed class ShopifyStatusInfo
{
    public bool Configured { get; set; }
    public bool Active { get; set; }
}

public sealed class SlackAdminInfo
{
    public SlackSettingsModel Settings { get; set; } = new();
    public bool Active { get; set; }
    public bool HasBotToken { get; set; }
    public bool HasSigningSecret { get; set; }
    /// <summary>
    /// A plain string, empty by default.
    /// </summary>
    public string EventsUrl { get; set; } = "";
}

public sealed class SlackSettingsModel
{
    public bool Enabled { get; set; }
    public string? ChannelId { get; set; }
    public string? DashboardBaseUrl { get; set; }
    /// <summary>
    /// Nullable; null when the response sends no start time.
    /// </summary>
    public DateTime? SinceUtc { get; set; }
}

public sealed class SlackTestResult
{
    public bool Ok { get; set; }
    public bool Posted { get; set; }
    public string? Team { get; set; }
    public string? Error { get; set; }
}

public sealed class SmsCampaignList
{
    public bool Licensed { get; set; }
    public List<SmsCampaignInfo> Campaigns { get; set; } = new();
}

public sealed class SmsCampaignInfo
{
    /// <summary>
    /// Mapped from "id".
    /// </summary>
    [JsonPropertyName("id")] public int CampaignId { get; set; }
    public string Name { get; set; } = "";
    public int? InboxId { get; set; }
    public string? InboxName { get; set; }
    public string? ChannelType { get; set; }
    public int? SegmentId { get; set; }
    public string? SegmentName { get; set; }
    public string? Message { get; set; }
    public int? TemplateId { get; set; }
    /// <summary>
    /// Starts empty, so a campaign with no template variables enumerates to nothing.
    /// </summary>
    public List<string> TemplateVariables { get; set; } = new();
    public string Status { get; set; } = "";
    public DateTime? ScheduledAt { get; set; }
    public string? HeldReason { get; set; }
    /// <summary>
    /// A map from name to count, empty when absent.
    /// </summary>
    public Dictionary<string, int> Counts { get; set; } = new();
}

public sealed class SmsCampaignOptions
{
    public bool Licensed { get; set; }
    public List<SmsCampaignInbox> Inboxes { get; set; } = new();
    public List<SmsCampaignSegment> Segments { get; set; } = new();
}

public sealed class SmsCampaignInbox
{
    /// <summary>
    /// Mapped from "id".
    /// </summary>
    [JsonPropertyName("id")] public int InboxId { get; set; }
    public string Name { get; set; } = "";
    public string ChannelType { get; set; } = "";
    public bool Enabled { get; set; }
    public List<SmsCampaignTemplate> Templates { get; set; } = new();
}

public sealed class SmsCampaignTemplate
{
    /// <summary>
    /// Mapped from "id".
    /// </summary>
    [JsonPropertyName("id")] public int TemplateId { get; set; }
    public string Name { get; set; } = "";
    public string Language { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Read from "variables" as a number, unlike SmsCampaignInfo.TemplateVariables, which is a
    /// list.
    /// </summary>
    [JsonPropertyName("variables")] public int VariableCount { get; set; }
}

public sealed class SmsCampaignSegment
{
    /// <summary>
    /// Mapped from "id".
    /// </summary>
    [JsonPropertyName("id")] public int SegmentId { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>GET channel-campaigns/{id}: the campaign and its recipients.</summary>
public sealed class SmsCampaignReport
{
    public SmsCampaignInfo Campaign { get; set; } = new();
    public List<SmsCampaignRecipient> Recipients { get; set; } = new();
}

public sealed class SmsCampaignRecipient
{
    public int ContactId { get; set; }
    public string? Name { get; set; }
    public string Phone { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Error { get; set; }
    public int? SessionId { get; set; }
}

public sealed class SmsCampaignPreview
{
    /// <summary>
    /// Read from "eligible".
    /// </summary>
    [JsonPropertyName("eligible")] public int Recipients { get; set; }
    public int NoPhone { get; set; }
    public int OptedOut { get; set; }
    public int Duplicates { get; set; }
    /// <summary>
    /// Read from "cap". TooMany below comes from "overCap", so the type holds both the limit and
    /// the server's verdict without comparing them itself.
    /// </summary>
    [JsonPropertyName("cap")] public int Max { get; set; }
    public string? Sample { get; set; }
    [JsonPropertyName("overCap")] public bool TooMany { get; set; }
}

public sealed class KnowledgeSourceList
{
    /// <summary>
    /// Mapped from "semanticSearch"; ChatbotConfigured below comes from "configured".
    /// </summary>
    [JsonPropertyName("semanticSearch")] public bool Semantic { get; set; }
    [JsonPropertyName("configured")] public bool ChatbotConfigured { get; set; }
    public string? EmbeddingModel { get; set; }
    /// <summary>
    /// ChunksEmbedded comes from "embedded" and ChunksLoaded from "chunks". KnowledgeSourceInfo
    /// maps these same keys to EmbeddedChunks and ChunkCount.
    /// </summary>
    [JsonPropertyName("embedded")] public int ChunksEmbedded { get; set; }
    [JsonPropertyName("chunks")] public int ChunksLoaded { get; set; }
    public List<KnowledgeSourceInfo> Sources { get; set; } = new();
}

public sealed class KnowledgeSourceInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Url { get; set; }
    public string? FileName { get; set; }
    public string? LastError { get; set; }
    public int PagesIndexed { get; set; }
    public int PagesChanged { get; set; }
    /// <summary>
    /// Read from "chunks"; EmbeddedChunks on the next line reads "embedded".
    /// </summary>
    [JsonPropertyName("chunks")] public int ChunkCount { get; set; }
    [JsonPropertyName("embedded")] public int EmbeddedChunks { get; set; }
    public string Schedule { get; set; } = "";
    public DateTime? LastSyncAt { get; set; }
    public DateTime? NextSyncAt { get; set; }
}

public sealed class KnowledgeSourceDetail
{
    /// <summary>
    /// Nullable, while Pages starts as an empty list.
    /// </summary>
    public KnowledgeSourceInfo? Source { get; set; }
    public List<KnowledgeSourcePage> Pages { get; set; } = new();
}

public sealed class KnowledgeSourcePage
{
    public string? Url { get; set; }
    public string Title { get; set; } = "";
    public int Chunks { get; set; }
}

public sealed class BenchAnswerInfo
{
    public string? ConversationId { get; set; }
    public string? Answer { get; set; }
    public bool HandedOff { get; set; }
    public string? HandoffReason { get; set; }
    public List<BenchCitation> Citations { get; set; } = new();
    public List<BenchRetrieved> Retrieved { get; set; } = new();
}

public sealed class BenchCitation
{
    public string Title { get; set; } = "";
    public string? Url { get; set; }
}

public sealed class BenchRetrieved
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public double Score { get; set; }
    /// <summary>
    /// Score is always present; Similarity is nullable and stays null when the server sends none.
    /// </summary>
    public double? Similarity { get; set; }
}

public sealed class BenchCaseInfo
{
    /// <summary>
    /// Mapped from "botTestCaseId", the same key BenchResultInfo maps to CaseId, so the two ids can
    /// be compared.
    /// </summary>
    [JsonPropertyName("botTestCaseId")] public int Id { get; set; }
    public string Question { get; set; } = "";
    public string? ExpectedFacts { get; set; }
    public bool RequireCitation { get; set; }
    public bool ExpectHandoff { get; set; }
    public string? Page { get; set; }
    public string? Department { get; set; }
    /// <summary>
    /// Nullable bool: true, false or null.
    /// </summary>
    public bool? LastPassed { get; set; }
}

public sealed class BenchRunInfo
{
    /// <summary>
    /// Mapped from "botTestRunId"; Failed below comes from "failedCount".
    /// </summary>
    [JsonPropertyName("botTestRunId")] public int Id { get; set; }
    public string Status { get; set; } = "";
    public int Passed { get; set; }
    [JsonPropertyName("failedCount")] public int Failed { get; set; }
    public int Total { get; set; }
    public string? Error { get; set; }
}

public sealed class BenchRunDetail
{
    public BenchRunInfo Run { get; set; } = new();
    public List<BenchResultInfo> Results { get; set; } = new();
}

public sealed class BenchResultInfo
{
    /// <summary>
    /// Mapped from "botTestCaseId".
    /// </summary>
    [JsonPropertyName("botTestCaseId")] public int CaseId { get; set; }
    public string Question { get; set; } = "";
    public string? Answer { get; set; }
    public bool Passed { get; set; }
    public bool HandedOff { get; set; }
    public List<BenchCitation> Citations { get; set; } = new();
    /// <summary>
    /// Starts empty when the response sends no failures.
    /// </summary>
    public List<string> Failures { get; set; } = new();
}

public sealed class ImportJobInfo
{
    /// <summary>
    /// Mapped from "id".
    /// </summary>
    [JsonPropertyName("id")] public int ImportJobId { get; set; }
    public string Source { get; set; } = "";
    public string Label { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Phase { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// Nullable: null when the job arrives without a preview.
    /// </summary>
    public ImportPreviewInfo? Preview { get; set; }
    public int ContactsCreated { get; set; }
    public int ContactsMatched { get; set; }
    public int ConversationsImported { get; set; }
    public int MessagesImported { get; set; }
    public int NotesImported { get; set; }
    public int LabelsCreated { get; set; }
    public int CannedCreated { get; set; }
    public int AlreadyImported { get; set; }
    public int Failed { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    /// <summary>
    /// Startable is sent by the server; Resumable below narrows it.
    /// </summary>
    public bool Startable { get; set; }
    /// <summary>Queued or running (the server's ImportJobStatus.IsActive).</summary>
    [JsonIgnore] public bool IsActive => Status is "queued" or "running";
    /// <summary>Stopped before the end and can be carried on (a draft is started from its preview instead).</summary>
    [JsonIgnore] public bool Resumable => Startable && Status != "draft";
    /// <summary>
    /// Compares Source exactly, so the check is case-sensitive. IsActive matches only the
    /// lower-case "queued" and "running". Resumable is true when Startable is set and Status is not
    /// "draft": Startable with "failed" gives true, and Startable with "draft" gives false.
    /// </summary>
    [JsonIgnore] public bool IsChatwoot => Source == "chatwoot";
}

public sealed class ImportPreviewInfo
{
    public int Contacts { get; set; }
    public int Conversations { get; set; }
    /// <summary>
    /// Nullable, unlike the other counts, so a preview can carry no message count.
    /// </summary>
    public int? Messages { get; set; }
    public int Labels { get; set; }
    public int CannedResponses { get; set; }
    public int AlreadyImported { get; set; }
    /// <summary>
    /// ProblemCount is read on its own and is not computed from Problems.
    /// </summary>
    public int ProblemCount { get; set; }
    public List<ImportProblemInfo> Problems { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

public sealed class ImportProblemInfo
{
    public string Kind { get; set; } = "";
    public string? ExternalId { get; set; }
    public string Message { get; set; } = "";
}
