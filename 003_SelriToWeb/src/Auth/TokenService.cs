using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace SelriTo.Web.Auth;

public class TokenService
{
    private readonly JwtSettings _settings;

    public TokenService(IOptions<JwtSettings> settings)
    {
        _settings = settings.Value;
    }

    // The <c>pv</c> claim carries the password fingerprint so a password change revokes
    // any token issued against the old one: it is compared with the live account
    // (via <c>SessionBinding</c>), so a changed password simply stops matching within
    // the cache window. A leaked token still lapses after its own expiry.
    public string GenerateToken(string userId, string displayName, bool isAdmin,
        string? passwordHash, string? signInMethod = null)
    {
        // The signing key is the UTF-8 bytes of SecretKey, so changing SecretKey makes every token
        // already issued fail validation.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_settings.SecretKey));
        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, userId),
            new Claim(ClaimTypes.Name, displayName),
            new Claim("isAdmin", isAdmin ? "True" : "False"),
            new Claim("pv", Web.Util.PasswordFingerprint.Of(passwordHash))
        };

        // Both this role claim and isAdmin are replaced from live state by
        // SessionBinding.ApplyCurrentRights, so they only reflect the account at issue time.
        if (isAdmin)
            claims.Add(new Claim(ClaimTypes.Role, "Admin"));

        // How this session began (e.g. sso), read back by TwoFactorPolicy.IsSsoSession.
        if (!string.IsNullOrEmpty(signInMethod))
            claims.Add(new Claim(TwoFactorPolicy.SignInClaim, signInMethod));

        // The expiry is the outer bound on a token's life: even with a matching pv, it stops being
        // accepted after ExpirationMinutes.
        var token = new JwtSecurityToken(
            issuer: _settings.Issuer,
            audience: _settings.Audience,
            claims: claims,
            expires: DateTime.UtcNow.AddMinutes(_settings.ExpirationMinutes),
            signingCredentials: creds);

        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
