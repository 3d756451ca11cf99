using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

/// <summary>
/// Campaign as the server sends it. The wire name "id" maps to CampaignId and "segment" maps to
/// SegmentName.
/// </summary>
public sealed class CampaignInfo
{
    [JsonPropertyName("id")] public int CampaignId { get; set; }
    public string Name { get; set; } = "";
    public string Message { get; set; } = "";
    public string? SenderName { get; set; }
    public bool Enabled { get; set; }
    public string? UrlMatch { get; set; }
    public int? SegmentId { get; set; }
    [JsonPropertyName("segment")] public string? SegmentName { get; set; }
    public int DwellSeconds { get; set; }
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }
    public string Status { get; set; } = "";
    public CampaignStatsInfo Stats { get; set; } = new();
    /// <summary>
    /// These three read through Stats and are left out of JSON, so the counts travel only inside
    /// Stats and are never read from the top level.
    /// </summary>
    [JsonIgnore] public int Shown => Stats.Shown;
    [JsonIgnore] public int Opened => Stats.Opened;
    [JsonIgnore] public int Replied => Stats.Replied;
}

public sealed class CampaignStatsInfo
{
    public int Shown { get; set; }
    public int Opened { get; set; }
    public int Replied { get; set; }
}

public sealed class TriggerInfo
{
    public int TriggerId { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public int DwellSeconds { get; set; }
    public string UrlMatch { get; set; } = "";
    public string? ReferrerMatch { get; set; }
    public string? LanguageMatch { get; set; }
    public int MinVisitCount { get; set; }
    public string Message { get; set; } = "";
    public string? Department { get; set; }
}

/// <summary>
/// The server's flag for this list is named "entitled". It is bound to Available here.
/// </summary>
public sealed class CommerceTriggerList
{
    [JsonPropertyName("entitled")] public bool Available { get; set; }
    public List<CommerceTriggerInfo> Triggers { get; set; } = new();
}

public sealed class CommerceTriggerInfo
{
    public int TriggerId { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; }
    public string Condition { get; set; } = "";
    public decimal? CartValueAbove { get; set; }
    public string? Currency { get; set; }
    public int DelaySeconds { get; set; }
    public bool OnExitIntent { get; set; }
    public string? ProductMatch { get; set; }
    public string Message { get; set; } = "";
    public string? SenderName { get; set; }
    /// <summary>
    /// Defaults to "none" when the server omits the field.
    /// </summary>
    public string DiscountMode { get; set; } = "none";
    public string? StaticCode { get; set; }
    public string? Department { get; set; }
    public bool OncePerVisitor { get; set; }
    public int MinHoursBetween { get; set; }
    public int CodesIssued { get; set; }
    public int CodesTotal { get; set; }
    public int Shown { get; set; }
    public int Opened { get; set; }
}

public sealed class SsoAdminInfo
{
    public SsoSettingsModel Settings { get; set; } = new();
    /// <summary>
    /// SsoSettingsModel has no client secret field, so the dashboard only learns whether one is
    /// stored.
    /// </summary>
    public bool HasClientSecret { get; set; }
    /// <summary>
    /// The four properties below have server names that differ from the C# names: callbackUri,
    /// metadataUri, acsUri and readyToUse.
    /// </summary>
    [JsonPropertyName("callbackUri")] public string? RedirectUri { get; set; }
    [JsonPropertyName("metadataUri")] public string? SamlMetadataUrl { get; set; }
    [JsonPropertyName("acsUri")] public string? SamlAcsUrl { get; set; }
    [JsonPropertyName("readyToUse")] public bool Active { get; set; }
}

/// <summary>The SSO configuration as the server stores it (SsoSettings); sent back whole on save.</summary>
public sealed class SsoSettingsModel
{
    public bool Enabled { get; set; }
    /// <summary>
    /// These defaults apply when the JSON lacks a field. Since the whole model is sent back on
    /// save, an omitted field is saved as its default.
    /// </summary>
    public string Protocol { get; set; } = "oidc";
    public string SamlIdpEntityId { get; set; } = "";
    public string SamlIdpSsoUrl { get; set; } = "";
    public List<string> SamlIdpCertificates { get; set; } = new();
    public string? SamlSpEntityId { get; set; }
    public string DisplayName { get; set; } = "single sign-on";
    public string Authority { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Scopes { get; set; } = "openid profile email";
    public string TokenAuthMethod { get; set; } = "client_secret_basic";
    public bool JitProvisioning { get; set; }
    public string? DefaultRole { get; set; }
    public bool RequireSso { get; set; }
    public string? PublicBaseUrl { get; set; }
    public List<string> AllowedDomains { get; set; } = new();
    public string EmailClaim { get; set; } = "email";
    public string LoginClaim { get; set; } = "preferred_username";
    public string NameClaim { get; set; } = "name";
}

public sealed class SsoTestResult
{
    public bool Ok { get; set; }
    public string? Issuer { get; set; }
    public int SigningKeys { get; set; }
    public string? Error { get; set; }
}

public sealed class SamlMetadataImport
{
    public string EntityId { get; set; } = "";
    public string SsoUrl { get; set; } = "";
    public List<string> Certificates { get; set; } = new();
}

public sealed class OnboardingInfo
{
    public bool Dismissed { get; set; }
    public List<OnboardingItem> Items { get; set; } = new();
    /// <summary>
    /// Wire names differ: testResult maps to TestChat and testNamePrefix maps to TestVisitorPrefix.
    /// </summary>
    [JsonPropertyName("testResult")] public OnboardingTestChat? TestChat { get; set; }
    [JsonPropertyName("testNamePrefix")] public string? TestVisitorPrefix { get; set; }
}

public sealed class OnboardingItem
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Done { get; set; }
    public bool Optional { get; set; }
    public string? Detail { get; set; }
    public string? Href { get; set; }
    public string? LinkText { get; set; }
}

public sealed class OnboardingTestChat
{
    /// <summary>
    /// Wire names differ: found maps to Arrived and status maps to How.
    /// </summary>
    [JsonPropertyName("found")] public bool Arrived { get; set; }
    [JsonPropertyName("status")] public string? How { get; set; }
    public int? SessionId { get; set; }
}

public sealed class WidgetIdentityInfo
{
    /// <summary>
    /// HasSecret is a separate field, so whether a secret exists is known even when Secret is null.
    /// </summary>
    public bool HasSecret { get; set; }
    public bool Required { get; set; }
    public bool Enforced { get; set; }
    public string? Secret { get; set; }
}

public sealed class ShopProductInfo
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Price { get; set; }
    public string? DisplayImage { get; set; }
    public string? Url { get; set; }
}

