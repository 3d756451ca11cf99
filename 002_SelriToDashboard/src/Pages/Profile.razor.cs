/*
 * Renders the signed-in agent's profile page and handles its edits. These cover the profile photo,
 * display name, email and password, a reply signature, a preferred time zone, and turning
 * two-factor sign-in on or off. OnInitializedAsync fills the fields once from the authentication
 * state, ApiClient and AgentTimeZoneService, using three separate try blocks so that one failed
 * load leaves the other cards usable. BuildRenderTree lays out two columns and passes the same
 * builder to one helper per card; each helper reads the private fields and wires its buttons to an
 * async handler. Each handler calls ApiClient, or HttpClient for the photo, then sets a message
 * and a success flag that its card shows when Blazor re-renders after the handler's task finishes.
 */
using System.Net.Http.Headers;
using System.Linq;
using SelriTo.Dashboard.Services;
using SelriTo.Dashboard.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SelriTo.Dashboard.Pages;

/// <summary>
/// Only an authenticated user reaches /profile, so the identity read in OnInitializedAsync normally
/// has a name.
/// </summary>
[Authorize]
[Route("/profile")]

public class Profile : ComponentBase
{
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = null!;
    [Inject] private AgentTimeZoneService Zones { get; set; } = null!;
    [Inject] private ApiClient Api { get; set; } = null!;
    /// <summary>
    /// Used only by HandleFile and DeleteAvatar, which send multipart form data and a DELETE to
    /// fixed relative paths instead of going through ApiClient.
    /// </summary>
    [Inject] private HttpClient Http { get; set; } = null!;
    /// <summary>
    /// Appended to the avatar URL as the v query value and incremented after each successful upload
    /// or removal. The img src then changes, so the browser requests the image again instead of
    /// reusing the copy it cached under the old URL.
    /// </summary>
    private int _bust = 1;

    /// <summary>
    /// First set from the authentication state's name, then replaced by the server's LoginName if
    /// the profile loads; while it is null or empty the photo is hidden and Remove photo is
    /// disabled.
    /// </summary>
    private string? _login;
    /// <summary>
    /// Shared by upload and removal, so whichever photo action ran last decides the message under
    /// the file picker.
    /// </summary>
    private string? _status;
    private bool _statusOk;
    /// <summary>
    /// True while an upload or removal request is in flight; it only disables the Remove photo
    /// button.
    /// </summary>
    private bool _busy;

    // The saved reply signature (plain text).
    private string _signature = "";
    /// <summary>
    /// The zone the server holds for this agent; null or blank means none is saved and the card
    /// reports that the browser's zone is used.
    /// </summary>
    private string? _savedZone;
    /// <summary>
    /// Read once from AgentTimeZoneService at start-up; it drives the input's placeholder and the
    /// "Use this browser's" shortcut, and stays null if the preferences call fails first.
    /// </summary>
    private string? _browserZone;
    // The typed, not-yet-saved value.
    private string _timeZone = "";
    /// <summary>
    /// Message under the time zone buttons; _timeZoneOk picks green or red for it.
    /// </summary>
    private string? _timeZoneStatus;
    private bool _timeZoneOk;

    /// <summary>
    /// Message next to the Save signature button; _signatureOk picks its colour.
    /// </summary>
    private string? _signatureStatus;
    private bool _signatureOk;

    // ---------- account fields ----------
    private string _nickName = "";
    private string _email = "";
    private string _password = "";      // new password; blank = unchanged
    /// <summary>
    /// Guards SaveProfileAsync against a second click while a save is in progress, and switches the
    /// button text to "Saving...".
    /// </summary>
    private bool _savingProfile;
    private string? _profileStatus;
    private bool _profileOk;

    // ---------- two-factor sign-in ----------
    private bool _tfLoaded;               // status fetched from the server
    private bool? _twoFactorEnabled;      // null = couldn't load it
    private string _tfCode = "";          // code being typed (to enable or to disable)
    private string? _tfSecret;            // the shared key, shown during setup only
    private string? _tfUri;               // otpauth:// link, for phones
    /// <summary>
    /// While true, every two-factor button is disabled, so only one setup, enable or disable
    /// request runs at a time.
    /// </summary>
    private bool _tfBusy;
    private string? _tfStatus;
    private bool _tfOk;

