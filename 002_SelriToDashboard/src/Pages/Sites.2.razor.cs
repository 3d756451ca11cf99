/*
 * Renders the admin page that lists widget sites and lets an admin create, edit or delete one,
 * with a live widget preview and the saved site's embed snippet. OnInitializedAsync loads
 * departments and teams, then LoadAsync fetches the site list together with the global look.
 * BuildRenderTree draws everything from those fields and from the current Edit. StartNew or
 * StartEdit fills _edit, and the inputs write straight back into it. SaveAsync turns its strings
 * into a SiteEdit, saves it, reloads the list and reopens the saved row. Each Preview property
 * takes a value from the edit, then from the global look, then from a fixed default, and it skips
 * the edit whenever LookApplies is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// One install, more than one website: per site only what differs from the widget
/// builder (a site key, the sites allowed to use it, its own colours and texts, the
/// default department and the team its conversations go to). What a site leaves blank
/// follows the widget builder.
/// </summary>
[Route("/sites")]
[Authorize]
[Authorize(Roles = "Admin")]
public class Sites : ComponentBase
{
    /// <summary>
    /// Used here only for departments. Sites and teams come through Integrations.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private IntegrationsApi Integrations { get; set; } = default!;
    /// <summary>
    /// Used for two browser calls only: the confirm prompt in DeleteAsync and the clipboard write
    /// in CopyAsync.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Only its BaseUri is read, to build the server origin that goes into the embed snippet.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Stays null until the first LoadAsync finishes, and the table shows "Loading..." until then.
    /// A failed load puts an empty SiteList here, so once loading has run the field is never null
    /// again.
    /// </summary>
    private SiteList? _list;
    /// <summary>
    /// Starts as an empty instance so that placeholders, the preview and the table's colour dots
    /// can read it before anything loads. LoadAsync replaces it with the list's Global, or with a
    /// fresh empty one when that is null.
    /// </summary>
    private SiteGlobalLook _global = new();
    /// <summary>
    /// Filled once in OnInitializedAsync. If that fetch fails it stays empty: the selects then
    /// offer only "None", and RoutingText falls back to showing "#id".
    /// </summary>
    private List<DepartmentInfo> _departments = new();
    private List<TeamInfo> _teams = new();
    /// <summary>The languages the site form offers, by code.</summary>
    private static readonly (string Code, string Name)[] Languages =
    {
        ("en", "English"),
        ("fr", "French"),
        ("de", "German"),
        ("es", "Spanish"),
        ("it", "Italian"),
        ("pt", "Portuguese"),
        ("nl", "Dutch"),
        ("pl", "Polish"),
        ("ru", "Russian"),
        ("tr", "Turkish"),
        ("ar", "Arabic"),
        ("he", "Hebrew"),
        ("ja", "Japanese"),
        ("ko", "Korean"),
        ("zh", "Chinese (Simplified)"),
        ("zh-hant", "Chinese (Traditional)"),
        ("vi", "Vietnamese"),
        ("th", "Thai"),
        ("id", "Indonesian"),
        ("hi", "Hindi"),
    };

    /// <summary>
    /// Holds the editor's working copy. Null means the editor is closed, which hides both the
    /// editor column and the preview/embed column. A null SiteId inside it means a new site that
    /// has not been saved yet.
    /// </summary>
    private Edit? _edit;
    /// <summary>
    /// Name shown in the editor header. It is kept apart from _edit.Name so that typing in the Name
    /// field does not change the header. StartEdit sets it, and StartNew clears it to "".
    /// </summary>
    private string? _editName = "";
    /// <summary>
    /// Site id of the last saved state of the open site. The embed card and Snippet read this value
    /// rather than _edit.SiteKey, so an id typed but not yet saved never appears in the code to
    /// copy. It stays null for a new site until SaveAsync reopens the saved row.
    /// </summary>
    private string? _savedKey;
    /// <summary>
    /// Feed the red and green alerts. Each action clears both before it starts, so only the latest
    /// outcome is shown.
    /// </summary>
    private string? _error, _status;
    /// <summary>
    /// _busy disables the Save button while SaveAsync runs. _copied switches the copy button's
    /// label to "Copied" for about two seconds.
    /// </summary>
    private bool _busy, _copied;

    /// <summary>The origin to use in the embed snippet, taken from the dashboard's base URI.</summary>
    private string ServerOrigin => EmbedSnippet.ServerOrigin(Nav.BaseUri);

    /// <summary>
    /// Same embed snippet as the widget builder and the Integrations page, with the site id.
    /// </summary>
    private string Snippet => EmbedSnippet.ForSite(ServerOrigin, _savedKey ?? "");

    /// <summary>
    /// Hand-written render tree. Each literal sequence number identifies one source position, and
    /// Blazor's diff matches frames between renders by these numbers. Numbers must therefore stay
    /// fixed, and any new frame needs a number of its own. Loops reuse the same numbers on every
    /// pass, which the diff allows. Draw order: title, header, explainer card, alerts, the editor
    /// (only while _edit is set), then the site table.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title through the PageTitle component. Its text is supplied as a
        // ChildContent fragment.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sites - SelriTo Admin")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "page-header");
        builder.AddMarkupContent(5, "<h1 class=\"h3\">Sites</h1>");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(9, "id", "site-new");
        // StartNew replaces any open editor, so unsaved changes in it are dropped without asking.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNew));
        builder.AddContent(11, "+ New site");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "card mb-3");
        builder.AddAttribute(14, "style", "max-width: 1100px; background: #f8fafc;");
        builder.AddAttribute(15, "data-section", "sites-explainer");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "card-body py-2");
        builder.AddAttribute(18, "style", "font-size: .85rem;");
        builder.AddMarkupContent(19, "<strong>One install, several websites.</strong>");
        builder.OpenElement(20, "ul");
        builder.AddAttribute(21, "class", "mb-0 mt-1 ps-3");
        builder.AddMarkupContent(22, "<li>Each site gets its own embed code (<code>data-site-id</code>). A site stores only what differs from "
            + "<a href=\"widget-builder\">Widget Builder</a>; everything it leaves blank follows the global settings.</li>");
        builder.AddMarkupContent(23, "<li>A site can list its own allowed domains: a page on any other website that uses its id is refused. It can also send "
            + "visitors who pick no department to a default department and hand its conversations to a team.</li>");
        builder.AddMarkupContent(24, "<li>The conversation list filters by site and Reports count conversations per site.</li>");
        builder.OpenElement(25, "li");
        builder.AddMarkupContent(26, "Sites are free in any number, and so is the first site's own look. Giving more sites their own look is "
            + "<strong>Premium</strong> ");
        // PlanBadge receives the feature key "multi_brand". What it displays is decided inside
        // that component.
        builder.OpenComponent<PlanBadge>(27);
        builder.AddComponentParameter(28, "Feature", "multi_brand");
        builder.CloseComponent();
        builder.AddMarkupContent(29, "; without it those sites keep working with the global look, and what you set for them is kept.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The error alert shows whatever message the last load, save or delete failure left in
        // _error.
        if (_error != null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "alert alert-danger");
            builder.AddAttribute(32, "role", "alert");
            builder.AddAttribute(33, "data-sites-error");
            builder.AddContent(34, _error);
            builder.CloseElement();
        }
        if (_status != null)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "alert alert-success");
            builder.AddAttribute(37, "role", "status");
            builder.AddAttribute(38, "data-sites-status");
            builder.AddContent(39, _status);
            builder.CloseElement();
        }

        // Everything from here to the matching brace is drawn only while an editor is open.
        if (_edit != null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "row g-3 mb-3");
            builder.AddAttribute(42, "style", "max-width: 1100px;");

            // Editor column
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "col-lg-7");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "card");
            builder.AddAttribute(47, "data-section", "site-editor");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "card-header");
            builder.OpenElement(50, "h2");
            builder.AddAttribute(51, "class", "h5 mb-0");
            builder.AddAttribute(52, "style", "font-size: 1rem;");
            // "Edit " plus the last saved name for an existing site, "New site" when SiteId is
            // null.
            builder.AddContent(53, _edit.SiteId.HasValue ? "Edit " + _editName : "New site");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "card-body");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "row g-2");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "col-md-7");
            builder.AddMarkupContent(60, "<label class=\"form-label\" for=\"site-name\">Name</label>");
            builder.OpenElement(61, "input");
            builder.AddAttribute(62, "id", "site-name");
            builder.AddAttribute(63, "class", "form-control form-control-sm");
            builder.AddAttribute(64, "maxlength", "100");
            builder.AddAttribute(65, "placeholder", "Acme Shop");
            builder.AddAttribute(66, "required");
            builder.AddAttribute(67, "aria-required", "true");
            builder.AddAttribute(68, "value", BindConverter.FormatValue(_edit.Name));
            // CreateBinder on onchange writes the text into _edit.Name when the field commits,
            // usually on blur. SetUpdatesAttributeName marks "value" as the attribute that this
            // event updates, so the renderer does not push an older value back over what the user
            // typed.
            builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.Name = v, _edit.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "col-md-5");
            builder.AddMarkupContent(72, "<label class=\"form-label\" for=\"site-key\">Site id (in the embed code)</label>");
            builder.OpenElement(73, "input");
            builder.AddAttribute(74, "id", "site-key");
            builder.AddAttribute(75, "class", "form-control form-control-sm");
            builder.AddAttribute(76, "maxlength", "50");
            builder.AddAttribute(77, "placeholder", "made from the name");
            builder.AddAttribute(78, "aria-describedby", "site-key-help");
            builder.AddAttribute(79, "value", BindConverter.FormatValue(_edit.SiteKey));
            // SaveAsync passes a blank id to the server as null. What the server then does with it
            // is up to the server; the placeholder only hints at it.
            builder.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.SiteKey = v, _edit.SiteKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(81, "<div id=\"site-key-help\" class=\"form-text\">Lower-case letters, digits, - and _. Changing it breaks embeds that use the old id.</div>");
            builder.CloseElement();

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "col-12");
            builder.AddMarkupContent(84, "<label class=\"form-label\" for=\"site-origins\">Allowed domains (one per line)</label>");
            builder.OpenElement(85, "textarea");
            builder.AddAttribute(86, "id", "site-origins");
            builder.AddAttribute(87, "class", "form-control form-control-sm");
            builder.AddAttribute(88, "rows", "2");
            builder.AddAttribute(89, "placeholder", "shop.example.com&#10;*.example.com");
            builder.AddAttribute(90, "aria-describedby", "site-origins-help");
            builder.AddAttribute(91, "value", BindConverter.FormatValue(_edit.Origins));
            // Free text with one domain per line. SaveAsync splits it into a list; StartEdit
            // rebuilds it by joining with "\n".
            builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.Origins = v, _edit.Origins));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(93, "<div id=\"site-origins-help\" class=\"form-text\">Leave empty to let any website that Widget Builder allows use this id.</div>");
            builder.CloseElement();

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "col-md-6");
            builder.AddMarkupContent(96, "<label class=\"form-label\" for=\"site-department\">Default department</label>");
            builder.OpenElement(97, "select");
            builder.AddAttribute(98, "id", "site-department");
            builder.AddAttribute(99, "class", "form-select form-select-sm");
            builder.AddAttribute(100, "aria-describedby", "site-department-help");
            // DepartmentId is kept as a string so the select can bind to it. "" matches the "None"
            // option, and SaveAsync's int.TryParse turns "" into null.
            builder.AddAttribute(101, "value", BindConverter.FormatValue(_edit.DepartmentId));
            builder.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.DepartmentId = v, _edit.DepartmentId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(103, "option");
            builder.AddAttribute(104, "value", "");
            builder.AddContent(105, "None");
            builder.CloseElement();
            // One option per loaded department, all reusing sequence numbers 106 to 108. With an
            // empty list only "None" is offered.
            foreach (var dep in _departments)
            {
                builder.OpenElement(106, "option");
                builder.AddAttribute(107, "value", dep.DepartmentId);
                builder.AddContent(108, dep.DepartmentName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(109, "<div id=\"site-department-help\" class=\"form-text\">Used when the visitor does not pick one.</div>");
            builder.CloseElement();

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "col-md-6");
            builder.AddMarkupContent(112, "<label class=\"form-label\" for=\"site-team\">Team</label>");
            builder.OpenElement(113, "select");
            builder.AddAttribute(114, "id", "site-team");
            builder.AddAttribute(115, "class", "form-select form-select-sm");
            builder.AddAttribute(116, "value", BindConverter.FormatValue(_edit.TeamId));
            // Works the same way as the department select. The stored string becomes an int or
            // null in SaveAsync.
            builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.TeamId = v, _edit.TeamId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(118, "option");
            builder.AddAttribute(119, "value", "");
            builder.AddContent(120, "None");
            builder.CloseElement();
            foreach (var team in _teams)
            {
                builder.OpenElement(121, "option");
                builder.AddAttribute(122, "value", team.TeamId);
                builder.AddContent(123, team.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Look
            builder.OpenElement(124, "fieldset");
            builder.AddAttribute(125, "class", "mt-3");
            builder.AddAttribute(126, "data-section", "site-look");
            builder.AddMarkupContent(127, "<legend class=\"h6 mb-1\" style=\"font-size: .9rem;\">Look (blank = follow Widget Builder)</legend>");
            // Shown when this site may not use its own look on this edition, as decided by
            // LookApplies. The fields below stay editable, and their values are still saved.
            if (!LookApplies)
            {
                builder.AddMarkupContent(128, "<div class=\"alert alert-warning py-1 px-2 mb-2\" style=\"font-size: .8rem;\" role=\"note\" data-site-look-inactive>"
                    + "On this edition only the first site has its own look, so this site's widget shows the global look. "
                    + "What you set here is kept and applies on Premium.</div>");
            }
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "row g-2");

            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "col-md-6");
            builder.AddMarkupContent(133, "<label class=\"form-label\" for=\"site-color\">Primary colour</label>");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "d-flex gap-2");
            builder.OpenElement(136, "input");
            builder.AddAttribute(137, "id", "site-color-picker");
            builder.AddAttribute(138, "type", "color");
            builder.AddAttribute(139, "class", "form-control form-control-sm form-control-color");
            builder.AddAttribute(140, "aria-label", "Pick the primary colour");
            // A colour input only accepts a full #rrggbb value. ValidColor therefore normalizes
            // the site colour (for example "#ABC" becomes "#aabbcc"), falling back to the global
            // colour and then to "#0d0d0d" when neither is valid.
            builder.AddAttribute(141, "value", ValidColor(_edit.PrimaryColor) ?? ValidColor(_global.PrimaryColor) ?? "#0d0d0d");
            // The picker writes into the same PrimaryColor field as the text box next to it, so
            // either one can be used and both show the same value.
            builder.AddAttribute(142, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _edit.PrimaryColor = e.Value?.ToString()));
            builder.CloseElement();
            builder.OpenElement(143, "input");
            builder.AddAttribute(144, "id", "site-color");
            builder.AddAttribute(145, "class", "form-control form-control-sm");
            builder.AddAttribute(146, "maxlength", "7");
            // An empty colour box shows the global colour, or the default when there is none, as a
            // hint of what blank will give.
            builder.AddAttribute(147, "placeholder", _global.PrimaryColor ?? "#0d0d0d");
            builder.AddAttribute(148, "value", BindConverter.FormatValue(_edit.PrimaryColor));
            // Bound on oninput instead of onchange, so the preview header and button recolour on
            // every keystroke. Partial values such as "#12" fail ValidColor, and the preview falls
            // back until the value is complete.
            builder.AddAttribute(149, "oninput", EventCallback.Factory.CreateBinder(this, v => _edit.PrimaryColor = v, _edit.PrimaryColor));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "col-md-6");
            builder.AddMarkupContent(152, "<label class=\"form-label\" for=\"site-title\">Header title</label>");
            builder.OpenElement(153, "input");
            builder.AddAttribute(154, "id", "site-title");
            builder.AddAttribute(155, "class", "form-control form-control-sm");
            builder.AddAttribute(156, "maxlength", "60");
            builder.AddAttribute(157, "placeholder", "Chat with us");
            builder.AddAttribute(158, "value", BindConverter.FormatValue(_edit.Title));
            // oninput here too, because PreviewTitle reads this field. The greeting below does the
            // same for PreviewGreeting.
            builder.AddAttribute(159, "oninput", EventCallback.Factory.CreateBinder(this, v => _edit.Title = v, _edit.Title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "col-md-6");
            builder.AddMarkupContent(162, "<label class=\"form-label\" for=\"site-greeting\">Greeting</label>");
            builder.OpenElement(163, "input");
            builder.AddAttribute(164, "id", "site-greeting");
            builder.AddAttribute(165, "class", "form-control form-control-sm");
            builder.AddAttribute(166, "maxlength", "200");
            builder.AddAttribute(167, "placeholder", _global.Greeting ?? "We typically reply within minutes");
            builder.AddAttribute(168, "value", BindConverter.FormatValue(_edit.Greeting));
            builder.AddAttribute(169, "oninput", EventCallback.Factory.CreateBinder(this, v => _edit.Greeting = v, _edit.Greeting));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "col-md-6");
            builder.AddMarkupContent(172, "<label class=\"form-label\" for=\"site-offline\">Offline message</label>");
            builder.OpenElement(173, "input");
            builder.AddAttribute(174, "id", "site-offline");
            builder.AddAttribute(175, "class", "form-control form-control-sm");
            builder.AddAttribute(176, "maxlength", "500");
            builder.AddAttribute(177, "placeholder", _global.OfflineMessage ?? "Leave us a message");
            builder.AddAttribute(178, "value", BindConverter.FormatValue(_edit.OfflineMessage));
            // The offline message is not part of the preview, so this field uses onchange like the
            // routing fields.
            builder.AddAttribute(179, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.OfflineMessage = v, _edit.OfflineMessage));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "col-md-4");
            builder.AddMarkupContent(182, "<label class=\"form-label\" for=\"site-position\">Position</label>");
            builder.OpenElement(183, "select");
            builder.AddAttribute(184, "id", "site-position");
            builder.AddAttribute(185, "class", "form-select form-select-sm");
            // "" stands for following the Widget Builder. Blank turns it into null on save, and
            // StartEdit maps a null position back to "".
            builder.AddAttribute(186, "value", BindConverter.FormatValue(_edit.Position));
            builder.AddAttribute(187, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.Position = v, _edit.Position));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(188, "option");
            builder.AddAttribute(189, "value", "");
            builder.AddContent(190, "Follow Widget Builder");
            builder.CloseElement();
            builder.OpenElement(191, "option");
            builder.AddAttribute(192, "value", "bottom-right");
            builder.AddContent(193, "Bottom right");
            builder.CloseElement();
            builder.OpenElement(194, "option");
            builder.AddAttribute(195, "value", "bottom-left");
            builder.AddContent(196, "Bottom left");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(197, "div");
            builder.AddAttribute(198, "class", "col-md-4");
            builder.AddMarkupContent(199, "<label class=\"form-label\" for=\"site-locale\">Language</label>");
            builder.OpenElement(200, "select");
            builder.AddAttribute(201, "id", "site-locale");
            builder.AddAttribute(202, "class", "form-select form-select-sm");
            builder.AddAttribute(203, "value", BindConverter.FormatValue(_edit.Locale));
            builder.AddAttribute(204, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.Locale = v, _edit.Locale));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(205, "option");
            builder.AddAttribute(206, "value", "");
            builder.AddContent(207, "The visitor's browser");
            builder.CloseElement();
            // One option per entry in Languages, with the language code as the value. The leading
            // "" option leaves the language to the visitor's browser.
            foreach (var (code, name) in Languages)
            {
                builder.OpenElement(208, "option");
                builder.AddAttribute(209, "value", code);
                builder.AddContent(210, name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(211, "div");
            builder.AddAttribute(212, "class", "col-md-4");
            builder.AddMarkupContent(213, "<label class=\"form-label\" for=\"site-require-email\">Require email</label>");
            builder.OpenElement(214, "select");
            builder.AddAttribute(215, "id", "site-require-email");
            builder.AddAttribute(216, "class", "form-select form-select-sm");
            builder.AddAttribute(217, "value", BindConverter.FormatValue(_edit.RequireEmail));
            // One of three strings: "" (follow the Widget Builder), "true" or "false". Tri turns
            // them into bool? in SaveAsync, and TriText turns them back in StartEdit. The four
            // selects below use the same scheme.
            builder.AddAttribute(218, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.RequireEmail = v, _edit.RequireEmail));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(219, "option");
            builder.AddAttribute(220, "value", "");
            builder.AddContent(221, "Follow Widget Builder");
            builder.CloseElement();
            builder.OpenElement(222, "option");
            builder.AddAttribute(223, "value", "true");
            builder.AddContent(224, "Yes");
            builder.CloseElement();
            builder.OpenElement(225, "option");
            builder.AddAttribute(226, "value", "false");
            builder.AddContent(227, "No");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "col-md-4");
            builder.AddMarkupContent(230, "<label class=\"form-label\" for=\"site-show-department\">Department selector</label>");
            builder.OpenElement(231, "select");
            builder.AddAttribute(232, "id", "site-show-department");
            builder.AddAttribute(233, "class", "form-select form-select-sm");
            builder.AddAttribute(234, "value", BindConverter.FormatValue(_edit.ShowDepartment));
            builder.AddAttribute(235, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.ShowDepartment = v, _edit.ShowDepartment));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(236, "option");
            builder.AddAttribute(237, "value", "");
            builder.AddContent(238, "Follow Widget Builder");
            builder.CloseElement();
            builder.OpenElement(239, "option");
            builder.AddAttribute(240, "value", "true");
            builder.AddContent(241, "Show");
            builder.CloseElement();
            builder.OpenElement(242, "option");
            builder.AddAttribute(243, "value", "false");
            builder.AddContent(244, "Hide");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "col-md-4");
            builder.AddMarkupContent(247, "<label class=\"form-label\" for=\"site-prechat\">Custom pre-chat questions</label>");
            builder.OpenElement(248, "select");
            builder.AddAttribute(249, "id", "site-prechat");
            builder.AddAttribute(250, "class", "form-select form-select-sm");
            // This select offers only "" and "false", so from here a site can either follow the
            // default or switch pre-chat questions off.
            builder.AddAttribute(251, "value", BindConverter.FormatValue(_edit.PreChatFields));
            builder.AddAttribute(252, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.PreChatFields = v, _edit.PreChatFields));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(253, "option");
            builder.AddAttribute(254, "value", "");
            builder.AddContent(255, "Ask them");
            builder.CloseElement();
            builder.OpenElement(256, "option");
            builder.AddAttribute(257, "value", "false");
            builder.AddContent(258, "Do not ask on this site");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(259, "div");
            builder.AddAttribute(260, "class", "col-md-4");
            builder.AddMarkupContent(261, "<label class=\"form-label\" for=\"site-powered\">\"Powered by SelriTo\"</label>");
            builder.OpenElement(262, "select");
            builder.AddAttribute(263, "id", "site-powered");
            builder.AddAttribute(264, "class", "form-select form-select-sm");
            builder.AddAttribute(265, "aria-describedby", "site-powered-help");
            builder.AddAttribute(266, "value", BindConverter.FormatValue(_edit.ShowPoweredBy));
            builder.AddAttribute(267, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.ShowPoweredBy = v, _edit.ShowPoweredBy));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(268, "option");
            builder.AddAttribute(269, "value", "");
            builder.AddContent(270, "Follow Widget Builder");
            builder.CloseElement();
            builder.OpenElement(271, "option");
            builder.AddAttribute(272, "value", "true");
            builder.AddContent(273, "Show");
            builder.CloseElement();
            builder.OpenElement(274, "option");
            builder.AddAttribute(275, "value", "false");
            builder.AddContent(276, "Hide");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(277, "<div id=\"site-powered-help\" class=\"form-text\">Hiding it needs Premium.</div>");
            builder.CloseElement();

            builder.OpenElement(278, "div");
            builder.AddAttribute(279, "class", "col-md-4");
            builder.AddMarkupContent(280, "<label class=\"form-label\" for=\"site-botflow\">Bot flow</label>");
            builder.OpenElement(281, "select");
            builder.AddAttribute(282, "id", "site-botflow");
            builder.AddAttribute(283, "class", "form-select form-select-sm");
            builder.AddAttribute(284, "value", BindConverter.FormatValue(_edit.BotFlow));
            builder.AddAttribute(285, "onchange", EventCallback.Factory.CreateBinder(this, v => _edit.BotFlow = v, _edit.BotFlow));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(286, "option");
            builder.AddAttribute(287, "value", "");
            builder.AddContent(288, "Run the active flow");
            builder.CloseElement();
            builder.OpenElement(289, "option");
            builder.AddAttribute(290, "value", "false");
            builder.AddContent(291, "Not on this site");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "d-flex gap-2 mt-3");
            builder.OpenElement(294, "button");
            builder.AddAttribute(295, "type", "button");
            builder.AddAttribute(296, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(297, "id", "site-save");
            // Starts SaveAsync. _busy disables the button while that save is running.
            builder.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddAttribute(299, "disabled", _busy);
            builder.AddContent(300, "Save site");
            builder.CloseElement();
            builder.OpenElement(301, "button");
            builder.AddAttribute(302, "type", "button");
            builder.AddAttribute(303, "class", "btn btn-outline-secondary btn-sm");
            // Cancel closes the editor without saving anything.
            builder.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(305, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Preview and embed column
            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "col-lg-5");
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "card mb-3");
            builder.AddAttribute(310, "data-section", "site-preview");
            builder.AddMarkupContent(311, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Preview</h2></div>");
            builder.OpenElement(312, "div");
            builder.AddAttribute(313, "class", "card-body");
            builder.AddAttribute(314, "style", "min-height: 300px; background: #f8f9fa; position: relative;");
            builder.AddAttribute(315, "role", "img");
            // Screen readers get the same computed title, colour and position that the drawing
            // uses.
            builder.AddAttribute(316, "aria-label", $"Widget preview: {PreviewTitle}, {PreviewColor}, {PreviewPosition}");

            // Any position other than "bottom-left" is drawn on the right, including the
            // "bottom-right" default.
            var side = PreviewPosition == "bottom-left" ? "left: 16px" : "right: 16px";
            builder.OpenElement(317, "div");
            builder.AddAttribute(318, "style", "position: absolute; " + side + "; bottom: 86px; "
                + "width: 270px; background: white; border-radius: 12px; box-shadow: 0 4px 24px rgba(0,0,0,.15); overflow: hidden;");
            builder.OpenElement(319, "div");
            // PreviewColor and PreviewText are always 7-character hex strings, so they can be put
            // into the style string directly.
            builder.AddAttribute(320, "style", "background: " + PreviewColor + "; color: " + PreviewText + "; padding: 14px;");
            builder.AddAttribute(321, "data-preview-header");
            builder.AddAttribute(322, "data-preview-color", PreviewColor);
            builder.OpenElement(323, "strong");
            builder.AddAttribute(324, "style", "font-size: .95rem;");
            builder.AddAttribute(325, "data-preview-title");
            builder.AddContent(326, PreviewTitle);
            builder.CloseElement();
            builder.AddMarkupContent(327, "<br>");
            builder.OpenElement(328, "small");
            builder.AddAttribute(329, "style", "opacity: .9");
            builder.AddAttribute(330, "data-preview-greeting");
            builder.AddContent(331, PreviewGreeting);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(332, "div");
            builder.AddAttribute(333, "style", "padding: 14px; font-size: .8rem; color: #1f2937;");
            builder.AddMarkupContent(334, "<div style=\"border: 1px solid #d1d5db; border-radius: 6px; padding: 6px 8px; margin-bottom: 6px;\">Your name</div>");
            // The email box appears only when the resolved require-email setting is true.
            if (PreviewRequireEmail)
            {
                builder.AddMarkupContent(335, "<div style=\"border: 1px solid #d1d5db; border-radius: 6px; padding: 6px 8px;\">Email *</div>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(336, "div");
            builder.AddAttribute(337, "style", "position: absolute; " + side + "; bottom: 16px; "
                + "width: 56px; height: 56px; border-radius: 50%; background: " + PreviewColor + "; box-shadow: 0 4px 12px rgba(0,0,0,.2); "
                + "display: flex; align-items: center; justify-content: center;");
            builder.OpenElement(338, "svg");
            builder.AddAttribute(339, "width", "26");
            builder.AddAttribute(340, "height", "26");
            builder.AddAttribute(341, "viewBox", "0 0 24 24");
            builder.AddAttribute(342, "fill", "none");
            // The icon stroke uses the same contrast colour as the header text, so it stays
            // readable on the button colour.
            builder.AddAttribute(343, "stroke", PreviewText);
            builder.AddAttribute(344, "stroke-width", "2");
            builder.AddAttribute(345, "aria-hidden", "true");
            builder.AddMarkupContent(346, "<path d=\"M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z\"></path>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Shown only for a site that has been saved and has a saved id. A brand-new site gets
            // this card only after SaveAsync reopens it through StartEdit.
            if (_edit.SiteId.HasValue && !string.IsNullOrEmpty(_savedKey))
            {
                builder.OpenElement(347, "div");
                builder.AddAttribute(348, "class", "card");
                builder.AddAttribute(349, "data-section", "site-embed");
                builder.OpenElement(350, "div");
                builder.AddAttribute(351, "class", "card-header d-flex justify-content-between align-items-center");
                builder.AddMarkupContent(352, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Embed code for this site</h2>");
                builder.OpenElement(353, "button");
                builder.AddAttribute(354, "type", "button");
                builder.AddAttribute(355, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(356, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
                builder.AddAttribute(357, "id", "site-copy");
                builder.AddContent(358, _copied ? "Copied" : "Copy");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(359, "div");
                builder.AddAttribute(360, "class", "card-body");
                builder.OpenElement(361, "pre");
                builder.AddAttribute(362, "class", "bg-dark text-light p-3 rounded mb-2");
                builder.AddAttribute(363, "style", "font-size: .75rem; overflow-x: auto;");
                builder.AddAttribute(364, "tabindex", "0");
                builder.AddAttribute(365, "aria-label", "Embed code");
                builder.OpenElement(366, "code");
                builder.AddAttribute(367, "data-site-snippet");
                // AddContent encodes its text, so the snippet is displayed as code rather than
                // parsed as markup.
                builder.AddContent(368, Snippet);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(369, "p");
                builder.AddAttribute(370, "class", "text-muted small mb-0");
                builder.AddContent(371, "Or from script: ");
                builder.OpenElement(372, "code");
                builder.AddContent(373, "SelriTo.init({ serverUrl, siteId: '");
                // The saved id is inserted as text content, so it is encoded the same way as the
                // snippet.
                builder.AddContent(374, _savedKey);
                builder.AddContent(375, "' })");
                builder.CloseElement();
                builder.AddContent(376, " (");
                builder.AddMarkupContent(377, "<code>ZChat.init</code> works too).");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(378, "div");
        builder.AddAttribute(379, "class", "card");
        builder.AddAttribute(380, "style", "max-width: 1100px;");
        builder.OpenElement(381, "div");
        builder.AddAttribute(382, "class", "card-body p-0");
        // Three states: null before the first load finishes, an empty list (including after a
        // failed load), or the table.
        if (_list == null)
        {
            builder.AddMarkupContent(383, "<div class=\"p-3 text-muted\">Loading...</div>");
        }
        else if (_list.Sites.Count == 0)
        {
            builder.AddMarkupContent(384, "<div class=\"p-3 text-muted\" data-sites-empty>No sites yet. Embeds without a site id use the Widget Builder settings, as before.</div>");
        }
        else
        {
            builder.OpenElement(385, "table");
            builder.AddAttribute(386, "class", "table mb-0");
            builder.AddAttribute(387, "style", "font-size: .85rem;");
            builder.AddAttribute(388, "data-sites-table");
            builder.AddMarkupContent(389, "<caption class=\"visually-hidden\">Widget sites</caption>");
            builder.AddMarkupContent(390, "<thead><tr><th scope=\"col\">Site</th><th scope=\"col\">Allowed domains</th><th scope=\"col\">Routing</th>"
                + "<th scope=\"col\">Look</th><th scope=\"col\">Conversations</th><th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th></tr></thead>");
            builder.OpenElement(391, "tbody");
            // One row per site. Inside the loop the sequence numbers repeat, which the diff allows
            // for loops.
            foreach (var s in _list.Sites)
            {
                builder.OpenElement(392, "tr");
                builder.AddAttribute(393, "data-site-row", s.SiteId);

                builder.OpenElement(394, "td");
                builder.OpenElement(395, "span");
                builder.AddAttribute(396, "class", "d-inline-block rounded-circle me-1");
                // Dot colour falls back from the site's colour to the global colour to "#0d0d0d".
                // It uses the stored string as-is, without ValidColor.
                builder.AddAttribute(397, "style", "width: 10px; height: 10px; background: " + (s.PrimaryColor ?? _global.PrimaryColor ?? "#0d0d0d") + ";");
                builder.AddAttribute(398, "aria-hidden", "true");
                builder.CloseElement();
                builder.OpenElement(399, "strong");
                builder.AddContent(400, s.Name);
                builder.CloseElement();
                builder.OpenElement(401, "div");
                builder.AddAttribute(402, "class", "text-muted");
                builder.AddAttribute(403, "style", "font-size: .75rem;");
                builder.OpenElement(404, "code");
                builder.AddContent(405, s.SiteKey);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(406, "td");
                // An empty list is shown as "any allowed website", matching the editor's help text
                // for blank domains.
                builder.AddContent(407, s.AllowedOrigins.Count == 0 ? "any allowed website" : string.Join(", ", s.AllowedOrigins));
                builder.CloseElement();

                builder.OpenElement(408, "td");
                builder.AddContent(409, RoutingText(s));
                builder.CloseElement();

                builder.OpenElement(410, "td");
                builder.AddAttribute(411, "data-site-look", s.OwnLook ? "own" : "global");
                // Three cases. With no look overrides the cell reads "global". With overrides and
                // OwnLook it reads "own look". With overrides but no OwnLook it reads "global"
                // plus a Premium note. The data-site-look attribute depends on OwnLook alone.
                if (!s.HasLookOverrides)
                    builder.AddMarkupContent(412, "<span class=\"text-muted\">global</span>");
                else if (s.OwnLook)
                    builder.AddMarkupContent(413, "<span>own look</span>");
                else
                    builder.AddMarkupContent(414, "<span class=\"text-muted\">global (own look on Premium)</span>");
                builder.CloseElement();

                builder.OpenElement(415, "td");
                builder.OpenElement(416, "a");
                // Opens the conversation list filtered to this site's numeric id.
                builder.AddAttribute(417, "href", $"sessions?site={s.SiteId}");
                builder.AddContent(418, "open");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(419, "td");
                builder.AddAttribute(420, "class", "text-end text-nowrap");
                builder.OpenElement(421, "button");
                builder.AddAttribute(422, "type", "button");
                builder.AddAttribute(423, "class", "btn btn-link btn-sm p-0 me-2");
                // Each pass of the foreach has its own s, so each row's Edit and Delete handlers
                // act on that row's site.
                builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(s)));
                builder.AddAttribute(425, "aria-label", "Edit " + s.Name);
                builder.AddContent(426, "Edit");
                builder.CloseElement();
                builder.AddContent(427, " ");
                builder.OpenElement(428, "button");
                builder.AddAttribute(429, "type", "button");
                builder.AddAttribute(430, "class", "btn btn-link btn-sm p-0 text-danger");
                builder.AddAttribute(431, "data-site-delete", s.SiteId);
                builder.AddAttribute(432, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(s)));
                builder.AddAttribute(433, "aria-label", "Delete " + s.Name);
                builder.AddContent(434, "Delete");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Departments and teams are fetched first, and each failure is swallowed on its own, leaving
    /// an empty list. The site list loads last, so RoutingText can already resolve names when the
    /// table first appears.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try { _departments = await Api.GetDepartmentsAsync(); } catch { }
        try { _teams = await Integrations.GetTeamsAsync(); } catch { }
        await LoadAsync();
    }

    /// <summary>
    /// Refetches the site list and the global look. It is called at start-up, after a save and
    /// after a delete.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // On failure the message goes to _error and an empty SiteList replaces the list, so
            // the page shows "No sites yet" next to the error rather than staying on "Loading...".
            _list = await Integrations.GetSitesAsync();
            _global = _list.Global ?? new SiteGlobalLook();
        }
        catch (Exception ex) { _error = ex.Message; _list = new SiteList(); }
    }

    /// <summary>
    /// Whether the site being edited uses its own look on this edition (multi-brand, or
    /// one of the first free own looks by site id) or the global one.
    /// </summary>
    private bool LookApplies
    {
        // Decides whether the open site's own look fields take effect in the preview.
        get
        {
            // No restriction applies when the list has not loaded, when multi-brand is on, or when
            // no editor is open.
            if (_list == null || _list.MultiBrand || _edit == null) return true;
            // The sites that may keep their own look, lowest site ids first.
            var own = _list.Sites.OrderBy(s => s.SiteId)
                .Take(_list.FreeOwnLooks).Select(s => s.SiteId).ToList();
            // Example with FreeOwnLooks 1 and sites 3, 7 and 9: own is [3]. Editing site 3 gives
            // true and site 7 gives false. A new site gives 1 < 1, which is false. With no sites
            // yet, own is empty and 0 < 1 gives true. With FreeOwnLooks 0 every case gives false.
            return _edit.SiteId.HasValue ? own.Contains(_edit.SiteId.Value) : own.Count < _list.FreeOwnLooks;
        }
    }

    /// <summary>A #rgb or #rrggbb colour as lower-case #rrggbb, or null when it is not one.</summary>
    private static string? ValidColor(string? c) =>
        c == null || !Regex.IsMatch(c.Trim(), "^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")
            ? null
            : Expand(c.Trim().ToLowerInvariant());

    /// <summary>
    /// Only a 4-character value such as "#abc" is doubled into "#aabbcc". ValidColor calls this
    /// only after its pattern has matched, so the input is always 4 or 7 characters long.
    /// </summary>
    private static string Expand(string c) =>
        c.Length != 4 ? c : $"#{c[1]}{c[1]}{c[2]}{c[2]}{c[3]}{c[3]}";

    /// <summary>
    /// Always a 7-character "#rrggbb" value, which PreviewText relies on when it cuts the string
    /// into channels. An invalid site colour falls through to the global colour, then to "#0d0d0d".
    /// </summary>
    private string PreviewColor =>
        (LookApplies ? ValidColor(_edit?.PrimaryColor) : null) ?? ValidColor(_global.PrimaryColor) ?? "#0d0d0d";
    /// <summary>
    /// Uses the site's trimmed title, or the fixed text "Chat with us", which is also the title
    /// field's placeholder. No global title is read here.
    /// </summary>
    private string PreviewTitle =>
        (LookApplies ? Blank(_edit?.Title) : null) ?? "Chat with us";
    /// <summary>
    /// The site greeting, then the global greeting, then the default text. This is the same chain
    /// the greeting field's placeholder shows.
    /// </summary>
    private string PreviewGreeting =>
        (LookApplies ? Blank(_edit?.Greeting) : null) ?? (_global.Greeting ?? "We typically reply within minutes");
    /// <summary>
    /// Whitespace-only or "" from the select counts as unset, and the value falls through to the
    /// global position, then to "bottom-right".
    /// </summary>
    private string PreviewPosition =>
        (LookApplies ? Blank(_edit?.Position) : null) ?? (_global.Position ?? "bottom-right");
    /// <summary>
    /// Tri maps "" to null, so a "Follow" choice falls through to the global flag. If that is null
    /// as well, the email box is hidden.
    /// </summary>
    private bool PreviewRequireEmail =>
        (LookApplies ? Tri(_edit?.RequireEmail) : null) ?? _global.RequireEmail ?? false;

    /// <summary>
    /// Dark or white text by the preview colour's luminance, so a light colour does not
    /// get near-white text.
    /// </summary>
    private string PreviewText
    {
        // Computes the relative luminance of the preview colour and compares two ratios built from
        // it. When the left ratio is smaller, the text is dark; otherwise it is white.
        get
        {
            var color = PreviewColor;
            double Channel(int i)
            {
                // Channel i reads hex digit pair i after the "#". For "#336699", i=1 reads "66",
                // which is 102/255, about 0.4.
                var c = Convert.ToInt32(color.Substring(1 + i * 2, 2), 16) / 255.0;
                // The standard sRGB step that turns a 0..1 channel into linear light: a straight
                // division for very dark values, a power curve above that.
                return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            // Relative luminance weights green most and blue least, so a pure green looks far
            // brighter than a pure blue of the same channel value.
            double luminance = 0.2126 * Channel(0) + 0.7152 * Channel(1) + 0.0722 * Channel(2);
            // For "#0d0d0d" the luminance is about 0.004. That gives 1.05/0.054 ≈ 19.4 against
            // 0.054/0.0637 ≈ 0.85, so white text. For "#ffffff" the luminance is 1, giving 1.0
            // against about 16.5, so "#111827".
            return 1.05 / (luminance + 0.05) < (luminance + 0.05) / 0.0637
                ? "#111827" : "#ffffff";
        }
    }

    /// <summary>
    /// Turns null, "" or "   " into null, and " Shop " into "Shop". It is used both when saving and
    /// when the preview resolves values.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>
    /// Only the exact strings "true" and "false" map to values. Anything else, "" included, means
    /// follow the Widget Builder.
    /// </summary>
    private static bool? Tri(string? v) => v switch { "true" => true, "false" => false, _ => null };
    /// <summary>
    /// The inverse of Tri, so null, true and false map onto the "", "true" and "false" option
    /// values.
    /// </summary>
    private static string TriText(bool? v) => v == null ? "" : v.Value ? "true" : "false";

    /// <summary>
    /// What a site sends conversations to, spelled out for the list.
    /// </summary>
    private string RoutingText(SiteInfo s)
    {
        // Builds the table's routing text from up to two parts. Example: department 4 named Sales
        // plus team 9 not among the loaded teams gives "department Sales, team #9".
        var parts = new List<string>();
        // A null DepartmentId fails the pattern and adds no part. The same holds for TeamId below.
        if (s.DepartmentId is int d)
        {
            var dep = _departments.FirstOrDefault(x => x.DepartmentId == d);
            parts.Add("department " + (dep?.DepartmentName ?? $"#{d}"));
        }
        if (s.TeamId is int t)
        {
            var team = _teams.FirstOrDefault(x => x.TeamId == t);
            parts.Add("team " + (team?.Name ?? $"#{t}"));
        }
        // With neither part set, conversations are routed by the visitor's own choice.
        return parts.Count == 0 ? "as visitors choose" : string.Join(", ", parts);
    }

    /// <summary>
    /// Opens an empty editor. Because SiteId stays null, SaveAsync will create a new site.
    /// </summary>
    private void StartNew()
    {
        _edit = new Edit();
        _editName = "";
        // With no saved id the embed card stays hidden until the first save.
        _savedKey = null;
        _status = _error = null;
    }

    /// <summary>
    /// Copies a listed site into a fresh Edit, so later typing does not touch the list's SiteInfo
    /// until a save and reload.
    /// </summary>
    private void StartEdit(SiteInfo s)
    {
        // Nullable ints and strings become "" so they match the selects' blank options. The
        // booleans go through TriText, and the domain list is joined into one line per domain.
        _edit = new Edit
        {
            SiteId = s.SiteId,
            Name = s.Name,
            SiteKey = s.SiteKey,
            Origins = string.Join("\n", s.AllowedOrigins),
            DepartmentId = s.DepartmentId?.ToString() ?? "",
            TeamId = s.TeamId?.ToString() ?? "",
            PrimaryColor = s.PrimaryColor,
            Title = s.Title,
            Greeting = s.Greeting,
            OfflineMessage = s.OfflineMessage,
            Position = s.Position ?? "",
            Locale = s.Locale ?? "",
            RequireEmail = TriText(s.RequireEmail),
            ShowDepartment = TriText(s.ShowDepartment),
            PreChatFields = TriText(s.PreChatFields),
            ShowPoweredBy = TriText(s.ShowPoweredBy),
            BotFlow = TriText(s.BotFlow),
        };
        _editName = s.Name;
        _savedKey = s.SiteKey;
        // Clearing _status here is why SaveAsync sets its success message a second time, after
        // reopening the row.
        _status = _error = null;
    }

    /// <summary>The editor's fields; a tri-state cell is <c>false</c>, <c>true</c> or blank (follow the widget builder).</summary>
    private sealed class Edit
    {
        /// <summary>
        /// Null while creating a site; set when editing one. It is passed to SaveSiteAsync to tell
        /// creation and update apart.
        /// </summary>
        public int? SiteId { get; set; }
        public string Name { get; set; } = "";
        public string? SiteKey { get; set; }
        public string? Origins { get; set; }
        /// <summary>
        /// Kept as strings for select binding, with "" meaning none. SaveAsync parses them with
        /// int.TryParse.
        /// </summary>
        public string DepartmentId { get; set; } = "";
        public string TeamId { get; set; } = "";
        public string? PrimaryColor { get; set; }
        public string? Title { get; set; }
        public string? Greeting { get; set; }
        public string? OfflineMessage { get; set; }
        public string Position { get; set; } = "";
        public string Locale { get; set; } = "";
        /// <summary>
        /// This and the four properties after it hold the tri-state strings "", "true" or "false".
        /// </summary>
        public string RequireEmail { get; set; } = "";
        public string ShowDepartment { get; set; } = "";
        public string PreChatFields { get; set; } = "";
        public string ShowPoweredBy { get; set; } = "";
        public string BotFlow { get; set; } = "";
    }

    /// <summary>
    /// Closes the editor and forgets the saved id. Any alert already shown is left in place.
    /// </summary>
    private void Cancel()
    {
        _edit = null;
        _savedKey = null;
    }

    /// <summary>
    /// Saves the open editor, reloads the list, and keeps the editor open on the saved site.
    /// </summary>
    private async Task SaveAsync()
    {
        // Nothing happens when no editor is open.
        if (_edit == null) return;
        _busy = true;
        _error = _status = null;
        try
        {
            // Converts the form strings into the request. Blank fields become null. Domains are
            // split on newlines with empty lines dropped and entries trimmed, so "a.com\n\n
            // *.b.com \r" becomes ["a.com", "*.b.com"]. Ids go through int.TryParse, and tri-state
            // selects go through Tri.
            var content = new SiteEdit
            {
                Name = _edit.Name,
                SiteKey = Blank(_edit.SiteKey),
                AllowedOrigins = (_edit.Origins ?? "")
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                DepartmentId = int.TryParse(_edit.DepartmentId, out var d) ? d : null,
                TeamId = int.TryParse(_edit.TeamId, out var t) ? t : null,
                PrimaryColor = Blank(_edit.PrimaryColor),
                Title = Blank(_edit.Title),
                Greeting = Blank(_edit.Greeting),
                OfflineMessage = Blank(_edit.OfflineMessage),
                Position = Blank(_edit.Position),
                Locale = Blank(_edit.Locale),
                RequireEmail = Tri(_edit.RequireEmail),
                ShowDepartment = Tri(_edit.ShowDepartment),
                PreChatFields = Tri(_edit.PreChatFields),
                ShowPoweredBy = Tri(_edit.ShowPoweredBy),
                BotFlow = Tri(_edit.BotFlow),
            };
            // A null SiteId asks for a new site; otherwise the existing one is updated. Any
            // failure jumps to the catch and leaves the editor as it was.
            var saved = await Integrations.SaveSiteAsync(_edit.SiteId, content);
            // The Premium note is added when the saved site has look overrides but does not get
            // its own look.
            _status = $"Saved {saved?.Name}." +
                (saved != null && !saved.OwnLook && saved.HasLookOverrides ? " Its widget shows the global look until Premium." : "");
            // Reload and keep the editor open on the saved row, so the embed snippet
            // shows and saving again updates the same site.
            await LoadAsync();
            // Reopens the freshly loaded row, which sets _savedKey so the embed card shows. Later
            // saves then carry the site id and update the same site. If the row is not found, the
            // editor keeps its current state.
            if (saved != null && _list?.Sites.FirstOrDefault(s => s.SiteId == saved.SiteId) is { } latest)
                StartEdit(latest);
            // Set again because StartEdit above has just cleared _status.
            _status = $"Saved {saved?.Name}." +
                (saved != null && !saved.OwnLook && saved.HasLookOverrides ? " Its widget shows the global look until Premium." : "");
        }
        catch (Exception ex) { _error = ex.Message; }
        // Reached after both success and a caught failure, so the Save button is enabled again
        // either way.
        _busy = false;
    }

    /// <summary>
    /// Asks for confirmation in the browser, deletes the site, closes the editor if it was showing
    /// this site, then reloads the list.
    /// </summary>
    private async Task DeleteAsync(SiteInfo s)
    {
        _error = _status = null;
        // Starts as false. When the JS confirm call itself throws, nothing is deleted.
        var confirmed = false;
        try
        {
            // The browser's confirm returns false on Cancel, and nothing is deleted in that case.
            confirmed = await JS.InvokeAsync<bool>("confirm",
                $"Delete the site \"{s.Name}\"? Embeds that use {s.SiteKey} fall back to the Widget Builder settings.");
        }
        catch { /* no JS prompt: nothing is deleted without asking */ }
        if (!confirmed) return;
        try
        {
            // On failure the catch shows the message, and the list and editor stay unchanged.
            await Integrations.DeleteSiteAsync(s.SiteId);
            _status = $"Deleted {s.Name}. Its conversations still show where they came from; embeds using its id now get the global settings.";
            // Closes the editor only when it shows the site that was just deleted, so a save from
            // it cannot target a removed id.
            if (_edit?.SiteId == s.SiteId) Cancel();
            // Reloads the list so the deleted row disappears.
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Copies the embed snippet to the clipboard and shows "Copied" on the button for two seconds.
    /// </summary>
    private async Task CopyAsync()
    {
        try
        {
            // Writes the snippet through the browser's clipboard API. If the call throws, the
            // catch swallows it and the label does not change.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Snippet);
            _copied = true;
            // Re-renders right away. Without this call the "Copied" label would only appear after
            // the delay, once the whole handler has finished.
            StateHasChanged();
            await Task.Delay(2000);
            // No explicit re-render is needed here: the EventCallback re-renders the component
            // when this handler's task completes, which restores "Copy".
            _copied = false;
        }
        catch { }
    }
}