public sealed class ShopTimelineInfo
{
    public List<ShopProductInfo> Products { get; set; } = new();
}

public sealed class ShopifyProductsInfo
{
    public List<ShopProductInfo> Products { get; set; } = new();
}

public sealed class VoiceConfigInfo
{
    public List<VoiceInboxInfo> Inboxes { get; set; } = new();
    public bool Licensed { get; set; }
    /// <summary>
    /// Derived from Licensed and has no setter, so a "locked" value in incoming JSON is not read.
    /// </summary>
    public bool Locked => !Licensed;
    public string SdkUrl { get; set; } = "";
    public string SdkIntegrity { get; set; } = "";
}

public sealed class VoiceInboxInfo
{
    /// <summary>
    /// The wire name "id" is bound to InboxId.
    /// </summary>
    [JsonPropertyName("id")] public int InboxId { get; set; }
    public string Name { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public bool Softphone { get; set; }
}

public sealed class VoiceReportInfo
{
    public int Total { get; set; }
    public int Answered { get; set; }
    public int Missed { get; set; }
    public int Voicemail { get; set; }
    public double? AverageAnsweredSeconds { get; set; }
    public double? AnswerRate { get; set; }
}

public sealed class VoiceCallInfo
{
    public int VoiceCallId { get; set; }
    public string CallSid { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public string Direction { get; set; } = "";
    public string FromNumber { get; set; } = "";
    public string ToNumber { get; set; } = "";
    public string Status { get; set; } = "";
    public string? AgentUserId { get; set; }
    public int? DurationSeconds { get; set; }
    public bool HasRecording { get; set; }
    public int? RecordingSeconds { get; set; }
    public string? TranscriptionText { get; set; }
    public int? SessionId { get; set; }
}

public sealed class VoiceTokenInfo
{
    public string Token { get; set; } = "";
}

/// <summary>GET report-emails/me.</summary>
public sealed class ReportEmailInfo
{
    public ReportEmailSchedule Schedule { get; set; } = new();
    /// <summary>
    /// Defaults when absent: time zone "UTC", frequency "off", hour 8, weekday 1.
    /// </summary>
    public string TimeZoneId { get; set; } = "UTC";
    public bool EmailSet { get; set; }
    public ReportEmailStatus? Status { get; set; }
}

public sealed class ReportEmailSchedule
{
    public string Frequency { get; set; } = "off";
    public int SendHour { get; set; } = 8;
    public int Weekday { get; set; } = 1;
}

public sealed class ReportEmailStatus
{
    public bool Configured { get; set; }
}

/// <summary>The widget's behaviour (widget-settings): where it may run, its theme, e-mail continuity.</summary>
public sealed class WidgetSettingsInfo
{
    public List<string> AllowedDomains { get; set; } = new();
    public string Theme { get; set; } = "auto";
    public WidgetContinuityInfo Continuity { get; set; } = new();
}

public sealed class WidgetContinuityInfo
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults to 5 when the server omits it.
    /// </summary>
    public int AskAfterMinutes { get; set; } = 5;
}

/// <summary>GET sessions/{id}/linear: the Linear issues linked to a conversation.</summary>
public sealed class LinearLinksInfo
{
    public bool Active { get; set; }
    public bool CanEdit { get; set; }
    public string? FetchError { get; set; }
    public List<LinearLinkInfo> Items { get; set; } = new();
}

public sealed class LinearLinkInfo
{
    public int Id { get; set; }
    public string Identifier { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Url { get; set; }
    public string? Status { get; set; }
}

public sealed class LinearDraftInfo
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string? Priority { get; set; }
    public string? DefaultTeamId { get; set; }
}
