using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Logging;
using dorsaZo.Core.Entities;
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Hubs;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Background mirror of the local data to the cloud. Every ~15 minutes, or earlier when a push
/// asks for an immediate sync, it checks the server connection, reconciles device statuses
/// against the server, pulls consolidated sales of paired devices and uploads a snapshot.
/// </summary>
public class DesktopCloudSyncService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private bool _trialCapWarned;

    public static DateTime? LastSuccessfulSyncAtUtc { get; private set; }

    public DesktopCloudSyncService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Initial delay gives startup time before the first cycle; cancellation here ends the
        // service.
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await SyncCycleAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                FileLog.Error("Mirror cycle failed", ex);
            }
            // 15 minutes, waking early when a cloud push (sale created, device approved, license
            // changed) asks for an immediate sync.
            for (int wait = 0; wait < 90; wait++)
            {
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                if (LicenseCache.TryConsumeSyncRequest()) break;
            }
        }
    }

    /// <summary>
    /// One sync cycle: builds a snapshot of the local data, stages it on the server and commits
    /// it, keeping the account quota and the subscription status up to date.
    /// </summary>
    private async Task SyncCycleAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DesktopDbContext>();
        var config = scope.ServiceProvider.GetService<IConfiguration>();
        // A fresh client per cycle with a short timeout, so one hung call cannot stall the loop
        // for long.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var verifier = scope.ServiceProvider.GetRequiredService<LicenseVerifier>();
        var accountState = scope.ServiceProvider.GetRequiredService<AccountLicenseState>();
        var api = new CloudApiClient(db, http, config, verifier, accountState);
        var cfg = await db.CloudConfigs.FindAsync(new object[] { 1 }, ct);
        // No cloud config row (id 1) or a replaced license means nothing to sync.
        if (cfg == null || LicenseCache.IsReplaced) return;
        // Without a server connection nothing below runs, not even the status/license re-check.
        if (await CloudConnectionService.EnsureServerConnectionAsync(db, http, config, ct: ct)
                != CloudConnectionResult.Ok)
            return;

        // Bring the local device states in line with the server first: a device revoked from
        // the web portal is reconciled here before any mirroring decisions are made.
        await ReconcileDeviceStatusesAsync(api, db, ct);

        // Pull consolidated sales of paired devices BEFORE committing the mirror, so the next
        // staged snapshot contains them too.
        bool pulled = await PullConsolidatedSalesAsync(db, cfg, api, ct);
        // Clients are told right away so pulled sales show even when mirroring is disabled below.
        if (pulled)
            await scope.ServiceProvider.GetRequiredService<IHubContext<SyncHub, ISyncHubClient>>()
                .Clients.Group($"local_{cfg.AccountPhone}")
                .AccountDataChanged(["sales", "devices", "license"]);

        var mirrorEnabled = LicenseGating.IsCloudMirrorEnabled(cfg, verifier);
        if (!mirrorEnabled)
        {
            // Expired trial / lapsed subscription: no mirroring, but the subscription status
            // keeps being checked at most once an hour.
            if (cfg.LastCheckedAt == null || DateTime.UtcNow - cfg.LastCheckedAt.Value > TimeSpan.FromHours(1))
                await CheckStatusAsync(cfg, api, db, verifier, config, ct);
            return;
        }
        await RetryPendingNotificationsAsync(api, db, ct);
        if (cfg.IsTrial)
        {
            // Mirror the trial cap locally too — the server enforces it again on commit.
            var start = DesktopTrialSalesCounter.EffectiveStart(cfg);
            if (start != null)
            {
                var limit = DesktopTrialSalesCounter.Limit(config);
                var count = await DesktopTrialSalesCounter.CountAsync(db, start.Value, DateTime.UtcNow);
                // At the cap the snapshot is not built, but the status is still refreshed in case
                // the trial was upgraded.
                if (count >= limit)
                {
                    // Warned once per capped streak; reset when the count drops below the limit.
                    if (!_trialCapWarned)
                    {
                        FileLog.Warn("Mirror skipped: trial sales cap reached");
                        _trialCapWarned = true;
                    }
                    await CheckStatusAsync(cfg, api, db, verifier, config, ct);
                    return;
                }
                // Reset only when the cap was actually evaluated; a trial without an effective
                // start leaves the flag as it was.
                _trialCapWarned = false;
            }
        }

        var builtAt = DateTime.UtcNow;
        var snapshot = await new MirrorSnapshotBuilder(db).BuildAsync(ct);
        // Nothing is committed unless the snapshot was staged first.
        if (!await api.StageSnapshotAsync(snapshot))
        {
            FileLog.Warn("Mirror stage rejected by server");
            return;
        }

        var result = await api.CommitMirrorAsync();
        // A quota rejection is handled below, so only other rejections are logged here.
        if (!result.Succeeded && !result.QuotaExceeded)
            FileLog.Warn("Mirror commit rejected by server");
        if (result.Succeeded)
        {
            var now = DateTime.UtcNow;
            LastSuccessfulSyncAtUtc = now;
            cfg.LastMirroredAtUtc = now;
            if (result.Quota != null)
            {
                cfg.QuotaTotal = result.Quota.Quota;
                cfg.QuotaUsed = result.Quota.Used;
            }
            // Mark every row of the snapshot not yet mirrored (CloudSyncedAt still null) as mirrored;
            // rows stored after the snapshot was built wait for the next one.
            await db.SaleRecords
                .Where(s => s.CloudSyncedAt == null && s.SyncedAt <= builtAt)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.CloudSyncedAt, now), ct);
            // Saves the tracked cfg changes; the sale rows were already written by the bulk
            // update.
            await db.SaveChangesAsync(ct);
            await scope.ServiceProvider.GetRequiredService<IHubContext<SyncHub, ISyncHubClient>>()
                .Clients.Group($"local_{cfg.AccountPhone}")
                .AccountDataChanged(["sales", "devices", "license"]);
        }
        else if (result.TrialCapExceeded)
        {
            FileLog.Warn("Mirror rejected: trial sales cap reached");
        }
        else if (result.QuotaExceeded && result.Quota != null)
        {
            // Quota exceeded: keep the account quota current locally.
            cfg.QuotaTotal = result.Quota.Quota;
            cfg.QuotaUsed = result.Quota.Used;
            await db.SaveChangesAsync(ct);
        }
        // Runs after every commit outcome, success or rejection, but not after a stage rejection.
        await CheckStatusAsync(cfg, api, db, verifier, config, ct);
    }

    /// <summary>
    /// Pulls the cloud's consolidated transactions of every paired device into the local
    /// DesktopDb. Payment rows of a pulled sale are replaced.
    /// <para>
    /// Returns true when it imported a new sale or updated an existing one, so the caller can
    /// push a refresh notification.
    /// </para>
    /// </summary>
    private static async Task<bool> PullConsolidatedSalesAsync(
        DesktopDbContext db, DesktopCloudConfig cfg, CloudApiClient api, CancellationToken ct)
    {
        // With no previous pull the parameter is null, asking for the full history. Example: last
        // pull 10:00 requests everything since 09:55.
        var sales = await api.GetConsolidatedSalesAsync(
            cfg.LastConsolidatedPullAt?.AddMinutes(-5), ct); // small overlap for clock skew
        if (sales.Count == 0) return false;

        var accountPhone = cfg.AccountPhone ?? "";
        // Sales without a device id are dropped here and skipped again in the loop below; they can
        // never be matched or imported.
        var deviceIds = sales.Select(s => s.DeviceMediaDrmId).Where(id => !string.IsNullOrEmpty(id))
            .Distinct().ToList();
        var localSales = await db.SaleRecords
            .Where(s => deviceIds.Contains(s.DeviceMediaDrmId)).ToListAsync(ct);
        // ToDictionary throws on a duplicate (device, LocalId) key, so local sale rows are assumed
        // unique per device and local id.
        var localByKey = localSales.ToDictionary(s => (s.DeviceMediaDrmId, s.LocalId));
        var knownDevices = (await db.PairedDevices
            .Where(d => deviceIds.Contains(d.MediaDrmId)).Select(d => d.MediaDrmId).ToListAsync(ct))
            .ToHashSet();
        // ToDictionary throws if the cached registry holds the same MediaDrmId twice.
        var remoteById = CloudDeviceCache.Devices.ToDictionary(d => d.MediaDrmId);
        // First known name per device, for devices no longer in the registry.
        var deviceNames = sales.Where(s => !string.IsNullOrEmpty(s.DeviceMediaDrmId))
            .GroupBy(s => s.DeviceMediaDrmId!)
            .ToDictionary(g => g.Key, g => g.Select(s => s.DeviceName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Téléphone");

        bool changed = false;
        foreach (var dto in sales)
        {
            if (string.IsNullOrEmpty(dto.DeviceMediaDrmId)) continue;
            var key = (dto.DeviceMediaDrmId, dto.LocalId);
            if (localByKey.TryGetValue(key, out var local))
            {
                // The cloud copy wins only when strictly newer — equal stamps are the same content.
                if (dto.SyncedAt > local.SyncedAt)
                {
                    ApplyPulledSale(local, dto);
                    await ReplacePulledPaymentsAsync(db, dto, ct);
                    changed = true;
                }
                continue;
            }
            if (knownDevices.Add(dto.DeviceMediaDrmId))
            {
                var dev = remoteById.GetValueOrDefault(dto.DeviceMediaDrmId);
                db.PairedDevices.Add(new PairedDevice
                {
                    MediaDrmId = dto.DeviceMediaDrmId,
                    AccountPhone = accountPhone,
                    DeviceName = string.IsNullOrEmpty(dev?.DeviceName) ? deviceNames.GetValueOrDefault(dto.DeviceMediaDrmId, "Appareil archivé") : dev!.DeviceName,
                    DeviceType = "Mobile",
                    Status = dev?.Status ?? "Revoked", // archived phone, never paired on desktop
                    PairedAt = dev?.PairedAt ?? dto.CreatedAt,
                });
            }
            var record = new SaleRecord
            {
                Id = Guid.NewGuid(),
                LocalId = dto.LocalId,
                DeviceMediaDrmId = dto.DeviceMediaDrmId,
                AccountPhone = accountPhone,
            };
            ApplyPulledSale(record, dto);
            db.SaleRecords.Add(record);
            await ReplacePulledPaymentsAsync(db, dto, ct);
            // Registered so a later duplicate of the same (device, LocalId) in this batch goes
            // through the update path instead of inserting a second row.
            localByKey[key] = record;
            changed = true;
        }
        // Stamped with the local clock after the pull; the five-minute overlap above absorbs skew
        // against the server's timestamps, and re-pulled rows are filtered by the strictly-newer
        // SyncedAt check.
        cfg.LastConsolidatedPullAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return changed;
    }

    private static void ApplyPulledSale(SaleRecord record, ConsolidatedSaleDto dto)
    {
        // Stamped as UTC so comparisons against DateTime.UtcNow and later SyncedAt checks are not
        // shifted by local time.
        record.CreatedAt = DateTime.SpecifyKind(dto.CreatedAt, DateTimeKind.Utc);
        record.Amount = dto.Amount;
        record.ServiceName = dto.ServiceName;
        record.OperatorName = dto.OperatorName;
        record.ProductType = dto.ProductType;
        record.OperationType = dto.OperationType;
        record.Fees = dto.Fees;
        record.EstimatedBonus = dto.EstimatedBonus;
        record.ActualBonus = dto.ActualBonus;
        record.PhoneNumber = dto.PhoneNumber;
        record.CustomerName = dto.CustomerName;
        record.CustomerContactState = dto.CustomerContactState;
        record.CustomerContactResolvedAt = dto.CustomerContactResolvedAt;
        record.Status = dto.Status;
        record.Reference = dto.Reference;
        record.SimLocalId = dto.SimLocalId;
        record.TotalPaid = dto.TotalPaid;
        record.PaymentStatus = dto.PaymentStatus;
        record.SyncedAt = DateTime.SpecifyKind(dto.SyncedAt, DateTimeKind.Utc);
    }

    private static async Task ReplacePulledPaymentsAsync(DesktopDbContext db, ConsolidatedSaleDto dto,
        CancellationToken ct)
    {
        var existing = await db.SalePayments
            .Where(p => p.DeviceMediaDrmId == dto.DeviceMediaDrmId && p.SaleLocalId == dto.LocalId)
            .ToListAsync(ct);
        // Payments are replaced wholesale, so a payment deleted in the cloud also disappears
        // locally.
        if (existing.Count > 0) db.SalePayments.RemoveRange(existing);
        foreach (var p in dto.Payments)
            db.SalePayments.Add(new DesktopSalePayment
            {
                Id = Guid.NewGuid(),
                DeviceMediaDrmId = dto.DeviceMediaDrmId,
                SaleLocalId = dto.LocalId,
                PaymentLocalId = p.LocalId,
                Amount = p.Amount,
                Note = p.Note,
                CreatedAt = DateTime.SpecifyKind(p.CreatedAt, DateTimeKind.Utc),
            });
    }

    /// <summary>
    /// Pulls the account device list and applies "Revoked" statuses locally.
    /// A device re-paired since the revocation keeps its fresh pairing.
    /// </summary>
    private static async Task ReconcileDeviceStatusesAsync(
        CloudApiClient api, DesktopDbContext db, CancellationToken ct)
    {
        var remote = await api.GetDevicesAsync();
        // A null list means the call failed; the cache and local states are left untouched.
        if (remote == null) return;

        // Keep the device cache fresh even when no status changed.
        // The cache also feeds the consolidated sales pull (phone-only device rows).
        CloudDeviceCache.Set(remote);

        // Last seen / last sync only move forward.
        await ApplyRemotePresenceAsync(remote, db, ct);

        var revoked = remote
            .Where(d => d.Status == "Revoked")
            .ToDictionary(d => d.MediaDrmId, d => d.PairedAt);
        // Without revocations only the presence update above applies.
        if (revoked.Count == 0) return;

        var revokedIds = revoked.Keys.ToList();
        var local = await db.PairedDevices
            .Where(d => d.Status != "Revoked" && revokedIds.Contains(d.MediaDrmId))
            .ToListAsync(ct);
        // A pairing refreshed after the revocation (re-pair) is newer information, keep it.
        var toRevoke = local
            .Where(d => !revoked.TryGetValue(d.MediaDrmId, out var at) || d.PairedAt <= at)
            .ToList();
        if (toRevoke.Count == 0) return;

        foreach (var device in toRevoke)
            device.Status = "Revoked";
        await db.SaveChangesAsync(ct);
        FileLog.Info($"Reconciled {toRevoke.Count} revoked device(s) from cloud");
    }

    /// <summary>Copies the registry's presence fields onto local devices — forward-only.</summary>
    private static async Task ApplyRemotePresenceAsync(
        List<DeviceInfoDto> remote, DesktopDbContext db, CancellationToken ct)
    {
        var ids = remote.Select(d => d.MediaDrmId).ToList();
        var local = await db.PairedDevices
            .Where(d => ids.Contains(d.MediaDrmId))
            .ToListAsync(ct);
        bool changed = false;
        foreach (var device in local)
        {
            // Linear lookup per device; fine for small device lists, quadratic for large ones.
            var remoteDevice = remote.FirstOrDefault(x => x.MediaDrmId == device.MediaDrmId);
            if (remoteDevice == null) continue;
            var lastSync = CloudDeviceCache.Newer(device.LastSyncAt, remoteDevice.LastSyncAt);
            var lastSeen = CloudDeviceCache.Newer(device.LastSeenAt, remoteDevice.LastSeenAt);
            // Newer keeps the later of the two stamps, so a stale registry value never moves a
            // local timestamp backwards.
            if (lastSync != device.LastSyncAt) { device.LastSyncAt = lastSync; changed = true; }
            if (lastSeen != device.LastSeenAt) { device.LastSeenAt = lastSeen; changed = true; }
        }
        if (changed) await db.SaveChangesAsync(ct);
    }

    /// <summary>Pushes queued notifications to the cloud once the link is back.</summary>
    private static async Task RetryPendingNotificationsAsync(
        CloudApiClient api, DesktopDbContext db, CancellationToken ct)
    {
        // A null NextRetryAt marks a never-tried entry; oldest first keeps notifications in
        // creation order.
        var pending = await db.PendingCloudNotifications
            .Where(p => p.NextRetryAt == null || p.NextRetryAt <= DateTime.UtcNow)
            .OrderBy(p => p.CreatedAt).ToListAsync(ct);
        foreach (var p in pending)
        {
            var n = await db.Notifications.FindAsync(new object[] { p.NotificationId }, ct);
            // The notification was deleted locally, so its queue entry has nothing to send.
            if (n == null) { db.PendingCloudNotifications.Remove(p); continue; }
            var dto = new NotificationDto
            {
                Id = n.Id, Type = n.Type, Title = n.Title, Message = n.Message,
                ActionRoute = n.ActionRoute, IsRead = n.IsRead, CreatedAt = n.CreatedAt,
            };
            if (await api.PushNotificationAsync(dto))
            {
                db.PendingCloudNotifications.Remove(p);
            }
            else
            {
                p.RetryCount++;
                // Failed pushes back off a fixed 15 minutes, with no cap on RetryCount; the weekly
                // purge below bounds the queue.
                p.NextRetryAt = DateTime.UtcNow.AddMinutes(15);
            }
        }
        await db.SaveChangesAsync(ct);
        // Entries older than a week are dropped, once the tracked changes above are saved.
        await db.PendingCloudNotifications
            .Where(p => p.CreatedAt < DateTime.UtcNow.AddDays(-7))
            .ExecuteDeleteAsync(ct);
    }

    private static async Task CheckStatusAsync(DesktopCloudConfig cfg, CloudApiClient api,
        DesktopDbContext db, LicenseVerifier verifier, IConfiguration? config, CancellationToken ct)
    {
        var (status, error) = await api.GetLicenseStatusAsync();
        // A failed status call leaves LastCheckedAt unchanged, so the hourly re-check is retried
        // on the next cycle.
        if (status == null) return;
        cfg.SubscriptionStatus = status.Status;
        cfg.LastCheckedAt = DateTime.UtcNow;
        // The grace status also clears the pending payment, as the plan is considered paid.
        if (status.Status is "active" or "grace")
        {
            // Subscription paid: clear the pending payment.
            cfg.PaymentPendingAt = null;
            cfg.PaymentPendingPlan = null;
        }
        await db.SaveChangesAsync(ct);
        await DesktopTrialSalesCounter.RefreshEntitlementAsync(db, cfg, verifier, config);
        // An account with a phone number counts as onboarded.
        if (!string.IsNullOrEmpty(cfg.AccountPhone)) LicenseCache.IsOnboarded = true;
    }
}
