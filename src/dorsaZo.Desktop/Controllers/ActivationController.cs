/*
 * Serves the subscription activation flow for callers whose token carries a mobile-phone claim.
 * GetOptions merges cloud plans and payment methods with locally configured mobile-money services
 * and active paired devices. It marks each SIM available only when its operator has both a payment
 * number and a USSD transfer template. Start records a pending payment unless the subscription is
 * already active or in grace. BuildUssd repeats the same per-operator checks for one chosen SIM
 * and returns the dialable code. Every match between SIMs, payment methods and services is by
 * exact operator name.
 */
using System.Security.Claims;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

[ApiController]
[Route("api/activation")]
[Authorize]
public class ActivationController(DesktopDbContext db, CloudApiClient cloud) : ControllerBase
{
    [HttpGet("options")]
    public async Task<ActionResult<ActivationOptionsDto>> GetOptions()
    {
        // [Authorize] alone does not require this claim, so a valid token without a mobile-phone
        // claim still gets 401.
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null)
            return Unauthorized();

        var plans = await cloud.GetPlansAsync();
        var paymentMethods = await cloud.GetPaymentMethodsAsync(false);

        // Active MOBILEMONEY services with their USSD transfer template
        var depositServices = await db.DesktopOperators
            .SelectMany(o => o.Services)
            .Where(s => s.Type == "MOBILEMONEY" && s.IsActive)
            .Select(s => new { Name = s.Operator.Name, s.UssdTransferTemplate })
            .ToListAsync();

        var devices = await db.PairedDevices
            .Include(d => d.Sims)
            .Where(d => d.Status == "Active")
            .ToListAsync();

        return Ok(new ActivationOptionsDto
        {
            Plans = plans,
            Devices = devices.Select(d => new ActivationRelayDeviceDto
            {
                MediaDrmId = d.MediaDrmId,
                DeviceName = d.DeviceName,
                LastSeenAt = d.LastSeenAt,
                Sims = d.Sims.Select(sim =>
                {
                    // Only the first method and service with the SIM's exact operator name count;
                    // any later duplicates are ignored.
                    var method = paymentMethods.FirstOrDefault(m => m.OperatorName == sim.OperatorName);
                    var ds = depositServices.FirstOrDefault(s => s.Name == sim.OperatorName);
                    var hasMethod = method is not null && !string.IsNullOrEmpty(method.BrivoliaNumber);
                    var hasTransfer = !string.IsNullOrEmpty(ds?.UssdTransferTemplate);
                    // The number is checked before the template. If the method exists with an
                    // empty number, the SIM is unavailable with the number reason even when a
                    // template exists. With both present, Available is true and the reason is
                    // null.
                    return new ActivationRelaySimDto
                    {
                        SlotIndex = sim.SlotIndex,
                        OperatorName = sim.OperatorName,
                        PhoneNumber = sim.PhoneNumber,
                        Available = hasMethod && hasTransfer,
                        UnavailableReason = !hasMethod
                            ? "Pas de numéro dorsaZo configuré pour cet opérateur."
                            : !hasTransfer ? "Aucune formule de paiement configurée pour cet opérateur." : null
                    };
                }).ToList()
            }).ToList()
        });
    }

    [HttpPost("start")]
    public async Task<ActionResult> Start([FromBody] ActivationStartRequest request)
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null)
            return Unauthorized();

        var config = await db.CloudConfigs.FindAsync(1);
        if (config is null)
            return BadRequest(new { message = "Configuration introuvable." });

        // Mark payment intent only when not already entitled.
        var entitled = config.SubscriptionStatus is "active" or "grace";
        // For example, a status of "grace" leaves any earlier pending fields untouched, while
        // "expired" or null overwrites them with now and the requested plan.
        if (!entitled)
        {
            config.PaymentPendingAt = DateTime.UtcNow;
            config.PaymentPendingPlan = request.Plan;
        }

        // Saving and returning 200 happen even when nothing was marked, so callers cannot tell the
        // two cases apart.
        await db.SaveChangesAsync();
        return Ok();
    }

    [HttpPost("ussd")]
    public async Task<ActionResult<ActivationUssdResponse>> BuildUssd([FromBody] ActivationUssdRequest request)
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null)
            return Unauthorized();

        var plans = await cloud.GetPlansAsync();
        // The plan is matched by its exact key against the live cloud list; an unknown key gives
        // 400.
        var plan = plans.FirstOrDefault(p => p.Plan == request.Plan);
        if (plan is null)
            return BadRequest(new { message = "Formule d'abonnement inconnue." });

        // Only an active device matched by its MediaDrmId is accepted, the same filter GetOptions
        // uses.
        var device = await db.PairedDevices
            .Include(d => d.Sims)
            .FirstOrDefaultAsync(d => d.MediaDrmId == request.DeviceId && d.Status == "Active");
        if (device is null)
            return BadRequest(new { message = "Appareil relais introuvable." });

        var sim = device.Sims.FirstOrDefault(s => s.SlotIndex == request.SlotIndex);
        if (sim is null)
            return BadRequest(new { message = "SIM introuvable sur cet appareil." });

        var paymentMethods = await cloud.GetPaymentMethodsAsync(false);
        var method = paymentMethods.FirstOrDefault(m => m.OperatorName == sim.OperatorName);
        if (method is null || string.IsNullOrEmpty(method.BrivoliaNumber))
            return BadRequest(new { message = $"Pas de numéro dorsaZo configuré pour {sim.OperatorName}." });

        // The operator-name filter runs in the query here, while GetOptions loads every active
        // mobile-money service and matches in memory.
        var service = await db.DesktopOperators
            .SelectMany(o => o.Services)
            .Where(s => s.Operator.Name == sim.OperatorName && s.Type == "MOBILEMONEY" && s.IsActive)
            .FirstOrDefaultAsync();
        if (service is null || string.IsNullOrEmpty(service.UssdTransferTemplate))
            return BadRequest(new { message = $"Aucune formule de paiement configurée pour {sim.OperatorName}." });

        // The code is built from the operator's template, the plan amount and the configured
        // number; EfahanposNumber carries that same BrivoliaNumber.
        return Ok(new ActivationUssdResponse
        {
            UssdCode = UssdCodeBuilder.Build(service.UssdTransferTemplate, plan.Amount, method.BrivoliaNumber),
            OperatorName = sim.OperatorName,
            EfahanposNumber = method.BrivoliaNumber,
            Amount = plan.Amount,
            PlanLabel = plan.Label
        });
    }
}
