/*
 * Runs the conversations page: query parameters and saved views set a group of filter fields,
 * Reload fetches the list with them, and the page narrows that list in memory by search text,
 * agent and tag. Opening a row loads its messages, notes, detail and SLA, and merges messages and
 * notes into one time-ordered thread. Single-conversation changes go through RunDetailAsync, which
 * then reloads the list and the detail. Replies, merges, transcripts, IP blocks and bulk edits
 * report through their own status fields. Presence events refresh the open thread and debounce a
 * list refetch, and the component registers as the keyboard-shortcut target.
 */
using System.Linq;
using System.Net.Http.Json;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Conversations monitor at /sessions: list + transcript viewer, channel aware.
/// </summary>
[Authorize]
[Route("/sessions")]
public partial class Sessions : ComponentBase, IDisposable, IShortcutTarget
{
    /// <summary>
    /// Services are set by the component injector before OnInitializedAsync runs; the default!
    /// initialisers only quiet the nullable checks.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private SelriTo.Dashboard.Services.IntegrationsApi Integrations { get; set; } = default!;
    [Inject] private CompaniesApi Companies { get; set; } = default!;
    [Inject] private JwtAuthStateProvider Auth { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AgentPresenceService Presence { get; set; } = default!;
    [Inject] private CopilotApi Copilot { get; set; } = default!;
    [Inject] private ShortcutService Shortcuts { get; set; } = default!;
    [Inject] private AgentTimeZoneService Zones { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Bound from ?department= on navigation; ApplyReportQuery copies it into _departmentFilter
    /// only when it parses as an integer, so ?department=abc is ignored.
    /// </summary>
    [SupplyParameterFromQuery(Name = "department")] public string? DepartmentQuery { get; set; }

    /// <summary>
    /// For the string filters an empty value means no filter; Reload turns an empty value into a
    /// null argument, so the API receives no constraint for it.
    /// </summary>
    private string? _departmentFilter = "";
    private List<MessageInfo>? _messages = new();
    private string? _searchText = "";
    private string? _agentFilter = "";
    private List<string> _agents = new();
    /// <summary>
    /// Starts on open, so a bare /sessions shows open conversations; the literal all is sent to the
    /// API as no status at all.
    /// </summary>
    private string? _statusFilter = "open";
    private string? _assigneeFilter = "";
    private string? _priorityFilter = "";
    private string? _labelFilter = "";
    /// <summary>
    /// Default sort; CurrentFilters leaves it out of a saved view when it is newest, and
    /// ApplyViewAsync puts newest back when a view has no sort.
    /// </summary>
    private string? _sort = "newest";
    private List<ConversationViewInfo> _views = new();
    private string? _inboxFilter = "";
    private string? _teamFilter = "";
    private string? _detailTeam = "";
    private List<TeamInfo> _teams = new();
    private string? _siteFilter = "";
    private string? _companyFilter = "";
    private List<CompanyListItem> _companies = new();
    private List<SiteName> _sites = new();

    /// <summary>
    /// Inbox id to name and channel, learned from every list fetch; entries are added or
    /// overwritten but never removed here, so an inbox stays known after its conversations leave
    /// the list.
    /// </summary>
    private Dictionary<int, (string Name, string Channel)> _knownInboxes = new();
    private List<LabelInfo> _labels = new();

    /// <summary>
    /// The status tabs; a ?status= value that is not one of these, say closed, falls back to all in
    /// ApplyReportQuery.
    /// </summary>
    private static readonly string[] StatusTabs = { "open", "pending", "snoozed", "resolved", "all" };

    // List state
    private List<SessionInfo>? _sessions;
    /// <summary>
    /// Id of the conversation shown in the transcript pane, null when none is open; most detail
    /// actions return early while it is null.
    /// </summary>
    private int? _selectedSessionId;
    private string? _tagFilter;
    private string? _errorMessage;
    private bool _viewsCanShare;
    /// <summary>
    /// Key of the saved view in use; ActiveView resolves it against _views, and picking the same
    /// view again sets it back to null.
    /// </summary>
    private string? _activeView;
    /// <summary>
    /// The ?view= value already applied, so a later run of OnParametersSetAsync with the same URL
    /// does not call ApplyViewAsync again, which would toggle that view off.
    /// </summary>
    private string? _appliedViewQuery;
    /// <summary>
    /// Sent as participating to the list query; built-in views switch it on and saved views switch
    /// it off.
    /// </summary>
    private bool _participating;
    private bool _awayOnly;
    private ViewEditor? _viewEditor;
    private string? _viewError;
    /// <summary>
    /// User id of the signed-in agent; the assign-me shortcut refuses when it is empty.
    /// </summary>
    private string? _me;
    /// <summary>
    /// Set once at start-up from the Admin role of the authentication state.
    /// </summary>
    private bool _isAdmin;
    private bool _bulkRunning;
    private string? _bulkResult;
    /// <summary>
    /// The ?open= id already acted on, so parameter updates do not reopen the same conversation
    /// each time.
    /// </summary>
    private int? _openedFromQuery;
    private bool _searchFocused;
    /// <summary>
    /// Set when ?focus=search arrives and consumed by OnAfterRenderAsync once the list has loaded.
    /// </summary>
    private bool _focusSearchPending;

    // Merge and transcript dialogs
    private bool _mergeOpen;
    private bool _mergeBusy;
    private List<MergeCandidate>? _mergeCandidates;
    /// <summary>
    /// Merge source as typed, a session id in text form; MergeAsync does nothing until it parses as
    /// an integer.
    /// </summary>
    private string _mergeSource = "";
    /// <summary>
    /// Set after the server refuses with different_contact; only then can _mergeConfirmed reach the
    /// API as true.
    /// </summary>
    private bool _mergeNeedsConfirm;
    private bool _mergeConfirmed;
    private string? _mergeError;
    private bool _transcriptOpen;
    private bool _transcriptBusy;
    private bool _transcriptNotes;
    private string? _transcriptStatus;
    private bool _transcriptOk;
    /// <summary>
    /// Transcript format passed to the download endpoint; the e-mail path does not send it.
    /// </summary>
    private string _transcriptFormat = "text";
    private string _transcriptTo = "";

    // Open conversation
    private ConversationDetail? _detail;
    private bool _detailBusy;
    private string? _detailStatusMessage;
    private bool _detailOk;
    private bool _noteSaving;
    private string? _noteStatus;
    private bool _noteOk;
    private bool _notesSaving;
    private string? _notesStatus;
    private bool _notesOk;
    private string _notes = "";
    private string? _selectedIp;
    private string? _blockStatus;
    private bool _blockOk;
    private bool _blockBusy;
    /// <summary>
    /// Time-ordered mix of messages and private notes, rebuilt by RebuildThread after either list
    /// changes.
    /// </summary>
    private List<ThreadItem> _thread = new();

    /// <summary>
    /// Team name with its icon in front when one is set, separated by a space; without an icon,
    /// just the name.
    /// </summary>
    private static string TeamLabel(TeamInfo t) =>
        string.IsNullOrEmpty(t.Icon) ? t.Name : t.Icon + " " + t.Name;

    private async Task OnDetailTeamChangedAsync()
    {
        // An empty or non-numeric picker value becomes null, which takes the conversation back
        // from its team instead of handing it to one.
        int? team = int.TryParse(_detailTeam, out var n) ? n : null;
        // The name comes from the loaded team list and is used only in the status message.
        string? name = team is int tid
            ? _teams.FirstOrDefault(t => t.TeamId == tid)?.Name
            : null;
        await RunDetailAsync(sid => Api.SetConversationTeamAsync(sid, team),
            team is null ? "Taken back from its team." : $"Handed to {name}.");
    }
    /// <summary>
    /// ?open=&lt;id&gt; opens that conversation from OnParametersSetAsync; zero or negative ids are
    /// ignored there.
    /// </summary>
    [SupplyParameterFromQuery(Name = "open")] public int? OpenSessionId { get; set; }
    /// <summary>
    /// Most of these query values are read once at start-up by ApplyReportQuery or
    /// OnInitializedAsync; only view, open and focus are also watched by OnParametersSetAsync on
    /// later navigation.
    /// </summary>
    [SupplyParameterFromQuery(Name = "inbox")] public string? InboxQuery { get; set; }
    [SupplyParameterFromQuery(Name = "view")] public string? ViewQuery { get; set; }
    [SupplyParameterFromQuery(Name = "status")] public string? StatusQuery { get; set; }
    [SupplyParameterFromQuery(Name = "label")] public string? LabelQuery { get; set; }
    [SupplyParameterFromQuery(Name = "assignee")] public string? AssigneeQuery { get; set; }
    [SupplyParameterFromQuery(Name = "priority")] public string? PriorityQuery { get; set; }
    [SupplyParameterFromQuery(Name = "team")] public string? TeamQuery { get; set; }
    [SupplyParameterFromQuery(Name = "site")] public string? SiteQuery { get; set; }
    [SupplyParameterFromQuery(Name = "company")] public string? CompanyQuery { get; set; }
    [SupplyParameterFromQuery(Name = "from")] public string? FromQuery { get; set; }
    [SupplyParameterFromQuery(Name = "to")] public string? ToQuery { get; set; }
    [SupplyParameterFromQuery(Name = "focus")] public string? FocusQuery { get; set; }

    /// <summary>
    /// Date range from ?from= and ?to=, kept as the date part only, with the time of day dropped.
    /// </summary>
    private DateTime? _rangeFrom;
    private DateTime? _rangeTo;
    /// <summary>
    /// Department name for the department filter, taken from the first listed conversation in that
    /// department; it keeps its old value when none is listed.
    /// </summary>
    private string? _departmentName;

    /// <summary>The view being looked at, if any.</summary>
    private ConversationViewInfo? ActiveView =>
        _views.FirstOrDefault(v => v.Key == _activeView);

    /// <summary>
    /// Refetches the saved views. A failure here leaves the list as it was.
    /// </summary>
    private async Task LoadViewsAsync()
    {
        try
        {
            var v = await Api.GetConversationViewsAsync();
            _views = v.Views;
            _viewsCanShare = v.CanShare;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads a view: sets the filters it stores and runs the search with them.
    /// Picking the active view again switches it off.
    /// </summary>
    private async Task ApplyViewAsync(ConversationViewInfo v)
    {
        // Choosing the active view again turns it off: only the view key and the participating
        // flag reset, the filters it set stay, and the list reloads with them.
        if (_activeView == v.Key)
        {
            _activeView = null;
            _participating = false;
            await Reload();
            return;
        }

        _activeView = v.Key;
        // Built-in views query with participating on; saved views with it off.
        _participating = v.BuiltIn;
        // A filter the view does not store falls back to the page default, so a view saved with
        // status all, which CurrentFilters omits, comes back as all. Department, site, company and
        // the date range are not touched by any view.
        _statusFilter = v.Filter("status") ?? "all";
        _priorityFilter = v.Filter("priority") ?? "";
        _assigneeFilter = v.Filter("assignee") ?? "";
        _labelFilter = v.Filter("label") ?? "";
        _inboxFilter = v.Filter("inbox") ?? "";
        _teamFilter = v.Filter("team") ?? "";
        _sort = v.Filter("sort") ?? "newest";
        _awayOnly = v.Away;
        _viewEditor = null;
        await Reload();
    }

    /// <summary>Turns the current filter state into the JSON a saved view stores.</summary>
    private Dictionary<string, object> CurrentFilters()
    {
        // Only values that differ from the defaults are stored. Example: status open and priority
        // high, everything else default, gives {status: open, priority: high}; status all with
        // default sort and no other filter gives an empty dictionary.
        var f = new Dictionary<string, object>();
        if (_statusFilter != "all") f["status"] = _statusFilter!;
        if (!string.IsNullOrEmpty(_priorityFilter)) f["priority"] = _priorityFilter!;
        if (!string.IsNullOrEmpty(_assigneeFilter)) f["assignee"] = _assigneeFilter!;
        if (!string.IsNullOrEmpty(_labelFilter)) f["label"] = _labelFilter!;
        if (!string.IsNullOrEmpty(_inboxFilter)) f["inbox"] = _inboxFilter!;
        if (!string.IsNullOrEmpty(_teamFilter)) f["team"] = _teamFilter!;
        if (_sort != "newest") f["sort"] = _sort!;
        // Away is stored only when on, and as a boolean rather than text.
        if (_awayOnly) f["away"] = true;
        return f;
    }

    /// <summary>
    /// A new editor has ViewId null, which SaveViewAsync passes through to the API as is.
    /// </summary>
    private void StartNewView()
    {
        _viewError = null;
        _viewEditor = new ViewEditor();
    }

    /// <summary>
    /// Editing keeps the view's id, name and shared flag; the filters saved are whatever
    /// CurrentFilters returns at save time, not the ones the view stored.
    /// </summary>
    private void StartEditView(ConversationViewInfo v)
    {
        _viewError = null;
        _viewEditor = new ViewEditor
        {
            ViewId = v.ViewId,
            Name = v.Name,
            Shared = v.Shared
        };
    }

    /// <summary>Saves the open editor, then makes the view active and shows it.</summary>
    private async Task SaveViewAsync()
    {
        if (_viewEditor is null) return;
        _viewError = null;
        try
        {
            // The editor supplies id, name and sharing; the filters come from the page state at
            // this moment.
            var saved = await Api.SaveConversationViewAsync(
                _viewEditor.ViewId, _viewEditor.Name, CurrentFilters(), _viewEditor.Shared);
            _viewEditor = null;
            _participating = false;
            // The views are refetched before the saved key is set active, so ActiveView can find
            // it in the new list.
            await LoadViewsAsync();
            _activeView = saved.Key;
            ConversationViewsBadge.Refresh();
        }
        catch (Exception ex)
        {
            // The editor stays open on failure, so the name can be corrected and saved again.
            _viewError = ex.Message;
        }
    }

    private async Task DeleteViewAsync(ConversationViewInfo v)
    {
        // A view without an id cannot be deleted; the click does nothing.
        if (v.ViewId is not int id) return;
        // Browser confirm dialog, with a longer warning when the view is shared; cancelling leaves
        // everything as it was.
        if (!await JS.InvokeAsync<bool>("confirm",
            $"Delete the view \"{v.Name}\"?" + (v.Shared ? " It is shared, so it disappears for the whole team." : "")))
            return;
        try
        {
            await Api.DeleteConversationViewAsync(id);
            // Clears the active view without reloading the list, so the current filters stay in
            // effect.
            _activeView = null;
            await LoadViewsAsync();
            ConversationViewsBadge.Refresh();
        }
        catch (Exception ex)
        {
            _viewError = ex.Message;
        }
    }

    /// <summary>The loaded list narrowed by the search text, the agent and the tag picked.</summary>
    private IEnumerable<SessionInfo> FilteredSessions => (_sessions ?? new())
        .Where(s => (string.IsNullOrEmpty(_searchText)
                     || s.DisplayName.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                     || (s.Email?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false)
                     || s.AgentUserId.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
                 && (string.IsNullOrEmpty(_agentFilter) || s.AgentUserId == _agentFilter)
                 && (string.IsNullOrEmpty(_tagFilter) || LabelChip.SplitTags(s.Tags)
                     .Any(t => string.Equals(t, _tagFilter, StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// Case-insensitive match of a tag to its label definition; null when no label has that name.
    /// </summary>
    private LabelInfo? LabelFor(string tag)
        => _labels.FirstOrDefault(l => string.Equals(l.Name, tag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Clicking the active tag again, in any letter case, clears the tag filter; any other tag
    /// replaces it. This filter works in memory and does not refetch.
    /// </summary>
    private void ToggleTag(string tag)
        => _tagFilter = string.Equals(_tagFilter, tag, StringComparison.OrdinalIgnoreCase) ? null : tag;

    /// <summary>
    /// Status tabs refetch from the server, unlike the tag filter.
    /// </summary>
    private async Task SetStatusFilterAsync(string status)
    {
        _statusFilter = status;
        await Reload();
    }

    /// <summary>
    /// Detaches from the presence event so it stops calling into a disposed component, cancels a
    /// pending quiet refresh, and unregisters from the shortcut service.
    /// </summary>
    public void Dispose()
    {
        Presence.ConversationActivity -= OnConversationActivity;
        _liveListCts?.Cancel();
        Shortcuts.Unregister(this);
    }

    /// <summary>
    /// What the shortcut service reads: the open conversation's id and name, and whether the agent
    /// has full access to change it.
    /// </summary>
    int? IShortcutTarget.OpenSessionId => _selectedSessionId;

    string? IShortcutTarget.OpenSessionName => _detail?.DisplayName;

    bool IShortcutTarget.CanChangeOpenSession => _detail?.Access == "full";

    async Task<bool> IShortcutTarget.HandleShortcutAsync(string command)
    {
        switch (command)
        {
            // next and previous move through the first 100 filtered rows; see StepAsync.
            case "next":
            case "previous":
                await StepAsync(command == "next" ? 1 : -1);
                return true;
            case "search":
                // The boolean from the JS helper is passed on as whether the shortcut was handled.
                return await JS.InvokeAsync<bool>("SelriToKeys.focus", "#conversationSearch");
            case "reply":
                if (_selectedSessionId is null) return false;
                // Reply focuses the channel reply box when it is present and falls back to the
                // note composer otherwise.
                if (await JS.InvokeAsync<bool>("SelriToKeys.focus", "#channelReply")) return true;
                return await JS.InvokeAsync<bool>("SelriToKeys.focus", "#noteComposer");
            case "note":
                return _selectedSessionId is not null
                    && await JS.InvokeAsync<bool>("SelriToKeys.focus", "#noteComposer");
            case "resolve":
                // Resolve and assign-me need an open conversation with full access; otherwise they
                // report the shortcut as unhandled.
                if (_selectedSessionId is null || _detail?.Access != "full") return false;
                await RunDetailAsync(sid => Api.SetConversationStatusAsync(sid, "resolved"), "Marked resolved.");
                return true;
            case "assign-me":
                if (_selectedSessionId is null || _detail?.Access != "full" || string.IsNullOrEmpty(_me)) return false;
                await RunDetailAsync(sid => Api.AssignConversationAsync(sid, _me), "Assigned to you.");
                return true;
            default:
                return false;
        }
    }

    async Task IShortcutTarget.RefreshAfterPaletteAsync()
    {
        // Refreshes everything a palette command may have changed: the detail first, then the
        // thread, then the list.
        await LoadDetailAsync();
        if (_selectedSessionId is int id)
        {
            // A failed message fetch keeps the messages already shown.
            try { _messages = await Api.GetSessionMessagesAsync(id); } catch { }
            _privateNotes = await Api.GetPrivateNotesAsync(id);
            RebuildThread();
        }
        await Reload();
        StateHasChanged();
    }

    private async Task StepAsync(int delta)
    {
        // Uses the same first 100 rows of the in-memory filtered list that ToggleSelectAll treats
        // as the page. Example: ids [5, 9, 12] with 9 open: next opens 12 and previous opens 5;
        // with 12 open, next clamps to 12 and nothing happens; with nothing open, next opens 5 and
        // previous opens 12.
        var ids = FilteredSessions.Take(100).Select(s => s.SessionId).ToList();
        if (ids.Count == 0) return;
        // IndexOf gives -1 when the open conversation is not among those rows, which is handled
        // like no selection.
        int index = _selectedSessionId is int cur ? ids.IndexOf(cur) : -1;
        int target = index < 0
            ? (delta > 0 ? 0 : ids.Count - 1)
            : Math.Clamp(index + delta, 0, ids.Count - 1);
        if (index == target) return;
        await ViewTranscript(ids[target]);
        StateHasChanged();
    }

    // Duplicate merging: another conversation is folded into the open one
    private async Task OpenMergeAsync()
    {
        if (_selectedSessionId is not int sid) return;
        // Every merge field resets on opening, so a refusal or confirmation from an earlier
        // attempt does not carry over.
        _mergeOpen = true;
        _mergeCandidates = null;
        _mergeSource = "";
        _mergeNeedsConfirm = false;
        _mergeConfirmed = false;
        _mergeError = null;
        try
        {
            _mergeCandidates = await Api.GetMergeCandidatesAsync(sid);
        }
        catch (Exception ex)
        {
            // On failure the candidates become an empty list rather than staying null, and the
            // error is shown with it.
            _mergeCandidates = new List<MergeCandidate>();
            _mergeError = ex.Message;
        }
    }

    private async Task MergeAsync()
    {
        // The open conversation is the target and the parsed source is folded into it; a
        // non-numeric source does nothing.
        if (_selectedSessionId is not int sid || !int.TryParse(_mergeSource, out int source)) return;
        _mergeBusy = true;
        _mergeError = null;
        try
        {
            // The confirmation flag only goes through as true after a different_contact refusal
            // and _mergeConfirmed being set; the first attempt after opening always sends false.
            var result = await Api.MergeConversationAsync(sid, source, _mergeNeedsConfirm && _mergeConfirmed);
            _mergeOpen = false;
            _detailOk = true;
            // Reloads detail, thread and list the same way the command palette does.
            await ((IShortcutTarget)this).RefreshAfterPaletteAsync();
            _files = null;
            _detailStatusMessage =
                $"Merged #{source} here: {result.MessagesMoved} message(s) and {result.NotesMoved} note(s) moved.";
        }
        // Refused; a different contact may be confirmed on a second round
        catch (MergeRefusedException ex)
        {
            _mergeError = ex.Message;
            // Other refusal codes only show their message; different_contact arms the confirmation
            // for a second round.
            if (ex.Code == "different_contact") _mergeNeedsConfirm = true;
        }
        catch (Exception ex)
        {
            _mergeError = ex.Message;
        }
        finally
        {
            _mergeBusy = false;
        }
    }

    private void OpenTranscriptDialog()
    {
        _transcriptOpen = true;
        _transcriptStatus = null;
        // The e-mail field starts with the contact's address, or empty when the detail has none.
        _transcriptTo = _detail?.Email ?? "";
    }

    private async Task DownloadTranscriptAsync()
    {
        if (_selectedSessionId is not int sid) return;
        _transcriptBusy = true;
        _transcriptStatus = null;
        try
        {
            // Format, notes flag and the agent's time zone go to the server, which returns the
            // bytes, the file name and the content type.
            var (bytes, name, contentType) = await Api.DownloadTranscriptAsync(
                sid, _transcriptFormat, _transcriptNotes, (await Zones.GetAsync()).Zone);
            // Base64 across the binding; the browser turns it back into a file
            await JS.InvokeVoidAsync("SelriToDom.saveBlob", name, contentType, Convert.ToBase64String(bytes));
            _transcriptOk = true;
            _transcriptStatus = $"Downloaded {name}.";
        }
        catch (Exception ex)
        {
            _transcriptOk = false;
            _transcriptStatus = ex.Message;
        }
        finally
        {
            _transcriptBusy = false;
        }
    }

    private async Task EmailTranscriptAsync()
    {
        // A blank address does nothing; the address is trimmed both for sending and for the status
        // line.
        if (_selectedSessionId is not int sid || string.IsNullOrWhiteSpace(_transcriptTo)) return;
        _transcriptBusy = true;
        _transcriptStatus = null;
        try
        {
            await Api.EmailTranscriptAsync(sid, _transcriptTo.Trim(), _transcriptNotes, (await Zones.GetAsync()).Zone);
            _transcriptOk = true;
            _transcriptStatus = $"Sent to {_transcriptTo.Trim()}.";
        }
        catch (Exception ex)
        {
            _transcriptOk = false;
            _transcriptStatus = ex.Message;
        }
        finally
        {
            _transcriptBusy = false;
        }
    }

    // The attached files of the open conversation in a small box.
    private bool _showFiles;
    /// <summary>
    /// Null until first loaded for the open conversation; an empty list with _filesError set after
    /// a failure.
    /// </summary>
    private List<AttachmentInfo>? _files;
    private string? _filesError;

    private async Task ToggleFilesAsync()
    {
        // Files are fetched each time the box opens, not when it closes.
        _showFiles = !_showFiles;
        if (_showFiles) await LoadFilesAsync();
    }

    private async Task LoadFilesAsync()
    {
        if (_selectedSessionId is not int sid) return;
        _filesError = null;
        try
        {
            _files = await Api.GetConversationAttachmentsAsync(sid);
        }
        catch (Exception ex)
        {
            _files = new List<AttachmentInfo>();
            _filesError = ex.Message;
        }
    }
    
    private async Task ClearReportFilterAsync()
    {
        // Drops only the report filters, date range and department, and rewrites the URL to plain
        // sessions, replacing the history entry instead of adding one; every other filter stays as
        // it is.
        _rangeFrom = null; 
        _rangeTo = null; 
        _departmentFilter = "";
        _departmentName = null;
        Nav.NavigateTo("sessions", replace: true);
        await Reload();
    }
    
    protected override async Task OnInitializedAsync()
    {
        // Shortcuts and query parameters come first, then the live subscription, the signed-in
        // user and role, and the lookup lists; each lookup has its own try, so one failure leaves
        // only that list empty.
        Shortcuts.Register( this);
        ApplyReportQuery();
        Presence.ConversationActivity += OnConversationActivity;
        _me = Auth.CurrentUser?.UserId;
        var authState = await Auth.GetAuthenticationStateAsync();
        _isAdmin = authState.User.IsInRole("Admin");
        try { _labels = await Api.GetLabelsAsync(); } catch { }
        try { _teams = await Integrations.GetTeamsAsync(); } catch { }
        try { _sites = await Integrations.GetSiteNamesAsync(); } catch { }
        // Companies are fetched only with the contacts-manage permission: the first page of 100,
        // sorted by name.
        if (DashboardPermissions.Can(authState.User, "perm:contacts.manage"))
            try { _companies = (await Companies.ListAsync(null, "name", false, 1, 100)).Items; } catch { }
        try { _signature = await Api.GetMySignatureAsync(); } catch { }
        try
        {
            // Agents are sorted by login name, ignoring case, for the assignment picker and
            // AgentName.
            var all = await Api.GetAgentsAsync();
            _agentList = all
                .OrderBy(a => a.LoginName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch { }
        // Because this runs after ApplyReportQuery, an inbox link also overrides a ?status= in the
        // same URL.
        if (!string.IsNullOrWhiteSpace(InboxQuery))
        {
            _inboxFilter = InboxQuery.Trim();
            _statusFilter = "all"; // an inbox link means "this inbox", not whatever Open occupies today
        }
        await LoadViewsAsync();
        // A ?view= naming a known view is applied in place of the plain load, since ApplyViewAsync
        // already reloads; an unknown key falls through to Reload with the query filters.
        if (!string.IsNullOrWhiteSpace(ViewQuery))
        {
            var wanted = _views.FirstOrDefault(v => v.Key == ViewQuery);
            if (wanted is not null)
            {
                // Recorded first, so OnParametersSetAsync does not apply the same view again and
                // toggle it off.
                _appliedViewQuery = ViewQuery;
                await ApplyViewAsync(wanted);
                return;
            }
        }
        await Reload();
    }
    
    private void ApplyReportQuery()
    {
        // Open is the default list; a report arriving here has to see its own numbers
        bool queried = false;
        // Each recognised parameter sets its filter and marks queried; status, priority, team and
        // site are lower-cased, while label and assignee keep their case.
        if (!string.IsNullOrWhiteSpace(StatusQuery))
        {
            var wanted = StatusQuery.Trim().ToLowerInvariant();
            _statusFilter = StatusTabs.Contains(wanted) ? wanted : "all";
            queried = true;
        }
        if (!string.IsNullOrWhiteSpace(LabelQuery)) { _labelFilter = LabelQuery.Trim(); queried = true; }
        if (!string.IsNullOrWhiteSpace(AssigneeQuery)) { _assigneeFilter = AssigneeQuery.Trim(); queried = true; }
        if (!string.IsNullOrWhiteSpace(PriorityQuery)) { _priorityFilter = PriorityQuery.Trim().ToLowerInvariant(); queried = true; }
        // Department must parse as an integer, and its text is normalised, so 007 becomes 7.
        if (!string.IsNullOrWhiteSpace(DepartmentQuery) && int.TryParse(DepartmentQuery, out var did))
        { _departmentFilter = did.ToString(); queried = true; }
        if (!string.IsNullOrWhiteSpace(TeamQuery)) { _teamFilter = TeamQuery.Trim().ToLowerInvariant(); queried = true; }
        if (!string.IsNullOrWhiteSpace(SiteQuery)) { _siteFilter = SiteQuery.Trim().ToLowerInvariant(); queried = true; }
        // Company must be a positive integer; anything else leaves the filter empty.
        if (int.TryParse(CompanyQuery, out var companyId) && companyId > 0) { _companyFilter = companyId.ToString(); queried = true; }
        // Dates parse with the invariant culture and keep only their day, so a value with a time
        // of day becomes midnight of that day.
        if (DateTime.TryParse(FromQuery, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var f))
        { _rangeFrom = f.Date; queried = true; }
        if (DateTime.TryParse(ToQuery, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t))
        { _rangeTo = t.Date; queried = true; }
        // Example: ?label=vip alone gives status all, so the report's count includes resolved
        // conversations; ?label=vip&status=pending keeps pending.
        if (queried && string.IsNullOrWhiteSpace(StatusQuery)) _statusFilter = "all";
    }

    /// <summary>
    /// The _sessions check leaves the first load to OnInitializedAsync, which handles ?view=
    /// itself; the key comparison stops a repeated parameter set from toggling the view off.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A view named in the URL after the list has loaded
        if (_sessions is not null
            && !string.IsNullOrWhiteSpace(ViewQuery)
            && ViewQuery != _appliedViewQuery)
        {
            var wanted = _views.FirstOrDefault(v => v.Key == ViewQuery);
            // An unknown view key is ignored and not recorded, so it is checked again on the next
            // parameter set.
            if (wanted is not null)
            {
                _appliedViewQuery = ViewQuery;
                await ApplyViewAsync(wanted);
            }
        }

        // ?open=<sessionId> lands straight on that transcript
        if (OpenSessionId is int qid && qid > 0
            && _selectedSessionId != qid && _openedFromQuery != qid)
        {
            // With this guard, stepping to another row while the URL still says ?open=<id> does
            // not jump back to that id on the next parameter set.
            _openedFromQuery = qid;
            await ViewTranscript(qid);
        }

        // ?focus=search focuses the search box; the flag waits for the input to exist
        if (FocusQuery == "search" && !_searchFocused)
        {
            // _searchFocused makes this happen once per component instance, even if the URL keeps
            // focus=search.
            _searchFocused = true;
            _focusSearchPending = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Waits until the list has loaded; any JS failure is ignored, and focus stays where it is.
        if (_focusSearchPending && _sessions is not null)
        {
            _focusSearchPending = false;
            try { await JS.InvokeAsync<bool>("SelriToKeys.focus", "#conversationSearch"); } catch { }
        }
    }
    
    private async Task Reload()
    {
        _errorMessage = null;
        // Clearing the list first makes _sessions null for the whole fetch, which the focus and
        // ?view= handling read as not loaded yet; after a failure it stays null and _errorMessage
        // holds the reason.
        _sessions = null;
        try
        {
            // Every server-side filter is sent, with empty values as null and days always 365; the
            // search text goes as q, and FilteredSessions narrows the result again by text, agent
            // and tag in memory.
            _sessions = await Api.GetSessionsAsync(
                days: 365,
                q: string.IsNullOrWhiteSpace(_searchText) ? null : _searchText,
                status: _statusFilter == "all" ? null : _statusFilter,
                priority: string.IsNullOrEmpty(_priorityFilter) ? null : _priorityFilter,
                assignee: string.IsNullOrEmpty(_assigneeFilter) ? null : _assigneeFilter,
                label: string.IsNullOrEmpty(_labelFilter) ? null : _labelFilter,
                sort: _sort,
                inbox: string.IsNullOrEmpty(_inboxFilter) ? null : _inboxFilter,
                participating: _participating,
                away: _awayOnly,
                from: _rangeFrom,
                to: _rangeTo,
                departmentId: string.IsNullOrEmpty(_departmentFilter) ? null : _departmentFilter,
                team: string.IsNullOrEmpty(_teamFilter) ? null : _teamFilter,
                site: string.IsNullOrEmpty(_siteFilter) ? null : _siteFilter,
                company: int.TryParse(_companyFilter, out var companyId) ? companyId : null);
            foreach (var sess in _sessions.Where(s => s.InboxId.HasValue && s.InboxName is not null))
                _knownInboxes[sess.InboxId!.Value] = (sess.InboxName!, sess.Channel);
            if (!string.IsNullOrEmpty(_departmentFilter))
            {
                _departmentName = _sessions?.FirstOrDefault(s => s.DepartmentId.ToString() == _departmentFilter)?.DepartmentName
                    ?? _departmentName;
            }
            // The agent picker offers only agents present in the current list, in ordinal order.
            _agents = _sessions.Select(s => s.AgentUserId).Distinct()
                .OrderBy(a => a).ToList();

            // The selection survives refreshes; anything that dropped out of view stops counting
            _selectedIds.IntersectWith(_sessions.Select(s => s.SessionId));
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
    }
    
    private CancellationTokenSource? _searchDebounceCts;

    /// <summary>
    /// Debounces search typing: each change cancels the previous 350 ms wait, so a burst of
    /// keystrokes ends in one Reload with the last text. The cancelled waits end in
    /// TaskCanceledException, which is swallowed.
    /// </summary>
    private async Task OnSearchTextChangedAsync()
    {
        _searchDebounceCts?.Cancel();
        _searchDebounceCts = new CancellationTokenSource();
        var token = _searchDebounceCts.Token;
        try
        {
            await Task.Delay(350, token);
            await Reload();
        }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Labels not yet on the open conversation, compared by name while ignoring case.
    /// </summary>
    private IEnumerable<LabelInfo> AddableLabels
        => _labels.Where(l => !LabelChip.SplitTags(_detail?.Tags)
            .Any(t => string.Equals(t, l.Name, StringComparison.OrdinalIgnoreCase)));

    // =====================================================================
    // Translation panel
    // =====================================================================
    private string _agentLanguage = "en";
    private Dictionary<int, string> _translatedIn = new(); // message id -> agent-language translation
    private Dictionary<int, string> _originalOut = new();  // sent message id -> original (agent's own text)

    private void OnTranslations(CopilotTranslations t)
    {
        // Both maps are rebuilt from scratch on every update. When one message id has several
        // items, the last one in the list wins; inbound items without text and outbound ones
        // without an original are skipped.
        _translatedIn = t.Items
            .Where(i => i.Direction == "in" && i.Text != null)
            .GroupBy(i => i.MessageId)
            .ToDictionary(g => g.Key, g => g.Last().Text!);
        _originalOut = t.Items
            .Where(i => i.Direction == "out" && i.Original != null)
            .GroupBy(i => i.MessageId)
            .ToDictionary(g => g.Key, g => g.Last().Original!);
        StateHasChanged();
    }

    // Reply composer
    private string _reply = "";
    /// <summary>
    /// Loaded once at start-up; a failure leaves it empty, which SendReplyAsync treats as no
    /// signature.
    /// </summary>
    private string _signature = "";
    private bool _useSignature = true;
    private bool _showTranslations;
    private bool _sendTranslated;
    private TranslationBar? _translationBar;
    private AiComposeMenu? _aiMenu;

    // Attributes still missing for a resolve, and the SLA of the open conversation
    private List<string>? _resolveMissing;
    private string? _resolveMessage;
    private ConversationSlaInfo? _sla;
    private int _attributesKey;

    // Reply templates: provider-approved messages an agent picks from a list
    // and fills in. WhatsApp is what has to send them; a template with fields
    // shows a box for each one of them before it can fire.
    private ReplyTemplatesInfo? _templates;
    /// <summary>
    /// Id of the picked template; reset to 0 after sending and when the transcript closes.
    /// </summary>
    private int _templateId;
    private List<string> _templateVars = new();
    private bool _replySending;
    private string? _replyStatus;
    private bool _replyOk;
    /// <summary>
    /// At most one attachment for the next reply; choosing another file replaces it.
    /// </summary>
    private (byte[] Bytes, string Name, string ContentType)? _replyFile;

    private async Task LoadTemplatesAsync()
    {
        // Cleared first, so a list from the previously open conversation never shows for this one;
        // it loads only for the two WhatsApp channels and with full access.
        _templates = null;
        string? channel = _detail?.Channel;
        if (_selectedSessionId is not int sid
            || (channel != "whatsapp" && channel != "twilio_whatsapp")
            || _detail!.Access != "full")
            return;
        try { _templates = await Api.GetReplyTemplatesAsync(sid); }
        catch { /* the picker just stays off; the reply box still works */ }
    }

    private Models.ChannelTemplateInfo? ChosenTemplate
        => _templates?.Templates.FirstOrDefault(t => t.TemplateId == _templateId);

    /// <summary>New filling every time a different template is picked.</summary>
    private void OnTemplateChosen()
    {
        // Example: a template with VariableCount 3 gives three empty answers; no template picked
        // gives an empty list.
        int count = ChosenTemplate?.VariableCount ?? 0;
        _templateVars = Enumerable.Repeat(string.Empty, count).ToList();
    }

    /// <summary>The body with the agent's answers in the numbered places.</summary>
    private string TemplatePreview(Models.ChannelTemplateInfo t)
        => System.Text.RegularExpressions.Regex.Replace(
            t.Body,
            @"\{\{\s*(\d{1,2})\s*\}\}",
            m => int.TryParse(m.Groups[1].Value, out int n)
                 && n >= 1 && n <= _templateVars.Count
                 && !string.IsNullOrWhiteSpace(_templateVars[n - 1])
                ? _templateVars[n - 1] : m.Value);

    private async Task SendTemplateAsync()
    {
        if (_selectedSessionId is not int sid || ChosenTemplate is not Models.ChannelTemplateInfo chosen) return;
        _replySending = true;
        _replyStatus = null;
        try
        {
            // Answers are trimmed before sending; list order matches the numbered places, with the
            // first answer for {{1}}, as in TemplatePreview.
            var result = await Api.SendTemplateAsync(sid, chosen.TemplateId,
                _templateVars.Select(v => v.Trim()).ToList());
            // Pending still counts as ok; only failed is marked as an error.
            _replyOk = result.Status != "failed";
            _replyStatus = result.Status switch
            {
                "sent" => $"Template \"{chosen.Name}\" sent.",
                "pending" => "Queued: the provider did not answer yet; it will be retried. " + result.Error,
                _ => "Not sent: " + (result.Error ?? "the provider refused it.")
            };
            // The picker resets after any result, failed included, and the thread reloads so the
            // sent template shows.
            _templateId = 0;
            _templateVars = new List<string>();
            _messages = await Api.GetSessionMessagesAsync(sid);
            RebuildThread();
        }
        catch (Exception ex)
        {
            _replyOk = false;
            _replyStatus = ex.Message;
        }
        finally
        {
            _replySending = false;
        }
    }

    // A picture, a video or a voice note, one file per message, with a size
    // cap for each kind.
    private async Task OnReplyFileChosen(InputFileChangeEventArgs e)
    {
        _replyStatus = null;
        try
        {
            var file = e.File;
            // The kind is judged by the MIME prefix the browser reports; anything that is not
            // video or audio, images included, gets the 10 MB cap.
            bool video = (file.ContentType ?? "").StartsWith("video/");
            bool audio = (file.ContentType ?? "").StartsWith("audio/");
            // Caps are in bytes, so 25 MB is 26,214,400. The status line divides back, so a 30 MB
            // video reports 25 MB at most.
            long cap = video ? 25L * 1024 * 1024
                     : audio ? 16L * 1024 * 1024
                             : 10L * 1024 * 1024;
            if (file.Size > cap)
            {
                _replyOk = false;
                _replyStatus = $"That file is too large: {cap / (1024 * 1024)} MB at most for this type.";
                return;
            }

            // The same cap is passed as the stream limit, so the read cannot go beyond what was
            // checked.
            using var stream = file.OpenReadStream(cap);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            // The whole file is held in memory until the reply is sent or the transcript closes;
            // an empty content type becomes application/octet-stream.
            _replyFile = (buffer.ToArray(), file.Name,
                string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
        }
        catch (Exception ex)
        {
            _replyOk = false;
            _replyStatus = "Could not read the file: " + ex.Message;
        }
    }

    /// <summary>
    /// Sends the reply box, translated first when that is switched on and with
    /// the signature appended, together with the chosen file.
    /// </summary>
    private async Task SendReplyAsync()
    {
        if (_selectedSessionId is not int sid) return;
        _replySending = true;
        _replyStatus = null;
        try
        {
            // The typing indicator stops before the send, whatever its outcome.
            Presence.StopComposing(sid);
            string text = _reply;
            // Translation runs before the signature is added, so the signature is never
            // translated; blank text, such as a file-only reply, skips both.
            if (_sendTranslated && !string.IsNullOrWhiteSpace(text))
                text = (await Copilot.OutboundAsync(sid, text, _agentLanguage)).Translated;
            if (_useSignature && !string.IsNullOrWhiteSpace(_signature) && !string.IsNullOrWhiteSpace(text))
                text = Signatures.Append(text, _signature);
            _aiMenu?.Reset();
            // No interactive JSON here; that path is SendInteractiveReplyAsync.
            var result = await Api.ReplyToConversationAsync(sid, text, _replyFile, null);
            ShowReplyResult(result);
            // The box and file clear only after the API call returned; on an exception the agent's
            // text stays for another try.
            _reply = "";
            _replyFile = null;
            _messages = await Api.GetSessionMessagesAsync(sid);
            RebuildThread();
            await LoadDetailAsync();
            if (_translationBar is not null) await _translationBar.RefreshAsync();
        }
        catch (CopilotApiException ex)
        {
            // A translation failure stops the send before ReplyToConversationAsync is reached, so
            // nothing went out.
            _replyOk = false;
            _replyStatus = $"Not sent: the translation failed ({ex.Message}). Switch off \"Send translated\" to send it as written.";
        }
        catch (Exception ex)
        {
            _replyOk = false;
            _replyStatus = ex.Message;
        }
        finally
        {
            _replySending = false;
        }
    }

    // Interactive messages (WhatsApp list/buttons) are composed as their
    // provider-shaped JSON and pass through as written.
    private bool _showInteractive;

    private async Task SendInteractiveReplyAsync(string json)
    {
        if (_selectedSessionId is not int sid) return;
        try
        {
            // Empty text and no file: the JSON alone makes up the message.
            var result = await Api.ReplyToConversationAsync(sid, "", null, json);
            ShowReplyResult(result);
            _showInteractive = false;
            _messages = await Api.GetSessionMessagesAsync(sid);
            RebuildThread();
        }
        catch (Exception ex)
        {
            _replyOk = false;
            _replyStatus = ex.Message;
        }
    }

    /// <summary>One line for the sender, three states that mean three things.</summary>
    private void ShowReplyResult(ReplyResultInfo result)
    {
        // Only failed is marked as an error; pending still counts as ok.
        _replyOk = result.Status != "failed";
        _replyStatus = result.Status switch
        {
            "sent" => "Sent.",

            // Delivered, e-mailed or stored: the server may say more
            "delivered" or "emailed" or "stored"
                => result.Detail ?? "Sent.",

            // Queued on the provider and retried
            "pending"
                => "Queued: the provider did not answer yet; it will be retried. " + result.Error,

            _ => "Not sent: " + (result.Error ?? "the provider refused it.")
        };
    }

    private void CloseTranscript()
    {
        // Clears everything tied to the open conversation, so nothing from it shows when another
        // is opened or while the pane is empty.
        _translatedIn = new();
        _originalOut = new();
        _sendTranslated = false;
        // Stop composing needs the id, so it runs while the id is still set; the id is cleared a
        // few lines later.
        if (_selectedSessionId is int leaving) Presence.StopComposing(leaving);
        _reply = "";
        _replyFile = null;
        _replyStatus = null;
        _templates = null;
        _templateId = 0;
        _templateVars = new List<string>();
        _selectedSessionId = null;
        // Forgetting the ?open= id lets the same link open this conversation again later.
        _openedFromQuery = null;
        _resolveMissing = null;
        _mergeOpen = false;
        _transcriptOpen = false;
        _showFiles = false;
        _files = null;
        // Tells the shortcut service that its target's open conversation has changed.
        Shortcuts.NotifyChanged();
        _sla = null; _messages.Clear(); _privateNotes.Clear(); _thread.Clear(); _detail = null; _notes = "";
        _notesStatus = null;
        _selectedIp = null;
        _blockStatus = null;
    }

    // One block per source address.  The detail carries it where a Web
    // conversation has one; offering the reserved nil address would block
    // nothing a visitor uses.
    private async Task BlockIpAsync()
    {
        // Re-entry is blocked while a block is in progress, and a missing address does nothing.
        if (_blockBusy || string.IsNullOrWhiteSpace(_selectedIp)) return;
        if (_selectedIp is "0.0.0.0" or "::") { _blockOk = false; _blockStatus = "No usable IP on this session."; return; }
        if (!await JS.InvokeAsync<bool>("confirm", $"Block IP {_selectedIp} from starting new chats?")) return;
        _blockBusy = true;
        _blockStatus = null;
        try
        {
            // The reason stored with the block names the session it came from.
            await Api.CreateIpBlockAsync(_selectedIp!, $"Blocked from session #{_selectedSessionId}");
            _blockOk = true;
            _blockStatus = $"Blocked {_selectedIp}.";
        }
        catch (Exception ex)
        {
            _blockOk = false;
            _blockStatus = ex.Message;
        }
        finally
        {
            _blockBusy = false;
            StateHasChanged();
        }
    }

    private async Task SaveNotesAsync()
    {
        // Ignored while a save runs or with no conversation open.
        if (_notesSaving || _selectedSessionId == null) return;
        _notesSaving = true;
        _notesStatus = null;
        try
        {
            // Blank notes are sent as null rather than as whitespace.
            await Api.SaveSessionNotesAsync(_selectedSessionId.Value,
                string.IsNullOrWhiteSpace(_notes) ? null : _notes);
            _notesOk = true;
            _notesStatus = "Saved.";
        }
        catch (Exception ex)
        {
            _notesOk = false;
            _notesStatus = ex.Message;
        }
        finally
        {
            _notesSaving = false;
            StateHasChanged();
        }
    }

    private bool _exporting;
    private async Task ExportCsvAsync()
    {
        // Guards against a second export while one is downloading.
        if (_exporting) return;
        _exporting = true;
        try
        {
            // The export call takes no arguments, so the page filters are not passed to it.
            var (bytes, name) = await Api.DownloadSessionsCsvAsync();
            await JS.InvokeVoidAsync("SelriToDom.saveBlob", name, "text/csv", Convert.ToBase64String(bytes));
        }
        catch (Exception ex)
        {
            // Uses the list's _errorMessage, which the next Reload clears.
            _errorMessage = "Export failed: " + ex.Message;
        }
        finally
        {
            _exporting = false;
            StateHasChanged();
        }
    }

    // --- Detail management: status / priority / assignee / labels / notes ---
    private string? _detailStatus = "open";
    /// <summary>
    /// Pickers bound to the open conversation; LoadDetailAsync resets all of them to the server's
    /// values after every load.
    /// </summary>
    private string? _detailSnooze = "";
    private string? _detailPriority = "none";
    private string? _detailAssignee = "";
    private string? _detailAddLabel = "";
    private string? _newNote = "";
    private List<NoteInfo> _privateNotes = new();

    private async Task OnDetailStatusChangedAsync()
    {
        if (_detailStatus == "snoozed") return; // waits for a date, via Apply snooze
        // Copied out before the call, because RunDetailAsync later reloads the detail and resets
        // _detailStatus.
        string status = _detailStatus!;
        await RunDetailAsync(
            sid => Api.SetConversationStatusAsync(sid, status),
            $"Marked {ConversationUi.StatusLabel(status).ToLowerInvariant()}.");
    }

    private async Task SnoozeDetailAsync((DateTime? WakeUp, bool Reply, string Label) snooze)
    {
        // The snooze arrives as a wake-up time, a reply flag and a label used only in the status
        // message.
        await RunDetailAsync(
            sid => Api.SetConversationStatusAsync(sid, "snoozed", snooze.WakeUp, snooze.Reply),
            $"Snoozed {snooze.Label}.");
    }

    private async Task OnDetailPriorityChangedAsync()
    {
        string? p = _detailPriority;
        await RunDetailAsync(sid => Api.SetConversationPriorityAsync(sid, p), "Priority saved.");
    }

    private async Task OnDetailAssigneeChangedAsync()
    {
        // An empty pick means unassigned and is sent as null.
        string? a = string.IsNullOrEmpty(_detailAssignee) ? null : _detailAssignee;
        await RunDetailAsync(sid => Api.AssignConversationAsync(sid, a),
            a is null ? "Unassigned." : $"Assigned to {AgentName(a)}.");
    }

    // The dropdown of known agents takes the login name; a nickname, when they
    // have one, is what shows up next to it everywhere else
    private string AgentName(string login)
    {
        // Example: login nd01 with nickname Night desk shows as Night desk (nd01); no nickname, a
        // blank one, or one equal to the login shows just nd01. Login matching ignores case.
        if (string.IsNullOrEmpty(login)) return "";
        var a = _agentList.FirstOrDefault(x =>
            string.Equals(x.LoginName, login, StringComparison.OrdinalIgnoreCase));
        return a is not null && !string.IsNullOrWhiteSpace(a.NickName) && a.NickName != login
            ? $"{a.NickName} ({login})"
            : login;
    }

    private async Task AddDetailLabelAsync()
    {
        if (string.IsNullOrEmpty(_detailAddLabel)) return;
        await ChangeDetailLabelAsync(_detailAddLabel, add: true);
    }

    private async Task ChangeDetailLabelAsync(string label, bool add)
    {
        // Sends add or remove as the operation name, with the label text unchanged.
        await RunDetailAsync(
            sid => Api.ChangeConversationLabelAsync(sid, label, add ? "add" : "remove"),
            add ? $"Labelled {label}." : $"Removed {label}.");
    }

    private void InsertMention(string login)
        => _newNote = (_newNote is { Length: > 0 } && !_newNote.EndsWith(' ') && !_newNote.EndsWith('\n') ? _newNote + " " : _newNote) + "@" + login + " ";

    private async Task AddNoteAsync()
    {
        // Ignored while saving, with no conversation open, or with a blank note.
        if (_noteSaving || _selectedSessionId is not int sid || string.IsNullOrWhiteSpace(_newNote)) return;
        _noteSaving = true;
        _noteStatus = null;
        try
        {
            // The result lists who the server notified, and that list appears in the status line.
            var (_, notified) = await Api.AddPrivateNoteAsync(sid, _newNote);
            _newNote = "";
            _noteOk = true;
            _noteStatus = notified.Count > 0 ? $"Note added; notified {string.Join(", ", notified)}." : "Note added.";
            // Notes are refetched from the server and the thread rebuilt, rather than the new note
            // being appended locally.
            _privateNotes = await Api.GetPrivateNotesAsync(sid);
            RebuildThread();
        }
        catch (Exception ex)
        {
            _noteOk = false;
            _noteStatus = ex.Message;
        }
        finally
        {
            _noteSaving = false;
            StateHasChanged();
        }
    }

    private async Task DeleteNoteAsync(NoteInfo note)
    {
        if (_selectedSessionId is not int sid) return;
        // Browser confirm; cancelling keeps the note.
        if (!await JS.InvokeAsync<bool>("confirm", "Delete this private note?")) return;
        try
        {
            await Api.DeletePrivateNoteAsync(sid, note.NoteId);
            _privateNotes = await Api.GetPrivateNotesAsync(sid);
            RebuildThread();
        }
        catch (Exception ex)
        {
            _noteOk = false;
            _noteStatus = ex.Message;
        }
    }

    private async Task OnMacroRanAsync()
    {
        _attributesKey++; // the macro may have set an attribute; let the panel re-read
        await LoadDetailAsync();
        if (_selectedSessionId is int id)
        {
            _privateNotes = await Api.GetPrivateNotesAsync(id);
            // The macro may have sent a public reply; reload the thread too
            try { _messages = await Api.GetSessionMessagesAsync(id); } catch { }
            RebuildThread();
        }
        await Reload();
    }

    private async Task ToggleMuteAsync()
    {
        if (_detail is null) return;
        // Reads the current mute state from the detail and asks for the opposite.
        bool mute = !_detail.Muted;
        await RunDetailAsync(sid => Api.SetConversationMutedAsync(sid, mute),
            mute ? "Muted." : "Unmuted.");
    }

    private async Task RunDetailAsync(Func<int, Task> action, string done)
    {
        // Shared path for every single-conversation change: run the call for the open id, report
        // the outcome, reload the list, and always reload the detail.
        if (_selectedSessionId is not int sid) return;
        _detailBusy = true;
        _detailStatusMessage = null;
        try
        {
            await action(sid);
            _detailOk = true;
            _detailStatusMessage = done;
            await Reload();
        }
        catch (ResolveBlockedException ex)
        {
            // Keeps the keys of the required attributes still missing; CancelResolve and
            // ResolveAfterAttributesAsync clear them again.
            _resolveMissing = ex.Missing.Select(m => m.Key).ToList();
            _resolveMessage = ex.Message;
            _detailOk = false;
            _detailStatusMessage = "Fill in the required attributes to resolve.";
        }
        catch (Exception ex)
        {
            _detailOk = false;
            _detailStatusMessage = ex.Message;
        }
        finally
        {
            // Runs after success and failure alike, so pickers that were changed but refused go
            // back to the server's values.
            await LoadDetailAsync();
            _detailBusy = false;
            StateHasChanged();
        }
    }

    private void CancelResolve()
    {
        _resolveMissing = null;
        _resolveMessage = null;
    }

    private async Task ResolveAfterAttributesAsync()
    {
        // Clears the blocked state before retrying; a new refusal sets it again.
        _resolveMissing = null;
        _attributesKey++; // the panel still holds the value that blocked the resolve
        await RunDetailAsync(sid => Api.SetConversationStatusAsync(sid, "resolved"), "Marked resolved.");
    }

    /// <summary>
    /// Editor state for a new view (ViewId null) or for renaming and resharing an existing one.
    /// </summary>
    private sealed class ViewEditor
    {
        public int? ViewId { get; set; }
        public string Name { get; set; } = "";
        public bool Shared { get; set; }
    }

    /// <summary>Opens a conversation: clears what belonged to the last one, then loads transcript, notes and detail.</summary>
    private async Task ViewTranscript(int sessionId)
    {
        // Resets everything of the previous conversation before any await, so no old data shows
        // while the new one loads.
        _selectedSessionId = sessionId;
        // Drops the marker for activity that arrived while this conversation was not open.
        _liveUpdated.Remove(sessionId);
        _showFiles = false;
        _files = null;
        _mergeOpen = false;
        _transcriptOpen = false;
        _notes = "";
        _notesStatus = null;
        _noteStatus = null;
        _newNote = "";
        _selectedIp = null;
        _blockStatus = null;
        _detail = null;
        _detailStatusMessage = null;
        _messages = new List<MessageInfo>();
        _privateNotes = new List<NoteInfo>();
        _thread = new List<ThreadItem>();
        // Each load has its own try, so a failed transcript still lets the notes load; if both
        // fail, the notes message replaces the transcript message.
        try
        {
            _messages = await Api.GetSessionMessagesAsync(sessionId);
        }
        catch (Exception ex)
        {
            _noteOk = false;
            _noteStatus = "Could not load the transcript: " + ex.Message;
        }
        // A failed notes load, like a failed message load, only shows a status line.
        try
        {
            _privateNotes = await Api.GetPrivateNotesAsync(sessionId);
        }
        catch (Exception ex)
        {
            _noteOk = false;
            _noteStatus = "Could not load the notes: " + ex.Message;
        }
        // The thread is built from whatever loaded, possibly from only one of the two sides.
        RebuildThread();
        await LoadDetailAsync();
    }

    /// <summary>
    /// Reloads the detail and SLA of the open conversation and resets the
    /// detail pickers to what it holds; a failure keeps what is on screen.
    /// </summary>
    private async Task LoadDetailAsync()
    {
        // With no conversation open nothing loads, and files and templates are left as they are.
        if (_selectedSessionId is not int sid) return;
        try
        {
            _detail = await Api.GetConversationDetailAsync(sid);
            _sla = await Api.GetConversationSlaAsync(sid);
            _notes = _detail?.InternalNotes ?? "";
            _selectedIp = _detail?.IPAddress;
            // With a null detail, status falls back to resolved, priority to none and the other
            // pickers to empty.
            _detailStatus = _detail?.Status ?? "resolved";
            _detailPriority = _detail?.Priority ?? "none";
            _detailAssignee = _detail?.AssigneeId ?? "";
            _detailTeam = _detail?.TeamId?.ToString() ?? "";
            _detailSnooze = "";
            _detailAddLabel = "";
        }
        catch { }
        // These run even after a failed fetch: the shortcut service is notified, the files box
        // reloads if open, and templates reload for the current detail.
        Shortcuts.NotifyChanged();
        if (_showFiles) await LoadFilesAsync();
        await LoadTemplatesAsync();
    }

    /// <summary>
    /// Fill in the thread view model: chat rows interleaved with private notes,
    /// both in order.  Each side has its own id space, so the item carries
    /// whichever one the row came from.
    /// </summary>
    private void RebuildThread()
        => _thread = _messages.Select(m => new ThreadItem { Time = m.MsgTime, Message = m })
            .Concat(_privateNotes.Select(n => new ThreadItem { Time = n.CreatedAt, Note = n }))
            .OrderBy(t => t.Time).ToList();

    /// <summary>
    /// One row of the thread: RebuildThread sets exactly one of Message or Note, and Time from that
    /// row. OrderBy is stable, so a message and a note with the same time keep the message first.
    /// </summary>
    private sealed class ThreadItem
    {
        public DateTime Time { get; init; }
        public MessageInfo? Message { get; init; }
        public NoteInfo? Note { get; init; }
    }

    /// <summary>
    /// Tag counts over the loaded conversations, the twelve most used, for the
    /// tag sidebar.
    /// </summary>
    private record TagCount(string Tag, int Count);

    /// <summary>
    /// Grouping ignores case, so vip and VIP count together under the spelling met first;
    /// OrderByDescending is stable, so among equal counts the earlier tag stays ahead before the
    /// cut at twelve.
    /// </summary>
    private List<TagCount> TagCounts => (_sessions ?? new())
        .SelectMany(s => LabelChip.SplitTags(s.Tags))
        .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
        .Select(g => new TagCount(g.Key, g.Count()))
        .OrderByDescending(x => x.Count)
        .Take(12)
        .ToList();

    /// <summary>
    /// An event from the inbox subscription, forwarded from the top level.  The
    /// transcript of the open conversation reloads (messages and notes), and
    /// the list quietly refreshes.  Handlers can run off UI threads: marshal
    /// with InvokeAsync before state changes.
    /// </summary>
    private CancellationTokenSource? _liveListCts;
    /// <summary>
    /// Ids of listed conversations that had activity while another one was open; an id is removed
    /// when its conversation is opened.
    /// </summary>
    private readonly HashSet<int> _liveUpdated = new();

    /// <summary>
    /// Presence events may arrive off the renderer's context; InvokeAsync moves the work onto it,
    /// and the returned task is not awaited here.
    /// </summary>
    private void OnConversationActivity(ConversationActivityEvent e)
        => InvokeAsync(() => ApplyActivityAsync(e));

    private async Task ApplyActivityAsync(ConversationActivityEvent e)
    {
        // For the open conversation the thread and detail reload at once; any other conversation
        // just gets marked.
        if (_selectedSessionId == e.SessionId)
        {
            try
            {
                _messages = await Api.GetSessionMessagesAsync(e.SessionId);
                _privateNotes = await Api.GetPrivateNotesAsync(e.SessionId);
                RebuildThread();
                await LoadDetailAsync();
            }
            catch { /* keep what is on screen */ }
        }
        else
        {
            _liveUpdated.Add(e.SessionId);
        }
        // Renders the marker or the new thread before the list refetch, which waits 400 ms.
        StateHasChanged();
        await RefreshListQuietlyAsync();
    }

    /// <summary>
    /// Refetches the list a beat after an event.  Several events from one
    /// delivery cancel the wait, so a burst becomes one refetch.  The list is
    /// swapped in place rather than cleared first.  A failure leaves the list
    /// as it is.
    /// </summary>
    private async Task RefreshListQuietlyAsync()
    {
        // Each call cancels the previous wait, so only the last of a burst reaches the API.
        // Example: events at 0, 100 and 250 ms end in one fetch at about 650 ms.
        _liveListCts?.Cancel();
        var cts = _liveListCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(400, cts.Token);
            // Same arguments as Reload, but the list is not cleared first, and the agent picker,
            // department name and selection are not rebuilt.
            var fresh = await Api.GetSessionsAsync(
                days: 365,
                q: string.IsNullOrWhiteSpace(_searchText) ? null : _searchText,
                status: _statusFilter == "all" ? null : _statusFilter,
                priority: string.IsNullOrEmpty(_priorityFilter) ? null : _priorityFilter,
                assignee: string.IsNullOrEmpty(_assigneeFilter) ? null : _assigneeFilter,
                label: string.IsNullOrEmpty(_labelFilter) ? null : _labelFilter,
                sort: _sort,
                inbox: string.IsNullOrEmpty(_inboxFilter) ? null : _inboxFilter,
                participating: _participating,
                away: _awayOnly,
                from: _rangeFrom,
                to: _rangeTo,
                departmentId: string.IsNullOrEmpty(_departmentFilter) ? null : _departmentFilter,
                team: string.IsNullOrEmpty(_teamFilter) ? null : _teamFilter,
                site: string.IsNullOrEmpty(_siteFilter) ? null : _siteFilter,
                company: int.TryParse(_companyFilter, out var companyId) ? companyId : null);
            // A newer event may have started another refresh while this fetch was in flight; that
            // one's result is used and this one is dropped.
            if (cts.IsCancellationRequested) return;
            _sessions = fresh;
            foreach (var sess in _sessions.Where(s => s.InboxId.HasValue && s.InboxName is not null))
                _knownInboxes[sess.InboxId!.Value] = (sess.InboxName!, sess.Channel);
            StateHasChanged();
        }
        catch (TaskCanceledException) { }
        catch { /* keep what is on screen */ }
    }

    /// <summary>
    /// Typing signal for the open conversation, so the other agents see the
    /// indicator too.
    /// </summary>
    private void OnReplyInput()
    {
        // On every input, a blank box sends stop and any text sends composing.
        if (_selectedSessionId is not int sid) return;
        if (string.IsNullOrWhiteSpace(_reply)) Presence.StopComposing(sid);
        else Presence.NoteComposing(sid);
    }

    /// <summary>The list of known agents, for the assignment picker.</summary>
    private List<AgentInfo> _agentList = new();

    // Selection, for the bulk edit that reads it
    private readonly HashSet<int> _selectedIds = new();
    /// <summary>
    /// Action name sent to the bulk API; names starting with tag- go to the tag endpoint with the
    /// prefix removed.
    /// </summary>
    private string _bulkAction = "status";
    private string _bulkValue = "";
    /// <summary>
    /// Bulk snooze choice; the value reply means wake on reply and carries no time.
    /// </summary>
    private string _bulkSnooze = "tomorrow";
    private string _bulkTag = "";

    /// <summary>
    /// Empties the bulk value, which ApplyBulkAsync then sends as null.
    /// </summary>
    private void ResetBulkValue() { _bulkValue = ""; }

    /// <summary>Nothing applies before the edit has what it needs.</summary>
    private bool BulkReady
        => _bulkAction switch
        {
            "status" or "priority" or "label-add" or "label-remove" => !string.IsNullOrEmpty(_bulkValue),
            "assign" => true, // empty means unassign
            "tag-set" => true, // empty means a clear
            _ => !string.IsNullOrWhiteSpace(_bulkTag)
        };

    /// <summary>
    /// All over an empty list is true, so the Any check keeps an empty page from reading as all
    /// selected.
    /// </summary>
    private bool AreAllOnPageSelected
        => FilteredSessions.Take(100).All(s => _selectedIds.Contains(s.SessionId))
           && FilteredSessions.Any();

    private void ToggleRow(int sessionId, bool isChecked)
    {
        if (isChecked) _selectedIds.Add(sessionId);
        else _selectedIds.Remove(sessionId);
    }

    /// <summary>Only what is on the page, which is what the count on the button says.</summary>
    private void ToggleSelectAll(ChangeEventArgs e)
    {
        // Only the first 100 filtered rows are added or removed; selections outside them stay.
        var onPage = FilteredSessions.Take(100).Select(s => s.SessionId).ToList();
        if ((bool)(e.Value ?? false)) foreach (var id in onPage) _selectedIds.Add(id);
        else foreach (var id in onPage) _selectedIds.Remove(id);
    }

    /// <summary>
    /// Also clears the last bulk result line.
    /// </summary>
    private void ClearSelection() { _selectedIds.Clear(); _bulkResult = null; }

    private async Task ApplyBulkAsync()
    {
        // Nothing runs while a bulk edit is in progress or with no rows selected.
        if (_bulkRunning || _selectedIds.Count == 0) return;
        _bulkRunning = true;
        _bulkResult = null;
        try
        {
            if (_bulkAction.StartsWith("tag-", StringComparison.Ordinal))
            {
                // Example: action tag-set with the tag " urgent " sends urgent and the operation
                // set.
                var r = await Api.BulkTagSessionsAsync(_selectedIds.ToList(),
                    _bulkTag.Trim(), _bulkAction[4..]);
                _bulkResult = $"updated {r.Updated}"
                    + (r.Forbidden > 0 ? $", {r.Forbidden} not yours" : "")
                    + (r.NotFound > 0 ? $", {r.NotFound} not found" : "");
            }
            else
            {
                // For a snooze, the reply choice means no wake time and the reply flag on; any
                // other choice becomes a UTC wake time computed from local now.
                bool reply = _bulkAction == "status" && _bulkValue == "snoozed" && _bulkSnooze == "reply";
                DateTime? wakeUp = _bulkAction == "status" && _bulkValue == "snoozed" && !reply
                    ? ConversationUi.SnoozeUntilUtc(_bulkSnooze, DateTime.Now) : null;

                // An empty value goes as null, which for assign means unassign.
                var r = await Api.BulkConversationActionAsync(_selectedIds.ToList(), _bulkAction,
                    string.IsNullOrEmpty(_bulkValue) ? null : _bulkValue, wakeUp, reply);
                // Only non-zero counts appear; for example, 8 updated and 2 forbidden reads
                // updated 8, 2 not yours.
                _bulkResult = $"updated {r.Updated}"
                    + (r.Unchanged > 0 ? $", {r.Unchanged} already set" : "")
                    + (r.Forbidden > 0 ? $", {r.Forbidden} not yours" : "")
                    + (r.NotFound > 0 ? $", {r.NotFound} not found" : "")
                    + (r.Failed > 0 ? $", {r.Failed} failed ({r.Error})" : "");
            }
            // The list reloads after a successful call, which also drops selected ids that are no
            // longer in the list.
            await Reload();
        }
        catch (Exception ex) { _bulkResult = "failed: " + ex.Message; }
        finally { _bulkRunning = false; StateHasChanged(); }
    }
}
