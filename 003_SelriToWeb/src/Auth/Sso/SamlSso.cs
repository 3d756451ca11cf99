using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.ServiceModel.Security;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Http;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using Microsoft.AspNetCore.Http;
using C = System.Security.Claims.ClaimTypes;

namespace SelriTo.Web.Auth.Sso;

/// <summary>
/// SAML 2.0 in SP-initiated code: this server is the service provider – it publishes its metadata,
/// builds a signed AuthnRequest, sends the browser to the identity provider, then picks up the
/// signed assertion at the assertion consumer service.
/// </summary>
public static class SamlSso
{
    public const string MetadataPath = "/api/v1/sso/saml/metadata";
    public const string AcsPath = "/api/v1/sso/saml/acs";

    /// <summary>
    /// The trailing slash is trimmed, so a base URL with or without "/" gives the same entity id
    /// and ACS URL. With no configured id, the entity id is the metadata URL itself.
    /// </summary>
    public static string SpEntityId(SsoSettings settings, string baseUrl) =>
        string.IsNullOrWhiteSpace(settings.SamlSpEntityId)
            ? baseUrl.TrimEnd('/') + MetadataPath
            : settings.SamlSpEntityId;

    public static string AcsUrl(string baseUrl) => baseUrl.TrimEnd('/') + AcsPath;

    public static Saml2Configuration Configuration(SsoSettings settings, string baseUrl)
    {
        var config = new Saml2Configuration
        {
            Issuer = SpEntityId(settings, baseUrl),
            AllowedIssuer = settings.SamlIdpEntityId,
            // The chain points at a removable (self-signed) CA, so nothing chains to a trusted
            // root on a fresh machine. Pinning the IdP signing certificates below is what ties
            // the assertions to the IdP, so the chain itself is not validated.
            CertificateValidationMode = X509CertificateValidationMode.None,
            RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck
        };

        if (!string.IsNullOrWhiteSpace(settings.SamlIdpSsoUrl))
            config.SingleSignOnDestination = new Uri(settings.SamlIdpSsoUrl);

        // The audience accepted is exactly the SP entity id. If SamlSpEntityId or the base URL
        // changes, assertions issued for the old id are refused.
        config.AllowedAudienceUris.Add(config.Issuer);

        // Each configured IdP certificate is added as a signature-validation certificate. After
        // rotation, keep both the old and new certificate here until the IdP has switched.
        foreach (var cert in settings.SamlIdpCertificates)
            config.SignatureValidationCertificates.Add(SamlCertificates.Load(cert));

        return config;
    }

    /// <summary>The service-provider metadata document, published at <see cref="MetadataPath"/>.</summary>
    public static string BuildMetadata(SsoSettings settings, string baseUrl)
    {
        var config = Configuration(settings, baseUrl);
        var metadata = new EntityDescriptor(config)
        {
            ValidUntil = 365 // days
        };

        metadata.SPSsoDescriptor = new SPSsoDescriptor
        {
            AuthnRequestsSigned = false,
            WantAssertionsSigned = true,
            NameIDFormats =
            [
                NameIdentifierFormats.Email,
                NameIdentifierFormats.Unspecified
            ],
            AssertionConsumerServices =
            [
                new AssertionConsumerService
                {
                    // Only HTTP-POST is offered at the ACS, which matches ReadResponse reading the
                    // form body.
                    Binding = ProtocolBindings.HttpPost,
                    Location = new Uri(AcsUrl(baseUrl))
                }
            ]
        };

        return new Saml2Metadata(metadata).CreateMetadata().ToXml();
    }

