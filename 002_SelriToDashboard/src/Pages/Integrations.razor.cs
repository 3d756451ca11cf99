/*
 * Code-behind for an admin-only page that manages three integrations: Slack through IdentityApi,
 * and Linear and Shopify through IntegrationsApi. On initialization it loads Slack, then Linear,
 * then Shopify. Each integration has a load method that fetches its info and clears the typed
 * secret fields. Its save and disconnect methods call the API and then reload, so the status text
 * comes from the server's answer. All actions share the _error, _status and _busy fields, so one
 * integration's message replaces another's.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace SelriTo.Dashboard.Pages;

[Authorize]
[Authorize(Roles = "Admin")]
[Route("/integrations")]
public partial class Integrations
{
    [Inject]
    private IntegrationsApi IntegrationApi { get; set; } = null!;

    [Inject]
    private IdentityApi Identity { get; set; } = null!;

    private ShopifyAdminInfo? _shopify;
    /// <summary>
    /// Holds only a newly typed token. Each successful load resets it to null, so a later save
    /// sends null instead of sending the same token again.
    /// </summary>
    private string? _shopifyToken;
    private LinearAdminInfo? _linear;
    private string? _linearKey;
    private SlackAdminInfo? _info;
    private string? _token;
    private string? _secret;
    /// <summary>
    /// Every save, disconnect and test clears _error and _status first, but the load methods only
    /// set _error, never clear it.
    /// </summary>
    private string? _error;
    private string? _status;
    private bool _busy;
    /// <summary>
    /// Starts empty and is filled only by a successful Linear test.
    /// </summary>
    private List<LinearTeamInfo> _linearTeams = new();

    private async Task LoadShopifyAsync()
    {
        // On failure, _shopify keeps its previous value and _shopifyToken is not cleared.
        try
        {
            _shopify = await IntegrationApi.GetShopifyAsync();
            _shopifyToken = null;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task SaveShopifyAsync()
    {
        // Saving sends _shopify.Settings, so nothing happens until a load has returned info.
        if (_shopify == null)
        {
            return;
        }

        _busy = true;
        _error = null;
        _status = null;
        try
        {
            await IntegrationApi.SaveShopifyAsync(_shopify.Settings, _shopifyToken, removeToken: false);
            // If this reload fails, it sets _error itself without throwing, so the next line still
            // sets "Saved." and both messages end up set.
            await LoadShopifyAsync();
            // The reload can leave _shopify null, hence the ?. before Active.
            _status = _shopify?.Active == true ? "Saved. Shopify is connected." : "Saved.";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    private async Task DisconnectShopifyAsync()
    {
        if (_shopify == null)
        {
            return;
        }

        _busy = true;
        _error = null;
        _status = null;
        try
        {
            // Builds new settings rather than editing the loaded ones, so only ShopDomain is kept
            // and every other field takes the model's default.
            await IntegrationApi.SaveShopifyAsync(
                new ShopifySettingsModel { Enabled = false, ShopDomain = _shopify.Settings.ShopDomain },
                token: null, removeToken: true);
            await LoadShopifyAsync();
            _status = "Shopify is disconnected and the token removed.";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    private async Task TestShopifyAsync()
    {
        _busy = true;
        _error = null;
        _status = null;
        try
        {
            var result = await IntegrationApi.TestShopifyAsync();
            // A null result fails the `== true` check, so it is reported as "The test failed."
            if (result?.Ok == true)
            {
                _status = $"Connected to the store \"{result.Shop}\".";
            }
            else
            {
                _error = result?.Error ?? "The test failed.";
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    private async Task LoadLinearAsync()
    {
        try
        {
            _linear = await IntegrationApi.GetLinearAsync();
            _linearKey = null;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task SaveLinearAsync()
    {
        if (_linear == null)
        {
            return;
        }

        _busy = true;
        _error = null;
        _status = null;
        try
        {
            await IntegrationApi.SaveLinearAsync(_linear.Settings, _linearKey, removeKey: false);
            await LoadLinearAsync();
            _status = _linear?.Active == true ? "Saved. Linear is connected." : "Saved.";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    private async Task DisconnectLinearAsync()
    {
        if (_linear == null)
        {
            return;
        }

        _busy = true;
        _error = null;
        _status = null;
        try
        {
            // Keeps only DefaultTeamId from the current settings, apart from Enabled = false.
            await IntegrationApi.SaveLinearAsync(
                new LinearSettingsModel { Enabled = false, DefaultTeamId = _linear.Settings.DefaultTeamId },
                apiKey: null, removeKey: true);
            await LoadLinearAsync();
            _status = "Linear is disconnected and the key removed. Linked issues stay on their conversations.";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    private async Task TestLinearAsync()
    {
        _busy = true;
        _error = null;
        _status = null;
        try
        {
            var result = await IntegrationApi.TestLinearAsync();
            if (result?.Ok == true)
            {
                // The team list is replaced only on success, so a failed test leaves the previous
                // list in place.
                _linearTeams = result.Teams;
                _status = $"Connected to {result.Organization} as {result.Viewer}; {result.Teams.Count} team(s) available.";
            }
            else
            {
                _error = result?.Error ?? "The test failed.";
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    protected override async Task OnInitializedAsync()
    {
        // The loads run one after another, and each catches its own exception, so one failure does
        // not stop the rest. A later failing load overwrites an earlier _error.
        await LoadAsync();
        await LoadLinearAsync();
        await LoadShopifyAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _info = await Identity.GetSlackAsync();
            _token = null;
            _secret = null;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task SaveAsync()
    {
        if (_info == null)
        {
            return;
        }

        _busy = true;
        _error = null;
        _status = null;
        try
        {
            // Slack passes the typed token and secret together and has no remove flag or
            // disconnect action here.
            await Identity.SaveSlackAsync(_info.Settings, _token, _secret);
            await LoadAsync();
            _status = _info?.Active == true ? "Saved. Slack is connected." : "Saved.";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }

    private async Task TestAsync()
    {
        _busy = true;
        _error = null;
        _status = null;
        try
        {
            var result = await Identity.TestSlackAsync();
            if (result?.Ok == true)
            {
                // For example, Team "Support" with Posted false gives "Connected to Support.";
                // Posted true adds the sentence about the test message.
                _status = $"Connected to {result.Team}." + (result.Posted ? " A test message was posted in the channel." : "");
            }
            else
            {
                _error = result?.Error ?? "The test failed.";
            }
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        _busy = false;
    }
}
