/*
 * Renders an admin-only settings page for the support chatbot, backed by two separate groups of
 * state. The provider, model, prompt, temperature, token limit, key and endpoint live in _config.
 * OnInitializedAsync reads them from the general settings store through Api, and SaveConfig writes
 * them back one key at a time. Who the bot answers lives in _audience plus two newline-joined text
 * buffers, which are loaded from and saved to Copilot as one object. Blazor's two-way binders
 * write user edits straight into these fields, so both save methods only send what is already in
 * memory, and each group keeps its own error and status fields so a failure in one leaves the
 * other usable.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;

namespace SelriTo.Dashboard.Pages;

[Authorize]
[Authorize(Roles = "Admin")]
[Route("/chatbot")]
public class Chatbot : ComponentBase
{
    /// <summary>
    /// True only during the two-second pause after a successful SaveConfig, which is the window in
    /// which the "Saved!" mark is drawn.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// Set for the whole SaveConfig run, including its two-second pause, and used to disable both
    /// save buttons; SaveAudienceAsync never sets it.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Holds a settings load or save failure and drives the red alert at the top; SaveConfig clears
    /// it before writing, so an old error disappears on the next attempt.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// Status text beside the audience save button; null hides it, and _audienceOk decides whether
    /// it is drawn green or red.
    /// </summary>
    private string? _audienceMessage;
    private bool _audienceOk;
    /// <summary>
    /// Set only when the audience load fails and never reset in this class, so the audience button
    /// stays disabled for the rest of this page instance. Without it, a save would send the empty
    /// default BotAudienceInfo over the stored one.
    /// </summary>
    private bool _audienceLoadFailed;

    /// <summary>
    /// Builds the page by hand with a fixed sequence number for each frame position. Blazor's
    /// diffing matches frames by these numbers, so each must stay a unique constant, and a new
    /// element needs numbers not used elsewhere in this method. Conditional blocks such as the
    /// error alert, API key field, spinner, saved mark and audience message simply skip their
    /// numbers when they are absent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "AI Chatbot - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<div class=\"page-header\"><h1 class=\"h3\">AI Chatbot</h1>\r\n    <span class=\"text-muted fs-sm\">Configure AI-powered customer support</span></div>\r\n\r\n");

        // Drawn on every render whatever _config.Enabled holds; the form below stays editable
        // either way.
        builder.OpenComponent<PlanLockedPanel>(5);
        builder.AddComponentParameter(6, "Feature", "ai_assistant");
        builder.AddComponentParameter(7, "Detail", "The assistant does not answer visitors or agents on this edition, whatever is configured below.");
        builder.CloseComponent();

        // Shown only while a settings load or save error is pending; the message is added as text
        // content, not markup.
        if (_errorMessage != null)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "alert alert-danger d-flex align-items-center gap-2 mb-3");
            builder.AddAttribute(10, "role", "alert");
            builder.AddMarkupContent(11, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"></line><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"></line></svg>\r\n        ");
            builder.OpenElement(12, "div");
            builder.AddContent(13, _errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "row");

        // Left column: settings and audience
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col-md-8");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card mb-3");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "card-header");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(24, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Chatbot Settings</h2>\r\n                    ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "form-check form-switch");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "class", "form-check-input");
        builder.AddAttribute(29, "type", "checkbox");
        builder.AddAttribute(30, "id", "botEnabled");
        // Two-way binding: "checked" gets the formatted current value, and the onchange binder
        // parses the new value into _config.Enabled. SetUpdatesAttributeName tells the renderer
        // the browser changes "checked" itself, so the DOM and the field stay in sync.
        builder.AddAttribute(31, "checked", BindConverter.FormatValue(_config.Enabled));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => _config.Enabled = value, _config.Enabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n                        ");
        builder.OpenElement(34, "label");
        builder.AddAttribute(35, "class", "form-check-label");
        builder.AddAttribute(36, "for", "botEnabled");
        // Reads the bound value on each render, so the label flips to match the switch right after
        // the change event.
        builder.AddContent(37, _config.Enabled ? "Enabled" : "Disabled");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n            ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "card-body");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "mb-3");
        builder.AddMarkupContent(43, "<label for=\"chatbot-ai-provider\" class=\"form-label\">AI Provider</label>\r\n                    ");
        builder.OpenElement(44, "select");
        builder.AddAttribute(45, "id", "chatbot-ai-provider");
        builder.AddAttribute(46, "class", "form-select");
        // Bound on onchange, so _config.Provider changes only when a choice is committed. That
        // assignment re-renders the help text, the API key field and both placeholders below.
        builder.AddAttribute(47, "value", BindConverter.FormatValue(_config.Provider));
        builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, value => _config.Provider = value, _config.Provider));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(49, "option");
        builder.AddAttribute(50, "value", "ollama");
        builder.AddContent(51, "Ollama (Self-Hosted)");
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n                        ");
        builder.OpenElement(53, "option");
        builder.AddAttribute(54, "value", "openai");
        builder.AddContent(55, "OpenAI");
        builder.CloseElement();
        builder.AddMarkupContent(56, "\r\n                        ");
        builder.OpenElement(57, "option");
        builder.AddAttribute(58, "value", "anthropic");
        builder.AddContent(59, "Anthropic Claude");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(60, "\r\n                    ");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "form-text");
        // A provider string outside the three handled values, for example one read from the
        // settings store, matches no case and leaves this help div empty.
        switch (_config.Provider)
        {
            case "ollama":
                builder.AddContent(63, "Runs locally on your server. No API key needed. Install from ollama.com");
                break;
            case "openai":
                builder.AddContent(64, "Uses OpenAI API (GPT-4o, GPT-3.5). Requires API key.");
                break;
            case "anthropic":
                builder.AddContent(65, "Uses Anthropic Claude API. Requires API key.");
                break;
        }
        builder.CloseElement();
        builder.CloseElement();

        // Any provider other than "ollama", including an unrecognized stored one, shows the key
        // field. Hiding the field does not clear _config.ApiKey, and SaveConfig still stores a
        // non-empty key whichever provider is selected.
        if (_config.Provider != "ollama")
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "mb-3");
            builder.AddMarkupContent(68, "<label for=\"chatbot-api-key\" class=\"form-label\">API Key</label>\r\n                        ");
            builder.OpenElement(69, "input");
            builder.AddAttribute(70, "id", "chatbot-api-key");
            builder.AddAttribute(71, "type", "password");
            builder.AddAttribute(72, "class", "form-control");
            builder.AddAttribute(73, "placeholder", "sk-...");
            // The key is never read from the settings, so this box starts empty on each visit and
            // only holds what the admin types during this session.
            builder.AddAttribute(74, "value", BindConverter.FormatValue(_config.ApiKey));
            builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => _config.ApiKey = value, _config.ApiKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(76, "\r\n                        ");
            builder.AddMarkupContent(77, "<div class=\"form-text\">Your API key stays on your server. SelriTo never sends it anywhere else.</div>");
            builder.CloseElement();
        }

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "mb-3");
        builder.AddMarkupContent(80, "<label for=\"chatbot-api-endpoint-optional\" class=\"form-label\">API Endpoint (optional)</label>\r\n                    ");
        builder.OpenElement(81, "input");
        builder.AddAttribute(82, "id", "chatbot-api-endpoint-optional");
        builder.AddAttribute(83, "type", "text");
        builder.AddAttribute(84, "class", "form-control");
        // DefaultEndpoint is only a placeholder hint. An empty field is saved as an empty string,
        // not as this default.
        builder.AddAttribute(85, "placeholder", DefaultEndpoint);
        builder.AddAttribute(86, "value", BindConverter.FormatValue(_config.ApiEndpoint));
        builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, value => _config.ApiEndpoint = value, _config.ApiEndpoint));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(88, "\r\n\r\n                ");

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "mb-3");
        builder.AddMarkupContent(91, "<label for=\"chatbot-model\" class=\"form-label\">Model</label>\r\n                    ");
        builder.OpenElement(92, "input");
        builder.AddAttribute(93, "id", "chatbot-model");
        builder.AddAttribute(94, "type", "text");
        builder.AddAttribute(95, "class", "form-control");
        // Only a hint. The loaded model value, which falls back to "llama3" when the setting is
        // missing, normally fills the box instead.
        builder.AddAttribute(96, "placeholder", DefaultModel);
        builder.AddAttribute(97, "value", BindConverter.FormatValue(_config.Model));
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, value => _config.Model = value, _config.Model));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(99, "\r\n                    ");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "form-text");
        switch (_config.Provider)
        {
            case "ollama":
                builder.AddContent(102, "e.g., llama3, mistral, codellama, gemma");
                break;
            case "openai":
                builder.AddContent(103, "e.g., gpt-4o, gpt-4o-mini, gpt-3.5-turbo");
                break;
            case "anthropic":
                builder.AddContent(104, "e.g., claude-sonnet-4-20250514, claude-3-5-haiku-20241022");
                break;
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(105, "\r\n\r\n                ");

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "row mb-3");
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "col-md-6");
        builder.OpenElement(110, "label");
        builder.AddAttribute(111, "for", "chatbot-temperature-config-temperature-tostring");
        builder.AddAttribute(112, "class", "form-label");
        builder.AddContent(113, "Temperature: ");
        // "F1" gives one decimal place using the current culture, so 0.7 shows as "0.7" (or "0,7"
        // under a comma-decimal culture) and 1 shows as "1.0".
        builder.AddContent(114, _config.Temperature.ToString("F1"));
        builder.CloseElement();
        builder.AddMarkupContent(115, "\r\n                        ");
        builder.OpenElement(116, "input");
        builder.AddAttribute(117, "id", "chatbot-temperature-config-temperature-tostring");
        builder.AddAttribute(118, "type", "range");
        builder.AddAttribute(119, "class", "form-range");
        // The 0 to 1 range and the 0.1 step are enforced only by the browser slider;
        // OnInitializedAsync assigns a parsed stored value to _config.Temperature without clamping
        // it.
        builder.AddAttribute(120, "min", "0");
        builder.AddAttribute(121, "max", "1");
        builder.AddAttribute(122, "step", "0.1");
        builder.AddAttribute(123, "value", BindConverter.FormatValue(_config.Temperature));
        builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, value => _config.Temperature = value, _config.Temperature));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(125, "\r\n                        ");
        builder.AddMarkupContent(126, "<div class=\"form-text\">Lower = more focused, Higher = more creative</div>");
        builder.CloseElement();
        builder.AddMarkupContent(127, "\r\n                    ");
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "col-md-6");
        builder.AddMarkupContent(130, "<label for=\"chatbot-max-tokens\" class=\"form-label\">Max Tokens</label>\r\n                        ");
        builder.OpenElement(131, "input");
        builder.AddAttribute(132, "id", "chatbot-max-tokens");
        builder.AddAttribute(133, "type", "number");
        builder.AddAttribute(134, "class", "form-control");
        builder.AddAttribute(135, "min", "256");
        builder.AddAttribute(136, "max", "8192");
        builder.AddAttribute(137, "style", "width: 140px;");
        // Formats and parses with the invariant culture, so the box uses plain digits regardless
        // of the user's culture. The min and max attributes only guide the browser, and nothing in
        // this class clamps the parsed value before SaveConfig stores it.
        builder.AddAttribute(138, "value", BindConverter.FormatValue(_config.MaxTokens, CultureInfo.InvariantCulture));
        builder.AddAttribute(139, "onchange", EventCallback.Factory.CreateBinder(this, value => _config.MaxTokens = value, _config.MaxTokens, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(140, "\r\n                        ");
        builder.AddMarkupContent(141, "<div class=\"form-text\">Maximum response length per message</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(142, "\r\n\r\n                ");

        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "mb-3");
        builder.AddMarkupContent(145, "<label for=\"chatbot-system-prompt\" class=\"form-label\">System Prompt</label>\r\n                    ");
        builder.OpenElement(146, "textarea");
        builder.AddAttribute(147, "id", "chatbot-system-prompt");
        builder.AddAttribute(148, "class", "form-control");
        builder.AddAttribute(149, "rows", "6");
        builder.AddAttribute(150, "placeholder", "You are a helpful customer support assistant...");
        // Starts with the prompt set in the _config initializer and is replaced by the stored
        // prompt when that setting exists.
        builder.AddAttribute(151, "value", BindConverter.FormatValue(_config.SystemPrompt));
        builder.AddAttribute(152, "onchange", EventCallback.Factory.CreateBinder(this, value => _config.SystemPrompt = value, _config.SystemPrompt));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(153, "\r\n                    ");
        builder.AddMarkupContent(154, "<div class=\"form-text\">\r\n                        Define the chatbot's personality, knowledge, and behavior.\r\n                        The bot will use this as context for every conversation.\r\n                    </div>");
        builder.CloseElement();
        builder.AddMarkupContent(155, "\r\n\r\n                ");

        builder.OpenElement(156, "button");
        builder.AddAttribute(157, "class", "btn btn-primary");
        // Wrapping SaveConfig in an EventCallback makes the component re-render when the handler
        // first yields and again when it finishes, which is how the spinner and the disabled state
        // appear while saving.
        builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfig));
        // Blazor omits a false boolean attribute entirely, so the button is enabled whenever
        // _saving is false.
        builder.AddAttribute(159, "disabled", _saving);
        if (_saving)
        {
            builder.AddMarkupContent(160, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        }
        builder.AddMarkupContent(161, "                    Save Configuration\r\n                ");
        builder.CloseElement();
        if (_saved)
        {
            builder.AddMarkupContent(162, "<span class=\"text-success ms-2\" style=\"font-size: .875rem;\"><svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" style=\"vertical-align: -2px;\"><polyline points=\"20 6 9 17 4 12\"></polyline></svg>\r\n                        Saved!\r\n                    </span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(163, "\r\n\r\n        ");

        // Audience card
        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "card mb-3");
        // This valueless data- attribute, like the others in the audience card, is a marker with
        // no use inside this class.
        builder.AddAttribute(166, "data-bot-audience");
        builder.AddMarkupContent(167, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Who the bot answers</h2></div>\r\n            ");
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "card-body");
        builder.AddAttribute(170, "style", "font-size: .85rem;");
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "mb-2");

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "form-check");
        builder.OpenElement(175, "input");
        builder.AddAttribute(176, "class", "form-check-input");
        builder.AddAttribute(177, "type", "radio");
        builder.AddAttribute(178, "name", "botMode");
        builder.AddAttribute(179, "id", "modeNoAgents");
        // Each radio's checked state is computed from _audience.Mode, so an unknown mode leaves
        // all three unchecked. Each handler ignores the event and assigns a fixed string, and only
        // SaveAudienceAsync sends the new Mode anywhere.
        builder.AddAttribute(180, "checked", _audience.Mode == "no_agents");
        builder.AddAttribute(181, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _audience.Mode = "no_agents"; }));
        builder.CloseElement();
        builder.AddMarkupContent(182, "\r\n                        ");
        builder.AddMarkupContent(183, "<label class=\"form-check-label\" for=\"modeNoAgents\">Only when no agent is available <span class=\"text-muted\">(default)</span></label>");
        builder.CloseElement();
        builder.AddMarkupContent(184, "\r\n                    ");

        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "form-check");
        builder.OpenElement(187, "input");
        builder.AddAttribute(188, "class", "form-check-input");
        builder.AddAttribute(189, "type", "radio");
        builder.AddAttribute(190, "name", "botMode");
        builder.AddAttribute(191, "id", "modeOutside");
        builder.AddAttribute(192, "checked", _audience.Mode == "outside_hours");
        builder.AddAttribute(193, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _audience.Mode = "outside_hours"; }));
        builder.CloseElement();
        builder.AddMarkupContent(194, "\r\n                        ");
        builder.AddMarkupContent(195, "<label class=\"form-check-label\" for=\"modeOutside\">Only outside business hours <span class=\"text-muted\">(the operating hours set in Settings)</span></label>");
        builder.CloseElement();
        builder.AddMarkupContent(196, "\r\n                    ");

        builder.OpenElement(197, "div");
        builder.AddAttribute(198, "class", "form-check");
        builder.OpenElement(199, "input");
        builder.AddAttribute(200, "class", "form-check-input");
        builder.AddAttribute(201, "type", "radio");
        builder.AddAttribute(202, "name", "botMode");
        builder.AddAttribute(203, "id", "modeAll");
        builder.AddAttribute(204, "checked", _audience.Mode == "all");
        builder.AddAttribute(205, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _audience.Mode = "all"; }));
        builder.AddAttribute(206, "data-bot-mode-all");
        builder.CloseElement();
        builder.AddMarkupContent(207, "\r\n                        ");
        builder.AddMarkupContent(208, "<label class=\"form-check-label\" for=\"modeAll\">Everyone, first <span class=\"text-muted\">(the bot answers before the pre-chat form; visitors can ask for a person at any time)</span></label>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(209, "\r\n                ");

        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "row g-2 mb-2");
        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "col-md-6");
        builder.AddMarkupContent(214, "<label for=\"chatbot-only-on-these-pages\" class=\"form-label mb-1\">Only on these pages <span class=\"text-muted\">(one path per line, * wildcard; empty = every page)</span></label>\r\n                        ");
        builder.OpenElement(215, "textarea");
        builder.AddAttribute(216, "id", "chatbot-only-on-these-pages");
        builder.AddAttribute(217, "class", "form-control form-control-sm");
        builder.AddAttribute(218, "rows", "3");
        builder.AddAttribute(219, "placeholder", "/pricing");
        builder.AddAttribute(220, "data-bot-pages");
        // Pages are edited as one newline-separated string in _audiencePages and are split into
        // _audience.Pages only when SaveAudienceAsync runs; the wildcard matching described in the
        // label is not done in this class.
        builder.AddAttribute(221, "value", BindConverter.FormatValue(_audiencePages));
        builder.AddAttribute(222, "onchange", EventCallback.Factory.CreateBinder(this, value => _audiencePages = value, _audiencePages));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(223, "\r\n                    ");
        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "col-md-6");
        builder.AddMarkupContent(226, "<label for=\"chatbot-only-for-these-departments\" class=\"form-label mb-1\">Only for these departments <span class=\"text-muted\">(one per line, as set on the widget embed; empty = all)</span></label>\r\n                        ");
        builder.OpenElement(227, "textarea");
        builder.AddAttribute(228, "id", "chatbot-only-for-these-departments");
        builder.AddAttribute(229, "class", "form-control form-control-sm");
        builder.AddAttribute(230, "rows", "3");
        builder.AddAttribute(231, "placeholder", "Sales");
        builder.AddAttribute(232, "data-bot-departments");
        // Same handling as the pages box: a single string buffer that is split into
        // _audience.Departments only on save.
        builder.AddAttribute(233, "value", BindConverter.FormatValue(_audienceDepartments));
        builder.AddAttribute(234, "onchange", EventCallback.Factory.CreateBinder(this, value => _audienceDepartments = value, _audienceDepartments));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(235, "\r\n                ");

        builder.OpenElement(236, "button");
        builder.AddAttribute(237, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAudienceAsync));
        // Disabled while a config save is running, including its two-second pause, and for good
        // after a failed audience load.
        builder.AddAttribute(239, "disabled", _saving || _audienceLoadFailed);
        builder.AddAttribute(240, "data-save-audience");
        builder.AddContent(241, "Save audience");
        builder.CloseElement();
        if (_audienceMessage != null)
        {
            builder.OpenElement(242, "span");
            // _audienceOk picks the colour, so the same span shows either "Saved." or an exception
            // message.
            builder.AddAttribute(243, "class", "ms-2 " + (_audienceOk ? "text-success" : "text-danger"));
            builder.AddContent(244, _audienceMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(245, "\r\n\r\n    \r\n    ");

        // Right column: explanations and handoff keywords
        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "col-md-4");
        builder.AddMarkupContent(248, "<div class=\"card mb-3\"><div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">How it works</h2></div>\r\n            <div class=\"card-body\" style=\"font-size: .85rem;\"><ol class=\"mb-0\" style=\"padding-left: 1.1rem;\"><li class=\"mb-2\">Visitor opens chat widget</li>\r\n                    <li class=\"mb-2\">AI bot greets and handles initial questions</li>\r\n                    <li class=\"mb-2\">If bot can't help, it hands off to a human agent</li>\r\n                    <li class=\"mb-2\">Agent sees full bot conversation history</li>\r\n                    <li>Agent can take over at any time</li></ol></div></div>\r\n\r\n        ");
        builder.AddMarkupContent(249, "<div class=\"card mb-3\"><div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">BYOK - Bring Your Own Key</h2></div>\r\n            <div class=\"card-body\" style=\"font-size: .85rem;\"><p class=\"text-muted mb-2\">SelriTo never charges per AI message. You connect your own provider:</p>\r\n                <ul class=\"mb-0\" style=\"padding-left: 1.1rem;\"><li class=\"mb-1\"><strong>Ollama</strong> - Fully private, AI stays on your server</li>\r\n                    <li class=\"mb-1\"><strong>OpenAI</strong> - GPT-4o with your API key</li>\r\n                    <li><strong>Anthropic</strong> - Claude with your API key</li></ul></div></div>\r\n\r\n        ");
        builder.OpenElement(250, "div");
        builder.AddAttribute(251, "class", "card");
        builder.AddMarkupContent(252, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Handoff Keywords</h2></div>\r\n            ");
        builder.OpenElement(253, "div");
        builder.AddAttribute(254, "class", "card-body");
        builder.AddAttribute(255, "style", "font-size: .85rem;");
        builder.AddMarkupContent(256, "<p class=\"text-muted mb-2\">\r\n                    If the visitor says any of these, the bot will offer to connect them with a human:\r\n                </p>\r\n                ");
        builder.OpenElement(257, "div");
        builder.AddAttribute(258, "class", "d-flex flex-wrap gap-1");
        // A fixed display list that nothing here edits or saves. Reusing sequence numbers 259 to
        // 262 on every pass of the loop is allowed, since the frames repeat in the same structure.
        foreach (var keyword in _handoffKeywords)
        {
            builder.OpenElement(259, "span");
            builder.AddAttribute(260, "class", "badge");
            builder.AddAttribute(261, "style", "background: #f1f5f9; color: #475569;");
            builder.AddContent(262, keyword);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Maps the current provider to a placeholder endpoint and returns an empty string for any
    /// other value. It is recomputed on every render, so switching provider changes the hint at
    /// once.
    /// </summary>
    private string DefaultEndpoint => _config.Provider switch
    {
        "ollama" => "http://localhost:11434",
        "openai" => "https://api.openai.com/v1",
        "anthropic" => "https://api.anthropic.com",
        _ => ""
    };

    /// <summary>
    /// Same pattern for the model hint: one placeholder per handled provider, and an empty string
    /// otherwise.
    /// </summary>
    private string DefaultModel => _config.Provider switch
    {
        "ollama" => "llama3",
        "openai" => "gpt-4o-mini",
        "anthropic" => "claude-3-5-haiku-20241022",
        _ => ""
    };

    /// <summary>
    /// Turns the two text buffers into lists, sends the whole _audience object to Copilot, and
    /// replaces the local object with what the call returns. The text buffers are not rebuilt from
    /// that result, so they keep exactly what the admin typed.
    /// </summary>
    private async Task SaveAudienceAsync()
    {
        // Cleared first so the re-render at the first await shows no stale result while the
        // request is in flight.
        _audienceMessage = null;
        try
        {
            // Splitting on '\n' with TrimEntries also removes the '\r' of Windows line ends, and
            // RemoveEmptyEntries drops lines that end up blank. For example, "/pricing\r\n\r\n
            // /docs " becomes ["/pricing", "/docs"], and an empty box gives an empty list, which
            // the label describes as every page.
            _audience.Pages = _audiencePages.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            _audience.Departments = _audienceDepartments.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // If this call throws, _audience keeps the freshly split lists but is not replaced,
            // and the exception text becomes the red status.
            _audience = await Copilot.SaveBotAudienceAsync(_audience);
            _audienceOk = true;
            _audienceMessage = "Saved.";
        }
        catch (Exception ex)
        {
            // A failed save leaves _audienceLoadFailed unchanged, so the admin can retry at once.
            _audienceOk = false;
            _audienceMessage = ex.Message;
        }
    }

    /// <summary>
    /// Runs two loads, each in its own try block, so a failed audience load does not stop the
    /// chatbot settings from loading, or the other way round. The audience request finishes before
    /// the settings request starts.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // If this call fails, _audience stays a new BotAudienceInfo, both text boxes stay
            // empty, the error is shown and the audience save button is disabled.
            _audience = await Copilot.BotAudienceAsync();
            // Joined with a bare '\n' so that the split in SaveAudienceAsync gets back the same
            // entries.
            _audiencePages = string.Join("\n", _audience.Pages);
            _audienceDepartments = string.Join("\n", _audience.Departments);
        }
        catch (Exception ex)
        {
            // Blocks the audience save and shows the reason in red next to that button, separately
            // from the top alert used for the chatbot settings.
            _audienceLoadFailed = true;
            _audienceOk = false;
            _audienceMessage = "Failed to load bot audience: " + ex.Message;
        }

        try
        {
            // Settings come back as a key/value collection, and GetValueOrDefault supplies a
            // fallback for each missing key. With no stored keys, the page shows a disabled bot on
            // "ollama" with model "llama3".
            var settings = await Api.GetSettingsAsync();
            // Compared with "True" because SaveConfig writes bool.ToString(), which yields "True"
            // or "False". The fallback "false" never equals "True", so a missing key shows the
            // switch off, and since the comparison is case-sensitive a stored "true" also reads as
            // off.
            _config.Enabled = settings.GetValueOrDefault("Chatbot.Enabled", "false") == "True";
            _config.Provider = settings.GetValueOrDefault("Chatbot.Provider", "ollama");
            _config.Model = settings.GetValueOrDefault("Chatbot.Model", "llama3");
            // When the key is missing, the prompt from the _config initializer is kept.
            _config.SystemPrompt = settings.GetValueOrDefault("Chatbot.SystemPrompt", _config.SystemPrompt);
            // Temperature and token limit keep their defaults when the stored value does not parse.
            if (float.TryParse(settings.GetValueOrDefault("Chatbot.Temperature", "0.7"), out var temperature)) _config.Temperature = temperature;
            // When the key is missing, the fallback "2048" is parsed, so MaxTokens becomes 2048.
            // Only a stored value that fails int.TryParse leaves the model's own default in place.
            if (int.TryParse(settings.GetValueOrDefault("Chatbot.MaxTokens", "2048"), out var maxTokens)) _config.MaxTokens = maxTokens;
            // No ApiKey setting is read here, so _config.ApiKey keeps its initial value and the
            // key box never shows a stored key.
            _config.ApiEndpoint = settings.GetValueOrDefault("Chatbot.ApiEndpoint", "");
        }
        catch (Exception ex)
        {
            // Shown in the top alert; the form then keeps whatever _config held before the
            // failure.
            _errorMessage = "Failed to load chatbot settings: " + ex.Message;
        }
    }

    /// <summary>
    /// Writes each field as its own setting in a fixed order, waiting for each write before
    /// starting the next. If one write throws, the earlier keys are already stored, the later ones
    /// are not written, and the error appears in the top alert.
    /// </summary>
    private async Task SaveConfig()
    {
        _saving = true;
        _errorMessage = null;
        try
        {
            // Uses bool.ToString(), which gives the "True"/"False" form that OnInitializedAsync
            // compares against.
            await Api.SaveSettingAsync("Chatbot.Enabled", _config.Enabled.ToString());
            await Api.SaveSettingAsync("Chatbot.Provider", _config.Provider);
            await Api.SaveSettingAsync("Chatbot.Model", _config.Model);
            await Api.SaveSettingAsync("Chatbot.SystemPrompt", _config.SystemPrompt);
            // Temperature and MaxTokens are written with parameterless ToString() and read back
            // with float.TryParse and int.TryParse in OnInitializedAsync.
            await Api.SaveSettingAsync("Chatbot.Temperature", _config.Temperature.ToString());
            await Api.SaveSettingAsync("Chatbot.MaxTokens", _config.MaxTokens.ToString());
            // An empty key box skips this write, so a stored key survives saves made on visits
            // where the box was left blank; nothing in this method can clear a stored key.
            if (!string.IsNullOrEmpty(_config.ApiKey)) await Api.SaveSettingAsync("Chatbot.ApiKey", _config.ApiKey);
            // A null endpoint is stored as an empty string, and an empty endpoint is loaded back
            // as empty.
            await Api.SaveSettingAsync("Chatbot.ApiEndpoint", _config.ApiEndpoint ?? "");

            // The explicit StateHasChanged calls draw the "Saved!" mark at once and remove it
            // after the 2000 ms delay. _saving stays true throughout, so the button keeps its
            // spinner and stays disabled for those two seconds.
            _saved = true;
            StateHasChanged();
            await Task.Delay(2000);
            _saved = false;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Any failure skips the saved mark and delay; the message keeps the exception text
            // after a fixed prefix.
            _errorMessage = "Failed to save: " + ex.Message;
        }
        // Reached after both success and failure, so the button is always re-enabled. Completion
        // of the handler triggers the final render that shows it.
        _saving = false;
    }

    /// <summary>
    /// Copilot is used only for the audience load and save, and Api only for the chatbot settings;
    /// both are set by injection before OnInitializedAsync runs.
    /// </summary>
    [Inject] private CopilotApi Copilot { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;
    /// <summary>
    /// Created once with a default prompt. OnInitializedAsync overwrites its fields in place, and
    /// the binders edit this same instance, so the saved values are whatever it holds when Save is
    /// clicked.
    /// </summary>
    private ChatbotConfigModel _config = new() { SystemPrompt = "You are a helpful customer support assistant for our company. Be concise and friendly. If you cannot answer a question, say so and offer to connect the customer with a human agent." };
    /// <summary>
    /// The five phrases shown as badges in the right column; nothing in this class loads, edits or
    /// sends them.
    /// </summary>
    private readonly string[] _handoffKeywords = new[] { "human", "agent", "representative", "speak to someone", "real person" };
    /// <summary>
    /// Replaced by a successful load and by each successful save. It starts as an empty instance,
    /// which stays in place when loading fails.
    /// </summary>
    private BotAudienceInfo _audience = new();
    /// <summary>
    /// Edit buffers for the audience lists, one entry per line. They start empty, so both boxes
    /// render blank until the audience load fills them.
    /// </summary>
    private string _audiencePages = "";
    private string _audienceDepartments = "";
}
