using System.Net;
using Microsoft.AspNetCore.Http;

namespace SelriTo.Web.Util;

/// <summary>
/// Reads the caller's address from the connection - the same value ForwardedHeaders resolves through configured
/// proxies into <see cref="HttpContext.Connection"/>. Never parses headers itself: a client-sent X-Forwarded-For or
/// Forwarded value says nothing about who the request came from.
/// </summary>
public static class ClientIp
{
    public const string Unknown = "0.0.0.0";

    /// <summary>
    /// The caller's address in a form that round-trips through <see cref="IPAddress.Parse(string)"/>; an address the
    /// stack cannot report yields <see cref="Unknown"/>.
    /// </summary>
    public static string Get(HttpContext? context)
    {
        // RemoteIpAddress holds whatever the forwarded-headers middleware resolved; a missing
        // context or address yields Unknown.
        var address = context?.Connection.RemoteIpAddress;
        if (address is null)
        {
            return Unknown;
        }

        // An IPv4 peer surfaces on a dual-stack listener as ::ffff:a.b.c.d; both spellings are the same host.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        return string.IsNullOrWhiteSpace(address.ToString()) ? Unknown : address.ToString();
    }

    /// <summary>
    /// The caller's address, or null when the stack cannot report one.
    /// </summary>
    public static string? GetOrNull(HttpContext? context)
    {
        var ip = Get(context);
        return ip == Unknown ? null : ip;
    }
}
