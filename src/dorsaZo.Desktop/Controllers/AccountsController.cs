/*
 * Registers a local account and issues its tokens, and separately fetches a device-link QR from
 * the cloud for a signed-in caller. Register normalizes the phone and alias, rejects duplicates,
 * and stores a salted hash of the PIN hash the client sends. When config row 1 exists, it also
 * copies the phone and an encrypted PIN hash there. It saves twice, first the account and config
 * and then the refresh token, and finally marks LicenseCache as onboarded.
 */
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Core.Entities;
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

[ApiController]
[Route("api/accounts")]
public class AccountsController(DesktopDbContext db, JwtTokenService jwt) : ControllerBase
{
    [HttpPost("register")]
    public async Task<ActionResult<LoginResponse>> Register(RegisterRequest request)
    {
        // Kept in the form login looks up and cloud-login stores: digits only.
        request.Phone = LoginAliasRules.Digits(request.Phone);
        // The alias is normalized before validation, so the same cleaned value is checked, tested
        // for uniqueness and stored; an empty alias passes through and ends up as null.
        var alias = LoginAliasRules.Normalize(request.LoginAlias);
        var aliasError = LoginAliasRules.Validate(alias);
        if (aliasError is not null)
            return BadRequest(new { code = "invalid_alias", message = aliasError });

        // FindAsync looks the phone up as the key, so it must already be reduced to digits here to
        // match existing rows.
        if (await db.CloudAccounts.FindAsync(request.Phone) is not null)
            return Conflict(new { code = "account_exists", message = "Ce numéro est déjà associé à un compte." });

        if (!string.IsNullOrEmpty(alias) && await db.CloudAccounts.AnyAsync(a => a.LoginAlias == alias))
            return Conflict(new { code = "alias_taken", message = "Cet identifiant est déjà utilisé." });

        var salt = PasswordHasher.GenerateSalt();
        // The client sends a PIN hash, not a PIN; it is hashed again with a new per-account salt,
        // and both are stored.
        var pinHash = PasswordHasher.HashPin(request.PinHash, salt);

        var account = new CloudAccount
        {
            Phone = request.Phone,
            PinHash = pinHash,
            PinSalt = salt,
            LoginAlias = string.IsNullOrEmpty(alias) ? null : alias
        };
        db.CloudAccounts.Add(account);

        var cloudConfig = await db.CloudConfigs.FindAsync(1);
        if (cloudConfig is not null)
        {
            cloudConfig.AccountPhone = request.Phone;
            // The config keeps the unsalted client hash in encrypted form, separate from the
            // salted copy on the account.
            cloudConfig.ServerPinHashEncrypted = CloudConnectionService.EncryptPinHash(request.PinHash);
        }

        await db.SaveChangesAsync();

        // Tokens are issued only after the first save succeeds, so a conflict or database error
        // returns before any token exists.
        var (token, expiresAt) = jwt.GenerateAccessToken(account.Phone);
        var refreshToken = jwt.GenerateRefreshToken();
        account.RefreshToken = refreshToken;
        // The refresh token lasts 7 days, whatever expiry the access token gets.
        account.TokenExpiresAt = DateTime.UtcNow.AddDays(7);
        await db.SaveChangesAsync();

        LicenseCache.IsOnboarded = true;

        return Ok(new LoginResponse
        {
            AccessToken = token,
            RefreshToken = refreshToken,
            ExpiresAt = expiresAt,
            AccountPhone = account.Phone,
            AccountAlias = account.LoginAlias ?? ""
        });
    }

    [Authorize]
    [HttpPost("device-link-qr")]
    public async Task<ActionResult<DeviceLinkQrResponse>> DeviceLinkQr(
        [FromServices] CloudApiClient cloud)
    {
        // A null result from the cloud becomes a 502 with a plain message instead of an empty 200.
        var qr = await cloud.GetDeviceLinkQrAsync(true, Environment.MachineName);
        if (qr is null)
            return StatusCode(502, "Impossible d'obtenir le jeton de liaison depuis le cloud. Vérifiez la connexion.");

        return Ok(qr);
    }
}
