/*
 * Renders an admin page for managing shop triggers: a table of triggers loaded from the commerce
 * service, an editor card for one trigger, and a card for adding or pruning the per-visitor
 * discount code list. All server traffic goes through LoadAsync and the four action handlers. Each
 * handler sets _busy, clears the alert texts, calls the service and then reloads the list, so the
 * table and the code card show fresh counts. The editor works on a copy held in _edit, so nothing
 * in the table changes until a save succeeds and the reload replaces the rows. Only one of the two
 * cards is open at a time, because New, Edit and OpenCodes each clear the other card's field.
 */
using System.Globalization;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// The /shop-triggers route is gated by the named authorization policy. The page's layout is
/// produced by BuildRenderTree below, and its state lives in the private fields that the handlers
/// change.
/// </summary>
[Authorize(Policy = "perm:triggers.manage")]
[Route("/shop-triggers")]
public class ShopTriggers : ComponentBase
{
    /// <summary>
    /// Used only for the department list that fills the "Hand the chat to" dropdown.
    /// </summary>
    [Inject] private ApiClient Api { get; set; } = null!;
    /// <summary>
    /// Carries every trigger and code call this page makes: listing, saving, deleting, adding codes
    /// and removing codes not given out.
    /// </summary>
    [Inject] private CommerceApi Commerce { get; set; } = null!;

    /// <summary>
    /// Null means the first load has not finished, which the table shows as "Loading...". After a
    /// failed load it becomes an empty list (if it was still null), so the page leaves that state.
    /// </summary>
    private List<CommerceTriggerInfo>? _triggers;
    /// <summary>
    /// Starts empty and stays empty if the department request fails; the dropdown then offers only
    /// the visitor's choice.
    /// </summary>
    private List<DepartmentInfo> _departments = [];
    /// <summary>
    /// Edit buffer for the open editor card; null hides the card. New and Edit always put a fresh
    /// object here, so the bound inputs write into this buffer and never into a row of _triggers.
    /// </summary>
    private CommerceTriggerInfo? _edit;
    /// <summary>
    /// Trigger whose code list card is open; null hides the card. It is read for its id, name and
    /// issued/total counts.
    /// </summary>
    private CommerceTriggerInfo? _codesFor;
    /// <summary>
    /// Raw text of the codes textarea. It is sent unchanged by AddCodesAsync and cleared only after
    /// a successful add or when the card is opened.
    /// </summary>
    private string _codes = "";
    /// <summary>
    /// True while a service call is in flight. Blazor re-renders at the first await of an event
    /// handler, so the buttons bound to this flag show as disabled for the duration of the call.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set from each list reply. When false, New and Add codes are disabled, while Save, Delete and
    /// Remove stay usable. It starts true, so those buttons are enabled before the first reply
    /// arrives.
    /// </summary>
    private bool _available = true;
    /// <summary>
    /// Each handler clears both alert texts before its call and then sets at most one: _error from
    /// a caught exception, or _message on success.
    /// </summary>
    private string? _error;
    private string? _message;

    /// <summary>The editor shows seconds to the agent as minutes.</summary>
    private double DelayMinutes
    {
        // Stored whole seconds are shown as fractional minutes: 600 s reads as 10 and 450 s as
        // 7.5. With no editor open it reads 0.
        get => (_edit?.DelaySeconds ?? 0) / 60d;
        // The value is clamped to 0..1440 minutes before converting, so 2000 stores 86400 s and -5
        // stores 0. 2.25 stores 135 s. Math.Round uses its default rule, so an exact half second
        // goes to the even neighbour. Writes are ignored when no editor is open.
        set { if (_edit is not null) _edit.DelaySeconds = (int)Math.Round(Math.Clamp(value, 0, 1440) * 60); }
    }

    /// <summary>
    /// Each sequence number marks one source position for Blazor's diffing, so it must stay a fixed
    /// literal. Numbers are reused on every loop pass and branch, never computed, and each is used
    /// at only one call site. Renumbering or duplicating one changes how frames are matched between
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title text is passed to PageTitle as a ChildContent fragment, which writes its own
        // content frame with sequence 2.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Shop Triggers - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<h1 class=\"h3\">Shop triggers</h1>\r\n    ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(9, "id", "shop-trigger-new");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, New));
        // The New button is blocked only by plan availability and not by _busy. Blazor omits a
        // bool attribute when its value is false.
        builder.AddAttribute(11, "disabled", !_available);
        builder.AddContent(12, "New shop trigger");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n\r\n");

        // The panel receives the feature key and the explanatory text as parameters. Whether and
        // how it shows them is decided inside that component.
        builder.OpenComponent<PlanLockedPanel>(14);
        builder.AddComponentParameter(15, "Feature", "ecommerce_triggers");
        builder.AddComponentParameter(16, "Detail", "Your shop triggers are listed below; they show no messages and cannot be switched on, but you can switch them off, delete them and remove unused codes. Tracking events and the shop timeline beside conversations stay free.");
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\r\n\r\n");

