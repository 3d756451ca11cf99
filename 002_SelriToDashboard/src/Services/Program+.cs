/*
 * Holds three dashboard helpers: a pipeline schedule model, channel display lookups, and a thin
 * client for commerce endpoints. ScheduleModel reads a JSON schedule with From and writes it back
 * with ToPayload, using the same day keys and HH:mm times in both directions. Its static Summary
 * parses the JSON through From and collapses adjacent days that share hours into a single table
 * line. ChannelUi is a set of pure mappings from channel and identity keys to labels and colors.
 * CommerceApi sends every request through the injected IdentityApi.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// The pipeline schedule editor's data model: seven day cards, each holding zero or
/// more open-close windows, plus the timezone and holiday list.
/// </summary>
public sealed class ScheduleModel
{
    public const int MaxWindowsPerDay = 4;

    /// <summary>
    /// IANA zone ids paired with display labels for a picker.
    /// </summary>
    public static readonly (string Id, string Label)[] Timezones =
    {
        ("Pacific/Honolulu", "Hawaii (UTC-10)"),
        ("America/Anchorage", "Alaska"),
        ("America/Los_Angeles", "US & Canada - Pacific"),
        ("America/Denver", "US & Canada - Mountain"),
        ("America/Chicago", "US & Canada - Central"),
        ("America/New_York", "US & Canada - Eastern"),
        ("America/Halifax", "Atlantic"),
        ("America/Sao_Paulo", "Brazil - Sao Paulo"),
        ("Europe/London", "UK, Ireland, Portugal"),
        ("Europe/Paris", "Central Europe (Paris, Berlin, Madrid)"),
        ("Europe/Athens", "Eastern Europe (Athens, Helsinki)"),
        ("Europe/Moscow", "Moscow"),
        ("Asia/Dubai", "Gulf (Dubai)"),
        ("Asia/Kolkata", "India"),
        ("Asia/Bangkok", "Southeast Asia (Bangkok, Jakarta)"),
        ("Asia/Shanghai", "China, Singapore, Hong Kong"),
        ("Asia/Tokyo", "Japan, Korea"),
        ("Australia/Sydney", "Australia - Sydney"),
        ("Pacific/Auckland", "New Zealand"),
        ("UTC", "UTC"),
    };

    /// <summary>
    /// An empty value means no named zone, so ToPayload omits timezoneId and Summary shows the
    /// numeric offset instead.
    /// </summary>
    public string TimezoneId { get; set; } = "";

    /// <summary>
    /// Signed offset in minutes that is always written to the payload; Summary shows -330 as
    /// "UTC-5:30".
    /// </summary>
    public int OffsetMinutes { get; set; }

    /// <summary>
    /// Raw holiday text as the user typed it; HolidayList does the parsing.
    /// </summary>
    public string Holidays { get; set; } = "";

    /// <summary>
    /// Order matters: Default takes the first five entries as weekdays, and Summary groups days in
    /// this order; each Key is the JSON property name for that day.
    /// </summary>
    public DaySchedule[] Days { get; } =
    {
        new("Monday", "monday"), new("Tuesday", "tuesday"), new("Wednesday", "wednesday"),
        new("Thursday", "thursday"), new("Friday", "friday"), new("Saturday", "saturday"), new("Sunday", "sunday"),
    };

    /// <summary>Weekdays with one 09:00-17:00 window and the weekend closed.</summary>
    public static ScheduleModel Default()
    {
        var model = new ScheduleModel();
        foreach (var day in model.Days.Take(5))
        {
            // A new Window starts at 09:00-17:00, which gives the default hours.
            day.Windows.Add(new Window());
        }
        return model;
    }

    public static ScheduleModel From(JsonElement? json)
    {
        // A null or non-object value falls back to the default weekday hours rather than to an
        // empty week.
        if (json is not { ValueKind: JsonValueKind.Object } root)
        {
            return Default();
        }

        // This model starts with no windows, so any day missing from the JSON stays closed.
        var model = new ScheduleModel();
        if (root.TryGetProperty("timezoneId", out var tz) && tz.ValueKind == JsonValueKind.String)
        {
            model.TimezoneId = tz.GetString() ?? "";
        }
        if (root.TryGetProperty("timezoneOffsetMinutes", out var offset) && offset.ValueKind == JsonValueKind.Number)
        {
            // GetInt32 throws if the number is fractional or outside the int range.
            model.OffsetMinutes = offset.GetInt32();
        }
        foreach (var day in model.Days)
        {
            if (!root.TryGetProperty(day.Key, out var list) || list.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (var entry in list.EnumerateArray())
            {
                // A malformed entry is skipped on its own, so the other windows for that day still
                // load.
                if (entry.ValueKind != JsonValueKind.Object
                    || !entry.TryGetProperty("open", out var openText)
                    || !entry.TryGetProperty("close", out var closeText)
                    || !TimeOnly.TryParse(openText.GetString(), CultureInfo.InvariantCulture, out var open)
                    || !TimeOnly.TryParse(closeText.GetString(), CultureInfo.InvariantCulture, out var close))
                {
                    continue;
                }
                day.Windows.Add(new Window { Open = open, Close = close });
            }
        }
        if (root.TryGetProperty("holidays", out var holidays) && holidays.ValueKind == JsonValueKind.Array)
        {
            // Blank or null array items are dropped, and the rest are joined one per line so the
            // text round-trips through HolidayList.
            model.Holidays = string.Join("\n", holidays.EnumerateArray().Select(h => h.GetString()).Where(h => !string.IsNullOrWhiteSpace(h)));
        }
        return model;
    }

    public Dictionary<string, object?> ToPayload()
    {
        // The offset is always present, even when it is zero.
        var document = new Dictionary<string, object?> { ["timezoneOffsetMinutes"] = OffsetMinutes };
        if (!string.IsNullOrWhiteSpace(TimezoneId))
        {
            document["timezoneId"] = TimezoneId;
        }
        foreach (var day in Days)
        {
            // Every day key is written, and a closed day gets an empty list, so a closed day is
            // explicit in the payload rather than missing. Times are formatted as HH:mm, which
            // drops seconds; From parses this format back.
            document[day.Key] = day.Windows
                .Select(w => new Dictionary<string, string>
                {
                    ["open"] = w.Open.ToString("HH:mm", CultureInfo.InvariantCulture),
                    ["close"] = w.Close.ToString("HH:mm", CultureInfo.InvariantCulture),
                })
                .ToList();
        }
        // HolidayList removes duplicates, so the payload never repeats a date string.
        var holidayList = HolidayList();
        if (holidayList.Count > 0)
        {
            document["holidays"] = holidayList;
        }
        return document;
    }

    /// <summary>Entries separated by line breaks, commas, semicolons or spaces; duplicates dropped.</summary>
    public List<string> HolidayList() => Holidays
        .Split(new[] { '\n', '\r', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>Human-readable one-liner for the pipelines table; consecutive days with the same hours collapsed.</summary>
    public static string Summary(JsonElement? json)
    {
        // A missing schedule reads as "Always open" here, even though From would turn it into
        // weekday hours.
        if (json is not { ValueKind: JsonValueKind.Object })
        {
            return "Always open";
        }
        var model = From(json);
        var groups = new List<(List<string> Days, string Hours)>();
        foreach (var day in model.Days)
        {
            if (day.Windows.Count == 0)
            {
                continue;
            }
            // Each day's windows become one string, such as "09:00-12:00, 13:00-17:00", which is
            // then compared between days.
            var text = string.Join(", ", day.Windows.Select(w => $"{w.Open:HH\\:mm}-{w.Close:HH\\:mm}"));
            // A day joins the previous group only when its hours string matches and it directly
            // follows that group's last day. A closed day in between breaks the run, so Monday and
            // Wednesday with equal hours stay separate.
            if (groups.Count > 0 && groups[^1].Hours == text && IsNext(groups[^1].Days[^1], day.Name))
            {
                groups[^1].Days.Add(day.Name);
            }
            else
            {
                groups.Add((new List<string> { day.Name }, text));
            }
        }
        // With five weekday windows of 09:00-17:00 this gives "Mon-Fri 09:00-17:00", where [..3]
        // shortens each day name.
        var summary = groups.Count == 0
            ? "Closed all week"
            : string.Join("; ", groups.Select(g => (g.Days.Count == 1 ? g.Days[0][..3] : $"{g.Days[0][..3]}-{g.Days[^1][..3]}") + " " + g.Hours));
        // For an offset of 60 and no zone id, 60/60=1 and 60%60=0 give "UTC+1:00".
        summary += " - " + (string.IsNullOrEmpty(model.TimezoneId) ? $"UTC{(model.OffsetMinutes >= 0 ? "+" : "-")}{Math.Abs(model.OffsetMinutes) / 60}:{Math.Abs(model.OffsetMinutes) % 60:00}" : model.TimezoneId);
        var holidayCount = model.HolidayList().Count;
        // One holiday gives "1 holiday"; any other positive count gets an "s".
        return holidayCount > 0 ? summary + $" - {holidayCount} holiday{(holidayCount == 1 ? "" : "s")}" : summary;
    }

    private static bool IsNext(string previous, string day)
    {
        var order = new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
        // IndexOf returns -1 for a name not in the list. The names used here always come from
        // Days.
        var a = Array.IndexOf(order, previous);
        var b = Array.IndexOf(order, day);
        // Sunday to Monday is not adjacent (0 is not 7), so a week never wraps into a single
        // group.
        return b == a + 1;
    }

    public sealed class DaySchedule
    {
        public DaySchedule(string name, string key)
        {
            Name = name;
            Key = key;
        }

        public string Name { get; }

        public string Key { get; }

        /// <summary>Whole-day switch on the editor row; flipping it off clears the windows.</summary>
        public bool Open
        {
            get => Windows.Count > 0;
            set
            {
                // Turning a day on adds one default window only if it has none, so existing
                // windows are kept.
                if (value && Windows.Count == 0)
                {
                    Windows.Add(new Window());
                }
                if (!value)
                {
                    Windows.Clear();
                }
            }
        }

        public List<Window> Windows { get; } = new();
    }

    public sealed class Window
    {
        public TimeOnly Open { get; set; } = new TimeOnly(9, 0);

        public TimeOnly Close { get; set; } = new TimeOnly(17, 0);
    }
}
public static class ChannelUi
{
    /// <summary>
    /// A null or empty channel is treated as web chat, and any unknown key is shown as-is.
    /// </summary>
    public static string Label(string channel) => channel switch
    {
        "web" or "" or null => "Web chat",
        "api" => "API",
        "telegram" => "Telegram",
        "twilio_sms" => "SMS",
        "whatsapp" or "twilio_whatsapp" => "WhatsApp",
        "messenger" => "Messenger",
        "instagram" => "Instagram",
        "line" => "LINE",
        "email" => "Email",
        "twilio_voice" => "Phone",
        "deleted" => "Deleted inbox",
        _ => channel,
    };

    /// <summary>Chat-style accent per channel; unknown channels and web chat share the brand green.</summary>
    public static string Color(string channel) => channel switch
    {
        "telegram" => "#229ed9",
        "twilio_sms" => "#f22f46",
        "whatsapp" or "twilio_whatsapp" => "#25d366",
        "messenger" => "#0084ff",
        "instagram" => "#d62976",
        "line" => "#06c755",
        "email" => "#64748b",
        "api" => "#7c3aed",
        "twilio_voice" => "#0ea5e9",
        "deleted" => "#94a3b8",
        _ => "#72c02c",
    };

    /// <summary>Contact identity kind ("phone", "telegram", "api:invoice-bot") to its
    /// channel key, so the contact drawer's conversation switcher can reuse Label/Color.</summary>
    public static string IdentityChannel(string kind) =>
        kind == "phone" ? "twilio_sms" : kind.StartsWith("api:") ? "api" : kind;

    /// <summary>
    /// The "api:" prefix check runs only after the named kinds fail to match, and unmatched kinds
    /// return unchanged.
    /// </summary>
    public static string IdentityLabel(string kind) => kind switch
    {
        "phone" => "Phone (SMS / WhatsApp)",
        "telegram" => "Telegram user",
        "messenger" => "Messenger",
        "instagram" => "Instagram",
        "line" => "LINE user",
        "email" => "Email",
        _ when kind.StartsWith("api:") => "API id",
        _ => kind,
    };
}
public sealed class CommerceApi
{
    /// <summary>
    /// Every call goes through this shared IdentityApi instance.
    /// </summary>
    private readonly IdentityApi _api;

    public CommerceApi(IdentityApi api)
    {
        _api = api;
    }

    public Task<ShopTimelineInfo?> GetTimelineAsync(int contactId) =>
        _api.GetAsync<ShopTimelineInfo>($"/api/v1/contacts/{contactId}/events");

    /// <summary>
    /// The query is escaped so spaces and '&amp;' cannot break the query string. An empty query
    /// still sends "q=".
    /// </summary>
    public Task<ShopifyProductsInfo?> SearchShopifyProductsAsync(string query) =>
        _api.GetAsync<ShopifyProductsInfo>("/api/v1/integrations/shopify/products?q=" + Uri.EscapeDataString(query));

    public Task<CommerceTriggerList?> GetTriggersAsync() => _api.GetAsync<CommerceTriggerList>("/api/v1/commerce/triggers");

    public Task SaveTriggerAsync(CommerceTriggerInfo t)
    {
        // The body excludes TriggerId, which travels only in the URL.
        var body = new { t.Name, t.Enabled, t.Condition, t.CartValueAbove, t.Currency, t.DelaySeconds, t.OnExitIntent, t.ProductMatch,
            t.Message, t.SenderName, t.DiscountMode, t.StaticCode, t.Department, t.OncePerVisitor, t.MinHoursBetween };
        // A TriggerId of 0 marks an unsaved trigger and creates it with POST. Any other id updates
        // that trigger with PUT.
        return t.TriggerId == 0
            ? _api.SendAsync(HttpMethod.Post, "/api/v1/commerce/triggers", body)
            : _api.SendAsync(HttpMethod.Put, $"/api/v1/commerce/triggers/{t.TriggerId}", body);
    }

    public Task DeleteTriggerAsync(int id) => _api.SendAsync(HttpMethod.Delete, $"/api/v1/commerce/triggers/{id}");

    /// <summary>
    /// The codes text is sent unchanged in a single Codes field.
    /// </summary>
    public Task AddCodesAsync(int id, string codes) => _api.SendAsync(HttpMethod.Post, $"/api/v1/commerce/triggers/{id}/codes", new { Codes = codes });

    /// <summary>
    /// DELETE on the trigger's codes collection.
    /// </summary>
    public Task RemoveUnissuedCodesAsync(int id) => _api.SendAsync(HttpMethod.Delete, $"/api/v1/commerce/triggers/{id}/codes");
}
