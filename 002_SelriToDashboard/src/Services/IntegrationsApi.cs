using System.Text.Json;
using SelriTo.Dashboard.Models;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// Teams, widget sites, SMS/WhatsApp campaigns, conversation-sidebar apps and the Linear and
/// Shopify connections.
/// </summary>
public sealed class IntegrationsApi(IdentityApi api)
{
    private readonly Dictionary<string, List<DashboardAppInfo>> _apps = new();

    // ---- teams ----

    public Task<List<TeamInfo>> GetTeamsAsync() => api.GetAsync<List<TeamInfo>>("/api/v1/teams");

    /// <summary>Creates (null id) or updates a team.</summary>
    public Task<TeamInfo?> SaveTeamAsync(int? id, string name, string? icon, string? color, string? description, List<string> members)
    {
        var body = new { name, icon, color, description, members };
        return id is int teamId
            ? api.SendAsync<TeamInfo>(HttpMethod.Put, $"/api/v1/teams/{teamId}", body)
            : api.SendAsync<TeamInfo>(HttpMethod.Post, "/api/v1/teams", body);
    }

    public Task DeleteTeamAsync(int id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/teams/{id}");

    // ---- widget sites ----

    public Task<List<SiteName>> GetSiteNamesAsync() => api.GetAsync<List<SiteName>>("/api/v1/sites/names");

    public Task<SiteList> GetSitesAsync() => api.GetAsync<SiteList>("/api/v1/sites");

    /// <summary>Creates (null id) or updates a site; returns the stored site.</summary>
    public Task<SiteInfo?> SaveSiteAsync(int? id, SiteEdit site) => id is int siteId
        ? api.SendAsync<SiteInfo>(HttpMethod.Put, $"/api/v1/sites/{siteId}", site)
        : api.SendAsync<SiteInfo>(HttpMethod.Post, "/api/v1/sites", site);

    public Task DeleteSiteAsync(int id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/sites/{id}");

    // ---- SMS / WhatsApp campaigns ----

    public Task<SmsCampaignList> GetSmsCampaignsAsync() => api.GetAsync<SmsCampaignList>("/api/v1/channel-campaigns");

    public Task<SmsCampaignOptions> GetSmsCampaignOptionsAsync() => api.GetAsync<SmsCampaignOptions>("/api/v1/channel-campaigns/options");

    public Task<SmsCampaignReport> GetSmsCampaignAsync(int id) => api.GetAsync<SmsCampaignReport>($"/api/v1/channel-campaigns/{id}");

    /// <summary>Saves a draft: a null id creates one.</summary>
    public Task<SmsCampaignInfo?> SaveSmsCampaignAsync(int? id, object request) => id is int campaignId && campaignId > 0
        ? api.SendAsync<SmsCampaignInfo>(HttpMethod.Put, $"/api/v1/channel-campaigns/{campaignId}", request)
        : api.SendAsync<SmsCampaignInfo>(HttpMethod.Post, "/api/v1/channel-campaigns", request);

    public Task<SmsCampaignPreview> PreviewSmsCampaignAsync(int id) =>
        api.GetAsync<SmsCampaignPreview>($"/api/v1/channel-campaigns/{id}/preview");

    /// <summary>Confirms the send; the server refuses when the audience no longer has <paramref name="expectedCount"/> recipients.</summary>
    public Task ConfirmSmsCampaignAsync(int id, int expectedCount) =>
        api.SendAsync(HttpMethod.Post, $"/api/v1/channel-campaigns/{id}/confirm", new { recipients = expectedCount });

    public Task CancelSmsCampaignAsync(int id) => api.SendAsync(HttpMethod.Post, $"/api/v1/channel-campaigns/{id}/cancel");

    public Task DeleteSmsCampaignAsync(int id) => api.SendAsync(HttpMethod.Delete, $"/api/v1/channel-campaigns/{id}");

    // ---- dashboard apps ----

    /// <summary>The apps with their sandbox for this console's origin; read once per origin unless <paramref name="refresh"/>.</summary>
    public async Task<List<DashboardAppInfo>> GetDashboardAppsAsync(string origin, bool refresh = false)
    {
        if (!refresh && _apps.TryGetValue(origin, out var cached)) return cached;
        var apps = await api.GetAsync<List<DashboardAppInfo>>("/api/v1/dashboard-apps?origin=" + Uri.EscapeDataString(origin));
        _apps[origin] = apps;
        return apps;
    }

    public async Task CreateDashboardAppAsync(string name, string url)
    {
        await api.SendAsync(HttpMethod.Post, "/api/v1/dashboard-apps", new { name, url });
        _apps.Clear();
    }

    public async Task UpdateDashboardAppAsync(string id, string name, string url)
    {
        await api.SendAsync(HttpMethod.Put, $"/api/v1/dashboard-apps/{Uri.EscapeDataString(id)}", new { name, url });
        _apps.Clear();
    }

    public async Task DeleteDashboardAppAsync(string id)
    {
        await api.SendAsync(HttpMethod.Delete, $"/api/v1/dashboard-apps/{Uri.EscapeDataString(id)}");
        _apps.Clear();
    }

    /// <summary>The conversation's context for the apps, as the JSON text posted into their frames.</summary>
    public Task<string> GetDashboardAppContextAsync(int sessionId) =>
        api.GetTextAsync($"/api/v1/dashboard-apps/context/{sessionId}");

    // ---- Linear ----

    /// <summary>The server sends the settings flat; they are gathered here into the form's shape.</summary>
    public async Task<LinearAdminInfo> GetLinearAsync()
    {
        var s = await api.GetAsync<JsonElement>("/api/v1/integrations/linear/settings");
        return new LinearAdminInfo
        {
            Settings = new LinearSettingsModel { Enabled = Bool(s, "enabled"), DefaultTeamId = Str(s, "defaultTeamId") },
            HasApiKey = Bool(s, "hasApiKey"),
            Available = Bool(s, "licensed"),
            Active = Bool(s, "active"),
        };
    }

    /// <summary>A blank key keeps the stored one; <paramref name="removeKey"/> deletes it.</summary>
    public Task SaveLinearAsync(LinearSettingsModel settings, string? apiKey, bool removeKey) =>
        api.SendAsync(HttpMethod.Put, "/api/v1/integrations/linear/settings", new
        {
            settings.Enabled,
            settings.DefaultTeamId,
            ApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim(),
            ClearApiKey = removeKey,
        });

    public Task<LinearTestResult?> TestLinearAsync() =>
        api.SendAsync<LinearTestResult>(HttpMethod.Post, "/api/v1/integrations/linear/test");

    public Task<LinearStatusInfo> GetLinearStatusAsync() => api.GetAsync<LinearStatusInfo>("/api/v1/integrations/linear/status");

    // ---- Shopify ----

    public Task<ShopifyAdminInfo> GetShopifyAsync() => api.GetAsync<ShopifyAdminInfo>("/api/v1/integrations/shopify/settings");

    /// <summary>A blank token keeps the stored one; <paramref name="removeToken"/> deletes it.</summary>
    public Task SaveShopifyAsync(ShopifySettingsModel settings, string? token, bool removeToken) =>
        api.SendAsync(HttpMethod.Put, "/api/v1/integrations/shopify/settings", new
        {
            settings.Enabled,
            settings.ShopDomain,
            AccessToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim(),
            ClearAccessToken = removeToken,
        });

    public Task<ShopifyTestResult?> TestShopifyAsync() =>
        api.SendAsync<ShopifyTestResult>(HttpMethod.Post, "/api/v1/integrations/shopify/test");

    public Task<ShopifyStatusInfo> GetShopifyStatusAsync() => api.GetAsync<ShopifyStatusInfo>("/api/v1/integrations/shopify/status");

    private static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
