using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace dorsaZo.Desktop.Controllers;

/// <summary>
/// Paiement MVola : la station ne porte aucune clé MVola. Le cloud (source unique)
/// initie le paiement. La station proxifie l'UI locale.
/// </summary>
[ApiController]
[Route("api/mvola")]
[Authorize]
public class MvolaController : ControllerBase
{
    private readonly CloudApiClient _cloud;

    public MvolaController(CloudApiClient cloud) => _cloud = cloud;

    /// <summary>Initiation paiement MVola (proxifié cloud).</summary>
    [HttpPost("pay")]
    public async Task<ActionResult<MvolaInitiateResponse>> Pay(MvolaInitiateRequest request)
    {
        // The null-conditional check also covers a null body, so the later check can dereference
        // request directly.
        if (string.IsNullOrEmpty(request?.LicenseKind))
            return BadRequest(new { Error = "Licence cible manquante." });
        if (string.IsNullOrEmpty(request.PayerMsisdn))
            return BadRequest(new { Error = "Numéro MVola manquant." });

        // Not forced past the reconnect back-off; the cloud holds the payment keys.
        var (resp, mvolaError) = await _cloud.InitiateMvolaPayAsync(request, force: false);
        // With no error text from the cloud, a generic message is returned so the response always
        // carries an Error.
        return resp != null
            ? Ok(resp)
            : BadRequest(new { Error = mvolaError ?? "L'initiation du paiement MVola a échoué." });
    }

    /// <summary>Statut paiement MVola (proxifié cloud).</summary>
    [HttpGet("status/{transactionId:guid}")]
    public async Task<ActionResult<MvolaStatusDto>> Status(Guid transactionId)
    {
        // A null result becomes a 404, so an unknown transaction and a failed cloud call look the
        // same to the caller.
        var dto = await _cloud.GetMvolaStatusAsync(transactionId, force: false);
        return dto != null ? Ok(dto) : NotFound();
    }
}
