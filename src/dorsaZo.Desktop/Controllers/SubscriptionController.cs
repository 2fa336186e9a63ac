/*
 * Serves authenticated HTTP endpoints under api/subscription for reading and refreshing
 * subscription state, listing plans, dismissing the trial reminder, and reading or updating this
 * machine's app preferences. Every action first requires a mobile phone claim on the caller and
 * answers 401 without it. Subscription status is always assembled by the status service, while
 * local settings live in the single CloudConfigs row with key 1.
 */
using System.Security.Claims;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

[ApiController]
[Route("api/subscription")]
[Authorize]
public class SubscriptionController : ControllerBase
{
    private readonly DesktopDbContext _db;
    private readonly SubscriptionStatusService _status;
    private readonly CloudApiClient _cloud;

    public SubscriptionController(DesktopDbContext db, SubscriptionStatusService status, CloudApiClient cloud)
    {
        _db = db;
        _status = status;
        _cloud = cloud;
    }

    [HttpGet("status")]
    public async Task<ActionResult<SubscriptionStatusDto>> GetStatus()
    {
        // The Authorize attribute alone lets through an identity lacking this claim, so the
        // explicit check is what turns it away.
        if (User.FindFirstValue(ClaimTypes.MobilePhone) == null) return Unauthorized();
        var s = await _status.BuildAsync();
        return Ok(s);
    }

    /// <summary>Vérifie l'état de l'abonnement contre le cloud.</summary>
    [HttpPost("verify")]
    public async Task<ActionResult<SubscriptionStatusDto>> Verify()
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) == null) return Unauthorized();
        var result = await _cloud.ConnectAsync(true, false);
        // Connection outcomes map to distinct responses: a lock conflict gives 409, NeedsUser
        // gives 503 with state needs_user so the client can prompt for an account link, and any
        // other non-Ok result gives a generic 503.
        if (result == CloudConnectionResult.LockConflict) return Conflict(new LockConflictInfo { LockConflict = true });
        if (result == CloudConnectionResult.NeedsUser)
            return StatusCode(503, new { error = "Connexion au serveur impossible. Connectez ce poste au compte cloud.", state = "needs_user" });
        if (result != CloudConnectionResult.Ok)
            return StatusCode(503, new { error = "Connexion au serveur impossible. Vérifiez votre connexion Internet, puis réessayez." });
        // The cloud check runs only after a successful connect, and the status is built afterwards
        // so the response reflects the refreshed data.
        await _cloud.CheckSubscriptionAsync();
        var s = await _status.BuildAsync();
        return Ok(s);
    }

    [HttpGet("plans")]
    public async Task<ActionResult<List<SubscriptionPlanDto>>> GetPlans()
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) == null) return Unauthorized();
        var plans = await _cloud.GetPlansAsync();
        return Ok(plans);
    }

    [HttpPost("trial-reminder")]
    public async Task<ActionResult> DismissTrialReminder()
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) == null) return Unauthorized();
        // The local flag is saved before the cloud call, so if that call throws, the reminder
        // stays dismissed on this machine.
        var cfg = await _db.CloudConfigs.FindAsync(1);
        if (cfg == null) return NotFound();
        cfg.TrialReminderShown = true;
        await _db.SaveChangesAsync();
        await _cloud.DismissTrialReminderAsync();
        return Ok();
    }

    /// <summary>Préférences d'application du poste (lancement au démarrage de l'ordinateur, réduction dans la barre des tâches).</summary>
    [HttpGet("shop-prefs")]
    public async Task<ActionResult<ShopPrefsDto>> GetShopPrefs()
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) == null) return Unauthorized();
        var cfg = await _db.CloudConfigs.FindAsync(1);
        // A missing row yields defaults (launch false, minimize true) here, whereas the update
        // action answers 404.
        return Ok(new ShopPrefsDto
        {
            LaunchOnStartup = cfg?.LaunchOnStartup ?? false,
            MinimizeToTray = cfg?.MinimizeToTray ?? true
        });
    }

    [HttpPut("shop-prefs")]
    public async Task<ActionResult<ShopPrefsDto>> UpdateShopPrefs([FromBody] ShopPrefsUpdateDto req)
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) == null) return Unauthorized();
        var cfg = await _db.CloudConfigs.FindAsync(1);
        if (cfg == null) return NotFound();
        // A null field leaves that setting unchanged; enabling or disabling launch also updates
        // Windows autostart at once, before the database save.
        if (req.LaunchOnStartup is bool launchOnStartup) { cfg.LaunchOnStartup = launchOnStartup; WindowsAutostart.SetEnabled(launchOnStartup); }
        if (req.MinimizeToTray is bool m) cfg.MinimizeToTray = m;
        await _db.SaveChangesAsync();
        return Ok(new ShopPrefsDto { LaunchOnStartup = cfg.LaunchOnStartup, MinimizeToTray = cfg.MinimizeToTray });
    }
}
