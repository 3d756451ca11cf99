/*
 * Serves the legacy chat AJAX endpoint inside the ASP.NET Core pipeline. POSTs to a legacy path
 * have their form fields read under length and count limits and turned into a cookie record, an
 * argument list, a name/value collection and an anonymous identity. These are dispatched by METHOD
 * to the named place's manager. The reply is written as uncached XML, and any exception becomes a
 * generic XML exception element.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SelriTo.Core.Portal;
using SelriTo.Web.Services;
using SelriTo.Web.Util;

namespace SelriTo.Web.Legacy;

/// <summary>
/// Handles legacy ChatAjax.ashx POST requests.
/// Path: /Areas/ChatPortal/Views/Layout/AJAXLayer/ChatAjax.ashx
/// </summary>
public class ChatAjaxMiddleware
{
    private readonly RequestDelegate _next;

    public ChatAjaxMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// ChatPortalService is injected per request as an InvokeAsync parameter, not through the
    /// constructor.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, ChatPortalService portalService)
    {
        if (!IsLegacyChatAjaxPath(context.Request.Path) ||
            context.Request.Method != HttpMethods.Post)
        {
            await _next(context);
            return;
        }

        try
        {
            var form = await context.Request.ReadFormAsync();
            var response = await ProcessRequestAsync(form, portalService, context);

            // After a message-sending SYNCDATA, kick the SignalR push signal
            // so online clients pick the messages up at once.
            bool syncData = string.Equals(form["METHOD"].ToString().Trim(), "SYNCDATA", StringComparison.OrdinalIgnoreCase);
            // ARGCOUNT was range-checked in ProcessRequestAsync, which has already run. Any value
            // other than empty or "0" counts as carrying messages, and the kick happens whatever
            // ReturnCode the place returned.
            bool hasMessages = form["ARGCOUNT"].ToString() is not ("" or "0");
            if (syncData && hasMessages)
            {
                context.RequestServices.GetService<SignalRPushSignal>()?.Kick();
            }

            // Headers must be set before the body is written, since they cannot change once
            // writing starts.
            context.Response.ContentType = "text/xml";
            context.Response.Headers.CacheControl = "no-cache, no-store";
            context.Response.Headers.Pragma = "no-cache";
            context.Response.Headers.Expires = "0";

            await context.Response.WriteAsync(response.ToXml());
        }
        catch (Exception)
        {
            // Validation failures land here: missing PLACE or METHOD, an over-long field, or an
            // out-of-range count. Status 200 with an exception element lets the legacy client read
            // the error as XML, without echoing exception details.
            context.Response.ContentType = "text/xml";
            context.Response.StatusCode = 200;
            await context.Response.WriteAsync("<exception t=\"Error\" message=\"Request could not be processed.\"></exception>");
        }
    }

    private static bool IsLegacyChatAjaxPath(PathString path)
    {
        var pathText = path.Value ?? "";
        // This is a case-insensitive suffix match, so any prefix works. For example, "/x/CHATAJAX"
        // matches but "/chatajax/" does not.
        return pathText.EndsWith("/ChatAjax.ashx", StringComparison.OrdinalIgnoreCase) ||
               pathText.EndsWith("/ChatAjax2.aspx", StringComparison.OrdinalIgnoreCase) ||
               pathText.EndsWith("/chatajax", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Limits are in characters; a field over its limit makes ReadBoundedField throw rather than
    /// truncate.
    /// </summary>
    private const int MaxPlaceNameLength = 128;
    private const int MaxMethodLength = 32;
    private const int MaxCookieFieldLength = 128;
    private const int MaxIpAddressLength = 50;
    private const int MaxArgCount = 20;
    private const int MaxNvcCount = 50;
    private const int MaxFieldLength = 12000;

    private static async Task<ChatResponse> ProcessRequestAsync(IFormCollection form, ChatPortalService portalService, HttpContext httpContext)
    {
        // Step 1: Extract request data
        string place = ReadBoundedField(form, "PLACE", MaxPlaceNameLength).Trim();
        string method = ReadBoundedField(form, "METHOD", MaxMethodLength).Trim();

        if (string.IsNullOrEmpty(place) || string.IsNullOrEmpty(method))
        {
            throw new InvalidOperationException("Invalid Request!");
        }

        // Step 2: Extract and parse client method arguments
        int argCount = ParseBoundedCount(form["ARGCOUNT"].ToString(), "ARGCOUNT", MaxArgCount);
        // A blank ARGCOUNT yields an empty args array. A missing ARGi is stored as an empty
        // string.
        string[] args = new string[argCount];
        for (int i = 0; i < argCount; i++)
        {
            args[i] = ReadBoundedField(form, $"ARG{i}");
        }

        int nvcCount = ParseBoundedCount(form["NVCCOUNT"].ToString(), "NVCCOUNT", MaxNvcCount);
        var clientNVC = new System.Collections.Specialized.NameValueCollection();
        for (int i = 0; i < nvcCount; i++)
        {
            string key = ReadBoundedField(form, $"KEY{i}");
            string val = ReadBoundedField(form, $"VAL{i}");
            // Pairs with an empty key are dropped, and a repeated key keeps the later value
            // because the indexer replaces it.
            if (!string.IsNullOrEmpty(key))
                clientNVC[key] = val;
        }

        // Step 3: Extract cookie values from form fields
        var cookie = new ChatCookie
        {
            ConnectionId = ReadBoundedField(form, "COOKIE_ConnectionId", MaxCookieFieldLength),
            GuestName = ReadBoundedField(form, "COOKIE_GuestName", MaxCookieFieldLength),
            Password = ReadBoundedField(form, "COOKIE_Password", MaxCookieFieldLength),

        };

        // Missing or unparseable numeric cookie fields leave the ChatCookie defaults instead of
        // failing the request.
        if (int.TryParse(ReadBoundedField(form, "COOKIE_ResponseId", MaxCookieFieldLength), out var rid))
            cookie.ResponseId = rid;

        if (Guid.TryParse(ReadBoundedField(form, "COOKIE_ConnectionKey", MaxCookieFieldLength), out var ck))
            cookie.ConnectionKey = ck;

        var seqStr = ReadBoundedField(form, "COOKIE_Seq", MaxCookieFieldLength);
        // NumberStyles.None accepts only plain digits, so "-1" or " 5" leave AckSeq unset.
        if (long.TryParse(seqStr, System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out long seq))
            cookie.AckSeq = seq;

        // Normalize: null means "no connection"
        if (string.IsNullOrEmpty(cookie.ConnectionId))
            cookie.ConnectionId = null;

        // Step 4: Build identity from cookie + client IP
        string ipAddress = TrimTo(ClientIp.Get(httpContext), MaxIpAddressLength);

        // A blank guest name gets a fresh random one each request: "Guest_" plus 32 hex digits,
        // cut to 10 characters, e.g. "Guest_3f9a".
        string guestName = string.IsNullOrWhiteSpace(cookie.GuestName)
            ? $"Guest_{Guid.NewGuid():N}".Substring(0, 10)
            : cookie.GuestName;

        var identity = new ChatIdentity
        {
            UniqueId = guestName,
            DisplayName = guestName,
            IsAnonymous = true,
            IPAddress = ipAddress
        };

        // Step 5: Look up the in-process place.
        var portalPlace = portalService.Portal.GetPlace(place);
        if (portalPlace is null)
        {
            // An unknown place is a normal reply carrying NOPLACE, not the generic exception
            // element.
            return new ChatResponse { ReturnCode = "NOPLACE" };
        }

        // Step 6: Route to the place manager
        var methodName = method.ToUpperInvariant();
        // Matching uses the upper-cased copy, while the error message echoes the original
        // spelling.
        return methodName switch
        {
            "CONNECT" => await portalPlace.Manager.ConnectAsync(identity, cookie, clientNVC),
            "DISCONNECT" => await portalPlace.Manager.DisconnectAsync(identity, cookie, clientNVC),
            "SYNCDATA" => await portalPlace.Manager.SyncDataAsync(identity, cookie, args, clientNVC),
            _ => new ChatResponse
            {
                ReturnCode = "ERROR",
                ServerMessage = "Unknown method: " + method
            }
        };
    }

    private static string SecurityElement(string text)
    {
        return text
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
    }

    private static int ParseBoundedCount(string rawValue, string fieldName, int max)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return 0;

        // Blank means zero, but a non-numeric, negative or over-max value throws. For example,
        // ARGCOUNT "21" against MaxArgCount 20 fails the whole request.
        if (!int.TryParse(rawValue, out var count) || count < 0 || count > max)
            throw new InvalidOperationException($"{fieldName} is out of range.");

        return count;
    }

    private static string ReadBoundedField(IFormCollection form, string key, int maxLength = MaxFieldLength)
    {
        // An absent key reads as an empty string, and repeated keys are joined with commas before
        // the length check.
        string value = form[key].ToString();
        if (value.Length > maxLength)
            throw new InvalidOperationException($"{key} is too long.");
        return value;
    }

    private static string TrimTo(string value, int maxLength)
    {
        var trimmed = value.Trim();
        // The value is trimmed first, then cut, so a 60-character value keeps its first 50.
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}
