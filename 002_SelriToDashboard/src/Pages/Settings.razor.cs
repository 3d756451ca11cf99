/*
 * Serves an admin settings page that loads string key/value settings from ApiClient into private
 * fields, binds those fields to form controls built by hand in BuildRenderTree, and writes them
 * back through three separate save paths. SaveSettings writes the general keys one request at a
 * time. SaveHours turns the weekly schedule, timezone and holiday list into a single JSON string
 * stored under one key. SaveWebAway sends only the away-reply flag and text to the business-hours
 * endpoint. Paired helpers convert stored JSON into editable row objects and back:
 * LoadCustomFields with SerializeCustomFields, and LoadHours with SaveHours. PlanService is
 * queried at startup so rendering can lock the branding switch.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Only authenticated users in the Admin role reach the component, and the Route attribute maps it
/// to the /settings path.
/// </summary>
[Authorize]
[Authorize(Roles = "Admin")]
[Route("/settings")]
public class Settings : ComponentBase
{
    /// <summary>
    /// Rendering calls IsIncluded("branding_removal") on this service to decide whether the
    /// "Powered by" switch is locked and which help text appears under it.
    /// </summary>
    [Inject] private PlanService Plan { get; set; } = default!;

    /// <summary>
    /// Every settings read and write goes through this client. General settings travel as string
    /// values under dotted string keys, and the business-hours and webhook-test calls have their
    /// own methods.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Feature toggles read from stored strings. Each of these turns on only when the stored value
    /// is exactly the lowercase "true", and each is saved back as lowercase "true" or "false", so a
    /// save followed by a reload keeps the same state.
    /// </summary>
    private bool _emailTranscripts;
    private bool _messageEvents;
    private bool _visitorTracking;
    private bool _typingPreview;
    private bool _digestEnabled;
    /// <summary>
    /// Not stored under a key of its own: OnInitializedAsync sets it when Sla.FirstResponseMinutes
    /// holds a positive integer, and SaveSettings writes an empty value when it is off.
    /// </summary>
    private bool _slaEnabled;

    private string _siteName = "";
    private string _supportEmail = "";
    /// <summary>
    /// Keeps 5 when the stored value is missing or not an integer. It is not clamped on load or
    /// save, so the input's 1–20 range is a browser hint only.
    /// </summary>
    private int _maxSessions = 5;
    /// <summary>
    /// Opposite polarity to the toggles above: the load test is "not equal to false", so a missing
    /// key or any value other than exact "false" leaves the alert on.
    /// </summary>
    private bool _offlineEmailAlert = true;
    /// <summary>
    /// Transcript email wording. All four values are trimmed before saving, so a box holding only
    /// spaces is stored as an empty string.
    /// </summary>
    private string _trSubject = "";
    private string _trHeading = "";
    private string _trQuestionLabel = "";
    private string _trFooter = "";
    private bool _soundEnabled = true;
    private bool _desktopNotif = true;
    /// <summary>
    /// Saved exactly as typed, with no trimming. The test-webhook call passes nothing from this
    /// form, so unsaved edits here do not reach that test.
    /// </summary>
    private string _webhookUrl = "";
    /// <summary>
    /// Bound to a password-type input and saved as typed, like the webhook URL.
    /// </summary>
    private string _signingSecret = "";
    /// <summary>
    /// Editable rows for the pre-chat form. LoadCustomFields replaces the list, AddCustomField
    /// appends up to 10 rows, the row's remove button deletes one, and SerializeCustomFields turns
    /// the list back into JSON.
    /// </summary>
    private List<CustomFieldRow> _customFields = new();
    /// <summary>
    /// Clamped to 15–600 seconds both on load and on save. Between those points the field can hold
    /// any value the number input accepts, and the save writes the clamped value.
    /// </summary>
    private int _visitorTrackingInterval = 45;
    /// <summary>
    /// Default target of 240 minutes, which stays in place whenever no positive stored value
    /// exists. It is saved only while _slaEnabled is true.
    /// </summary>
    private int _slaTargetMinutes = 240;
    /// <summary>
    /// Loaded without a range check but clamped to 0–23 on save. For example, 25 typed into the
    /// input is stored as 23 and a negative entry is stored as 0.
    /// </summary>
    private int _digestHourUtc = 8;
    private string _offlineMessage = "";
    /// <summary>
    /// The load compares against "false" ignoring case, so "False" or "FALSE" also turns it off,
    /// while a missing key leaves it on.
    /// </summary>
    private bool _showPoweredBy = true;
    /// <summary>
    /// Holiday dates as free text, one per line after loading. On save the text is split on
    /// newlines, commas, semicolons and spaces, and only exact yyyy-MM-dd entries survive.
    /// </summary>
    private string _holidays = "";
    private string _defaultAwayMessage = "";
    /// <summary>
    /// An empty value means the fixed minute offset applies. While it is non-empty the offset input
    /// is disabled, but the offset is still written to the JSON.
    /// </summary>
    private string _timezoneId = "";
    /// <summary>
    /// Seven rows in Sunday-to-Saturday order. Each Key doubles as the JSON property name that
    /// LoadHours reads and SaveHours writes. The array reference is readonly, but the rows are
    /// mutated in place by loading and by the bound inputs.
    /// </summary>
    private readonly DayRow[] _days =
    [
        new("Sunday", "sunday"), new("Monday", "monday"),
        new("Tuesday", "tuesday"), new("Wednesday", "wednesday"),
        new("Thursday", "thursday"), new("Friday", "friday"),
        new("Saturday", "saturday"),
    ];

    /// <summary>Named zones offered in the timezone picker; leaving it empty falls back to the fixed offset.</summary>
    private static readonly (string Id, string Name)[] _timezones =
    [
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
    ];

    /// <summary>
    /// Set by a failed load or save and shown as a red alert at the top of the page. Only
    /// SaveSettings clears it, so a load error stays visible until a later save attempt.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// Reentrancy guard for the test-webhook call. It also disables the button and swaps its label
    /// to "Sending..." while a test is running.
    /// </summary>
    private bool _testingWebhook;
    /// <summary>
    /// Text of the last test outcome. _webhookTestOk chooses green or red for it, and the span
    /// holding it renders only when the text is non-empty.
    /// </summary>
    private string? _webhookTestResult;
    private bool _webhookTestOk;
    /// <summary>
    /// Toggled by the signing-reference button. It only controls whether the static help block is
    /// rendered.
    /// </summary>
    private bool _showWebhookDocs;

    private static readonly string AppVersion =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// One weekday in the hours editor. Name is the label shown in the table and Key is the JSON
    /// property. Open starts false, and the 09:00–17:00 defaults stay in place whenever LoadHours
    /// finds no parsable time for that day.
    /// </summary>
    private class DayRow(string name, string key)
    {
        public string Name { get; } = name;
        public string Key { get; } = key;
        public bool Open { get; set; }
        public TimeOnly OpenTime { get; set; } = new(9, 0);
        public TimeOnly CloseTime { get; set; } = new(17, 0);
    }

    /// <summary>
    /// Editable form of one custom pre-chat field. Type is whatever the dropdown or stored JSON
    /// provides ("text", "email" or "select" from the UI), and OptionsText holds the dropdown
    /// choices as comma-separated text.
    /// </summary>
    private sealed class CustomFieldRow
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public string Type { get; set; } = "text";
        public bool Required { get; set; }
        public string OptionsText { get; set; } = "";
    }

    /// <summary>
    /// Drops rows with a blank Name, trims the name, and falls back to the name when the label is
    /// blank. Options are filled only for "select" rows, by splitting on commas, trimming each
    /// entry and dropping empty ones; every other type gets null. For example, Name " order ",
    /// blank label, Type "select" and OptionsText "A, ,B" yields name "order", label "order" and
    /// options ["A","B"]. The lowercase keys match what LoadCustomFields reads.
    /// </summary>
    private string SerializeCustomFields() =>
        System.Text.Json.JsonSerializer.Serialize(
            _customFields.Where(f => !string.IsNullOrWhiteSpace(f.Name)).Select(f => new Dictionary<string, object?>
            {
                ["name"] = f.Name.Trim(),
                ["label"] = string.IsNullOrWhiteSpace(f.Label) ? f.Name.Trim() : f.Label.Trim(),
                ["type"] = f.Type,
                ["required"] = f.Required,
                ["options"] = f.Type == "select"
                    ? f.OptionsText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList()
                    : null,
            }).ToList());

    /// <summary>
    /// Clears the list first, so blank input, a non-array root or malformed JSON all leave an empty
    /// editor. The whole document is parsed before the loop runs, so a parse error never leaves
    /// rows half-loaded.
    /// </summary>
    private void LoadCustomFields(string raw)
    {
        _customFields = [];
        if (string.IsNullOrWhiteSpace(raw)) return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Missing name or label become empty strings and a missing type becomes "text".
                // Required is set only for the JSON literal true, so a string "true" counts as not
                // required.
                var f = new CustomFieldRow
                {
                    Name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Label = el.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "",
                    Type = el.TryGetProperty("type", out var t) ? t.GetString() ?? "text" : "text",
                    Required = el.TryGetProperty("required", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.True,
                };
                // Joins options with ", " so the text splits cleanly again in
                // SerializeCustomFields. Null or empty entries are skipped, so ["A","","B"]
                // becomes "A, B".
                if (el.TryGetProperty("options", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.Array)
                    f.OptionsText = string.Join(", ", o.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrEmpty(x)));
                // Nameless rows are dropped here just as they are on save, so such rows never
                // survive a round trip.
                if (!string.IsNullOrWhiteSpace(f.Name)) _customFields.Add(f);
            }
        }
        catch (System.Text.Json.JsonException) { /* stored value is not valid JSON; show an empty editor */ }
    }

    /// <summary>
    /// Caps the list at 10 rows, the same limit that disables the Add field button during
    /// rendering. Removing a row frees a slot, and each new row starts as a text field that is not
    /// required.
    /// </summary>
    private void AddCustomField()
    {
        if (_customFields.Count < 10) _customFields.Add(new CustomFieldRow());
    }

    /// <summary>
    /// Loads everything the form shows. The plan is fetched first, then one settings call fills
    /// every general field. Each missing key falls back to the default passed to GetValueOrDefault.
    /// Any exception from the main block is turned into _errorMessage, and fields not yet assigned
    /// keep their initial values.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Runs before and outside the try, so a failure here is not turned into the error banner
        // below.
        await Plan.GetAsync(false);
        try
        {
            var settings = await Api.GetSettingsAsync();
            _siteName = settings.GetValueOrDefault("SiteName", "");
            _supportEmail = settings.GetValueOrDefault("SupportEmail", "");
            // A non-integer value leaves the default of 5 in place. No range check is applied, so
            // a stored 50 is shown as 50.
            if (int.TryParse(settings.GetValueOrDefault("MaxSessions", "5"), out var ms)) _maxSessions = ms;
            _emailTranscripts = settings.GetValueOrDefault("EmailTranscripts", "false") == "true";
            // Only the exact string "false" disables the alert, unlike the "== true" tests around
            // it.
            _offlineEmailAlert = settings.GetValueOrDefault("OfflineMessages.EmailAlert", "true") != "false";
            _trSubject = settings.GetValueOrDefault("EmailTranscripts.Subject", "");
            _trHeading = settings.GetValueOrDefault("EmailTranscripts.Heading", "");
            _trQuestionLabel = settings.GetValueOrDefault("EmailTranscripts.QuestionLabel", "");
            _trFooter = settings.GetValueOrDefault("EmailTranscripts.Footer", "");
            // Missing keys default to "true", but a stored value in any other casing, such as
            // "True", reads as off.
            _soundEnabled = settings.GetValueOrDefault("SoundEnabled", "true") == "true";
            _desktopNotif = settings.GetValueOrDefault("DesktopNotifications", "true") == "true";
            _webhookUrl = settings.GetValueOrDefault("WebhookUrl", "");
            _signingSecret = settings.GetValueOrDefault("Webhooks.SigningSecret", "");
            _messageEvents = settings.GetValueOrDefault("Webhooks.MessageEvents", "false") == "true";
            _digestEnabled = settings.GetValueOrDefault("MissedChatDigest.Enabled", "false") == "true";
            // An empty string produces an empty custom-field list without attempting to parse.
            LoadCustomFields(settings.GetValueOrDefault("Widget.CustomFields", ""));
            _visitorTracking = settings.GetValueOrDefault("VisitorTracking.Enabled", "false") == "true";
            _typingPreview = settings.GetValueOrDefault("Widget.TypingPreview", "false") == "true";
            // Clamps into the input's range: a stored 5 becomes 15 and 900 becomes 600. A
            // non-integer value keeps the default of 45.
            if (int.TryParse(settings.GetValueOrDefault("VisitorTracking.IntervalSeconds", "45"), out var ivl))
                _visitorTrackingInterval = Math.Clamp(ivl, 15, 600);
            // The empty default fails to parse, so a missing key leaves SLA off with the
            // 240-minute default. A stored "30" turns SLA on with a 30-minute target, while "0" or
            // a negative number leaves it off.
            if (int.TryParse(settings.GetValueOrDefault("Sla.FirstResponseMinutes", ""), out var slaMin) && slaMin > 0)
            {
                _slaEnabled = true;
                _slaTargetMinutes = slaMin;
            }
            // Taken as stored, even when outside 0–23; the clamp happens only in SaveSettings.
            if (int.TryParse(settings.GetValueOrDefault("MissedChatDigest.HourUtc", "8"), out var dh))
                _digestHourUtc = dh;
            _offlineMessage = settings.GetValueOrDefault("Widget.OfflineMessage", "");
            _showPoweredBy = !string.Equals(
                settings.GetValueOrDefault("Widget.ShowPoweredBy", "true"), "false", StringComparison.OrdinalIgnoreCase);

            // Also sets _hoursEnabled, _timezoneId, _tzOffsetMinutes, _holidays and every row in
            // _days from the one stored JSON string.
            LoadHours(settings.GetValueOrDefault("Widget.OperatingHours", ""));

            // Kept in its own try so a failing business-hours call leaves every general setting
            // loaded above in place. In that case the away reply stays off with an empty message
            // and an empty placeholder.
            try
            {
                var away = await Api.GetBusinessHoursAsync();
                _webAwayEnabled = away.Global.AwayEnabled;
                _webAwayMessage = away.Global.AwayMessage;
                // Shown only as the textarea placeholder, so leaving _webAwayMessage blank
                // displays this text without storing it.
                _defaultAwayMessage = away.DefaultAwayMessage;
            }
            catch
            {
                // older server without business hours: keep the away-reply defaults
            }
        }
        catch (Exception ex)
        {
            _errorMessage = $"Failed to load settings: {ex.Message}";
        }
    }

    /// <summary>
    /// Hours editor state. _hoursEnabled is true exactly when the stored JSON was non-blank and
    /// parsed, and SaveHours writes an empty string when it is false, which the next load reads as
    /// disabled.
    /// </summary>
    private bool _hoursEnabled;
    private bool _webAwayEnabled;
    private string _webAwayMessage = "";
    /// <summary>
    /// Status line and colour flag for the away-reply save, set by SaveWebAway and shown beside its
    /// button.
    /// </summary>
    private string? _awayStatus;
    private bool _awayOk;
    /// <summary>
    /// Minutes from UTC, used for the schedule when _timezoneId is empty. It is always written to
    /// the JSON and is the key LoadHours checks before reading the timezone id.
    /// </summary>
    private int _tzOffsetMinutes;
    /// <summary>
    /// Guards SaveHours against reentry, drives the "Saving..." label, and also disables the
    /// away-reply button while a save runs.
    /// </summary>
    private bool _savingHours;
    private string? _hoursStatus;
    private bool _hoursOk;

    /// <summary>
    /// Blank input means hours are not enforced. The timezone id is read only inside the offset
    /// branch, so an id without a numeric offset is ignored; SaveHours always writes the offset, so
    /// its own output reloads fully. A non-integer offset such as 5.5 makes GetInt32 throw, which
    /// the catch below handles. Non-blank holiday strings are joined one per line.
    /// </summary>
    private void LoadHours(string json)
    {
        _hoursEnabled = !string.IsNullOrWhiteSpace(json);
        if (!_hoursEnabled) return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("timezoneOffsetMinutes", out var tz) && tz.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                _tzOffsetMinutes = tz.GetInt32();
                if (root.TryGetProperty("timezoneId", out var tzid) && tzid.ValueKind == System.Text.Json.JsonValueKind.String)
                    _timezoneId = tzid.GetString() ?? "";
            }
            if (root.TryGetProperty("holidays", out var holidays) && holidays.ValueKind == System.Text.Json.JsonValueKind.Array)
                _holidays = string.Join("\n", holidays.EnumerateArray().Select(h => h.GetString()).Where(h => !string.IsNullOrWhiteSpace(h)));

            // Every day is first marked closed, so a day absent from the JSON or holding an empty
            // array stays closed. Only the first interval in a day's array is read, and any later
            // intervals are ignored.
            foreach (var d in _days)
            {
                d.Open = false;
                if (root.TryGetProperty(d.Key, out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array && arr.GetArrayLength() > 0)
                {
                    var el = arr[0];
                    // A day opens only when both open and close are present. A time that fails to
                    // parse keeps the row's current time, which is the 09:00 or 17:00 default on
                    // first load.
                    if (el.TryGetProperty("open", out var o) && el.TryGetProperty("close", out var c))
                    {
                        d.Open = true;
                        if (TimeOnly.TryParse(o.GetString(), out var od)) d.OpenTime = od;
                        if (TimeOnly.TryParse(c.GetString(), out var cd)) d.CloseTime = cd;
                    }
                }
            }
        }
        catch
        {
            _hoursEnabled = false; // invalid JSON: fail open
        }
    }

    /// <summary>
    /// Sends only the away flag and message; the two leading arguments are passed as null. The
    /// status is cleared first so an old result does not linger, and the result text and colour are
    /// set from the outcome. Re-rendering relies on the event callback finishing, because there is
    /// no StateHasChanged call here.
    /// </summary>
    private async Task SaveWebAway()
    {
        _awayStatus = null;
        try
        {
            await Api.SaveGlobalBusinessHoursAsync(null, null, _webAwayEnabled, _webAwayMessage ?? "");
            _awayOk = true;
            _awayStatus = "Saved.";
        }
        catch (Exception ex) { _awayOk = false; _awayStatus = ex.Message; }
    }

    /// <summary>
    /// Builds the operating-hours JSON by hand and stores it under one key. A disabled schedule is
    /// saved as an empty string. The guard flag is reset, and the view refreshed, in the finally
    /// block, so a failed request still re-enables the button.
    /// </summary>
    private async Task SaveHours()
    {
        if (_savingHours) return;
        _savingHours = true;
        _hoursStatus = null;
        try
        {
            string payload;
            if (!_hoursEnabled)
            {
                payload = "";
            }
            else
            {
                // The offset always comes first, so every later property starts with a comma. For
                // example, offset 60, id Europe/Paris and only Monday open from 09:00 to 17:00
                // gives
                // {"timezoneOffsetMinutes":60,"timezoneId":"Europe/Paris","monday":[{"open":"09:00","close":"17:00"}]}.
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"timezoneOffsetMinutes\":").Append(_tzOffsetMinutes);
                if (!string.IsNullOrEmpty(_timezoneId)) sb.Append(",\"timezoneId\":\"").Append(_timezoneId).Append('"');
                foreach (var d in _days)
                {
                    // Closed days are omitted rather than written as empty, and LoadHours reads an
                    // absent day as closed. Times are written as hours and minutes only, so any
                    // seconds are dropped.
                    if (!d.Open) continue;
                    sb.Append(",\"").Append(d.Key).Append("\":[{\"open\":\"")
                      .Append(d.OpenTime.ToString("HH:mm")).Append("\",\"close\":\"")
                      .Append(d.CloseTime.ToString("HH:mm")).Append("\"}]");
                }
                // Splits on line breaks, commas, semicolons and spaces, so several dates on one
                // line also work. Only entries matching yyyy-MM-dd exactly in the invariant
                // culture are kept, which rejects single-digit months and other formats. Distinct
                // removes repeated dates.
                var holidays = _holidays.Split(new[] { '\n', '\r', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(h => DateOnly.TryParseExact(h, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out _))
                    .Distinct()
                    .ToList();
                // The holidays property is written only when at least one valid date survives, so
                // clearing the box removes it from the JSON.
                if (holidays.Count > 0)
                {
                    sb.Append(",\"holidays\":[")
                      .Append(string.Join(",", holidays.Select(h => "\"" + h + "\"")))
                      .Append(']');
                }
                sb.Append('}');
                payload = sb.ToString();
            }
            // The same key LoadHours reads at startup, so an empty payload turns enforcement off
            // on the next load.
            await Api.SaveSettingAsync("Widget.OperatingHours", payload);
            _hoursOk = true;
            _hoursStatus = "Saved.";
        }
        catch (Exception ex) { _hoursOk = false; _hoursStatus = ex.Message; }
        finally { _savingHours = false; StateHasChanged(); }
    }

    /// <summary>
    /// Asks the server to send a test event. No form value is passed, so the test does not use any
    /// unsaved edits. The guard flag prevents overlapping calls, and the finally block clears it
    /// and re-renders so the button is usable again after either outcome.
    /// </summary>
    private async Task SendTestWebhookAsync()
    {
        if (_testingWebhook) return;
        _testingWebhook = true;
        _webhookTestResult = null;
        try
        {
            // Success chooses the colour and Message becomes the displayed text. A thrown
            // exception is shown instead with a "Failed: " prefix.
            var result = await Api.TestWebhookAsync();
            _webhookTestOk = result.Success;
            _webhookTestResult = result.Message;
        }
        catch (Exception ex)
        {
            _webhookTestOk = false;
            _webhookTestResult = "Failed: " + ex.Message;
        }
        finally
        {
            _testingWebhook = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Writes each general setting with its own awaited request, in the order listed. If one
    /// request throws, the keys before it are already stored and the ones after it are not written,
    /// and only the error banner reports it. Operating hours and the away reply are not included
    /// here; they save through their own buttons.
    /// </summary>
    private async Task SaveSettings()
    {
        _errorMessage = null;
        try
        {
            await Api.SaveSettingAsync("SiteName", _siteName);
            await Api.SaveSettingAsync("SupportEmail", _supportEmail);
            await Api.SaveSettingAsync("MaxSessions", _maxSessions.ToString());
            // Booleans are written as lowercase "true" or "false", which is the form the load
            // tests compare against.
            await Api.SaveSettingAsync("EmailTranscripts", _emailTranscripts.ToString().ToLower());
            await Api.SaveSettingAsync("OfflineMessages.EmailAlert", _offlineEmailAlert.ToString().ToLower());
            await Api.SaveSettingAsync("EmailTranscripts.Subject", _trSubject.Trim());
            await Api.SaveSettingAsync("EmailTranscripts.Heading", _trHeading.Trim());
            await Api.SaveSettingAsync("EmailTranscripts.QuestionLabel", _trQuestionLabel.Trim());
            await Api.SaveSettingAsync("EmailTranscripts.Footer", _trFooter.Trim());
            await Api.SaveSettingAsync("SoundEnabled", _soundEnabled.ToString().ToLower());
            await Api.SaveSettingAsync("DesktopNotifications", _desktopNotif.ToString().ToLower());
            await Api.SaveSettingAsync("WebhookUrl", _webhookUrl);
            await Api.SaveSettingAsync("Webhooks.SigningSecret", _signingSecret);
            await Api.SaveSettingAsync("Webhooks.MessageEvents", _messageEvents.ToString().ToLower());
            await Api.SaveSettingAsync("MissedChatDigest.Enabled", _digestEnabled.ToString().ToLower());
            // Uses the same trimming and dropping rules as SerializeCustomFields, so blank-named
            // rows disappear once the page is reloaded.
            await Api.SaveSettingAsync("Widget.CustomFields", SerializeCustomFields());
            await Api.SaveSettingAsync("VisitorTracking.Enabled", _visitorTracking.ToString().ToLower());
            await Api.SaveSettingAsync("Widget.TypingPreview", _typingPreview.ToString().ToLower());
            await Api.SaveSettingAsync("VisitorTracking.IntervalSeconds", Math.Clamp(_visitorTrackingInterval, 15, 600).ToString());
            // Writes an empty string when SLA is off or the target is not positive, which the load
            // reads as SLA disabled. For example, SLA on with a target of 0 is stored as empty.
            await Api.SaveSettingAsync("Sla.FirstResponseMinutes", _slaEnabled && _slaTargetMinutes > 0 ? _slaTargetMinutes.ToString() : "");
            await Api.SaveSettingAsync("MissedChatDigest.HourUtc", Math.Clamp(_digestHourUtc, 0, 23).ToString());
            await Api.SaveSettingAsync("Widget.OfflineMessage", _offlineMessage);
            await Api.SaveSettingAsync("Widget.ShowPoweredBy", _showPoweredBy.ToString().ToLower());
            // Shows the "Saved!" mark for two seconds. The explicit StateHasChanged calls are
            // needed to show and then hide it within a single handler.
            _saved = true;
            StateHasChanged();
            await Task.Delay(2000);
            _saved = false;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _errorMessage = $"Failed to save settings: {ex.Message}";
        }
    }

    /// <summary>
    /// True only during the two-second pause after a successful SaveSettings.
    /// </summary>
    private bool _saved;

    /// <summary>
    /// Builds the whole page from literal sequence numbers. The renderer diffs by these numbers, so
    /// new frames need unused numbers in increasing source order. Inside loops every iteration
    /// reuses the same numbers. Input bindings pair a formatted value attribute with an onchange
    /// binder and SetUpdatesAttributeName, so fields update when a change is committed, not on
    /// every keystroke.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Settings - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<div class=\"page-header\"><h1 class=\"h3\">Settings</h1></div>");

        // Shown only while _errorMessage is set, which covers both load and save failures.
        if (_errorMessage != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "alert alert-danger d-flex align-items-center gap-2 mb-3");
            builder.AddAttribute(6, "role", "alert");
            builder.AddMarkupContent(7, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"></line><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"></line></svg>\n");
            builder.OpenElement(8, "div");
            builder.AddContent(9, _errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Two-column layout: the wide column holds the general, hours and notification cards, and
        // the narrow column holds server info and quick links.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "row g-3");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "col-md-8");

        // General settings
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "card mb-3");
        builder.AddMarkupContent(16, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">General Settings</h2></div>");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "card-body");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "mb-3");
        builder.AddMarkupContent(21, "<label for=\"settings-site-name\" class=\"form-label\">Site Name</label>\n");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "id", "settings-site-name");
        builder.AddAttribute(24, "type", "text");
        builder.AddAttribute(25, "class", "form-control");
        builder.AddAttribute(26, "placeholder", "My Company Support");
        builder.AddAttribute(27, "value", BindConverter.FormatValue(_siteName));
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, v => _siteName = v, _siteName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(29, "<div class=\"form-text\">Displayed in the chat widget header and notifications.</div>");
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "mb-3");
        builder.AddMarkupContent(32, "<label for=\"settings-support-email\" class=\"form-label\">Support Email</label>\n");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "id", "settings-support-email");
        builder.AddAttribute(35, "type", "email");
        builder.AddAttribute(36, "class", "form-control");
        builder.AddAttribute(37, "placeholder", "support@company.com");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(_supportEmail));
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, v => _supportEmail = v, _supportEmail));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(40, "<div class=\"form-text\">Where offline messages and transcripts are sent.</div>");
        builder.CloseElement();

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "mb-3");
        builder.AddMarkupContent(43, "<label for=\"settings-max-concurrent-sessions-per\" class=\"form-label\">Max Concurrent Sessions (per agent)</label>\n");
        builder.OpenElement(44, "input");
        builder.AddAttribute(45, "id", "settings-max-concurrent-sessions-per");
        builder.AddAttribute(46, "type", "number");
        builder.AddAttribute(47, "class", "form-control");
        builder.AddAttribute(48, "min", "1");
        builder.AddAttribute(49, "max", "20");
        builder.AddAttribute(50, "style", "width: 120px;");
        // Number inputs bind through the invariant culture, so the value is formatted and parsed
        // the same way whatever the server culture.
        builder.AddAttribute(51, "value", BindConverter.FormatValue(_maxSessions, CultureInfo.InvariantCulture));
        builder.AddAttribute(52, "onchange", EventCallback.Factory.CreateBinder(this, v => _maxSessions = v, _maxSessions, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "mb-3");
        builder.AddMarkupContent(55, "<label for=\"settings-offline-message\" class=\"form-label\">Offline message</label>\n");
        builder.OpenElement(56, "textarea");
        builder.AddAttribute(57, "id", "settings-offline-message");
        builder.AddAttribute(58, "class", "form-control");
        builder.AddAttribute(59, "rows", "2");
        builder.AddAttribute(60, "placeholder", "We're currently offline. Leave us a message and we'll reply by email.");
        builder.AddAttribute(61, "value", BindConverter.FormatValue(_offlineMessage));
        builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, v => _offlineMessage = v, _offlineMessage));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(63, "<div class=\"form-text\">Shown above the \"leave a message\" form when no agents are online.</div>");
        builder.CloseElement();

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "mb-3 form-check form-switch");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "class", "form-check-input");
        builder.AddAttribute(68, "type", "checkbox");
        builder.AddAttribute(69, "id", "showPoweredBy");
        // Locks the switch only while it is on and the plan lacks branding_removal. If the stored
        // value is already off on such a plan, the switch stays usable so it can be turned back
        // on.
        builder.AddAttribute(70, "disabled", _showPoweredBy && !Plan.IsIncluded("branding_removal"));
        builder.AddAttribute(71, "checked", BindConverter.FormatValue(_showPoweredBy));
        builder.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, v => _showPoweredBy = v, _showPoweredBy));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n<label class=\"form-check-label\" for=\"showPoweredBy\">Show \"Powered by SelriTo\" in the chat widget</label>\n");
        builder.OpenComponent<PlanBadge>(74);
        builder.AddComponentParameter(75, "Feature", "branding_removal");
        builder.CloseComponent();
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "form-text");
        // The help text follows the same plan check: a short hint when branding removal is
        // included, and a notice with a link to the plan page when it is not.
        if (Plan.IsIncluded("branding_removal"))
        {
            builder.AddContent(78, "Turn it off to show only your own name.");
        }
        else
        {
            builder.AddContent(79, "Removing it is part of SelriTo Premium; on this edition the widget always shows it. ");
            builder.AddMarkupContent(80, "<a href=\"plan\">Plan &amp; Licence</a>");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(81, "<div class=\"mb-3\"><div class=\"form-text\">Auto-assigning incoming chats (Premium) is switched on and tuned on the <a href=\"automation?tab=assignment\">Automation</a> page.</div></div>");

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "mb-3 form-check form-switch");
        builder.OpenElement(84, "input");
        builder.AddAttribute(85, "class", "form-check-input");
        builder.AddAttribute(86, "type", "checkbox");
        builder.AddAttribute(87, "id", "emailTranscripts");
        builder.AddAttribute(88, "checked", BindConverter.FormatValue(_emailTranscripts));
        builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, v => _emailTranscripts = v, _emailTranscripts));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n<label class=\"form-check-label\" for=\"emailTranscripts\">Email chat transcripts to visitors</label>");
        builder.CloseElement();

        // The wording boxes render only while transcripts are on. Their values stay in the fields
        // and are still saved when the section is hidden.
        if (_emailTranscripts)
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "mb-3 ms-4");
            builder.AddMarkupContent(93, "<div class=\"form-text mb-2\">\n    Wording of the transcript email, for visitors who don't read English. Leave a box empty to keep the English default.\n</div>\n");
            builder.AddMarkupContent(94, "<label class=\"form-label\" for=\"trSubject\">Subject (<code>{date}</code> is the chat's start time)</label>\n");
            builder.OpenElement(95, "input");
            builder.AddAttribute(96, "class", "form-control mb-2");
            builder.AddAttribute(97, "id", "trSubject");
            builder.AddAttribute(98, "maxlength", "200");
            builder.AddAttribute(99, "placeholder", "Your chat transcript with our team ({date} UTC)");
            builder.AddAttribute(100, "value", BindConverter.FormatValue(_trSubject));
            builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, v => _trSubject = v, _trSubject));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n<label class=\"form-label\" for=\"trHeading\">Heading</label>\n");
            builder.OpenElement(103, "input");
            builder.AddAttribute(104, "class", "form-control mb-2");
            builder.AddAttribute(105, "id", "trHeading");
            builder.AddAttribute(106, "maxlength", "200");
            builder.AddAttribute(107, "placeholder", "Your chat transcript");
            builder.AddAttribute(108, "value", BindConverter.FormatValue(_trHeading));
            builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder(this, v => _trHeading = v, _trHeading));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(110, "\n<label class=\"form-label\" for=\"trQuestion\">Label before the visitor's first question</label>\n");
            builder.OpenElement(111, "input");
            builder.AddAttribute(112, "class", "form-control mb-2");
            builder.AddAttribute(113, "id", "trQuestion");
            builder.AddAttribute(114, "maxlength", "200");
            builder.AddAttribute(115, "placeholder", "Your initial question:");
            builder.AddAttribute(116, "value", BindConverter.FormatValue(_trQuestionLabel));
            builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, v => _trQuestionLabel = v, _trQuestionLabel));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(118, "\n<label class=\"form-label\" for=\"trFooter\">Footer</label>\n");
            builder.OpenElement(119, "input");
            builder.AddAttribute(120, "class", "form-control");
            builder.AddAttribute(121, "id", "trFooter");
            builder.AddAttribute(122, "maxlength", "500");
            builder.AddAttribute(123, "placeholder", "This is an automatic email. Reply to this address if you need to follow up.");
            builder.AddAttribute(124, "value", BindConverter.FormatValue(_trFooter));
            builder.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, v => _trFooter = v, _trFooter));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "mb-3 form-check form-switch");
        builder.OpenElement(128, "input");
        builder.AddAttribute(129, "class", "form-check-input");
        builder.AddAttribute(130, "type", "checkbox");
        builder.AddAttribute(131, "id", "offlineEmailAlert");
        builder.AddAttribute(132, "checked", BindConverter.FormatValue(_offlineEmailAlert));
        builder.AddAttribute(133, "onchange", EventCallback.Factory.CreateBinder(this, v => _offlineEmailAlert = v, _offlineEmailAlert));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n<label class=\"form-check-label\" for=\"offlineEmailAlert\">Email the support address as soon as a visitor leaves an offline message</label>\n");
        builder.AddMarkupContent(135, "<div class=\"form-text\">Sent to the Support Email above, using the SMTP settings. Webhooks receive an <code>OFFLINE_MESSAGE</code> event either way.</div>");
        builder.CloseElement();

        // Custom pre-chat fields
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "mb-3");
        builder.AddMarkupContent(138, "<label class=\"form-label\">Custom pre-chat fields</label>\n");
        builder.AddMarkupContent(139, "<div class=\"form-text mb-2\">\n    Extra questions on the pre-chat form &mdash; order numbers, account IDs, severity.\n    Answers are stored with the conversation and shown to the agent who takes it.\n</div>");
        // A hint appears in place of rows when the list is empty, and the Add field button below
        // still renders.
        if (_customFields.Count == 0)
        {
            builder.AddMarkupContent(140, "<p class=\"text-muted\" style=\"font-size: .85rem;\">No custom fields. The pre-chat form asks for name, email and a message.</p>");
        }
        // Each iteration captures its own row, so every binder and the remove button act on that
        // row. Sequence numbers repeat for each row.
        foreach (var field in _customFields)
        {
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "row g-2 align-items-start mb-2");

            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "col-sm-3");
            builder.OpenElement(145, "input");
            builder.AddAttribute(146, "class", "form-control form-control-sm");
            builder.AddAttribute(147, "placeholder", "name");
            builder.AddAttribute(148, "maxlength", "40");
            builder.AddAttribute(149, "value", BindConverter.FormatValue(field.Name));
            // The 40-character limit and the hint below are browser-side only; the serializer only
            // trims names and drops blank ones.
            builder.AddAttribute(150, "onchange", EventCallback.Factory.CreateBinder(this, v => field.Name = v, field.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(151, "\n<div class=\"form-text\" style=\"font-size: .72rem;\">letters, digits, _ or -</div>");
            builder.CloseElement();

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "col-sm-3");
            builder.OpenElement(154, "input");
            builder.AddAttribute(155, "class", "form-control form-control-sm");
            builder.AddAttribute(156, "placeholder", "Label shown to visitor");
            builder.AddAttribute(157, "maxlength", "60");
            builder.AddAttribute(158, "value", BindConverter.FormatValue(field.Label));
            builder.AddAttribute(159, "onchange", EventCallback.Factory.CreateBinder(this, v => field.Label = v, field.Label));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "col-sm-2");
            builder.OpenElement(162, "select");
            builder.AddAttribute(163, "class", "form-select form-select-sm");
            builder.AddAttribute(164, "value", BindConverter.FormatValue(field.Type));
            // Changing the type re-renders the row, which shows or hides the options box that
            // appears only for "select".
            builder.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, v => field.Type = v, field.Type));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(166, "option");
            builder.AddAttribute(167, "value", "text");
            builder.AddContent(168, "Text");
            builder.CloseElement();
            builder.OpenElement(169, "option");
            builder.AddAttribute(170, "value", "email");
            builder.AddContent(171, "Email");
            builder.CloseElement();
            builder.OpenElement(172, "option");
            builder.AddAttribute(173, "value", "select");
            builder.AddContent(174, "Dropdown");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "col-sm-3");
            // The options box exists only for dropdown rows. Text typed before switching to
            // another type stays in OptionsText but is not serialized.
            if (field.Type == "select")
            {
                builder.OpenElement(177, "input");
                builder.AddAttribute(178, "class", "form-control form-control-sm");
                builder.AddAttribute(179, "placeholder", "Option A, Option B");
                builder.AddAttribute(180, "value", BindConverter.FormatValue(field.OptionsText));
                builder.AddAttribute(181, "onchange", EventCallback.Factory.CreateBinder(this, v => field.OptionsText = v, field.OptionsText));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "col-sm-1 d-flex gap-1");
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "form-check");
            builder.AddAttribute(186, "title", "Required");
            builder.OpenElement(187, "input");
            builder.AddAttribute(188, "class", "form-check-input");
            builder.AddAttribute(189, "type", "checkbox");
            builder.AddAttribute(190, "checked", BindConverter.FormatValue(field.Required));
            builder.AddAttribute(191, "onchange", EventCallback.Factory.CreateBinder(this, v => field.Required = v, field.Required));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(192, "button");
            builder.AddAttribute(193, "class", "btn btn-sm btn-outline-danger");
            builder.AddAttribute(194, "type", "button");
            // Removes the row inside the event callback, after rendering has finished, so the list
            // is not modified while BuildRenderTree is enumerating it.
            builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _customFields.Remove(field); }));
            builder.AddAttribute(196, "title", "Remove");
            builder.AddContent(197, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.OpenElement(198, "button");
        builder.AddAttribute(199, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(200, "type", "button");
        builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCustomField));
        // Disabled at the same limit of 10 that AddCustomField enforces. The notice beside it
        // appears under the same condition.
        builder.AddAttribute(202, "disabled", _customFields.Count >= 10);
        builder.AddContent(203, "Add field");
        builder.CloseElement();
        if (_customFields.Count >= 10)
        {
            builder.AddMarkupContent(204, "<span class=\"text-muted ms-2\" style=\"font-size: .8rem;\">Maximum of 10 fields.</span>");
        }
        builder.CloseElement();

        // Visitor monitoring
        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "mb-2 form-check form-switch");
        builder.OpenElement(207, "input");
        builder.AddAttribute(208, "class", "form-check-input");
        builder.AddAttribute(209, "type", "checkbox");
        builder.AddAttribute(210, "id", "visitorTracking");
        builder.AddAttribute(211, "checked", BindConverter.FormatValue(_visitorTracking));
        builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, v => _visitorTracking = v, _visitorTracking));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(213, "\n<label class=\"form-check-label\" for=\"visitorTracking\">Visitor monitoring &mdash; show visitors browsing the site before they start a chat</label>\n");
        builder.AddMarkupContent(214, "<div class=\"form-text\">\n    Off by default. When on, the widget reports the page a visitor is viewing, where they\n    came from, their device and their visit count, so agents can see who is on the site in\n    Live Chat. Add <code>data-track-visitors=\"false\"</code> to an embed to exclude a page.\n</div>");
        builder.CloseElement();

        // The interval input renders only while monitoring is on. The stored interval is still
        // written by every save.
        if (_visitorTracking)
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "mb-3");
            builder.AddAttribute(217, "style", "margin-left: 2.5rem;");
            builder.AddMarkupContent(218, "<label for=\"settings-report-every-seconds\" class=\"form-label\" style=\"font-size: .85rem;\">Report every (seconds)</label>\n");
            builder.OpenElement(219, "input");
            builder.AddAttribute(220, "id", "settings-report-every-seconds");
            builder.AddAttribute(221, "type", "number");
            builder.AddAttribute(222, "class", "form-control form-control-sm");
            builder.AddAttribute(223, "min", "15");
            builder.AddAttribute(224, "max", "600");
            builder.AddAttribute(225, "style", "width: 120px;");
            builder.AddAttribute(226, "value", BindConverter.FormatValue(_visitorTrackingInterval, CultureInfo.InvariantCulture));
            builder.AddAttribute(227, "onchange", EventCallback.Factory.CreateBinder(this, v => _visitorTrackingInterval = v, _visitorTrackingInterval, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(228, "<div class=\"form-text\">\n    One request per browsing visitor per interval, so this scales with site traffic\n    rather than chat volume. 15&ndash;600 seconds; 45 is a good default.\n</div>");
            builder.CloseElement();
        }

        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "mb-2 form-check form-switch");
        builder.OpenElement(231, "input");
        builder.AddAttribute(232, "class", "form-check-input");
        builder.AddAttribute(233, "type", "checkbox");
        builder.AddAttribute(234, "id", "typingPreview");
        builder.AddAttribute(235, "checked", BindConverter.FormatValue(_typingPreview));
        builder.AddAttribute(236, "onchange", EventCallback.Factory.CreateBinder(this, v => _typingPreview = v, _typingPreview));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(237, "\n<label class=\"form-check-label\" for=\"typingPreview\">Typing preview &mdash; agents see what the visitor is typing before it is sent</label>\n");
        builder.AddMarkupContent(238, "<div class=\"form-text\">\n    Off by default. When on, the widget shows visitors &ldquo;Agents can see your message as you\n    type&rdquo; next to the message box and sends the draft (plain text, at most 500 characters,\n    a few times a second) to the agents in that chat only. Drafts appear in Live Chat and are\n    never stored or logged.\n</div>");
        builder.CloseElement();

        // Runs SaveSettings. None of the hours fields or the away reply are affected by this
        // button.
        builder.OpenElement(239, "button");
        builder.AddAttribute(240, "class", "btn btn-primary");
        builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
        builder.AddMarkupContent(242, "\n    Save Settings\n");
        builder.CloseElement();
        // The tick mark appears only during the two seconds SaveSettings keeps _saved true.
        if (_saved)
        {
            builder.AddMarkupContent(243, "<span class=\"text-success ms-2\" style=\"font-size: .875rem;\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -2px;\"><polyline points=\"20 6 9 17 4 12\"></polyline></svg>\n    Saved!\n</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Operating hours
        builder.OpenElement(244, "div");
        builder.AddAttribute(245, "class", "card mb-3");
        builder.AddAttribute(246, "id", "operating-hours");
        builder.OpenElement(247, "div");
        builder.AddAttribute(248, "class", "card-header d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(249, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Operating hours</h2>\n");
        builder.OpenElement(250, "div");
        builder.AddAttribute(251, "class", "form-check form-switch mb-0");
        builder.OpenElement(252, "input");
        builder.AddAttribute(253, "class", "form-check-input");
        builder.AddAttribute(254, "type", "checkbox");
        builder.AddAttribute(255, "id", "hoursEnabled");
        builder.AddAttribute(256, "checked", BindConverter.FormatValue(_hoursEnabled));
        builder.AddAttribute(257, "onchange", EventCallback.Factory.CreateBinder(this, v => _hoursEnabled = v, _hoursEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(258, "\n<label class=\"form-check-label\" for=\"hoursEnabled\" style=\"font-size: .85rem;\">Enforce schedule</label>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "card-body");
        if (!_hoursEnabled)
        {
            builder.AddMarkupContent(261, "<p class=\"text-muted mb-0\" style=\"font-size: .875rem;\">\n    The widget shows online whenever an agent is available, 24/7. Turn on\n    \"Enforce schedule\" to restrict online status to the hours below.\n</p>");
        }
        else
        {
            builder.OpenElement(262, "div");
            builder.AddAttribute(263, "class", "mb-3");
            builder.AddAttribute(264, "style", "max-width: 320px;");
            builder.AddMarkupContent(265, "<label for=\"settings-timezone\" class=\"form-label\">Timezone</label>\n");
            // The first option stands for no named zone, followed by the entries of _timezones in
            // their listed order.
            builder.OpenElement(266, "select");
            builder.AddAttribute(267, "id", "settings-timezone");
            builder.AddAttribute(268, "class", "form-select");
            builder.AddAttribute(269, "value", BindConverter.FormatValue(_timezoneId));
            builder.AddAttribute(270, "onchange", EventCallback.Factory.CreateBinder(this, v => _timezoneId = v, _timezoneId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(271, "option");
            builder.AddAttribute(272, "value");
            builder.AddContent(273, "Use fixed offset below");
            builder.CloseElement();
            foreach (var (id, name) in _timezones)
            {
                builder.OpenElement(274, "option");
                builder.AddAttribute(275, "value", id);
                builder.AddContent(276, name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(277, "<div class=\"form-text\">Pick your city's timezone so opening hours follow daylight saving automatically.</div>");
            builder.CloseElement();

            builder.OpenElement(278, "div");
            builder.AddAttribute(279, "class", "mb-3");
            builder.AddAttribute(280, "style", "max-width: 260px;");
            builder.AddMarkupContent(281, "<label for=\"settings-fixed-offset-from-utc\" class=\"form-label\">Fixed offset from UTC (minutes)</label>\n");
            builder.OpenElement(282, "input");
            builder.AddAttribute(283, "id", "settings-fixed-offset-from-utc");
            builder.AddAttribute(284, "type", "number");
            builder.AddAttribute(285, "class", "form-control");
            builder.AddAttribute(286, "step", "15");
            // Disabled whenever a named zone is chosen. Its value is still saved and is what
            // LoadHours checks before reading the zone id.
            builder.AddAttribute(287, "disabled", !string.IsNullOrEmpty(_timezoneId));
            builder.AddAttribute(288, "value", BindConverter.FormatValue(_tzOffsetMinutes, CultureInfo.InvariantCulture));
            builder.AddAttribute(289, "onchange", EventCallback.Factory.CreateBinder(this, v => _tzOffsetMinutes = v, _tzOffsetMinutes, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(290, "<div class=\"form-text\">Only used when no timezone is selected above. Does not adjust for daylight saving.</div>");
            builder.CloseElement();

            builder.OpenElement(291, "table");
            builder.AddAttribute(292, "class", "table table-sm align-middle");
            builder.AddAttribute(293, "style", "font-size: .875rem;");
            builder.AddMarkupContent(294, "<thead><tr><th style=\"width:120px;\">Day</th><th style=\"width:90px;\">Open</th><th>Open time</th><th>Close time</th></tr></thead>\n");
            builder.OpenElement(295, "tbody");
            // One row per weekday. The time inputs are disabled while a day is closed, but their
            // values are kept and reappear when the day is reopened.
            foreach (var d in _days)
            {
                builder.OpenElement(296, "tr");
                builder.OpenElement(297, "td");
                builder.AddContent(298, d.Name);
                builder.CloseElement();
                builder.OpenElement(299, "td");
                builder.OpenElement(300, "input");
                builder.AddAttribute(301, "type", "checkbox");
                builder.AddAttribute(302, "class", "form-check-input");
                builder.AddAttribute(303, "checked", BindConverter.FormatValue(d.Open));
                builder.AddAttribute(304, "onchange", EventCallback.Factory.CreateBinder(this, v => d.Open = v, d.Open));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(305, "td");
                builder.OpenElement(306, "input");
                builder.AddAttribute(307, "type", "time");
                builder.AddAttribute(308, "class", "form-control form-control-sm");
                builder.AddAttribute(309, "style", "width:130px;");
                builder.AddAttribute(310, "disabled", !d.Open);
                // The time inputs use hours, minutes and seconds in the invariant culture, while
                // SaveHours stores only hours and minutes.
                builder.AddAttribute(311, "value", BindConverter.FormatValue(d.OpenTime, "HH:mm:ss", CultureInfo.InvariantCulture));
                builder.AddAttribute(312, "onchange", EventCallback.Factory.CreateBinder(this, v => d.OpenTime = v, d.OpenTime, "HH:mm:ss", CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(313, "td");
                builder.OpenElement(314, "input");
                builder.AddAttribute(315, "type", "time");
                builder.AddAttribute(316, "class", "form-control form-control-sm");
                builder.AddAttribute(317, "style", "width:130px;");
                builder.AddAttribute(318, "disabled", !d.Open);
                builder.AddAttribute(319, "value", BindConverter.FormatValue(d.CloseTime, "HH:mm:ss", CultureInfo.InvariantCulture));
                builder.AddAttribute(320, "onchange", EventCallback.Factory.CreateBinder(this, v => d.CloseTime = v, d.CloseTime, "HH:mm:ss", CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(321, "div");
            builder.AddAttribute(322, "class", "mb-3");
            builder.AddAttribute(323, "style", "max-width: 320px;");
            builder.AddMarkupContent(324, "<label class=\"form-label\" for=\"hoursHolidays\">Holidays (closed all day)</label>\n");
            builder.OpenElement(325, "textarea");
            builder.AddAttribute(326, "id", "hoursHolidays");
            builder.AddAttribute(327, "class", "form-control form-control-sm");
            builder.AddAttribute(328, "rows", "3");
            builder.AddAttribute(329, "placeholder", "2026-12-25&#10;2026-12-26");
            builder.AddAttribute(330, "value", BindConverter.FormatValue(_holidays));
            builder.AddAttribute(331, "onchange", EventCallback.Factory.CreateBinder(this, v => _holidays = v, _holidays));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(332, "<div class=\"form-text\">One date per line, YYYY-MM-DD, in the time zone above.</div>");
            builder.CloseElement();
        }
        // Shown whether or not the schedule is enforced, directly above the Save hours button.
        builder.AddMarkupContent(333, "<p class=\"text-muted mb-2\" style=\"font-size: .8rem;\">\n    These are the default business hours: web chat, and every inbox that does not have its own (Inboxes page, Hours).\n</p>\n");
        builder.OpenElement(334, "button");
        builder.AddAttribute(335, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(336, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveHours));
        builder.AddAttribute(337, "disabled", _savingHours);
        builder.AddContent(338, _savingHours ? "Saving..." : "Save hours");
        builder.CloseElement();
        // The status line renders only after a save attempt. Its colour comes from _hoursOk, and
        // it is cleared when the next save starts.
        if (!string.IsNullOrEmpty(_hoursStatus))
        {
            builder.OpenElement(339, "span");
            builder.AddAttribute(340, "class", (_hoursOk ? "text-success" : "text-danger") + " ms-2");
            builder.AddAttribute(341, "style", "font-size: .85rem;");
            builder.AddContent(342, _hoursStatus);
            builder.CloseElement();
        }
        builder.AddMarkupContent(343, "<hr>\n");

        // Away reply for web chats
        builder.OpenElement(344, "div");
        builder.AddAttribute(345, "data-section", "web-away-reply");
        builder.OpenElement(346, "div");
        builder.AddAttribute(347, "class", "form-check form-switch");
        builder.OpenElement(348, "input");
        builder.AddAttribute(349, "class", "form-check-input");
        builder.AddAttribute(350, "type", "checkbox");
        builder.AddAttribute(351, "id", "webAwayEnabled");
        builder.AddAttribute(352, "checked", BindConverter.FormatValue(_webAwayEnabled));
        builder.AddAttribute(353, "onchange", EventCallback.Factory.CreateBinder(this, v => _webAwayEnabled = v, _webAwayEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(354, "\n<label class=\"form-check-label\" for=\"webAwayEnabled\">Away reply for web chats that run past closing</label>");
        builder.CloseElement();
        builder.OpenElement(355, "textarea");
        builder.AddAttribute(356, "class", "form-control form-control-sm mt-1");
        builder.AddAttribute(357, "style", "max-width: 640px;");
        builder.AddAttribute(358, "rows", "2");
        builder.AddAttribute(359, "maxlength", "1000");
        builder.AddAttribute(360, "id", "webAwayMessage");
        builder.AddAttribute(361, "aria-label", "Away reply message");
        builder.AddAttribute(362, "placeholder", _defaultAwayMessage);
        builder.AddAttribute(363, "disabled", !_webAwayEnabled);
        builder.AddAttribute(364, "value", BindConverter.FormatValue(_webAwayMessage));
        builder.AddAttribute(365, "onchange", EventCallback.Factory.CreateBinder(this, v => _webAwayMessage = v, _webAwayMessage));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(366, "<div class=\"form-text\" style=\"max-width: 640px;\">\n    Sent once per chat per closed period when a visitor writes while you are closed. Blank uses the text shown; {name} becomes\n    the visitor's name. An automation rule that already replied in that period takes precedence.\n</div>\n");
        builder.OpenElement(367, "button");
        builder.AddAttribute(368, "class", "btn btn-outline-primary btn-sm mt-1");
        builder.AddAttribute(369, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveWebAway));
        // Disabled while an hours save is in flight because it shares the _savingHours flag.
        builder.AddAttribute(370, "disabled", _savingHours);
        builder.AddContent(371, "Save away reply");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(_awayStatus))
        {
            builder.OpenElement(372, "span");
            builder.AddAttribute(373, "class", (_awayOk ? "text-success" : "text-danger") + " ms-2");
            builder.AddAttribute(374, "style", "font-size: .85rem;");
            builder.AddContent(375, _awayStatus);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Notifications
        builder.OpenElement(376, "div");
        builder.AddAttribute(377, "class", "card");
        builder.AddMarkupContent(378, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Notifications</h2></div>");
        builder.OpenElement(379, "div");
        builder.AddAttribute(380, "class", "card-body");

        builder.OpenElement(381, "div");
        builder.AddAttribute(382, "class", "mb-3 form-check form-switch");
        builder.OpenElement(383, "input");
        builder.AddAttribute(384, "class", "form-check-input");
        builder.AddAttribute(385, "type", "checkbox");
        builder.AddAttribute(386, "id", "soundNotif");
        builder.AddAttribute(387, "checked", BindConverter.FormatValue(_soundEnabled));
        builder.AddAttribute(388, "onchange", EventCallback.Factory.CreateBinder(this, v => _soundEnabled = v, _soundEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(389, "\n<label class=\"form-check-label\" for=\"soundNotif\">Play sound on new chat request</label>");
        builder.CloseElement();

        builder.OpenElement(390, "div");
        builder.AddAttribute(391, "class", "mb-3 form-check form-switch");
        builder.OpenElement(392, "input");
        builder.AddAttribute(393, "class", "form-check-input");
        builder.AddAttribute(394, "type", "checkbox");
        builder.AddAttribute(395, "id", "desktopNotif");
        builder.AddAttribute(396, "checked", BindConverter.FormatValue(_desktopNotif));
        builder.AddAttribute(397, "onchange", EventCallback.Factory.CreateBinder(this, v => _desktopNotif = v, _desktopNotif));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(398, "\n<label class=\"form-check-label\" for=\"desktopNotif\">Show desktop notifications</label>");
        builder.CloseElement();

        builder.OpenElement(399, "div");
        builder.AddAttribute(400, "class", "mb-3 form-check form-switch");
        builder.OpenElement(401, "input");
        builder.AddAttribute(402, "class", "form-check-input");
        builder.AddAttribute(403, "type", "checkbox");
        builder.AddAttribute(404, "id", "digestEnabled");
        builder.AddAttribute(405, "checked", BindConverter.FormatValue(_digestEnabled));
        builder.AddAttribute(406, "onchange", EventCallback.Factory.CreateBinder(this, v => _digestEnabled = v, _digestEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(407, "\n<label class=\"form-check-label\" for=\"digestEnabled\">Email a daily missed-chat digest to the support address</label>");
        builder.CloseElement();

        // The send-hour input renders only while the digest is on. Its 0–23 range matches the
        // clamp applied in SaveSettings.
        if (_digestEnabled)
        {
            builder.OpenElement(408, "div");
            builder.AddAttribute(409, "class", "mb-3");
            builder.AddAttribute(410, "style", "max-width: 220px;");
            builder.AddMarkupContent(411, "<label for=\"settings-digest-send-hour-utc\" class=\"form-label\">Digest send hour (UTC)</label>\n");
            builder.OpenElement(412, "input");
            builder.AddAttribute(413, "id", "settings-digest-send-hour-utc");
            builder.AddAttribute(414, "type", "number");
            builder.AddAttribute(415, "class", "form-control");
            builder.AddAttribute(416, "min", "0");
            builder.AddAttribute(417, "max", "23");
            builder.AddAttribute(418, "value", BindConverter.FormatValue(_digestHourUtc, CultureInfo.InvariantCulture));
            builder.AddAttribute(419, "onchange", EventCallback.Factory.CreateBinder(this, v => _digestHourUtc = v, _digestHourUtc, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(420, "<div class=\"form-text\">0-23. Requires SMTP + a support email configured above.</div>");
            builder.CloseElement();
        }

        builder.OpenElement(421, "div");
        builder.AddAttribute(422, "class", "mb-3 form-check form-switch");
        builder.OpenElement(423, "input");
        builder.AddAttribute(424, "class", "form-check-input");
        builder.AddAttribute(425, "type", "checkbox");
        builder.AddAttribute(426, "id", "slaEnabled");
        builder.AddAttribute(427, "checked", BindConverter.FormatValue(_slaEnabled));
        builder.AddAttribute(428, "onchange", EventCallback.Factory.CreateBinder(this, v => _slaEnabled = v, _slaEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(429, "\n<label class=\"form-check-label\" for=\"slaEnabled\">Track a first-response SLA</label>\n");
        builder.AddMarkupContent(430, "<div class=\"form-text\">Shows met / at-risk / breached conversations and an attainment rate on the dashboard home. Uses the widget operating hours when set, so out-of-hours time never counts against the target.</div>");
        builder.CloseElement();

        // The target input renders only while SLA tracking is on. Its min and max are browser
        // hints; the save itself only checks that the value is positive.
        if (_slaEnabled)
        {
            builder.OpenElement(431, "div");
            builder.AddAttribute(432, "class", "mb-3");
            builder.AddAttribute(433, "style", "max-width: 220px;");
            builder.AddMarkupContent(434, "<label for=\"settings-first-response-target-minutes\" class=\"form-label\">First-response target (minutes)</label>\n");
            builder.OpenElement(435, "input");
            builder.AddAttribute(436, "id", "settings-first-response-target-minutes");
            builder.AddAttribute(437, "type", "number");
            builder.AddAttribute(438, "class", "form-control");
            builder.AddAttribute(439, "min", "1");
            builder.AddAttribute(440, "max", "43200");
            builder.AddAttribute(441, "value", BindConverter.FormatValue(_slaTargetMinutes, CultureInfo.InvariantCulture));
            builder.AddAttribute(442, "onchange", EventCallback.Factory.CreateBinder(this, v => _slaTargetMinutes = v, _slaTargetMinutes, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(443, "<div class=\"form-text\">Business-hours minutes allowed for the first agent reply.</div>");
            builder.CloseElement();
        }

        builder.OpenElement(444, "div");
        builder.AddAttribute(445, "class", "mb-3");
        builder.AddMarkupContent(446, "<label for=\"settings-webhook-url-optional\" class=\"form-label\">Webhook URL (optional)</label>\n");
        builder.OpenElement(447, "input");
        builder.AddAttribute(448, "id", "settings-webhook-url-optional");
        builder.AddAttribute(449, "type", "url");
        builder.AddAttribute(450, "class", "form-control");
        builder.AddAttribute(451, "placeholder", "https://hooks.slack.com/...");
        builder.AddAttribute(452, "value", BindConverter.FormatValue(_webhookUrl));
        builder.AddAttribute(453, "onchange", EventCallback.Factory.CreateBinder(this, v => _webhookUrl = v, _webhookUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(454, "<div class=\"form-text\">Receive a POST request when new chats come in. Supports Slack, Teams, Discord formats.</div>");
        builder.CloseElement();

        builder.OpenElement(455, "div");
        builder.AddAttribute(456, "class", "mb-3 form-check form-switch");
        builder.OpenElement(457, "input");
        builder.AddAttribute(458, "class", "form-check-input");
        builder.AddAttribute(459, "type", "checkbox");
        builder.AddAttribute(460, "id", "messageEvents");
        builder.AddAttribute(461, "checked", BindConverter.FormatValue(_messageEvents));
        builder.AddAttribute(462, "onchange", EventCallback.Factory.CreateBinder(this, v => _messageEvents = v, _messageEvents));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(463, "\n<label class=\"form-check-label\" for=\"messageEvents\">Send a webhook for every chat message</label>\n");
        builder.AddMarkupContent(464, "<div class=\"form-text\">Off by default. When on, each visitor/agent message fires a <code>CONVERSATION_MESSAGE</code> event. High volume.</div>");
        builder.CloseElement();

        // Rendered as a password field with autocomplete set to new-password, which asks the
        // browser not to fill in a stored password.
        builder.OpenElement(465, "div");
        builder.AddAttribute(466, "class", "mb-3");
        builder.AddMarkupContent(467, "<label for=\"settings-webhook-signing-secret-optional\" class=\"form-label\">Webhook signing secret (optional)</label>\n");
        builder.OpenElement(468, "input");
        builder.AddAttribute(469, "id", "settings-webhook-signing-secret-optional");
        builder.AddAttribute(470, "type", "password");
        builder.AddAttribute(471, "class", "form-control");
        builder.AddAttribute(472, "placeholder", "paste a secret to enable HMAC signatures");
        builder.AddAttribute(473, "autocomplete", "new-password");
        builder.AddAttribute(474, "value", BindConverter.FormatValue(_signingSecret));
        builder.AddAttribute(475, "onchange", EventCallback.Factory.CreateBinder(this, v => _signingSecret = v, _signingSecret));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(476, "<div class=\"form-text\">\n"
            + "    When set, every outgoing webhook gets an <code>X-SelriTo-Signature: sha256=&lt;hex&gt;</code> header\n"
            + "    computed as <code>HMAC_SHA256(secret, timestamp + \".\" + body)</code>. Stored masked once saved.\n"
            + "    The same value is also sent as <code>X-SydeLio-Signature</code>, the name used before the product was renamed, so existing receivers keep working.\n"
            + "</div>");
        builder.CloseElement();

        builder.OpenElement(477, "div");
        builder.AddAttribute(478, "class", "mb-3");
        builder.OpenElement(479, "button");
        builder.AddAttribute(480, "class", "btn btn-outline-secondary btn-sm");
        // Disabled while a test is running. The label switches to "Sending..." for the same
        // period.
        builder.AddAttribute(481, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendTestWebhookAsync));
        builder.AddAttribute(482, "disabled", _testingWebhook);
        builder.AddMarkupContent(483, "<svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -1px; margin-right: 4px;\"><polyline points=\"22 12 16 12 14 15 10 15 8 12 2 12\"></polyline><path d=\"M5.45 5.11L2 12v6a2 2 0 0 0 2 2h16a2 2 0 0 0 2-2v-6l-3.45-6.89A2 2 0 0 0 16.76 4H7.24a2 2 0 0 0-1.79 1.11z\"></path></svg>\n");
        builder.AddContent(484, _testingWebhook ? "Sending..." : "Send test event");
        builder.CloseElement();
        builder.AddMarkupContent(485, "\n");
        builder.OpenElement(486, "button");
        builder.AddAttribute(487, "class", "btn btn-link btn-sm");
        // Flips the signing-reference panel; the label shows Hide or Show accordingly.
        builder.AddAttribute(488, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showWebhookDocs = !_showWebhookDocs; }));
        builder.AddContent(489, _showWebhookDocs ? "Hide" : "Show");
        builder.AddMarkupContent(490, " signing reference\n");
        builder.CloseElement();
        // The result span appears only after a test has produced a message, coloured by
        // _webhookTestOk.
        if (!string.IsNullOrEmpty(_webhookTestResult))
        {
            builder.OpenElement(491, "span");
            builder.AddAttribute(492, "class", (_webhookTestOk ? "text-success" : "text-danger") + " ms-2");
            builder.AddAttribute(493, "style", "font-size: .85rem;");
            builder.AddContent(494, _webhookTestResult);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Static help markup describing the webhook headers and example receivers. It has no
        // bindings and renders only while toggled open.
        if (_showWebhookDocs)
        {
            builder.AddMarkupContent(495,
                "<div class=\"alert alert-light border\" style=\"font-size: .85rem;\"><h3 class=\"h6 mb-2\">HMAC signing reference</h3>\n"
                + "<p class=\"mb-2\">\n    When a signing secret is configured, every outbound webhook gets these headers:\n</p>\n"
                + "<ul class=\"small mb-2\"><li><code>X-Chat-Event</code>: the event name, e.g. <code>CONVERSATION_START</code></li>\n"
                + "<li><code>X-Chat-Timestamp</code>: unix-seconds string</li>\n"
                + "<li><code>X-SelriTo-Signature</code>: <code>sha256=&lt;hex&gt;</code> over <code>&lt;timestamp&gt;.&lt;raw-body&gt;</code></li></ul>\n"
                + "<p class=\"mb-1\"><strong>Node.js receiver:</strong></p>\n"
                + "<pre style=\"font-size: .75rem; background: #f4f7fb; padding: 8px; border-radius: 4px; overflow-x: auto;\">const crypto = require('crypto');\n"
                + "function verify(req, secret) {\n"
                + "  const ts = req.headers['x-chat-timestamp'];\n"
                + "  const sig = req.headers['x-selrito-signature']; // \"sha256=&lt;hex&gt;\"\n"
                + "  const expected = 'sha256=' + crypto\n"
                + "    .createHmac('sha256', secret)\n"
                + "    .update(`${ts}.${req.rawBody}`)\n"
                + "    .digest('hex');\n"
                + "  return crypto.timingSafeEqual(Buffer.from(sig), Buffer.from(expected));\n"
                + "}</pre>\n"
                + "<p class=\"mb-1 mt-2\"><strong>Python receiver:</strong></p>\n"
                + "<pre style=\"font-size: .75rem; background: #f4f7fb; padding: 8px; border-radius: 4px; overflow-x: auto;\">import hmac, hashlib\n"
                + "def verify(headers, raw_body, secret):\n"
                + "    ts = headers['X-Chat-Timestamp']\n"
                + "    sig = headers['X-SelriTo-Signature']  # \"sha256=&lt;hex&gt;\"\n"
                + "    expected = 'sha256=' + hmac.new(\n"
                + "        secret.encode(), f\"{ts}.{raw_body}\".encode(), hashlib.sha256\n"
                + "    ).hexdigest()\n"
                + "    return hmac.compare_digest(sig, expected)</pre>\n"
                + "<p class=\"mb-1 mt-2\"><strong>curl test against your own receiver:</strong></p>\n"
                + "<pre style=\"font-size: .75rem; background: #f4f7fb; padding: 8px; border-radius: 4px; overflow-x: auto;\">curl -X POST https://your-receiver.example.com/hook \\\n"
                + "  -H \"X-Chat-Event: CONVERSATION_START\" \\\n"
                + "  -H \"X-Chat-Timestamp: $(date +%s)\" \\\n"
                + "  -H \"X-SelriTo-Signature: sha256=&lt;computed_hex&gt;\" \\\n"
                + "  -H \"Content-Type: application/json\" \\\n"
                + "  -d '{\"EventType\":\"CONVERSATION_START\",\"Data\":{}}'</pre>\n"
                + "<p class=\"text-muted mb-0 mt-2\" style=\"font-size: .75rem;\">\n"
                + "    For Slack / Teams / Discord URLs, SelriTo automatically rewrites the\n"
                + "    body to the chat-tool format. Custom receivers get the structured\n"
                + "    <code>{ EventType, Data }</code> envelope.\n"
                + "</p></div>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Side column
        builder.OpenElement(496, "div");
        builder.AddAttribute(497, "class", "col-md-4");
        builder.OpenElement(498, "div");
        builder.AddAttribute(499, "class", "card mb-3");
        builder.AddMarkupContent(500, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Server Info</h2></div>");
        builder.OpenElement(501, "div");
        builder.AddAttribute(502, "class", "card-body");
        builder.AddAttribute(503, "style", "font-size: .875rem;");
        builder.OpenElement(504, "div");
        builder.AddAttribute(505, "class", "d-flex justify-content-between py-2 border-bottom");
        builder.AddMarkupContent(506, "<span class=\"text-muted\">Version</span>\n");
        builder.OpenElement(507, "span");
        builder.AddAttribute(508, "class", "fw-600");
        builder.AddContent(509, AppVersion);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(510, "<div class=\"d-flex justify-content-between py-2 border-bottom\"><span class=\"text-muted\">Runtime</span>\n<span class=\"fw-600\">.NET 8</span></div>\n"
            + "<div class=\"d-flex justify-content-between py-2 border-bottom\"><span class=\"text-muted\">Database</span>\n<span class=\"fw-600\">SQL Server</span></div>\n"
            + "<div class=\"d-flex justify-content-between py-2\"><span class=\"text-muted\">License file</span>\n<span class=\"badge\" style=\"background: #e8f5e0; color: #3f6212;\">selrito.lic</span></div>");
        builder.CloseElement();
        builder.CloseElement();

        // Static quick-link card with relative links to other dashboard pages and a root link that
        // opens in a new tab.
        builder.AddMarkupContent(511,
            "<div class=\"card\"><div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Quick Links</h2></div>\n"
            + "<div class=\"card-body p-0\">"
            + "<a href=\"widget-builder\" class=\"d-flex align-items-center gap-2 px-3 py-2 text-decoration-none border-bottom\" style=\"color: var(--text-primary);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"2\" y=\"3\" width=\"20\" height=\"14\" rx=\"2\"></rect><line x1=\"8\" y1=\"21\" x2=\"16\" y2=\"21\"></line><line x1=\"12\" y1=\"17\" x2=\"12\" y2=\"21\"></line></svg>\n"
            + "    Widget Builder\n"
            + "    <svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" class=\"ms-auto\" style=\"opacity: .4;\"><polyline points=\"9 18 15 12 9 6\"></polyline></svg></a>\n"
            + "<a href=\"chatbot\" class=\"d-flex align-items-center gap-2 px-3 py-2 text-decoration-none border-bottom\" style=\"color: var(--text-primary);\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M12 8V4H8\"></path><rect x=\"2\" y=\"2\" width=\"20\" height=\"20\" rx=\"5\"></rect><path d=\"M8 14h.01\"></path><path d=\"M12 14h.01\"></path><path d=\"M16 14h.01\"></path></svg>\n"
            + "    AI Chatbot Config\n"
            + "    <svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" class=\"ms-auto\" style=\"opacity: .4;\"><polyline points=\"9 18 15 12 9 6\"></polyline></svg></a>\n"
            + "<a href=\"/\" class=\"d-flex align-items-center gap-2 px-3 py-2 text-decoration-none\" style=\"color: var(--text-primary);\" target=\"_blank\" rel=\"noopener noreferrer\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6\"></path><polyline points=\"15 3 21 3 21 9\"></polyline><line x1=\"10\" y1=\"14\" x2=\"21\" y2=\"3\"></line></svg>\n"
            + "    Open Widget Test Page\n"
            + "    <svg width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" class=\"ms-auto\" style=\"opacity: .4;\"><polyline points=\"9 18 15 12 9 6\"></polyline></svg></a>"
            + "</div></div>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
