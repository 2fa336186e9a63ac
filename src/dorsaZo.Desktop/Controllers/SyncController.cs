/*
 * Exposes the authenticated api/sync endpoints that paired mobile devices call to push sales, SMS
 * transactions, SIM lists and catalogue configuration into the desktop database, and to read
 * configuration, subscription, plan and consolidated-sales data back. Every endpoint except
 * RequestSync also checks for a MobilePhone claim. The sale endpoints check pairing first, then
 * stage inserts or updates through ApplySaleAsync and ApplyPaymentJournalAsync, save once, stamp
 * LastSyncAt and broadcast a SignalR change event to the account group. The staging helpers never
 * save themselves; each caller commits their tracked changes. The account phone is read from the
 * config row once per controller instance and reused for record scoping and group names.
 */
using System.Security.Claims;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Hubs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Controllers;

[ApiController]
[Route("api/sync")]
[Authorize]
public class SyncController : ControllerBase
{
    /// <summary>
    /// Shared tracking context for every endpoint; rows staged by ApplySaleAsync and
    /// ApplyPaymentJournalAsync are only persisted when the calling action runs SaveChangesAsync.
    /// </summary>
    private readonly DesktopDbContext _db;
    private readonly IHubContext<SyncHub, ISyncHubClient> _hub;
    private readonly CloudApiClient _cloud;
    private readonly NotificationService _notifications;
    private readonly SubscriptionStatusService _status;

    // AccountPhone du compte courant — lu depuis la config locale du PC Desktop.
    // Utilisé pour scoper les enregistrements et les notifications du compte.
    private string? _accountPhone;

    public SyncController(
        DesktopDbContext db,
        IHubContext<SyncHub, ISyncHubClient> hub,
        CloudApiClient cloud,
        NotificationService notifications,
        SubscriptionStatusService status)
    {
        _db = db;
        _hub = hub;
        _cloud = cloud;
        _notifications = notifications;
        _status = status;
    }

    /// <summary>
    /// Publie un événement SignalR sur le groupe de ce compte.
    /// Permet à tous les devices partenaires du même compte de rafraîchir.
    /// </summary>
    private async Task NotifyAccountDataAsync(params string[] scopes)
    {
        // An empty string means no config row or no phone, so nothing is broadcast rather than
        // sending to a bare "local_" group.
        var phone = await AccountPhoneAsync();
        if (string.IsNullOrEmpty(phone)) return;
        // The group name is the prefix plus the phone, e.g. phone "123" targets "local_123", and
        // the scopes array tells clients which data sets to reload.
        await _hub.Clients.Group("local_" + phone).AccountDataChanged(scopes);
    }

    private async Task<string> AccountPhoneAsync()
    {
        // Null means not yet loaded; a missing config is cached as "" so later calls in the same
        // instance do not query again.
        if (_accountPhone is null)
        {
            // The cloud config is a single row stored under key 1.
            var cfg = await _db.CloudConfigs.FindAsync(1);
            _accountPhone = cfg?.AccountPhone ?? "";
        }
        return _accountPhone;
    }

    [HttpPost("sale")]
    public async Task<ActionResult<SyncPushResult>> PushSale(SaleDto dto)
    {
        // [Authorize] alone does not guarantee this claim, so tokens without a phone are refused
        // with 401 before any database work.
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null)
            return Unauthorized();

        // Vérifie que le device est toujours lié (PairedDevice peut avoir été révoqué)
        if (!await IsPairedAsync(dto.DeviceMediaDrmId))
            return StatusCode(403, "Appareil non lié. Scannez le QR du Desktop pour le relier.");

        // Only stages the insert or update and its payment rows; the SaveChangesAsync that follows
        // commits them together.
        var outcome = await ApplySaleAsync(dto);
        await _db.SaveChangesAsync();
        // LastSyncAt is stamped whatever the outcome, including Duplicate, and saved in a second
        // round trip.
        var pairedSingle = await _db.PairedDevices.FindAsync(dto.DeviceMediaDrmId);
        if (pairedSingle is not null)
        {
            pairedSingle.LastSyncAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();
        }
        // Push réactif vers tous les UDev actifs des partenaires du compte
        await NotifyAccountDataAsync("sales", "devices", "license");

