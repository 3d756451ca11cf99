using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SelriTo.Web.Auth.Sso;

/// <summary>
/// How agents sign in with their organisation's identity provider. Read live from the repository
/// (an administrator edits it from the portal), so nothing caches it for long.
///
/// Two protocols, chosen per provider: OpenID Connect (Microsoft, Google, and most others) and
/// SAML 2.0, which old enterprise systems such as ADFS require. Both end the same way — a verified
/// email address matched against the agent accounts — so everything downstream is shared.
/// </summary>
public sealed class SsoSettings
{
    public const string SettingName = "Sso.Config";
    public const string SecretSettingName = "Sso.ClientSecret";
    public const int MaxDomains = 50;
    public const int MaxFieldLength = 500;
    public const string ProtocolOidc = "oidc";
    public const string ProtocolSaml = "saml";
    /// <summary>How many signing certificates are accepted for the identity provider, so one can be rolled over.</summary>
    public const int MaxSamlCertificates = 5;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>Host part only, no scheme: chat.example.com.</summary>
    private static readonly Regex DomainPattern = new(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$",
        RegexOptions.CultureInvariant);

    private static readonly Regex LoginUnsafe = new(@"[^A-Za-z0-9._@-]", RegexOptions.CultureInvariant);

    public bool Enabled { get; set; }

    /// <summary>
    /// Which protocol this provider speaks — <see cref="ProtocolOidc"/> (the default) or
    /// <see cref="ProtocolSaml"/>.
    /// </summary>
    public string Protocol { get; set; } = ProtocolOidc;

    /// <summary>The IdP's entityID, which must match the Issuer on its responses.</summary>
    public string SamlIdpEntityId { get; set; } = "";

    /// <summary>Where the IdP receives the sign-in request.</summary>
    public string SamlIdpSsoUrl { get; set; } = "";

    /// <summary>
    /// The IdP's signing certificate, base64 DER (armour stripped). More than one, so the provider
    /// can be rotated without a break; at most five.
    /// </summary>
    public List<string> SamlIdpCertificates { get; set; } = new();

    /// <summary>The entity ID SelriTo identifies itself by; blank for the URL of its metadata.</summary>
    public string? SamlSpEntityId { get; set; }
    [JsonIgnore]
    public bool IsSaml => Protocol == ProtocolSaml;
    public string DisplayName { get; set; } = "single sign-on";
    public string Authority { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Scopes { get; set; } = "openid profile email";
    public string TokenAuthMethod { get; set; } = "client_secret_basic";

    /// <summary>Whether someone whose email matches no agent account is created as one.</summary>
    public bool JitProvisioning { get; set; }

    /// <summary>The role given to a newly provisioned account; never an administrator role.</summary>
    public string? DefaultRole { get; set; }

    /// <summary>When true, password sign-in is refused while single sign-on is active.</summary>
    public bool RequireSso { get; set; }

    /// <summary>The address the IdP redirects back to; blank means this portal's own address.</summary>
    public string? PublicBaseUrl { get; set; }

    public List<string> AllowedDomains { get; set; } = new();

    public string EmailClaim { get; set; } = "email";
    public string LoginClaim { get; set; } = "preferred_username";
    public string NameClaim { get; set; } = "name";

    /// <summary>
    /// Blank or unreadable JSON gives default settings, which are disabled, rather than an error.
    /// </summary>
    public static SsoSettings Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new SsoSettings();
        }
        try
        {
            // The deserializer can return null for the literal "null".
            return JsonSerializer.Deserialize<SsoSettings>(raw, Json) ?? new SsoSettings();
        }
        catch (JsonException)
        {
            return new SsoSettings();
        }
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// SAML needs no client secret, so hasSecret only matters for OpenID Connect.
    /// </summary>
    public bool IsComplete(bool hasSecret) =>
        IsSaml
            // A signing key alone is not enough: without the IdP's entityID and SSO address there is
            // nowhere to send anyone.
            ? !string.IsNullOrWhiteSpace(SamlIdpEntityId) && !string.IsNullOrWhiteSpace(SamlIdpSsoUrl) && SamlIdpCertificates.Count > 0
            : !string.IsNullOrWhiteSpace(Authority) && !string.IsNullOrWhiteSpace(ClientId) && hasSecret;

