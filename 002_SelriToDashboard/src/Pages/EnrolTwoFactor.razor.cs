using System;
using System.Linq;
using System.Threading.Tasks;
using SelriTo.Dashboard.Layout;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

// Standalone two-factor enrolment page, shown with the login layout.
[Route("/enrol-two-factor")]
[Authorize]
[Layout(typeof(LoginLayout))]
public partial class EnrolTwoFactor : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;
    [Inject] private JwtAuthStateProvider Auth { get; set; } = null!;

    private string _secret;         // base32 setup key; null until started
    private string _uri;            // otpauth:// URI
    private string _code = "";      // code typed to confirm the app works
    private string _error;
    private bool _busy;

    /// <summary>
    /// Holds the setup key while it is shown; the markup shows the Start button while this is null
    /// and the key and code form once it is set.
    /// </summary>
    private async Task StartAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            var setup = await Api.StartTwoFactorSetupAsync();
            _secret = setup.Secret;
            _uri = setup.OtpauthUri;
        }
        catch (Exception ex)
        {
            // Already enrolled: record it and continue to the app.
            if (ex.Message.Contains("already enabled", StringComparison.OrdinalIgnoreCase))
            {
                // Detected only by matching the error message text, so a differently worded server
                // message falls through and is shown as an error.
                await Auth.MarkTwoFactorEnrolledAsync();
                Nav.NavigateTo("", replace: true);
                return;
            }
            _error = ex.Message;
        }
        finally { _busy = false; }
    }

    private async Task EnableAsync()
    {
        _error = null;
        // Disables the submit button so a second submit cannot run while this call is pending.
        _busy = true;
        try
        {
            await Api.EnableTwoFactorAsync(_code.Trim());
            // Record the enrolment and continue to the app and its Home.
            await Auth.MarkTwoFactorEnrolledAsync();
            // replace: true keeps this page out of history, so Back does not return to enrolment.
            Nav.NavigateTo("", replace: true);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            // Clears the code after a failure so the next attempt starts empty; the Turn on button
            // stays disabled until something is typed.
            _code = "";
        }
        finally { _busy = false; }
    }

    private async Task SignOutAsync()
    {
        await Auth.LogoutAsync();
        Nav.NavigateTo("login", replace: true);
    }

    // Group the key into blocks of four for legibility.
    private static string FormatSecret(string secret) =>
        string.Join(" ", Enumerable.Range(0, (secret.Length + 3) / 4)
            .Select(i => secret.Substring(i * 4, Math.Min(4, secret.Length - i * 4))));
}