        // The response echoes the device's LocalId with its outcome so the device can match
        // results to its own rows.
        return Ok(new SyncPushResult
        {
            DesktopId = LicenseCache.DeviceId ?? "",
            Items = new() { new SyncItemResult { LocalId = dto.LocalId, Outcome = outcome } }
        });
    }

    [HttpPost("batch")]
    public async Task<ActionResult<SyncPushResult>> PushBatch(List<SaleDto> sales)
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null)
            return Unauthorized();

        // Filtre : ne pousse que les ventes venant d'appareils encore liés (non révoqués)
        var deviceIds = sales.Select(s => s.DeviceMediaDrmId).Distinct().ToList();
        // An empty batch returns an empty result without saving or broadcasting.
        if (deviceIds.Count == 0)
            return Ok(new SyncPushResult { DesktopId = LicenseCache.DeviceId ?? "" });

        // All-or-nothing on pairing: a single unpaired or revoked device rejects the whole batch
        // before any sale is applied.
        foreach (var did in deviceIds)
        {
            if (!await IsPairedAsync(did))
                return StatusCode(403, "Appareil non lié. Scannez le QR du Desktop pour le relier.");
        }

        // Track des devices impactés par des ventes réellement appliquées
        // (Inserted/Updated) pour mettre à jour LastSyncAt en fin de batch.
        var affectedDeviceIds = new HashSet<string>();

        // Results are appended in input order, one per sale, so the response lines up index by
        // index with the request.
        var results = new List<SyncItemResult>(sales.Count);
        foreach (var dto in sales)
        {
            var outcome = await ApplySaleAsync(dto);
            // Duplicates are left out, so a device whose sales were all duplicates keeps its
            // previous LastSyncAt.
            if (outcome is SyncItemOutcome.Inserted or SyncItemOutcome.Updated)
                affectedDeviceIds.Add(dto.DeviceMediaDrmId);
            results.Add(new SyncItemResult { LocalId = dto.LocalId, Outcome = outcome });
        }

        // One SaveChangesAsync commits every staged sale and payment row of the batch together.
        await _db.SaveChangesAsync();

        // Met à jour LastSyncAt sur tous les devices impactés (1 seul SaveChanges)
        foreach (var did in affectedDeviceIds)
        {
            var paired = await _db.PairedDevices.FindAsync(did);
            if (paired is not null) paired.LastSyncAt = DateTime.UtcNow;
        }
        // The second save is skipped when nothing was inserted or updated.
        if (affectedDeviceIds.Count > 0)
            await _db.SaveChangesAsync();

        // The broadcast happens even when every item was a duplicate.
        await NotifyAccountDataAsync("sales", "devices", "license");

        return Ok(new SyncPushResult
        {
            DesktopId = LicenseCache.DeviceId ?? "",
            Items = results,
        });
    }

    /// <summary>
    /// Vérifie qu'un device a été appairé via le QR Desktop et n'est pas révoqué.
    /// </summary>
    private async Task<bool> IsPairedAsync(string deviceMediaDrmId)
        => await _db.PairedDevices.AnyAsync(d => d.MediaDrmId == deviceMediaDrmId && d.Status != "Revoked");

    /// <summary>
    /// Decides the outcome for one sale and stages the change without saving: Updated when the
    /// (device, LocalId) pair already exists, Duplicate when another device recorded a matching
    /// sale nearby in time, otherwise Inserted.
    /// </summary>
    private async Task<SyncItemOutcome> ApplySaleAsync(SaleDto dto)
    {
        // Recherche par clé naturelle unique (DeviceMediaDrmId + LocalId)
        var existing = await _db.SaleRecords
            .FirstOrDefaultAsync(s => s.DeviceMediaDrmId == dto.DeviceMediaDrmId && s.LocalId == dto.LocalId);

        // The update path overwrites the mutable fields but leaves Id, LocalId, device,
        // AccountPhone, CreatedAt and SimLocalId as first stored.
        if (existing is not null)
        {
            existing.Status = dto.Status;
            existing.Amount = dto.Amount;
            existing.ServiceName = dto.ServiceName;
            existing.OperatorName = dto.OperatorName;
            existing.ProductType = dto.ProductType;
            existing.OperationType = dto.OperationType;
            existing.Fees = dto.Fees;
            existing.EstimatedBonus = dto.EstimatedBonus;
            existing.ActualBonus = dto.ActualBonus;
            existing.PhoneNumber = dto.PhoneNumber;
            existing.CustomerName = dto.CustomerName;
            existing.CustomerContactState = dto.CustomerContactState;
            existing.CustomerContactResolvedAt = dto.CustomerContactResolvedAt;
            // An empty or null incoming reference keeps the stored one instead of erasing it.
            if (!string.IsNullOrEmpty(dto.Reference))
                existing.Reference = dto.Reference;
            // Payment rows are reconciled on updates too, so a re-pushed sale can add or change
            // its payments.
            await ApplyPaymentJournalAsync(existing, dto);
            existing.SyncedAt = DateTime.UtcNow;
            return SyncItemOutcome.Updated;
        }

        // Dedup métier : (autre Device + Amount + Phone + Service) dans une fenêtre de ±1min
        var windowStart = dto.CreatedAt.AddMinutes(-1);
        var windowEnd = dto.CreatedAt.AddMinutes(1);
        var isDuplicate = await _db.SaleRecords.AnyAsync(s =>
            s.DeviceMediaDrmId != dto.DeviceMediaDrmId
            && s.Amount == dto.Amount
            && s.PhoneNumber == dto.PhoneNumber
            && s.ServiceName == dto.ServiceName
            && s.CreatedAt >= windowStart
            && s.CreatedAt <= windowEnd);
        // A duplicate stages nothing, not even payment rows.
        if (isDuplicate)
            return SyncItemOutcome.Duplicate;

        // The server assigns its own Guid; the device's LocalId is kept alongside it as part of
        // the natural key.
        var record = new SaleRecord
        {
            Id = Guid.NewGuid(),
            LocalId = dto.LocalId,
            DeviceMediaDrmId = dto.DeviceMediaDrmId,
            AccountPhone = await AccountPhoneAsync(),
            // On respecte le CreatedAt envoyé par le UDev (heure locale du device
            // au moment de la vente). On force juste Utc=Unspecified→Utc pour
            // éviter les conversions implicites côté serveur.
            CreatedAt = DateTime.SpecifyKind(dto.CreatedAt, DateTimeKind.Utc),
            Amount = dto.Amount,
            ServiceName = dto.ServiceName,
            OperatorName = dto.OperatorName,
            ProductType = dto.ProductType,
            OperationType = dto.OperationType,
            Fees = dto.Fees,
            EstimatedBonus = dto.EstimatedBonus,
            ActualBonus = dto.ActualBonus,
            PhoneNumber = dto.PhoneNumber,
            CustomerName = dto.CustomerName,
            CustomerContactState = dto.CustomerContactState,
            CustomerContactResolvedAt = dto.CustomerContactResolvedAt,
            Status = dto.Status,
            Reference = dto.Reference,
            SimLocalId = dto.SimCardId,
            SyncedAt = DateTime.UtcNow,
        };
        // Payments are applied before the record is added to the context, with the new record
        // handed to the helper together with an empty or existing payment list.
        await ApplyPaymentJournalAsync(record, dto);
        _db.SaleRecords.Add(record);
        return SyncItemOutcome.Inserted;
    }

    private async Task ApplyPaymentJournalAsync(SaleRecord record, SaleDto dto)
    {
        // Payments are keyed by the same (device, sale LocalId) pair as the sale, so they are
        // found whether the sale is new or existing.
        var existing = await _db.SalePayments
            .Where(p => p.DeviceMediaDrmId == dto.DeviceMediaDrmId && p.SaleLocalId == dto.LocalId)
            .ToListAsync();
        // The factory and add delegates let the shared upsert logic create DesktopSalePayment rows
        // and register them with this context; saving stays with the caller.
        PaymentJournalUpsert.Apply(
            existing,
            dto,
            () => new DesktopSalePayment(),
            e => _db.SalePayments.Add(e),
            record);
    }

    /// <summary>
    /// Demande un sync immédiat.
    /// </summary>
    [HttpPost("request")]
    public ActionResult RequestSync()
    {
        // Only [Authorize] guards this action; there is no MobilePhone claim check here.
        LicenseCache.RequestSync();
        return Ok();
    }

    /// <summary>
    /// UDev signale la fin d'une boucle de sync — déclenche une notification côté Desktop.
    /// </summary>
    [HttpPost("complete")]
    public async Task<ActionResult> SyncComplete(SyncCompleteRequest request)
    {
        // The notification is scoped to the phone from the caller's claim, not the cached config
        // phone.
        var phone = User.FindFirstValue(ClaimTypes.MobilePhone);
        if (phone is null) return Unauthorized();

        // Zero or negative counts produce no notification.
        if (request.TotalCount <= 0) return Ok();

        // Plural suffixes follow the count, e.g. 1 gives "1 vente synchronisée" and 3 gives "3
        // ventes synchronisées"; replaceExistingOfType keeps one sync_complete notification
        // instead of stacking them.
        await _notifications.CreateAsync(
            accountPhone: phone,
            type: "sync_complete",
            title: "Sync terminée",
            message: $"{request.TotalCount} vente{(request.TotalCount > 1 ? "s" : "")} synchronisée{(request.TotalCount > 1 ? "s" : "")}",
            actionRoute: "/sales", replaceExistingOfType: true);

        return Ok();
    }

    [HttpGet("subscription-status")]
    public async Task<ActionResult<SubscriptionStatusDto>> GetSubscriptionStatus()
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null) return Unauthorized();
        // Building the status is delegated entirely to SubscriptionStatusService.
        var status = await _status.BuildAsync();
        return Ok(status);
    }

    [HttpGet("plans")]
    public async Task<ActionResult<List<SubscriptionPlanDto>>> GetPlans()
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null) return Unauthorized();
        // Plans come from the cloud client, not the local database.
        var plans = await _cloud.GetPlansAsync();
        return Ok(plans);
    }

    [HttpPost("config")]
    public async Task<ActionResult> PushConfig(DeviceConfigDto dto)
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null) return Unauthorized();

        // One timestamp is shared by every row touched in this push.
        var now = DateTime.UtcNow;

        // Desktop config
        var desktop = await _db.DesktopConfigs.FindAsync(1);
        // The desktop config is a single row with Id 1, created on first push.
        if (desktop is null) { desktop = new DesktopConfig { Id = 1 }; _db.DesktopConfigs.Add(desktop); }
        desktop.Currency = dto.Currency;
        desktop.UpdatedAt = now;

        // Upsert operators (clé naturelle : Name, unique par compte)
        var operators = await _db.DesktopOperators.Include(o => o.Services).ToListAsync();
        foreach (var opDto in dto.Operators)
        {
            // Operators are matched by Name; ones missing from the payload are neither removed nor
            // deactivated.
            var op = operators.FirstOrDefault(o => o.Name == opDto.Name);
            // New operators are also appended to the local list so services in the same payload
            // can attach to them.
            if (op is null) { op = new DesktopOperator { Id = Guid.NewGuid(), Name = opDto.Name }; operators.Add(op); _db.DesktopOperators.Add(op); }
            op.ColorPrimary = opDto.ColorPrimary;
            op.ColorSecondary = opDto.ColorSecondary;
            op.SortOrder = opDto.SortOrder;
            op.IsActive = opDto.IsActive;
            op.UpdatedAt = now;
        }
        // Each step has its own SaveChangesAsync, so a failure later leaves the steps before it
        // committed.
        await _db.SaveChangesAsync();

        // Upsert services (clé naturelle : (OperatorName, Name))
        foreach (var svcDto in dto.Services)
        {
            // Services whose operator name is unknown are skipped silently.
            var op = operators.FirstOrDefault(o => o.Name == svcDto.OperatorName);
            if (op is null) continue;
            // Services are matched by name within their operator, so the same name under two
            // operators gives two rows.
            var svc = op.Services.FirstOrDefault(s => s.Name == svcDto.Name);
            if (svc is null) { svc = new DesktopService { Id = Guid.NewGuid(), OperatorId = op.Id, Name = svcDto.Name }; op.Services.Add(svc); _db.DesktopServices.Add(svc); }
            svc.DefaultSender = svcDto.DefaultSender;
            svc.Type = svcDto.Type;
            svc.IsActive = svcDto.IsActive;
            svc.UssdTransferTemplate = svcDto.UssdTransferTemplate;
            svc.UssdBalanceCode = svcDto.UssdBalanceCode;
            svc.ColorPrimary = svcDto.ColorPrimary;
            svc.ColorSecondary = svcDto.ColorSecondary;
            svc.UpdatedAt = now;
        }
        await _db.SaveChangesAsync();

        // Remplace les SMS patterns
        var existingPatterns = await _db.DesktopSmsPatterns.ToListAsync();
        _db.DesktopSmsPatterns.RemoveRange(existingPatterns);
        foreach (var pDto in dto.Patterns)
        {
            _db.DesktopSmsPatterns.Add(new DesktopSmsPattern
            {
                Id = Guid.NewGuid(),
                ServiceName = pDto.ServiceName,
                OperationType = pDto.OperationType,
                ParsingRegex = pDto.ParsingRegex,
                Priority = pDto.Priority,
                Direction = pDto.Direction,
                Kind = pDto.Kind,
                IsActive = pDto.IsActive,
                UpdatedAt = now,
            });
        }
        await _db.SaveChangesAsync();

        // Upsert ServiceOperationConfigs & TariffBrackets — IDs synthétisés localement (NOT NULL).
        // Le service est résolu par son nom (identifiant naturel partagé entre instances) ; un nom
        // porté par plusieurs opérateurs désigne le premier.
        var svcByName = operators
            .SelectMany(o => o.Services)
            .DistinctBy(s => s.Name)
            .ToDictionary(s => s.Name, s => s);

        // Operation configs are replaced wholesale, like the patterns.
        var existingOpConfigs = await _db.DesktopServiceOperationConfigs.ToListAsync();
        _db.DesktopServiceOperationConfigs.RemoveRange(existingOpConfigs);
        foreach (var opDto in dto.ServiceOperations)
        {
            // Entries naming an unknown service are dropped.
            if (!svcByName.TryGetValue(opDto.ServiceName, out var svcRow)) continue;
            _db.DesktopServiceOperationConfigs.Add(new DesktopServiceOperationConfig
            {
                Id = Guid.NewGuid(),
                ServiceId = svcRow.Id,
                OperationType = opDto.OperationType,
                UssdCode = opDto.UssdCode,
                InstructionText = opDto.InstructionText,
                FeeFixed = opDto.FeeFixed,
                FeePercent = opDto.FeePercent,
                BonusPercent = opDto.BonusPercent,
                IsActive = opDto.IsActive,
                UpdatedAt = now,
            });
        }
        // Tariff brackets are also fully replaced, with the same unknown-service skip.
        var existingTariffs = await _db.DesktopTariffBrackets.ToListAsync();
        _db.DesktopTariffBrackets.RemoveRange(existingTariffs);
        foreach (var tDto in dto.Tariffs)
        {
            if (!svcByName.TryGetValue(tDto.ServiceName, out var svcRow)) continue;
            // IsActive is always set to true, as the tariff payload carries no active flag.
            _db.DesktopTariffBrackets.Add(new DesktopTariffBracket
            {
                Id = Guid.NewGuid(),
                ServiceId = svcRow.Id,
                Min = tDto.Min,
                Max = tDto.Max,
                WithdrawalFee = tDto.WithdrawalFee,
                DepositProximityFee = tDto.DepositProximityFee,
                DepositDistanceFee = tDto.DepositDistanceFee,
                TransferSubscriberFee = tDto.TransferSubscriberFee,
                TransferOtherOperatorFee = tDto.TransferOtherOperatorFee,
                WithdrawalBonus = tDto.WithdrawalBonus,
                DepositBonus = tDto.DepositBonus,
                TransferBonus = tDto.TransferBonus,
                IsActive = true,
                UpdatedAt = now,
            });
        }
        // The deletions and inserts for operation configs and tariffs commit together in this
        // save.
        await _db.SaveChangesAsync();

        return Ok();
    }

    [HttpGet("config")]
    public async Task<ActionResult<DeviceConfigDto>> GetConfig()
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null) return Unauthorized();

        // Operators are returned ordered by SortOrder; their services are sent in load order.
        var operators = await _db.DesktopOperators
            .Include(o => o.Services)
            .OrderBy(o => o.SortOrder)
            .ToListAsync();

        var patterns = await _db.DesktopSmsPatterns.ToListAsync();
        var opConfigs = await _db.DesktopServiceOperationConfigs.ToListAsync();
        var tariffs = await _db.DesktopTariffBrackets.ToListAsync();

        var desktop = await _db.DesktopConfigs.FindAsync(1);

        // Index pour résoudre Service.Id → nom (clé naturelle pour les DTOs envoyés aux UDev).
        var svcById = operators.SelectMany(o => o.Services).ToDictionary(s => s.Id, s => s.Name);

        // s.Operator is available because services were loaded through the operator Include and EF
        // links them; configs and tariffs whose ServiceId is not a loaded service are filtered out
        // before indexing svcById; Currency falls back to "Ar" when no config row exists.
        return Ok(new DeviceConfigDto
        {
            Currency = desktop?.Currency ?? "Ar",
            Operators = operators.ConvertAll(o => new OperatorConfigDto
            {
                Name = o.Name, ColorPrimary = o.ColorPrimary, ColorSecondary = o.ColorSecondary,
                SortOrder = o.SortOrder, IsActive = o.IsActive,
            }),
            Services = operators.SelectMany(o => o.Services).Select(s => new ServiceConfigDto
            {
                OperatorName = s.Operator.Name, Name = s.Name, DefaultSender = s.DefaultSender,
                Type = s.Type, IsActive = s.IsActive,
                UssdTransferTemplate = s.UssdTransferTemplate, UssdBalanceCode = s.UssdBalanceCode,
                ColorPrimary = s.ColorPrimary, ColorSecondary = s.ColorSecondary, Notes = s.Notes ?? "",
            }).ToList(),
            Patterns = patterns.ConvertAll(p => new SmsPatternConfigDto
            {
                ServiceName = p.ServiceName, OperationType = p.OperationType,
                ParsingRegex = p.ParsingRegex, Priority = p.Priority, Direction = p.Direction,
                Kind = p.Kind, IsActive = p.IsActive,
            }),
            ServiceOperations = opConfigs.Where(c => svcById.ContainsKey(c.ServiceId)).Select(c => new ServiceOperationConfigDto
            {
                ServiceName = svcById[c.ServiceId], OperationType = c.OperationType, UssdCode = c.UssdCode,
                InstructionText = c.InstructionText, FeeFixed = c.FeeFixed,
                FeePercent = c.FeePercent, BonusPercent = c.BonusPercent, IsActive = c.IsActive,
            }).ToList(),
            Tariffs = tariffs.Where(t => svcById.ContainsKey(t.ServiceId)).Select(t => new TariffBracketDto
            {
                ServiceName = svcById[t.ServiceId], Min = t.Min, Max = t.Max,
                WithdrawalFee = t.WithdrawalFee, DepositProximityFee = t.DepositProximityFee,
                DepositDistanceFee = t.DepositDistanceFee,
                TransferSubscriberFee = t.TransferSubscriberFee,
                TransferOtherOperatorFee = t.TransferOtherOperatorFee,
                WithdrawalBonus = t.WithdrawalBonus, DepositBonus = t.DepositBonus, TransferBonus = t.TransferBonus,
            }).ToList(),
        });
    }

    // ── Mirror / monitoring endpoints (read-only pour udev) ──────────

    /// <summary>
    /// Snapshot complet en lecture seule.
    /// Utilisé par udev pour afficher le "miroir cloud" — aucune écriture n'est possible.
    /// </summary>
    [HttpGet("mirror-snapshot")]
    public async Task<ActionResult<MirrorSnapshotDto>> GetMirrorSnapshot()
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null) return Unauthorized();

        // Snapshot assembly is delegated to MirrorSnapshotBuilder over this controller's context.
        var builder = new MirrorSnapshotBuilder(_db);
        var snapshot = await builder.BuildAsync();
        return Ok(snapshot);
    }

    // ── Monitoring endpoints (read-only, mirror cloud) ───────────

    [HttpGet("consolidated-sales")]
    public async Task<ActionResult<List<ConsolidatedSaleDto>>> GetConsolidatedSales([FromQuery] DateTime? since = null)
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null) return Unauthorized();

        // Display names fall back from DeviceName to the MediaDrmId, then to an empty string.
        var deviceNames = await _db.PairedDevices
            .ToDictionaryAsync(d => d.MediaDrmId, d => d.DeviceName ?? d.MediaDrmId ?? "");

        // Map pour résoudre SimCardId (LocalId côté device) → (Slot, Phone)
        var sims = new Dictionary<(string DeviceId, string LocalId), DeviceSim>();
        // A later SIM with the same device and LocalId overwrites an earlier one in the map.
        foreach (var sim in await _db.DeviceSims.ToListAsync())
            sims[(sim.DeviceMediaDrmId, sim.LocalId)] = sim;

        IQueryable<SaleRecord> query = _db.SaleRecords.AsQueryable();
        // The optional filter is strictly after since and uses SyncedAt, not CreatedAt, so a
        // caller can poll for rows received after its last fetch.
        if (since.HasValue) query = query.Where(s => s.SyncedAt > since.Value);

        // Newest sales by device creation time come first.
        var records = await query.OrderByDescending(s => s.CreatedAt).ToListAsync();

        return Ok(records.ConvertAll(s =>
        {
            // The SIM is looked up on the sale's own device; a missing or unknown SIM yields a
            // null slot and an empty phone number.
            var sim = string.IsNullOrEmpty(s.SimLocalId)
                ? null
                : sims.GetValueOrDefault((s.DeviceMediaDrmId, s.SimLocalId));

            return new ConsolidatedSaleDto
            {
                LocalId = s.LocalId, DeviceMediaDrmId = s.DeviceMediaDrmId,
                DeviceName = deviceNames.GetValueOrDefault(s.DeviceMediaDrmId) ?? "",
                CreatedAt = s.CreatedAt, SyncedAt = s.SyncedAt,
                Amount = s.Amount, ServiceName = s.ServiceName,
                OperatorName = s.OperatorName, ProductType = s.ProductType,
                OperationType = s.OperationType, Fees = s.Fees,
                EstimatedBonus = s.EstimatedBonus, ActualBonus = s.ActualBonus,
                PhoneNumber = s.PhoneNumber, CustomerName = s.CustomerName,
                CustomerContactState = s.CustomerContactState,
                CustomerContactResolvedAt = s.CustomerContactResolvedAt,
                Status = s.Status, Reference = s.Reference,
                SimLocalId = s.SimLocalId,
                SimSlotIndex = sim?.SlotIndex,
                SimPhoneNumber = sim?.PhoneNumber ?? "",
                TotalPaid = s.TotalPaid, PaymentStatus = s.PaymentStatus,
            };
        }));
    }

    [HttpPost("sms-transactions")]
    public async Task<ActionResult> PushSmsTransactions(List<SmsTransactionDto> txns)
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null) return Unauthorized();

        // Each SMS is checked against stored records by SmsHash and only added when no stored row
        // has that hash.
        foreach (var dto in txns)
        {
            var exists = await _db.SmsTransactionRecords
                .AnyAsync(r => r.SmsHash == dto.SmsHash);
            if (!exists)
            {
                _db.SmsTransactionRecords.Add(new SmsTransactionRecord
                {
                    Id = Guid.NewGuid(), LocalId = dto.LocalId,
                    DeviceMediaDrmId = dto.DeviceMediaDrmId,
                    AccountPhone = await AccountPhoneAsync(),
                    Sender = dto.Sender, Body = dto.Body, ReceivedAt = DateTime.SpecifyKind(dto.ReceivedAt, DateTimeKind.Utc),
                    Amount = dto.Amount, SmsHash = dto.SmsHash, SyncedAt = DateTime.UtcNow,
                });
            }
        }
        // All new SMS rows commit in one save.
        await _db.SaveChangesAsync();
        return Ok();
    }

    /// <summary>
    /// Le UDev pousse ses infos SIM. Remplace tous les SIMs du device par les nouvelles valeurs.
    /// </summary>
    [HttpPost("sims/{deviceId}")]
    public async Task<ActionResult> PushSims(string deviceId, List<SimInfoDto> sims)
    {
        if (User.FindFirstValue(ClaimTypes.MobilePhone) is null) return Unauthorized();

        // Only devices with a PairedDevices row are accepted; unknown ids get 404.
        var device = await _db.PairedDevices.FindAsync(deviceId);
        if (device is null) return NotFound();

        // Replace strategy: on vide les SIMs de ce device puis on ajoute les nouveaux
        var existing = await _db.DeviceSims
            .Where(s => s.DeviceMediaDrmId == deviceId)
            .ToListAsync();
        // Replace strategy: removing all of the device's SIMs first means an empty list clears
        // them.
        _db.DeviceSims.RemoveRange(existing);

        foreach (var sim in sims)
        {
            _db.DeviceSims.Add(new DeviceSim
            {
                Id = Guid.NewGuid(),
                DeviceMediaDrmId = deviceId,
                SlotIndex = sim.SlotIndex,
                OperatorName = sim.OperatorName,
                PhoneNumber = sim.PhoneNumber,
                LocalId = sim.LocalId,
            });
        }

        // Deletion and re-insertion are committed in a single SaveChangesAsync.
        await _db.SaveChangesAsync();
        return Ok();
    }
}