    /// <summary>Null when valid.</summary>
    public string? Normalize()
    {
        DisplayName = Clean(DisplayName, 60) ?? "single sign-on";
        // Anything other than "saml", in any case, becomes OpenID Connect.
        Protocol = string.Equals(Protocol?.Trim(), ProtocolSaml, StringComparison.OrdinalIgnoreCase) ? ProtocolSaml : ProtocolOidc;
        SamlIdpEntityId = Clean(SamlIdpEntityId, MaxFieldLength) ?? "";
        SamlIdpSsoUrl = (Clean(SamlIdpSsoUrl, MaxFieldLength) ?? "").TrimEnd();
        SamlSpEntityId = Clean(SamlSpEntityId, MaxFieldLength);
        // The settings form gives one base64-DER certificate per line. Converting here (rather than
        // at sign-in) means a bad paste is refused at save time, not discovered by an agent.
        List<string> certificates = new();
        foreach (string raw in SamlIdpCertificates ?? new())
        {
            if (string.IsNullOrWhiteSpace(raw)) { continue; }
            string? der = SamlCertificates.ToBase64Der(raw);
            if (der is null) { return "A SAML signing certificate could not be read; paste it as PEM or base64."; }
            // Duplicates are dropped before counting, so the same certificate pasted twice uses
            // one slot.
            if (!certificates.Contains(der)) { certificates.Add(der); }
        }
        // Returns before assigning, so a refused save leaves the earlier list in place on this
        // object, while fields before it are already cleaned.
        if (certificates.Count > MaxSamlCertificates) { return $"At most {MaxSamlCertificates} SAML signing certificates."; }
        SamlIdpCertificates = certificates;
        if (SamlIdpSsoUrl.Length > 0 && !IsAcceptableAuthority(SamlIdpSsoUrl))
        {
            return "The SAML sign-on URL must be an https:// URL (http:// is accepted only for localhost, for testing).";
        }
        Authority = (Authority ?? "").Trim().TrimEnd('/');
        ClientId = (ClientId ?? "").Trim();
        // Always includes "openid"; tokens are de-duplicated by exact case, e.g. "email  openid"
        // becomes "email openid".
        Scopes = string.Join(' ', (Scopes + " openid").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal));
        // Any value other than client_secret_post becomes client_secret_basic.
        TokenAuthMethod = string.Equals(TokenAuthMethod?.Trim(), "client_secret_post", StringComparison.OrdinalIgnoreCase) ? "client_secret_post" : "client_secret_basic";
        EmailClaim = Clean(EmailClaim, 100) ?? "email";
        LoginClaim = Clean(LoginClaim, 100) ?? "preferred_username";
        NameClaim = Clean(NameClaim, 100) ?? "name";
        // Capped at MaxDomains (50) characters, the same length as login names, not a domain
        // count.
        DefaultRole = Clean(DefaultRole, MaxDomains);
        PublicBaseUrl = Clean(PublicBaseUrl, MaxFieldLength)?.TrimEnd('/');

        List<string> domains = new();
        foreach (string raw in AllowedDomains ?? new())
        {
            // A leading '@' is accepted so "@example.com" and "example.com" are the same entry.
            string domain = (raw ?? "").Trim().TrimStart('@').ToLowerInvariant();
            if (domain.Length == 0) { continue; }
            // The pattern is lower-case only, so the lowering above must come first.
            if (!DomainPattern.IsMatch(domain)) { return $"'{raw}' is not a domain name."; }
            if (!domains.Contains(domain)) { domains.Add(domain); }
        }
        // Counted after removing duplicates.
        if (domains.Count > MaxDomains) { return $"At most {MaxDomains} allowed domains."; }
        AllowedDomains = domains;

        if (Authority.Length > MaxFieldLength || ClientId.Length > MaxFieldLength || Scopes.Length > MaxFieldLength)
        {
            return "A field is too long.";
        }
        if (Authority.Length > 0 && !IsAcceptableAuthority(Authority))
        {
            return "The authority must be an https:// URL (http:// is accepted only for localhost, for testing).";
        }
        // Unlike the authority, plain http is allowed here for any host.
        if (PublicBaseUrl is not null && (!Uri.TryCreate(PublicBaseUrl, UriKind.Absolute, out Uri? u)
            || u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
        {
            return "The public URL must be an absolute http(s) URL.";
        }
        // NormalizeName returning null is taken to mean the name is an administrator role.
        if (DefaultRole is not null && Permissions.NormalizeName(DefaultRole) is null)
        {
            return "The default role cannot be an administrator role.";
        }
        return null;
    }

    /// <summary>An https URL, or http for localhost (a development IdP). Never arbitrary http to a LAN host.</summary>
    public static bool IsAcceptableAuthority(string authority)
    {
        if (!Uri.TryCreate(authority, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return true;
        }
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
    }

    /// <summary>True when accounts with this email address may sign in. An empty list allows everyone.</summary>
    public bool IsDomainAllowed(string email)
    {
        // With no list configured every domain is allowed, including domains the IdP may send for
        // outside users.
        if (AllowedDomains.Count == 0)
        {
            return true;
        }
        string? domain = DomainOf(email);
        // Compared against the part after the last '@', lower-cased.
        return domain is not null && AllowedDomains.Contains(domain, StringComparer.OrdinalIgnoreCase);
    }

    public static string? DomainOf(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }
        int at = email.LastIndexOf('@');
        // Null for "@x" or "x@", where nothing stands on one side of the '@'.
        return at > 0 && at < email.Length - 1 ? email[(at + 1)..].Trim().ToLowerInvariant() : null;
    }

    /// <summary>A login name for a newly provisioned account, usable by password sign-in too: letters, digits, and . _ - @.</summary>
    public static string? LoginNameFrom(string? claimValue, string email)
    {
        string candidate = !string.IsNullOrWhiteSpace(claimValue) ? claimValue! : email;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }
        // Removes every character outside letters, digits and . _ @ -; e.g. "Jane Doe" becomes
        // "JaneDoe".
        string cleaned = LoginUnsafe.Replace(candidate.Trim(), "");
        // MaxDomains is 50 here, used as the login-name length limit.
        if (cleaned.Length > MaxDomains)
        {
            cleaned = cleaned[..MaxDomains];
        }
        return cleaned.Length == 0 ? null : cleaned;
    }

    private static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        string trimmed = value.Trim();
        // Control characters such as tabs and newlines inside the value are removed, not refused.
        if (trimmed.Any(char.IsControl))
        {
            trimmed = new string(trimmed.Where(c => !char.IsControl(c)).ToArray());
        }
        // Overlong values are cut to max, not refused; e.g. a 70-character display name keeps 60.
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