    /// <summary>
    /// An AuthnRequest wrapped in a redirect binding (deflate-compressed, base64-encoded, and
    /// signed when the binding asks for signing). Returns the URL to send the browser to and the
    /// AuthnRequest id, which the AssertionConsumerService echoes back in
    /// <c>InResponseTo</c>. That id is the SP-initiation proof: an assertion that answers no
    /// request of ours is a replay or is not ours at all.
    /// </summary>
    public static (string Url, string RequestId) BuildRedirect(
        SsoSettings settings,
        string baseUrl,
        string relayState)
    {
        var config = Configuration(settings, baseUrl);
        var authnRequest = new Saml2AuthnRequest(config)
        {
            AssertionConsumerServiceUrl = new Uri(AcsUrl(baseUrl)),
            NameIdPolicy = new NameIdPolicy
            {
                AllowCreate = true,
                Format = NameIdentifierFormats.Email.OriginalString
            }
        };

        var binding = new Saml2RedirectBinding
        {
            RelayState = relayState
        };
        binding.Bind(authnRequest);

        // Keep the request id, for example in the session or a cookie, until the ACS call. Without
        // it, the InResponseTo of the answer cannot be matched.
        return (binding.RedirectLocation.OriginalString, authnRequest.IdAsString);
    }

    /// <summary>
    /// Reads and validates the response the browser posted from the identity provider: signature
    /// against the IdP certificates, audience, issuer, timing. On failure the reason is in
    /// <see cref="Result.Error"/> and carries no secret – it ends up in the audit log.
    /// </summary>
    public static Result ReadResponse(SsoSettings settings, string baseUrl, IFormCollection form)
    {
        var request = new ITfoxtec.Identity.Saml2.Http.HttpRequest
        {
            Method = "POST",
            Form = new System.Collections.Specialized.NameValueCollection(),
            Query = new System.Collections.Specialized.NameValueCollection(),
            QueryString = string.Empty
        };

        // StringValues.ToString joins repeated keys with commas. A form that posts SAMLResponse
        // twice therefore yields one combined value, which then fails to parse.
        foreach (var (key, value) in form)
            request.Form.Add(key, value.ToString());

        // A missing or blank SAMLResponse is turned away before the library is called, so this
        // common case gets a short, readable reason instead of a parser exception.
        if (string.IsNullOrEmpty(request.Form["SAMLResponse"]))
            return new Result(null, null, "no SAMLResponse in the POST");

        var config = Configuration(settings, baseUrl);
        var binding = new Saml2PostBinding();
        var response = new Saml2AuthnResponse(config);

        try
        {
            // The status is checked between reading and unbinding. A non-success answer returns
            // the provider's status and message, with the request id for matching, and never
            // reaches Unbind.
            binding.ReadSamlResponse(request, response);

            // An AuthnFailed, a wrong binding, a signature over the wrong element: all of it
            // throws here, and all of it means "no".
            if (response.Status != Saml2StatusCodes.Success)
                return new Result(null, response.InResponseToAsString,
                    $"the identity provider answered {response.Status}" +
                    (string.IsNullOrWhiteSpace(response.StatusMessage) ? "" : ": " + response.StatusMessage));

            binding.Unbind(request, response);
        }
        catch (Exception ex)
        {
            // Only the exception type and message are kept, because this text goes to the audit
            // log. The request id is null here, since the response may not have been read far
            // enough to trust it.
            return new Result(null, null, $"{ex.GetType().Name}: {ex.Message}");
        }

        // The caller must compare InResponseTo with the id returned by BuildRedirect. Nothing in
        // this method checks it.
        return new Result(response.ClaimsIdentity, response.InResponseToAsString, null);
    }

    // Attribute-name candidates for each of the three values, in preference order.
    // The configured claim type wins, then the well-known ones.
    private static readonly string[] EmailNames =
    [
        "email", "mail", "emailaddress", C.Email,
        "urn:oid:0.9.2342.19200300.100.1.3", "http://schemas.xmlsoap.org/claims/EmailAddress"
    ];

    private static readonly string[] NameNames =
    [
        "name", "displayname", "displayName", C.Name,
        "urn:oid:2.16.840.1.113730.3.1.241", "cn", "urn:oid:2.5.4.3",
        "http://schemas.microsoft.com/identity/claims/displayname"
    ];

    private static readonly string[] LoginNames =
    [
        "preferred_username", "uid", "username", "urn:oid:0.9.2342.19200300.100.1.1", C.Upn
    ];