    /// <summary>
    /// Each helper writes into this builder between the column's OpenElement and CloseElement, so
    /// every element a helper opens must also be closed inside it. The sequence numbers are fixed
    /// literals that the renderer uses to match frames between renders, and they continue from one
    /// helper to the next. New frames need their own constant numbers rather than computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "My profile - SelriTo Admin")));
        b.CloseComponent();
        b.AddMarkupContent(3, "\r\n\r\n");
        b.AddMarkupContent(4, "<div class=\"page-header\"><h1 class=\"h3\">My profile</h1></div>\r\n\r\n");
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "row g-3");

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "col-md-6");
        // Photo card first, then details, signature and time zone stack in the left column; the
        // mt-3 class on the later cards spaces them apart.
        BuildPhotoCard(b);
        b.AddMarkupContent(44, "\r\n\r\n        ");
        BuildDetailsCard(b);
        b.AddMarkupContent(107, "\r\n\r\n        ");
        BuildSignatureCard(b);
        b.AddMarkupContent(133, "\r\n\r\n        ");
        BuildTimeZoneCard(b);
        b.CloseElement();

        b.AddMarkupContent(179, "\r\n\r\n    ");
        b.OpenElement(180, "div");
        b.AddAttribute(181, "class", "col-md-6");
        // Right column: two-factor card, a static note about where the photo appears, then the
        // push notifications card, which gets no parameters from this page.
        BuildTwoFactorCard(b);
        b.AddMarkupContent(264, "\r\n\r\n        ");
        b.AddMarkupContent(265, "<div class=\"card mt-3\"><div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Where it shows up</h2></div>\r\n            <div class=\"card-body\" style=\"font-size: .9rem;\"><p class=\"mb-2\">Your profile photo appears next to your messages in the visitor's chat widget and in the dashboard's chat tabs.</p>\r\n                <ul class=\"mb-0 ps-3 text-muted\"><li>Square images look best; we crop to a circle.</li>\r\n                    <li>Photos are stored on the server (App_Data/avatars/) and served back via <code>/api/v1/agents/avatar/&lt;login&gt;</code>.</li>\r\n                    <li>Removing your photo immediately replaces it with the default initials in any open widgets.</li></ul></div></div>\r\n\r\n        ");
        b.OpenComponent<PushNotificationsCard>(266);
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Draws the avatar, login name, file picker, photo status and Remove photo button. Uploads go
    /// through HandleFile via InputFile's OnChange, and removal goes through DeleteAvatar.
    /// </summary>
    private void BuildPhotoCard(RenderTreeBuilder b)
    {
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "card");
        b.AddMarkupContent(11, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Profile photo</h2></div>\r\n            ");
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "card-body");

        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "d-flex align-items-center gap-3 mb-3");
        // Skipped until a login is known, so the img never renders with the empty src that
        // AvatarSrc returns in that case.
        if (!string.IsNullOrEmpty(_login))
        {
            b.OpenElement(16, "img");
            b.AddAttribute(17, "src", AvatarSrc);
            b.AddAttribute(18, "alt", "Avatar");
            b.AddAttribute(19, "style", "width: 72px; height: 72px; border-radius: 50%; object-fit: cover; background: #f4f5f7; border: 1px solid #e5e7eb;");
            // A plain JavaScript attribute: if the avatar request fails, the image is hidden
            // instead of showing the browser's broken-image icon.
            b.AddAttribute(20, "onerror", "this.style.visibility='hidden'");
            b.CloseElement();
        }
        b.OpenElement(21, "div");
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "fw-600");
        b.AddContent(24, _login ?? "(loading)");
        b.CloseElement();
        b.AddMarkupContent(25, "\r\n                        ");
        b.AddMarkupContent(26, "<div class=\"text-muted\" style=\"font-size: .85rem;\">PNG, JPEG, WEBP, or GIF, up to 2 MB.</div>");
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(27, "\r\n\r\n                ");
        // Picking a file raises OnChange at once; there is no separate upload button.
        b.OpenComponent<InputFile>(28);
        b.AddComponentParameter(29, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFile));
        // The accept list only narrows the browser's file picker. The only check in this component
        // is the size limit in HandleFile.
        b.AddComponentParameter(30, "accept", "image/png,image/jpeg,image/webp,image/gif");
        b.AddComponentParameter(31, "class", "form-control");
        b.AddComponentParameter(32, "style", "max-width: 380px;");
        b.CloseComponent();

        if (!string.IsNullOrEmpty(_status))
        {
            b.OpenElement(33, "div");
            // The same element shows both outcomes; _statusOk switches between the green and red
            // text classes.
            b.AddAttribute(34, "class", (_statusOk ? "text-success" : "text-danger") + " mt-2");
            b.AddAttribute(35, "style", "font-size: .875rem;");
            b.AddContent(36, _status);
            b.CloseElement();
        }

        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "mt-3 d-flex gap-2");
        b.OpenElement(39, "button");
        b.AddAttribute(40, "class", "btn btn-outline-danger btn-sm");
        b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAvatar));
        // Disabled during an upload or removal and before the login is known, which matches the
        // early return in DeleteAvatar.
        b.AddAttribute(42, "disabled", _busy || string.IsNullOrEmpty(_login));
        b.AddMarkupContent(43, "\r\n                        Remove photo\r\n                    ");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Draws the read-only login name plus display name, email and new password inputs, all saved
    /// together by SaveProfileAsync.
    /// </summary>
    private void BuildDetailsCard(RenderTreeBuilder b)
    {
        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "card mt-3");
        b.AddMarkupContent(47, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Profile details</h2></div>\r\n            ");
        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "card-body");

        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "mb-3");
        b.AddMarkupContent(52, "<label for=\"profile-login-name\" class=\"form-label\">Login name</label>\r\n                    ");
        b.OpenElement(53, "input");
        b.AddAttribute(54, "id", "profile-login-name");
        b.AddAttribute(55, "type", "text");
        b.AddAttribute(56, "class", "form-control");
        b.AddAttribute(57, "value", _login ?? "");
        // Disabled and given no handler, so the login is shown only and never sent back.
        b.AddAttribute(58, "disabled");
        b.CloseElement();
        b.AddMarkupContent(59, "\r\n                    ");
        b.AddMarkupContent(60, "<div class=\"form-text\">Your sign-in name can't be changed here.</div>");
        b.CloseElement();

        b.AddMarkupContent(61, "\r\n                ");
        b.OpenElement(62, "div");
        b.AddAttribute(63, "class", "mb-3");
        b.AddMarkupContent(64, "<label for=\"profile-display-name\" class=\"form-label\">Display name</label>\r\n                    ");
        b.OpenElement(65, "input");
        b.AddAttribute(66, "id", "profile-display-name");
        b.AddAttribute(67, "type", "text");
        b.AddAttribute(68, "class", "form-control");
        b.AddAttribute(69, "maxlength", "50");
        b.AddAttribute(70, "placeholder", "Shown to visitors");
        b.AddAttribute(71, "value", BindConverter.FormatValue(_nickName));
        // The onchange binder writes _nickName when the field is committed, for example on blur,
        // rather than on each keystroke. SetUpdatesAttributeName keeps the DOM value and the field
        // in step across re-renders.
        b.AddAttribute(72, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _nickName = v!, _nickName));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(73, "\r\n                ");
        b.OpenElement(74, "div");
        b.AddAttribute(75, "class", "mb-3");
        b.AddMarkupContent(76, "<label for=\"profile-email\" class=\"form-label\">Email</label>\r\n                    ");
        b.OpenElement(77, "input");
        b.AddAttribute(78, "id", "profile-email");
        b.AddAttribute(79, "type", "email");
        b.AddAttribute(80, "class", "form-control");
        b.AddAttribute(81, "maxlength", "100");
        b.AddAttribute(82, "placeholder", "you@company.com");
        b.AddAttribute(83, "value", BindConverter.FormatValue(_email));
        b.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _email = v!, _email));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(85, "\r\n                ");
        b.OpenElement(86, "div");
        b.AddAttribute(87, "class", "mb-3");
        b.AddMarkupContent(88, "<label for=\"profile-new-password\" class=\"form-label\">New password</label>\r\n                    ");
        b.OpenElement(89, "input");
        b.AddAttribute(90, "id", "profile-new-password");
        b.AddAttribute(91, "type", "password");
        b.AddAttribute(92, "class", "form-control");
        b.AddAttribute(93, "autocomplete", "new-password");
        b.AddAttribute(94, "placeholder", "Leave blank to keep current");
        b.AddAttribute(95, "value", BindConverter.FormatValue(_password));
        // Re-rendering after a successful save shows the empty _password that SaveProfileAsync
        // set, so the password box clears.
        b.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _password = v!, _password));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(97, "\r\n                ");
        b.OpenElement(98, "button");
        b.AddAttribute(99, "class", "btn btn-primary btn-sm");
        // The button is disabled while _savingProfile is true, and SaveProfileAsync also returns
        // early in that state, in case a click arrives before the disabled state renders.
        b.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfileAsync));
        b.AddAttribute(101, "disabled", _savingProfile);
        b.AddContent(102, _savingProfile ? "Saving..." : "Save profile");
        b.CloseElement();
        if (!string.IsNullOrEmpty(_profileStatus))
        {
            b.OpenElement(103, "span");
            b.AddAttribute(104, "class", (_profileOk ? "text-success" : "text-danger") + " ms-2");
            b.AddAttribute(105, "style", "font-size: .85rem;");
            b.AddContent(106, _profileStatus);
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Draws a textarea bound to _signature on change and a Save signature button that calls
    /// SaveSignatureAsync, followed by its status.
    /// </summary>
    private void BuildSignatureCard(RenderTreeBuilder b)
    {
        b.OpenElement(108, "div");
        b.AddAttribute(109, "class", "card mt-3");
        b.AddAttribute(110, "data-section", "signature");
        b.AddMarkupContent(111, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Reply signature</h2></div>\r\n            ");
        b.OpenElement(112, "div");
        b.AddAttribute(113, "class", "card-body");

        b.OpenElement(114, "textarea");
        b.AddAttribute(115, "class", "form-control");
        b.AddAttribute(116, "rows", "3");
        b.AddAttribute(117, "maxlength", "500");
        b.AddAttribute(118, "placeholder", "e.g. Ana - Customer support, Acme");
        b.AddAttribute(119, "data-signature-input");
        b.AddAttribute(120, "value", BindConverter.FormatValue(_signature));
        b.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _signature = v!, _signature));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.AddMarkupContent(122, "\r\n                ");
        b.AddMarkupContent(123, "<div class=\"form-text\">Added under your replies on every channel (web chat, email, WhatsApp...) when \"Signature\" is ticked next to the reply box. Plain text; leave blank for none.</div>\r\n                ");

        b.OpenElement(124, "button");
        b.AddAttribute(125, "class", "btn btn-primary btn-sm mt-2");
        b.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSignatureAsync));
        b.AddAttribute(127, "data-signature-save");
        b.AddContent(128, "Save signature");
        b.CloseElement();
        if (!string.IsNullOrEmpty(_signatureStatus))
        {
            b.OpenElement(129, "span");
            b.AddAttribute(130, "class", (_signatureOk ? "text-success" : "text-danger") + " ms-2");
            b.AddAttribute(131, "style", "font-size: .85rem;");
            b.AddContent(132, _signatureStatus);
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Draws the zone input bound to _timeZone, a note that reflects the saved zone rather than the
    /// typed one, a save button, an optional "Use this browser's" shortcut and the save status.
    /// </summary>
    private void BuildTimeZoneCard(RenderTreeBuilder b)
    {
        b.OpenElement(134, "div");
        b.AddAttribute(135, "class", "card mt-3");
        b.AddAttribute(136, "data-section", "time-zone");
        b.AddMarkupContent(137, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Time zone</h2></div>\r\n            ");
        b.OpenElement(138, "div");
        b.AddAttribute(139, "class", "card-body");

        b.OpenElement(140, "input");
        b.AddAttribute(141, "class", "form-control form-control-sm");
        b.AddAttribute(142, "style", "max-width: 280px;");
        b.AddAttribute(143, "maxlength", "64");
        // Shows the browser's own zone as a hint when it is known, otherwise a fixed example id.
        b.AddAttribute(144, "placeholder", _browserZone ?? "Europe/London");
        b.AddAttribute(145, "aria-label", "Time zone");
        b.AddAttribute(146, "data-timezone-input");
        b.AddAttribute(147, "value", BindConverter.FormatValue(_timeZone));
        b.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => _timeZone = v!, _timeZone));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.AddMarkupContent(149, "\r\n                ");
        b.OpenElement(150, "div");
        b.AddAttribute(151, "class", "form-text");
        b.AddMarkupContent(152, "\r\n                    Typed snoozes (\"tomorrow 9am\") and transcripts use this zone.\r\n");
        // Reads _savedZone, not the typed _timeZone, so the note changes only after
        // SaveTimeZoneAsync succeeds.
        if (string.IsNullOrWhiteSpace(_savedZone))
        {
            b.OpenElement(153, "span");
            b.AddContent(154, "Not set: this browser's zone (");
            b.AddContent(155, _browserZone ?? "unknown");
            b.AddContent(156, ") is used.");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(157, "span");
            b.AddContent(158, "Saved: ");
            b.AddContent(159, _savedZone);
            b.AddContent(160, ".");
            b.CloseElement();
        }
        b.AddMarkupContent(161, "                    Use an id like Europe/London or America/New_York; leave blank to follow the browser.\r\n                ");
        b.CloseElement();

        b.AddMarkupContent(162, "\r\n                ");
        b.OpenElement(163, "button");
        b.AddAttribute(164, "class", "btn btn-primary btn-sm mt-2");
        b.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTimeZoneAsync));
        b.AddAttribute(166, "data-timezone-save");
        b.AddContent(167, "Save time zone");
        b.CloseElement();
        // Offered only when the browser's zone is known and differs from what is typed; after a
        // click the two match, so the button disappears on the next render.
        if (!string.IsNullOrWhiteSpace(_browserZone) && _browserZone != _timeZone)
        {
            b.OpenElement(168, "button");
            b.AddAttribute(169, "class", "btn btn-link btn-sm mt-2");
            // Only copies the browser's zone into the input; nothing is sent to the server until
            // Save time zone is pressed.
            b.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _timeZone = _browserZone!; }));
            b.AddContent(171, "Use this browser's (");
            b.AddContent(172, _browserZone);
            b.AddContent(173, ")");
            b.CloseElement();
        }
        if (!string.IsNullOrEmpty(_timeZoneStatus))
        {
            b.OpenElement(174, "span");
            b.AddAttribute(175, "class", (_timeZoneOk ? "text-success" : "text-danger") + " ms-2");
            b.AddAttribute(176, "style", "font-size: .85rem;");
            b.AddAttribute(177, "data-timezone-status");
            b.AddContent(178, _timeZoneStatus);
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The card shows exactly one of five states, checked in this order: still loading, status
    /// unknown (_twoFactorEnabled null), enabled, disabled with no setup started (_tfSecret null),
    /// or setup in progress with a secret shown. The status message and the administrator note
    /// follow in every state.
    /// </summary>
    private void BuildTwoFactorCard(RenderTreeBuilder b)
    {
        b.OpenElement(182, "div");
        b.AddAttribute(183, "class", "card");
        b.AddMarkupContent(184, "<div class=\"card-header\"><h2 class=\"h5 mb-0\" style=\"font-size: 1rem;\">Two-factor sign-in</h2></div>\r\n            ");
        b.OpenElement(185, "div");
        b.AddAttribute(186, "class", "card-body");
        b.AddAttribute(187, "style", "font-size: .9rem;");

        if (!_tfLoaded)
        {
            b.AddMarkupContent(188, "<div class=\"text-muted\">Loading...</div>");
        }
        else if (_twoFactorEnabled is null)
        {
            b.AddMarkupContent(189, "<div class=\"text-muted\">Could not load your two-factor status. Reload the page to try again.</div>");
        }
        else if (_twoFactorEnabled.Value)
        {
            b.AddMarkupContent(190, "<p class=\"mb-2\"><span class=\"badge bg-success me-1\">On</span>\r\n                        Signing in asks for a code from your authenticator app.\r\n                    </p>\r\n                    ");
            b.AddMarkupContent(191, "<label class=\"form-label\" for=\"tf-off-code\">To turn it off, enter a current code</label>\r\n                    ");
            b.OpenElement(192, "div");
            b.AddAttribute(193, "class", "d-flex gap-2");
            b.AddAttribute(194, "style", "max-width: 320px;");
            b.OpenElement(195, "input");
            b.AddAttribute(196, "id", "tf-off-code");
            b.AddAttribute(197, "class", "form-control form-control-sm");
            b.AddAttribute(198, "inputmode", "numeric");
            b.AddAttribute(199, "autocomplete", "one-time-code");
            b.AddAttribute(200, "maxlength", "10");
            b.AddAttribute(201, "placeholder", "123456");
            b.AddAttribute(202, "value", BindConverter.FormatValue(_tfCode));
            // Binds on input rather than change, so _tfCode updates with each keystroke and the
            // Turn off button becomes enabled as soon as a code is typed.
            b.AddAttribute(203, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _tfCode = v!, _tfCode));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(204, "\r\n                        ");
            b.OpenElement(205, "button");
            b.AddAttribute(206, "class", "btn btn-outline-danger btn-sm");
            b.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DisableTwoFactorAsync));
            // Needs a non-blank code and no request in flight; DisableTwoFactorAsync trims the
            // code before sending it.
            b.AddAttribute(208, "disabled", _tfBusy || string.IsNullOrWhiteSpace(_tfCode));
            b.AddMarkupContent(209, "\r\n                            Turn off\r\n                        ");
            b.CloseElement();
            b.CloseElement();
        }
        else if (_tfSecret is null)
        {
            // Two-factor is off and no secret has been fetched yet; the button starts setup
            // through StartTwoFactorAsync.
            b.AddMarkupContent(210, "<p class=\"mb-2\">\r\n                        Add a second step to signing in: after your password, you enter a 6-digit code from an\r\n                        authenticator app such as Microsoft Authenticator, Google Authenticator or 1Password.\r\n                    </p>\r\n                    ");
            b.OpenElement(211, "button");
            b.AddAttribute(212, "class", "btn btn-primary btn-sm");
            b.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartTwoFactorAsync));
            b.AddAttribute(214, "disabled", _tfBusy);
            b.AddMarkupContent(215, "\r\n                        Set up two-factor sign-in\r\n                    ");
            b.CloseElement();
        }
        else
        {
            // Setup branch, reached after StartTwoFactorAsync stored a secret: shows the key, an
            // optional authenticator link, a code box and Turn on and Cancel buttons.
            b.OpenElement(216, "ol");
            b.AddAttribute(217, "class", "ps-3 mb-3");
            b.OpenElement(218, "li");
            b.AddAttribute(219, "class", "mb-2");
            b.AddMarkupContent(220, "\r\n                            In your authenticator app, add an account and enter this key:\r\n                            ");
            b.OpenElement(221, "div");
            b.AddAttribute(222, "class", "mt-1");
            b.OpenElement(223, "code");
            b.AddAttribute(224, "style", "font-size: 1rem; letter-spacing: .08em; user-select: all;");
            // FormatSecret splits the key into space-separated groups of four, with a shorter last
            // group when needed. A 10-character key gives (10 + 3) / 4 = 3 groups, of sizes 4, 4
            // and 2, and an empty key gives an empty string.
            b.AddContent(225, FormatSecret(_tfSecret));
            b.CloseElement();
            b.CloseElement();
            // The link appears only when the setup response included an otpauth URI.
            if (!string.IsNullOrEmpty(_tfUri))
            {
                b.OpenElement(226, "div");
                b.AddAttribute(227, "class", "mt-1");
                b.OpenElement(228, "a");
                b.AddAttribute(229, "href", _tfUri);
                b.AddContent(230, "Open in authenticator app");
                b.CloseElement();
                b.AddMarkupContent(231, "\r\n                                    ");
                b.AddMarkupContent(232, "<span class=\"text-muted\">(on a phone)</span>");
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(233, "\r\n                        ");
            b.AddMarkupContent(234, "<li>Enter the 6-digit code it shows, to confirm it works.</li>");
            b.CloseElement();

            b.AddMarkupContent(235, "\r\n                    ");
            b.OpenElement(236, "div");
            b.AddAttribute(237, "class", "d-flex gap-2");
            b.AddAttribute(238, "style", "max-width: 320px;");
            b.OpenElement(239, "input");
            b.AddAttribute(240, "class", "form-control form-control-sm");
            b.AddAttribute(241, "inputmode", "numeric");
            b.AddAttribute(242, "autocomplete", "one-time-code");
            b.AddAttribute(243, "maxlength", "10");
            b.AddAttribute(244, "placeholder", "123456");
            b.AddAttribute(245, "value", BindConverter.FormatValue(_tfCode));
            b.AddAttribute(246, "oninput", EventCallback.Factory.CreateBinder(this, (string? v) => _tfCode = v!, _tfCode));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(247, "\r\n                        ");
            b.OpenElement(248, "button");
            b.AddAttribute(249, "class", "btn btn-primary btn-sm");
            b.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnableTwoFactorAsync));
            // Same rule as Turn off: enabled only with a non-blank code and no request running.
            b.AddAttribute(251, "disabled", _tfBusy || string.IsNullOrWhiteSpace(_tfCode));
            b.AddMarkupContent(252, "\r\n                            Turn on\r\n                        ");
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(253, "\r\n                    ");
            b.OpenElement(254, "button");
            b.AddAttribute(255, "class", "btn btn-link btn-sm px-0 mt-2");
            // Cancel only clears local state through CancelTwoFactorSetup; nothing is sent to the
            // server.
            b.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelTwoFactorSetup));
            b.AddAttribute(257, "disabled", _tfBusy);
            b.AddContent(258, "Cancel");
            b.CloseElement();
        }

        if (!string.IsNullOrEmpty(_tfStatus))
        {
            b.OpenElement(259, "div");
            b.AddAttribute(260, "class", (_tfOk ? "text-success" : "text-danger") + " mt-2");
            b.AddAttribute(261, "style", "font-size: .85rem;");
            b.AddContent(262, _tfStatus);
            b.CloseElement();
        }
        b.AddMarkupContent(263, "<p class=\"text-muted mt-3 mb-0\" style=\"font-size: .8rem;\">\r\n                    Lost your authenticator? An administrator can reset two-factor sign-in for your account from the Agents page.\r\n                </p>");

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// A blank input is sent as null, which is how the zone is cleared; otherwise the trimmed text
    /// is sent. The server's reply, not the typed text, becomes both the saved and the typed value.
    /// For example, typing " Europe/Paris " sends "Europe/Paris", and a reply with TimeZone null
    /// leaves both fields empty and shows the cleared message.
    /// </summary>
    private async Task SaveTimeZoneAsync()
    {
        _timeZoneStatus = null;
        try
        {
            var saved = await Api.SaveMyPreferencesAsync(string.IsNullOrWhiteSpace(_timeZone) ? null : _timeZone.Trim());
            _savedZone = saved.TimeZone;
            _timeZone = saved.TimeZone ?? "";
            // Called only after the server accepted the value; a failed save goes straight to the
            // catch and leaves the service and _savedZone as they were.
            Zones.Invalidate();

            _timeZoneOk = true;
            _timeZoneStatus = _savedZone is null ? "Cleared: following the browser." : "Saved.";
        }
        catch (Exception ex)
        {
            _timeZoneOk = false;
            // The exception message is shown as is, and the typed value stays in the box so it can
            // be corrected.
            _timeZoneStatus = ex.Message;
        }
    }

    /// <summary>
    /// Sends the current signature text and reports the result in the signature card; an empty
    /// string is sent when there is no text.
    /// </summary>
    private async Task SaveSignatureAsync()
    {
        _signatureStatus = null;
        try
        {
            await Api.SaveMySignatureAsync(_signature ?? "");
            _signatureOk = true;
            _signatureStatus = "Saved.";
        }
        catch (Exception ex)
        {
            _signatureOk = false;
            _signatureStatus = ex.Message;
        }
    }

    /// <summary>
    /// Escaping keeps the login as a single path segment; for example, login "a b" with _bust 1
    /// gives /api/v1/agents/avatar/a%20b?v=1. The result is an empty string when no login is known.
    /// </summary>
    private string AvatarSrc => !string.IsNullOrEmpty(_login) ? $"/api/v1/agents/avatar/{Uri.EscapeDataString(_login)}?v={_bust}" : "";

    /// <summary>
    /// Runs once when the component starts. The order matters only in that the profile load runs
    /// last and can overwrite the login taken from the authentication state.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthState.GetAuthenticationStateAsync();
        _login = authState.User?.Identity?.Name;

        // The saved reply signature + the typed time zone.
        try { _signature = await Api.GetMySignatureAsync(); } catch { }
        // Preferences and the browser zone share one try, so if GetMyPreferencesAsync throws,
        // BrowserZoneAsync is never called and _browserZone stays null.
        try
        {
            _savedZone = (await Api.GetMyPreferencesAsync()).TimeZone;
            _timeZone = _savedZone ?? "";
            _browserZone = await Zones.BrowserZoneAsync();
        }
        catch { }

        try
        {
            // A null profile or a thrown exception leaves _twoFactorEnabled null, which the
            // two-factor card shows as "Could not load".
            var profile = await Api.GetMyProfileAsync();
            if (profile is not null)
            {
                _login = profile.LoginName;
                _nickName = profile.NickName ?? "";
                _email = profile.Email ?? "";
                _twoFactorEnabled = profile.TwoFactorEnabled;
            }
        }
        catch { }
        finally
        {
            // Set in finally so the card leaves its Loading state whether or not the profile call
            // succeeded.
            _tfLoaded = true;
        }
    }

    // ---------- two-factor actions ----------

    private static string FormatSecret(string secret) =>
        // Groups of four, so it's readable and easy to retype: "JBSW Y3DP EHPK 3PXP".
        string.Join(" ", Enumerable.Range(0, (secret.Length + 3) / 4)
            .Select(i => secret.Substring(i * 4, Math.Min(4, secret.Length - i * 4))));

    /// <summary>
    /// Asks the server for a new secret and otpauth URI and clears any typed code. Storing the
    /// secret switches the two-factor card into its setup branch. On failure the secret stays null,
    /// so the card still offers the setup button along with the error.
    /// </summary>
    private async Task StartTwoFactorAsync()
    {
        _tfBusy = true;
        _tfStatus = null;
        try
        {
            var setup = await Api.StartTwoFactorSetupAsync();
            _tfSecret = setup.Secret;
            _tfUri = setup.OtpauthUri;
            _tfCode = "";
        }
        catch (Exception ex)
        {
            _tfOk = false;
            _tfStatus = ex.Message;
        }
        finally
        {
            _tfBusy = false;
        }
    }

    /// <summary>
    /// Sends the trimmed code; on success the card switches to its enabled branch. On failure the
    /// code box is cleared but the secret and link remain, so the user can try again with the next
    /// code from the app.
    /// </summary>
    private async Task EnableTwoFactorAsync()
    {
        _tfBusy = true;
        _tfStatus = null;
        try
        {
            await Api.EnableTwoFactorAsync(_tfCode.Trim());
            _twoFactorEnabled = true;
            _tfSecret = null;       // the secret isn't needed afterwards, and a code on screen serves no one
            _tfUri = null;
            _tfCode = "";
            _tfOk = true;
            _tfStatus = "Two-factor sign-in is on. You'll be asked for a code the next time you sign in.";
        }
        catch (Exception ex)
        {
            _tfOk = false;
            _tfStatus = ex.Message;
            _tfCode = "";
        }
        finally
        {
            _tfBusy = false;
        }
    }

    /// <summary>
    /// Sends the trimmed code; on success _twoFactorEnabled becomes false and, with _tfSecret null,
    /// the card offers setup again. The code is cleared whether or not the call succeeds.
    /// </summary>
    private async Task DisableTwoFactorAsync()
    {
        _tfBusy = true;
        _tfStatus = null;
        try
        {
            await Api.DisableTwoFactorAsync(_tfCode.Trim());
            _twoFactorEnabled = false;
            _tfCode = "";
            _tfOk = true;
            _tfStatus = "Two-factor sign-in is off.";
        }
        catch (Exception ex)
        {
            _tfOk = false;
            _tfStatus = ex.Message;
            _tfCode = "";
        }
        finally
        {
            _tfBusy = false;
        }
    }

    /// <summary>
    /// Drops the secret, link, code and message locally, which returns the card to its "Set up"
    /// state.
    /// </summary>
    private void CancelTwoFactorSetup()
    {
        _tfSecret = null;
        _tfUri = null;
        _tfCode = "";
        _tfStatus = null;
    }

    // Sends password (only when non-blank), email and nick name to the server;
    // a failure message from the server is shown as the status.
    private async Task SaveProfileAsync()
    {
        // Returning here without touching the status keeps any earlier message as it is.
        if (_savingProfile) return;
        _savingProfile = true;
        _profileStatus = null;
        try
        {
            // Blank display name and email are sent as null and the others are trimmed; the
            // password is sent exactly as typed, so spaces around it stay part of it.
            await Api.UpdateMyProfileAsync(
                nickName: string.IsNullOrWhiteSpace(_nickName) ? null : _nickName.Trim(),
                email: string.IsNullOrWhiteSpace(_email) ? null : _email.Trim(),
                password: string.IsNullOrWhiteSpace(_password) ? null : _password);
            _profileOk = true;
            _profileStatus = "Saved.";
            // Cleared only on success, so a failed save keeps the typed password for another
            // attempt.
            _password = "";
        }
        catch (Exception ex)
        {
            _profileOk = false;
            _profileStatus = ex.Message;
        }
        finally
        {
            _savingProfile = false;
            // Requests a render so the status and the re-enabled button show once the save
            // finishes.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Uploads the picked file as multipart form data under the field name "file", with the
    /// browser-reported content type and file name. It then reports the outcome in _status and
    /// bumps _bust so the new photo is fetched. A null file does nothing.
    /// </summary>
    private async Task HandleFile(InputFileChangeEventArgs args)
    {
        var file = args.File;
        if (file is null) return;
        _status = null; _busy = true;
        try
        {
            // Limit is 2 × 1024 × 1024 = 2,097,152 bytes; a file of 2,097,153 bytes is rejected
            // before any bytes are read. The return still runs the finally, so _busy is reset.
            if (file.Size > 2 * 1024 * 1024) { _status = "File must be 2 MB or smaller."; _statusOk = false; return; }
            using var content = new MultipartFormDataContent();
            // maxAllowedSize is 5 MB, above the 2 MB check already passed, so a file that got this
            // far fits under the stream's read limit.
            await using var stream = file.OpenReadStream(maxAllowedSize: 5 * 1024 * 1024);
            var sc = new StreamContent(stream);
            // The type comes from the browser. An empty or malformed value makes the
            // MediaTypeHeaderValue constructor throw, which ends in the catch as "Upload failed".
            sc.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
            content.Add(sc, "file", file.Name);
            var resp = await Http.PostAsync("/api/v1/agents/me/avatar", content);
            // On a non-success reply the numeric status and the raw response body are shown
            // together, for example "Upload failed (413): ...".
            if (resp.IsSuccessStatusCode) { _status = "Photo uploaded."; _statusOk = true; _bust++; }
            else { var body = await resp.Content.ReadAsStringAsync(); _status = $"Upload failed ({(int)resp.StatusCode}): {body}"; _statusOk = false; }
        }
        catch (Exception ex) { _status = "Upload failed: " + ex.Message; _statusOk = false; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Sends a DELETE for the current agent's photo and bumps _bust on success, so the img
    /// re-requests the avatar URL. The page text says the default initials then appear.
    /// </summary>
    private async Task DeleteAvatar()
    {
        // Matches the disabled state of the Remove photo button: nothing is sent until the login
        // is known.
        if (string.IsNullOrEmpty(_login)) return;
        _busy = true; _status = null;
        try
        {
            var resp = await Http.DeleteAsync("/api/v1/agents/me/avatar");
            // On failure only the status code is shown; the response body is not read here, unlike
            // in HandleFile.
            if (resp.IsSuccessStatusCode) { _status = "Photo removed."; _statusOk = true; _bust++; }
            else { _status = $"Failed to remove ({(int)resp.StatusCode})."; _statusOk = false; }
        }
        catch (Exception ex) { _status = "Failed to remove: " + ex.Message; _statusOk = false; }
        finally { _busy = false; }
    }
}
