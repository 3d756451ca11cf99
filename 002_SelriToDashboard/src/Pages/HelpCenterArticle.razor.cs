/*
 * Renders a hand-built Blazor page for creating or editing one help center article, with a
 * Markdown source pane beside a live preview. OnParametersSetAsync loads the portal list first.
 * For a new article it resets the form, optionally copying a source article for a translation; for
 * an existing one it loads the article and its translations. It then loads the portal's
 * categories. BuildRenderTree draws everything from the private fields, and its binders write user
 * input straight back into them. SaveAsync and DeleteAsync send those fields to the API and share
 * the _busy flag so only one request runs at a time.
 */
using System.Globalization;
using SelriTo.Core.HelpCenter;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

// The Markdown editor. /new needs PortalId; /<id> needs ArticleId. The body is
// plain Markdown kept live-previewed through the same renderer the public portal uses.
[Authorize]
[Authorize(Policy = "perm:kb.manage")]
[Route("/help-center/portals/{PortalId:int}/new")]
[Route("/help-center/articles/{ArticleId:int}")]
public class HelpCenterArticle : ComponentBase
{
    /// <summary>
    /// _isNew treats an ArticleId of 0 as the /new route. PortalId is only read on that route; an
    /// existing article's portal comes from the loaded article's own PortalId.
    /// </summary>
    [Parameter] public int ArticleId { get; set; }
    [Parameter] public int PortalId { get; set; }

    // Optional pre-fill when starting a translation of an existing article
    [SupplyParameterFromQuery] public int? TranslationOf { get; set; }
    /// <summary>
    /// Filled from the "locale" query key. It is only honoured when creating an article, and only
    /// if the portal lists that locale; otherwise the portal's default locale is used.
    /// </summary>
    [SupplyParameterFromQuery(Name = "locale")] public string? LocaleParam { get; set; }

    /// <summary>
    /// JS serves only the browser confirm dialog in DeleteAsync. Nav redirects after a create or a
    /// delete.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Derived on every read rather than stored, so it follows ArticleId whenever parameters
    /// change.
    /// </summary>
    private bool _isNew => ArticleId == 0;
    /// <summary>
    /// Starts true so the first render shows the spinner before loading finishes, and is set back
    /// to true at the start of every parameter load.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Left null when no portal matches. Rendering then stops at a warning, and SaveAsync refuses
    /// to run.
    /// </summary>
    private HcPortal? _portal;
    /// <summary>
    /// Holds the categories for every locale of the portal. Rendering and OnLocaleChanged filter
    /// them by _locale.
    /// </summary>
    private List<HcCategory> _categories = [];
    /// <summary>
    /// Sibling articles in other locales, taken from the article detail. They are used both to list
    /// translations and to work out which locales still lack one.
    /// </summary>
    private List<HcTranslation> _translations = [];

    // Add translation is per-locale: inside a locale's editor this is only offered when
    // the portal has other languages left to go
    private string? _error, _ok;
    /// <summary>
    /// While true, the action buttons are disabled and SaveAsync and DeleteAsync return at once.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// These fields mirror the editable article. The binders in BuildRenderTree update them, and
    /// SaveAsync sends them as they stand.
    /// </summary>
    private string _title = "";
    private string _slug = "";
    /// <summary>
    /// "en" only lasts until loading replaces it with the article's locale or the portal's chosen
    /// locale.
    /// </summary>
    private string _locale = "en";
    /// <summary>
    /// 0 stands for the "None" option and is sent as 0 on save.
    /// </summary>
    private int _categoryId;
    private string _description = "";
    private string _body = "";
    private int _position;
    /// <summary>
    /// StatusBadge and the action buttons compare this against "draft", "published" and "archived".
    /// </summary>
    private string _status = "draft";
    /// <summary>
    /// Comes from the article detail, then is rebuilt locally after each successful save of an
    /// existing article.
    /// </summary>
    private string? _publicPath;
    /// <summary>
    /// These stats are read-only and are shown only for existing articles.
    /// </summary>
    private int _views;
    private int _helpfulYes;
    private int _helpfulNo;
    private string? _author;

