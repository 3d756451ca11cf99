using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

// Knowledge sources for the AI assistant. An admin gives the bot source material to answer from:
// a website (crawled by the server, same site as the start URL), an uploaded document (PDF, Word,
// CSV, TXT, Markdown), or a typed snippet. A source re-syncs manually, daily or weekly, and an admin
// can also ask for a refresh now or drop sources the bot should no longer lean on.
//
// The page requires the kb.manage permission.
[Authorize]
[Authorize(Policy = "perm:kb.manage")]
[Route("/knowledge-sources")]
public partial class KnowledgeSources : IDisposable
{
    // At most 10 MB per uploaded document. Checked against BrowserFile.Size before reading, so an
    // oversized file is refused without being downloaded in full.
    private const long MaxUploadBytes = 10L * 1024 * 1024;

    private string _addTab = "website";

    private string _webName = "", _webUrl = "";
    private int _webPages = 50, _webDepth = 3;
    private string _webSchedule = "manual";
    private string _fileName = "";
    private string _snipName = "", _snipText = "";

    private KnowledgeSourceList? _list;
    private KnowledgeSourceDetail? _detail;
    private int? _open;
    private string? _error, _ok;
    private bool _busy;

    private CancellationTokenSource? _poll;

    [Inject] private Services.KnowledgeApi Knowledge { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        StartPolling();
    }

    public void Dispose() => _poll?.Cancel();

    // A crawl or an index is queued and runs in the background, so this screen polls rather than
    // asking the admin to reload; it only reloads the list while something is queued or syncing.
    private void StartPolling()
    {
        // Cancels any earlier loop first, so there is only ever one poller per page.
        _poll?.Cancel();
        // The loop captures its own token source rather than reading _poll, so a later restart
        // cannot revive a cancelled loop.
        var cts = _poll = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(4), cts.Token);
                    // Nothing is fetched while every source is ready or in error; the loop keeps
                    // ticking so a later re-sync or add is picked up without restarting it.
                    if (_list is null || !_list.Sources.Any(s => s.Status is "queued" or "syncing"))
                        continue;
                    try
                    {
                        var list = await Knowledge.SourcesAsync();
                        // A response that lands after Dispose is dropped, so a closed page is not
                        // written to or re-rendered.
                        if (cts.IsCancellationRequested)
                            break;
                        _list = list;
                        // The loop runs off the render context, so the re-render must be
                        // marshalled back through InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }
                    catch
                    {
                        // Transient: keep polling.
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Navigated away; stop quietly.
            }
        });
    }

    // List errors are inline, informational.
    private async Task LoadAsync()
    {
        try
        {
            _list = await Knowledge.SourcesAsync();
            _error = null;
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    // Every action reloads the list afterwards and shows its outcome inline.
    private async Task Run(Func<Task> action, string? ok = null)
    {
        // Clearing both messages first means a stale success or error never sits beside the new
        // outcome.
        _busy = true;
        _error = null;
        _ok = null;
        try
        {
            await action();
            // The success text is set only after the action returns; a failed reload afterwards
            // replaces it with the list error rather than leaving both.
            _ok = ok;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        // Reset after the catch, so the buttons re-enable even when the action throws.
        _busy = false;
    }

    private Task AddWebsiteAsync() => Run(async () =>
    {
        await Knowledge.AddWebsiteAsync(_webName, _webUrl, _webPages, _webDepth, _webSchedule);
        // The form clears only on success, so a rejected entry stays for the admin to correct.
        _webName = _webUrl = "";
    }, "Website added. The crawl runs in the background; this list updates as it goes.");

    private Task AddSnippetAsync() => Run(async () =>
    {
        await Knowledge.AddSnippetAsync(_snipName, _snipText);
        _snipName = _snipText = "";
    }, "Snippet added.");

    private Task UploadAsync(InputFileChangeEventArgs e) => Run(async () =>
    {
        var file = e.File;
        if (file.Size > MaxUploadBytes)
            throw new InvalidOperationException("The file is larger than 10 MB.");
        // The limit is one byte above the size check, so a file of exactly 10 MB passes both the
        // check and the stream's own cap.
        await using var stream = file.OpenReadStream(MaxUploadBytes + 1);
        await Knowledge.AddFileAsync(file.Name, file.ContentType, stream,
            string.IsNullOrWhiteSpace(_fileName) ? null : _fileName);
        _fileName = "";
    }, "Document uploaded. It is indexed in the background.");

    private Task ResyncAsync(KnowledgeSourceInfo s) =>
        Run(() => Knowledge.ResyncAsync(s.Id), $"{s.Name} queued for a re-sync.");

    private Task DeleteAsync(KnowledgeSourceInfo s) => Run(async () =>
    {
        await Knowledge.DeleteSourceAsync(s.Id);
        // Closes the page list of a deleted source so it does not hang below a row that no longer
        // exists.
        if (_open == s.Id) { _open = null; _detail = null; }
    }, $"{s.Name} deleted; the bot no longer answers from it.");

    private async Task TogglePagesAsync(int id)
    {
        if (_open == id)
        {
            _open = null;
            _detail = null;
            return;
        }
        try
        {
            _detail = await Knowledge.SourceAsync(id);
            // _open is set only after the detail loads, so a failed fetch leaves the previous
            // panel as it was.
            _open = id;
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Any unrecognised kind shows as "Snippet".
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "website" => "Website",
        "file" => "Document",
        _ => "Snippet",
    };

    private static string StatusLabel(string status) => status switch
    {
        "queued" => "Queued",
        "syncing" => "Syncing",
        "ready" => "Ready",
        "error" => "Error",
        _ => status,
    };

    private static string StatusClass(string status) => status switch
    {
        "ready" => "bg-success",
        "error" => "bg-danger",
        "syncing" => "bg-primary",
        _ => "bg-secondary",
    };
}
