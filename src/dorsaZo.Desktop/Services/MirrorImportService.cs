/*
 * Copies a mirror snapshot from the cloud into the desktop database as one all-or-nothing import.
 * Operators and services are upserted by name, while SMS patterns, service operation configs and
 * tariff brackets are deleted and rebuilt from the snapshot. Devices and their SIMs, sales with
 * their payment journals, and new SMS transactions are then merged in. Operators and services are
 * kept in name-keyed lookups, so later steps turn snapshot names into service ids without querying
 * again. All saves happen inside a single transaction that is committed only at the end.
 */
using Microsoft.EntityFrameworkCore;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Desktop.Services;

public class MirrorImportService
{
    /// <summary>
    /// Every step works through this one tracked context, and the transaction opened in ImportAsync
    /// belongs to it.
    /// </summary>
    private readonly DesktopDbContext _db;

    public MirrorImportService(DesktopDbContext db) => _db = db;

    public async Task ImportAsync(MirrorSnapshotDto snapshot, CancellationToken ct = default)
    {
        // The saves in between run inside this transaction. If anything throws or is cancelled
        // before the commit, disposing the transaction rolls all of them back.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        var now = DateTime.UtcNow;

        // Uses the phone of the first cloud account, or an empty string if there is none. It is
        // stamped on every imported device, new sale and new SMS record, but an existing sale
        // keeps its own AccountPhone.
        var localAccountPhone = (await _db.CloudAccounts.FirstOrDefaultAsync(ct))?.Phone ?? "";

        // The desktop config is a single row with key 1. It is created on the first import and its
        // currency is overwritten every time.
        var config = await _db.DesktopConfigs.FindAsync([1], ct);
        if (config is null)
        {
            config = new DesktopConfig { Id = 1 };
            _db.DesktopConfigs.Add(config);
        }
        config.Currency = snapshot.Currency;
        config.UpdatedAt = now;

        // Services are loaded together with operators so that services can be matched in memory
        // below. ToDictionary throws if two local operators share a name.
        var ops = await _db.DesktopOperators.Include(o => o.Services).ToListAsync(ct);
        var operatorsByName = ops.ToDictionary(o => o.Name, o => o);
        foreach (var opDto in snapshot.Operators)
        {
            // Local operators that are missing from the snapshot are left as they are. They are
            // neither deleted nor deactivated.
            if (!operatorsByName.TryGetValue(opDto.Name, out var op))
            {
                op = new DesktopOperator { Id = Guid.NewGuid(), Name = opDto.Name };
                _db.DesktopOperators.Add(op);
                // Registering the new operator here means a repeated name later in the snapshot
                // updates this same entity, so the last DTO wins instead of a second row being
                // inserted.
                operatorsByName[opDto.Name] = op;
            }
            op.ColorPrimary = opDto.ColorPrimary;
            op.ColorSecondary = opDto.ColorSecondary;
            op.SortOrder = opDto.SortOrder;
            op.IsActive = opDto.IsActive;
            op.UpdatedAt = now;
        }
        // Writes operator inserts and updates before services reference them. The ids are
        // generated on the client, so OperatorId is already known.
        await _db.SaveChangesAsync(ct);

        foreach (var svcDto in snapshot.Services)
        {
            // A service whose operator name matches no operator is skipped without any error.
            if (!operatorsByName.TryGetValue(svcDto.OperatorName, out var op)) continue;
            var svc = op.Services.FirstOrDefault(s => s.Name == svcDto.Name);
            if (svc is null)
            {
                svc = new DesktopService { Id = Guid.NewGuid(), OperatorId = op.Id, Name = svcDto.Name };
                // Adding the service to op.Services lets a repeated name under the same operator
                // update it. It also lets the service-by-name lookup below find newly created
                // services.
                op.Services.Add(svc);
                _db.DesktopServices.Add(svc);
            }
            svc.DefaultSender = svcDto.DefaultSender;
            svc.Type = svcDto.Type;
            svc.IsActive = svcDto.IsActive;
            svc.UssdTransferTemplate = svcDto.UssdTransferTemplate;
            svc.UssdBalanceCode = svcDto.UssdBalanceCode;
            svc.ColorPrimary = svcDto.ColorPrimary;
            svc.ColorSecondary = svcDto.ColorSecondary;
            svc.UpdatedAt = now;
        }
        await _db.SaveChangesAsync(ct);

        // Patterns are fully replaced, so an empty pattern list in the snapshot clears every local
        // pattern.
        var existingPatterns = await _db.DesktopSmsPatterns.ToListAsync(ct);
        _db.DesktopSmsPatterns.RemoveRange(existingPatterns);
        foreach (var pat in snapshot.Patterns)
        {
            _db.DesktopSmsPatterns.Add(new DesktopSmsPattern
            {
                Id = Guid.NewGuid(),
                ServiceName = pat.ServiceName,
                OperationType = pat.OperationType,
                ParsingRegex = pat.ParsingRegex,
                Priority = pat.Priority,
                Direction = pat.Direction,
                Kind = pat.Kind,
                IsActive = pat.IsActive,
                UpdatedAt = now
            });
        }

        // Configs and tariffs name their service alone: a name under two operators designates the
        // first, as a phone's config push does.
        var servicesByName = operatorsByName.Values.SelectMany(o => o.Services)
            .DistinctBy(s => s.Name).ToDictionary(s => s.Name, s => s);

        // Operation configs are rebuilt from scratch. Entries that name a service not in the
        // lookup are dropped.
        var existingOpCfg = await _db.DesktopServiceOperationConfigs.ToListAsync(ct);
        _db.DesktopServiceOperationConfigs.RemoveRange(existingOpCfg);
        foreach (var opcDto in snapshot.ServiceOperations)
        {
            if (!servicesByName.TryGetValue(opcDto.ServiceName, out var svc)) continue;
            _db.DesktopServiceOperationConfigs.Add(new DesktopServiceOperationConfig
            {
                Id = Guid.NewGuid(),
                ServiceId = svc.Id,
                OperationType = opcDto.OperationType,
                UssdCode = opcDto.UssdCode,
                InstructionText = opcDto.InstructionText,
                FeeFixed = opcDto.FeeFixed,
                FeePercent = opcDto.FeePercent,
                BonusPercent = opcDto.BonusPercent,
                IsActive = opcDto.IsActive,
                UpdatedAt = now
            });
        }

        // Tariff brackets are replaced in the same way. IsActive is always set to true, since the
        // DTO supplies no flag for it.
        var existingBrackets = await _db.DesktopTariffBrackets.ToListAsync(ct);
        _db.DesktopTariffBrackets.RemoveRange(existingBrackets);
        foreach (var tariffDto in snapshot.Tariffs)
        {
            if (!servicesByName.TryGetValue(tariffDto.ServiceName, out var svc)) continue;
            _db.DesktopTariffBrackets.Add(new DesktopTariffBracket
            {
                Id = Guid.NewGuid(),
                ServiceId = svc.Id,
                Min = tariffDto.Min,
                Max = tariffDto.Max,
                WithdrawalFee = tariffDto.WithdrawalFee,
                DepositProximityFee = tariffDto.DepositProximityFee,
                DepositDistanceFee = tariffDto.DepositDistanceFee,
                TransferSubscriberFee = tariffDto.TransferSubscriberFee,
                TransferOtherOperatorFee = tariffDto.TransferOtherOperatorFee,
                WithdrawalBonus = tariffDto.WithdrawalBonus,
                DepositBonus = tariffDto.DepositBonus,
                TransferBonus = tariffDto.TransferBonus,
                IsActive = true,
                UpdatedAt = now
            });
        }

        // Devices are upserted by their MediaDrmId key, and devices missing from the snapshot stay
        // in place. FindAsync also returns a device already tracked by an earlier pass of this
        // loop.
        foreach (var devDto in snapshot.Devices)
        {
            var device = await _db.PairedDevices.FindAsync([devDto.MediaDrmId], ct);
            if (device is null)
            {
                device = new PairedDevice { MediaDrmId = devDto.MediaDrmId };
                _db.PairedDevices.Add(device);
            }
            device.AccountPhone = localAccountPhone;
            device.DeviceName = devDto.DeviceName;
            device.AgentName = devDto.AgentName;
            device.KioskName = devDto.KioskName;
            device.Status = devDto.Status;
            device.PairedAt = devDto.PairedAt;
            device.LastSyncAt = devDto.LastSyncAt;

            // Each listed device's SIM rows are deleted and re-added from the snapshot. SIMs of
            // devices not in the snapshot stay untouched.
            var oldSims = await _db.DeviceSims.Where(s => s.DeviceMediaDrmId == devDto.MediaDrmId).ToListAsync(ct);
            _db.DeviceSims.RemoveRange(oldSims);
            foreach (var s in devDto.Sims)
                _db.DeviceSims.Add(new DeviceSim
                {
                    Id = Guid.NewGuid(),
                    DeviceMediaDrmId = devDto.MediaDrmId,
                    SlotIndex = s.SlotIndex,
                    OperatorName = s.OperatorName,
                    PhoneNumber = s.PhoneNumber,
                    LocalId = s.LocalId
                });
        }
        await _db.SaveChangesAsync(ct);

        // A sale is matched on the pair (DeviceMediaDrmId, LocalId), with one database query per
        // sale.
        foreach (var sale in snapshot.Sales)
        {
            var existing = await _db.SaleRecords.FirstOrDefaultAsync(
                s => s.DeviceMediaDrmId == sale.DeviceMediaDrmId && s.LocalId == sale.LocalId, ct);
            // An existing sale keeps its Id, CreatedAt and AccountPhone, and every other synced
            // field is overwritten. The DTO's SimCardId is stored as SimLocalId.
            if (existing is not null)
            {
                existing.Status = sale.Status;
                existing.Reference = sale.Reference;
                existing.Amount = sale.Amount;
                existing.ServiceName = sale.ServiceName;
                existing.OperatorName = sale.OperatorName;
                existing.ProductType = sale.ProductType;
                existing.OperationType = sale.OperationType;
                existing.Fees = sale.Fees;
                existing.EstimatedBonus = sale.EstimatedBonus;
                existing.ActualBonus = sale.ActualBonus;
                existing.PhoneNumber = sale.PhoneNumber;
                existing.CustomerName = sale.CustomerName;
                existing.CustomerContactState = sale.CustomerContactState;
                existing.CustomerContactResolvedAt = sale.CustomerContactResolvedAt;
                existing.SimLocalId = sale.SimCardId;
                // The payment journal is looked up by the DTO's device id and local id, so it
                // works the same for updated and new records.
                await ApplyPaymentJournalAsync(existing, sale, ct);
                existing.SyncedAt = DateTime.UtcNow;
            }
            else
            {
                // SpecifyKind relabels the time instead of converting it. For example, an
                // unspecified 10:00 becomes 10:00 UTC with no offset applied.
                var record = new SaleRecord
                {
                    Id = Guid.NewGuid(),
                    LocalId = sale.LocalId,
                    DeviceMediaDrmId = sale.DeviceMediaDrmId,
                    AccountPhone = localAccountPhone,
                    CreatedAt = DateTime.SpecifyKind(sale.CreatedAt, DateTimeKind.Utc),
                    Amount = sale.Amount,
                    ServiceName = sale.ServiceName,
                    OperatorName = sale.OperatorName,
                    ProductType = sale.ProductType,
                    OperationType = sale.OperationType,
                    Fees = sale.Fees,
                    EstimatedBonus = sale.EstimatedBonus,
                    ActualBonus = sale.ActualBonus,
                    PhoneNumber = sale.PhoneNumber,
                    CustomerName = sale.CustomerName,
                    CustomerContactState = sale.CustomerContactState,
                    CustomerContactResolvedAt = sale.CustomerContactResolvedAt,
                    Status = sale.Status,
                    Reference = sale.Reference,
                    SimLocalId = sale.SimCardId,
                    SyncedAt = DateTime.UtcNow
                };
                // The journal is applied to the new record before the record is added to the
                // context, and both are written by the final save.
                await ApplyPaymentJournalAsync(record, sale, ct);
                _db.SaleRecords.Add(record);
            }
        }

        // SMS transactions are deduplicated by SmsHash alone. A hash already present is skipped,
        // and its stored record is never updated.
        foreach (var txn in snapshot.SmsTransactions)
        {
            var alreadyExists = await _db.SmsTransactionRecords.AnyAsync(t => t.SmsHash == txn.SmsHash, ct);
            if (!alreadyExists)
            {
                _db.SmsTransactionRecords.Add(new SmsTransactionRecord
                {
                    Id = Guid.NewGuid(),
                    LocalId = txn.LocalId,
                    DeviceMediaDrmId = txn.DeviceMediaDrmId,
                    AccountPhone = localAccountPhone,
                    Sender = txn.Sender,
                    Body = txn.Body,
                    ReceivedAt = DateTime.SpecifyKind(txn.ReceivedAt, DateTimeKind.Utc),
                    Amount = txn.Amount,
                    SmsHash = txn.SmsHash,
                    SyncedAt = DateTime.UtcNow
                });
            }
        }

        // Persist the payment rows in the same transaction as the snapshot itself
        // so a single pull is all-or-nothing.
        await _db.SaveChangesAsync(ct);
        // Only this commit makes the earlier saves lasting. Operators, services, devices, sales
        // and SMS records therefore appear together or not at all.
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Upserts the desktop copy of a sale's payment journal.
    /// </summary>
    private async Task ApplyPaymentJournalAsync(SaleRecord record, SaleDto dto, CancellationToken ct)
    {
        // Loads the desktop payment rows already stored for this sale, using the DTO's device id
        // and sale local id.
        var existingPayments = await _db.SalePayments
            .Where(p => p.DeviceMediaDrmId == dto.DeviceMediaDrmId && p.SaleLocalId == dto.LocalId)
            .ToListAsync(ct);

        // Passes the loaded rows, the sale DTO, a factory for new desktop payment rows, a callback
        // that adds rows to this context, and the sale record. Rows added this way are saved by
        // ImportAsync's final save inside its transaction.
        PaymentJournalUpsert.Apply(
            existingPayments,
            dto,
            () => new DesktopSalePayment(),
            e => _db.SalePayments.Add(e),
            record);
    }
}
