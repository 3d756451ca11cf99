using System.Collections.Specialized;
using System.Globalization;
using System.Xml;
using SelriTo.Core;
using SelriTo.Core.Portal;
using SelriTo.Web.Services;
using SelriTo.Web.Util;
using Microsoft.AspNetCore.Http;

namespace SelriTo.Web.Legacy;

/// <summary>
/// Intercepts requests to ChatAjax.ashx, parses the form data, calls ChatManager,
/// serializes the ChatResponse to XML, and writes the result back in the response.
/// </summary>
public class ChatAjaxMiddleware
{
    private readonly RequestDelegate _next;
    private const int MaxPlaceNameLength = 128;
    private const int MaxMethodLength = 32;
    /// <summary>
    /// All lengths are in characters. A longer field throws, and the client gets the generic error
    /// XML.
    /// </summary>
    private const int MaxCookieFieldLength = 128;

    // IPv4 text peaks at 15 chars; IPv6 incl. v4-mapped `::ffff:255.255.255.255` peaks at 45.
    // Cap the resolved client IP at 50 to leave room for IPv6 while still bounding memory.
    private const int MaxIpAddressLength = 50;
    /// <summary>
    /// ARGCOUNT 20 reads ARG0 through ARG19.
    /// </summary>
    private const int MaxArgCount = 20;
    private const int MaxNvcCount = 50;
    private const int MaxFieldLength = 12_000;