        builder.AddMarkupContent(18, "<p class=\"text-muted\" style=\"max-width: 76ch;\">\r\n    Speak to shoppers at the moment that matters: when their cart is worth more than a value, when they leave a cart without\r\n    checking out, when they look at a product, or when they come back to a cart they left. A message can carry a discount\r\n    code - one code for everyone, or one code per visitor from a list you upload. SelriTo never invents codes: your shop\r\n    must already accept them. Nothing is shown after an order, and each visitor sees a trigger once (or at most once\r\n    every so many hours).\r\n</p>\r\n\r\n");
        // The braces in the sample code are written as &#123; and &#125; because this is raw
        // markup text.
        builder.AddMarkupContent(19, "<details class=\"mb-3\" style=\"max-width: 76ch;\" id=\"track-help\"><summary>Tracking code for your shop</summary>\r\n    <p class=\"mt-2 mb-1\" style=\"font-size: .85rem;\">Call <code>SelriTo.track</code> from your pages after the widget script. Prices are numbers; currency is a three-letter code.</p>\r\n    <pre class=\"bg-light border rounded p-2\" style=\"font-size: .75rem; white-space: pre-wrap;\">SelriTo.track('product_viewed', &#123; id: 'K-100', name: 'Steel Kettle', price: 49, currency: 'EUR', url: location.href, image: 'https://...' &#125;);\r\nSelriTo.track('cart_updated', &#123; items: [&#123; id: 'K-100', name: 'Steel Kettle', price: 49, quantity: 2 &#125;], total: 98, currency: 'EUR' &#125;);\r\nSelriTo.track('checkout_started', &#123; total: 98, currency: 'EUR' &#125;);\r\nSelriTo.track('order_completed', &#123; orderId: '1001', total: 98, currency: 'EUR' &#125;);</pre>\r\n    <p class=\"mb-0\" style=\"font-size: .85rem;\">On Shopify, the theme snippet in the SelriTo documentation (docs/shopify-theme-tracking.md) sends product views and cart changes for you.</p></details>");

