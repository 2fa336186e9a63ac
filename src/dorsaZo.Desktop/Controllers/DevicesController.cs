/*
 * Exposes the HTTP API through which a logged-in account issues short-lived pairing codes and a
 * mobile phone redeems one to join the account, receiving the account's tokens. Redeeming a code
 * either creates a paired device, within a cap derived from the licence, or reactivates a known
 * one, then replaces its SIM list. Listing and detail merge local device rows and sale counts with
 * the cloud's view, kept in CloudDeviceCache between calls. Joining and revoking both ask the
 * licence cache to sync, then push a change notice to the account's desktops over SignalR and
 * record a user notification.
 */
using System.Security.Claims;
using System.Security.Cryptography;

using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Hubs;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

/// <summary>
/// Appairage des appareils mobiles avec le poste, liste, détail et révocation des appareils liés.
/// </summary>
[ApiController]
[Route("api/devices")]
public class DevicesController(
    DesktopDbContext db,
    JwtTokenService jwt,
    NotificationService notifications,
    LicenseService license,
    CloudApiClient cloud,
    Microsoft.Extensions.Configuration.IConfiguration config,
    IHubContext<SyncHub, ISyncHubClient> hub) : ControllerBase
{
    /// <summary>Notifie les postes du compte que leurs données ont changé (push).</summary>
    private async Task NotifyAccountDataAsync(params string[] scopes)
    {
        // Reads the single config row stored under key 1; a null row or an empty AccountPhone
        // means no push is sent at all.
        var cfg = await db.CloudConfigs.FindAsync(1);
        if (cfg?.AccountPhone is { Length: > 0 } phone)
            await hub.Clients.Group("local_" + phone).AccountDataChanged(scopes);
    }

    [Authorize]
    [HttpPost("pairing-code")]
    public async Task<ActionResult<PairingCodeResponse>> GeneratePairingCode()
    {
        // The account is identified only by the mobile-phone claim of the caller's token; a token
        // without it gets 401.
        var accountPhone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (accountPhone is null) return Unauthorized();

        // GetInt32's upper bound is exclusive, so codes run from 100000 to 999998 and always have
        // six digits.
        var code = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        var pairingCode = new PairingCode
        {
            Id = Guid.NewGuid(),
            Code = code,
            AccountPhone = accountPhone,
            ExpiresAt = DateTime.UtcNow.AddMinutes(15)
        };
        db.PairingCodes.Add(pairingCode);
        await db.SaveChangesAsync();

        return Ok(new PairingCodeResponse { Code = code, ExpiresAt = DateTime.UtcNow.AddMinutes(15) });
    }

    [Authorize]
    [HttpGet("pairing-code/{code}/status")]
    public async Task<ActionResult<PairingCodeStatusResponse>> GetPairingCodeStatus(string code)
    {
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone is null) return Unauthorized();

        // The lookup is scoped to the caller's phone, so another account's code returns 404 rather
        // than its status.
        var pairingCode = await db.PairingCodes.FirstOrDefaultAsync(p => p.Code == code && p.AccountPhone == phone);
        if (pairingCode is null) return NotFound();

        return Ok(new PairingCodeStatusResponse
        {
            IsUsed = pairingCode.IsUsed,
            IsExpired = pairingCode.ExpiresAt < DateTime.UtcNow
        });
    }

    [HttpPost("join")]
    public async Task<ActionResult<LoginResponse>> Join(JoinAccountRequest request)
    {
        // Only unused codes match, so a code can be redeemed once; the expiry is then checked in
        // memory.
        var pairingCode = await db.PairingCodes.FirstOrDefaultAsync(p => p.Code == request.PairingCode && !p.IsUsed);
        if (pairingCode == null || pairingCode.ExpiresAt < DateTime.UtcNow)
            return BadRequest("Code invalide ou expiré.");

        // The flag is only persisted by the SaveChangesAsync further down, so an early 402 return
        // leaves the code redeemable.
        pairingCode.IsUsed = true;

        var existingDevice = await db.PairedDevices
            .Include(d => d.Sims)
            .FirstOrDefaultAsync(d => d.MediaDrmId == request.DeviceMediaDrmId);

        PairedDevice device;
        // A phone already known by its MediaDrmId, even a revoked one, skips the licence cap below
        // and is simply reactivated.
        if (existingDevice == null)
        {
            // Nombre de mobiles acceptés selon la licence.
            var (kind, add) = license.Entitlement();
            // Any kind other than the two desktop licences yields 0; since the active count is
            // never negative, the check below then always refuses.
            var maxDevices = kind switch
            {
                "DesktopLocal" => LicensingConfig.GetInt(config, "MaxDevices", 30, "DesktopLocal"),
                "DesktopCloud" => LicensingConfig.GetInt(config, "MaxDevices", 30, "DesktopCloud"),
                _              => 0, // aucune licence active : pas de nouvelle liaison
            };
            // Durant la phase d'essai, le nombre d'appareils est plafonné.
            if (add)
                maxDevices = Math.Min(maxDevices, config.GetValue("Licenses:TrialMaxDevices", 2));
            // The cap counts every Active device in the local table, whichever account it belongs
            // to.
            var activeCount = await db.PairedDevices.CountAsync(d => d.Status == "Active");
            // Example: a DesktopCloud trial with MaxDevices 30 and TrialMaxDevices 2 gets a cap of
            // 2, so a third active device is refused with 402.
            if (activeCount >= maxDevices)
                return StatusCode(402, kind is null
                    ? "Liaison impossible : ce poste n'a aucune licence active (essai ou licence requise)."
                    : $"Limite de {maxDevices} appareils mobiles liés atteinte.");

            device = new PairedDevice
            {
                MediaDrmId = request.DeviceMediaDrmId,
                AccountPhone = pairingCode.AccountPhone,
                DeviceName = request.DeviceName,
                AgentName = request.AgentName,
                KioskName = request.KioskName,
                PairedAt = DateTime.UtcNow,
                LastSeenAt = DateTime.UtcNow
            };
            db.PairedDevices.Add(device);
        }
        else
        {
            existingDevice.Status = "Active";
            existingDevice.DeviceName = request.DeviceName;
            existingDevice.AgentName = request.AgentName;
            existingDevice.KioskName = request.KioskName;
            existingDevice.PairedAt = DateTime.UtcNow;
            existingDevice.LastSeenAt = DateTime.UtcNow;
            // The stored SIMs are dropped and rebuilt from the request, so slots missing from the
            // new request disappear.
            db.DeviceSims.RemoveRange(existingDevice.Sims);
            device = existingDevice;
        }

        // SIM rows are keyed to the device by MediaDrmId, which is why they can be added before
        // the new device itself is saved.
        foreach (var simDto in request.Sims)
        {
            db.DeviceSims.Add(new DeviceSim
            {
                Id = Guid.NewGuid(),
                DeviceMediaDrmId = request.DeviceMediaDrmId,
                SlotIndex = simDto.SlotIndex,
                OperatorName = simDto.OperatorName,
                PhoneNumber = simDto.PhoneNumber,
                LocalId = simDto.LocalId
            });
        }

        // The phone gets the account's refresh token, renewed only once expired as sign-in does, so
        // api/auth/refresh finds it.
        var account = await db.CloudAccounts.FindAsync(pairingCode.AccountPhone);
        // Example: a token expiring yesterday is replaced with a new one valid seven days; a
        // still-valid token is shared unchanged with the phone.
        if (account is not null && account.TokenExpiresAt <= DateTime.UtcNow)
            (account.RefreshToken, account.TokenExpiresAt) = (jwt.GenerateRefreshToken(), DateTime.UtcNow.AddDays(7));
        // One save commits the used code, the device, its SIM changes and any renewed token
        // together.
        await db.SaveChangesAsync();

        // autorisations mises à jour : les postes du compte voient l'appareil et ses places consommées
        LicenseCache.RequestSync();
        // Pushed only after the save, so desktops that reload on the notice already see the new
        // device.
        await NotifyAccountDataAsync("devices", "license");
        await notifications.CreateAsync(pairingCode.AccountPhone, "device_paired",
            "Nouvel appareil lié", $"{device.DeviceName} a été lié", "/devices");

        // The access token is issued for the account phone, so the mobile acts with the account's
        // identity.
        var (accessToken, expiresAt) = jwt.GenerateAccessToken(pairingCode.AccountPhone);
        // Without a local account row the phone receives an empty refresh token.
        var refreshToken = account?.RefreshToken ?? "";

        return Ok(new LoginResponse
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresAt = expiresAt,
            AccountPhone = pairingCode.AccountPhone,
            DesktopDeviceId = LicenseCache.DeviceId ?? ""
        });
    }

    [Authorize]
    [HttpGet]
    public async Task<ActionResult<List<DeviceInfoDto>>> GetDevices()
    {
        // Loads every paired device in the local table, with SIMs, without filtering by the
        // caller's account.
        var devices = await db.PairedDevices
            .Include(d => d.Sims)
            .ToListAsync();

        var result = devices.Select(MapDeviceInfoDto).ToList();

        // ventes encore en attente et ventes du jour, par appareil
        await AttachPendingCountsAsync(result);
        // Counts are attached before the cloud merge, so devices added only from the cloud keep
        // whatever counts the cloud DTO carries.
        await AttachSalesTodayAsync(result);

        // La liste cloud complète la liste locale et fait foi pour les statuts et syncs récents.
        var cloudList = await cloud.GetDevicesAsync();
        // When the cloud call returns null the local list is returned as is and the cache keeps
        // its previous content.
        if (cloudList is not null)
        {
            // The cache is refreshed here and read later by GetDeviceDetail, so detail dates
            // depend on the last listing.
            CloudDeviceCache.Set(cloudList);
            var local = result.ToDictionary(d => d.MediaDrmId);
            foreach (var cloudDevice in cloudList)
            {
                // Ties on PairedAt go to the cloud status; a locally re-paired device with a later
                // date keeps its local status.
                if (local.TryGetValue(cloudDevice.MediaDrmId, out var existing))
                {
                    // le plus récent des deux statuts fait foi
                    if (existing.PairedAt <= cloudDevice.PairedAt)
                        existing.Status = cloudDevice.Status;
                    existing.LastSyncAt = CloudDeviceCache.Newer(existing.LastSyncAt, cloudDevice.LastSyncAt);
                    existing.LastSeenAt = CloudDeviceCache.Newer(existing.LastSeenAt, cloudDevice.LastSeenAt);
                }
                else
                {
                    // Cloud-only devices are appended after the local ones.
                    result.Add(cloudDevice);
                }
            }
        }

        return Ok(result);
    }

    [Authorize]
    [HttpGet("{mediaDrmId}")]
    public async Task<ActionResult<DeviceDetailDto>> GetDeviceDetail(string mediaDrmId)
    {
        var device = await db.PairedDevices
            .Include(d => d.Sims)
            .FirstOrDefaultAsync(d => d.MediaDrmId == mediaDrmId);

        // Only devices absent locally are fetched from the cloud; a local row is never overridden
        // by the cloud detail.
        if (device is null)
        {
            // Appareil absent en local : le détail vient du cloud.
            var remote = await cloud.GetDeviceDetailAsync(mediaDrmId);
            return remote is null ? NotFound() : Ok(remote);
        }

        var detail = await BuildDeviceDetailAsync(device, mediaDrmId);

        // syncs : on retient la date la plus récente entre le local et la liste cloud
        var cached = CloudDeviceCache.Devices.FirstOrDefault(d => d.MediaDrmId == mediaDrmId);
        if (cached is not null)
        {
            // The cache may be empty or stale if no listing has run, in which case the local dates
            // stand.
            detail.LastSyncAt = CloudDeviceCache.Newer(detail.LastSyncAt, cached.LastSyncAt);
            detail.LastSeenAt = CloudDeviceCache.Newer(detail.LastSeenAt, cached.LastSeenAt);
        }

        return Ok(detail);
    }

    [Authorize]
    [HttpPost("{mediaDrmId}/revoke")]
    public async Task<ActionResult> Revoke(string mediaDrmId)
    {
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone is null) return Unauthorized();

        var device = await db.PairedDevices.FirstOrDefaultAsync(d => d.MediaDrmId == mediaDrmId);
        // A device unknown locally is revoked through the cloud only; this path does not touch the
        // local licence count or send the SignalR push.
        if (device is null)
        {
            // L'appareil n'existe que dans le cloud.
            if (!await cloud.RevokeDeviceAsync(mediaDrmId)) return NotFound();
            await notifications.CreateAsync(phone, "device_revoked",
                "Appareil révoqué", "Un appareil a été révoqué", "/devices");
            return Ok();
        }
        // Revocation only changes the status; the row and its SIMs stay, so the phone can later
        // rejoin through the reactivation path.
        device.Status = "Revoked";
        await db.SaveChangesAsync();
        // The SignalR group is named after the MediaDrmId, so only that phone's connections are
        // told it was revoked.
        await hub.Clients.Group(mediaDrmId).DeviceRevoked(mediaDrmId);

        // la place est libérée : les postes du compte retrouvent la consommation locale
        LicenseCache.RequestSync();
        await NotifyAccountDataAsync("devices", "license");
        await notifications.CreateAsync(phone, "device_revoked",
            "Appareil révoqué", $"{device.DeviceName} a été révoqué", "/devices");
        return Ok();
    }

    /// <summary>
    /// Requires Sims to be loaded, as the callers do with Include, or the SIM list comes out empty.
    /// </summary>
    private static DeviceInfoDto MapDeviceInfoDto(PairedDevice d) => new()
    {
        MediaDrmId = d.MediaDrmId,
        DeviceName = d.DeviceName,
        AgentName = d.AgentName,
        KioskName = d.KioskName,
        Status = d.Status,
        PairedAt = d.PairedAt,
        LastSyncAt = d.LastSyncAt,
        LastSeenAt = d.LastSeenAt,
        Sims = d.Sims.Select(s => new SimInfoDto
        {
            SlotIndex = s.SlotIndex,
            OperatorName = s.OperatorName,
            PhoneNumber = s.PhoneNumber,
            LocalId = s.LocalId
        }).ToList()
    };

    private async Task AttachPendingCountsAsync(List<DeviceInfoDto> devices)
    {
        var ids = devices.Select(d => d.MediaDrmId).ToList();
        // One grouped query for all devices instead of one per device; the id list becomes an IN
        // clause.
        var counts = await db.SaleRecords
            .Where(s => ids.Contains(s.DeviceMediaDrmId) && s.Status == "Pending")
            .GroupBy(s => s.DeviceMediaDrmId)
            .Select(g => new { DeviceMediaDrmId = g.Key, Count = g.Count() })
            .ToListAsync();

        // Devices with no pending sale have no group and get 0.
        foreach (var d in devices)
            d.PendingCount = counts.FirstOrDefault(c => c.DeviceMediaDrmId == d.MediaDrmId)?.Count ?? 0;
    }

    private async Task AttachSalesTodayAsync(List<DeviceInfoDto> devices)
    {
        var ids = devices.Select(d => d.MediaDrmId).ToList();
        // The day starts at midnight UTC, so a sale at 23:30 UTC the previous day is not counted;
        // sales of every status are included.
        var todayStart = DateTime.UtcNow.Date;
        var counts = await db.SaleRecords
            .Where(s => ids.Contains(s.DeviceMediaDrmId) && s.CreatedAt >= todayStart)
            .GroupBy(s => s.DeviceMediaDrmId)
            .Select(g => new { DeviceMediaDrmId = g.Key, Count = g.Count() })
            .ToListAsync();

        foreach (var d in devices)
            d.SalesToday = counts.FirstOrDefault(c => c.DeviceMediaDrmId == d.MediaDrmId)?.Count ?? 0;
    }

    private async Task<DeviceDetailDto> BuildDeviceDetailAsync(PairedDevice device, string mediaDrmId)
    {
        // Queries by the mediaDrmId argument while the DTO fields come from the loaded entity;
        // both refer to the same device here.
        var pendingCount = await db.SaleRecords
            .CountAsync(s => s.DeviceMediaDrmId == mediaDrmId && s.Status == "Pending");

        // Keeps the ten newest sales, newest first, with whatever status they have.
        var recentSales = await db.SaleRecords
            .Where(s => s.DeviceMediaDrmId == mediaDrmId)
            .OrderByDescending(s => s.CreatedAt)
            .Take(10)
            .Select(s => new SaleInfoDto
            {
                Id = s.Id,
                DeviceMediaDrmId = s.DeviceMediaDrmId,
                CreatedAt = s.CreatedAt,
                Amount = s.Amount,
                ServiceName = s.ServiceName,
                OperatorName = s.OperatorName,
                ProductType = s.ProductType,
                OperationType = s.OperationType,
                Fees = s.Fees,
                EstimatedBonus = s.EstimatedBonus,
                ActualBonus = s.ActualBonus,
                PhoneNumber = s.PhoneNumber,
                CustomerName = s.CustomerName,
                Status = s.Status,
                Reference = s.Reference,
                SyncedAt = s.SyncedAt
            })
            .ToListAsync();

        return new DeviceDetailDto
        {
            MediaDrmId = device.MediaDrmId,
            DeviceName = device.DeviceName,
            AgentName = device.AgentName,
            KioskName = device.KioskName,
            Status = device.Status,
            PairedAt = device.PairedAt,
            LastSyncAt = device.LastSyncAt,
            LastSeenAt = device.LastSeenAt,
            Sims = device.Sims.Select(s => new SimInfoDto
            {
                SlotIndex = s.SlotIndex,
                OperatorName = s.OperatorName,
                PhoneNumber = s.PhoneNumber,
                LocalId = s.LocalId
            }).ToList(),
            PendingSalesCount = pendingCount,
            RecentSales = recentSales
        };
    }
}