    public ChatAjaxMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, ChatPortalService portalService)
    {
        // This path test is narrower than WidgetOriginGuard.IsLegacyPath. It matches suffixes
        // only, so "/chatajax/x" is origin-gated but not handled here.
        if (!IsLegacyChatAjaxPath(context.Request.Path) || context.Request.Method != "POST")
        {
            await _next(context);
            return;
        }

        try
        {
            // A body that is not form-encoded throws here and is answered with the error XML.
            var form = await context.Request.ReadFormAsync();
            var response = await ProcessRequestAsync(form, portalService, context);
            // Kick the push signal after every call except a SYNCDATA without arguments.
            var isSyncData = string.Equals(
                form["METHOD"].ToString().Trim(), "SYNCDATA", StringComparison.OrdinalIgnoreCase);
            // The test uses the raw ARGCOUNT text, so " 0" or "00" still kicks. It runs after any
            // reply, including NOPLACE or ERROR, but not after an exception.
            if (!isSyncData || form["ARGCOUNT"].ToString() is not ("" or "0"))
            {
                // No-op when the signal is not registered.
                context.RequestServices.GetService<SignalRPushSignal>()?.Kick();
            }

            context.Response.ContentType = "text/xml";
            context.Response.Headers.CacheControl = "no-cache, no-store";
            context.Response.Headers.Pragma = "no-cache";
            context.Response.Headers.Expires = "0";
            await context.Response.WriteAsync(response.ToXml());
        }
        catch (Exception)
        {
            // Every failure, including validation throws, becomes a 200 with a fixed message. The
            // legacy client then parses an exception element, and no exception detail reaches it.
            context.Response.ContentType = "text/xml";
            context.Response.StatusCode = StatusCodes.Status200OK;
            await context.Response.WriteAsync("<exception t=\"Error\" message=\"Request could not be processed.\"></exception>");
        }
    }

    private static bool IsLegacyChatAjaxPath(PathString path)
    {
        var value = path.Value ?? string.Empty;

        return value.EndsWith("/ChatAjax.ashx", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith("/ChatAjax2.aspx", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith("/chatajax", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<ChatResponse> ProcessRequestAsync(
        IFormCollection form,
        ChatPortalService portalService,
        HttpContext httpContext)
    {
        // Length is checked before trimming, so surrounding whitespace counts toward the 128.
        var placeName = ReadBoundedField(form, "PLACE", MaxPlaceNameLength).Trim();
        // METHOD is dispatched case-insensitively. An unknown name gets an ERROR reply that echoes
        // it.
        var method = ReadBoundedField(form, "METHOD", MaxMethodLength).Trim();

        if (string.IsNullOrEmpty(placeName) || string.IsNullOrEmpty(method))
            throw new InvalidOperationException("Invalid Request!");

        // Parse legacy argument payload. ARGCOUNT declares how many ARG<i>
        // fields the client sent; NVCCOUNT declares the KEY<i>/VAL<i> pairs.
        // Absent or empty counts degrade to zero.
        var argCount = ParseBoundedCount(form["ARGCOUNT"].ToString(), "ARGCOUNT", MaxArgCount);
        // The count is bounded before allocating, so the array never exceeds 20 or 50 slots.
        var args = new string[argCount];
        for (int i = 0; i < argCount; i++)
            args[i] = ReadBoundedField(form, $"ARG{i}");

        var nvcCount = ParseBoundedCount(form["NVCCOUNT"].ToString(), "NVCCOUNT", MaxNvcCount);
        var nvc = new NameValueCollection();
        for (int i = 0; i < nvcCount; i++)
        {
            var key = ReadBoundedField(form, $"KEY{i}");
            var value = ReadBoundedField(form, $"VAL{i}");
            // Empty keys are dropped. A repeated key keeps the value from the highest index.
            if (!string.IsNullOrEmpty(key))
                nvc[key] = value;
        }

        var cookie = new ChatCookie
        {
            ConnectionId = ReadBoundedField(form, "COOKIE_ConnectionId", MaxCookieFieldLength),
            GuestName = ReadBoundedField(form, "COOKIE_GuestName", MaxCookieFieldLength),
            Password = ReadBoundedField(form, "COOKIE_Password", MaxCookieFieldLength)
        };

        // An empty or non-numeric value leaves ResponseId at its default.
        if (int.TryParse(ReadBoundedField(form, "COOKIE_ResponseId", MaxCookieFieldLength), out var responseId))
            cookie.ResponseId = responseId;

        if (Guid.TryParse(ReadBoundedField(form, "COOKIE_ConnectionKey", MaxCookieFieldLength), out var connectionKey))
            cookie.ConnectionKey = connectionKey;

        // The acknowledged sequence is an unsigned invariant decimal; an empty or
        // malformed value leaves AckSeq null.
        if (long.TryParse(ReadBoundedField(form, "COOKIE_Seq", MaxCookieFieldLength),
                NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
        {
            cookie.AckSeq = seq;
        }

        // Sentinel: if ConnectionId is empty, treat as null
        if (string.IsNullOrEmpty(cookie.ConnectionId))
            cookie.ConnectionId = null;

        // Build anonymous identity: the guest name from the cookie, or a generated
        // "Guest_xxxx" name when none was sent; the IP is the resolved client IP.
        var guestIp = TrimTo(ClientIp.Get(httpContext), MaxIpAddressLength);
        // A blank or whitespace name gets a fresh name on every call, e.g. "Guest_3f9a" (first
        // four hex digits of a new GUID). Calls without a name therefore never share one.
        var guestName = !string.IsNullOrWhiteSpace(cookie.GuestName)
            ? cookie.GuestName
            : "Guest_" + Guid.NewGuid().ToString("N")[..4];
        var identity = new ChatIdentity
        {
            UniqueId = guestName,
            DisplayName = guestName,
            IsAnonymous = true,
            IPAddress = guestIp
        };

        // Resolve the place
        var place = portalService.Portal.GetPlace(placeName);
        // An unknown place is a normal NOPLACE reply, not an exception.
        if (place == null)
            return new ChatResponse { ReturnCode = "NOPLACE" };

        // Dispatch to the correct method.
        return method.ToUpperInvariant() switch
        {
            "CONNECT" =>
                await place.Manager.ConnectAsync(identity, cookie, nvc),

            "DISCONNECT" =>
                await place.Manager.DisconnectAsync(identity, cookie, nvc),

            "SYNCDATA" =>
                await place.Manager.SyncDataAsync(identity, cookie, args, nvc),

            _ => new ChatResponse
            {
                ReturnCode = "ERROR",
                ServerMessage = $"Unknown method: {method}"
            }
        };
    }

    private static string SecurityElement(string text) =>
        text.Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");

    private static int ParseBoundedCount(string rawValue, string fieldName, int max)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
            return 0;
        // A count that is non-numeric, negative or above max throws: with max 20, "20" passes and
        // "21" throws.
        if (!int.TryParse(rawValue, out var parsed) || parsed < 0 || parsed > max)
            throw new InvalidOperationException($"{fieldName} is out of range.");

        return parsed;
    }

    private static string ReadBoundedField(IFormCollection form, string key, int maxLength = MaxFieldLength)
    {
        // A missing key reads as an empty string. Repeated keys are joined with commas, and the
        // joined length is what gets checked.
        var value = form[key].ToString();
        if (value.Length > maxLength)
            throw new InvalidOperationException($"{key} is too long.");

        return value;
    }

    /// <summary>
    /// Trims a value and truncates it to <paramref name="maxLength"/> characters.
    /// </summary>
    private static string TrimTo(string value, int maxLength)
    {
        var trimmed = value.Trim();
        // Example: a 60-character value keeps its first 50 characters after trimming.
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}

public static class ChatAjaxMiddlewareExtensions
{
    public static IApplicationBuilder UseLegacyChatAjax(this IApplicationBuilder app)
    {
        return app.UseMiddleware<ChatAjaxMiddleware>();
    }
}
