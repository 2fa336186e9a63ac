/*
 * Assembles one plain DTO snapshot of the local database's configuration, paired devices, sales
 * and SMS transactions. BuildAsync loads each table in full into memory with sequential awaits on
 * the one context, then maps rows to DTOs. Operators are loaded with their services, and that list
 * is the only source of service names for the service-operation and tariff mappers.
 * BuildSalesAsync attaches payments to sales through a lookup keyed on device and sale id.
 */
using System.Text.Json;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Builds the plaintext MirrorSnapshotDto from the local database.
/// </summary>
public class MirrorSnapshotBuilder
{
    /// <summary>
    /// Every query in the class uses this context; the awaits run one after another, so it never
    /// handles two operations at once.
    /// </summary>
    private readonly DesktopDbContext _db;

    public MirrorSnapshotBuilder(DesktopDbContext db) => _db = db;

    /// <summary>
    /// When the config rows with key 1 or the linked cloud account are missing, a snapshot is still
    /// returned, with an empty device id, an empty login alias and currency "Ar".
    /// </summary>
    public async Task<MirrorSnapshotDto?> BuildAsync(CancellationToken ct = default)
    {
        // Both config tables are read as single rows stored under primary key 1; FindAsync gives
        // null if that row is absent.
        var cfg = await _db.CloudConfigs.FindAsync([1], ct);
        var runtime = await _db.DesktopConfigs.FindAsync([1], ct);

        // Ordering by SortOrder sets the order of both the operator list and the flattened service
        // list built from it.
        var operators = await _db.DesktopOperators
            .Include(o => o.Services)
            .OrderBy(o => o.SortOrder)
            .ToListAsync(ct);

        var patterns = await _db.DesktopSmsPatterns.ToListAsync(ct);
        var opConfigs = await _db.DesktopServiceOperationConfigs.ToListAsync(ct);
        var tariffs = await _db.DesktopTariffBrackets.ToListAsync(ct);

        var devices = await _db.PairedDevices
            .Include(d => d.Sims)
            .ToListAsync(ct);

        // Sales and SMS transactions keep their SyncedAt order in the snapshot, since ConvertAll
        // preserves list order.
        var sales = await _db.SaleRecords.OrderBy(s => s.SyncedAt).ToListAsync(ct);
        var txns = await _db.SmsTransactionRecords.OrderBy(t => t.SyncedAt).ToListAsync(ct);

        // The login alias is looked up only when the cloud config has an account phone, and a
        // missing account also yields "". Services are taken from the operators' included
        // collections, so a service appears only under an operator that was loaded.
        return new MirrorSnapshotDto
        {
            DesktopDeviceId = cfg?.DeviceId ?? "",
            Currency = runtime?.Currency ?? "Ar",
            GeneratedAt = DateTime.UtcNow,
            LoginAlias = string.IsNullOrEmpty(cfg?.AccountPhone)
                ? ""
                : (await _db.CloudAccounts.FindAsync([cfg.AccountPhone], ct))?.LoginAlias ?? "",
            Operators = operators.ConvertAll(o => new OperatorConfigDto
            {
                Name = o.Name,
                ColorPrimary = o.ColorPrimary,
                ColorSecondary = o.ColorSecondary,
                SortOrder = o.SortOrder,
                IsActive = o.IsActive
            }),
            Services = operators.SelectMany(o => o.Services).Select(s => new ServiceConfigDto
            {
                OperatorName = s.Operator.Name,
                Name = s.Name,
                DefaultSender = s.DefaultSender,
                Type = s.Type,
                IsActive = s.IsActive,
                UssdTransferTemplate = s.UssdTransferTemplate,
                UssdBalanceCode = s.UssdBalanceCode,
                ColorPrimary = s.ColorPrimary,
                ColorSecondary = s.ColorSecondary,
                Notes = s.Notes ?? ""
            }).ToList(),
            Patterns = patterns.ConvertAll(p => new SmsPatternConfigDto
            {
                ServiceName = p.ServiceName,
                OperationType = p.OperationType,
                ParsingRegex = p.ParsingRegex,
                Priority = p.Priority,
                Direction = p.Direction,
                Kind = p.Kind,
                IsActive = p.IsActive
            }),
            ServiceOperations = MapServiceOperations(operators, opConfigs),
            Tariffs = MapTariffs(operators, tariffs),
            Devices = devices.ConvertAll(d => new MirrorDeviceDto
            {
                MediaDrmId = d.MediaDrmId,
                DeviceName = d.DeviceName,
                AgentName = d.AgentName,
                KioskName = d.KioskName,
                Status = d.Status,
                PairedAt = d.PairedAt,
                LastSyncAt = d.LastSyncAt,
                LastSeenAt = d.LastSeenAt,
                Sims = d.Sims.ConvertAll(sim => new SimInfoDto
                {
                    SlotIndex = sim.SlotIndex,
                    OperatorName = sim.OperatorName,
                    PhoneNumber = sim.PhoneNumber,
                    LocalId = sim.LocalId
                })
            }),
            Sales = await BuildSalesAsync(sales, ct),
            SmsTransactions = txns.ConvertAll(t => new SmsTransactionDto
            {
                LocalId = t.LocalId,
                DeviceMediaDrmId = t.DeviceMediaDrmId,
                Sender = t.Sender,
                Body = t.Body,
                ReceivedAt = t.ReceivedAt,
                Amount = t.Amount,
                SmsHash = t.SmsHash
            })
        };
    }

