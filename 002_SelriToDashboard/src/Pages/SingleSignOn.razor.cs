/*
 * Builds an admin page for single sign-on by hand-writing its render tree and binding most form
 * controls straight onto the settings object inside the loaded SsoAdminInfo. OnInitializedAsync
 * calls LoadAsync, which fills _info and copies the allowed domains, default role and certificate
 * list into plain strings that their text boxes edit. SaveAsync turns those strings back into
 * lists on the settings before sending them with any typed secret, then reloads. Each action
 * handler returns early until _info is loaded, raises _busy to disable its buttons, clears _error
 * and stores any exception message there. The protocol select decides whether SAML or OpenID
 * Connect fields render, and both write into the same settings object.
 */
using SelriTo.Dashboard.Models;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages
{
    /// <summary>
    /// Configures single sign-on: the provider's settings, the test that reads its discovery document,
    /// who it lets in and whether agents may sign in any other way. The settings are kept when it is
    /// switched off and every agent falls back to a password - nothing here locks anyone out.
    /// </summary>
    [Authorize]
    [Authorize(Roles = "Admin")]
    [Route("/sso")]
    public class SingleSignOn : ComponentBase
    {
        /// <summary>
        /// Used only to fetch the role names for the default-role select; every single sign-on call
        /// goes through Identity.
        /// </summary>
        [Inject]
        private ApiClient Api { get; set; } = default!;

        [Inject]
        private IdentityApi Identity { get; set; } = default!;

        /// <summary>
        /// Null until the first load succeeds; rendering stops at the alerts while it is null, and
        /// each action handler does nothing.
        /// </summary>
        private SsoAdminInfo? _info;
        /// <summary>
        /// Role names for the default-role select; left empty when they cannot be fetched, so only
        /// the no-custom-role option is offered.
        /// </summary>
        private List<string> _roles = new();

        // the allowed domains and the client secret are edited apart from the rest of the settings so
        // that an empty box never wipes the stored secret
        private string _domains = "";
        /// <summary>
        /// An empty string stands for no custom role and selects the first option; SaveAsync turns
        /// it back into null.
        /// </summary>
        private string _defaultRole = "";
        /// <summary>
        /// Result of the last discovery check; neither saving nor reloading clears it, so it stays
        /// shown until the next check replaces it.
        /// </summary>
        private SsoTestResult? _test;

        /// <summary>
        /// Holds the metadata URL or pasted XML; it is only read by ImportSamlAsync and is never
        /// saved itself.
        /// </summary>
        private string _samlImport = "";
        /// <summary>
        /// Certificates as one text block, joined with blank lines on load and import, and split
        /// back into a list by SplitCertificates on save.
        /// </summary>
        private string _samlCerts = "";
        /// <summary>
        /// A new client secret typed by the admin; null after every load, so the stored secret is
        /// only replaced when something is typed.
        /// </summary>
        private string? _secret;
        private string? _error;
        private string? _status;
        private bool _busy;

        /// <summary>
        /// Sequence numbers here are fixed literals so Blazor can diff frames between renders; each
        /// helper below gets its own region, so its numbers start again at zero without clashing
        /// with these.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Single sign-on - SelriTo Admin")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "page-header");
            builder.OpenElement(5, "h1");
            builder.AddAttribute(6, "class", "h3");
            builder.AddContent(7, "Single sign-on ");
            builder.OpenComponent<PlanBadge>(8);
            builder.AddAttribute(9, "Feature", "sso");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(10, "<p class=\"text-muted\" style=\"max-width: 70ch;\">\n"
                + "    Let agents sign in through your identity provider, over OpenID Connect (Microsoft Entra ID, Okta, Google Workspace,\n"
                + "    Keycloak, Auth0...) or SAML 2.0 (ADFS, Okta, Entra ID, OneLogin, Shibboleth...). Accounts are matched by email\n"
                + "    address. Administrators can always sign in with their password, so a provider outage never locks you out.\n"
                + "</p>\n");

            builder.OpenComponent<PlanLockedPanel>(11);
            builder.AddAttribute(12, "Feature", "sso");
            builder.AddAttribute(13, "Detail", "The settings below are kept, the sign-in button is hidden and every agent signs in with a password.");
            builder.CloseComponent();

            if (_error != null)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "alert alert-danger");
                builder.AddAttribute(16, "role", "alert");
                builder.AddContent(17, _error);
                builder.CloseElement();
            }
            if (_status != null)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "alert alert-success");
                builder.AddAttribute(20, "role", "status");
                builder.AddContent(21, _status);
                builder.CloseElement();
            }

            // Before the first load completes only the alerts render; a failed load shows its
            // error without the loading text.
            if (_info == null)
            {
                if (_error == null)
                {
                    builder.AddMarkupContent(22, "<p class=\"text-muted\">Loading...</p>");
                }
                return;
            }

            // Local copies keep the helper calls reading one SsoAdminInfo for the whole render.
            SsoAdminInfo info = _info;
            SsoSettingsModel s = info.Settings;

            builder.OpenRegion(23);
            BuildProviderCard(builder, info, s);
            builder.CloseRegion();

            builder.OpenRegion(24);
            BuildClaimsCard(builder, s);
            builder.CloseRegion();

            builder.OpenRegion(25);
            BuildEnforcementCard(builder, s);
            builder.CloseRegion();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "d-flex gap-2 mb-5");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(30, "id", "sso-save");
            // Binding to the component as receiver makes Blazor re-render after the handler, which
            // is how Saving... and the results appear.
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddAttribute(32, "disabled", _busy);
            builder.AddContent(33, _busy ? "Saving..." : "Save");
            builder.CloseElement();
            // The remove button appears only while the server reports a stored secret, whichever
            // protocol is selected.
            if (info.HasClientSecret)
            {
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "class", "btn btn-outline-danger btn-sm");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSecretAsync));
                builder.AddAttribute(37, "disabled", _busy);
                builder.AddContent(38, "Remove stored secret");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private void BuildProviderCard(RenderTreeBuilder b, SsoAdminInfo info, SsoSettingsModel s)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "card mb-4");
            b.AddAttribute(2, "style", "max-width: 860px;");

            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "card-header d-flex justify-content-between align-items-center");
            b.AddMarkupContent(5, "<h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Identity provider</h2>\n");
            b.OpenElement(6, "span");
            // The badge reads Active from the server's copy, not the Enabled checkbox, so it
            // changes only after a save reloads _info.
            b.AddAttribute(7, "class", "badge " + (info.Active ? "bg-success" : "bg-secondary"));
            b.AddAttribute(8, "id", "sso-state");
            b.AddContent(9, info.Active ? "Active" : "Not active");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "card-body");

            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "mb-3");
            Label(b, 14, "sso-protocol", "Protocol");
            b.OpenElement(15, "select");
            b.AddAttribute(16, "id", "sso-protocol");
            b.AddAttribute(17, "class", "form-select form-select-sm");
            b.AddAttribute(18, "style", "max-width: 320px;");
            b.AddAttribute(19, "value", s.Protocol);
            // Changing the protocol writes straight to the settings and the next render swaps the
            // field set; values typed for the other protocol stay on the object.
            b.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, v => s.Protocol = v, s.Protocol));
            // Marks the value attribute as updated by this change event, as @bind would, so the
            // diff keeps the DOM and the model in step.
            b.SetUpdatesAttributeName("value");
            b.OpenElement(21, "option");
            b.AddAttribute(22, "value", "oidc");
            b.AddContent(23, "OpenID Connect");
            b.CloseElement();
            b.OpenElement(24, "option");
            b.AddAttribute(25, "value", "saml");
            b.AddContent(26, "SAML 2.0");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Any protocol other than "saml", including null or empty, shows the OpenID Connect
            // fields.
            if (s.Protocol == "saml")
            {
                b.OpenRegion(27);
                BuildSamlFields(b, info, s);
                b.CloseRegion();
            }
            else
            {
                b.OpenRegion(28);
                BuildOidcFields(b, info, s);
                b.CloseRegion();
            }

            b.CloseElement();
            b.CloseElement();
        }

        private void BuildSamlFields(RenderTreeBuilder b, SsoAdminInfo info, SsoSettingsModel s)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "row g-3");
            b.AddAttribute(2, "data-section", "saml");

            // Both URLs come from the server and are shown read-only for copying into the identity
            // provider's setup.
            ReadOnlyField(b, 3, "col-md-6", "saml-metadata-url", "Service provider metadata (give this to the IdP)", info.SamlMetadataUrl);
            ReadOnlyField(b, 4, "col-md-6", "saml-acs", "Assertion consumer service (HTTP-POST)", info.SamlAcsUrl);

            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "col-12");
            Label(b, 7, "saml-import", "Import the identity provider's metadata: its URL, or the XML pasted here");
            b.OpenElement(8, "textarea");
            b.AddAttribute(9, "id", "saml-import");
            b.AddAttribute(10, "class", "form-control form-control-sm font-monospace");
            b.AddAttribute(11, "rows", "3");
            b.AddAttribute(12, "placeholder", "https://idp.example.com/metadata  or  <EntityDescriptor ...>");
            b.AddAttribute(13, "value", _samlImport);
            // The ?? "" keeps _samlImport non-null, so the Trim in ImportSamlAsync cannot fail on
            // a cleared box.
            b.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, v => _samlImport = v ?? "", _samlImport));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(15, "button");
            b.AddAttribute(16, "class", "btn btn-sm btn-outline-secondary mt-1");
            b.AddAttribute(17, "id", "saml-import-button");
            b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportSamlAsync));
            // The import button stays disabled while the box is empty or whitespace only, as well
            // as during any action.
            b.AddAttribute(19, "disabled", _busy || string.IsNullOrWhiteSpace(_samlImport));
            b.AddContent(20, "Import metadata");
            b.CloseElement();
            b.CloseElement();

            TextField(b, 21, "col-md-6", "saml-idp-entity", "Identity provider entity ID", s.SamlIdpEntityId, v => s.SamlIdpEntityId = v);
            TextField(b, 22, "col-md-6", "saml-idp-sso", "Identity provider sign-on URL (HTTP-Redirect)", s.SamlIdpSsoUrl, v => s.SamlIdpSsoUrl = v);

            b.OpenElement(23, "div");
            b.AddAttribute(24, "class", "col-12");
            Label(b, 25, "saml-certs", "Signing certificate(s), PEM or base64 - responses must be signed with one of these");
            b.OpenElement(26, "textarea");
            b.AddAttribute(27, "id", "saml-certs");
            b.AddAttribute(28, "class", "form-control form-control-sm font-monospace");
            b.AddAttribute(29, "rows", "4");
            b.AddAttribute(30, "style", "font-size: .72rem;");
            b.AddAttribute(31, "value", _samlCerts);
            // Edits only the string copy; nothing reaches SamlIdpCertificates until SaveAsync
            // splits it.
            b.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, v => _samlCerts = v ?? "", _samlCerts));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            // The button text and public URL fields also appear in the OpenID Connect set, with
            // other ids but bound to the same properties, so their values carry over when the
            // protocol is switched.
            TextField(b, 33, "col-md-6", "sso-display-name-saml", "Button text: \"Sign in with ...\"", s.DisplayName, v => s.DisplayName = v, maxLength: "60");
            TextField(b, 34, "col-md-6", "sso-public-url-saml", "Public server URL (optional, behind a proxy)", s.PublicBaseUrl, v => s.PublicBaseUrl = v, placeholder: "https://chat.example.com");

            b.CloseElement();
        }

        private void BuildOidcFields(RenderTreeBuilder b, SsoAdminInfo info, SsoSettingsModel s)
        {
            ReadOnlyField(b, 0, "mb-3", "sso-redirect", "Redirect URI to register with the provider", info.RedirectUri);

            b.OpenElement(1, "div");
            b.AddAttribute(2, "class", "row g-3");

            // The placeholder is a plain string, not an interpolated one, so {tenant} shows
            // literally.
            TextField(b, 3, "col-md-8", "sso-authority", "Authority (issuer URL)", s.Authority, v => s.Authority = v, placeholder: "https://login.microsoftonline.com/{tenant}/v2.0");

            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "col-md-4 d-flex align-items-end");
            b.OpenElement(6, "button");
            b.AddAttribute(7, "class", "btn btn-sm btn-outline-secondary");
            // TestAsync reads Authority from the bound settings, so it checks the URL as typed,
            // before any save.
            b.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
            b.AddAttribute(9, "disabled", _busy);
            b.AddContent(10, "Check discovery");
            b.CloseElement();
            b.CloseElement();

            // Shows either the found issuer with its key count or the returned error, depending on
            // Ok.
            if (_test != null)
            {
                b.OpenElement(11, "div");
                b.AddAttribute(12, "class", "col-12");
                if (_test.Ok)
                {
                    b.OpenElement(13, "div");
                    b.AddAttribute(14, "class", "alert alert-success py-2 mb-0");
                    b.AddAttribute(15, "style", "font-size: .85rem;");
                    b.AddContent(16, "Found issuer ");
                    b.OpenElement(17, "code");
                    b.AddContent(18, _test.Issuer);
                    b.CloseElement();
                    b.AddContent(19, " with ");
                    b.AddContent(20, _test.SigningKeys);
                    b.AddContent(21, " signing key(s).");
                    b.CloseElement();
                }
                else
                {
                    b.OpenElement(22, "div");
                    b.AddAttribute(23, "class", "alert alert-warning py-2 mb-0");
                    b.AddAttribute(24, "style", "font-size: .85rem;");
                    b.AddContent(25, _test.Error);
                    b.CloseElement();
                }
                b.CloseElement();
            }

            TextField(b, 26, "col-md-6", "sso-client-id", "Client ID", s.ClientId, v => s.ClientId = v);

            b.OpenElement(27, "div");
            b.AddAttribute(28, "class", "col-md-6");
            Label(b, 29, "sso-client-secret", "Client secret");
            b.OpenElement(30, "input");
            b.AddAttribute(31, "id", "sso-client-secret");
            b.AddAttribute(32, "type", "password");
            b.AddAttribute(33, "class", "form-control form-control-sm");
            b.AddAttribute(34, "autocomplete", "new-password");
            // The box always starts empty, so the placeholder is the only sign of whether a secret
            // is already stored.
            b.AddAttribute(35, "placeholder", info.HasClientSecret ? "Stored - leave blank to keep" : "Not set");
            b.AddAttribute(36, "value", _secret);
            // Writes to _secret rather than the settings, which is what lets a blank box leave the
            // stored secret alone.
            b.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, v => _secret = v, _secret));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            TextField(b, 38, "col-md-6", "sso-scopes", "Scopes", s.Scopes, v => s.Scopes = v);

            b.OpenElement(39, "div");
            b.AddAttribute(40, "class", "col-md-6");
            Label(b, 41, "sso-auth-method", "Client authentication");
            b.OpenElement(42, "select");
            b.AddAttribute(43, "id", "sso-auth-method");
            b.AddAttribute(44, "class", "form-select form-select-sm");
            // Only these two client authentication methods can be chosen here.
            b.AddAttribute(45, "value", s.TokenAuthMethod);
            b.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, v => s.TokenAuthMethod = v, s.TokenAuthMethod));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(47, "option");
            b.AddAttribute(48, "value", "client_secret_basic");
            b.AddContent(49, "client_secret_basic (HTTP Basic)");
            b.CloseElement();
            b.OpenElement(50, "option");
            b.AddAttribute(51, "value", "client_secret_post");
            b.AddContent(52, "client_secret_post (form field)");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            TextField(b, 53, "col-md-6", "sso-display-name", "Button text: \"Sign in with ...\"", s.DisplayName, v => s.DisplayName = v, maxLength: "60");
            TextField(b, 54, "col-md-6", "sso-public-url", "Public server URL (optional, behind a proxy)", s.PublicBaseUrl, v => s.PublicBaseUrl = v, placeholder: "https://chat.example.com");

            b.CloseElement();
        }

        private void BuildClaimsCard(RenderTreeBuilder b, SsoSettingsModel s)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "card mb-4");
            b.AddAttribute(2, "style", "max-width: 860px;");
            b.AddMarkupContent(3, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Claims and accounts</h2></div>\n");
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "card-body");
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "row g-3");

            TextField(b, 8, "col-md-4", "sso-email-claim", "Email claim", s.EmailClaim, v => s.EmailClaim = v);
            TextField(b, 9, "col-md-4", "sso-login-claim", "Login name claim", s.LoginClaim, v => s.LoginClaim = v);
            TextField(b, 10, "col-md-4", "sso-name-claim", "Display name claim", s.NameClaim, v => s.NameClaim = v);

            b.OpenElement(11, "div");
            b.AddAttribute(12, "class", "col-12");
            Label(b, 13, "sso-domains", "Allowed email domains (one per line; empty allows any)");
            b.OpenElement(14, "textarea");
            b.AddAttribute(15, "id", "sso-domains");
            b.AddAttribute(16, "class", "form-control form-control-sm");
            b.AddAttribute(17, "rows", "3");
            b.AddAttribute(18, "placeholder", "example.com");
            // Edits the newline-joined string; SaveAsync splits it on newlines, commas and spaces,
            // so any of those separators work.
            b.AddAttribute(19, "value", _domains);
            b.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, v => _domains = v ?? "", _domains));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "col-md-6");
            b.OpenElement(23, "div");
            b.AddAttribute(24, "class", "form-check");
            b.OpenElement(25, "input");
            b.AddAttribute(26, "id", "sso-jit");
            b.AddAttribute(27, "class", "form-check-input");
            b.AddAttribute(28, "type", "checkbox");
            b.AddAttribute(29, "checked", s.JitProvisioning);
            // The typed bool parameter selects the checkbox binder, which converts the checked
            // state instead of a string.
            b.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => s.JitProvisioning = v, s.JitProvisioning));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(31, "<label class=\"form-check-label\" for=\"sso-jit\">Create an agent account on first sign-in</label>");
            b.CloseElement();
            b.AddMarkupContent(32, "<div class=\"text-muted\" style=\"font-size: .8rem;\">Otherwise an administrator adds each agent first, with the same email address.</div>");
            b.CloseElement();

            b.OpenElement(33, "div");
            b.AddAttribute(34, "class", "col-md-6");
            Label(b, 35, "sso-default-role", "Role for new agents");
            b.OpenElement(36, "select");
            b.AddAttribute(37, "id", "sso-default-role");
            b.AddAttribute(38, "class", "form-select form-select-sm");
            // A stored role missing from _roles has no matching option in this select.
            b.AddAttribute(39, "value", _defaultRole);
            b.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, v => _defaultRole = v ?? "", _defaultRole));
            b.SetUpdatesAttributeName("value");
            b.OpenElement(41, "option");
            // This option stands for no custom role; an empty or whitespace _defaultRole is sent
            // as a null DefaultRole.
            b.AddAttribute(42, "value");
            b.AddContent(43, "Agent (no custom role)");
            b.CloseElement();
            // The option frames reuse sequences 44 to 46 on each pass, which Blazor accepts for
            // repeated content inside a loop.
            foreach (string role in _roles)
            {
                b.OpenElement(44, "option");
                b.AddAttribute(45, "value", role);
                b.AddContent(46, role);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        private void BuildEnforcementCard(RenderTreeBuilder b, SsoSettingsModel s)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "card mb-4");
            b.AddAttribute(2, "style", "max-width: 860px;");
            b.AddMarkupContent(3, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Enforcement</h2></div>\n");
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "card-body");

            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "form-check mb-2");
            b.OpenElement(8, "input");
            b.AddAttribute(9, "id", "sso-enabled");
            b.AddAttribute(10, "class", "form-check-input");
            b.AddAttribute(11, "type", "checkbox");
            b.AddAttribute(12, "checked", s.Enabled);
            // Edits the local settings only; the sign-in button's state follows once SaveAsync
            // sends them.
            b.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => s.Enabled = v, s.Enabled));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.OpenElement(14, "label");
            b.AddAttribute(15, "class", "form-check-label");
            b.AddAttribute(16, "for", "sso-enabled");
            b.AddContent(17, "Show \"Sign in with ");
            // The label shows the button text as currently typed, and nothing in its place when
            // DisplayName is null.
            b.AddContent(18, s.DisplayName);
            b.AddContent(19, "\" on the sign-in page");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "form-check");
            b.OpenElement(22, "input");
            b.AddAttribute(23, "id", "sso-require");
            b.AddAttribute(24, "class", "form-check-input");
            b.AddAttribute(25, "type", "checkbox");
            b.AddAttribute(26, "checked", s.RequireSso);
            b.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => s.RequireSso = v, s.RequireSso));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(28, "<label class=\"form-check-label\" for=\"sso-require\">Require single sign-on for agents</label>");
            b.CloseElement();

            b.AddMarkupContent(29, "<div class=\"text-muted mt-1\" style=\"font-size: .8rem; max-width: 70ch;\">\n"
                + "                Agents who are not administrators can no longer sign in with a password (the desktop agent app included).\n"
                + "                Administrators always can - keep at least one administrator with a strong password and two-factor sign-in.\n"
                + "            </div>");

            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Wraps the label in a region at the caller's sequence, so its inner numbers 0 to 3 can be
        /// reused from any caller.
        /// </summary>
        private static void Label(RenderTreeBuilder b, int sequence, string forId, string text)
        {
            b.OpenRegion(sequence);
            b.OpenElement(0, "label");
            b.AddAttribute(1, "class", "form-label");
            b.AddAttribute(2, "for", forId);
            b.AddContent(3, text);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Renders a labelled read-only input; a null value leaves the box empty.
        /// </summary>
        private static void ReadOnlyField(RenderTreeBuilder b, int sequence, string column, string id, string label, string? value)
        {
            b.OpenRegion(sequence);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", column);
            Label(b, 2, id, label);
            b.OpenElement(3, "input");
            b.AddAttribute(4, "id", id);
            b.AddAttribute(5, "class", "form-control form-control-sm font-monospace");
            b.AddAttribute(6, "readonly");
            b.AddAttribute(7, "value", value);
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Not static because the binder needs this as its receiver so the component re-renders
        /// after an edit; the setter writes straight into the settings object.
        /// </summary>
        private void TextField(RenderTreeBuilder b, int sequence, string column, string id, string label, string? value,
            Action<string?> set, string? placeholder = null, string? maxLength = null)
        {
            b.OpenRegion(sequence);
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", column);
            Label(b, 2, id, label);
            b.OpenElement(3, "input");
            b.AddAttribute(4, "id", id);
            b.AddAttribute(5, "class", "form-control form-control-sm");
            // Placeholder and maxlength keep fixed sequences 6 and 7 even when omitted; gaps in
            // sequence numbers are allowed.
            if (placeholder != null)
            {
                b.AddAttribute(6, "placeholder", placeholder);
            }
            if (maxLength != null)
            {
                b.AddAttribute(7, "maxlength", maxLength);
            }
            b.AddAttribute(8, "value", value);
            b.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Blazor renders once before this completes, which is when the loading text shows, and
        /// again after it finishes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadAsync();
        }

        /// <summary>
        /// Replaces _info from the server and rebuilds every string copy from it, which discards
        /// unsaved edits to the domains, role, certificates and secret.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                _info = await Identity.GetSsoAsync();
                // Newlines match the one-per-line textarea; SaveAsync accepts them back along with
                // commas and spaces.
                _domains = string.Join("\n", _info.Settings.AllowedDomains);
                _defaultRole = _info.Settings.DefaultRole ?? "";
                // Blank lines between certificates are what SplitCertificates uses to separate
                // bare base64 entries again.
                _samlCerts = string.Join("\n\n", _info.Settings.SamlIdpCertificates);
                _secret = null;
                // A role lookup failure is caught apart, so the page still works with only the
                // no-custom-role option.
                try
                {
                    _roles = (await Api.GetRolesAsync()).Roles.Select(r => r.Name).ToList();
                }
                catch
                {
                    _roles = new();
                }
            }
            catch (Exception ex)
            {
                // On a first load _info stays null, so only this error shows; on a reload the
                // previous _info is kept and the form stays.
                _error = ex.Message;
            }
        }

        private async Task TestAsync()
        {
            // _info can only be null here if the first load failed.
            if (_info == null)
            {
                return;
            }
            _busy = true;
            _error = null;
            try
            {
                // On failure the previous _test is kept and the error shows in the page alert
                // instead.
                _test = await Identity.TestSsoAsync(_info.Settings.Authority);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
            _busy = false;
        }

        /// <summary>
        /// Copies the string-edited fields back onto the settings, sends them with the typed
        /// secret, then reloads to pick up the server's view.
        /// </summary>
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
                // For example "a.com, b.com\nc.com" splits into "a.com", "", "b.com" and "c.com";
                // trimming also drops a "\r", and empty entries are removed, leaving three
                // domains.
                _info.Settings.AllowedDomains = _domains.Split(new[] { '\n', ',', ' ' })
                    .Select(d => d.Trim()).Where(d => d.Length > 0).ToList();
                _info.Settings.DefaultRole = string.IsNullOrWhiteSpace(_defaultRole) ? null : _defaultRole;
                _info.Settings.SamlIdpCertificates = SplitCertificates(_samlCerts);
                // The third argument is false here and true in ClearSecretAsync, which also passes
                // a null secret.
                await Identity.SaveSsoAsync(_info.Settings, _secret, false);
                // LoadAsync catches its own errors, so a failed reload sets _error while this
                // method still goes on to set the saved status.
                await LoadAsync();
                // The message reads Active from the freshly loaded info, so it reports whether
                // sign-on is actually active after the save.
                _status = _info?.Active == true ? "Saved. Single sign-on is active." : "Saved.";
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
            _busy = false;
        }

        /// <summary>
        /// For example, bare "AAA\n\nBBB" gives "AAA" and "BBB"; with PEM text, each piece ending
        /// at an END marker loses its BEGIN marker and whitespace, and a trailing empty piece is
        /// dropped.
        /// </summary>
        private static List<string> SplitCertificates(string text)
        {
            // PEM blocks are split at their end markers, bare base64 at blank lines; whitespace inside is dropped
            IEnumerable<string> parts;
            // Once any BEGIN marker appears, blank lines no longer separate entries; only END
            // markers do.
            if (!text.Contains("-----BEGIN CERTIFICATE-----"))
            {
                // Removing "\r" first lets Windows line breaks form the "\n\n" separator too.
                parts = text.Replace("\r", "").Split("\n\n");
            }
            else
            {
                parts = text.Split("-----END CERTIFICATE-----").Select(p => p.Replace("-----BEGIN CERTIFICATE-----", ""));
            }
            // Dropping all whitespace joins wrapped base64 lines into one string per certificate.
            return parts.Select(p => new string(p.Where(c => !char.IsWhiteSpace(c)).ToArray()))
                        .Where(p => p.Length > 0).ToList();
        }

        /// <summary>
        /// Reads IdP metadata from a URL or pasted XML and fills the entity ID, sign-on URL and
        /// certificate text in the form without saving anything.
        /// </summary>
        private async Task ImportSamlAsync()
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
                string source = _samlImport.Trim();
                // Only an http or https prefix, in any letter case, marks the input as a URL;
                // anything else is sent as metadata text.
                bool isUrl = source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                // Exactly one of the two arguments is non-null: the text when it is not a URL, the
                // URL when it is.
                var imported = await Identity.ImportSamlMetadataAsync(isUrl ? null : source, isUrl ? source : null);
                // A null result leaves the form unchanged and shows no status.
                if (imported != null)
                {
                    // These write into the bound settings, so the entity and sign-on fields show
                    // the imported values on the next render.
                    _info.Settings.SamlIdpEntityId = imported.EntityId;
                    _info.Settings.SamlIdpSsoUrl = imported.SsoUrl;
                    // Joined with blank lines so SplitCertificates separates them again on save.
                    _samlCerts = string.Join("\n\n", imported.Certificates);
                    _status = $"Read the metadata of {imported.EntityId}: {imported.Certificates.Count} signing certificate(s). Save to keep it.";
                }
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
            _busy = false;
        }

        /// <summary>
        /// Switches sign-on off and removes the stored secret in one save, then reloads so the
        /// remove button and placeholder follow the server.
        /// </summary>
        private async Task ClearSecretAsync()
        {
            if (_info == null)
            {
                return;
            }
            _busy = true;
            _error = null;
            try
            {
                // Set before saving so the settings sent carry sign-on off along with the secret
                // removal.
                _info.Settings.Enabled = false;
                // The whole settings object is sent, so unsaved edits to bound fields are saved
                // too, while the domain, role and certificate text boxes are not copied in and are
                // reset by the reload.
                await Identity.SaveSsoAsync(_info.Settings, null, true);
                await LoadAsync();
                _status = "The client secret was removed and single sign-on switched off.";
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
            _busy = false;
        }
    }
}
