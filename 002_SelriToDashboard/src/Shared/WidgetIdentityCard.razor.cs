/*
 * Loads the widget identity settings once when the component initializes, then renders a card with
 * a state badge, the secret when it is loaded, action buttons and a checkbox. Each button or
 * checkbox handler goes through Run, which marks the card busy, clears the old error, awaits one
 * or more IdentityApi calls and keeps any exception message for display. After a change, each
 * handler fetches the settings again, so the card shows the server's current state. The secret
 * value is kept on screen after a rotation or a reveal, and after a checkbox toggle made while it
 * was shown.
 */
using System.Threading.Tasks;
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Shared
{
    /// <summary>
    /// Owner screen for the widget identity secret: generate, reveal, replace or remove the HMAC secret, and choose
    /// whether identities that do not verify are ignored. The secret itself is the customer's to keep on their own
    /// server.
    /// </summary>
    public class WidgetIdentityCard : ComponentBase
    {
        /// <summary>
        /// Every load and change made by this card goes through this injected API.
        /// </summary>
        [Inject] private IdentityApi Identity { get; set; }

        /// <summary>
        /// Stays null until the first load succeeds; while it is null, the body shows only the
        /// intro text and any error, with no controls.
        /// </summary>
        private WidgetIdentityInfo _info;
        private string _error;
        /// <summary>
        /// True while Run awaits a call; it disables the buttons and the checkbox so a second click
        /// cannot start an overlapping request.
        /// </summary>
        private bool _busy;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card mt-3");
            builder.AddAttribute(2, "id", "widget-identity-card");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-header d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(5, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Identity validation</h2>");
            if (_info != null)
            {
                // Enforced takes priority: Enforced gives "Required" with a green badge; not
                // enforced but with a secret gives "Optional"; neither gives "Off". The last two
                // use the grey badge.
                var state = _info.Enforced ? "Required" : _info.HasSecret ? "Optional" : "Off";
                builder.OpenElement(6, "span");
                builder.AddAttribute(7, "class", "badge " + (_info.Enforced ? "bg-success" : "bg-secondary"));
                builder.AddContent(8, state);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card-body");
            builder.AddAttribute(12, "style", "font-size: .9rem;");
            builder.AddMarkupContent(13,
                "<p class=\"text-muted\">" +
                "When your website knows who the visitor is, call <code>SelriTo.setUser(id, { identifierHash, name, email })</code> " +
                "with <code>identifierHash = HMAC-SHA256(secret, id)</code> computed on your server. Verified visitors are filed under " +
                "their own contact and marked verified for agents." +
                "</p>");

            if (_error != null)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "alert alert-danger py-2");
                builder.AddContent(16, _error);
                builder.CloseElement();
            }

            if (_info != null)
            {
                // The secret appears as a read-only field only when the loaded info carries its
                // value, as after a rotation or a reveal fetch.
                if (_info.Secret != null)
                {
                    builder.AddMarkupContent(17,
                        "<label class=\"form-label\" for=\"identity-secret\">Secret (keep it on your server; never put it in a web page)</label>");
                    builder.OpenElement(18, "input");
                    builder.AddAttribute(19, "id", "identity-secret");
                    builder.AddAttribute(20, "class", "form-control form-control-sm font-monospace mb-2");
                    builder.AddAttribute(21, "readonly", true);
                    builder.AddAttribute(22, "value", _info.Secret);
                    builder.CloseElement();
                }

                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "d-flex flex-wrap gap-2 mb-3");

                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "btn btn-sm btn-outline-primary");
                builder.AddAttribute(27, "id", "identity-rotate");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RotateAsync));
                builder.AddAttribute(29, "disabled", _busy);
                builder.AddContent(30, _info.HasSecret ? "Replace secret" : "Generate secret");
                builder.CloseElement();

                // Offered only when a secret exists but its value is not loaded; once the secret
                // is shown, this button disappears.
                if (_info.HasSecret && _info.Secret == null)
                {
                    builder.OpenElement(31, "button");
                    builder.AddAttribute(32, "class", "btn btn-sm btn-outline-secondary");
                    builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevealAsync));
                    builder.AddAttribute(34, "disabled", _busy);
                    builder.AddContent(35, "Show secret");
                    builder.CloseElement();
                }

                if (_info.HasSecret)
                {
                    builder.OpenElement(36, "button");
                    builder.AddAttribute(37, "class", "btn btn-sm btn-outline-danger");
                    builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAsync));
                    builder.AddAttribute(39, "disabled", _busy);
                    builder.AddContent(40, "Remove secret");
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "form-check");
                builder.OpenElement(44, "input");
                builder.AddAttribute(45, "id", "identity-required");
                builder.AddAttribute(46, "class", "form-check-input");
                builder.AddAttribute(47, "type", "checkbox");
                builder.AddAttribute(48, "checked", _info.Required);
                // The checkbox cannot be changed until a secret exists, or while a call is
                // running.
                builder.AddAttribute(49, "disabled", !_info.HasSecret || _busy);
                builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetRequiredAsync));
                builder.CloseElement();
                builder.AddMarkupContent(52,
                    "<label class=\"form-check-label\" for=\"identity-required\">Ignore identities that do not verify</label>");
                builder.CloseElement();

                builder.AddMarkupContent(54,
                    "<div class=\"text-muted\" style=\"font-size: .8rem;\">" +
                    "Then a name or email passed without a valid hash never attaches the chat to an existing contact." +
                    "</div>");
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                // On failure _info stays null, so the card shows just the error and has no
                // controls to retry with.
                _info = await Identity.GetWidgetIdentityAsync();
            }
            catch (System.Exception ex)
            {
                _error = ex.Message;
            }
        }

        /// <summary>
        /// Every exception is caught, so _busy is always reset. Blazor renders after the first
        /// await yields and again when the handler finishes, which is how the disabled state and
        /// the result reach the screen.
        /// </summary>
        private async Task Run(System.Func<Task> action)
        {
            _busy = true;
            _error = null;
            try
            {
                await action();
            }
            catch (System.Exception ex)
            {
                _error = ex.Message;
            }
            _busy = false;
        }

        private Task RotateAsync() => Run(async () =>
        {
            // This response is kept only for its Secret; the status flags come from the fetch that
            // follows.
            var info = await Identity.RotateWidgetIdentitySecretAsync();

            // Rotation answers with the new secret; keep it on screen.
            _info = await Identity.GetWidgetIdentityAsync();
            // If the rotation response is null, Secret ends up null, and the "Show secret" button
            // returns instead of the field.
            _info.Secret = info?.Secret;
        });

        private Task RevealAsync() => Run(async () =>
        {
            // Fetching with reveal set replaces the whole info, so the flags refresh along with
            // the secret.
            _info = await Identity.GetWidgetIdentityAsync(reveal: true);
        });

        private Task RemoveAsync() => Run(async () =>
        {
            await Identity.RemoveWidgetIdentitySecretAsync();
            // The re-fetch updates HasSecret, which hides the remove and reveal buttons and
            // disables the checkbox.
            _info = await Identity.GetWidgetIdentityAsync();
        });

        private Task SetRequiredAsync(ChangeEventArgs e) => Run(async () =>
        {
            // A value that is not a bool counts as false, so only a real true value turns the
            // setting on.
            await Identity.SetWidgetIdentityRequiredAsync(e.Value is bool flag && flag);
            // Reveal is requested only if the secret was already on screen, so toggling keeps a
            // shown secret visible and keeps a hidden one hidden.
            _info = await Identity.GetWidgetIdentityAsync(_info?.Secret != null);
        });
    }
}
