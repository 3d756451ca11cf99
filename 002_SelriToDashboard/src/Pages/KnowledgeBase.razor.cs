/*
 * Renders an admin page that lists knowledge-base articles in a left column and edits one
 * article's text in a right column, talking to the backend through ApiClient. The component fields
 * are the shared state: BuildRenderTree reads them, and the handlers wired to its buttons change
 * them. Loading starts in OnInitializedAsync through Reload, which puts the list back into its
 * loading state before each fetch. Save and delete take the _busy flag and reload the list on
 * success. Their failures land in _status next to the buttons, while list-load and article-open
 * failures land in _error above the grid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages
{
    // Knowledge base editor (articles the chatbot grounds on).
    [Authorize]
    [Authorize(Policy = "perm:kb.manage")]
    [Route("/knowledge-base")]
    public class KnowledgeBase : ComponentBase
    {
        /// <summary>
        /// JS is used only for the browser confirm dialog shown before a delete.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private ApiClient Api { get; set; } = null!;

        /// <summary>
        /// Null means the list is loading or failed to load, and the render shows a spinner for it;
        /// a zero-count list shows the empty-state text instead.
        /// </summary>
        private List<SelriTo.Dashboard.Services.ApiClient.KbArticleInfo>? _articles;
        /// <summary>
        /// Set when loading the list or opening an article fails. It shows a danger alert whose
        /// Retry button calls Reload, which clears it again.
        /// </summary>
        private string? _error;
        /// <summary>
        /// Toggles the right column between the editor card and the hint card.
        /// </summary>
        private bool _editorOpen;
        /// <summary>
        /// Switches the editor between a file-name input with Save only, and Save plus Delete for
        /// an existing article.
        /// </summary>
        private bool _isNew;
        /// <summary>
        /// Name of the article in the editor, or empty when none is open; it also marks the
        /// matching list row active and lets OpenArticle drop replies for an article the user has
        /// moved away from.
        /// </summary>
        private string _editingName = "";
        private string _content = "";
        /// <summary>
        /// True while a save or delete runs; it disables those buttons and makes both handlers
        /// return at once on a second click.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Message shown after the buttons, coloured by _statusOk: green for "Saved.", red for an
        /// exception message.
        /// </summary>
        private string? _status;
        private bool _statusOk;

        /// <summary>
        /// Builds the page markup directly; the integer in each call is the sequence number Blazor
        /// uses to match elements between renders, so each call site keeps its own fixed number
        /// even inside the foreach loop.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Knowledge Base - SelriTo Admin")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.AddMarkupContent(4, "<div class=\"page-header\"><h1 class=\"h3\">Knowledge Base</h1>\r\n    <span class=\"text-muted fs-sm\">Articles here ground the AI chatbot's answers.</span></div>");

            if (_error != null)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "alert alert-danger");
                builder.AddAttribute(7, "role", "alert");
                builder.AddContent(8, _error);
                builder.AddContent(9, " ");
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "btn btn-sm btn-outline-danger ms-2");
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
                builder.AddContent(13, "Retry");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "row g-3");

            // Left column: article list
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-md-4");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "card");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "card-header d-flex justify-content-between align-items-center py-2");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "text-muted fs-sm");
            // Shows 0 while the list is still null.
            builder.AddContent(24, _articles?.Count ?? 0);
            builder.AddContent(25, " article(s)");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                ");
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewArticle));
            builder.AddContent(30, "+ New");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n            ");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card-body p-0");
            if (_articles == null)
            {
                builder.AddMarkupContent(34, "<div class=\"text-center py-4\"><div class=\"spinner-border spinner-border-sm text-success\"></div></div>");
            }
            else if (_articles.Count == 0)
            {
                builder.AddMarkupContent(35, "<div class=\"empty-state\"><p>No articles yet. Create one to feed the AI bot.</p></div>");
            }
            else
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "list-group list-group-flush");
                foreach (var article in _articles)
                {
                    // Only the row whose name equals _editingName is highlighted, so no row is
                    // active once CloseEditor empties the name.
                    var activeClass = article.Name == _editingName ? "active" : "";
                    builder.OpenElement(38, "button");
                    builder.AddAttribute(39, "class", "list-group-item list-group-item-action d-flex justify-content-between align-items-center " + activeClass);
                    // The lambda captures this iteration's article, so each row opens its own
                    // name.
                    builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenArticle(article.Name)));
                    builder.OpenElement(41, "span");
                    builder.AddContent(42, article.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(43, "\r\n                                ");
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "text-muted");
                    builder.AddAttribute(46, "style", "font-size: .7rem;");
                    // Converted from UTC to local time and shown as abbreviated month and day,
                    // with no year.
                    builder.AddContent(47, article.ModifiedUtc.ToLocalTime().ToString("MMM d"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n\r\n    ");

            // Right column: editor
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "col-md-8");
            if (_editorOpen)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "card");
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "card-header");
                builder.OpenElement(55, "h2");
                builder.AddAttribute(56, "class", "h5 mb-0");
                builder.AddAttribute(57, "style", "font-size: 1rem;");
                builder.AddContent(58, _isNew ? "New article" : _editingName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(59, "\r\n                ");
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "card-body");
                // A file name can be typed only for a new article; an existing article's name
                // appears in the card header and cannot be edited here.
                if (_isNew)
                {
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "mb-2");
                    builder.AddMarkupContent(64, "<label for=\"knowledgebase-file-name\" class=\"form-label\">File name</label>\r\n                            ");
                    builder.OpenElement(65, "input");
                    builder.AddAttribute(66, "id", "knowledgebase-file-name");
                    builder.AddAttribute(67, "class", "form-control");
                    builder.AddAttribute(68, "placeholder", "refunds.md");
                    builder.AddAttribute(69, "value", BindConverter.FormatValue(_editingName));
                    // Two-way binding: the value attribute shows the field, and onchange writes
                    // the text back when the input fires its change event, not on every keystroke.
                    builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, value => _editingName = value, _editingName));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\r\n                            ");
                    // The form text only describes the naming rule; SaveAsync itself applies just
                    // trimming and the .md default.
                    builder.AddMarkupContent(72, "<div class=\"form-text\">Letters, digits, _ or -, ending in .md or .txt.</div>");
                    builder.CloseElement();
                }
                builder.OpenElement(73, "textarea");
                builder.AddAttribute(74, "class", "form-control");
                builder.AddAttribute(75, "rows", "16");
                builder.AddAttribute(76, "style", "font-family: ui-monospace, Menlo, Consolas, monospace; font-size: .85rem;");
                builder.AddAttribute(77, "placeholder", "# Title&#10;&#10;Write the answer the bot should know...");
                builder.AddAttribute(78, "value", BindConverter.FormatValue(_content));
                builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, value => _content = value, _content));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(80, "\r\n                    ");
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "mt-2 d-flex gap-2 align-items-center");
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "class", "btn btn-primary btn-sm");
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                // Disabled while _busy so a save or delete in progress cannot be started again
                // from the UI.
                builder.AddAttribute(86, "disabled", _busy);
                builder.AddContent(87, _busy ? "Saving..." : "Save");
                builder.CloseElement();
                // Delete appears only for an article that already exists on the server.
                if (!_isNew)
                {
                    builder.OpenElement(88, "button");
                    builder.AddAttribute(89, "class", "btn btn-outline-danger btn-sm");
                    builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
                    builder.AddAttribute(91, "disabled", _busy);
                    builder.AddContent(92, "Delete");
                    builder.CloseElement();
                }
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
                builder.AddContent(96, "Cancel");
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_status))
                {
                    builder.OpenElement(97, "span");
                    builder.AddAttribute(98, "class", _statusOk ? "text-success" : "text-danger");
                    builder.AddAttribute(99, "style", "font-size: .82rem;");
                    builder.AddContent(100, _status);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(101, "<div class=\"card\"><div class=\"card-body text-muted\">Select an article on the left, or create a new one.</div></div>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync() => await Reload();

        /// <summary>
        /// Clears _error and sets _articles to null first so the spinner shows during the fetch; on
        /// failure the list stays null and the exception message becomes _error.
        /// </summary>
        private async Task Reload()
        {
            _error = null;
            _articles = null;
            try { _articles = await Api.GetKbArticlesAsync(); }
            catch (Exception ex) { _error = ex.Message; }
        }

        private void NewArticle()
        {
            _isNew = true; _editorOpen = true; _editingName = "";
            _content = ""; _status = null;
        }

        private async Task OpenArticle(string name)
        {
            // Switches the editor to the chosen article and blanks the text before the fetch, so
            // the previous article's content never shows under the new name.
            _isNew = false; _editorOpen = true; _editingName = name; _status = null; _content = "";
            try
            {
                var content = await Api.GetKbArticleAsync(name);
                // If the user picked another article or New while this request ran, _editingName
                // or _isNew no longer match and the late reply is ignored. Example: open a.md,
                // then b.md before a.md returns; a.md's reply finds _editingName == "b.md" and is
                // dropped.
                if (!_isNew && _editingName == name) _content = content;
            }
            catch (Exception ex)
            {
                // A failed load of the current article moves the message to the page alert and
                // closes the editor, rather than leaving an empty editor open.
                if (!_isNew && _editingName == name) { _error = ex.Message; CloseEditor(); }
            }
        }

        private async Task SaveAsync()
        {
            if (_busy) return;
            // The finally block clears _busy and calls StateHasChanged, so the page re-renders
            // with the final status whether the call succeeded or threw.
            _busy = true; _status = null;
            try
            {
                var name = _editingName.Trim();
                // Trims the name and, for a new article only, adds .md when it has no dot:
                // "refunds" becomes "refunds.md", while "refunds.txt" is kept as typed.
                if (_isNew && !name.Contains('.')) name += ".md";
                await Api.SaveKbArticleAsync(name, _content);
                _statusOk = true; _status = "Saved.";
                // After a successful save the editor switches to edit mode for the stored name,
                // which shows Delete and marks the row active once Reload brings the list back.
                _isNew = false; _editingName = name;
                await Reload();
            }
            catch (Exception ex) { _statusOk = false; _status = ex.Message; }
            finally { _busy = false; StateHasChanged(); }
        }

        private async Task DeleteAsync()
        {
            // A new article has nothing on the server to delete, and a running operation blocks a
            // second one.
            if (_busy || _isNew) return;
            // Asks through the browser's confirm dialog; the page waits for the answer before
            // taking _busy.
            var confirmed = await JS.InvokeAsync<bool>("confirm", $"Delete {_editingName}?");
            if (!confirmed) return;

            _busy = true;
            try
            {
                await Api.DeleteKbArticleAsync(_editingName);
                // The editor closes before Reload so the deleted name is no longer selected when
                // the list returns.
                CloseEditor();
                await Reload();
            }
            catch (Exception ex) { _statusOk = false; _status = ex.Message; }
            finally { _busy = false; StateHasChanged(); }
        }

        private void CloseEditor()
        {
            // Resets the editor fields but not _isNew or _busy; NewArticle and OpenArticle set
            // _isNew themselves when the editor opens again.
            _editorOpen = false; _editingName = ""; _content = ""; _status = null;
        }
    }
}
