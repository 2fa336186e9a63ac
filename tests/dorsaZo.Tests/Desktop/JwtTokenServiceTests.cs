using System.Security.Claims;
using dorsaZo.Desktop.Services;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace dorsaZo.Tests.Desktop;

public class JwtTokenServiceTests
{
    [Fact]
    public async Task AccessToken_PassesApiHostValidation_AndCarriesPhone()
    {
        var jwt = new JwtTokenService();
        var (token, expiresAt) = jwt.GenerateAccessToken("0341234567");

        // The parameters ApiHost gives AddJwtBearer.
        var result = await new JsonWebTokenHandler { MapInboundClaims = true }.ValidateTokenAsync(token,
            new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = JwtTokenService.Issuer,
                ValidAudience = JwtTokenService.Issuer,
                IssuerSigningKey = JwtTokenService.SigningKey,
            });

        Assert.True(result.IsValid, result.Exception?.Message);
        Assert.Equal("0341234567", result.ClaimsIdentity.FindFirst(ClaimTypes.MobilePhone)?.Value);
        Assert.True(expiresAt > DateTime.UtcNow);
        Assert.NotEqual(jwt.GenerateRefreshToken(), jwt.GenerateRefreshToken());
    }
}