    /// <summary>
    /// Sequence numbers are fixed literals per call site, so the diffing can match frames between
    /// renders. Loops reuse the same numbers for each item they emit.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            // For an existing article the tab title follows _title, which the oninput binder
            // updates on every keystroke.
            title.AddContent(0, _isNew ? "New article" : _title);
            title.AddContent(1, " - Help Center - SelriTo Admin");
        }));
        builder.CloseComponent();

        // Header with breadcrumb, status and the public link
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-header");
        builder.OpenElement(4, "h1");
        builder.AddAttribute(5, "class", "h3");
        // AddMarkupContent inserts this fixed string as raw HTML. The title on the next line goes
        // through AddContent and is therefore HTML-encoded.
        builder.AddMarkupContent(6,
            "<a href=\"help-center\" class=\"text-decoration-none text-muted\" style=\"font-weight: 400;\">Help Center</a>\n        " +
            "<span class=\"text-muted\">/</span> ");
        builder.AddContent(7, _isNew ? "New article" : _title);
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex gap-2 align-items-center");
        if (!_isNew)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "badge " + StatusBadge(_status));
            builder.AddAttribute(12, "data-field", "status");
            builder.AddContent(13, _status);
            builder.CloseElement();

            // The public link needs three things: the article is published, a path is known, and
            // the portal itself is published. The property pattern also rules out a null portal.
            if (_status == "published" && _publicPath != null && _portal is { Published: true })
            {
                builder.OpenElement(14, "a");
                builder.AddAttribute(15, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(16, "href", _publicPath);
                builder.AddAttribute(17, "target", "_blank");
                builder.AddAttribute(18, "rel", "noopener");
                builder.AddContent(19, "View public page ↗");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        // Messages render before the loading check. After a failed load, _loading is false and
        // _portal is usually null, so the error shows above the "no longer exists" warning.
        if (_error != null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "alert alert-danger");
            builder.AddAttribute(22, "role", "alert");
            builder.AddContent(23, _error);
            builder.CloseElement();
        }

        if (_ok != null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "alert alert-success py-2");
            builder.AddAttribute(26, "role", "status");
            builder.AddContent(27, _ok);
            builder.CloseElement();
        }

        // Returning here is safe because every element opened above has already been closed.
        if (_loading)
        {
            builder.AddMarkupContent(28,
                "<div class=\"text-center py-4\"><div class=\"spinner-border spinner-border-sm text-success\"></div></div>");
            return;
        }

        // Reached when the portal id matches no portal, or when loading threw before _portal was
        // assigned.
        if (_portal == null)
        {
            builder.AddMarkupContent(29,
                "<div class=\"alert alert-warning\">This article or its portal no longer exists. " +
                "<a href=\"help-center\">Back to the help center</a></div>");
            return;
        }

        // Metadata
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "card mb-3");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "card-body");
        builder.AddAttribute(34, "style", "font-size: .85rem;");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "row g-2");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "col-lg-6");
        builder.AddMarkupContent(39, "<label class=\"form-label mb-1\" for=\"a-title\">Title</label>\n                    ");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "id", "a-title");
        builder.AddAttribute(42, "class", "form-control");
        builder.AddAttribute(43, "maxlength", "200");
        builder.AddAttribute(44, "placeholder", "How do I reset my password?");
        // The value and binder pair formats the field into the input and assigns it back on each
        // input event. SetUpdatesAttributeName tells the renderer that this event changes "value".
        builder.AddAttribute(45, "value", BindConverter.FormatValue(_title));
        builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, value => _title = value, _title));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "col-lg-3 col-sm-6");
        builder.AddMarkupContent(49, "<label class=\"form-label mb-1\" for=\"a-slug\">Slug</label>\n                    ");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "id", "a-slug");
        builder.AddAttribute(52, "class", "form-control");
        builder.AddAttribute(53, "maxlength", "120");
        // The placeholder previews the slug Slugify derives from the title (at most 120
        // characters), falling back to a hint when Slugify returns null. The slug field binds on
        // change, so it commits only when the field loses focus.
        builder.AddAttribute(54, "placeholder", HelpCenterRules.Slugify(_title, 120) ?? "from the title");
        builder.AddAttribute(55, "value", BindConverter.FormatValue(_slug));
        builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, value => _slug = value, _slug));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "col-lg-1 col-sm-2");
        builder.AddMarkupContent(59, "<label class=\"form-label mb-1\" for=\"a-locale\">Locale</label>\n                    ");
        builder.OpenElement(60, "select");
        builder.AddAttribute(61, "id", "a-locale");
        builder.AddAttribute(62, "class", "form-select");
        // The binder assigns _locale before calling OnLocaleChanged, so the category check runs
        // against the newly chosen locale.
        builder.AddAttribute(63, "value", BindConverter.FormatValue(_locale));
        builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            _locale = value;
            OnLocaleChanged();
        }, _locale));
        builder.SetUpdatesAttributeName("value");
        foreach (var locale in _portal.Locales)
        {
            builder.OpenElement(65, "option");
            builder.AddAttribute(66, "value", locale);
            builder.AddContent(67, locale);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "col-lg-2 col-sm-4");
        builder.AddMarkupContent(70, "<label class=\"form-label mb-1\" for=\"a-cat\">Category</label>\n                    ");
        builder.OpenElement(71, "select");
        builder.AddAttribute(72, "id", "a-cat");
        builder.AddAttribute(73, "class", "form-select");
        // The int binder parses the option value, and the hard-coded option with value 0 maps to
        // "no category".
        builder.AddAttribute(74, "value", BindConverter.FormatValue(_categoryId));
        builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => _categoryId = value, _categoryId));
        builder.SetUpdatesAttributeName("value");
        builder.AddMarkupContent(76, "<option value=\"0\">None</option>");
        // Only categories in the current locale are offered, which matches the rule
        // OnLocaleChanged enforces.
        foreach (var category in _categories.Where(c => c.Locale == _locale))
        {
            builder.OpenElement(77, "option");
            builder.AddAttribute(78, "value", category.CategoryId);
            builder.AddContent(79, category.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "col-lg-10");
        builder.AddMarkupContent(82,
            "<label class=\"form-label mb-1\" for=\"a-desc\">Description " +
            "<span class=\"text-muted\">(search engines and the widget show it; optional)</span></label>\n                    ");
        builder.OpenElement(83, "input");
        builder.AddAttribute(84, "id", "a-desc");
        builder.AddAttribute(85, "class", "form-control form-control-sm");
        builder.AddAttribute(86, "maxlength", "300");
        builder.AddAttribute(87, "value", BindConverter.FormatValue(_description));
        builder.AddAttribute(88, "onchange", EventCallback.Factory.CreateBinder(this, value => _description = value, _description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "col-lg-2");
        builder.AddMarkupContent(91, "<label class=\"form-label mb-1\" for=\"a-pos\">Position</label>\n                    ");
        builder.OpenElement(92, "input");
        builder.AddAttribute(93, "id", "a-pos");
        builder.AddAttribute(94, "type", "number");
        builder.AddAttribute(95, "class", "form-control form-control-sm");
        // Using the invariant culture in both directions keeps the number input's format
        // independent of the server's current culture.
        builder.AddAttribute(96, "value", BindConverter.FormatValue(_position, CultureInfo.InvariantCulture));
        builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, value => _position = value, _position,
            CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Source and preview side by side
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "row g-3 hc-editor");

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "col-lg-6");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "card h-100");
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "card-header py-2 d-flex justify-content-between");
        builder.AddMarkupContent(106, "<span>Markdown</span>");
        builder.OpenElement(107, "span");
        builder.AddAttribute(108, "class", "text-muted");
        builder.AddAttribute(109, "style", "font-size: .75rem;");
        // "N0" adds group separators for the current culture, so 12345 shows as "12,345" under
        // en-US. The "/ 200,000" text is fixed and is not checked here.
        builder.AddContent(110, _body.Length.ToString("N0"));
        builder.AddContent(111, " / 200,000");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "card-body p-0");
        builder.OpenElement(114, "textarea");
        builder.AddAttribute(115, "class", "form-control border-0 hc-source");
        builder.AddAttribute(116, "aria-label", "Article markdown");
        builder.AddAttribute(117, "placeholder",
            "## Heading&#10;&#10;Write the answer. **Bold**, *italic*, [links](https://example.com), lists, tables and code blocks work.");
        builder.AddAttribute(118, "value", BindConverter.FormatValue(_body));
        // oninput, rather than onchange, is what re-renders the preview on each keystroke.
        builder.AddAttribute(119, "oninput", EventCallback.Factory.CreateBinder(this, value => _body = value, _body));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "col-lg-6");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "card h-100");
        builder.AddMarkupContent(124, "<div class=\"card-header py-2\">Preview</div>\n                ");
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "card-body hc-preview");
        builder.AddAttribute(127, "data-section", "preview");
        builder.OpenElement(128, "h1");
        // A blank or whitespace-only title previews as "Untitled" and is not saved that way.
        builder.AddContent(129, string.IsNullOrWhiteSpace(_title) ? "Untitled" : _title);
        builder.CloseElement();
        // Casting to MarkupString makes Blazor insert the string from HelpCenterMarkdown.ToHtml as
        // HTML rather than text, so the preview shows exactly what that renderer produces.
        builder.AddContent(130, (MarkupString)HelpCenterMarkdown.ToHtml(_body));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Actions
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "d-flex flex-wrap gap-2 align-items-center mt-3");
        // A new or unpublished article gets "Save draft" and "Publish". "Save draft" keeps the
        // current status, so an archived article saved this way stays "archived". A published
        // article gets "Update", which resends "published", and "Unpublish", which sends "draft".
        if (_isNew || _status != "published")
        {
            AddActionButton(builder, 133, "btn btn-outline-primary btn-sm", "Save draft",
                () => SaveAsync(_isNew ? "draft" : _status));
            AddActionButton(builder, 134, "btn btn-success btn-sm", "Publish", () => SaveAsync("published"));
        }
        else
        {
            AddActionButton(builder, 135, "btn btn-success btn-sm", "Update", () => SaveAsync("published"));
            AddActionButton(builder, 136, "btn btn-outline-secondary btn-sm", "Unpublish", () => SaveAsync("draft"));
        }
        // Archive is hidden once the article is already archived. Delete appears only for articles
        // that exist.
        if (!_isNew && _status != "archived")
            AddActionButton(builder, 137, "btn btn-outline-secondary btn-sm", "Archive", () => SaveAsync("archived"));
        if (!_isNew)
            AddActionButton(builder, 138, "btn btn-outline-danger btn-sm ms-auto", "Delete", DeleteAsync);
        builder.CloseElement();

        // Translations
        if (!_isNew && _portal.Locales.Count > 1)
        {
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "card mt-3");
            builder.AddAttribute(141, "style", "max-width: 760px;");
            builder.AddAttribute(142, "data-section", "translations");
            builder.AddMarkupContent(143, "<div class=\"card-header py-2\">Translations</div>\n            ");
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "card-body");
            builder.AddAttribute(146, "style", "font-size: .85rem;");

            if (_translations.Count == 0)
            {
                builder.AddMarkupContent(147, "<p class=\"text-muted mb-2\">No translations yet.</p>");
            }
            else
            {
                builder.OpenElement(148, "ul");
                builder.AddAttribute(149, "class", "mb-2");
                foreach (var translation in _translations)
                {
                    builder.OpenElement(150, "li");
                    builder.OpenElement(151, "strong");
                    builder.AddContent(152, translation.Locale);
                    builder.CloseElement();
                    builder.AddContent(153, ": ");
                    builder.OpenElement(154, "a");
                    builder.AddAttribute(155, "href", $"help-center/articles/{translation.ArticleId}");
                    builder.AddContent(156, translation.Title);
                    builder.CloseElement();
                    builder.AddContent(157, " ");
                    builder.OpenElement(158, "span");
                    builder.AddAttribute(159, "class", "badge " + StatusBadge(translation.Status));
                    builder.AddContent(160, translation.Status);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Lists portal locales that are neither the current one nor already translated. For
            // example, with locales en, de and fr, editing the en article with a de translation
            // leaves only fr.
            var missing = _portal.Locales
                .Where(l => l != _locale && _translations.All(t => t.Locale != l))
                .ToList();
            foreach (var locale in missing)
            {
                builder.OpenElement(161, "a");
                builder.AddAttribute(162, "class", "btn btn-sm btn-outline-secondary me-1");
                // The query keys feed TranslationOf and LocaleParam on the /new route, so the new
                // page opens pre-filled from this article.
                builder.AddAttribute(163, "href",
                    $"help-center/portals/{_portal.PortalId}/new?translationOf={ArticleId}&locale={locale}");
                builder.AddContent(164, "+ Translate to ");
                builder.AddContent(165, locale);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // Stats
        if (!_isNew)
        {
            builder.OpenElement(166, "p");
            builder.AddAttribute(167, "class", "text-muted mt-3");
            builder.AddAttribute(168, "style", "font-size: .78rem;");
            builder.AddContent(169, _views);
            builder.AddContent(170, " view(s) · helpful ");
            builder.AddContent(171, _helpfulYes);
            builder.AddContent(172, " / not helpful ");
            builder.AddContent(173, _helpfulNo);
            builder.AddContent(174, " ");
            // The author suffix is omitted when no author is recorded.
            builder.AddContent(175, _author != null ? "· written by " + _author : "");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// OpenRegion gives each button its own sequence space, so the inner literals 0 to 4 don't
    /// collide between calls; only the outer sequence must differ per button. The disabled
    /// attribute follows _busy.
    /// </summary>
    private void AddActionButton(RenderTreeBuilder builder, int sequence, string cssClass, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "disabled", _busy);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs on every parameter change, including moves between articles that keep this component.
    /// It therefore clears old messages and reloads everything.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = _ok = null;

        try
        {
            // Portals are fetched on both paths because the portal record supplies the locales,
            // the slug and the published flag.
            var portals = await Api.GetHcPortalsAsync();

            if (_isNew)
            {
                _portal = portals.FirstOrDefault(p => p.PortalId == PortalId);

                if (_portal != null)
                {
                    // The chained assignment blanks all four text fields, so values from a
                    // previously shown article don't carry into a new one.
                    _title = _slug = _description = _body = "";
                    _categoryId = _position = 0;
                    _status = "draft";
                    _translations = new List<HcTranslation>();
                    // Example: ?locale=de on a portal whose locales are en and fr falls back to
                    // the portal's default locale.
                    _locale = LocaleParam != null && _portal.Locales.Contains(LocaleParam)
                        ? LocaleParam : _portal.DefaultLocale;

                    // A translation starts as a copy of the source: same slug, with title,
                    // body and description to translate over, draft status
                    if (TranslationOf is int sourceId)
                    {
                        // Only title, body, description and slug are copied. The locale comes from
                        // the query, the category stays 0, and the status stays "draft".
                        var source = await Api.GetHcArticleAsync(sourceId);
                        _title = source.Article.Title;
                        _body = source.Article.Body ?? "";
                        _description = source.Article.Description ?? "";
                        _slug = source.Article.Slug;
                    }
                }
            }
            else
            {
                // The portal is looked up from the article's own PortalId; the route's PortalId
                // plays no part here.
                var detail = await Api.GetHcArticleAsync(ArticleId);
                var a = detail.Article;
                _portal = portals.FirstOrDefault(p => p.PortalId == a.PortalId);
                _title = a.Title;
                _slug = a.Slug;
                _locale = a.Locale;
                // A null category maps to 0, the "None" option.
                _categoryId = a.CategoryId ?? 0;
                _description = a.Description ?? "";
                _body = a.Body ?? "";
                _position = a.Position;
                _status = a.Status;
                _views = a.Views;
                _helpfulYes = a.HelpfulYes;
                _helpfulNo = a.HelpfulNo;
                _author = a.Author;
                _translations = detail.Translations;
                _publicPath = detail.PublicPath;
            }

            // Categories are loaded only once a portal is known; otherwise the previous list is
            // kept.
            if (_portal != null)
                _categories = await Api.GetHcCategoriesAsync(_portal.PortalId);
        }
        catch (Exception ex)
        {
            // Any failure is shown as its message, and finally still clears the spinner.
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    // The category has to belong to the article's locale, so clear the selection
    // (rather than keep an invalid one) when the language changes
    private void OnLocaleChanged()
    {
        // The selection is kept only if some category has both this id and the new locale. For
        // example, category 5 in "en" is cleared to 0 after switching to "de".
        if (_categories.All(c => c.CategoryId != _categoryId || c.Locale != _locale))
            _categoryId = 0;
    }

    private async Task SaveAsync(string status)
    {
        // The guard drops clicks while a request is running, and stops saving when no portal was
        // loaded.
        if (_busy || _portal == null) return;
        _busy = true;
        _error = _ok = null;

        try
        {
            // An anonymous object, so the serialized property names are exactly those written
            // here.
            var body = new
            {
                Title = _title,
                Slug = string.IsNullOrWhiteSpace(_slug) ? null : _slug.Trim(),
                Locale = _locale,
                CategoryId = _categoryId,
                Description = _description,
                Body = _body,
                Status = status,
                Position = _position,
                // Only applies on creation
                TranslationOf = _isNew ? TranslationOf : null,
            };

            // A null article id asks the API to create the article; otherwise the existing one is
            // updated.
            var saved = await Api.SaveHcArticleAsync(_portal.PortalId,
                _isNew ? null : ArticleId, body);

            if (_isNew)
            {
                // After a create, the page moves to the new article's edit route instead of
                // showing a message. finally still resets _busy.
                Nav.NavigateTo($"help-center/articles/{saved.ArticleId}");
                return;
            }

            // Status and slug come from the response, so any change the API made shows up. The
            // public path is rebuilt from the portal slug, saved locale and saved slug; for
            // example, portal "docs", locale "en" and slug "reset" give
            // /hc/docs/en/articles/reset.
            _status = saved.Status;
            _slug = saved.Slug;
            _publicPath = $"/hc/{_portal.Slug}/{saved.Locale}/articles/{saved.Slug}";
            // The message follows the requested status, not saved.Status.
            _ok = status switch
            {
                "published" => "Published." + (!_portal.Published
                    ? " (The portal itself is not published yet.)" : ""),
                "archived" => "Archived: no longer on the portal.",
                _ => "Saved as draft: not visible on the portal.",
            };
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DeleteAsync()
    {
        if (_busy) return;
        // Cancelling the browser confirm returns before _busy is set, so the buttons never become
        // disabled.
        if (!await JS.InvokeAsync<bool>("confirm",
                $"Delete \"{_title}\"? This cannot be undone; archive it instead to keep it."))
            return;

        _busy = true;
        try
        {
            await Api.DeleteHcArticleAsync(ArticleId);
            // On success _busy stays true because the page navigates away. Only the failure path
            // clears it.
            Nav.NavigateTo("help-center");
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _busy = false;
        }
    }

    /// <summary>
    /// "draft" and any unrecognized status fall through to the warning style.
    /// </summary>
    private static string StatusBadge(string status) => status switch
    {
        "published" => "bg-success",
        "archived" => "bg-secondary",
        _ => "bg-warning text-dark",
    };
}
