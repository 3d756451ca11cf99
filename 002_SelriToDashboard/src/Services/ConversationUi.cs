using System.Net;
using System.Text.RegularExpressions;

namespace SelriTo.Dashboard.Services;

/// <summary>The conversation view's labels, colours and presets.</summary>
public static class ConversationUi
{
    /// <summary>Attachment links that belong to the uploads API.</summary>
    private static readonly Regex AttachmentAnchor = new(
        "<a href=\"(?<href>(?:https?://[^/\"<>]+)?/api/v1/attachments/chat/[0-9a-fA-F]{32}/[0-9a-fA-F]{32}/[^\"<>]*)\"[^>]*>(?<label>[^<]*)</a>",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Every attachment link (href, file name) in a message body, in order.
    /// </summary>
    public static IEnumerable<(string Href, string Label)> AttachmentLinks(string? html)
    {
        if (string.IsNullOrEmpty(html))
            yield break;
        // Only anchors whose href is a chat attachment path with two 32-hex-digit segments match;
        // other links in the body are skipped. Labels holding nested tags do not match at all.
        foreach (Match m in AttachmentAnchor.Matches(html))
            yield return (
                WebUtility.HtmlDecode(m.Groups["href"].Value),
                WebUtility.HtmlDecode(m.Groups["label"].Value));
    }

    /// <summary>Statuses the list filter and action buttons use.</summary>
    public static readonly string[] Statuses = ["open", "pending", "snoozed", "resolved"];

    /// <summary>Priorities the conversation can carry.</summary>
    public static readonly string[] Priorities = ["none", "low", "medium", "high", "urgent"];

    /// <summary>Snooze-until presets: a preset value and the label shown.</summary>
    public static readonly (string Value, string Label)[] SnoozePresets =
    [
        ("1h", "for 1 hour"),
        ("4h", "for 4 hours"),
        ("tomorrow", "until tomorrow 9:00"),
        ("nextweek", "until next Monday 9:00"),
        ("reply", "until the customer replies")
    ];

    /// <summary>The preset that parks a conversation until the customer's next message – wake-on-reply.</summary>
    public const string UntilReplyPreset = "reply";

    /// <summary>A status's sidebar label.</summary>
    public static string StatusLabel(string status) => status switch
    {
        "open" => "Open",
        "pending" => "Pending",
        "snoozed" => "Snoozed",
        _ => "Resolved"
    };

    /// <summary>A status's badge colour.</summary>
    public static string StatusBadgeClass(string status) => status switch
    {
        "open" => "bg-success",
        "pending" => "bg-warning text-dark",
        "snoozed" => "bg-info text-dark",
        _ => "bg-light text-muted border"
    };

    /// <summary>A priority's label.</summary>
    public static string PriorityLabel(string priority) => priority switch
    {
        "low" => "Low",
        "medium" => "Medium",
        "high" => "High",
        "urgent" => "Urgent",
        _ => "None"
    };

    /// <summary>A priority's colour.</summary>
    public static string PriorityColor(string priority) => priority switch
    {
        "low" => "#64748b",
        "medium" => "#2563eb",
        "high" => "#ea580c",
        "urgent" => "#dc2626",
        _ => "#94a3b8"
    };

    /// <summary>
    /// A preset's absolute wake time, as UTC. "tomorrow"/"nextweek" mean 09:00
    /// local time.
    /// </summary>
    public static DateTime SnoozeUntilUtc(string preset, DateTime nowLocal)
    {
        // "nextweek" adds the days up to the next Monday, and a full 7 when today is Monday. On a
        // Wednesday, (1 - 3 + 7) % 7 = 5, giving Monday 09:00. Any unknown preset, including
        // "tomorrow" and "reply", falls to tomorrow 09:00.
        DateTime localTarget = preset switch
        {
            "1h" => nowLocal.AddHours(1),
            "4h" => nowLocal.AddHours(4),
            "nextweek" => nowLocal.Date.AddDays((1 - (int)nowLocal.DayOfWeek + 7) % 7 == 0 ? 7 : (1 - (int)nowLocal.DayOfWeek + 7) % 7).AddHours(9),
            _ => nowLocal.Date.AddDays(1).AddHours(9)
        };
        // nowLocal may arrive as Unspecified; marking it Local makes ToUniversalTime convert from
        // the machine's zone rather than guess. Without it a Utc-kind input would pass through
        // unconverted.
        return DateTime.SpecifyKind(localTarget, DateTimeKind.Local).ToUniversalTime();
    }
}
