/*
 * Renders the admin sign-in page as a hand-built render tree. It handles three paths: a password
 * sign-in, a follow-up step that asks for an authenticator code, and claiming a single sign-on
 * code that arrives in the query string. Private fields hold the page state, and BuildRenderTree
 * and BuildForm read them on every render. OnInitializedAsync, HandleLogin and ResetTwoFactor
 * change those fields. OnInitializedAsync runs first: it either shows a passed-in SSO error or
 * claims the SSO code, then loads the SSO info that decides whether the SSO button appears.
 * Submitting the form runs HandleLogin, which either navigates away or moves the page to its next
 * step with an error message.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelriTo.Dashboard.Services;
using System.ComponentModel.DataAnnotations;

namespace SelriTo.Dashboard.Pages;

[Layout(typeof(Layout.LoginLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Every server call on this page goes through this provider: the SSO info lookup, the SSO code
    /// claim, and the password-and-code login.
    /// </summary>
    [Inject] private JwtAuthStateProvider Auth { get; set; } = null!;

    /// <summary>
    /// Bound to the username and password inputs. Its Required attributes make the validator reject
    /// empty or whitespace-only values, so HandleLogin runs only when both fields hold text.
    /// </summary>
    private LoginModel _model = new();
    /// <summary>
    /// Null hides the red alert, and any text shows it. Each path that sets it must also decide
    /// whether to clear the code or keep the current step.
    /// </summary>
    private string? _error;
    private bool _loading;
    private bool _showLicenseHelp;
    /// <summary>
    /// The typed authenticator code. It is passed to LoginAsync only while _needsCode is true;
    /// otherwise null is sent in its place.
    /// </summary>
    private string _code = "";
    /// <summary>
    /// Set once the server reports that a second factor is required. It swaps the heading, locks
    /// the username and password inputs, shows the code field and changes the button labels.
    /// </summary>
    private bool _needsCode;

    // SSO. The sso_code comes back here as a query parameter, so this is the component
    // that has to claim it.
    private JwtAuthStateProvider.SsoPublicInfo? _sso;
    /// <summary>
    /// True only while OnInitializedAsync awaits CompleteSsoAsync. The render that happens during
    /// that await shows the "Finishing single sign-on" notice.
    /// </summary>
    private bool _ssoWorking;
    [SupplyParameterFromQuery(Name = "sso_code")] public string? SsoCode { get; set; }
    [SupplyParameterFromQuery(Name = "sso_error")] public string? SsoError { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals, one per source position, including inside conditional
    /// blocks. This lets the renderer match frames between renders; reusing or reordering them
    /// would confuse diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-container");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "login-card");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "text-center mb-4");
        builder.AddMarkupContent(6, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#72c02c\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" width=\"48\" height=\"48\" class=\"mb-3\"><path d=\"M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z\"></path></svg>");
        builder.AddMarkupContent(7, "<h1 class=\"h3\">SelriTo Admin</h1>");
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "text-muted mb-0");
        builder.AddAttribute(10, "style", "font-size: .9rem;");
        builder.AddContent(11, _needsCode ? "Enter the 6-digit code from your authenticator app" : "Sign in to manage your chat server");
        builder.CloseElement();
        builder.CloseElement();

        // _sso stays null until GetSsoInfoAsync returns, so the first render has no SSO button.
        // The button is also hidden during the code step.
        if ((_sso?.Enabled ?? false) && !_needsCode)
        {
            builder.OpenElement(12, "a");
            builder.AddAttribute(13, "class", "btn btn-outline-primary w-100 py-2 mb-2 sso-button");
            // Falls back to a fixed start path when the server's info carries no StartUrl.
            builder.AddAttribute(14, "href", _sso!.StartUrl ?? "/api/v1/sso/oidc/start");
            builder.AddAttribute(15, "style", "font-size: .9rem;");
            builder.AddMarkupContent(16, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" class=\"me-1\" style=\"vertical-align: -2px;\"><rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\"></rect><path d=\"M7 11V7a5 5 0 0 1 10 0v4\"></path></svg>\r\n                Sign in with ");
            builder.AddContent(17, _sso.DisplayName);
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "text-center text-muted mb-3");
            builder.AddAttribute(20, "style", "font-size: .8rem;");
            // When RequireSso is set, the note tells agents to use SSO while leaving the password
            // form visible for administrators.
            builder.AddContent(21, _sso.RequireSso
                ? "Agents sign in with single sign-on. Administrators can still use a password below."
                : "or sign in with a password");
            builder.CloseElement();
        }

        if (_ssoWorking)
        {
            builder.AddMarkupContent(22, "<div class=\"alert alert-info py-2\" style=\"font-size: .85rem;\">Finishing single sign-on...</div>");
        }

        // OnValidSubmit fires only after the DataAnnotationsValidator inside the form accepts
        // _model.
        builder.OpenComponent<EditForm>(23);
        builder.AddComponentParameter(24, "Model", _model);
        builder.AddComponentParameter(25, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleLogin));
        // The edit context argument is ignored; the form body is delegated to BuildForm. That
        // method starts its own sequence numbering at 0 because it writes into a separate
        // fragment.
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment<EditContext>)(context => form => BuildForm(form)));
        builder.CloseComponent();

        builder.AddMarkupContent(27, "<div class=\"text-center mt-4\"><small style=\"color: #5b6b7f;\">Powered by SelriTo</small></div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the form body from the current fields, so any field change followed by a re-render
    /// changes which inputs, alerts and buttons appear.
    /// </summary>
    private void BuildForm(RenderTreeBuilder form)
    {
        form.OpenComponent<DataAnnotationsValidator>(0);
        form.CloseComponent();

        form.OpenElement(1, "div");
        form.AddAttribute(2, "class", "mb-3");
        form.AddMarkupContent(3, "<label class=\"form-label\" for=\"login-username\">Username</label>");
        form.OpenComponent<InputText>(4);
        form.AddComponentParameter(5, "id", "login-username");
        form.AddComponentParameter(6, "class", "form-control");
        form.AddComponentParameter(7, "placeholder", "Enter username");
        // Locked during the code step, so the username and password sent with the code are the
        // ones that already passed the password check.
        form.AddComponentParameter(8, "disabled", _needsCode);
        form.AddComponentParameter(9, "autocomplete", "username");
        form.AddComponentParameter(10, "Value", _model.Username);
        form.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Username = value));
        // The expression tells InputText and ValidationMessage which model property they track, so
        // validation messages attach to the right field.
        form.AddComponentParameter(12, "ValueExpression", (Expression<Func<string>>)(() => _model.Username));
        form.CloseComponent();
        form.OpenComponent<ValidationMessage<string>>(13);
        form.AddComponentParameter(14, "For", (Expression<Func<string>>)(() => _model.Username));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(15, "div");
        form.AddAttribute(16, "class", "mb-3");
        form.AddMarkupContent(17, "<label class=\"form-label\" for=\"login-password\">Password</label>");
        form.OpenComponent<InputText>(18);
        form.AddComponentParameter(19, "id", "login-password");
        form.AddComponentParameter(20, "type", "password");
        form.AddComponentParameter(21, "class", "form-control");
        form.AddComponentParameter(22, "placeholder", "Enter password");
        form.AddComponentParameter(23, "disabled", _needsCode);
        form.AddComponentParameter(24, "autocomplete", "current-password");
        form.AddComponentParameter(25, "Value", _model.Password);
        form.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Password = value));
        form.AddComponentParameter(27, "ValueExpression", (Expression<Func<string>>)(() => _model.Password));
        form.CloseComponent();
        form.OpenComponent<ValidationMessage<string>>(28);
        form.AddComponentParameter(29, "For", (Expression<Func<string>>)(() => _model.Password));
        form.CloseComponent();
        form.CloseElement();

        if (_needsCode)
        {
            form.OpenElement(30, "div");
            form.AddAttribute(31, "class", "mb-3");
            form.AddMarkupContent(32, "<label class=\"form-label\" for=\"totp-code\">Authenticator code</label>");
            form.OpenElement(33, "input");
            form.AddAttribute(34, "id", "totp-code");
            form.AddAttribute(35, "class", "form-control");
            form.AddAttribute(36, "inputmode", "numeric");
            form.AddAttribute(37, "autocomplete", "one-time-code");
            form.AddAttribute(38, "maxlength", "10");
            form.AddAttribute(39, "placeholder", "123456");
            form.AddAttribute(40, "autofocus");
            // Manual two-way binding: the value is formatted in, and the oninput binder writes
            // _code on every keystroke.
            form.AddAttribute(41, "value", BindConverter.FormatValue(_code));
            form.AddAttribute(42, "oninput", EventCallback.Factory.CreateBinder(this, value => _code = value!, _code));
            // Tells the renderer that the element itself updates "value", so typed text is not
            // overwritten between renders.
            form.SetUpdatesAttributeName("value");
            form.CloseElement();
            form.CloseElement();
        }

        if (_error != null)
        {
            form.OpenElement(43, "div");
            form.AddAttribute(44, "class", "alert alert-danger py-2");
            form.AddAttribute(45, "style", "font-size: .85rem;");
            form.AddMarkupContent(46, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" class=\"me-1\" style=\"vertical-align: -2px;\"><circle cx=\"12\" cy=\"12\" r=\"10\"></circle><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"></line><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"></line></svg>\r\n                    ");
            form.AddContent(47, _error);
            form.CloseElement();
        }

        if (_showLicenseHelp)
        {
            form.AddMarkupContent(48, "<div class=\"alert alert-warning py-3 mt-3 mb-0\" style=\"font-size: .85rem;\"><div class=\"fw-semibold mb-2\">Server setup required</div>\r\n                    <div class=\"mb-2\">The dashboard cannot sign in until the packaged license file is valid.</div>\r\n                    <ul class=\"mb-2 ps-3\"><li>Keep <code>selrito.lic</code> in the <code>Web</code> root folder.</li>\r\n                        <li>Do not rename the file or move it into another directory.</li>\r\n                        <li>Restart the SelriTo server after adding or replacing the license file.</li></ul>\r\n                    <div class=\"text-muted\">This package no longer supports uploading licenses from the dashboard.</div></div>");
        }

        form.OpenElement(49, "button");
        form.AddAttribute(50, "type", "submit");
        form.AddAttribute(51, "class", "btn btn-primary w-100 py-2");
        // Example: in the code step with _code set to "  ", IsNullOrWhiteSpace is true, so the
        // button stays disabled until a non-blank character is typed.
        form.AddAttribute(52, "disabled", _loading || (_needsCode && string.IsNullOrWhiteSpace(_code)));
        form.AddAttribute(53, "style", "font-size: .9rem;");
        if (_loading)
        {
            form.AddMarkupContent(54, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
            form.AddContent(55, _needsCode ? "Verifying..." : "Signing in...");
        }
        else
        {
            form.AddContent(56, _needsCode ? "Verify code" : "Sign In");
        }
        form.CloseElement();

        if (_needsCode)
        {
            form.OpenElement(57, "button");
            form.AddAttribute(58, "type", "button");
            form.AddAttribute(59, "class", "btn btn-link w-100 mt-2");
            form.AddAttribute(60, "style", "font-size: .85rem;");
            // Lets the user leave the code step without submitting; ResetTwoFactor returns the
            // page to the password form.
            form.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetTwoFactor));
            form.AddAttribute(62, "disabled", _loading);
            form.AddMarkupContent(63, "\r\n                    Use a different account\r\n                ");
            form.CloseElement();
        }
    }

    /// <summary>
    /// An SSO error in the query takes priority. If both sso_error and sso_code are present, only
    /// the error is shown and the code is not claimed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrWhiteSpace(SsoError))
        {
            _error = SsoError;
        }
        else if (!string.IsNullOrWhiteSpace(SsoCode))
        {
            _ssoWorking = true;
            try
            {
                var result = await Auth.CompleteSsoAsync(SsoCode);
                // On success the page reloads fully and returns before the SSO info lookup below.
                if (result.IsSuccess) { Nav.NavigateTo("", forceLoad: true); return; }
                _error = result.ErrorMessage ?? "Single sign-on did not complete. Start again.";
                // A 503 from the SSO claim is treated as a license problem and shows the setup
                // help block.
                _showLicenseHelp = result.StatusCode == 503;
            }
            catch { _error = "Unable to connect to the server. Please check your connection."; }
            finally { _ssoWorking = false; }
        }

        // Show or hide the "Sign in with ..." button for this server.
        _sso = await Auth.GetSsoInfoAsync();
    }

    /// <summary>
    /// Clears the previous error and license help, then sends the login. The result checks run in
    /// order: success, second factor required, SSO-only refusal (403), rejected code (401 during
    /// the code step), then the generic message. Because the 403 check comes first, a 403 during
    /// the code step with SSO enabled shows the SSO hint instead of the code message.
    /// </summary>
    private async Task HandleLogin()
    {
        _loading = true;
        _error = null;
        _showLicenseHelp = false;

        try
        {
            var result = await Auth.LoginAsync(_model.Username, _model.Password,
                _needsCode ? _code : null);

            if (result.IsSuccess)
            {
                // Navigates to the app root without a forced reload, unlike the SSO path, which
                // reloads.
                Nav.NavigateTo("", forceLoad: false);
                return;
            }

            if (result.TwoFactorRequired)
            {
                // The password was right; the server wants the second factor now. Keep it sent -
                // the user only supplies the code.
                _needsCode = true;
                // Starts the code step with an empty field, so the submit button is disabled until
                // a code is typed.
                _code = "";
                return;
            }

            // SSO-only agent signing in with a password: send them to the real sign-in button
            // rather than showing "Invalid username or password", which would be a lie.
            if (result.StatusCode == 403 && (_sso?.Enabled ?? false))
            {
                // Reached only when SSO is enabled on this server; otherwise a 403 falls through
                // to the generic message.
                _error = result.ErrorMessage ?? "Use the single sign-on button above.";
                return;
            }
            // Keep the user on the code step for a rejected code so they can simply retype it,
            // rather than dumping them back to the password.
            if (_needsCode && result.StatusCode == 401)
            {
                // Example: in the code step the server returns 401. The field is cleared and
                // _needsCode stays true, so only the code needs retyping.
                _error = "That code was not accepted. Codes change every 30 seconds - enter the current one.";
                _code = "";
                return;
            }

            _error = result.ErrorMessage ?? "Invalid username or password.";
            // License help is shown only for the generic failure path, when the result flags a
            // license issue.
            _showLicenseHelp = result.IsLicenseIssue;
        }
        catch (Exception)
        {
            // Any exception, network or otherwise, produces the same connection message; the
            // finally block then clears _loading.
            _error = "Unable to connect to the server. Please check your connection.";
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Returns the page to the password step. The username is kept, but the password is cleared, so
    /// it must be entered again before resubmitting.
    /// </summary>
    private void ResetTwoFactor()
    {
        _needsCode = false;
        _code = "";
        _error = null;
        _model.Password = "";
    }

    /// <summary>
    /// Form model checked by DataAnnotationsValidator; both properties start as empty strings, so
    /// they are never null when bound.
    /// </summary>
    private class LoginModel
    {
        [Required(ErrorMessage = "Username is required")]
        public string Username { get; set; } = "";

        [Required(ErrorMessage = "Password is required")]
        public string Password { get; set; } = "";
    }
}
