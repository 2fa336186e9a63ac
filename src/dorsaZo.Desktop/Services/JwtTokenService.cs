using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Issues the station's own tokens: a signed access token carrying the account phone as
/// <see cref="ClaimTypes.MobilePhone"/> (read by every controller and by SyncHub), and random
/// refresh tokens that the callers store on the account.
/// </summary>
public class JwtTokenService
{
    /// <summary>Issuer and audience of every token; ApiHost validates both against it.</summary>
    public const string Issuer = "dorsaZo.Desktop";

    /// <summary>The key tokens are signed with and ApiHost validates them with.</summary>
    public static readonly SymmetricSecurityKey SigningKey =
        new(Encoding.UTF8.GetBytes("CHANGE_ME_LOCAL_JWT_SIGNING_KEY_MIN_32_CHARS"));

    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

    public (string Token, DateTime ExpiresAt) GenerateAccessToken(string phone)
    {
        var expiresAt = DateTime.UtcNow.Add(AccessTokenLifetime);
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = Issuer,
            Subject = new ClaimsIdentity([new Claim(ClaimTypes.MobilePhone, phone)]),
            Expires = expiresAt,
            SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256),
        });
        return (token, expiresAt);
    }

    public string GenerateRefreshToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
}
