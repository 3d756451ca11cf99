using System.Net;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Partial class for the Widget Builder page.
/// Manages widget customization with live preview and embed code generation.
/// </summary>
[Authorize]
[Authorize(Roles = "Admin")]
[Route("/widget-builder")]
public partial class WidgetBuilder : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ApiClient Api { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    #region Widget Configuration Fields
    
    /// <summary>
    /// These must stay in step with the fallback values in OnInitializedAsync.
    /// </summary>
    private string _primaryColor = "#0d0d0d";
    private string _position = "bottom-right";
    private string _greeting = "We typically reply within minutes";
    private string _offlineMessage = "";
    private bool _requireEmail = false;
    private bool _showDepartment = false;
    private bool _saved = false;
    private bool _saving = false;
    private bool _copied = false;
    private string? _errorMessage = null;
    
    #endregion

    #region Computed Properties
    
    /// <summary>Gets the server base URL for embed code generation.</summary>
    private string ServerUrl => new Uri(Nav.BaseUri).Scheme + "://" + new Uri(Nav.BaseUri).Authority;

    /// <summary>Generates the embeddable widget script code.</summary>
    private string EmbedCode => $@"<script src=""{Attr(ServerUrl)}/widget/selrito.iife.js""
  data-server-url=""{Attr(ServerUrl)}""
  data-position=""{Attr(_position)}""
  data-primary-color=""{Attr(_primaryColor)}""
  data-greeting=""{Attr(_greeting)}""
  data-offline-message=""{Attr(_offlineMessage)}""
  data-require-email=""{_requireEmail.ToString().ToLowerInvariant()}""
  data-show-department=""{_showDepartment.ToString().ToLowerInvariant()}"">
</script>";
    
    // HTML-attribute-encoded version of a configuration value so that double
    // quotes, ampersands and angle brackets in admin-supplied values (colour,
    // greeting, …) cannot break out of the attribute and inject markup
    // or scripts into anyone embedding the dashboard-generated snippet.
    private static string Attr(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    #endregion

    #region Lifecycle Methods
    
    /// <summary>
    /// Loads widget settings when the component initializes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Missing keys fall back to the same defaults as the field initializers, so a fresh
            // install shows identical values before and after loading.
            var s = await Api.GetSettingsAsync();
            _primaryColor    = s.GetValueOrDefault("Widget.PrimaryColor", "#0d0d0d");
            _position        = s.GetValueOrDefault("Widget.Position", "bottom-right");
            _greeting        = s.GetValueOrDefault("Widget.Greeting", "We typically reply within minutes");
            _offlineMessage  = s.GetValueOrDefault("Widget.OfflineMessage", "");
            // Only the exact lowercase string "true" turns this on. Any other stored value, such
            // as "True", reads as false.
            _requireEmail    = s.GetValueOrDefault("Widget.RequireEmail", "false") == "true";
            _showDepartment  = s.GetValueOrDefault("Widget.ShowDepartment", "false") == "true";
        }
        catch (Exception ex)
        {
            // When loading fails, the form keeps its initial defaults, and saving would write
            // those values back.
            _errorMessage = $"Failed to load widget settings: {ex.Message}";
        }
    }
    
    #endregion

    #region Action Methods
    
    /// <summary>
    /// Saves the current widget configuration to the server.
    /// </summary>
    private async Task SaveConfig()
    {
        _saving = true;
        _errorMessage = null;
        try
        {
            // Keys are saved one at a time in this order. If a call fails, the keys before it stay
            // stored and the rest keep their old values, and the error is shown.
            await Api.SaveSettingAsync("Widget.PrimaryColor", _primaryColor);
            await Api.SaveSettingAsync("Widget.Position", _position);
            await Api.SaveSettingAsync("Widget.Greeting", _greeting);
            await Api.SaveSettingAsync("Widget.OfflineMessage", _offlineMessage);
            // The value is lowercased so it matches the "true" comparison used when loading.
            await Api.SaveSettingAsync("Widget.RequireEmail", _requireEmail.ToString().ToLower());
            await Api.SaveSettingAsync("Widget.ShowDepartment", _showDepartment.ToString().ToLower());
            _saved = true;
            // Rendering here makes "Saved!" appear before the two-second wait. The second render
            // then hides it again.
            StateHasChanged();
            await Task.Delay(2000);
            _saved = false;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _errorMessage = $"Failed to save: {ex.Message}";
        }
        // This is reset after both success and failure. On success it only happens after the
        // two-second confirmation, so the button stays disabled until then.
        _saving = false;
    }

    /// <summary>
    /// Copies the embed code snippet to the system clipboard.
    /// </summary>
    private async Task CopyCode()
    {
        try
        {
            // If the browser refuses clipboard access, the exception is swallowed and the label
            // stays "Copy".
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", EmbedCode);
            _copied = true;
            StateHasChanged();
            await Task.Delay(2000);
            _copied = false;
            StateHasChanged();
        }
        catch { }
    }
    
    #endregion
}
