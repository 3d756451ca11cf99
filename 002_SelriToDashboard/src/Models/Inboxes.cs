/*
 * Shapes for the inbox API: the channel-type catalogue with its form fields, and each inbox with
 * its config, delivery health and survey flag. The file also covers business hours, survey
 * settings and channel templates. Several properties take other JSON keys through
 * JsonPropertyName, so the C# name is not the wire name; check the attribute before renaming
 * anything. Schedules stay raw JsonElement values, which leaves their structure to the code that
 * reads them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Models;

/// <summary>GET inboxes: the channel catalogue and every inbox.</summary>
public sealed class InboxesInfo
{
    /// <summary>
    /// Mapped from "channelTypes".
    /// </summary>
    [JsonPropertyName("channelTypes")] public List<ChannelTypeInfo> Types { get; set; } = new();
    public List<InboxInfo> Inboxes { get; set; } = new();
    public string? PublicBaseUrl { get; set; }
}

public sealed class ChannelTypeInfo
{
    public string Type { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Locked { get; set; }
    public List<ChannelFieldInfo> Fields { get; set; } = new();
    public List<string> Setup { get; set; } = new();
}

public sealed class ChannelFieldInfo
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Required { get; set; }
    public bool Secret { get; set; }
    public bool Generated { get; set; }
    /// <summary>
    /// Null unless the field sends an options array.
    /// </summary>
    public string[]? Options { get; set; }
    public string? Help { get; set; }
}

public sealed class InboxInfo
{
    /// <summary>
    /// Mapped from "id".
    /// </summary>
    [JsonPropertyName("id")] public int InboxId { get; set; }
    public string Name { get; set; } = "";
    public string ChannelType { get; set; } = "";
    public string ChannelLabel { get; set; } = "";
    public int? DepartmentId { get; set; }
    public bool Enabled { get; set; }
    public bool Locked { get; set; }
    public bool Paid { get; set; }
    public string WebhookPath { get; set; } = "";
    public string? WebhookUrl { get; set; }
    /// <summary>
    /// Mapped from "secretsSet"; like Config, it is a string-to-string map.
    /// </summary>
    [JsonPropertyName("secretsSet")] public Dictionary<string, string> Secrets { get; set; } = new();
    public Dictionary<string, string> Config { get; set; } = new();
    public int Conversations { get; set; }
    /// <summary>
    /// Mapped from "survey".
    /// </summary>
    [JsonPropertyName("survey")] public bool SurveyEnabled { get; set; }
    /// <summary>
    /// Mapped from "health". It starts as a new InboxDeliveryInfo whose State is "ok", so an inbox
    /// without the key reads as ok.
    /// </summary>
    [JsonPropertyName("health")] public InboxDeliveryInfo Delivery { get; set; } = new();
}

public sealed class InboxDeliveryInfo
{
    /// <summary>
    /// Read from "status"; defaults to "ok" when absent.
    /// </summary>
    [JsonPropertyName("status")] public string State { get; set; } = "ok";
    public int Pending { get; set; }
    /// <summary>
    /// Read from "nextRetryAt".
    /// </summary>
    [JsonPropertyName("nextRetryAt")] public DateTime? NextAttemptAt { get; set; }
    public int Failed24h { get; set; }
    public string? LastError { get; set; }
}

public sealed class InboxSaveResult
{
    public Dictionary<string, string> Generated { get; set; } = new();
}

public sealed class BusinessHoursInfo
{
    public BusinessHoursGlobal Global { get; set; } = new();
    public List<InboxHoursInfo> Inboxes { get; set; } = new();
    public string DefaultAwayMessage { get; set; } = "";
}

public sealed class BusinessHoursGlobal
{
    /// <summary>
    /// A nullable JsonElement: null when the key is absent, otherwise the raw schedule value of
    /// whatever JSON kind the server sends.
    /// </summary>
    public JsonElement? Schedule { get; set; }
    public bool OpenNow { get; set; }
    public bool AwayEnabled { get; set; }
    public string? AwayMessage { get; set; }
}

public sealed class InboxHoursInfo
{
    [JsonPropertyName("id")] public int InboxId { get; set; }
    /// <summary>
    /// Read from "inherited".
    /// </summary>
    [JsonPropertyName("inherited")] public bool Inherit { get; set; }
    public bool OpenNow { get; set; }
    public bool AwayEnabled { get; set; }
    public string? AwayMessage { get; set; }
    public JsonElement? Schedule { get; set; }
}

public sealed class InboxSurveyInfo
{
    public bool Enabled { get; set; }
    public string? Question { get; set; }
    public int WindowHours { get; set; }
    public bool NpsEnabled { get; set; }
    public int NpsIntervalDays { get; set; }
    public string? NpsQuestion { get; set; }
    public string? CsatStyle { get; set; }
    public string? NpsStyle { get; set; }
    public bool HasReplyWindow { get; set; }
    public InboxSurveyDefaults Defaults { get; set; } = new();
}

public sealed class InboxSurveyDefaults
{
    /// <summary>
    /// Read from "csatQuestion".
    /// </summary>
    [JsonPropertyName("csatQuestion")] public string Question { get; set; } = "";
    public string NpsQuestion { get; set; } = "";
}

public sealed class ChannelTemplateInfo
{
    /// <summary>
    /// Mapped from "id".
    /// </summary>
    [JsonPropertyName("id")] public int TemplateId { get; set; }
    public string Name { get; set; } = "";
    public string Language { get; set; } = "";
    public string? Category { get; set; }
    public string Status { get; set; } = "";
    public string Body { get; set; } = "";
    public int VariableCount { get; set; }
    /// <summary>
    /// Mapped from "usable", so Approved holds that flag as sent, independent of Status.
    /// </summary>
    [JsonPropertyName("usable")] public bool Approved { get; set; }
}

public sealed class TemplateSyncInfo
{
    public List<ChannelTemplateInfo> Templates { get; set; } = new();
    /// <summary>
    /// The sync's added, updated and removed counts, beside the full template list.
    /// </summary>
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Removed { get; set; }
}
