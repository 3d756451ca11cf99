/*
 * An admin-only page for registering the web pages that agents see as tabs beside a conversation.
 * It loads the list through IntegrationsApi and shows it in a table with Edit and Delete per row,
 * above a single form that either adds a new app or edits an existing one, depending on _editId.
 * Every handler first clears the previous error and status message, then calls the API, and then
 * reloads the whole list through LoadAsync instead of patching _apps locally. The markup is built
 * by hand in BuildRenderTree, so each render reads the current field state directly.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Both attributes apply, so the user must be signed in and must also be in the Admin role.
/// </summary>
[Authorize]
[Authorize(Roles = "Admin")]
[Route("/dashboard-apps")]
public class DashboardApps : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IntegrationsApi Integrations { get; set; } = default!;

    /// <summary>
    /// Stays null until the first load finishes, which is what makes the table area show
    /// "Loading...". After that it is never null again, because LoadAsync falls back to an empty
    /// list when the call fails.
    /// </summary>
    private List<DashboardAppInfo>? _apps;

    /// <summary>null while adding a new one, the app's id while editing it.</summary>
    private string? _editId;
    /// <summary>
    /// Holds the text of the form inputs. It is written back only on the input's change event, so
    /// it lags behind typing until the field loses focus.
    /// </summary>
    private string _name = "";
    private string _url = "";

    /// <summary>
    /// Error and status are independent, so both banners can show at once, for example when a save
    /// succeeds but the reload after it fails.
    /// </summary>
    private string? _error;
    private string? _status;
    /// <summary>
    /// True only while SaveAsync is running. It disables the Add/Save button so a second click
    /// cannot send a duplicate create or update.
    /// </summary>
    private bool _busy;

    private string Origin => new Uri(Nav.BaseUri).GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// Sequence numbers are fixed per source position, which is how the renderer diffs one render
    /// against the next. Renumbering or reusing them in a different place breaks that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Dashboard Apps - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><h1 class=\"h3\">Dashboard Apps</h1></div>\r\n\r\n");
        builder.AddMarkupContent(5, "<p class=\"text-muted\" style=\"max-width: 75ch;\">\r\n    A dashboard app is a web page of yours - an order lookup, a CRM record, an internal tool - shown as a tab beside every\r\n    conversation. It runs in a sandboxed frame and is sent the open conversation, its contact and the agent's name in the same\r\n    <code>appContext</code> message Chatwoot's dashboard apps receive, so an app written for Chatwoot works here unchanged.\r\n    Addresses must use HTTPS (plain http only for <code>localhost</code> while you build one). Agents pick up a new or changed\r\n    app the next time they load the dashboard.\r\n</p>");

        if (_error is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "alert alert-danger");
            builder.AddAttribute(8, "role", "alert");
            builder.AddAttribute(9, "data-apps-error");
            builder.AddContent(10, _error);
            builder.CloseElement();
        }

        if (_status is not null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-success");
            builder.AddAttribute(13, "role", "status");
            builder.AddContent(14, _status);
            builder.CloseElement();
        }

        // Add / edit form
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card mb-4");
        builder.AddAttribute(17, "style", "max-width: 860px;");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card-header");
        builder.OpenElement(20, "h2");
        builder.AddAttribute(21, "class", "h5 mb-0");
        builder.AddAttribute(22, "style", "font-size: 1rem;");
        builder.AddContent(23, _editId is null ? "Add an app" : "Edit app");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n    ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "card-body");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "row g-2 align-items-end");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "col-md-4");
        builder.AddMarkupContent(31, "<label class=\"form-label\" for=\"app-name\">Tab name</label>\r\n                ");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "id", "app-name");
        builder.AddAttribute(34, "class", "form-control form-control-sm");
        builder.AddAttribute(35, "maxlength", "60");
        builder.AddAttribute(36, "placeholder", "Orders");
        builder.AddAttribute(37, "value", BindConverter.FormatValue(_name));
        // The binder writes the raw input string into _name and triggers a re-render.
        // SetUpdatesAttributeName then tells the renderer that this handler owns "value", so it
        // does not overwrite what the user is typing.
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n            ");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "col-md-6");
        builder.AddMarkupContent(42, "<label class=\"form-label\" for=\"app-url\">Address</label>\r\n                ");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "id", "app-url");
        builder.AddAttribute(45, "class", "form-control form-control-sm");
        builder.AddAttribute(46, "maxlength", "1000");
        builder.AddAttribute(47, "placeholder", "https://apps.example.com/selrito");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_url));
        builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, value => _url = value, _url));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n            ");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "col-md-2 d-flex gap-1");
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(55, "id", "app-save");
        builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Blazor leaves a false boolean attribute out entirely, so the button is enabled whenever
        // _busy is false.
        builder.AddAttribute(57, "disabled", _busy);
        builder.AddContent(58, _editId is null ? "Add" : "Save");
        builder.CloseElement();
        // The Cancel button is only rendered in edit mode. In add mode there is nothing to leave.
        if (_editId is not null)
        {
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(62, "Cancel");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n\r\n");

        // List of registered apps
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "card");
        builder.AddAttribute(66, "style", "max-width: 860px;");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "card-body p-0");

        // There are three states: not loaded yet, loaded with no apps, and loaded with at least
        // one app.
        if (_apps is null)
        {
            builder.AddMarkupContent(69, "<div class=\"p-3 text-muted\">Loading...</div>");
        }
        else if (_apps.Count == 0)
        {
            builder.AddMarkupContent(70, "<div class=\"p-3 text-muted\" data-apps-empty>No dashboard apps yet.</div>");
        }
        else
        {
            builder.OpenElement(71, "table");
            builder.AddAttribute(72, "class", "table table-sm mb-0");
            builder.AddAttribute(73, "data-apps-table");
            builder.AddMarkupContent(74, "<thead><tr><th>Tab</th><th>Address</th><th>Frame sandbox</th><th></th></tr></thead>\r\n                ");
            builder.OpenElement(75, "tbody");
            // The rows are not keyed, so the diff matches them to earlier rows by position. The
            // sequence numbers 76–103 repeat on every pass through the loop, which is the expected
            // pattern for loop bodies.
            foreach (var app in _apps)
            {
                builder.OpenElement(76, "tr");
                builder.AddAttribute(77, "data-app-row", app.Id);

                builder.OpenElement(78, "td");
                builder.AddContent(79, app.Name);
                builder.CloseElement();
                builder.AddMarkupContent(80, "\r\n                            ");

                builder.OpenElement(81, "td");
                builder.AddAttribute(82, "class", "text-break");
                builder.AddAttribute(83, "style", "font-size: .8rem;");
                builder.OpenElement(84, "code");
                builder.AddContent(85, app.Url);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(86, "\r\n                            ");

                builder.OpenElement(87, "td");
                builder.AddAttribute(88, "style", "font-size: .72rem;");
                builder.AddAttribute(89, "class", "text-muted");
                builder.AddContent(90, app.Sandbox);
                builder.CloseElement();
                builder.AddMarkupContent(91, "\r\n                            ");

                builder.OpenElement(92, "td");
                builder.AddAttribute(93, "class", "text-end text-nowrap");
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "class", "btn btn-link btn-sm p-0 me-2");
                // A foreach variable is new on each pass, so each lambda captures the app of its
                // own row rather than the last one in the list.
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(app)));
                builder.AddContent(97, "Edit");
                builder.CloseElement();
                builder.AddMarkupContent(98, "\r\n                                ");
                builder.OpenElement(99, "button");
                builder.AddAttribute(100, "class", "btn btn-link btn-sm p-0 text-danger");
                builder.AddAttribute(101, "data-app-delete", app.Id);
                builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(app)));
                builder.AddContent(103, "Delete");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(104, "\r\n\r\n");
        builder.AddMarkupContent(105, "<details class=\"mt-3\" style=\"max-width: 860px; font-size: .85rem;\"><summary>Writing an app</summary>\r\n    <p class=\"mt-2 mb-1\">Ask for the conversation from inside your page, and listen for the answer:</p>\r\n    <pre class=\"bg-light p-2\" style=\"font-size: .75rem;\">window.addEventListener('message', function (e) {\r\n  if (e.origin !== 'YOUR-SELRITO-ADDRESS') return;\r\n  var msg = JSON.parse(e.data);   // { event: 'appContext', data: { conversation, contact, currentAgent } }\r\n});\r\nwindow.parent.postMessage('chatwoot-dashboard-app:fetch-info', '*');</pre>\r\n    <p class=\"mb-0 text-muted\">The message is also sent each time the frame loads. It is only ever posted to the address registered here.</p></details>");
    }

    /// <summary>
    /// The first render happens before this task completes, so the page appears at once in its
    /// loading state and renders again when the list arrives.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// All exceptions are turned into the error banner. The list is then set to empty, so the page
    /// leaves "Loading..." and shows the empty message alongside the error.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // The page's own origin is sent along with the request. The meaning of the second
            // argument is not shown here.
            _apps = await Integrations.GetDashboardAppsAsync(Origin, true);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _apps = [];
        }
    }

    /// <summary>
    /// Copies the row into the form and clears both banners. Because _editId is now set, the
    /// heading and button switch to edit wording and SaveAsync will call update instead of create.
    /// </summary>
    private void StartEdit(DashboardAppInfo app)
    {
        _editId = app.Id;
        _name = app.Name;
        _url = app.Url;
        _status = null;
        _error = null;
    }

    /// <summary>
    /// Messages are left alone on purpose, so SaveAsync can call this after setting the success
    /// status without erasing it.
    /// </summary>
    private void CancelEdit()
    {
        _editId = null;
        _name = _url = "";
    }

    /// <summary>
    /// Whether this creates or updates is decided only by _editId. The name and address are sent
    /// exactly as the user typed them.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        _status = null;
        try
        {
            if (_editId is null)
                await Integrations.CreateDashboardAppAsync(_name, _url);
            else
                await Integrations.UpdateDashboardAppAsync(_editId, _name, _url);
            // This has to run before CancelEdit, because that call clears both _editId and _name.
            // For example, a name of "  Orders " in add mode gives the status Added "Orders".
            _status = _editId is null ? $"Added \"{_name.Trim()}\"." : "Saved.";
            CancelEdit();
            // If the reload fails, LoadAsync sets _error itself, so the success status and the
            // error both stay visible.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // On failure the form keeps its values and its mode, so the user can correct them and
            // try again.
            _error = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the button is never left disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Unlike SaveAsync, this sets no busy flag. It removes the app by its id and then reloads the
    /// list.
    /// </summary>
    private async Task DeleteAsync(DashboardAppInfo app)
    {
        _error = null;
        _status = null;
        try
        {
            await Integrations.DeleteDashboardAppAsync(app.Id);
            // The name comes from the row object captured by the button, so it is still available
            // after the reload replaces _apps.
            _status = $"Removed \"{app.Name}\".";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }
}