    /// <summary>
    /// Loads every payment row, not only those of the given sales, and pairs them in memory; a
    /// payment whose device and sale id match no sale is left out of the result.
    /// </summary>
    private async Task<List<SaleDto>> BuildSalesAsync(List<SaleRecord> sales, CancellationToken ct)
    {
        // Explicit (device, saleLocalId) -> payments; never positional.
        var payments = await _db.SalePayments.ToListAsync(ct);
        // Keys are (device, sale local id) tuples, so the same local id from two devices stays
        // apart: payments (devA, 5) and (devB, 5) land in separate groups, and sale 5 from devA
        // receives only the first.
        var bySale = payments
            .GroupBy(p => (p.DeviceMediaDrmId, p.SaleLocalId))
            .ToDictionary(g => g.Key, g => g.ToList());

        return sales.ConvertAll(s =>
        {
            // A sale with no payments gets an empty list instead of null.
            var pays = bySale.GetValueOrDefault((s.DeviceMediaDrmId, s.LocalId), []);
            // SimCardId is filled from the record's SimLocalId.
            return new SaleDto
            {
                LocalId = s.LocalId,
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
                CustomerContactState = s.CustomerContactState,
                CustomerContactResolvedAt = s.CustomerContactResolvedAt,
                Status = s.Status,
                Reference = s.Reference,
                SimCardId = s.SimLocalId,
                Payments = pays.Select(p => new PaymentDto
                {
                    LocalId = p.PaymentLocalId,
                    SaleLocalId = p.SaleLocalId,
                    Amount = p.Amount,
                    Note = p.Note,
                    CreatedAt = p.CreatedAt
                }).ToList()
            };
        });
    }

    private static List<ServiceOperationConfigDto> MapServiceOperations(
        List<DesktopOperator> operators, List<DesktopServiceOperationConfig> configs)
    {
        // Maps service Id to name over all loaded services. Configs whose ServiceId is not in this
        // map are dropped; for example, a config for service 9 with no service 9 loaded does not
        // appear.
        var svcById = operators.SelectMany(o => o.Services).ToDictionary(s => s.Id, s => s.Name);
        return configs
            .Where(c => svcById.ContainsKey(c.ServiceId))
            .Select(c => new ServiceOperationConfigDto
            {
                ServiceName = svcById[c.ServiceId],
                OperationType = c.OperationType,
                UssdCode = c.UssdCode,
                InstructionText = c.InstructionText,
                FeeFixed = c.FeeFixed,
                FeePercent = c.FeePercent,
                BonusPercent = c.BonusPercent,
                IsActive = c.IsActive
            })
            .ToList();
    }

    private static List<TariffBracketDto> MapTariffs(
        List<DesktopOperator> operators, List<DesktopTariffBracket> tariffs)
    {
        // Same Id-to-name filter as for operation configs: brackets for unknown services are
        // dropped, and the rest carry the service name in place of its Id.
        var svcById = operators.SelectMany(o => o.Services).ToDictionary(s => s.Id, s => s.Name);
        return tariffs
            .Where(t => svcById.ContainsKey(t.ServiceId))
            .Select(t => new TariffBracketDto
            {
                ServiceName = svcById[t.ServiceId],
                Min = t.Min,
                Max = t.Max,
                WithdrawalFee = t.WithdrawalFee,
                DepositProximityFee = t.DepositProximityFee,
                DepositDistanceFee = t.DepositDistanceFee,
                TransferSubscriberFee = t.TransferSubscriberFee,
                TransferOtherOperatorFee = t.TransferOtherOperatorFee,
                WithdrawalBonus = t.WithdrawalBonus,
                DepositBonus = t.DepositBonus,
                TransferBonus = t.TransferBonus
            })
            .ToList();
    }
}
