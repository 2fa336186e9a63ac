using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Hubs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace dorsaZo.Desktop.Controllers;

/// <summary>
/// Proxy station → cloud pour la gestion de licence (statut réel, essai, activation par code).<br/>
/// La station ne calcule jamais l'essai localement : elle interroge le cloud (source unique).
/// </summary>
[ApiController]
[Route("api/license")]
[Authorize]
public class LicenseController : ControllerBase
{
    private readonly CloudApiClient _cloud;
    private readonly DesktopDbContext _db;
    private readonly NotificationService _notifications;
    private readonly IHubContext<SyncHub, ISyncHubClient> _hub;

    public LicenseController(CloudApiClient cloud, DesktopDbContext db, NotificationService notifications, IHubContext<SyncHub, ISyncHubClient> hub)
    {
        _cloud = cloud;
        _db = db;
        _notifications = notifications;
        _hub = hub;
    }

    /// <summary>Statut réel depuis le cloud (jours restants, état). Ignore la coupure (consultation).</summary>
    [HttpGet("status")]
    public async Task<ActionResult<AccountLicenseDto>> GetStatus()
    {
        // The status check is forced past the reconnect back-off so the remaining days can still be
        // read while the station is cut off; it only reads and changes nothing.
        var (s, err) = await _cloud.GetLicenseStatusAsync(force: true);
        return s != null ? Ok(s) : ErrorResult(err);
    }

    /// <summary>Démarre l'essai via le cloud.</summary>
    [HttpPost("start-trial")]
    public async Task<ActionResult<AccountLicenseDto>> StartTrial([FromBody] LicenseTrialRequest request)
    {
        // The null-conditional check also rejects a missing body, so request is known to be
        // non-null below.
        if (string.IsNullOrEmpty(request?.LicenseKind))
            return BadRequest(new { Error = "Type de licence manquant." });

        var (result, err) = await _cloud.StartTrialAsync(request.LicenseKind);
        return result != null ? Ok(result) : ErrorResult(err);
    }

    /// <summary>Change le type d'essai via le cloud.</summary>
    [HttpPost("switch-trial")]
    public async Task<ActionResult<AccountLicenseDto>> SwitchTrial([FromBody] LicenseTrialRequest request)
    {
        if (string.IsNullOrEmpty(request?.LicenseKind))
            return BadRequest(new { Error = "Type de licence manquant." });

        var (result, err) = await _cloud.SwitchTrialAsync(request.LicenseKind);
        return result != null ? Ok(result) : ErrorResult(err);
    }

    /// <summary>Application d'un code licence imprimé (activation). Le poste doit synchroniser ensuite.</summary>
    [HttpPost("redeem")]
    public async Task<ActionResult<AccountLicenseDto>> Redeem([FromBody] RedeemLicenseRequest request)
    {
        if (string.IsNullOrEmpty(request?.Code))
            return BadRequest(new { Error = "Code manquant." });

        // On failure the cloud's own error text, if any, becomes a 400; without one it becomes a
        // 503 through ErrorResult.
        var (result, err) = await _cloud.RedeemLicenseAsync(request.Code, request.Surface);
        if (result == null) return ErrorResult(err);
        // The sync is requested right after a successful redeem and before the notification, so
        // the new licence takes effect even if the notification step throws.
        LicenseCache.RequestSync(); // re-synchronise la licence tout de suite

        // Notification « Code activé » pour le tableau de bord en temps réel
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone) ?? "";
        try
        {
            // The licence kind for the message is read from the local config row with key 1; if
            // the row is missing, DisplayName receives an empty string.
            var cfg = await _db.CloudConfigs.FindAsync(1);
            await _notifications.CreateAsync(phone, "payment_confirmed", "Code activé",
                $"Votre licence {LicenseProducts.DisplayName(cfg?.LicenseKind ?? "")} a été débloquée par code.", "/license", true);
            // An empty phone still creates the stored notification, but there is no group to push
            // to, so the real-time signal is skipped.
            if (!string.IsNullOrEmpty(phone))
                await _hub.Clients.Group($"local_{phone}").PaymentConfirmed();
        }
        catch { /* notif best-effort: l'activation prime */ }

        // The activation result is returned whether or not the notification and push succeeded.
        return Ok(result);
    }

    /// <summary>
    /// A non-empty server error means the cloud answered and refused the action, so it becomes a
    /// 400; otherwise the cloud was not reached and the 503 carries the reason from the last
    /// connection attempt.
    /// </summary>
    private ActionResult ErrorResult(string? serverError = null)
    {
        // Le cloud a bien répondu (400 passé tel quel — actions incompatibles, etc.).
        if (!string.IsNullOrEmpty(serverError))
            return BadRequest(new { Error = serverError });

        return StatusCode(503, new { Error = ErrorMessage, State = ErrorState });
    }

    /// <summary>
    /// The cases here and in ErrorMessage must stay in step, so the state code and the text always
    /// describe the same condition; any other result counts as offline.
    /// </summary>
    private static string ErrorState
        => CloudConnectionService.LastResult switch
        {
            CloudConnectionResult.NeedsUser => "needs_user",
            CloudConnectionResult.LockConflict => "lock_conflict",
            _ => "offline",
        };

    private static string ErrorMessage
        => CloudConnectionService.LastResult switch
        {
            CloudConnectionResult.NeedsUser => "Compte cloud non lié. Connectez ce poste à votre compte pour continuer.",
            CloudConnectionResult.LockConflict => "Un autre poste est déjà actif pour ce compte. Remplacez-le pour continuer.",
            _ => "Serveur cloud injoignable. Vérifiez votre connexion Internet et réessayez.",
        };
}

/// <summary>Requête de changement de type d'essai.</summary>
public class LicenseTrialRequest
{
    public string LicenseKind { get; set; } = "";
}
