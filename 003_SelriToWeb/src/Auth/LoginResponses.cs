using Microsoft.AspNetCore.Http;
using SelriTo.Core.Domain;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace SelriTo.Web.Auth
{
	public static class LoginResponses
	{
		/// <summary>
		/// The body of a successful login. The shape is defined once here, so that every login
		/// endpoint returns the same fields.
		///
		/// <c>passwordIsDefault</c> and <c>adminPasswordIsDefault</c> tell the client that a demo
		/// password from the install package is still in use, so it can ask for a new one.
		/// </summary>
		public static async Task<object> BuildAsync(HttpContext http, TokenService tokens, SampleUser user, CancellationToken ct, bool viaSso = false)
		{
			// Falls back to the nickname when there is no login name. The token, the session
			// lookup and the reply all use this same value.
			var login = user.LoginName ?? user.NickName;

			// The "sso" marker is passed only for logins through single sign-on.
			var token = tokens.GenerateToken(login, user.NickName, user.IsAdmin == 1, user.Password, viaSso ? "sso" : null);

			var session = await SessionBinding.GetStateAsync(http.RequestServices, login, ct);

			// An account counts as already enrolled only when TOTP is enabled and a non-blank
			// secret is stored.
			var twoFactorRequirement = await TwoFactorPolicy.GetAsync(http.RequestServices, ct);

			return new
			{
				token,
				login,
				nickName = user.NickName,
				email = user.Email,
				isAdmin = user.IsAdmin == 1,
				// The permissions this account holds, so the client can tell what the person is allowed
				// to do without a second request. An administrator holds every permission.
				permissions = user.IsAdmin == 1
					? Permissions.All.Select(p => p.Name).ToArray()
					: session.Permissions.ToArray(),
				passwordIsDefault = SelriTo.Web.Util.SeedCredentials.IsSeedPassword(user.Password),
				adminPasswordIsDefault = SelriTo.Web.Util.SeedCredentials.IsSeedPassword(user.Password),
				// Whether this account must set up two-factor authentication before going on.
				mustEnrolTwoFactor = TwoFactorPolicy.MustEnrol(twoFactorRequirement, user.IsAdmin == 1, user.TotpEnabled && !string.IsNullOrWhiteSpace(user.TotpSecret), viaSso),
			};
		}
	}
}
