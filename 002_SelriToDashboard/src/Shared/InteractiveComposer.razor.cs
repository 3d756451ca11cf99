/*
 * Builds a chat message of one of three kinds (button options, a short form, or a product card)
 * from dashboard inputs and hands it to the parent's OnSend callback as a JSON string. The UI is
 * rendered by hand in BuildRenderTree, and each input is bound through Binder into a private
 * string field that Build reads when Send is clicked. The first switch to the card type runs
 * OnTypeChangedAsync, which checks the Shopify integration and loads the session contact's viewed
 * products. A Shopify search fills a second list, and picking from either list copies that product
 * into the card fields via Fill. SendAsync serializes the payload with null values omitted and
 * clears the inputs only after OnSend succeeds.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriTo.Dashboard.Shared;

/// <summary>
/// The dashboard composer for the interactive messages: the visitor's session
/// can answer with buttons, a small form, or a product card.
///
/// A card reuses what the Shopify catalogue and the Commerce timeline already
/// have, so a shop owner can pick a product rather than type its title.
/// </summary>
public class InteractiveComposer : ComponentBase
{
    /// <summary>
    /// The three services are used only when a card is first wanted and when the catalogue is
    /// searched: Integrations reports whether Shopify is active, Api maps the session to a contact,
    /// and Commerce returns that contact's timeline and runs the catalogue search.
    /// </summary>
    [Inject]
    private IntegrationsApi Integrations { get; set; } = default!;
    [Inject]
    private CommerceApi Commerce { get; set; } = default!;
    [Inject]
    private ApiClient Api { get; set; } = default!;

    /// <summary>
    /// Sends the built payload to the visitor.
    /// </summary>
    [Parameter, EditorRequired]
    public Func<string, Task> OnSend { get; set; } = default!;

    /// <summary>Closes the composer.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// The session being viewed, so the products it looked at can be offered as
    /// card sources. It can be left at 0, which keeps the composer working on
    /// its own without the lookup.
    /// </summary>
    [Parameter]
    public int SessionId { get; set; }

    /// <summary>
    /// Selected message kind; Build matches "options" and "form", and any other value, in practice
    /// "card", falls to the card branch.
    /// </summary>
    private string _type = "options";
    /// <summary>
    /// Shared between the kinds: it is the question for buttons, the optional intro for a form and
    /// the body for a card, so switching type keeps what was typed.
    /// </summary>
    private string _text = "";
    /// <summary>
    /// Raw multi-line text for options or form fields, split by Build; buttons and form share it.
    /// </summary>
    private string _lines = "";
    private string _title = "";
    private string _image = "";
    private string _buttonLabel = "";
    private string _buttonUrl = "";
    private string _price = "";
    private string _query = "";
    /// <summary>
    /// Set once the card lookups start and never cleared in this class, so the Shopify check and
    /// the timeline load run at most once per component instance.
    /// </summary>
    private bool _productsLoaded;
    /// <summary>
    /// The picker's option values are indices into this list, so it must keep its order between
    /// render and pick.
    /// </summary>
    private List<ShopProductInfo> _recent = new();
    /// <summary>
    /// Results of the last search; each search replaces it, and a failed one empties it.
    /// </summary>
    private List<ShopProductInfo> _found = new();
    private bool _shopify;
    /// <summary>
    /// Guards SearchAsync against overlapping runs and disables the Search button while set.
    /// </summary>
    private bool _searching;
    /// <summary>
    /// Shown under the inputs; cleared by a new search, a new send or a product pick.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Disables Send while OnSend is awaited.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Sequence numbers are fixed per source line, not per element instance, which is what Blazor's
    /// diffing expects; both loops reuse the same numbers on every pass, and a new element needs
    /// its own unused numbers rather than a renumbering of existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card card-body p-2 mb-2");
        builder.AddAttribute(2, "style", "font-size: .8rem; background: #f8fafc;");
        builder.AddAttribute(3, "data-section", "interactive-composer");

        // Header: the message type and the close button.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex gap-2 align-items-center mb-2");
        builder.AddMarkupContent(6, "<label for=\"iaType\" class=\"mb-0\">Send</label>");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "id", "iaType");
        builder.AddAttribute(9, "class", "form-select form-select-sm");
        builder.AddAttribute(10, "style", "width: auto;");
        builder.AddAttribute(11, "value", _type);
        // The binder writes _type and then awaits the lazy product load; because the callback
        // targets this component, it re-renders after that task finishes, so the picker appears
        // once the lookups return.
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            _type = value ?? "";
            return OnTypeChangedAsync();
        }, _type));
        // Tells the renderer which attribute the preceding binder updates, keeping the DOM value
        // and the field in sync; every bound input here repeats this pair.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value", "options");
        builder.AddContent(15, "Buttons");
        builder.CloseElement();
        builder.OpenElement(16, "option");
        builder.AddAttribute(17, "value", "form");
        builder.AddContent(18, "A form");
        builder.CloseElement();
        builder.OpenElement(19, "option");
        builder.AddAttribute(20, "value", "card");
        builder.AddContent(21, "A card");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "btn-close ms-auto");
        builder.AddAttribute(25, "aria-label", "Close");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.CloseElement();
        builder.CloseElement();

        // Card fields replace the text and lines inputs; values typed for the other kinds stay in
        // their fields and reappear on switching back.
        if (_type == "card")
        {
            // Shown only when there is something to pick or search; with no viewed products and
            // Shopify inactive, only the manual fields render.
            if (_recent.Count > 0 || _shopify)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "mb-2");
                builder.AddAttribute(29, "data-section", "product-picker");

                if (_recent.Count > 0)
                {
                    builder.AddMarkupContent(30, "<label for=\"iaProduct\" class=\"form-label mb-0\" style=\"font-size: .72rem;\">A product the visitor viewed</label>");
                    builder.OpenElement(31, "select");
                    builder.AddAttribute(32, "id", "iaProduct");
                    builder.AddAttribute(33, "class", "form-select form-select-sm mb-1");
                    builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PickRecent));
                    builder.OpenElement(35, "option");
                    // This empty value fails int parsing in PickRecent, so choosing the
                    // placeholder changes nothing.
                    builder.AddAttribute(36, "value");
                    builder.AddContent(37, "Choose a product...");
                    builder.CloseElement();
                    for (var index = 0; index < _recent.Count; index++)
                    {
                        builder.OpenElement(38, "option");
                        // The value is the list index, e.g. "2" selects _recent[2]; PickRecent
                        // parses it back and bounds-checks it.
                        builder.AddAttribute(39, "value", index);
                        builder.AddContent(40, _recent[index].DisplayName);
                        builder.AddContent(41, " ");
                        builder.AddContent(42, _recent[index].Price);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                if (_shopify)
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "d-flex gap-1");
                    builder.OpenElement(45, "input");
                    builder.AddAttribute(46, "class", "form-control form-control-sm");
                    builder.AddAttribute(47, "maxlength", "100");
                    builder.AddAttribute(48, "placeholder", "Search the Shopify catalogue");
                    builder.AddAttribute(49, "aria-label", "Search the Shopify catalogue");
                    builder.AddAttribute(50, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchOnEnter));
                    builder.AddAttribute(51, "value", _query);
                    // Bound on input rather than change so _query is current after each keystroke,
                    // letting Enter search without the field losing focus first.
                    builder.AddAttribute(52, "oninput", Binder(value => _query = value, _query));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.OpenElement(53, "button");
                    builder.AddAttribute(54, "type", "button");
                    builder.AddAttribute(55, "class", "btn btn-sm btn-outline-secondary");
                    builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchAsync));
                    builder.AddAttribute(57, "disabled", _searching);
                    builder.AddAttribute(58, "data-action", "search-products");
                    builder.AddContent(59, "Search");
                    builder.CloseElement();
                    builder.CloseElement();

                    foreach (var p in _found)
                    {
                        builder.OpenElement(60, "button");
                        builder.AddAttribute(61, "type", "button");
                        builder.AddAttribute(62, "class", "btn btn-link btn-sm p-0 d-block text-start");
                        builder.AddAttribute(63, "data-product", p.Id);
                        // foreach gives each iteration its own p, so every button fills the
                        // product it displays.
                        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fill(p)));
                        builder.AddContent(65, p.DisplayName);
                        builder.AddContent(66, " ");
                        builder.AddContent(67, p.Price);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
            }

            builder.OpenElement(68, "input");
            builder.AddAttribute(69, "class", "form-control form-control-sm mb-1");
            // maxlength is enforced by the browser; Build sends whatever the field holds, trimmed.
            builder.AddAttribute(70, "maxlength", "120");
            builder.AddAttribute(71, "placeholder", "Title");
            builder.AddAttribute(72, "aria-label", "Card title");
            builder.AddAttribute(73, "value", _title);
            builder.AddAttribute(74, "onchange", Binder(value => _title = value, _title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(75, "input");
            builder.AddAttribute(76, "class", "form-control form-control-sm mb-1");
            builder.AddAttribute(77, "maxlength", "40");
            builder.AddAttribute(78, "placeholder", "Price (optional), e.g. 49.00 EUR");
            builder.AddAttribute(79, "aria-label", "Card price");
            builder.AddAttribute(80, "value", _price);
            builder.AddAttribute(81, "onchange", Binder(value => _price = value, _price));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(82, "textarea");
            builder.AddAttribute(83, "class", "form-control form-control-sm mb-1");
            builder.AddAttribute(84, "rows", "2");
            builder.AddAttribute(85, "maxlength", "1000");
            builder.AddAttribute(86, "placeholder", "Text (optional)");
            builder.AddAttribute(87, "aria-label", "Card text");
            builder.AddAttribute(88, "value", _text);
            builder.AddAttribute(89, "onchange", Binder(value => _text = value, _text));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(90, "input");
            builder.AddAttribute(91, "class", "form-control form-control-sm mb-1");
            builder.AddAttribute(92, "maxlength", "2000");
            builder.AddAttribute(93, "placeholder", "Image URL, https:// (optional)");
            builder.AddAttribute(94, "aria-label", "Card image URL");
            builder.AddAttribute(95, "value", _image);
            builder.AddAttribute(96, "onchange", Binder(value => _image = value, _image));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "d-flex gap-1");
            builder.OpenElement(99, "input");
            builder.AddAttribute(100, "class", "form-control form-control-sm");
            builder.AddAttribute(101, "maxlength", "40");
            builder.AddAttribute(102, "placeholder", "Button label");
            builder.AddAttribute(103, "aria-label", "Button label");
            builder.AddAttribute(104, "value", _buttonLabel);
            builder.AddAttribute(105, "onchange", Binder(value => _buttonLabel = value, _buttonLabel));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(106, "input");
            builder.AddAttribute(107, "class", "form-control form-control-sm");
            builder.AddAttribute(108, "maxlength", "2000");
            builder.AddAttribute(109, "placeholder", "Button link https://...");
            builder.AddAttribute(110, "aria-label", "Button link");
            builder.AddAttribute(111, "value", _buttonUrl);
            builder.AddAttribute(112, "onchange", Binder(value => _buttonUrl = value, _buttonUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(113, "input");
            builder.AddAttribute(114, "class", "form-control form-control-sm mb-1");
            builder.AddAttribute(115, "maxlength", "1000");
            // One input serves both buttons and form, only its placeholder differs, and its value
            // goes to _text.
            builder.AddAttribute(116, "placeholder", _type == "options" ? "Question" : "Intro text (optional)");
            builder.AddAttribute(117, "aria-label", "Question");
            builder.AddAttribute(118, "value", _text);
            builder.AddAttribute(119, "onchange", Binder(value => _text = value, _text));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(120, "textarea");
            builder.AddAttribute(121, "class", "form-control form-control-sm");
            builder.AddAttribute(122, "rows", "3");
            // The form placeholder describes the syntax that Build's form branch parses: a leading
            // * for required and an email: prefix.
            if (_type == "options")
            {
                builder.AddAttribute(123, "placeholder", "One option per line (up to 10)");
                builder.AddAttribute(124, "aria-label", "Options");
            }
            else
            {
                builder.AddAttribute(125, "aria-label", "Fields");
                builder.AddAttribute(126, "placeholder", "One field per line (up to 5): Label, or *Label for required; email:Label for an email field");
            }
            builder.AddAttribute(127, "value", _lines);
            builder.AddAttribute(128, "onchange", Binder(value => _lines = value, _lines));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        if (_error != null)
        {
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "text-danger mt-1");
            builder.AddAttribute(131, "role", "alert");
            builder.AddContent(132, _error);
            builder.CloseElement();
        }

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "mt-2");
        builder.OpenElement(135, "button");
        builder.AddAttribute(136, "type", "button");
        builder.AddAttribute(137, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
        builder.AddAttribute(139, "disabled", _busy);
        builder.AddAttribute(140, "data-action", "send-interactive");
        builder.AddContent(141, "Send to visitor");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a string setter in a change binder that turns a null value into "", so the string
    /// fields never hold null and Build can call Trim on them.
    /// </summary>
    private EventCallback<ChangeEventArgs> Binder(Action<string> setter, string current) =>
        EventCallback.Factory.CreateBinder(this, value => setter(value ?? ""), current);

    /// <summary>
    /// Loads the product choices the first time a card is wanted. The
    /// integration check only runs there too, so an operator who never builds a
    /// card makes no extra call.
    /// </summary>
    private async Task OnTypeChangedAsync()
    {
        // Only the first switch to card does any work; switching to buttons or form, or back to
        // card later, returns at once.
        if (_type != "card" || _productsLoaded)
        {
            return;
        }

        // Set before the first await, so a second type change arriving while the lookups are
        // pending does not start them again.
        _productsLoaded = true;

        try
        {
            _shopify = (await Integrations.GetShopifyStatusAsync()).Active;
        }
        catch
        {
            // Any failure of the status call counts as Shopify inactive, which hides the search
            // box instead of showing an error.
            _shopify = false;
        }

        // With SessionId at 0 the timeline is skipped and _recent stays empty.
        if (SessionId > 0)
        {
            try
            {
                var contact = await Api.GetContactForSessionAsync(SessionId);
                // No contact for the session leaves _recent as it was, empty unless loaded
                // earlier.
                if (contact is not null)
                {
                    _recent = (await Commerce.GetTimelineAsync(contact.ContactId)).Products;
                }
            }
            catch
            {
                // A failed contact or timeline call empties the list so the picker hides, without
                // setting _error.
                _recent = new List<ShopProductInfo>();
            }
        }
    }

    private void PickRecent(ChangeEventArgs e)
    {
        // Parsing and the bounds check reject the placeholder's empty value and any stale index,
        // e.g. "" or "5" when only 3 products are listed.
        if (int.TryParse(e.Value?.ToString(), out var index) && index >= 0 && index < _recent.Count)
        {
            Fill(_recent[index]);
        }
    }

    private async Task SearchOnEnter(KeyboardEventArgs e)
    {
        // Other keys are ignored; the text is already in _query from the input binding.
        if (e.Key == "Enter")
        {
            await SearchAsync();
        }
    }

    private async Task SearchAsync()
    {
        // A blank query or a search still in flight returns without a call, so repeated Enter
        // presses during a slow search send one request.
        if (string.IsNullOrWhiteSpace(_query) || _searching)
        {
            return;
        }

        _searching = true;
        _error = null;

        try
        {
            // The query is trimmed before sending, and the results replace the earlier list rather
            // than adding to it.
            _found = (await Commerce.SearchShopifyProductsAsync(_query.Trim())).Products;
        }
        catch (Exception ex)
        {
            // The exception message is shown as is, and the list is emptied so earlier results are
            // not offered.
            _error = ex.Message;
            _found = new List<ShopProductInfo>();
        }

        // Reached on both paths, since the catch takes every exception.
        _searching = false;
    }

    /// <summary>
    /// Copies a product's catalogue data into the form, so the operator only
    /// adds the line that asks for the answer. The buy link goes in too; an
    /// image is only kept when it is an https:// address.
    /// </summary>
    private void Fill(ShopProductInfo p)
    {
        // _text is left untouched, so the operator's own line survives picking another product.
        _title = p.DisplayName;
        _price = p.Price ?? "";
        _image = p.DisplayImage is not null && p.DisplayImage.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? p.DisplayImage
            : "";

        // Without a product URL the button fields keep their earlier values, which may still come
        // from a previously picked product.
        if (!string.IsNullOrEmpty(p.Url))
        {
            _buttonUrl = p.Url;
            _buttonLabel = "View product";
        }

        _error = null;
    }

    private string Build()
    {
        // TrimEntries also strips the "\r" of Windows line ends, and RemoveEmptyEntries drops
        // blank lines, so "Yes\r\n\r\n No " gives ["Yes", "No"].
        var lines = _lines.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        // Anonymous type property names are serialized as written, so these lowercase names are
        // the wire format. Each option uses its line as both value and label. A card always
        // carries title, as "" when blank, while its optional fields become null when blank.
        object payload = _type switch
        {
            "options" => new
            {
                type = "options",
                text = _text.Trim(),
                options = lines.Select(l => new { value = l, label = l }).ToArray(),
            },
            "form" => new
            {
                type = "form",
                title = string.IsNullOrWhiteSpace(_text) ? null : _text.Trim(),
                fields = lines.Select((l, i) =>
                {
                    // The * must come first: "*email: Work mail" becomes a required email field
                    // labelled "Work mail", while "email:*Work" is an optional email field
                    // labelled "*Work".
                    var required = l.StartsWith('*');
                    var label = required ? l[1..].Trim() : l;
                    var email = label.StartsWith("email:", StringComparison.OrdinalIgnoreCase);
                    // Index 6 is the length of "email:", so label[6..] removes exactly the prefix.
                    if (email) label = label[6..].Trim();
                    // Names follow the position among non-empty lines, f1, f2 and so on, so
                    // reordering lines renames fields.
                    return new
                    {
                        name = "f" + (i + 1),
                        label,
                        type = email ? "email" : "text",
                        required,
                    };
                }).ToArray(),
            },
            _ => new
            {
                type = "card",
                title = _title.Trim(),
                body = string.IsNullOrWhiteSpace(_text) ? null : _text.Trim(),
                price = string.IsNullOrWhiteSpace(_price) ? null : _price.Trim(),
                image = string.IsNullOrWhiteSpace(_image) ? null : _image.Trim(),
                buttonLabel = string.IsNullOrWhiteSpace(_buttonLabel) ? null : _buttonLabel.Trim(),
                buttonUrl = string.IsNullOrWhiteSpace(_buttonUrl) ? null : _buttonUrl.Trim(),
            },
        };

        // Nulls are omitted, so a form without an intro has no title key and a card carries only
        // the optional keys that were filled.
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        });
    }

    private async Task SendAsync()
    {
        // Disabling Send before OnSend is awaited stops a second click from sending the same
        // message twice.
        _busy = true;
        _error = null;

        try
        {
            await OnSend(Build());
            // Inputs clear only after OnSend completes; _type, the search query and both product
            // lists stay, so several messages of one kind can be sent in a row.
            _text = _lines = _title = _image = _buttonLabel = _buttonUrl = _price = "";
        }
        catch (Exception ex)
        {
            // On failure the fields are kept so the operator can retry, and the message of the
            // exception thrown by OnSend is shown.
            _error = ex.Message;
        }

        _busy = false;
    }
}
