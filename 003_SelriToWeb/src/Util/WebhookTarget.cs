using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SelriTo.Web.Util;

/// <summary>
/// The webhook URL is admin-named, and a worker thread - never an admin request - is the
/// thing that opens the connection. These checks keep that worker away from this host and
/// from private, local or reserved networks, both when the URL is saved and when a
/// delivery connects, and the pinned handler refuses to follow redirects.
/// </summary>
public static class WebhookTarget
{
	public static bool IsPrivateOrLocal(IPAddress address)
	{
		// A v6 mapped v4 is still the v4 host. Unwrap first so 10.0.0.1 cannot slip past
		// the v4 tests below by arriving as ::ffff:10.0.0.1.
		if (address.IsIPv4MappedToIPv6)
			address = address.MapToIPv4();

		if (IPAddress.IsLoopback(address))
			return true;

		// 0.0.0.0 and :: connect to the host's own loopback.
		if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
			return true;

		if (address.AddressFamily == AddressFamily.InterNetwork)
		{
			var b = address.GetAddressBytes();
			// RFC 1918 - 10/8, 172.16/12, 192.168/16.
			if (b[0] == 10) return true;
			if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
			if (b[0] == 192 && b[1] == 168) return true;
			// Link local, and within it the 169.254.169.254 cloud metadata endpoint.
			if (b[0] == 169 && b[1] == 254) return true;
			// Carrier grade NAT, RFC 6598.
			if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;
			// 0/8 resolves to this host on Linux. 0.0.0.0 itself is caught above.
			if (b[0] == 0) return true;
			// Multicast and the reserved 240/4 - no webhook has a reason to be one.
			if (b[0] >= 224) return true;
			return false;
		}

		if (address.AddressFamily == AddressFamily.InterNetworkV6)
		{
			// Site-local fec0::/10 is included along with link-local and multicast.
			if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast)
				return true;

			var b = address.GetAddressBytes();
			// fc00::/7 - unique local, the v6 counterpart of RFC 1918.
			if ((b[0] & 0xfe) == 0xfc)
				return true;

			return false;
		}

		// Any other address family is refused.
		return true;
	}

	/// <summary>
	/// Checked when the address is saved, so the form can refuse a URL that cannot work
	/// instead of queueing deliveries that always will. Deliberately checked again at fire
	/// time in <see cref="ConnectPublicAsync"/> - a name saved yesterday can resolve somewhere
	/// else today.
	/// </summary>
	public static bool Validate(string url, bool allowPrivateTargets, out string reason)
	{
		reason = null;
		if (string.IsNullOrWhiteSpace(url))
		{
			reason = "empty";
			return false;
		}

		if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
		    (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
		{
			reason = "must be an absolute http or https URL";
			return false;
		}

		// With private targets allowed, only the scheme is checked; no name resolution happens.
		if (allowPrivateTargets)
			return true;

		// IdnHost gives the punycode form, and a trailing dot is dropped so "localhost." is still
		// caught.
		var host = uri.IdnHost.Trim().TrimEnd('.').ToLowerInvariant();
		if (host.Length == 0)
		{
			reason = "no host";
			return false;
		}

		// These are refused by name before they ever reach the resolver.
		if (host == "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal) || host.EndsWith(".local", StringComparison.Ordinal))
		{
			reason = "points at this machine or the local network";
			return false;
		}

		// A literal address is checked directly - there is nothing to resolve.
		if (IPAddress.TryParse(host, out var literal))
		{
			if (IsPrivateOrLocal(literal))
			{
				reason = "points at a private, local or reserved address";
				return false;
			}
			return true;
		}

		// A name is only usable if it resolves, and only admissible if *every* address it
		// resolves to is public. "At least one is public" would let an attacker publish
		// records for both a public address and 169.254.169.254, and the client would then
		// be free to land on the bad one.
		IPAddress[] addresses;
		try
		{
			// This lookup is synchronous and blocks the calling thread.
			addresses = Dns.GetHostAddresses(host);
		}
		catch
		{
			reason = "host name does not resolve";
			return false;
		}

		if (addresses.Length == 0)
		{
			reason = "host name does not resolve";
			return false;
		}

		foreach (var address in addresses)
		{
			if (IsPrivateOrLocal(address))
			{
				reason = "host name resolves to a private, local or reserved address";
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// The admissible subset of what a name just resolved to, in the resolver's own order.
	/// Empty means "refuse".
	/// </summary>
	public static IReadOnlyList<IPAddress> Admissible(IEnumerable<IPAddress> resolved, bool allowPrivateTargets)
	{
		// Order is preserved so the socket tries addresses as the resolver ranked them.
		return resolved.Where(a => allowPrivateTargets || !IsPrivateOrLocal(a)).ToList();
	}

	/// <summary>
	/// A pinned handler that resolves the host itself, checks every answer, and then connects
	/// to an IP - not to the name.
	/// </summary>
	/// <remarks>
	/// A separate check and a separate lookup by the client could each get a different answer
	/// from a resolver that rotates records. The connection has to be made to an address this
	/// handler examined.
	/// </remarks>
	public static SocketsHttpHandler CreatePinnedHandler(bool allowPrivateTargets, Func<string, int, bool> trustedHost = null)
	{
		// Private targets allowed: nothing to pin, but redirects are still not followed.
		if (allowPrivateTargets)
			return new SocketsHttpHandler { AllowAutoRedirect = false };

		// The callback runs per new connection, so every connection is rechecked, not only the
		// first.
		return new SocketsHttpHandler
		{
			AllowAutoRedirect = false,
			// No proxy: the connection must go to the addresses checked in ConnectCallback.
			UseProxy = false,
			ConnectCallback = (context, ct) => ConnectPublicAsync(context.DnsEndPoint, trustedHost, ct)
		};
	}

	/// <summary>
	/// Connect to a resolved host, but only after every address it resolves to has been
	/// checked.
	/// </summary>
	/// <remarks>
	/// The socket is handed the admissible subset in the resolver's own order and walks it
	/// itself, so a v6 address that does not connect falls through to the v4 one.
	/// </remarks>
	public static async ValueTask<Stream> ConnectPublicAsync(DnsEndPoint endPoint, Func<string, int, bool> trustedHost, CancellationToken ct)
	{
		// A literal host skips DNS but still goes through the same address check.
		var resolved = IPAddress.TryParse(endPoint.Host, out var literal)
			// Already an address - nothing to resolve.
			? new[] { literal }
			: await Dns.GetHostAddressesAsync(endPoint.Host, ct);

		// The trusted-host callback can allow private addresses for one host and port; with none,
		// private is refused.
		var allowPrivate = trustedHost?.Invoke(endPoint.Host, endPoint.Port) ?? false;
		var admissible = Admissible(resolved, allowPrivate);

		// Nothing admissible means every candidate was private. Refuse rather than walk
		// into a host that was never checked.
		if (admissible.Count == 0)
			throw new HttpRequestException($"Refused to connect to {endPoint.Host}: private, local or reserved address.");

		// The socket is closed here on any failure; on success the NetworkStream owns it.
		var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
		try
		{
			await socket.ConnectAsync(admissible.ToArray(), endPoint.Port, ct);
			return new NetworkStream(socket, ownsSocket: true);
		}
		catch
		{
			socket.Dispose();
			throw;
		}
	}
}
