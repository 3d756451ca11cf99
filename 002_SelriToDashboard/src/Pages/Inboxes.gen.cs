/*
 * Runs the admin page for inboxes. On this page messaging-channel inboxes are listed, created,
 * edited, switched on or off and deleted, and each one can get business hours, a satisfaction
 * survey and message templates. LoadAsync fills _data with the inboxes, the channel types and the
 * public base URL, and fills _hours from Api. BuildRenderTree reads these private fields to draw
 * the alerts, the editor card and a table with one main row per inbox plus optional expanded rows.
 * Button handlers call Api, set _ok or _error, hold _busy while the call runs, and most of them
 * reload through LoadAsync so the table follows the server. At most one editor, one hours panel,
 * one survey panel and one templates panel are open at a time, because each is keyed by a single
 * field.
 */
#pragma warning disable 1591

namespace SelriTo.Dashboard.Pages
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Components;
    #nullable restore
    #line (1,12)-(45,13) "Pages/Inboxes.razor"


using System.Text.Json;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.JSInterop;

    #line default
    #line hidden
    #nullable disable
    /// <summary>
    /// The page answers at /inboxes. The plain Authorize needs a signed-in user, and the second one
    /// with Roles Admin narrows access to that role. Both attributes must be satisfied before the
    /// page renders.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/inboxes")]
    [global::Microsoft.AspNetCore.Authorization.Authorize]
    [global::Microsoft.AspNetCore.Authorization.Authorize(Roles="Admin")]
    public class Inboxes : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the whole page from the current field values on every render. The first numeric
        /// argument of each builder call is a fixed sequence number that Blazor's diff uses to
        /// match output between renders, so each call site keeps its own constant number. The order
        /// is: title, header, plan notice, alerts, generated secrets, public URL, default hours,
        /// editor, then the inbox table with its expanded rows.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Inboxes - SelriTo Admin");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n\r\n");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "page-header");
            __builder.AddMarkupContent(6, "<h1 class=\"h3\">Inboxes</h1>\r\n    ");
            __builder.OpenElement(7, "button");
            __builder.AddAttribute(8, "class", "btn btn-success btn-sm");
            // New opens the editor for a blank inbox. The button is disabled while _editing is
            // non-null, so an unsaved edit or an unfinished creation cannot be silently replaced
            // by a new blank one.
            __builder.AddAttribute(9, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (221,66)-(221,69) "Pages/Inboxes.razor"
                          New

#line default
#line hidden
#nullable disable
            ));
            // The disabled state is recomputed on each render. It frees the button again as soon
            // as SaveAsync or Cancel sets _editing back to null.
            __builder.AddAttribute(10, "disabled", 
#nullable restore
#line (221,90)-(221,103) "Pages/Inboxes.razor"
                                 _editing != null

#line default
#line hidden
#nullable disable
            );
            __builder.AddContent(11, "+ New inbox");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n\r\n");
            // The shared plan panel gets the feature key extra_channels and a fixed explanatory
            // text. Whether and how it shows is decided inside that component, not here.
            __builder.OpenComponent<global::SelriTo.Dashboard.Shared.PlanLockedPanel>(13);
            __builder.AddComponentParameter(14, "Feature", (
#nullable restore
#line (224,36)-(224,59) "Pages/Inboxes.razor"
                                "extra_channels"

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(15, "Detail", "Email inboxes stay free. Telegram, WhatsApp, SMS, Messenger, Instagram, LINE and API inboxes keep RECEIVING - customers' messages still arrive in Conversations - but replies through them, new inboxes and settings changes are switched off. You can still switch them off or delete them.");
            __builder.CloseComponent();
            __builder.AddMarkupContent(16, "\r\n\r\n");
            __builder.AddMarkupContent(17, "<p class=\"text-muted\" style=\"font-size: .85rem; max-width: 820px;\">\r\n    An inbox connects a messaging channel to your team. Customers write on Telegram, WhatsApp, SMS, Messenger, Instagram, LINE,\r\n    email or through your own app, and each thread becomes a conversation in <a href=\"sessions\">Conversations</a>, where agents reply,\r\n    label, assign and add notes exactly as they do for web chats. Web chat itself needs no inbox.\r\n</p>");
            // Most actions clear _error and _ok before they start, so usually only the latest
            // outcome shows. RotateAsync clears neither and ToggleSurveyAsync clears only _error,
            // so an older success message can stay next to a newer result.
            if (_error != null)
            {
                __builder.OpenElement(18, "div");
                __builder.AddAttribute(19, "class", "alert alert-danger");
                __builder.AddAttribute(20, "role", "alert");
                __builder.AddContent(21, _error);
                __builder.CloseElement();
            }
            if (_ok != null)
            {
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", "alert alert-success");
                __builder.AddAttribute(24, "role", "status");
                __builder.AddContent(25, _ok);
                __builder.CloseElement();
            }
            // Secrets the server generated on create, save or rotate are listed here just once.
            // The dictionary lives only in this component, so leaving the page or pressing the
            // button below loses the plain values for good.
            if (_generated.Count > 0)
            {
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "alert alert-warning");
                __builder.AddAttribute(28, "role", "note");
                __builder.AddAttribute(29, "data-section", "generated-secrets");
                __builder.AddMarkupContent(30, "<strong>Copy these now - they are shown only once.</strong>\r\n        Paste them where the setup steps say; if you lose one, rotate it to get a new value.\r\n        ");
                __builder.OpenElement(31, "table");
                __builder.AddAttribute(32, "class", "table table-sm mb-0 mt-2");
                __builder.AddAttribute(33, "style", "font-size: .82rem;");
                // The dictionary deconstructs into key and value pairs. Each key is a field key of
                // the channel type saved last, and each value is the new secret text.
                foreach (var (key, value) in _generated)
                {
                    __builder.OpenElement(34, "tr");
                    __builder.OpenElement(35, "td");
                    __builder.AddAttribute(36, "style", "width: 180px;");
                    // FieldLabel takes _generatedFor rather than _editing, because SaveAsync
                    // closes the editor before this block renders. If the key matches no field of
                    // that type, the raw key is printed as the label.
                    __builder.AddContent(37, FieldLabel(_generatedFor, key));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(38, "\r\n                    ");
                    __builder.OpenElement(39, "td");
                    __builder.OpenElement(40, "code");
                    __builder.AddAttribute(41, "style", "user-select: all;");
                    __builder.AddContent(42, value);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(43, "\r\n        ");
                __builder.OpenElement(44, "button");
                __builder.AddAttribute(45, "class", "btn btn-sm btn-outline-secondary mt-2");
                // Clearing the dictionary hides this whole block on the next render, since the
                // block is drawn only while it has at least one entry.
                __builder.AddAttribute(46, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _generated.Clear()));
                __builder.AddContent(47, "I have copied them");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "card mb-3");
            __builder.OpenElement(50, "div");
            __builder.AddAttribute(51, "class", "card-body py-2 d-flex flex-wrap align-items-center gap-2");
            __builder.AddAttribute(52, "style", "font-size: .85rem;");
            __builder.AddMarkupContent(53, "<label class=\"mb-0\" for=\"publicUrl\"><strong>Public URL</strong></label>\r\n        ");
            __builder.OpenElement(54, "input");
            __builder.AddAttribute(55, "id", "publicUrl");
            __builder.AddAttribute(56, "class", "form-control form-control-sm");
            __builder.AddAttribute(57, "style", "max-width: 340px;");
            __builder.AddAttribute(58, "placeholder", "https://chat.example.com");
            __builder.AddAttribute(59, "maxlength", "300");
            // The public URL box updates _publicUrl only when the browser fires change, usually on
            // leaving the field. LoadAsync overwrites it with the server value after every reload,
            // so a value typed but not saved is lost when any other action reloads.
            __builder.AddAttribute(60, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_publicUrl));
            __builder.AddAttribute(61, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _publicUrl = __value, _publicUrl));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(62, "\r\n        ");
            __builder.OpenElement(63, "button");
            __builder.AddAttribute(64, "class", "btn btn-sm btn-outline-primary");
            // Save sends whatever _publicUrl holds, which may be null or empty. No check is made
            // here, and the Save button is greyed out while another call is running.
            __builder.AddAttribute(65, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SavePublicUrlAsync));
            __builder.AddAttribute(66, "disabled", _busy);
            __builder.AddContent(67, "Save");
            __builder.CloseElement();
            __builder.AddMarkupContent(68, "\r\n        ");
            __builder.AddMarkupContent(69, "<span class=\"text-muted\" style=\"font-size: .78rem;\">\r\n            The address providers reach this server at (public HTTPS). It builds the webhook URLs below, lets Twilio's signatures be checked\r\n            behind a proxy, and lets providers fetch files agents send.\r\n        </span>");
            __builder.CloseElement();
            __builder.CloseElement();
            // The default-hours card appears only once GetBusinessHoursAsync has succeeded. If
            // that call fails, LoadAsync ignores the error and _hours keeps its earlier value,
            // which is null on first load.
            if (_hours != null)
            {
                __builder.OpenElement(70, "div");
                __builder.AddAttribute(71, "class", "card mb-3");
                __builder.AddAttribute(72, "data-section", "default-hours");
                __builder.OpenElement(73, "div");
                __builder.AddAttribute(74, "class", "card-body py-2 d-flex flex-wrap align-items-center gap-2");
                __builder.AddAttribute(75, "style", "font-size: .85rem;");
                __builder.AddMarkupContent(76, "<strong>Default business hours</strong>\r\n            ");
                __builder.OpenElement(77, "span");
                // The badge colour and text come from the same OpenNow flag, so green always pairs
                // with open now and grey with closed now.
                __builder.AddAttribute(78, "class", "badge " + (_hours.Global.OpenNow ? "bg-success" : "bg-secondary"));
                __builder.AddContent(79, _hours.Global.OpenNow ? "open now" : "closed now");
                __builder.CloseElement();
                __builder.AddMarkupContent(80, "\r\n            ");
                __builder.OpenElement(81, "span");
                __builder.AddAttribute(82, "data-default-hours-summary");
                __builder.AddContent(83, ScheduleModel.Summary(_hours.Global.Schedule));
                __builder.CloseElement();
                __builder.AddMarkupContent(84, "\r\n            ");
                __builder.OpenElement(85, "span");
                __builder.AddAttribute(86, "class", "text-muted");
                __builder.AddContent(87, "- web chat away reply ");
                __builder.AddContent(88, _hours.Global.AwayEnabled ? "on" : "off");
                __builder.CloseElement();
                __builder.AddMarkupContent(89, "\r\n            ");
                __builder.AddMarkupContent(90, "<a class=\"ms-auto\" href=\"settings#operating-hours\">Edit default hours and the web chat's away reply</a>\r\n            ");
                __builder.AddMarkupContent(91, "<div class=\"w-100 text-muted\" style=\"font-size: .76rem;\">\r\n                Every inbox follows these hours unless you give it its own (Hours, below). When a customer writes while their inbox is closed,\r\n                the conversation is marked <span class=\"badge bg-dark\" style=\"font-size: .6rem;\">away</span> in Conversations and, if you switch it on,\r\n                gets one automatic away reply per closed period. SLA targets set to business hours count each inbox's own hours.\r\n                Automation rules run first: if a rule already sent an automatic reply during the closed period, the built-in away reply stays quiet.\r\n            </div>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The editor card is drawn while _editing is non-null. New and Edit set it, and
            // SaveAsync on success and the Cancel button clear it.
            if (_editing != null)
            {
                // typeInfo is found by matching the inbox's type string against the loaded channel
                // types. It is null when _data is missing or the type is not listed, and then the
                // locked warning, the credential fields and the setup steps are all left out.
                var typeInfo = TypeOf(_editing.ChannelType);
                __builder.OpenElement(92, "div");
                __builder.AddAttribute(93, "class", "card mb-3");
                __builder.AddAttribute(94, "style", "border-color: #0d0d0d;");
                __builder.AddAttribute(95, "data-section", "inbox-editor");
                __builder.OpenElement(96, "div");
                __builder.AddAttribute(97, "class", "card-header py-2");
                __builder.OpenElement(98, "strong");
                // An InboxId above zero marks a saved inbox and shows its name. New does not set
                // InboxId, so a blank editor reads New inbox.
                __builder.AddContent(99, _editing.InboxId > 0 ? "Edit inbox: " + _editing.Name : "New inbox");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(100, "\r\n        ");
                __builder.OpenElement(101, "div");
                __builder.AddAttribute(102, "class", "card-body");
                __builder.AddAttribute(103, "style", "font-size: .85rem;");
                __builder.OpenElement(104, "div");
                __builder.AddAttribute(105, "class", "row g-2 mb-3");
                __builder.OpenElement(106, "div");
                __builder.AddAttribute(107, "class", "col-md-4");
                __builder.AddMarkupContent(108, "<label class=\"form-label mb-1\" for=\"inboxName\">Name</label>\r\n                    ");
                __builder.OpenElement(109, "input");
                __builder.AddAttribute(110, "id", "inboxName");
                __builder.AddAttribute(111, "class", "form-control form-control-sm");
                __builder.AddAttribute(112, "maxlength", "100");
                __builder.AddAttribute(113, "placeholder", "e.g. Support on WhatsApp");
                __builder.AddAttribute(114, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_editing.Name));
                // The name binds on change straight into the copy held in _editing. The row in the
                // table keeps its old name until SaveAsync reloads.
                __builder.AddAttribute(115, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _editing.Name = __value, _editing.Name));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(116, "\r\n                ");
                __builder.OpenElement(117, "div");
                __builder.AddAttribute(118, "class", "col-md-4");
                __builder.AddMarkupContent(119, "<label class=\"form-label mb-1\" for=\"inboxType\">Channel</label>\r\n                    ");
                __builder.OpenElement(120, "select");
                __builder.AddAttribute(121, "id", "inboxType");
                __builder.AddAttribute(122, "class", "form-select form-select-sm");
                // The channel select is disabled for a saved inbox. SaveAsync passes a channel
                // type only on create, so the type of an existing inbox cannot change from here.
                __builder.AddAttribute(123, "disabled", _editing.InboxId > 0);
                __builder.AddAttribute(124, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_editing.ChannelType));
                // A change first stores the new type in _editing.ChannelType and then runs
                // OnTypeChanged. The order matters: OnTypeChanged reads the type back from
                // _editing to find the new field list, so calling it first would seed the old
                // type's fields.
                __builder.AddAttribute(125, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { _editing.ChannelType = __value; return global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: OnTypeChanged); }, value: _editing.ChannelType), _editing.ChannelType));
                __builder.SetUpdatesAttributeName("value");
                // If the types have not loaded, the select has no options. Locked types stay
                // selectable and only get a Premium suffix; saving one is blocked by the Save
                // button further down.
                foreach (var type in _data?.Types ?? new List<ChannelTypeInfo>())
                {
                    __builder.OpenElement(126, "option");
                    __builder.AddAttribute(127, "value", type.Type);
                    __builder.AddContent(128, type.Label);
                    __builder.AddContent(129, type.Locked ? " (Premium)" : "");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(130, "\r\n                ");
                __builder.OpenElement(131, "div");
                __builder.AddAttribute(132, "class", "col-md-4");
                __builder.AddMarkupContent(133, "<label class=\"form-label mb-1\" for=\"inboxDept\">New conversations go to</label>\r\n                    ");
                __builder.OpenElement(134, "select");
                __builder.AddAttribute(135, "id", "inboxDept");
                __builder.AddAttribute(136, "class", "form-select form-select-sm");
                // _editDepartment is an int in which 0 stands for no department. The first option
                // carries value 0, so an inbox with no department shows No department.
                __builder.AddAttribute(137, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_editDepartment));
                __builder.AddAttribute(138, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _editDepartment = __value, _editDepartment));
                __builder.SetUpdatesAttributeName("value");
                __builder.OpenElement(139, "option");
                __builder.AddAttribute(140, "value", "0");
                __builder.AddContent(141, "No department");
                __builder.CloseElement();
                foreach (var department in _departments)
                {
                    __builder.OpenElement(142, "option");
                    __builder.AddAttribute(143, "value", department.DepartmentId);
                    __builder.AddContent(144, department.DepartmentName);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                if (typeInfo != null)
                {
                    // A locked channel type only adds a warning here. The Save button below is
                    // disabled for it, so such an inbox can be opened and looked at but not saved.
                    if (typeInfo.Locked)
                    {
                        __builder.OpenElement(145, "div");
                        __builder.AddAttribute(146, "class", "alert alert-warning py-2");
                        __builder.AddContent(147, typeInfo.Label);
                        __builder.AddContent(148, " inboxes are part of SelriTo Premium.");
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(149, "div");
                    __builder.AddAttribute(150, "class", "row g-2");
                    // Fields are drawn in the order the server listed them for this channel type,
                    // two per row on medium screens.
                    foreach (var field in typeInfo.Fields)
                    {
                        // secretState is the stored-secret label from the editor's copy of
                        // Secrets. Only the values set and unreadable are told apart; any other
                        // value or a missing key counts as not set, or as generated on save for
                        // generated fields.
                        var secretState = _editing.Secrets.GetValueOrDefault(field.Key);
                        __builder.OpenElement(151, "div");
                        __builder.AddAttribute(152, "class", "col-md-6");
                        __builder.OpenElement(153, "label");
                        __builder.AddAttribute(154, "class", "form-label mb-1");
                        __builder.AddAttribute(155, "for", "f-" + field.Key);
                        __builder.AddContent(156, field.Label);
                        if (field.Required)
                        {
                            __builder.AddMarkupContent(157, "<span class=\"text-danger\">*</span>");
                        }
                        if (field.Secret)
                        {
                            __builder.OpenElement(158, "span");
                            // Badge colours follow secretState: green for set, red for unreadable,
                            // and a light outlined badge for every other case.
                            __builder.AddAttribute(159, "class", "badge " + (secretState == "set" ? "bg-success" : secretState == "unreadable" ? "bg-danger" : "bg-light text-dark border") + " ms-1");
                            __builder.AddAttribute(160, "style", "font-size: .65rem;");
                            __builder.AddContent(161, secretState == "set" ? "set" : secretState == "unreadable" ? "unreadable - re-enter" : field.Generated ? "generated on save" : "not set");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        // Each field takes one of three forms. A select is used when the type
                        // lists options, a disabled password box is used for secrets the server
                        // generates, and a plain text or password input is used for everything
                        // else.
                        if (field.Options != null)
                        {
                            __builder.OpenElement(162, "select");
                            __builder.AddAttribute(163, "id", "f-" + field.Key);
                            __builder.AddAttribute(164, "class", "form-select form-select-sm");
                            // The select shows _values for the field, which OnTypeChanged seeds
                            // with the first option for a new inbox and Edit fills from Config for
                            // a saved one. A change writes the chosen text straight back into
                            // _values.
                            __builder.AddAttribute(165, "value", _values.GetValueOrDefault(field.Key));
                            __builder.AddAttribute(166, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => _values[field.Key] = e.Value?.ToString()));
                            foreach (var option in field.Options)
                            {
                                __builder.OpenElement(167, "option");
                                __builder.AddAttribute(168, "value", option);
                                __builder.AddContent(169, option);
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                        }
                        else if (field.Secret && field.Generated)
                        {
                            // Generated secrets are never typed in. The input is disabled and only
                            // its placeholder changes, depending on whether a value is already
                            // stored.
                            __builder.OpenElement(170, "div");
                            __builder.AddAttribute(171, "class", "d-flex gap-1");
                            __builder.OpenElement(172, "input");
                            __builder.AddAttribute(173, "id", "f-" + field.Key);
                            __builder.AddAttribute(174, "class", "form-control form-control-sm");
                            __builder.AddAttribute(175, "type", "password");
                            __builder.AddAttribute(176, "autocomplete", "off");
                            __builder.AddAttribute(177, "disabled");
                            __builder.AddAttribute(178, "placeholder", secretState == "set" ? "stored - never shown again" : "made up for you on save");
                            __builder.CloseElement();
                            // Rotate is offered only for a saved inbox, because RotateAsync
                            // addresses the server by _editing.InboxId.
                            if (_editing.InboxId > 0)
                            {
                                __builder.OpenElement(179, "button");
                                __builder.AddAttribute(180, "class", "btn btn-sm btn-outline-secondary");
                                __builder.AddAttribute(181, "style", "white-space: nowrap;");
                                // The lambda captures field, so each Rotate button rotates its own
                                // key even though the buttons are built in one loop.
                                __builder.AddAttribute(182, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RotateAsync(field.Key)));
                                __builder.AddAttribute(183, "disabled", _busy);
                                __builder.AddContent(184, "Rotate");
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(185, "input");
                            __builder.AddAttribute(186, "id", "f-" + field.Key);
                            __builder.AddAttribute(187, "class", "form-control form-control-sm");
                            // Secret fields render as password inputs. When the secret is already
                            // set, the placeholder says a blank box keeps the stored value.
                            __builder.AddAttribute(188, "type", field.Secret ? "password" : "text");
                            __builder.AddAttribute(189, "autocomplete", "off");
                            __builder.AddAttribute(190, "maxlength", "2000");
                            __builder.AddAttribute(191, "placeholder", field.Secret && secretState == "set" ? "stored - leave blank to keep" : "");
                            __builder.AddAttribute(192, "value", _values.GetValueOrDefault(field.Key));
                            // Text inputs are not two-way bound. They show _values for the key and
                            // write the typed text back on change; a null ChangeEventArgs value is
                            // stored as null.
                            __builder.AddAttribute(193, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, e => _values[field.Key] = e.Value?.ToString()));
                            __builder.CloseElement();
                        }
                        // Help text is shown only when the field has non-empty help.
                        if (!string.IsNullOrEmpty(field.Help))
                        {
                            __builder.OpenElement(194, "div");
                            __builder.AddAttribute(195, "class", "text-muted");
                            __builder.AddAttribute(196, "style", "font-size: .74rem;");
                            __builder.AddContent(197, field.Help);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(198, "<h3 class=\"h6 mt-3\" style=\"font-size: .85rem;\">Setting it up</h3>\r\n                ");
                    __builder.OpenElement(199, "div");
                    __builder.AddAttribute(200, "class", "mb-1");
                    __builder.AddAttribute(201, "style", "font-size: .8rem;");
                    __builder.AddMarkupContent(202, "\r\n                    Webhook URL:\r\n");
                    // A new inbox has no webhook path yet, so it shows a note instead. Once
                    // SaveAsync creates the inbox, the editor closes and the URL appears in the
                    // table row.
                    if (_editing.InboxId > 0)
                    {
                        __builder.OpenElement(203, "code");
                        __builder.AddAttribute(204, "style", "user-select: all;");
                        __builder.AddContent(205, WebhookUrl(_editing));
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.AddMarkupContent(206, "<span class=\"text-muted\">shown once the inbox is saved</span>");
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(207, "\r\n                ");
                    __builder.OpenElement(208, "ol");
                    __builder.AddAttribute(209, "style", "font-size: .8rem;");
                    __builder.AddAttribute(210, "class", "mb-0");
                    // Setup steps come from the channel type as plain strings and are listed in
                    // the order given.
                    foreach (var step in typeInfo.Setup)
                    {
                        __builder.OpenElement(211, "li");
                        __builder.AddContent(212, step);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(213, "\r\n        ");
                __builder.OpenElement(214, "div");
                __builder.AddAttribute(215, "class", "card-footer d-flex gap-2");
                __builder.OpenElement(216, "button");
                __builder.AddAttribute(217, "class", "btn btn-success btn-sm");
                __builder.AddAttribute(218, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAsync));
                // Save is blocked while any call is running and for a locked channel type. A null
                // typeInfo counts as not locked, so an unknown type can still be saved.
                __builder.AddAttribute(219, "disabled", _busy || (typeInfo?.Locked ?? false));
                // The label switches to Saving while _busy is true, which SaveAsync sets before
                // its first await so the change is visible during the request.
                __builder.AddContent(220, _busy ? "Saving..." : "Save inbox");
                __builder.CloseElement();
                __builder.AddMarkupContent(221, "\r\n            ");
                __builder.OpenElement(222, "button");
                __builder.AddAttribute(223, "class", "btn btn-outline-secondary btn-sm");
                // Cancel only sets _editing to null and sends nothing. _values and _editDepartment
                // keep their contents until the next New or Edit replaces them.
                __builder.AddAttribute(224, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _editing = null));
                __builder.AddContent(225, "Cancel");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Until the first LoadAsync ends, _data is null and the table area shows a spinner.
            // The early return leaves no element open, because every element opened above has
            // already been closed.
            if (_data == null)
            {
                __builder.AddMarkupContent(226, "<div class=\"text-center py-5\"><div class=\"spinner-border text-success\" role=\"status\"></div></div>");
                return;
            }
            // With no inboxes, an empty-state card replaces the table and the method ends.
            if (_data.Inboxes.Count == 0)
            {
                __builder.AddMarkupContent(227, "<div class=\"card\"><div class=\"empty-state\"><h2 class=\"h5\">No inboxes yet</h2><p>Add one above to receive Telegram, WhatsApp, SMS, Messenger, Instagram, LINE, email or API messages in Conversations.</p></div></div>");
                return;
            }
            __builder.OpenElement(228, "div");
            __builder.AddAttribute(229, "class", "card");
            __builder.OpenElement(230, "div");
            __builder.AddAttribute(231, "class", "card-body p-0");
            __builder.OpenElement(232, "table");
            __builder.AddAttribute(233, "class", "table table-hover mb-0");
            __builder.AddAttribute(234, "style", "font-size: .85rem;");
            // The header has eight columns. Every expanded hours, survey or templates row uses
            // colspan 8 to match, so adding a column means raising those spans as well.
            __builder.AddMarkupContent(235, "<thead><tr><th>Inbox</th><th>Channel</th><th>Webhook URL</th><th>Department</th><th>Conversations</th><th>Hours</th><th>State</th><th style=\"width: 250px;\"></th></tr></thead>\r\n                ");
            __builder.OpenElement(236, "tbody");
            // Each inbox gives one main row followed by up to three expanded rows. Each expanded
            // row is drawn right below the main row when the inbox id equals _hoursFor, _surveyFor
            // or _templatesFor.
            foreach (var i in _data.Inboxes)
            {
                __builder.OpenElement(237, "tr");
                __builder.AddAttribute(238, "data-inbox", i.InboxId);
                __builder.OpenElement(239, "td");
                __builder.AddAttribute(240, "style", "font-weight: 600;");
                // The channel icon component gets the raw channel type string and picks its own
                // image.
                __builder.OpenComponent<global::SelriTo.Dashboard.Shared.ChannelIcon>(241);
                __builder.AddComponentParameter(242, "Channel", i.ChannelType);
                __builder.CloseComponent();
                __builder.AddContent(243, " ");
                __builder.AddContent(244, i.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(245, "\r\n                            ");
                __builder.OpenElement(246, "td");
                __builder.AddContent(247, i.ChannelLabel);
                // Locked inboxes get a Premium badge beside the channel label. Its tooltip says
                // receiving goes on but replies need Premium.
                if (i.Locked)
                {
                    __builder.AddMarkupContent(248, "<span class=\"badge bg-warning text-dark ms-1\" style=\"font-size: .65rem;\" title=\"Receiving continues; replies need Premium\">Premium</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(249, "\r\n                            ");
                __builder.OpenElement(250, "td");
                __builder.OpenElement(251, "code");
                __builder.AddAttribute(252, "style", "font-size: .75rem; user-select: all;");
                // WebhookUrl prefers the server's full URL and otherwise builds one from the
                // page's base address, so the column is never empty.
                __builder.AddContent(253, WebhookUrl(i));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(254, "\r\n                            ");
                __builder.OpenElement(255, "td");
                __builder.AddAttribute(256, "class", "text-muted");
                // DepartmentName returns null for a missing, zero or unknown id, shown as a dash.
                // Unknown also covers the case where GetDepartmentsAsync failed at start and
                // _departments stayed empty.
                __builder.AddContent(257, DepartmentName(i.DepartmentId) ?? "-");
                __builder.CloseElement();
                __builder.AddMarkupContent(258, "\r\n                            ");
                __builder.OpenElement(259, "td");
                __builder.OpenElement(260, "a");
                // The conversation count links to the conversations list filtered by this inbox
                // id, for example sessions?inbox=12 for inbox 12.
                __builder.AddAttribute(261, "href", $"sessions?inbox={i.InboxId}");
                __builder.AddContent(262, i.Conversations);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(263, "\r\n                            ");
                __builder.OpenElement(264, "td");
                __builder.AddAttribute(265, "data-hours-cell");
                // HoursFor returns null when business hours were not loaded or hold no entry for
                // this inbox. The cell then stays empty and ToggleHours refuses to open the panel.
                var hours = HoursFor(i.InboxId);
                if (hours != null)
                {
                    __builder.OpenElement(266, "span");
                    __builder.AddAttribute(267, "class", "badge " + (hours.OpenNow ? "bg-success" : "bg-secondary"));
                    __builder.AddContent(268, hours.OpenNow ? "open now" : "closed now");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(269, "\r\n                                    ");
                    __builder.OpenElement(270, "div");
                    __builder.AddAttribute(271, "class", "text-muted");
                    __builder.AddAttribute(272, "style", "font-size: .72rem;");
                    // Inherit decides the wording: default hours when the inbox follows the global
                    // schedule, own hours otherwise.
                    __builder.AddContent(273, hours.Inherit ? "default hours" : "own hours");
                    __builder.AddContent(274, hours.AwayEnabled ? ", away reply on" : "");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(275, "\r\n                            ");
                __builder.OpenElement(276, "td");
                // The state badge takes the first match in this order: Off for a disabled inbox,
                // Receiving only for an enabled but locked inbox, and On for everything else.
                if (!i.Enabled)
                {
                    __builder.AddMarkupContent(277, "<span class=\"badge bg-secondary\">Off</span>");
                }
                else if (i.Locked)
                {
                    __builder.AddMarkupContent(278, "<span class=\"badge bg-warning text-dark\">Receiving only</span>");
                }
                else
                {
                    __builder.AddMarkupContent(279, "<span class=\"badge bg-success\">On</span>");
                }
                // Any stored secret whose state is unreadable adds a red badge asking for the
                // secret again. This is independent of the enabled state.
                if (i.Secrets.Values.Any(v => v == "unreadable"))
                {
                    __builder.AddMarkupContent(280, "<span class=\"badge bg-danger ms-1\" title=\"A stored secret can no longer be decrypted (the key changed); re-enter it\">re-enter secret</span>");
                }
                // Delivery.State picks at most one of two banners, and any other state shows none.
                // With Pending 1 the text reads 1 reply is waiting and send it; with Pending 3 it
                // reads 3 replies are waiting and send them.
                if (i.Delivery.State == "credentials_rejected")
                {
                    __builder.OpenElement(281, "span");
                    __builder.AddAttribute(282, "class", "badge bg-danger ms-1");
                    __builder.AddAttribute(283, "data-delivery-state", "credentials_rejected");
                    // The last provider error goes into the title attribute, so the full message
                    // is seen only on hover.
                    __builder.AddAttribute(284, "title", i.Delivery.LastError);
                    __builder.AddContent(285, "credentials rejected");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(286, "\r\n                                    ");
                    __builder.OpenElement(287, "div");
                    __builder.AddAttribute(288, "class", "text-danger");
                    __builder.AddAttribute(289, "style", "font-size: .72rem; max-width: 22rem;");
                    __builder.AddAttribute(290, "data-delivery-detail");
                    __builder.AddMarkupContent(291, "\r\n                                        The provider refused this inbox's credentials. ");
                    __builder.AddContent(292, i.Delivery.Pending);
                    __builder.AddContent(293, " ");
                    __builder.AddContent(294, i.Delivery.Pending == 1 ? "reply is" : "replies are");
                    __builder.AddMarkupContent(295, " waiting:\r\n                                        edit the inbox and save the corrected credentials to send ");
                    __builder.AddContent(296, i.Delivery.Pending == 1 ? "it" : "them");
                    __builder.AddMarkupContent(297, ".\r\n                                    ");
                    __builder.CloseElement();
                }
                else if (i.Delivery.State == "retrying")
                {
                    __builder.OpenElement(298, "span");
                    __builder.AddAttribute(299, "class", "badge bg-warning text-dark ms-1");
                    __builder.AddAttribute(300, "data-delivery-state", "retrying");
                    __builder.AddAttribute(301, "title", i.Delivery.LastError);
                    __builder.AddContent(302, "provider failing");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(303, "\r\n                                    ");
                    __builder.OpenElement(304, "div");
                    __builder.AddAttribute(305, "class", "text-muted");
                    __builder.AddAttribute(306, "style", "font-size: .72rem; max-width: 22rem;");
                    __builder.AddAttribute(307, "data-delivery-detail");
                    __builder.AddContent(308, i.Delivery.Pending);
                    __builder.AddContent(309, " ");
                    __builder.AddContent(310, i.Delivery.Pending == 1 ? "reply" : "replies");
                    __builder.AddContent(311, " waiting");
                    // NextAttemptAt is shown only when it holds a value, formatted as hours and
                    // minutes and labelled UTC. For example 14:05 gives "; next try 14:05 UTC".
                    // The DateTime is printed as given, with no time-zone conversion.
                    __builder.AddContent(312, i.Delivery.NextAttemptAt is DateTime nextAttempt ? $"; next try {nextAttempt:HH:mm} UTC" : "");
                    __builder.AddMarkupContent(313, ".\r\n                                    ");
                    __builder.CloseElement();
                }
                // The failed-in-24h line shows for any state, including On, whenever the count is
                // above zero. Its tooltip shows the last provider error.
                if (i.Delivery.Failed24h > 0)
                {
                    __builder.OpenElement(314, "div");
                    __builder.AddAttribute(315, "class", "text-muted");
                    __builder.AddAttribute(316, "style", "font-size: .72rem;");
                    __builder.AddAttribute(317, "data-delivery-failed");
                    __builder.AddAttribute(318, "title", i.Delivery.LastError);
                    __builder.AddContent(319, i.Delivery.Failed24h);
                    __builder.AddContent(320, " failed in the last 24h");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(321, "\r\n                            ");
                __builder.OpenElement(322, "td");
                __builder.AddAttribute(323, "class", "text-end");
                __builder.OpenElement(324, "button");
                __builder.AddAttribute(325, "class", "btn btn-sm btn-outline-primary");
                // Each row's lambda captures its own InboxInfo, so Edit copies exactly the clicked
                // inbox.
                __builder.AddAttribute(326, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Edit(i)));
                // Edit is disabled on every row while an editor is open, in the same way as the
                // New button.
                __builder.AddAttribute(327, "disabled", _editing != null);
                __builder.AddContent(328, "Edit");
                __builder.CloseElement();
                __builder.AddMarkupContent(329, "\r\n                                ");
                __builder.OpenElement(330, "button");
                __builder.AddAttribute(331, "class", "btn btn-sm btn-outline-secondary ms-1");
                __builder.AddAttribute(332, "data-hours-button");
                __builder.AddAttribute(333, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleHours(i)));
                __builder.AddAttribute(334, "title", "Business hours and away reply");
                __builder.AddContent(335, "Hours");
                __builder.CloseElement();
                // Inboxes of type twilio_voice get no Survey button; every other type does. The
                // label adds (on) when the row's SurveyEnabled flag is true.
                if (i.ChannelType != "twilio_voice")
                {
                    __builder.OpenElement(336, "button");
                    __builder.AddAttribute(337, "class", "btn btn-sm btn-outline-secondary ms-1");
                    __builder.AddAttribute(338, "data-survey-button");
                    __builder.AddAttribute(339, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleSurveyAsync(i)));
                    __builder.AddAttribute(340, "title", "Satisfaction survey (CSAT / NPS) when a conversation is resolved");
                    __builder.AddContent(341, "Survey");
                    __builder.AddContent(342, i.SurveyEnabled ? " (on)" : "");
                    __builder.CloseElement();
                }
                // Connect webhook appears only for Telegram inboxes. It is disabled while busy or
                // when the inbox is locked.
                if (i.ChannelType == "telegram")
                {
                    __builder.OpenElement(343, "button");
                    __builder.AddAttribute(344, "class", "btn btn-sm btn-outline-success ms-1");
                    __builder.AddAttribute(345, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ConnectAsync(i)));
                    __builder.AddAttribute(346, "disabled", _busy || i.Locked);
                    __builder.AddAttribute(347, "title", "Register the webhook with Telegram (setWebhook)");
                    __builder.AddContent(348, "Connect webhook");
                    __builder.CloseElement();
                }
                // Templates appears for the two WhatsApp channel types. Unlike Sync inside the
                // panel, this button stays usable for locked inboxes, so synced templates can
                // still be viewed.
                if (i.ChannelType is "whatsapp" or "twilio_whatsapp")
                {
                    __builder.OpenElement(349, "button");
                    __builder.AddAttribute(350, "class", "btn btn-sm btn-outline-success ms-1");
                    __builder.AddAttribute(351, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleTemplatesAsync(i)));
                    __builder.AddAttribute(352, "disabled", _busy);
                    __builder.AddAttribute(353, "title", "WhatsApp message templates: needed to write after the 24-hour window");
                    __builder.AddContent(354, "Templates");
                    __builder.CloseElement();
                }
                __builder.OpenElement(355, "button");
                __builder.AddAttribute(356, "class", "btn btn-sm btn-outline-secondary ms-1");
                __builder.AddAttribute(357, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleAsync(i)));
                // Operator precedence reads this as busy or (locked and not enabled). A locked
                // inbox that is on can still be switched off, but once it is off it cannot be
                // switched back on.
                __builder.AddAttribute(358, "disabled", _busy || i.Locked && !i.Enabled);
                __builder.AddContent(359, i.Enabled ? "Switch off" : "Switch on");
                __builder.CloseElement();
                __builder.AddMarkupContent(360, "\r\n                                ");
                __builder.OpenElement(361, "button");
                __builder.AddAttribute(362, "class", "btn btn-sm btn-outline-danger ms-1");
                __builder.AddAttribute(363, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteAsync(i)));
                __builder.AddAttribute(364, "disabled", _busy);
                __builder.AddContent(365, "Delete");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The hours row also needs HoursFor to find the inbox. SaveHoursAsync or LoadAsync
                // may have replaced _hours with data that no longer lists it, and the panel then
                // hides instead of failing.
                if (_hoursFor == i.InboxId && HoursFor(i.InboxId) != null)
                {
                    __builder.OpenElement(366, "tr");
                    __builder.AddAttribute(367, "data-hours-for", i.InboxId);
                    __builder.OpenElement(368, "td");
                    __builder.AddAttribute(369, "colspan", "8");
                    __builder.AddAttribute(370, "style", "background: #f8fafc; font-size: .82rem;");
                    __builder.OpenElement(371, "div");
                    __builder.AddAttribute(372, "class", "mb-2");
                    __builder.OpenElement(373, "strong");
                    __builder.AddContent(374, "Business hours and away reply: ");
                    __builder.AddContent(375, i.Name);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(376, "\r\n                                    ");
                    __builder.OpenElement(377, "div");
                    __builder.AddAttribute(378, "class", "form-check form-check-inline");
                    __builder.OpenElement(379, "input");
                    __builder.AddAttribute(380, "class", "form-check-input");
                    __builder.AddAttribute(381, "type", "radio");
                    // Radio names and ids carry the inbox id, so the two radios form one group per
                    // inbox and each label's for attribute points at the right input.
                    __builder.AddAttribute(382, "name", $"hours-mode-{i.InboxId}");
                    __builder.AddAttribute(383, "id", $"inherit-{i.InboxId}");
                    __builder.AddAttribute(384, "checked", _hoursInherit);
                    // The radios are not bound two-way. Each onchange sets _hoursInherit directly,
                    // and both checked states are recomputed from it on the next render.
                    __builder.AddAttribute(385, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => _hoursInherit = true));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(386, "\r\n                                        ");
                    __builder.OpenElement(387, "label");
                    __builder.AddAttribute(388, "class", "form-check-label");
                    __builder.AddAttribute(389, "for", $"inherit-{i.InboxId}");
                    __builder.AddContent(390, "Default hours ");
                    __builder.OpenElement(391, "span");
                    __builder.AddAttribute(392, "class", "text-muted");
                    __builder.AddContent(393, "(");
                    // The default schedule summary is read through _hours with a null check, so a
                    // missing global schedule is passed to Summary as null rather than throwing
                    // here.
                    __builder.AddContent(394, ScheduleModel.Summary(_hours?.Global.Schedule));
                    __builder.AddContent(395, ")");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(396, "\r\n                                    ");
                    __builder.OpenElement(397, "div");
                    __builder.AddAttribute(398, "class", "form-check form-check-inline");
                    __builder.OpenElement(399, "input");
                    __builder.AddAttribute(400, "class", "form-check-input");
                    __builder.AddAttribute(401, "type", "radio");
                    __builder.AddAttribute(402, "name", $"hours-mode-{i.InboxId}");
                    __builder.AddAttribute(403, "id", $"own-{i.InboxId}");
                    __builder.AddAttribute(404, "checked", !_hoursInherit);
                    __builder.AddAttribute(405, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, () => _hoursInherit = false));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(406, "\r\n                                        ");
                    __builder.OpenElement(407, "label");
                    __builder.AddAttribute(408, "class", "form-check-label");
                    __builder.AddAttribute(409, "for", $"own-{i.InboxId}");
                    __builder.AddContent(410, "Its own hours");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // The schedule editor appears only for own hours. _hoursModel keeps its
                    // contents while hidden, so switching back and forth loses nothing, but
                    // SaveHoursAsync sends the model only when inherit is off.
                    if (!_hoursInherit)
                    {
                        __builder.OpenElement(411, "div");
                        __builder.AddAttribute(412, "class", "mt-2");
                        __builder.OpenComponent<global::SelriTo.Dashboard.Shared.BusinessHoursEditor>(413);
                        __builder.AddComponentParameter(414, "Model", _hoursModel);
                        // IdPrefix carries the inbox id, so element ids inside the schedule editor
                        // stay unique even if the page holds more than one such editor.
                        __builder.AddComponentParameter(415, "IdPrefix", $"ib{i.InboxId}");
                        __builder.CloseComponent();
                        __builder.CloseElement();
                    }
                    __builder.AddMarkupContent(416, "<hr class=\"my-2\">\r\n                                    ");
                    __builder.OpenElement(417, "div");
                    __builder.AddAttribute(418, "class", "form-check form-switch");
                    __builder.OpenElement(419, "input");
                    __builder.AddAttribute(420, "class", "form-check-input");
                    __builder.AddAttribute(421, "type", "checkbox");
                    __builder.AddAttribute(422, "id", $"away-{i.InboxId}");
                    __builder.AddAttribute(423, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_awayEnabled));
                    // The away switch binds _awayEnabled on change. The textarea below appears and
                    // disappears with it, but _awayMessage keeps its text while hidden.
                    __builder.AddAttribute(424, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _awayEnabled = __value, _awayEnabled));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(425, "\r\n                                        ");
                    __builder.OpenElement(426, "label");
                    __builder.AddAttribute(427, "class", "form-check-label");
                    __builder.AddAttribute(428, "for", $"away-{i.InboxId}");
                    __builder.AddContent(429, "Send an away reply when a customer writes while this inbox is closed");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    if (_awayEnabled)
                    {
                        __builder.OpenElement(430, "textarea");
                        __builder.AddAttribute(431, "class", "form-control form-control-sm mt-1");
                        __builder.AddAttribute(432, "style", "max-width: 640px;");
                        __builder.AddAttribute(433, "rows", "2");
                        __builder.AddAttribute(434, "maxlength", "1000");
                        __builder.AddAttribute(435, "data-away-message");
                        // The placeholder shows the server's default away text. A blank textarea
                        // leaves _awayMessage null or empty, and SaveHoursAsync sends an empty
                        // string in that case.
                        __builder.AddAttribute(436, "placeholder", _hours?.DefaultAwayMessage);
                        __builder.AddAttribute(437, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_awayMessage));
                        __builder.AddAttribute(438, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _awayMessage = __value, _awayMessage));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(439, "\r\n                                        ");
                        __builder.OpenElement(440, "div");
                        __builder.AddAttribute(441, "class", "text-muted");
                        __builder.AddAttribute(442, "style", "font-size: .74rem; max-width: 640px;");
                        __builder.AddMarkupContent(443, "\r\n                                            Blank uses the text shown. {name} becomes the customer's name. Sent once per conversation per closed period, and not at all\r\n                                            when an automation rule already sent an automatic reply in that period.\r\n");
                        // The extra sentence about Premium appears only for inboxes flagged Paid.
                        if (i.Paid)
                        {
                            __builder.OpenElement(444, "span");
                            __builder.AddContent(445, "Without Premium, replies through ");
                            __builder.AddContent(446, i.ChannelLabel);
                            __builder.AddContent(447, " are switched off, so the away reply is skipped (and logged) - customers' messages still arrive.");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(448, "div");
                    __builder.AddAttribute(449, "class", "mt-2 d-flex gap-2");
                    __builder.OpenElement(450, "button");
                    __builder.AddAttribute(451, "class", "btn btn-sm btn-success");
                    __builder.AddAttribute(452, "data-save-hours");
                    // Save hours sends the panel's fields for this row's inbox. It is disabled
                    // while another call runs.
                    __builder.AddAttribute(453, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SaveHoursAsync(i)));
                    __builder.AddAttribute(454, "disabled", _busy);
                    __builder.AddContent(455, "Save hours");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(456, "\r\n                                        ");
                    __builder.OpenElement(457, "button");
                    __builder.AddAttribute(458, "class", "btn btn-sm btn-outline-secondary");
                    // Close only clears _hoursFor. The edited fields are not rolled back, but the
                    // next ToggleHours reloads them from the server's data.
                    __builder.AddAttribute(459, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _hoursFor = null));
                    __builder.AddContent(460, "Close");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The survey row needs both a matching _surveyFor and a loaded _survey.
                // ToggleSurveyAsync sets _surveyFor only after the fetch succeeds, so a failed
                // fetch never opens an empty panel.
                if (_surveyFor == i.InboxId && _survey != null)
                {
                    __builder.OpenElement(461, "tr");
                    __builder.AddAttribute(462, "data-survey-for", i.InboxId);
                    __builder.OpenElement(463, "td");
                    __builder.AddAttribute(464, "colspan", "8");
                    __builder.AddAttribute(465, "style", "background: #f8fafc; font-size: .82rem;");
                    __builder.OpenElement(466, "div");
                    __builder.AddAttribute(467, "class", "mb-2");
                    __builder.OpenElement(468, "strong");
                    __builder.AddContent(469, "Satisfaction survey: ");
                    __builder.AddContent(470, i.Name);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(471, "\r\n                                    ");
                    __builder.OpenElement(472, "div");
                    __builder.AddAttribute(473, "class", "form-check form-switch");
                    __builder.OpenElement(474, "input");
                    __builder.AddAttribute(475, "class", "form-check-input");
                    __builder.AddAttribute(476, "type", "checkbox");
                    __builder.AddAttribute(477, "id", $"csat-{i.InboxId}");
                    __builder.AddAttribute(478, "data-survey-enabled");
                    __builder.AddAttribute(479, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_survey.Enabled));
                    // The survey inputs bind straight onto the _survey object, so edits change it
                    // in place. Close does not roll them back, but reopening the panel fetches a
                    // fresh copy.
                    __builder.AddAttribute(480, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _survey.Enabled = __value, _survey.Enabled));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(481, "\r\n                                        ");
                    __builder.OpenElement(482, "label");
                    __builder.AddAttribute(483, "class", "form-check-label");
                    __builder.AddAttribute(484, "for", $"csat-{i.InboxId}");
                    __builder.AddContent(485, "Ask for a rating (1-5) when a conversation is resolved");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(486, "\r\n                                    ");
                    __builder.OpenElement(487, "div");
                    __builder.AddAttribute(488, "class", "text-muted");
                    __builder.AddAttribute(489, "style", "font-size: .74rem; max-width: 680px;");
                    __builder.AddMarkupContent(490, "\r\n                                        One survey per conversation. ");
                    // StyleText turns the server's CSAT style into a sentence with the 1-5 range
                    // filled in.
                    __builder.AddContent(491, StyleText(_survey.CsatStyle, "1-5"));
                    __builder.AddMarkupContent(492, "\r\n                                        A rating reply is recorded as the conversation's CSAT - it does not reopen the conversation - and a comment sent right after it is kept with it.\r\n                                        Customers who opted out of messages are never asked.\r\n");
                    // When the channel has a reply window, a note says the survey is sent only
                    // inside the 24-hour window; the channel label comes from the row.
                    if (_survey.HasReplyWindow)
                    {
                        __builder.OpenElement(493, "span");
                        __builder.AddContent(494, "On ");
                        __builder.AddContent(495, i.ChannelLabel);
                        __builder.AddContent(496, " the survey is only sent inside the 24-hour customer-service window; outside it, it is skipped (no template is used).");
                        __builder.CloseElement();
                    }
                    if (i.Paid)
                    {
                        __builder.OpenElement(497, "span");
                        __builder.AddContent(498, "Without Premium, replies through ");
                        __builder.AddContent(499, i.ChannelLabel);
                        __builder.AddContent(500, " are switched off, so no survey is sent.");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(501, "\r\n                                    ");
                    __builder.OpenElement(502, "input");
                    __builder.AddAttribute(503, "class", "form-control form-control-sm mt-1");
                    __builder.AddAttribute(504, "style", "max-width: 680px;");
                    __builder.AddAttribute(505, "maxlength", "500");
                    // The server's default question is shown as a placeholder, so leaving the box
                    // empty plainly shows what will be asked.
                    __builder.AddAttribute(506, "placeholder", _survey.Defaults.Question);
                    __builder.AddAttribute(507, "data-survey-question");
                    __builder.AddAttribute(508, "aria-label", "Question");
                    __builder.AddAttribute(509, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_survey.Question));
                    __builder.AddAttribute(510, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _survey.Question = __value, _survey.Question));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(511, "\r\n                                    ");
                    __builder.OpenElement(512, "div");
                    __builder.AddAttribute(513, "class", "d-flex align-items-center gap-2 mt-2");
                    __builder.OpenElement(514, "label");
                    __builder.AddAttribute(515, "for", $"window-{i.InboxId}");
                    __builder.AddContent(516, "Answers count for");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(517, "\r\n                                        ");
                    __builder.OpenElement(518, "input");
                    __builder.AddAttribute(519, "id", $"window-{i.InboxId}");
                    __builder.AddAttribute(520, "type", "number");
                    __builder.AddAttribute(521, "min", "1");
                    __builder.AddAttribute(522, "max", "168");
                    __builder.AddAttribute(523, "class", "form-control form-control-sm");
                    __builder.AddAttribute(524, "style", "width: 90px;");
                    __builder.AddAttribute(525, "data-survey-window");
                    // Window hours and the NPS interval are parsed and formatted with the
                    // invariant culture. The min and max values of 1 to 168 hours and 7 to 730
                    // days are only input attributes and are not checked by this code.
                    __builder.AddAttribute(526, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_survey.WindowHours, global::System.Globalization.CultureInfo.InvariantCulture));
                    __builder.AddAttribute(527, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _survey.WindowHours = __value, _survey.WindowHours, global::System.Globalization.CultureInfo.InvariantCulture));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(528, "\r\n                                        ");
                    __builder.AddMarkupContent(529, "<span>hours after it is sent.</span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(530, "\r\n                                    <hr class=\"my-2\">\r\n                                    ");
                    __builder.OpenElement(531, "div");
                    __builder.AddAttribute(532, "class", "form-check form-switch");
                    __builder.OpenElement(533, "input");
                    __builder.AddAttribute(534, "class", "form-check-input");
                    __builder.AddAttribute(535, "type", "checkbox");
                    __builder.AddAttribute(536, "id", $"nps-{i.InboxId}");
                    __builder.AddAttribute(537, "data-survey-nps");
                    __builder.AddAttribute(538, "checked", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_survey.NpsEnabled));
                    __builder.AddAttribute(539, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _survey.NpsEnabled = __value, _survey.NpsEnabled));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(540, "\r\n                                        ");
                    __builder.OpenElement(541, "label");
                    __builder.AddAttribute(542, "class", "form-check-label");
                    __builder.AddAttribute(543, "for", $"nps-{i.InboxId}");
                    __builder.AddContent(544, "Ask the NPS question (0-10) instead, at most once per contact every");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(545, "\r\n                                        ");
                    __builder.OpenElement(546, "input");
                    __builder.AddAttribute(547, "type", "number");
                    __builder.AddAttribute(548, "min", "7");
                    __builder.AddAttribute(549, "max", "730");
                    __builder.AddAttribute(550, "class", "form-control form-control-sm d-inline-block ms-1");
                    __builder.AddAttribute(551, "style", "width: 90px;");
                    __builder.AddAttribute(552, "data-survey-nps-interval");
                    __builder.AddAttribute(553, "aria-label", "NPS interval in days");
                    __builder.AddAttribute(554, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_survey.NpsIntervalDays, global::System.Globalization.CultureInfo.InvariantCulture));
                    __builder.AddAttribute(555, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _survey.NpsIntervalDays = __value, _survey.NpsIntervalDays, global::System.Globalization.CultureInfo.InvariantCulture));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(556, " days\r\n                                    ");
                    __builder.CloseElement();
                    // The NPS question box and its style text appear only while NPS is switched
                    // on. The stored NpsQuestion stays in _survey when it is hidden.
                    if (_survey.NpsEnabled)
                    {
                        __builder.OpenElement(557, "input");
                        __builder.AddAttribute(558, "class", "form-control form-control-sm mt-1");
                        __builder.AddAttribute(559, "style", "max-width: 680px;");
                        __builder.AddAttribute(560, "maxlength", "500");
                        __builder.AddAttribute(561, "placeholder", _survey.Defaults.NpsQuestion);
                        __builder.AddAttribute(562, "aria-label", "NPS question");
                        __builder.AddAttribute(563, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(_survey.NpsQuestion));
                        __builder.AddAttribute(564, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _survey.NpsQuestion = __value, _survey.NpsQuestion));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(565, "\r\n                                        ");
                        __builder.OpenElement(566, "div");
                        __builder.AddAttribute(567, "class", "text-muted");
                        __builder.AddAttribute(568, "style", "font-size: .74rem;");
                        __builder.AddContent(569, StyleText(_survey.NpsStyle, "0-10"));
                        __builder.AddContent(570, " The score report is on the CSAT page.");
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(571, "div");
                    __builder.AddAttribute(572, "class", "mt-2 d-flex gap-2");
                    __builder.OpenElement(573, "button");
                    __builder.AddAttribute(574, "class", "btn btn-sm btn-success");
                    __builder.AddAttribute(575, "data-save-survey");
                    // Save survey runs SaveSurveyAsync for this row, which also refuses to start
                    // while _busy is true.
                    __builder.AddAttribute(576, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SaveSurveyAsync(i)));
                    __builder.AddAttribute(577, "disabled", _busy);
                    __builder.AddContent(578, "Save survey");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(579, "\r\n                                        ");
                    __builder.OpenElement(580, "button");
                    __builder.AddAttribute(581, "class", "btn btn-sm btn-outline-secondary");
                    // Close only clears _surveyFor. The fetched _survey object stays in memory
                    // until the next open replaces it.
                    __builder.AddAttribute(582, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _surveyFor = null));
                    __builder.AddContent(583, "Close");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The templates row shows as soon as _templatesFor matches, even while
                // GetInboxTemplatesAsync is still running. During that time the list is empty and
                // reads None synced yet.
                if (_templatesFor == i.InboxId)
                {
                    __builder.OpenElement(584, "tr");
                    __builder.AddAttribute(585, "data-templates-for", i.InboxId);
                    __builder.OpenElement(586, "td");
                    __builder.AddAttribute(587, "colspan", "8");
                    __builder.AddAttribute(588, "style", "background: #f8fafc;");
                    __builder.OpenElement(589, "div");
                    __builder.AddAttribute(590, "class", "d-flex align-items-center gap-2 mb-2");
                    __builder.AddMarkupContent(591, "<strong>Message templates</strong>\r\n                                        ");
                    __builder.OpenElement(592, "span");
                    __builder.AddAttribute(593, "class", "text-muted");
                    __builder.AddAttribute(594, "style", "font-size: .78rem;");
                    __builder.AddContent(595, "Created and approved in ");
                    // The source label depends on the exact type string: whatsapp names one
                    // provider console, and every other type shown here names the other.
                    __builder.AddContent(596, i.ChannelType == "whatsapp" ? "Meta Business Manager" : "Twilio's Content Template Builder");
                    __builder.AddContent(597, "; SelriTo copies them here.");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(598, "\r\n                                        ");
                    __builder.OpenElement(599, "button");
                    __builder.AddAttribute(600, "class", "btn btn-sm btn-success ms-auto");
                    __builder.AddAttribute(601, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SyncTemplatesAsync(i)));
                    // Sync is disabled while any call runs and for locked inboxes, while the list
                    // itself stays viewable.
                    __builder.AddAttribute(602, "disabled", _busy || i.Locked);
                    __builder.AddAttribute(603, "data-sync-templates");
                    __builder.AddContent(604, "Sync templates");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    if (_inboxTemplates.Count == 0)
                    {
                        __builder.AddMarkupContent(605, "<div class=\"text-muted\" style=\"font-size: .8rem;\">None synced yet.</div>");
                    }
                    else
                    {
                        __builder.OpenElement(606, "table");
                        __builder.AddAttribute(607, "class", "table table-sm mb-0");
                        __builder.AddAttribute(608, "style", "font-size: .8rem;");
                        __builder.AddMarkupContent(609, "<thead><tr><th>Name</th><th>Language</th><th>Category</th><th>Status</th><th>Body</th><th>Values</th></tr></thead>\r\n                                            ");
                        __builder.OpenElement(610, "tbody");
                        foreach (var template in _inboxTemplates)
                        {
                            __builder.OpenElement(611, "tr");
                            __builder.OpenElement(612, "td");
                            __builder.OpenElement(613, "code");
                            __builder.AddContent(614, template.Name);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(615, "\r\n                                                        ");
                            __builder.OpenElement(616, "td");
                            __builder.AddContent(617, template.Language);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(618, "\r\n                                                        ");
                            __builder.OpenElement(619, "td");
                            __builder.AddContent(620, template.Category ?? "-");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(621, "\r\n                                                        ");
                            __builder.OpenElement(622, "td");
                            __builder.OpenElement(623, "span");
                            // Approved templates get a green badge and all others a grey one. The
                            // badge text is the raw status string from the server.
                            __builder.AddAttribute(624, "class", "badge " + (template.Approved ? "bg-success" : "bg-secondary"));
                            __builder.AddContent(625, template.Status);
                            __builder.CloseElement();
                            __builder.CloseElement();
                            __builder.AddMarkupContent(626, "\r\n                                                        ");
                            __builder.OpenElement(627, "td");
                            __builder.AddAttribute(628, "style", "max-width: 420px; white-space: pre-wrap;");
                            // The body keeps its line breaks through white-space pre-wrap, and it
                            // is capped in width so long templates wrap instead of widening the
                            // table.
                            __builder.AddContent(629, template.Body);
                            __builder.CloseElement();
                            __builder.AddMarkupContent(630, "\r\n                                                        ");
                            __builder.OpenElement(631, "td");
                            __builder.AddContent(632, template.VariableCount);
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            // These closes end the tbody, the table, the card body and the card opened before the
            // row loop.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
#nullable restore
#line (227,1)-(237,6) "Pages/Inboxes.razor"



    /// <summary>
    /// _data holds the server's inbox list, channel types and public base URL. It stays null until
    /// the first LoadAsync attempt ends, and after a failed first load it becomes an empty
    /// InboxesInfo.
    /// </summary>
    InboxesInfo? _data;
    /// <summary>
    /// _editing is either a detached copy made by Edit or a fresh object from New, so typing in the
    /// editor never changes the matching row in _data. Null means the editor is closed.
    /// </summary>
    InboxInfo? _editing;
    /// <summary>
    /// _departments starts empty and is filled once in OnInitializedAsync. If that fetch fails it
    /// stays empty, and every department then shows as a dash.
    /// </summary>
    List<DepartmentInfo> _departments = new();
    /// <summary>
    /// _editDepartment is the department chosen in the editor, where 0 means none. SaveAsync turns
    /// 0 into null only when creating.
    /// </summary>
    int _editDepartment;
    /// <summary>
    /// _values maps the field keys of the edited channel type to their current text. OnTypeChanged
    /// and Edit replace it whole, and SaveAsync sends a copy of it as the form.
    /// </summary>
    Dictionary<string, string> _values = new();
    /// <summary>
    /// _generated holds secrets returned by the last save or rotate, keyed by field key. It is
    /// shown once and cleared by the user.
    /// </summary>
    Dictionary<string, string> _generated = new();
    /// <summary>
    /// _generatedFor is the channel type whose field labels name the entries in _generated. It is
    /// kept apart from _editing because the editor may already be closed.
    /// </summary>
    string _generatedFor = "";
    /// <summary>
    /// _publicUrl is the text in the public URL box. LoadAsync sets it from the server and
    /// SavePublicUrlAsync sends it.
    /// </summary>
    string? _publicUrl;
    string? _error;
    string? _ok;
    /// <summary>
    /// _busy is true while a server call runs and disables most action buttons. Every handler that
    /// sets it resets it in a finally block, so a failed call still frees the buttons.
    /// </summary>
    bool _busy;
    /// <summary>
    /// _surveyFor is the id of the inbox whose survey panel is open, or null; _survey holds that
    /// panel's settings.
    /// </summary>
    int? _surveyFor;
    InboxSurveyInfo? _survey;
    BusinessHoursInfo? _hours;
    /// <summary>
    /// _hoursFor is the id of the inbox whose hours panel is open. The four fields after it are
    /// that panel's working copy, filled by ToggleHours.
    /// </summary>
    int? _hoursFor;
    bool _hoursInherit = true;
    /// <summary>
    /// _hoursModel starts as the default schedule so the editor always has a model, even before any
    /// panel has been opened.
    /// </summary>
    ScheduleModel _hoursModel = ScheduleModel.Default();
    bool _awayEnabled;
    string? _awayMessage;
    /// <summary>
    /// _templatesFor is the id of the inbox whose templates panel is open, and _inboxTemplates
    /// holds that inbox's template list.
    /// </summary>
    int? _templatesFor;
    List<ChannelTemplateInfo> _inboxTemplates = new();

    /// <summary>
    /// Departments are fetched first and any failure is ignored, which leaves the list empty.
    /// LoadAsync then fills the page. Blazor renders once while these awaits are pending, which is
    /// why BuildRenderTree draws a spinner when _data is null.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try { _departments = await Api.GetDepartmentsAsync(); }
        catch { }
        await LoadAsync();
    }

    /// <summary>
    /// Reloads the inbox data and the business hours. A failure is reported through _error instead
    /// of thrown, so callers can await it without their own try block.
    /// </summary>
    async Task LoadAsync()
    {
        try
        {
            _data = await Api.GetInboxesAsync();
            // _publicUrl is reset from the server on every load, which discards anything typed
            // into the box but not saved.
            _publicUrl = _data.PublicBaseUrl;
            // A business-hours failure is ignored on purpose so the inbox table still shows.
            // _hours keeps its previous value in that case.
            try { _hours = await Api.GetBusinessHoursAsync(); }
            catch { }
        }
        catch (Exception e)
        {
            _error = e.Message;
            // ??= keeps earlier data after a failed reload and substitutes an empty object only
            // after a failed first load. Either way the spinner stops and the empty state or the
            // old table shows.
            _data ??= new InboxesInfo();
        }
    }

    /// <summary>
    /// Returns the channel type whose Type string matches exactly. It returns null when _data is
    /// not loaded or no type matches.
    /// </summary>
    ChannelTypeInfo? TypeOf(string type)
        => _data?.Types.FirstOrDefault(t => t.Type == type);

    /// <summary>
    /// Resolves a field key to its label under the given channel type. For example a key that the
    /// type no longer lists, or any key when the type is unknown, is returned unchanged as its own
    /// label.
    /// </summary>
    string FieldLabel(string type, string key)
        => TypeOf(type)?.Fields.FirstOrDefault(f => f.Key == key)?.Label ?? key;

    /// <summary>
    /// The pattern id is &gt; 0 rejects null, zero and negative ids before the lookup. An id with
    /// no matching department also gives null.
    /// </summary>
    string? DepartmentName(int? id)
        => id is > 0 ? _departments.FirstOrDefault(d => d.DepartmentId == id)?.DepartmentName : null;

    string WebhookUrl(InboxInfo i)
        => i.WebhookUrl ?? Nav.BaseUri.TrimEnd('/').Replace("/dashboard", "") + i.WebhookPath;

    /// <summary>
    /// Opens the editor for a new inbox and clears old messages.
    /// </summary>
    void New()
    {
        _ok = _error = null;
        // The default channel is the first unlocked type. If every type is locked it falls back to
        // the first type, and with no types at all it uses "email". For example, types [locked A,
        // unlocked B] pick B, and [locked A] picks A.
        _editing = new InboxInfo
        {
            ChannelType = (_data?.Types.FirstOrDefault(t => !t.Locked)
                          ?? _data?.Types.FirstOrDefault())?.Type ?? "email",
            Enabled = true,
        };
        // The department resets to none so a value left over from a cancelled edit does not carry
        // into the new inbox.
        _editDepartment = 0;
        // OnTypeChanged runs after _editing is set, because it reads the type from _editing to
        // seed _values.
        OnTypeChanged();
    }

    /// <summary>
    /// Rebuilds _values for the channel type now held in _editing. A new dictionary drops every key
    /// of the previous type, so no credentials typed for one channel are sent with another.
    /// </summary>
    void OnTypeChanged()
    {
        _values = new Dictionary<string, string>();
        // Only fields that list options get a starting value, namely their first option. Text and
        // secret fields start absent from _values, so their inputs begin empty.
        foreach (var f in TypeOf(_editing?.ChannelType ?? "")?.Fields ?? new List<ChannelFieldInfo>())
            if (f.Options != null)
                _values[f.Key] = f.Options[0];
    }

    /// <summary>
    /// Opens the editor on a copy of the clicked inbox. InboxId, Name, type, department, state,
    /// webhook data and Secrets are copied into a new object, so edits and rotate marks do not
    /// touch the table row until reload.
    /// </summary>
    void Edit(InboxInfo i)
    {
        _ok = _error = null;
        _editing = new InboxInfo
        {
            InboxId = i.InboxId, Name = i.Name, ChannelType = i.ChannelType,
            DepartmentId = i.DepartmentId, Enabled = i.Enabled,
            WebhookPath = i.WebhookPath, WebhookUrl = i.WebhookUrl,
            Secrets = new Dictionary<string, string>(i.Secrets),
        };
        // A null DepartmentId maps to 0, which matches the No department option.
        _editDepartment = i.DepartmentId ?? 0;
        // _values starts from the stored Config entries. Keys not in Config stay absent until the
        // user types into them.
        _values = i.Config.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>
    /// Creates or updates the inbox from the editor. On success it keeps the generated secrets for
    /// display, sets a success message, closes the editor and reloads. On failure it keeps the
    /// editor open with the error shown.
    /// </summary>
    async Task SaveAsync()
    {
        // This guards against a click arriving after the editor was closed, which would otherwise
        // fail on _editing.
        if (_editing == null) return;
        _busy = true;
        _error = _ok = null;
        try
        {
            // The form is a copy of _values taken before the await, so edits made while the
            // request runs do not alter what is sent.
            var form = new Dictionary<string, string>(_values);
            // A saved inbox is updated with name, department and form, and null for the enabled
            // flag so that flag is not part of the request. A new inbox is created with its
            // channel type, and a department of 0 becomes null here, while update passes the int
            // as it is.
            var result = _editing.InboxId > 0
                ? await Api.UpdateInboxAsync(_editing.InboxId, _editing.Name, _editDepartment, null, form)
                : await Api.CreateInboxAsync(_editing.Name, _editing.ChannelType,
                    _editDepartment == 0 ? null : _editDepartment, form);
            // result.Generated replaces any previous generated list. Secrets from an earlier save
            // that were not yet copied disappear at this point.
            _generated = result.Generated;
            // The channel type is stored before _editing is cleared on the next lines, so the
            // secrets table can still label its rows.
            _generatedFor = _editing.ChannelType;
            _ok = _editing.InboxId > 0
                ? "Inbox saved."
                : "Inbox created. Follow the setup steps to point the provider at its webhook URL.";
            // The editor closes before the reload. If LoadAsync then fails, its message lands in
            // _error while the success message in _ok stays, and both show.
            _editing = null;
            await LoadAsync();
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Replaces one generated secret of the edited inbox after a browser confirmation. The new
    /// value is shown once in the secrets table, and the editor's badge flips to set without a
    /// reload.
    /// </summary>
    async Task RotateAsync(string field)
    {
        if (_editing == null) return;
        // The browser's confirm dialog runs through JS interop. A false answer returns before
        // _busy is set, so nothing is sent.
        if (!await JS.InvokeAsync<bool>("confirm",
                "Replace this value? Whatever uses the old one (the provider, your integration) must be updated."))
            return;
        _busy = true;
        try
        {
            var newValue = await Api.RotateInboxSecretAsync(_editing.InboxId, field);
            // A fresh dictionary holding only the rotated key replaces _generated, so earlier
            // unshown secrets are dropped.
            _generated = new Dictionary<string, string> { [field] = newValue };
            _generatedFor = _editing.ChannelType;
            // The state is marked set on the editor's copy so the badge and placeholder update at
            // once, while the table row stays as it was.
            _editing.Secrets[field] = "set";
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Asks the server to register this Telegram inbox's webhook with the provider. The success
    /// text reuses WebhookUrl so it names the same address the table shows.
    /// </summary>
    async Task ConnectAsync(InboxInfo i)
    {
        _busy = true;
        _error = _ok = null;
        try
        {
            await Api.ConnectInboxAsync(i.InboxId);
            _ok = $"Telegram will now deliver messages for {i.Name} to {WebhookUrl(i)}.";
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Flips the inbox between on and off and reloads. The message reads i.Enabled before the
    /// reload, so an inbox that was on, with Enabled true, reports that it is now switched off.
    /// </summary>
    async Task ToggleAsync(InboxInfo i)
    {
        _busy = true;
        _error = _ok = null;
        try
        {
            // Only the enabled flag is given, the negation of the current state, and null goes for
            // name, department and form.
            await Api.UpdateInboxAsync(i.InboxId, null, null, !i.Enabled, null);
            _ok = i.Enabled
                ? $"{i.Name} is switched off; its webhook now refuses deliveries."
                : $"{i.Name} is switched on.";
            await LoadAsync();
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Deletes the inbox after a browser confirmation whose text includes the inbox name and its
    /// conversation count, then reloads the list.
    /// </summary>
    async Task DeleteAsync(InboxInfo i)
    {
        if (!await JS.InvokeAsync<bool>("confirm",
                $"Delete the inbox \"{i.Name}\" and its credentials? Its {i.Conversations} conversation(s) stay readable but can no longer be answered."))
            return;
        _busy = true;
        _error = _ok = null;
        try
        {
            await Api.DeleteInboxAsync(i.InboxId);
            _ok = $"Deleted {i.Name}.";
            // The reload drops the deleted row. An expanded panel keyed to its id simply stops
            // matching any row.
            await LoadAsync();
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Saves the public base URL and reloads, so _publicUrl then holds whatever the server stored.
    /// </summary>
    async Task SavePublicUrlAsync()
    {
        _busy = true;
        _error = _ok = null;
        try
        {
            await Api.SaveInboxSettingsAsync(_publicUrl);
            _ok = "Public URL saved.";
            await LoadAsync();
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Saves the open survey panel for the given inbox. The _busy check inside the method means a
    /// second click during the request returns at once.
    /// </summary>
    async Task SaveSurveyAsync(InboxInfo i)
    {
        if (_survey == null || _busy) return;
        _busy = true;
        _error = null;
        try
        {
            // _survey is replaced with the server's response, so values the server adjusts are
            // what the next open would show.
            _survey = await Api.SaveInboxSurveyAsync(i.InboxId, _survey);
            // The row's flag is updated locally instead of reloading everything. For example CSAT
            // off with NPS on still marks the Survey button as on.
            i.SurveyEnabled = _survey.Enabled || _survey.NpsEnabled;
            _ok = $"Survey settings saved for {i.Name}.";
            // The panel closes only on success. On failure it stays open with the user's edits
            // intact.
            _surveyFor = null;
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Maps a delivery style to a help sentence with the given range inserted. buttons and link get
    /// their own wording, and any other value, including null, falls back to reply with a number.
    /// </summary>
    static string StyleText(string? style, string range) => style switch
    {
        "buttons" => $"Customers tap a {range} button, or reply with the number.",
        "link" => $"The email links to a rating page (signed, single use, expires with the window); replying with a number {range} works too.",
        _ => $"Customers reply with a number {range}.",
    };

    /// <summary>
    /// Opens or closes the survey panel for one inbox. Clicking the open inbox's button closes it;
    /// otherwise the settings are fetched and the panel moves to this inbox. _busy is not set here,
    /// so the other buttons stay usable during the fetch.
    /// </summary>
    async Task ToggleSurveyAsync(InboxInfo i)
    {
        if (_surveyFor == i.InboxId) { _surveyFor = null; return; }
        _error = null;
        try
        {
            _survey = await Api.GetInboxSurveyAsync(i.InboxId);
            // _surveyFor is set only after the fetch succeeds, so a failed fetch leaves any
            // previously open panel where it was.
            _surveyFor = i.InboxId;
        }
        catch (Exception e) { _error = e.Message; }
    }

    /// <summary>
    /// Finds the hours entry for an inbox id in the loaded business hours. It returns null when
    /// _hours is null or has no entry for that id.
    /// </summary>
    InboxHoursInfo? HoursFor(int inboxId)
        => _hours?.Inboxes.FirstOrDefault(h => h.InboxId == inboxId);

    /// <summary>
    /// Opens or closes the hours panel and fills the panel's working fields from the inbox's stored
    /// hours. A second click on the same inbox closes it.
    /// </summary>
    void ToggleHours(InboxInfo i)
    {
        if (_hoursFor == i.InboxId) { _hoursFor = null; return; }
        _error = _ok = null;
        var h = HoursFor(i.InboxId);
        // Without an hours entry the panel does not open, which matches BuildRenderTree also
        // requiring HoursFor for the expanded row.
        if (h == null) return;
        _hoursFor = i.InboxId;
        _hoursInherit = h.Inherit;
        // When the inbox inherits, the model is seeded from the global schedule, so switching to
        // own hours starts from the defaults. The built-in default is used when no global schedule
        // exists, and own hours are loaded from the inbox's schedule.
        _hoursModel = h.Inherit
            ? (_hours?.Global.Schedule is { } defaultSchedule ? ScheduleModel.From(defaultSchedule) : ScheduleModel.Default())
            : ScheduleModel.From(h.Schedule);
        _awayEnabled = h.AwayEnabled;
        _awayMessage = h.AwayMessage;
    }

    /// <summary>
    /// Saves the open hours panel, closes it on success and refetches only the business hours, not
    /// the inbox list.
    /// </summary>
    async Task SaveHoursAsync(InboxInfo i)
    {
        _busy = true;
        _error = _ok = null;
        try
        {
            // When inheriting, the schedule is sent as null and the edited model is ignored. A
            // null away message is sent as an empty string.
            await Api.SaveInboxBusinessHoursAsync(i.InboxId, _hoursInherit,
                _hoursInherit ? null : _hoursModel.ToPayload(), _awayEnabled, _awayMessage ?? "");
            _ok = $"Business hours saved for {i.Name}.";
            _hoursFor = null;
            // Refreshing _hours updates the row's badges and the default-hours card. If this call
            // fails, the error shows even though the save itself succeeded.
            _hours = await Api.GetBusinessHoursAsync();
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Opens or closes the templates panel. Opening points it at this inbox, clears the list so
    /// another inbox's templates never show under it, and then fetches the synced templates.
    /// </summary>
    async Task ToggleTemplatesAsync(InboxInfo i)
    {
        if (_templatesFor == i.InboxId) { _templatesFor = null; return; }
        _error = _ok = null;
        // The panel opens before the fetch finishes and stays open if the fetch fails, with the
        // error above and an empty list.
        _templatesFor = i.InboxId;
        _inboxTemplates = new List<ChannelTemplateInfo>();
        try { _inboxTemplates = await Api.GetInboxTemplatesAsync(i.InboxId); }
        catch (Exception e) { _error = e.Message; }
    }

    /// <summary>
    /// Asks the server to pull the templates from the provider again and shows the returned list
    /// along with the change counts.
    /// </summary>
    async Task SyncTemplatesAsync(InboxInfo i)
    {
        _busy = true;
        _error = _ok = null;
        try
        {
            var result = await Api.SyncInboxTemplatesAsync(i.InboxId);
            _inboxTemplates = result.Templates;
            // The message combines the server's counts with a local count of approved templates.
            // For example 2 added, 1 updated, 0 removed and 3 approved reads 2 new, 1 updated, 0
            // removed (3 approved).
            _ok = $"Templates synced for {i.Name}: {result.Added} new, {result.Updated} updated, {result.Removed} removed "
                  + $"({result.Templates.Count(t => t.Approved)} approved).";
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }
#line default
#line hidden
#nullable disable
        /// <summary>
        /// NavigationManager supplies BaseUri, which WebhookUrl uses when the server gives no full
        /// webhook URL.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute]
        private global::Microsoft.AspNetCore.Components.NavigationManager Nav { get; set; } = default!;
        /// <summary>
        /// The JS runtime is used only for the browser confirm dialogs before rotating a secret and
        /// before deleting an inbox.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute]
        private global::Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute]
        private global::SelriTo.Dashboard.Services.PlanService Plan { get; set; } = default!;
        /// <summary>
        /// ApiClient carries every server call on this page. Its methods throw on failure, and the
        /// handlers turn those exceptions into _error text.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute]
        private global::SelriTo.Dashboard.Services.ApiClient Api { get; set; } = default!;
    }
}
#pragma warning restore 1591
