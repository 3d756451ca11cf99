using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SelriTo.Dashboard.Models;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;

namespace SelriTo.Dashboard.Services;

/// <summary>
/// Custom auth state provider: holds the JWT in localStorage, adds it as a Bearer header, and restores
/// the user from storage on load.
/// </summary>
public class JwtAuthStateProvider : AuthenticationStateProvider
{
    private readonly HttpClient _http;
    private readonly IJSRuntime _js;

    private string? _token;
    private LoginResponse? _user;
    private bool _loadedFromStorage;

    private const string TokenStorageKey = "selrito.dashboard.token";
    private const string UserStorageKey = "selrito.dashboard.user";

    public JwtAuthStateProvider(HttpClient http, IJSRuntime js)
    {
        _http = http;
        _js = js;
    }

    public string? Token => _token;
    public LoginResponse? CurrentUser => _user;

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        await EnsureLoadedFromStorageAsync();

        if (_token is null || _user is null)
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

        return BuildAuthenticationState();
    }

    public async Task<LoginResult> LoginAsync(string username, string password, string? totpCode = null)
    {
        var response = await _http.PostAsJsonAsync("/api/v1/auth/login",
            new LoginRequest
            {
                Username = username,
                Password = password,
                TotpCode = string.IsNullOrWhiteSpace(totpCode) ? null : totpCode.Trim()
            });

        if (!response.IsSuccessStatusCode)
        {
            var message = await TryReadErrorMessageAsync(response);
            // A 503 counts as a licence problem only when the server's message names the licence
            // file or licensing, so other outages are not reported as licence faults.
            var licenseIssue = response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable &&
                               (message?.Contains("selrito.lic", StringComparison.OrdinalIgnoreCase) == true ||
                                message?.Contains("license", StringComparison.OrdinalIgnoreCase) == true);

            return new LoginResult
            {
                IsSuccess = false,
                StatusCode = (int)response.StatusCode,
                ErrorMessage = message,
                IsLicenseIssue = licenseIssue
            };
        }

        // A success status alone is not a session: the body decides between a second-factor
        // prompt, a missing token and a real sign-in.
        var body = await response.Content.ReadFromJsonAsync<LoginResponse>(
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // The credentials matched but a second factor is needed - not a failure and not a session
        // (the request carried no code, or a wrong one).
        if (body?.TwoFactorRequired == true)
            return new LoginResult { IsSuccess = false, TwoFactorRequired = true, StatusCode = (int)response.StatusCode };

        // An empty or whitespace token is refused here, so StoreSessionAsync never stores or sends
        // a blank Bearer header.
        if (body is null || string.IsNullOrWhiteSpace(body.Token))
        {
            return new LoginResult
            {
                IsSuccess = false,
                StatusCode = (int)response.StatusCode,
                ErrorMessage = "The server accepted the sign-in but returned no session token."
            };
        }

        await StoreSessionAsync(body);
        return new LoginResult { IsSuccess = true };
    }

    /// <summary>
    /// Stores a session (token + user) and notifies the app it is signed in - the common tail of the
    /// password path and the SSO exchange.
    /// </summary>
    private async Task StoreSessionAsync(LoginResponse body)
    {
        _user = body;
        _token = body.Token;

        // The header is set before the storage writes so calls made right after sign-in are
        // authenticated even when localStorage is unavailable.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", _token);

        await TryWriteStorageAsync(TokenStorageKey, _token);
        await TryWriteStorageAsync(UserStorageKey, JsonSerializer.Serialize(_user));

        // Notify last, once token, user and header are all in place; GetAuthenticationStateAsync
        // then returns the signed-in principal without reading storage.
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    // ---- SSO ------------------------------------------------------------------------------------

    /// <summary>
    /// What SSO the server offers (null when it cannot be reached, so the Sign-in page can hide the
    /// button rather than offer something that will fail).
    /// </summary>
    public async Task<SsoPublicInfo?> GetSsoInfoAsync()
    {
        try
        {
            var response = await _http.GetAsync("/api/v1/sso/public");
            // Any failure, whether a status or an exception, collapses to null so the page treats
            // SSO as unavailable.
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<SsoPublicInfo>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>Exchanges the one-time SSO code for a normal dashboard session.</summary>
    public async Task<LoginResult> CompleteSsoAsync(string code)
    {
        // The code is sent as a JSON object with a single "code" property.
        var response = await _http.PostAsJsonAsync("/api/v1/sso/exchange", new { code });

        if (!response.IsSuccessStatusCode)
        {
            return new LoginResult
            {
                IsSuccess = false,
                StatusCode = (int)response.StatusCode,
                ErrorMessage = await TryReadErrorMessageAsync(response)
            };
        }

        var body = await response.Content.ReadFromJsonAsync<LoginResponse>(
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (body is null || string.IsNullOrWhiteSpace(body.Token))
            return new LoginResult { IsSuccess = false, ErrorMessage = "The server returned no session token." };

        await StoreSessionAsync(body);
        return new LoginResult { IsSuccess = true };
    }

    /// <summary>
    /// Changes the signed-in user's password and - because the server returns a fresh token with the
    /// flag cleared - refreshes the session in place so the forced-change gate lifts immediately.
    /// Returns null on success, or the server's error message.
    /// </summary>
    public async Task<string?> ChangePasswordAsync(string currentPassword, string newPassword)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync("/api/v1/auth/change-password",
                new { currentPassword, newPassword });
        }
        catch (HttpRequestException)
        {
            // Only transport failures are caught here; a response with an error status is handled
            // below with the server's message.
            return "The server could not be reached. Try again.";
        }

        if (!response.IsSuccessStatusCode)
            return await TryReadErrorMessageAsync(response) ?? "The password could not be changed.";

        var body = await response.Content.ReadFromJsonAsync<LoginResponse>(
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        if (body is null || string.IsNullOrWhiteSpace(body.Token))
            return "The server changed the password but returned no session; sign in again with the new password.";

        await StoreSessionAsync(body);
        return null;
    }

    /// <summary>
    /// Flips the in-memory password-change flag and re-notifies, so the user is sent to change the
    /// password. No-op when the flag is already set, so it cannot loop.
    /// </summary>
    public void MarkPasswordChangeRequired()
    {
        // The early return keeps the notification from firing again and re-triggering the redirect
        // that called this.
        if (_user is null || _user.UsingSeedPassword) return;

        _user.UsingSeedPassword = true;
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    /// <summary>
    /// Flips the in-memory 2FA-enrolment flag and re-notifies, so the user is sent to set up 2FA.
    /// No-op when the flag is already set, so it cannot loop.
    /// </summary>
    public void MarkTwoFactorEnrolmentRequired()
    {
        if (_user is null || _user.TwoFactorEnrolmentRequired) return;

        _user.TwoFactorEnrolmentRequired = true;
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    /// <summary>
    /// Clears the enrolment flag and re-persists the session, called once the user has turned 2FA on,
    /// so the stored session no longer demands enrolment.
    /// </summary>
    public async Task MarkTwoFactorEnrolledAsync()
    {
        if (_user is null) return;

        _user.TwoFactorEnrolmentRequired = false;
        // The flag is written to storage as well as memory, so a reload does not bring the
        // enrolment demand back.
        await TryWriteStorageAsync(UserStorageKey, JsonSerializer.Serialize(_user));
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public Task LogoutAsync() => ClearSessionAsync(notify: true);

    /// <summary>
    /// Fire-and-forget: storage removal and the notification finish after this returns, and any
    /// exception in them is not observed.
    /// </summary>
    public void Logout() => _ = LogoutAsync();

    private async Task ClearSessionAsync(bool notify)
    {
        _token = null;
        _user = null;
        _http.DefaultRequestHeaders.Authorization = null;

        await TryRemoveStorageAsync(TokenStorageKey);
        await TryRemoveStorageAsync(UserStorageKey);

        if (notify)
            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    // --- Storage / restore -------------------------------------------------

    /// <summary>
    /// Reads a key from localStorage. When it is missing, the value is migrated from its legacy
    /// "zchat.*" twin, so a browser signed in under the old keys stays signed in.
    /// </summary>
    private async Task<string?> TryReadStorageAsync(string key)
    {
        try
        {
            var value = await _js.InvokeAsync<string?>("localStorage.getItem", key);
            if (value is null)
            {
                // Migration runs only when the new key is absent, so an existing "selrito.*" value
                // always wins over its legacy twin.
                var legacy = LegacyStorageKey(key);
                if (legacy is not null)
                {
                    value = await _js.InvokeAsync<string?>("localStorage.getItem", legacy);
                    if (value is not null)
                    {
                        // The value is copied to the new key before the legacy one is removed, so
                        // a failure between the two leaves the value readable under one of them.
                        await _js.InvokeVoidAsync("localStorage.setItem", key, value);
                        await _js.InvokeVoidAsync("localStorage.removeItem", legacy);
                    }
                }
            }
            return value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Example: "selrito.dashboard.token" maps to "zchat.dashboard.token"; a key without the "selrito."
    /// prefix has no twin and gives null.
    /// </summary>
    internal static string? LegacyStorageKey(string key) =>
        key.StartsWith("selrito.", StringComparison.Ordinal) ? "zchat." + key["selrito.".Length..] : null;

    private async Task TryWriteStorageAsync(string key, string value)
    {
        try { await _js.InvokeVoidAsync("localStorage.setItem", key, value); }
        catch { /* storage unavailable; keep the session only for this run */ }
    }

    // Removes the current key and its legacy twin: after a sign-out both are gone, or the in-place
    // migration above would "restore" a session the server already revoked.
    private async Task TryRemoveStorageAsync(string key)
    {
        try
        {
            await _js.InvokeVoidAsync("localStorage.removeItem", key);
            var legacy = LegacyStorageKey(key);
            if (legacy is not null)
                await _js.InvokeVoidAsync("localStorage.removeItem", legacy);
        }
        catch { /* ignore */ }
    }

    private async Task EnsureLoadedFromStorageAsync()
    {
        // Restore runs at most once per provider. A token set by sign-in also skips it, so storage
        // never overwrites a live session.
        if (_loadedFromStorage || _token is not null)
            return;

        // The flag is set before the first await so concurrent callers during restore do not start
        // a second restore.
        _loadedFromStorage = true;

        try
        {
            var token = await TryReadStorageAsync(TokenStorageKey);
            var userJson = await TryReadStorageAsync(UserStorageKey);

            // Token and user are restored together or not at all; one without the other is treated
            // as signed out.
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(userJson))
                return;

            // localStorage survives browser restarts, so the stored token may already have expired.
            // Discard an expired one, and trust the rest only after the server confirms it.
            if (!IsUsableJwt(token))
            {
                await ClearSessionAsync(notify: false);
                return;
            }

            var user = JsonSerializer.Deserialize<LoginResponse>(userJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (user is null)
            {
                await ClearSessionAsync(notify: false);
                return;
            }

            _token = token;
            _user = user;

            // The header must be set before ValidateRestoredSessionAsync, since the /me call
            // authenticates with it.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);

            var verdict = await ValidateRestoredSessionAsync();
            // Only an explicit false clears the session. True keeps it, and null keeps it as well.
            if (verdict == false)
                await ClearSessionAsync(notify: false);
            // null = the server could not be reached: keep the session rather than signing the user
            // out because the network is down.
        }
        catch
        {
            await ClearSessionAsync(notify: false);
        }
    }

    /// <summary>
    /// Asks the server whether the token still authenticates AND refreshes the cached permissions, so
    /// an admin's grant change takes effect without a sign-out. Returns true (still valid), false (the
    /// server rejected it) or null (could not be reached).
    /// </summary>
    private async Task<bool?> ValidateRestoredSessionAsync()
    {
        try
        {
            var response = await _http.GetAsync("/api/v1/auth/me");
            // Any non-success status, not just 401, counts as a rejection and leads to sign-out.
            if (!response.IsSuccessStatusCode)
                return false;

            var me = await response.Content.ReadFromJsonAsync<AuthMeResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (me is null || _user is null)
                return false;

            // Permissions and the two gate flags are refreshed in memory only; storage keeps the
            // older values until the next StoreSessionAsync or MarkTwoFactorEnrolledAsync.
            _user.Permissions = me.Permissions ?? Array.Empty<string>();
            _user.UsingSeedPassword = me.PasswordChangeRequired;
            _user.TwoFactorEnrolmentRequired = me.TwoFactorEnrolmentRequired;
            // A token that authenticates but belongs to another user, or whose admin status
            // changed, is treated as invalid, so the stored user record cannot drift from the
            // token.
            return string.Equals(me.UserId, _user.UserId, StringComparison.OrdinalIgnoreCase) &&
                   me.IsAdmin == _user.IsAdmin;
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException means "unreachable"; any other exception, such as
            // unreadable JSON, counts as a rejection.
            return null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes the JWT's "exp" claim locally. Only an expiry check - the server still authenticates
    /// every call.
    /// </summary>
    private static bool IsUsableJwt(string token)
    {
        try
        {
            var parts = token.Split('.');
            // A JWT has exactly three dot-separated parts: header, payload and signature. Only the
            // payload is decoded, and the signature is never checked here.
            if (parts.Length != 3) return false;

            using var doc = System.Text.Json.JsonDocument.Parse(
                System.Text.Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));

            if (!doc.RootElement.TryGetProperty("exp", out var exp)) return false;
            // A non-integer "exp", such as a fractional or string value, is treated as unusable.
            if (!exp.TryGetInt64(out var expSeconds)) return false;

            // A one-minute margin rejects tokens about to expire. For example, exp = now + 30 s
            // counts as expired, so the session is not restored only to fail on the next call.
            return DateTimeOffset.FromUnixTimeSeconds(expSeconds) >
                   DateTimeOffset.UtcNow.AddMinutes(1);
        }
        catch
        {
            return false;
        }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding. A remainder of 2 needs "==" and 3 needs "="; a remainder of 1
        // is left as is, and FromBase64String throws, which IsUsableJwt turns into false.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }

    // --- Build ClaimsPrincipal ----------------------------------------------

    private AuthenticationState BuildAuthenticationState()
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, _user!.DisplayName),
            new(ClaimTypes.NameIdentifier, _user.UserId)
        };

        // Admins carry the Admin role under both the standard and the short role claim type.
        if (_user.IsAdmin)
        {
            claims.Add(new Claim(ClaimTypes.Role, "Admin"));
            claims.Add(new Claim("role", "Admin"));
        }

        // The fine-grained permission list.
        foreach (var permission in _user.Permissions ?? Array.Empty<string>())
        {
            claims.Add(new Claim("perm", permission));
        }

        // Passing the "jwt" authentication type makes the identity authenticated; a ClaimsIdentity
        // without one reports IsAuthenticated as false.
        var identity = new ClaimsIdentity(claims, "jwt",
            nameType: ClaimTypes.Name, roleType: ClaimTypes.Role);

        return new AuthenticationState(new ClaimsPrincipal(identity));
    }

    // --- Error message extraction -------------------------------------------

    private static async Task<string?> TryReadErrorMessageAsync(HttpResponseMessage response)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync();
            var error = await JsonSerializer.DeserializeAsync<ErrorResponse>(stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A JSON body without a non-blank "error" field also falls through to the status
            // mapping below.
            if (!string.IsNullOrWhiteSpace(error?.Error ?? error?.Message))
                return error!.Error ?? error.Message;
        }
        catch
        {
            // Not every response body is JSON (e.g. a 500 with a plain-text or empty body). There's
            // nothing structured to read, so fall through and map the status code below.
        }

        // These fallbacks are sign-in wording, yet the helper also serves SSO exchange and
        // password change, where the other-status case reads "Unable to sign in right now."
        return response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Invalid username or password.",
            System.Net.HttpStatusCode.TooManyRequests =>
                "Too many failed attempts. Please wait a few minutes and try again.",
            System.Net.HttpStatusCode.ServiceUnavailable =>
                "selrito.lic is missing or invalid. Place it in the Web root folder and restart the server.",
            _ => "Unable to sign in right now."
        };
    }

    private sealed class ErrorResponse
    {
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    public sealed class SsoPublicInfo
    {
        public bool Enabled { get; set; }
        public string? DisplayName { get; set; }
        public bool RequireSso { get; set; }
        public string? StartUrl { get; set; }
    }

    private sealed class AuthMeResponse
    {
        public string UserId { get; set; } = "";
        public string? DisplayName { get; set; }
        public bool IsAdmin { get; set; }
        public string[]? Permissions { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("passwordIsPreset")] public bool PasswordChangeRequired { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("mustEnrol")] public bool TwoFactorEnrolmentRequired { get; set; }
    }
}