        // Both alerts render above the cards and the table, so the outcome of any handler appears
        // at the top of the page.
        if (_error is not null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "alert alert-danger");
            builder.AddAttribute(22, "role", "alert");
            builder.AddContent(23, _error);
            builder.CloseElement();
        }
        if (_message is not null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "alert alert-success");
            builder.AddAttribute(26, "role", "status");
            builder.AddContent(27, _message);
            builder.CloseElement();
        }

        // t aliases _edit for this render. Every binder closure below captures it, so each change
        // lands in the same buffer that SaveAsync sends.
        if (_edit is not null)
        {
            var t = _edit;
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "card mb-4");
            builder.AddAttribute(30, "style", "max-width: 900px;");
            builder.AddAttribute(31, "id", "shop-trigger-editor");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card-header");
            builder.OpenElement(34, "h2");
            builder.AddAttribute(35, "class", "h5 mb-0");
            builder.AddAttribute(36, "style", "font-size: 1rem;");
            // TriggerId 0 marks a trigger that is not stored yet, as created by New.
            builder.AddContent(37, t.TriggerId == 0 ? "New shop trigger" : "Edit shop trigger");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n        ");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "card-body");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "row g-3");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "col-md-6");
            builder.AddMarkupContent(45, "<label class=\"form-label\" for=\"st-name\">Name</label>\r\n                    ");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "id", "st-name");
            builder.AddAttribute(48, "class", "form-control form-control-sm");
            builder.AddAttribute(49, "maxlength", "120");
            // The value attribute, the onchange binder and SetUpdatesAttributeName together form
            // Blazor's two-way binding. The field commits when the browser raises change, not on
            // every keystroke, and the binder writes the new text into the buffer.
            builder.AddAttribute(50, "value", BindConverter.FormatValue(t.Name));
            builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.Name = value, t.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                ");

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-md-6");
            builder.AddMarkupContent(55, "<label class=\"form-label\" for=\"st-condition\">When</label>\r\n                    ");
            builder.OpenElement(56, "select");
            builder.AddAttribute(57, "id", "st-condition");
            builder.AddAttribute(58, "class", "form-select form-select-sm");
            // Changing the condition re-renders the form, which switches the condition-specific
            // fields that follow. Fields hidden by such a change keep their values in the buffer
            // and are still sent on save.
            builder.AddAttribute(59, "value", BindConverter.FormatValue(t.Condition));
            builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.Condition = value, t.Condition));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(61, "option");
            builder.AddAttribute(62, "value", "cart_abandoned");
            builder.AddContent(63, "A cart is left without checking out");
            builder.CloseElement();
            builder.AddMarkupContent(64, "\r\n                        ");
            builder.OpenElement(65, "option");
            builder.AddAttribute(66, "value", "cart_value_above");
            builder.AddContent(67, "The cart is worth more than");
            builder.CloseElement();
            builder.AddMarkupContent(68, "\r\n                        ");
            builder.OpenElement(69, "option");
            builder.AddAttribute(70, "value", "viewed_product");
            builder.AddContent(71, "A product is viewed");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                        ");
            builder.OpenElement(73, "option");
            builder.AddAttribute(74, "value", "returning_open_cart");
            builder.AddContent(75, "A visitor returns to an open cart");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Both cart conditions use the delay. It is edited through DelayMinutes, so the buffer
            // keeps seconds while the agent types minutes.
            if (t.Condition == "cart_abandoned" || t.Condition == "returning_open_cart")
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "col-md-4");
                builder.OpenElement(78, "label");
                builder.AddAttribute(79, "class", "form-label");
                builder.AddAttribute(80, "for", "st-delay");
                // The same stored delay is labelled by condition: for an abandoned cart it is time
                // without checkout, and for a return it is how long the cart was left.
                builder.AddContent(81, t.Condition == "cart_abandoned" ? "Minutes without checking out" : "Cart left at least (minutes)");
                builder.CloseElement();
                builder.AddMarkupContent(82, "\r\n                        ");
                builder.OpenElement(83, "input");
                builder.AddAttribute(84, "id", "st-delay");
                builder.AddAttribute(85, "type", "number");
                builder.AddAttribute(86, "min", "0");
                builder.AddAttribute(87, "max", "1440");
                builder.AddAttribute(88, "step", "0.5");
                builder.AddAttribute(89, "class", "form-control form-control-sm");
                // InvariantCulture formats with '.' as the decimal separator, matching what a
                // browser number input produces and accepts, whatever culture the server runs in.
                builder.AddAttribute(90, "value", BindConverter.FormatValue(DelayMinutes, CultureInfo.InvariantCulture));
                // The binder parses back with the same culture and hands the number to the
                // DelayMinutes setter, which clamps and converts it to seconds.
                builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => DelayMinutes = value, DelayMinutes, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            // The exit-intent option is offered only for the abandoned-cart condition; Describe
            // reads the flag only for that condition too.
            if (t.Condition == "cart_abandoned")
            {
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "col-md-8 d-flex align-items-end");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "form-check");
                builder.OpenElement(96, "input");
                builder.AddAttribute(97, "id", "st-exit");
                builder.AddAttribute(98, "class", "form-check-input");
                builder.AddAttribute(99, "type", "checkbox");
                builder.AddAttribute(100, "checked", BindConverter.FormatValue(t.OnExitIntent));
                builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => t.OnExitIntent = value, t.OnExitIntent));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(102, "\r\n                            ");
                builder.AddMarkupContent(103, "<label class=\"form-check-label\" for=\"st-exit\">Also when the visitor moves to leave the page (exit intent)</label>");
                builder.CloseElement();
                builder.CloseElement();
            }
            // CartValueAbove binds as a nullable decimal, so clearing the field stores null rather
            // than zero. The currency field is limited to three characters by the input itself.
            if (t.Condition == "cart_value_above")
            {
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "col-md-4");
                builder.AddMarkupContent(106, "<label class=\"form-label\" for=\"st-value\">Cart total above</label>\r\n                        ");
                builder.OpenElement(107, "input");
                builder.AddAttribute(108, "id", "st-value");
                builder.AddAttribute(109, "type", "number");
                builder.AddAttribute(110, "min", "0");
                builder.AddAttribute(111, "step", "0.01");
                builder.AddAttribute(112, "class", "form-control form-control-sm");
                builder.AddAttribute(113, "value", BindConverter.FormatValue(t.CartValueAbove, CultureInfo.InvariantCulture));
                builder.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => t.CartValueAbove = value, t.CartValueAbove, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(115, "\r\n                    ");
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "col-md-4");
                builder.AddMarkupContent(118, "<label class=\"form-label\" for=\"st-currency\">Currency (optional)</label>\r\n                        ");
                builder.OpenElement(119, "input");
                builder.AddAttribute(120, "id", "st-currency");
                builder.AddAttribute(121, "class", "form-control form-control-sm");
                builder.AddAttribute(122, "maxlength", "3");
                builder.AddAttribute(123, "placeholder", "EUR");
                builder.AddAttribute(124, "value", BindConverter.FormatValue(t.Currency));
                builder.AddAttribute(125, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.Currency = value, t.Currency));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            // An empty match means any product, as both the label here and Describe state.
            if (t.Condition == "viewed_product")
            {
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "col-md-8");
                builder.AddMarkupContent(128, "<label class=\"form-label\" for=\"st-product\">Product id, or a word of its name or category (empty: any product)</label>\r\n                        ");
                builder.OpenElement(129, "input");
                builder.AddAttribute(130, "id", "st-product");
                builder.AddAttribute(131, "class", "form-control form-control-sm");
                builder.AddAttribute(132, "maxlength", "200");
                builder.AddAttribute(133, "value", BindConverter.FormatValue(t.ProductMatch));
                builder.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.ProductMatch = value, t.ProductMatch));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "col-12");
            // The {code} placeholder in the label is plain markup text here, not a binding.
            builder.AddMarkupContent(137, "<label class=\"form-label\" for=\"st-message\">Message (write {code} where the discount code goes)</label>\r\n                    ");
            builder.OpenElement(138, "textarea");
            builder.AddAttribute(139, "id", "st-message");
            builder.AddAttribute(140, "class", "form-control form-control-sm");
            builder.AddAttribute(141, "rows", "2");
            builder.AddAttribute(142, "maxlength", "1000");
            builder.AddAttribute(143, "value", BindConverter.FormatValue(t.Message));
            builder.AddAttribute(144, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.Message = value, t.Message));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(145, "\r\n                ");

            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "col-md-4");
            builder.AddMarkupContent(148, "<label class=\"form-label\" for=\"st-sender\">Sender shown (optional)</label>\r\n                    ");
            builder.OpenElement(149, "input");
            builder.AddAttribute(150, "id", "st-sender");
            builder.AddAttribute(151, "class", "form-control form-control-sm");
            builder.AddAttribute(152, "maxlength", "50");
            builder.AddAttribute(153, "placeholder", "Sales team");
            builder.AddAttribute(154, "value", BindConverter.FormatValue(t.SenderName));
            builder.AddAttribute(155, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.SenderName = value, t.SenderName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(156, "\r\n                ");

            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "col-md-4");
            builder.AddMarkupContent(159, "<label class=\"form-label\" for=\"st-discount\">Discount code</label>\r\n                    ");
            builder.OpenElement(160, "select");
            builder.AddAttribute(161, "id", "st-discount");
            builder.AddAttribute(162, "class", "form-select form-select-sm");
            // The discount mode decides which code input follows: "static" shows the single code
            // field, while "list" shows nothing here. List codes are added later through the Codes
            // card, which only a stored trigger in the table offers.
            builder.AddAttribute(163, "value", BindConverter.FormatValue(t.DiscountMode));
            builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.DiscountMode = value, t.DiscountMode));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(165, "option");
            builder.AddAttribute(166, "value", "none");
            builder.AddContent(167, "None");
            builder.CloseElement();
            builder.AddMarkupContent(168, "\r\n                        ");
            builder.OpenElement(169, "option");
            builder.AddAttribute(170, "value", "static");
            builder.AddContent(171, "One code for everyone");
            builder.CloseElement();
            builder.AddMarkupContent(172, "\r\n                        ");
            builder.OpenElement(173, "option");
            builder.AddAttribute(174, "value", "list");
            builder.AddContent(175, "One code per visitor, from my list");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The static code is edited only in this mode; switching modes leaves any typed code
            // in the buffer.
            if (t.DiscountMode == "static")
            {
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "class", "col-md-4");
                builder.AddMarkupContent(178, "<label class=\"form-label\" for=\"st-code\">Code</label>\r\n                        ");
                builder.OpenElement(179, "input");
                builder.AddAttribute(180, "id", "st-code");
                builder.AddAttribute(181, "class", "form-control form-control-sm");
                builder.AddAttribute(182, "maxlength", "40");
                builder.AddAttribute(183, "value", BindConverter.FormatValue(t.StaticCode));
                builder.AddAttribute(184, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.StaticCode = value, t.StaticCode));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "class", "col-md-4");
            builder.AddMarkupContent(187, "<label class=\"form-label\" for=\"st-dept\">Hand the chat to (optional)</label>\r\n                    ");
            builder.OpenElement(188, "select");
            builder.AddAttribute(189, "id", "st-dept");
            builder.AddAttribute(190, "class", "form-select form-select-sm");
            // The first option adds the value attribute with no text, so choosing it yields an
            // empty string, which SaveAsync turns into null before sending.
            builder.AddAttribute(191, "value", BindConverter.FormatValue(t.Department));
            builder.AddAttribute(192, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => t.Department = value, t.Department));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(193, "option");
            builder.AddAttribute(194, "value");
            builder.AddContent(195, "The visitor's choice");
            builder.CloseElement();
            // Each department name serves as both the option value and its visible text, so the
            // trigger stores the name itself.
            foreach (var department in _departments)
            {
                builder.OpenElement(196, "option");
                builder.AddAttribute(197, "value", department.DepartmentName);
                builder.AddContent(198, department.DepartmentName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(199, "\r\n                ");

            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "col-md-4 d-flex align-items-end");
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "form-check");
            builder.OpenElement(204, "input");
            builder.AddAttribute(205, "id", "st-once");
            builder.AddAttribute(206, "class", "form-check-input");
            builder.AddAttribute(207, "type", "checkbox");
            // Unticking "Once per visitor" re-renders the form and reveals the hours field below;
            // ticking it hides that field again.
            builder.AddAttribute(208, "checked", BindConverter.FormatValue(t.OncePerVisitor));
            builder.AddAttribute(209, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => t.OncePerVisitor = value, t.OncePerVisitor));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(210, "\r\n                        ");
            builder.AddMarkupContent(211, "<label class=\"form-check-label\" for=\"st-once\">Once per visitor</label>");
            builder.CloseElement();
            builder.CloseElement();

            // The interval in hours only matters when a visitor may see the trigger more than
            // once. Describe shows it in the table in that case.
            if (!t.OncePerVisitor)
            {
                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "col-md-4");
                builder.AddMarkupContent(214, "<label class=\"form-label\" for=\"st-hours\">At most once every (hours)</label>\r\n                        ");
                builder.OpenElement(215, "input");
                builder.AddAttribute(216, "id", "st-hours");
                builder.AddAttribute(217, "type", "number");
                builder.AddAttribute(218, "min", "0");
                builder.AddAttribute(219, "max", "720");
                builder.AddAttribute(220, "class", "form-control form-control-sm");
                builder.AddAttribute(221, "value", BindConverter.FormatValue(t.MinHoursBetween, CultureInfo.InvariantCulture));
                // Binds as int with InvariantCulture. The min and max attributes limit only what
                // the browser's number control offers.
                builder.AddAttribute(222, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => t.MinHoursBetween = value, t.MinHoursBetween, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(223, "div");
            builder.AddAttribute(224, "class", "col-12");
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "form-check");
            builder.OpenElement(227, "input");
            builder.AddAttribute(228, "id", "st-enabled");
            builder.AddAttribute(229, "class", "form-check-input");
            builder.AddAttribute(230, "type", "checkbox");
            // Enabled is bound like the other checkboxes, with "checked" as the updated attribute.
            builder.AddAttribute(231, "checked", BindConverter.FormatValue(t.Enabled));
            builder.AddAttribute(232, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => t.Enabled = value, t.Enabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(233, "\r\n                        ");
            builder.AddMarkupContent(234, "<label class=\"form-check-label\" for=\"st-enabled\">Enabled</label>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(235, "\r\n            ");

            builder.OpenElement(236, "div");
            builder.AddAttribute(237, "class", "d-flex gap-2 mt-3");
            builder.OpenElement(238, "button");
            builder.AddAttribute(239, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(240, "id", "shop-trigger-save");
            // Save is disabled only while a call is running, so triggers can still be edited, for
            // example switched off, when _available is false.
            builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddAttribute(242, "disabled", _busy);
            builder.AddContent(243, "Save");
            builder.CloseElement();
            builder.AddMarkupContent(244, "\r\n                ");
            builder.OpenElement(245, "button");
            builder.AddAttribute(246, "class", "btn btn-outline-secondary btn-sm");
            // Cancel only drops the buffer. Because Edit worked on a copy, the table row is
            // unchanged.
            builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _edit = null; }));
            builder.AddContent(248, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The code card is keyed to _codesFor, so it closes when that field is cleared by Close,
        // New, Edit, a delete of its trigger, or a reload that no longer contains it.
        if (_codesFor is not null)
        {
            builder.OpenElement(249, "div");
            builder.AddAttribute(250, "class", "card mb-4");
            builder.AddAttribute(251, "style", "max-width: 900px;");
            builder.AddAttribute(252, "id", "shop-codes-editor");
            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "card-header");
            builder.OpenElement(255, "h2");
            builder.AddAttribute(256, "class", "h5 mb-0");
            builder.AddAttribute(257, "style", "font-size: 1rem;");
            builder.AddContent(258, "Discount codes for \"");
            builder.AddContent(259, _codesFor.Name);
            builder.AddContent(260, "\"");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(261, "\r\n        ");
            builder.OpenElement(262, "div");
            builder.AddAttribute(263, "class", "card-body");
            builder.OpenElement(264, "p");
            builder.AddAttribute(265, "class", "text-muted mb-2");
            builder.AddAttribute(266, "style", "font-size: .85rem;");
            // These counts come from _codesFor, which LoadAsync replaces with the fresh row after
            // every add or removal.
            builder.AddContent(267, _codesFor.CodesIssued);
            builder.AddContent(268, " of ");
            builder.AddContent(269, _codesFor.CodesTotal);
            builder.AddMarkupContent(270, " given out. Paste codes your shop already accepts, one per line. Each visitor gets one; when the list runs out the message is not shown.\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(271, "\r\n            ");
            builder.AddMarkupContent(272, "<label class=\"form-label\" for=\"st-codes\">Codes to add</label>\r\n            ");
            builder.OpenElement(273, "textarea");
            builder.AddAttribute(274, "id", "st-codes");
            builder.AddAttribute(275, "class", "form-control form-control-sm");
            builder.AddAttribute(276, "rows", "5");
            builder.AddAttribute(277, "value", BindConverter.FormatValue(_codes));
            // Bound to the page's own _codes field rather than a trigger, so the typed text is not
            // sent until Add codes is pressed.
            builder.AddAttribute(278, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _codes = value, _codes));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(279, "\r\n            ");
            builder.OpenElement(280, "div");
            builder.AddAttribute(281, "class", "d-flex gap-2 mt-2");
            builder.OpenElement(282, "button");
            builder.AddAttribute(283, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCodesAsync));
            // Adding codes is blocked while busy or when the plan is unavailable; removal below is
            // blocked only while busy.
            builder.AddAttribute(285, "disabled", _busy || !_available);
            builder.AddContent(286, "Add codes");
            builder.CloseElement();
            builder.AddMarkupContent(287, "\r\n                ");
            builder.OpenElement(288, "button");
            builder.AddAttribute(289, "class", "btn btn-outline-danger btn-sm");
            builder.AddAttribute(290, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveUnissuedAsync));
            builder.AddAttribute(291, "disabled", _busy);
            builder.AddContent(292, "Remove codes not given out");
            builder.CloseElement();
            builder.AddMarkupContent(293, "\r\n                ");
            builder.OpenElement(294, "button");
            builder.AddAttribute(295, "class", "btn btn-outline-secondary btn-sm");
            // Close only hides the card and leaves _codes as typed; reopening through OpenCodes
            // clears it.
            builder.AddAttribute(296, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _codesFor = null; }));
            builder.AddContent(297, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "card position-relative");
        builder.AddAttribute(300, "style", "overflow-x: auto;");
        builder.OpenElement(301, "div");
        builder.AddAttribute(302, "class", "card-body");
        // Three states: null shows Loading, an empty list shows the empty hint, and anything else
        // shows the table.
        if (_triggers is null)
        {
            builder.AddMarkupContent(303, "<p class=\"text-muted mb-0\">Loading...</p>");
        }
        else if (_triggers.Count == 0)
        {
            builder.AddMarkupContent(304, "<p class=\"text-muted mb-0\" data-shop-triggers-empty>No shop triggers yet. Use <strong>New shop trigger</strong> to send a message when a cart is left, gets large or a product is viewed.</p>");
        }
        else
        {
            builder.OpenElement(305, "table");
            builder.AddAttribute(306, "class", "table table-sm align-middle mb-0");
            builder.AddAttribute(307, "id", "shop-trigger-table");
            builder.AddMarkupContent(308, "<thead><tr><th scope=\"col\">Name</th><th scope=\"col\">When</th><th scope=\"col\">Code</th><th scope=\"col\">Enabled</th><th scope=\"col\" class=\"text-end\">Shown</th><th scope=\"col\" class=\"text-end\">Opened</th><th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th></tr></thead>\r\n                ");
            builder.OpenElement(309, "tbody");
            // A C# foreach gives each pass its own t, so each row's Edit, Codes and Delete
            // closures act on that row's trigger.
            foreach (var t in _triggers)
            {
                builder.OpenElement(310, "tr");
                // The row carries the trigger id as a data attribute; the cells below read only
                // the fields of this row.
                builder.AddAttribute(311, "data-trigger", t.TriggerId);
                builder.OpenElement(312, "td");
                builder.OpenElement(313, "div");
                builder.AddAttribute(314, "class", "fw-semibold");
                builder.AddContent(315, t.Name);
                builder.CloseElement();
                builder.AddMarkupContent(316, "\r\n                                ");
                builder.OpenElement(317, "div");
                builder.AddAttribute(318, "class", "text-muted text-truncate");
                builder.AddAttribute(319, "style", "max-width: 30ch; font-size: .8rem;");
                builder.AddContent(320, t.Message);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(321, "\r\n                            ");
                builder.OpenElement(322, "td");
                builder.AddAttribute(323, "style", "font-size: .85rem; min-width: 12rem;");
                // The When column is a one-line summary built by Describe from the condition
                // fields and the repeat rule.
                builder.AddContent(324, Describe(t));
                builder.CloseElement();
                builder.AddMarkupContent(325, "\r\n                            ");
                builder.OpenElement(326, "td");
                builder.AddAttribute(327, "style", "font-size: .85rem;");
                // "static" shows the code itself and "list" shows issued of total. Any other mode,
                // including "none", shows a muted "none".
                switch (t.DiscountMode)
                {
                    case "static":
                        builder.OpenElement(328, "span");
                        builder.AddContent(329, t.StaticCode);
                        builder.CloseElement();
                        break;
                    case "list":
                        builder.OpenElement(330, "span");
                        builder.AddContent(331, t.CodesIssued);
                        builder.AddContent(332, " of ");
                        builder.AddContent(333, t.CodesTotal);
                        builder.AddContent(334, " given");
                        builder.CloseElement();
                        break;
                    default:
                        builder.AddMarkupContent(335, "<span class=\"text-muted\">none</span>");
                        break;
                }
                builder.CloseElement();
                builder.AddMarkupContent(336, "\r\n                            ");
                builder.OpenElement(337, "td");
                builder.AddContent(338, t.Enabled ? "Yes" : "No");
                builder.CloseElement();
                builder.AddMarkupContent(339, "\r\n                            ");
                builder.OpenElement(340, "td");
                builder.AddAttribute(341, "class", "text-end");
                builder.AddContent(342, t.Shown);
                builder.CloseElement();
                builder.AddMarkupContent(343, "\r\n                            ");
                builder.OpenElement(344, "td");
                builder.AddAttribute(345, "class", "text-end");
                builder.AddContent(346, t.Opened);
                builder.CloseElement();
                builder.AddMarkupContent(347, "\r\n                            ");
                builder.OpenElement(348, "td");
                builder.AddAttribute(349, "class", "text-end text-nowrap");
                builder.OpenElement(350, "button");
                builder.AddAttribute(351, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(352, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(t)));
                builder.AddAttribute(353, "aria-label", "Edit " + t.Name);
                builder.AddContent(354, "Edit");
                builder.CloseElement();
                // The Codes button is rendered only for list mode, because only that mode draws
                // codes from an uploaded list.
                if (t.DiscountMode == "list")
                {
                    builder.OpenElement(355, "button");
                    builder.AddAttribute(356, "class", "btn btn-outline-secondary btn-sm ms-1");
                    builder.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCodes(t)));
                    builder.AddAttribute(358, "aria-label", "Codes for " + t.Name);
                    builder.AddContent(359, "Codes");
                    builder.CloseElement();
                }
                builder.OpenElement(360, "button");
                builder.AddAttribute(361, "class", "btn btn-outline-danger btn-sm ms-1");
                // Delete calls the service right away for the row it belongs to. It is disabled
                // while another call is running.
                builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(t)));
                builder.AddAttribute(363, "disabled", _busy);
                builder.AddAttribute(364, "aria-label", "Delete " + t.Name);
                builder.AddContent(365, "Delete");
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
    /// Triggers load first. LoadAsync catches its own errors, so the department request runs even
    /// when the trigger load fails. A department failure is silent and leaves the dropdown with
    /// only the visitor's choice.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        try { _departments = await Api.GetDepartmentsAsync(); } catch { _departments = []; }
    }

    private async Task LoadAsync()
    {
        try
        {
            // A single reply carries both the plan availability flag and the trigger rows.
            var list = await Commerce.GetTriggersAsync();
            _available = list.Available;
            // The new list replaces the old one wholesale, so the table shows server values,
            // including counts changed by other sessions. If the trigger behind the code card is
            // gone, FirstOrDefault yields null and the card closes.
            _triggers = list.Triggers;
            // Keep the code panel pointed at the same trigger after a reload.
            if (_codesFor is not null)
                _codesFor = _triggers.FirstOrDefault(t => t.TriggerId == _codesFor.TriggerId);
        }
        catch (Exception ex) { _error = ex.Message; _triggers ??= []; }
    }

    /// <summary>A plain-language line for the table.</summary>
    private static string Describe(CommerceTriggerInfo t)
    {
        // Builds the When text by condition. An abandoned cart with 600 s and exit intent gives
        // "cart left 10 min, or on exit intent". Value 50 with currency EUR gives "cart above
        // 50.00 EUR". With no currency the trailing space is trimmed. A null value formats as
        // empty, and the number uses the current culture. An unknown condition is shown as its raw
        // string.
        var when = t.Condition switch
        {
            "cart_abandoned" =>
                "cart left " + Minutes(t.DelaySeconds) + (t.OnExitIntent ? ", or on exit intent" : ""),
            "cart_value_above" =>
                $"cart above {t.CartValueAbove:0.00} {t.Currency}".TrimEnd(),
            "viewed_product" =>
                string.IsNullOrEmpty(t.ProductMatch) ? "any product viewed" : "\"" + t.ProductMatch + "\" viewed",
            "returning_open_cart" =>
                "returns to a cart left " + Minutes(t.DelaySeconds) + " before",
            _ => t.Condition,
        };
        // Adds the repeat rule: "; once per visitor", or for example "; at most every 24 h" when
        // repeats are allowed.
        return when + (t.OncePerVisitor ? "; once per visitor" : $"; at most every {t.MinHoursBetween} h");
    }

    /// <summary>
    /// Below 120 seconds the delay is shown in seconds, for example "90 s". From 120 up it is whole
    /// minutes by integer division, so 150 s shows "2 min" and 600 s shows "10 min".
    /// </summary>
    private static string Minutes(int seconds) => seconds >= 120 ? $"{seconds / 60} min" : $"{seconds} s";

    /// <summary>
    /// Opens the editor for an unsaved trigger and closes the code card, so only one card is open.
    /// </summary>
    private void New()
    {
        _error = _message = null;
        _codesFor = null;
        // The defaults set a name, a message using the {code} placeholder, list mode and a 600 s
        // delay, which the editor shows as 10 minutes. Every other field keeps the type's own
        // default, and TriggerId keeps the value that marks the trigger as new.
        _edit = new CommerceTriggerInfo
        {
            Name = "Abandoned cart",
            Message = "Still deciding? Use {code} for 10% off your order.",
            DiscountMode = "list",
            DelaySeconds = 600,
        };
    }

    /// <summary>
    /// Switches from the editor to the code card for this row and starts with an empty textarea. It
    /// keeps the row object itself, which LoadAsync later swaps for its fresh copy.
    /// </summary>
    private void OpenCodes(CommerceTriggerInfo t)
    {
        _error = _message = null;
        _edit = null;
        _codesFor = t;
        _codes = "";
    }

    /// <summary>
    /// Copies the editable fields into a new buffer, so the inputs never alter the table row and
    /// Cancel needs no undo.
    /// </summary>
    private void Edit(CommerceTriggerInfo t)
    {
        _error = _message = null;
        _codesFor = null;
        // Only the id and the editable fields are copied; counters such as Shown, Opened and the
        // code counts are not. A new editable field on CommerceTriggerInfo must be added here, or
        // the buffer will send that field's default on save.
        _edit = new CommerceTriggerInfo
        {
            TriggerId = t.TriggerId, Name = t.Name, Enabled = t.Enabled,
            Condition = t.Condition, CartValueAbove = t.CartValueAbove, Currency = t.Currency,
            DelaySeconds = t.DelaySeconds, OnExitIntent = t.OnExitIntent, ProductMatch = t.ProductMatch,
            Message = t.Message, SenderName = t.SenderName, DiscountMode = t.DiscountMode,
            StaticCode = t.StaticCode, Department = t.Department,
            OncePerVisitor = t.OncePerVisitor, MinHoursBetween = t.MinHoursBetween,
        };
    }

    /// <summary>
    /// Sends the buffer and, on success, closes the editor and reloads. On failure the editor stays
    /// open with everything typed, so the save can be retried.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_edit is null) return;
        _busy = true; _error = _message = null;
        try
        {
            // The "visitor's choice" option yields an empty string; this turns it, or whitespace,
            // into null before sending.
            if (string.IsNullOrWhiteSpace(_edit.Department)) _edit.Department = null;
            await Commerce.SaveTriggerAsync(_edit);
            // Only a new list-mode trigger gets the hint to add codes, since its list starts empty
            // once it is created.
            _message = _edit.DiscountMode == "list" && _edit.TriggerId == 0
                ? "Saved. Now add your discount codes (Codes)."
                : "Saved.";
            // The editor is closed before the reload so that the refreshed table shows without the
            // card. A failure inside LoadAsync is reported there and does not undo the save
            // message.
            _edit = null;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        // Reset after the try/catch, so the buttons come back after both success and failure.
        _busy = false;
    }

    /// <summary>
    /// Deletes by id and then reloads. The card check below closes the code card when it belonged
    /// to the deleted trigger.
    /// </summary>
    private async Task DeleteAsync(CommerceTriggerInfo t)
    {
        _busy = true; _error = _message = null;
        try
        {
            await Commerce.DeleteTriggerAsync(t.TriggerId);
            // Cleared before the reload as well, so the card for a deleted trigger is closed even
            // if the reload fails.
            if (_codesFor?.TriggerId == t.TriggerId) _codesFor = null;
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        _busy = false;
    }

    /// <summary>
    /// Adds the pasted codes to the list of the trigger open in the code card, then refreshes its
    /// counts.
    /// </summary>
    private async Task AddCodesAsync()
    {
        if (_codesFor is null) return;
        _busy = true; _error = _message = null;
        try
        {
            // The textarea text is sent exactly as typed; this method does no splitting, trimming
            // or duplicate checks itself.
            await Commerce.AddCodesAsync(_codesFor.TriggerId, _codes);
            // The text is cleared only after the call succeeds, so a failed add keeps the pasted
            // codes for another try.
            _codes = "";
            _message = "Codes added.";
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        _busy = false;
    }

    /// <summary>
    /// Removes the codes not yet given out from the open trigger's list; codes already given out
    /// stay, and the reload updates the total.
    /// </summary>
    private async Task RemoveUnissuedAsync()
    {
        if (_codesFor is null) return;
        _busy = true; _error = _message = null;
        try
        {
            // Only the trigger id is sent; which codes count as not given out is decided by the
            // service.
            await Commerce.RemoveUnissuedCodesAsync(_codesFor.TriggerId);
            _message = "Codes not given out were removed.";
            await LoadAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
        _busy = false;
    }
}
