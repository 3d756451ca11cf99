/*
 * Backs an admin page that lists sites, edits one site at a time and previews its widget.
 * OnInitializedAsync loads departments and teams, then LoadAsync fetches the site list and the
 * global look. StartNew or StartEdit fills the string-based Edit form, where a blank value means
 * the site inherits the global value. SaveAsync turns the form back into nulls and tri-state
 * booleans, saves it, reloads the list and reopens the saved site. The preview properties lay the
 * form over the global look, but only while LookApplies allows it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using System.Text.RegularExpressions;

namespace SelriTo.Dashboard.Pages;

/// <summary>The sites: several websites, each with its own embed code. A site
/// stores only what differs from the global settings; everything else inherits.
/// Admin only.</summary>
[Authorize]
[Authorize(Roles = "Admin")]
public partial class Sites
{
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private IntegrationsApi Integrations { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private static readonly (string code, string name)[] Languages =
    {
        ("en", "English"), ("fr", "French"), ("de", "German"), ("es", "Spanish"),
        ("it", "Italian"), ("pt", "Portuguese"), ("nl", "Dutch"), ("pl", "Polish"),
        ("ru", "Russian"), ("tr", "Turkish"), ("ar", "Arabic"), ("he", "Hebrew"),
        ("ja", "Japanese"), ("ko", "Korean"), ("zh", "Chinese (Simplified)"),
        ("zh-hant", "Chinese (Traditional)"), ("vi", "Vietnamese"), ("th", "Thai"),
        ("id", "Indonesian"), ("hi", "Hindi"),
    };

    private SiteList? _list;
    private SiteGlobalLook _global = new();
    private List<DepartmentInfo> _departments = new();
    private List<TeamInfo> _teams = new();
    /// <summary>
    /// Null while no form is open; LookApplies and every preview property read it.
    /// </summary>
    private Edit? _edit;

    /// <summary>
    /// Holds form values as strings so that select and text inputs can bind to them directly;
    /// SaveAsync converts them back.
    /// </summary>
    private sealed class Edit
    {
        public int? SiteId { get; set; }
        public string Name { get; set; } = "";
        public string? SiteKey { get; set; }
        public string? Origins { get; set; }
        /// <summary>
        /// "" means no fixed routing; on save int.TryParse turns any non-numeric text into null.
        /// </summary>
        public string DepartmentId { get; set; } = "";
        public string TeamId { get; set; } = "";
        public string? PrimaryColor { get; set; }
        public string? Title { get; set; }
        public string? Greeting { get; set; }
        public string? OfflineMessage { get; set; }
        public string Position { get; set; } = "";
        public string Locale { get; set; } = "";
        /// <summary>"" = the global setting applies.</summary>
        public string RequireEmail { get; set; } = "";
        /// <summary>
        /// Uses the same "" / "true" / "false" convention as RequireEmail, converted by Tri and
        /// TriText.
        /// </summary>
        public string ShowDepartment { get; set; } = "";
        public string PreChatFields { get; set; } = "";
        public string ShowPoweredBy { get; set; } = "";
        public string BotFlow { get; set; } = "";
    }

    private string _editName = "";
    /// <summary>
    /// The key the embed snippet is built from; it stays null for an unsaved site, so Snippet then
    /// gets "".
    /// </summary>
    private string? _savedKey;
    private string? _error;
    private string? _status;
    private bool _busy;
    private bool _copied;

    private string ServerOrigin => EmbedSnippet.ServerOrigin(Nav.BaseUri);
    private string Snippet => EmbedSnippet.ForSite(ServerOrigin, _savedKey ?? "");

    protected override async Task OnInitializedAsync()
    {
        // A failed lookup keeps the list empty, and RoutingText then shows raw ids such as "#4".
        try { _departments = await Api.GetDepartmentsAsync(); } catch { }
        try { _teams = await Integrations.GetTeamsAsync(); } catch { }
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _list = await Integrations.GetSitesAsync();
            // A missing global look becomes a default object, so the preview properties can read
            // _global without null checks.
            _global = _list.Global ?? new SiteGlobalLook();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            // After a failed load _list is a fresh SiteList rather than null.
            _list = new SiteList();
        }
    }

    /// <summary>False when this install is single-brand: the first eligible sites
    /// get their own look, everything past that only what Premium includes.</summary>
    private bool LookApplies
    {
        get
        {
            // No list, a multi-brand install or no open form all let the form's look show.
            if (_list == null || _list.MultiBrand || _edit == null) return true;
            // The eligible sites are the FreeOwnLooks sites with the lowest ids. With FreeOwnLooks
            // 1 and sites 3 and 7, only 3 is eligible: editing 7 gives false, and a new site gives
            // false because 1 < 1 fails. With no sites at all, a new site gives true.
            var eligible = _list.Sites.OrderBy(s => s.SiteId)
                .Take(_list.FreeOwnLooks).Select(s => s.SiteId).ToList();
            return _edit.SiteId is int id ? eligible.Contains(id) : eligible.Count < _list.FreeOwnLooks;
        }
    }

    /// <summary>A valid hex colour, lower-cased and expanded, or null.</summary>
    private static string? ValidColor(string? c) =>
        c != null && Regex.IsMatch(c.Trim(), @"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")
            ? Expand(c.Trim().ToLowerInvariant()) : null;

    /// <summary>#abc to #aabbcc, so the native colour input accepts it as its value.</summary>
    private static string Expand(string c) =>
        c.Length == 4 ? $"#{c[1]}{c[1]}{c[2]}{c[2]}{c[3]}{c[3]}" : c;

    /// <summary>What the mini-card would show, with this form folded over the
    /// global look.</summary>
    private string PreviewColor =>
        (LookApplies ? ValidColor(_edit?.PrimaryColor) : null) ?? ValidColor(_global.PrimaryColor) ?? "#0d0d0d";
    /// <summary>
    /// Unlike the other preview values, the title skips the global look and falls straight to the
    /// default.
    /// </summary>
    private string PreviewTitle =>
        (LookApplies ? Blank(_edit?.Title) : null) ?? "Chat with us";
    private string PreviewGreeting =>
        (LookApplies ? Blank(_edit?.Greeting) : null) ?? _global.Greeting ?? "We typically reply within minutes";
    private string PreviewPosition =>
        (LookApplies ? Blank(_edit?.Position) : null) ?? _global.Position ?? "bottom-right";
    private bool PreviewRequireEmail =>
        (LookApplies ? Tri(_edit?.RequireEmail) : null) ?? _global.RequireEmail ?? false;

    private string PreviewText
    {
        get
        {
            // This is always "#rrggbb", because ValidColor expands short forms and the fallback is
            // six digits, so the substrings at 1, 3 and 5 parse.
            var c = PreviewColor;
            double Channel(int i)
            {
                // Turns the hex pair into 0..1 and linearises it with the sRGB curve; "ff" gives
                // 1.0.
                var v = Convert.ToInt32(c.Substring(1 + i * 2, 2), 16) / 255.0;
                return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            }
            // Relative luminance weighted by channel. For "#0d0d0d" each channel is about 0.004,
            // so the luminance is about 0.004.
            var luminance = 0.2126 * Channel(0) + 0.7152 * Channel(1) + 0.0722 * Channel(2);
            // The text colour that reads better on it.
            var dark = 1.05 / (luminance + 0.05);
            var light = (luminance + 0.05) / 0.0637;
            return dark >= light ? "#ffffff" : "#111827";
        }
    }

    /// <summary>
    /// Trims the value; null, empty and whitespace-only input all become null, which stores
    /// "inherit".
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>
    /// Only the exact strings "true" and "false" count; anything else means inherit.
    /// </summary>
    private static bool? Tri(string? v) => v == "true" ? true : v == "false" ? false : null;
    /// <summary>
    /// The inverse of Tri, so a stored null shows as the blank "global" option.
    /// </summary>
    private static string TriText(bool? v) => v == null ? "" : v.Value ? "true" : "false";

    private string RoutingText(SiteInfo s)
    {
        var parts = new List<string>();
        // Names come from the lists loaded at start-up; an id not found in them is shown as "#id".
        if (s.DepartmentId is int dep) parts.Add("department " + (_departments.FirstOrDefault(x => x.DepartmentId == dep)?.DepartmentName ?? $"#{dep}"));
        if (s.TeamId is int tm) parts.Add("team " + (_teams.FirstOrDefault(x => x.TeamId == tm)?.Name ?? $"#{tm}"));
        return parts.Count == 0 ? "as visitors choose" : string.Join(", ", parts);
    }

    private void StartNew()
    {
        // SiteId stays null, and SaveAsync passes it to SaveSiteAsync unchanged.
        _edit = new Edit();
        _editName = "";
        _savedKey = null;
        _status = _error = null;
    }

    private void StartEdit(SiteInfo s)
    {
        // The site's own stored values; what it doesn't store shows blank, which is
        // what keeps it following the global setting. Empty-string for "global".
        _edit = new Edit
        {
            SiteId = s.SiteId, Name = s.Name, SiteKey = s.SiteKey,
            Origins = string.Join("\n", s.AllowedOrigins),
            DepartmentId = s.DepartmentId?.ToString() ?? "",
            TeamId = s.TeamId?.ToString() ?? "",
            PrimaryColor = s.PrimaryColor, Title = s.Title, Greeting = s.Greeting,
            OfflineMessage = s.OfflineMessage, Position = s.Position ?? "",
            Locale = s.Locale ?? "", RequireEmail = TriText(s.RequireEmail),
            ShowDepartment = TriText(s.ShowDepartment), PreChatFields = TriText(s.PreChatFields),
            ShowPoweredBy = TriText(s.ShowPoweredBy), BotFlow = TriText(s.BotFlow),
        };
        // Keeps the name as loaded, separate from the editable Name field.
        _editName = s.Name;
        _savedKey = s.SiteKey;
        _status = _error = null;
    }

    private void Cancel()
    {
        _edit = null;
        // Clearing the key empties the snippet along with the form.
        _savedKey = null;
    }

    private async Task SaveAsync()
    {
        // Sets _busy before the await and clears it in finally, so the flag falls even when the
        // save throws.
        if (_edit == null) return;
        _busy = true;
        _error = _status = null;
        try
        {
            var edit = new SiteEdit
            {
                Name = _edit.Name,
                SiteKey = Blank(_edit.SiteKey),
                AllowedOrigins = (_edit.Origins ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                DepartmentId = int.TryParse(_edit.DepartmentId, out var dep) ? dep : null,
                TeamId = int.TryParse(_edit.TeamId, out var tm) ? tm : null,
                PrimaryColor = Blank(_edit.PrimaryColor), Title = Blank(_edit.Title),
                Greeting = Blank(_edit.Greeting), OfflineMessage = Blank(_edit.OfflineMessage),
                Position = Blank(_edit.Position), Locale = Blank(_edit.Locale),
                RequireEmail = Tri(_edit.RequireEmail), ShowDepartment = Tri(_edit.ShowDepartment),
                PreChatFields = Tri(_edit.PreChatFields), ShowPoweredBy = Tri(_edit.ShowPoweredBy),
                BotFlow = Tri(_edit.BotFlow),
            };
            // The status adds a Premium note when the site stores look overrides but does not get
            // its own look.
            var saved = await Integrations.SaveSiteAsync(_edit.SiteId, edit);
            _status = $"Saved {saved?.Name}.{(saved != null && !saved.OwnLook && saved.HasLookOverrides
                ? " Its widget shows the global look until Premium." : "")}";
            // After the reload the form is reopened from the fresh record. StartEdit clears
            // _status, which is why the message is set again afterwards.
            await LoadAsync();
            if (saved != null)
            {
                var back = _list?.Sites.FirstOrDefault(s => s.SiteId == saved.SiteId);
                if (back != null) StartEdit(back);
                _status = $"Saved {saved.Name}.{(saved != null && !saved.OwnLook && saved.HasLookOverrides
                    ? " Its widget shows the global look until Premium." : "")}";
            }
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task DeleteAsync(SiteInfo s)
    {
        _error = _status = null;
        bool confirmed;
        try
        {
            // Uses the browser's confirm dialog; if the JS call fails, the delete counts as
            // declined.
            confirmed = await JS.InvokeAsync<bool>("confirm",
                $"Delete the site \"{s.Name}\"? Embeds that use {s.SiteKey} fall back to the Widget Builder settings.");
        }
        catch
        {
            confirmed = false;
        }

        if (!confirmed) return;
        try
        {
            await Integrations.DeleteSiteAsync(s.SiteId);
            _status = $"Deleted {s.Name}. Its conversations still show where they came from; embeds using its id now get the global settings.";
            // Closes the form if it was showing the site that was just deleted.
            if (_edit?.SiteId == s.SiteId) Cancel();
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    private async Task CopyAsync()
    {
        try
        {
            // StateHasChanged makes the "copied" state render before the two-second wait. The
            // reset to false shows on the re-render after the handler completes.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Snippet);
            _copied = true;
            StateHasChanged();
            await Task.Delay(2000);
            _copied = false;
        }
        catch { /* the code is selectable anyway */ }
    }
}
