/*
 * Renders a password-change form inside the login layout. It serves both as a required step for
 * accounts still on the seed password and as an ordinary voluntary change. SubmitAsync checks the
 * inputs locally and then passes the current and new passwords to
 * JwtAuthStateProvider.ChangePasswordAsync. On success it reloads the app at its root; a non-null
 * result is shown as the error. Forced is read on each render and decides between the warning
 * notice and the plain hint, and whether Cancel is offered; Sign out is always present.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SelriTo.Dashboard.Layout;
using SelriTo.Dashboard.Services;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// The page needs a signed-in user and uses the login layout rather than the main app layout.
/// </summary>
[Authorize]
[Layout(typeof(LoginLayout))]
[Route("/change-password")]
public class ChangePassword : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private JwtAuthStateProvider Auth { get; set; } = default!;

    /// <summary>
    /// The three password fields are bound through onchange binders and are read only by
    /// SubmitAsync.
    /// </summary>
    private string _current = "";
    private string _new = "";
    private string _confirm = "";
    /// <summary>
    /// Null hides the alert. It is set either by the local checks or by the message
    /// ChangePasswordAsync returns.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while the change request is in flight. It disables the submit button and switches its
    /// label to "Saving...".
    /// </summary>
    private bool _busy;

    /// <summary>
    /// True only when the current user reports UsingSeedPassword; a null user gives false.
    /// </summary>
    private bool Forced => Auth.CurrentUser?.UsingSeedPassword == true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            titleBuilder.AddContent(2, "Set a new password - SelriTo Admin")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card shadow-sm");
        builder.AddAttribute(6, "style", "width: 100%; max-width: 460px;");
        builder.AddAttribute(7, "data-page", "change-password");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card-body p-4");
        builder.AddMarkupContent(10, "<h1 class=\"h4 mb-2\" style=\"font-weight: 700;\">Set a new password</h1>");

        // A forced change shows a warning naming the account, while a voluntary one shows a note
        // about sessions and tokens.
        if (Forced)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-warning py-2");
            builder.AddAttribute(13, "role", "alert");
            builder.AddAttribute(14, "style", "font-size: .85rem;");
            builder.AddAttribute(15, "data-seed-notice");
            builder.OpenElement(16, "strong");
            // Shows the user id in bold, or nothing if there is no current user.
            builder.AddContent(17, Auth.CurrentUser?.UserId);
            builder.CloseElement();
            builder.AddMarkupContent(18, " still uses the demo password from the install package. It is published in the\r\n                download and on the website, so anyone could sign in with it. Choose your own password to continue - nothing else works until you do.\r\n            ");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(19, "<p class=\"text-muted\" style=\"font-size: .85rem;\">Changing your password signs out your other sessions and revokes your access tokens.</p>");
        }

        if (_error is not null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "alert alert-danger py-2");
            builder.AddAttribute(22, "role", "alert");
            builder.AddAttribute(23, "style", "font-size: .85rem;");
            builder.AddContent(24, _error);
            builder.CloseElement();
        }

        builder.OpenElement(25, "form");
        // The submit handler runs with preventDefault, so the browser does not post the form.
        // Pressing Enter in any field also submits.
        builder.AddAttribute(26, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        builder.AddEventPreventDefaultAttribute(27, "onsubmit", true);

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "mb-2");
        builder.AddMarkupContent(30, "<label class=\"form-label mb-1\" for=\"currentPassword\">Current password</label>\r\n                ");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "id", "currentPassword");
        builder.AddAttribute(33, "type", "password");
        builder.AddAttribute(34, "class", "form-control");
        builder.AddAttribute(35, "autocomplete", "current-password");
        builder.AddAttribute(36, "value", BindConverter.FormatValue(_current));
        builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, value => _current = value, _current));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n            ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "mb-2");
        builder.AddMarkupContent(41, "<label class=\"form-label mb-1\" for=\"newPassword\">New password</label>\r\n                ");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "id", "newPassword");
        builder.AddAttribute(44, "type", "password");
        builder.AddAttribute(45, "class", "form-control");
        builder.AddAttribute(46, "autocomplete", "new-password");
        builder.AddAttribute(47, "value", BindConverter.FormatValue(_new));
        builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, value => _new = value, _new));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n                ");
        // This length hint is display text only; SubmitAsync checks emptiness and matching, not
        // length.
        builder.AddMarkupContent(50, "<div class=\"form-text\">At least 12 characters.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n            ");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "mb-3");
        builder.AddMarkupContent(54, "<label class=\"form-label mb-1\" for=\"confirmPassword\">Repeat the new password</label>\r\n                ");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "id", "confirmPassword");
        builder.AddAttribute(57, "type", "password");
        builder.AddAttribute(58, "class", "form-control");
        builder.AddAttribute(59, "autocomplete", "new-password");
        builder.AddAttribute(60, "value", BindConverter.FormatValue(_confirm));
        builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, value => _confirm = value, _confirm));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n            ");

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "d-flex gap-2 align-items-center");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "submit");
        builder.AddAttribute(67, "class", "btn btn-success");
        // Disabling the button while busy keeps a second click from starting another request.
        builder.AddAttribute(68, "disabled", _busy);
        builder.AddAttribute(69, "data-change-password");
        builder.AddContent(70, _busy ? "Saving..." : "Save password");
        builder.CloseElement();
        // When the change is forced, no Cancel link is offered.
        if (!Forced)
        {
            builder.AddMarkupContent(71, "<a href class=\"btn btn-link\">Cancel</a>");
        }
        builder.OpenElement(72, "button");
        builder.AddAttribute(73, "type", "button");
        builder.AddAttribute(74, "class", "btn btn-link ms-auto");
        builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        builder.AddContent(76, "Sign out");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs the local checks in order, then the server call. Each failed check sets _error and
    /// returns before any request is made.
    /// </summary>
    private async Task SubmitAsync()
    {
        _error = null;

        // Only empty strings fail this check; whitespace passes. An empty confirm field with a
        // non-empty new password is caught by the mismatch check below.
        if (string.IsNullOrEmpty(_current) || string.IsNullOrEmpty(_new))
        {
            _error = "Fill in your current and new password.";
            return;
        }

        // This is an exact, case-sensitive comparison; for example, "abc" and "abc " count as
        // different.
        if (_new != _confirm)
        {
            _error = "The two new passwords do not match.";
            return;
        }

        _busy = true;
        try
        {
            // ChangePasswordAsync returns null on success or an error message, which goes straight
            // into _error.
            _error = await Auth.ChangePasswordAsync(_current, _new);
            // Navigates to the app's base address with a full page load, so the app restarts with
            // the authentication state that follows the change.
            if (_error is null) Nav.NavigateTo("", forceLoad: true);
        }
        finally
        {
            // The finally block resets _busy even if ChangePasswordAsync throws, and the exception
            // still propagates.
            _busy = false;
        }
    }

    /// <summary>
    /// Logs out through the auth provider first, then does a full page load of the login route so
    /// no signed-in state remains in the running app.
    /// </summary>
    private async Task SignOutAsync()
    {
        await Auth.LogoutAsync();
        Nav.NavigateTo("login", forceLoad: true);
    }
}
