/*
 * Issues access and refresh tokens for portal accounts found by phone number or alias, renews
 * refresh tokens, and clears them on logout. Login checks the PIN against the stored hash and
 * salt. It then keeps the account's refresh token unless it has expired. Refresh accepts only a
 * stored, unexpired refresh token and replaces it with a new one. Logout blanks it. All three
 * endpoints share the account's RefreshToken and TokenExpiresAt, saved through DesktopDbContext.
 */
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

/// <summary>
/// Sécurité portail — pas compte opérateur POS.
/// </summary>
[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    private readonly DesktopDbContext _db;
    private readonly JwtTokenService _jwt;

    public AuthController(DesktopDbContext db, JwtTokenService jwt)
    {
        _db = db;
        _jwt = jwt;
    }

    [HttpPost("login")]
    public async Task<ActionResult<LoginResponse>> Login(LoginRequest request)
    {
        var account = await ResolveAccountAsync(request.Phone);

        // An unknown identifier and a wrong PIN return the same 401 message, so the response does
        // not say which check failed.
        if (account == null || !PasswordHasher.VerifyPin(request.PinHash, account.PinHash, account.PinSalt))
            return Unauthorized("Identifiant ou PIN incorrect.");

        var (token, expiresAt) = _jwt.GenerateAccessToken(account.Phone);

        // Renouvellement du refresh token si nécessaire
        if (account.TokenExpiresAt <= DateTime.UtcNow)
        {
            // A still-valid refresh token is kept, so repeated logins return the same one. After
            // logout, TokenExpiresAt is DateTime.MinValue, so the next login always creates a new
            // token.
            account.RefreshToken = _jwt.GenerateRefreshToken();
            account.TokenExpiresAt = DateTime.UtcNow.AddDays(7);
        }

        // This call saves a renewed refresh token; it runs even when nothing changed.
        await _db.SaveChangesAsync();

        return Ok(new LoginResponse
        {
            AccessToken = token,
            RefreshToken = account.RefreshToken ?? "",
            ExpiresAt = expiresAt,
            AccountPhone = account.Phone,
            AccountAlias = account.LoginAlias ?? ""
        });
    }

    /// <summary>Compte portail : téléphone ou alias (mode hors ligne).</summary>
    private async Task<CloudAccount?> ResolveAccountAsync(string identifier)
    {
        // An identifier recognised as a phone number is reduced to its digits and matched against
        // Phone. Any other identifier is normalised and matched against LoginAlias.
        if (LoginAliasRules.IsPhone(identifier))
        {
            var digits = LoginAliasRules.Digits(identifier);
            return await _db.CloudAccounts.FirstOrDefaultAsync(a => a.Phone == digits);
        }

        var alias = LoginAliasRules.Normalize(identifier);
        return await _db.CloudAccounts.FirstOrDefaultAsync(a => a.LoginAlias == alias);
    }

    [HttpPost("refresh")]
    public async Task<ActionResult<LoginResponse>> Refresh(RefreshTokenRequest request)
    {
        var account = await _db.CloudAccounts
            .FirstOrDefaultAsync(a => a.RefreshToken == request.RefreshToken);

        if (account == null || account.TokenExpiresAt <= DateTime.UtcNow)
            return Unauthorized("Refresh token invalide ou expiré.");

        var (token, expiresAt) = _jwt.GenerateAccessToken(account.Phone);

        // Nouveau refresh token rotation
        var newRefresh = _jwt.GenerateRefreshToken();
        // The old token is overwritten, so each refresh token works for a single refresh.
        account.RefreshToken = newRefresh;
        account.TokenExpiresAt = DateTime.UtcNow.AddDays(7);
        await _db.SaveChangesAsync();

        return Ok(new LoginResponse
        {
            AccessToken = token,
            RefreshToken = newRefresh,
            ExpiresAt = expiresAt,
            AccountPhone = account.Phone,
            AccountAlias = account.LoginAlias ?? ""
        });
    }

    [HttpPost("logout")]
    public async Task<ActionResult> Logout(RefreshTokenRequest request)
    {
        var account = await _db.CloudAccounts
            .FirstOrDefaultAsync(a => a.RefreshToken == request.RefreshToken);

        if (account != null)
        {
            // With the expiry set to MinValue, a later refresh fails the expiry check. An unknown
            // token still returns 200.
            account.RefreshToken = "";
            account.TokenExpiresAt = DateTime.MinValue;
            await _db.SaveChangesAsync();
        }

        return Ok();
    }
}