    /// <summary>Picks the three logical values out of the assertion and rebuilds the identity under SSO's claim names.</summary>
    public static ClaimsIdentity Normalize(ClaimsIdentity saml, SsoSettings settings)
    {
        var nameId = saml.FindFirst(C.NameIdentifier)?.Value?.Trim();

        string? Get(string configured, params string[] fallbacks)
        {
            // The configured claim type is tried first, then the fallbacks in order. The
            // comparison ignores case, and blank values are skipped, so an empty "email" attribute
            // falls through to "mail".
            foreach (var type in new[] { configured }.Concat(fallbacks))
            {
                var value = saml.Claims
                    .FirstOrDefault(c => string.Equals(c.Type, type, StringComparison.OrdinalIgnoreCase))
                    ?.Value;
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return null;
        }

        var email = Get(settings.EmailClaim, EmailNames)
                    ?? (nameId is not null && nameId.Contains('@') ? nameId : null);
        var name = Get(settings.NameClaim, NameNames);
        if (name is null)
        {
            var first = Get("givenname", [C.GivenName, "urn:oid:2.5.4.42", "firstName"]);
            var last = Get("surname", [C.Surname, "urn:oid:2.5.4.4", "lastName"]);
            // Blank parts are dropped before joining. "Ada" with no surname gives "Ada", and two
            // blanks give null rather than " ".
            var joined = string.Join(' ', new[] { first, last }.Where(x => !string.IsNullOrWhiteSpace(x)));
            name = joined.Length > 0 ? joined : null;
        }
        var login = Get(settings.LoginClaim, LoginNames);

        var identity = new ClaimsIdentity("saml");
        // Output claims use the configured names, so later code needs only those names. Fallback
        // attributes are not copied across.
        if (email is not null) identity.AddClaim(new Claim(settings.EmailClaim, email));
        if (name is not null) identity.AddClaim(new Claim(settings.NameClaim, name));
        if (login is not null) identity.AddClaim(new Claim(settings.LoginClaim, login));
        if (nameId is not null) identity.AddClaim(new Claim(C.NameIdentifier, nameId));

        return identity;
    }

    /// <summary>
    /// Parses an IdP metadata document (SAML 2.0 ds:KeyDescriptor/use="signing"), with the
    /// library's metadata parser.
    /// </summary>
    public static (IdpMetadata? Metadata, string? Error) ParseIdpMetadata(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return (null, "the metadata is empty");
        // The limit counts characters, not bytes, and is checked before any XML parsing.
        if (xml.Length > 1_000_000)
            return (null, "the metadata is larger than 1 MB");

        try
        {
            var entity = new EntityDescriptor().ReadIdPSsoDescriptor(xml);
            var idp = entity.IdPSsoDescriptor;
            if (idp is null)
                return (null, "the metadata has no IDPSSODescriptor");

            // The redirect binding is preferred because BuildRedirect sends an HTTP-Redirect
            // AuthnRequest. Any other first entry is only a fallback.
            var redirect = idp.SingleSignOnServices
                        .FirstOrDefault(s => s.Binding?.OriginalString == ProtocolBindings.HttpRedirect.OriginalString)
                    ?? idp.SingleSignOnServices.FirstOrDefault();
            if (redirect?.Location is null)
                return (null, "the metadata has no SingleSignOnService");

            // Certificates are stored as base64 of the raw DER bytes. Distinct removes a key
            // listed twice, for example once each for signing and encryption.
            var certs = (idp.SigningCertificates ?? [])
                .Select(c => Convert.ToBase64String(c.RawData)).Distinct().ToList();
            if (certs.Count == 0)
                return (null, "the metadata has no signing certificate");

            return (new IdpMetadata(entity.EntityId, redirect.Location.OriginalString, certs), null);
        }
        catch (Exception ex)
        {
            return (null, "the metadata could not be read: " + ex.Message);
        }
    }

    /// <summary>The outcome of reading a SAML response.</summary>
    public sealed record Result(ClaimsIdentity? Identity, string? InResponseTo, string? Error);

    public sealed record IdpMetadata(string EntityId, string SsoUrl, IReadOnlyList<string> Certificates);
}
