using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Payments;

namespace dorsaZo.Core.Entities;

/// <summary>
/// Exactly-once upsert of a sale's payment-journal lines and re-derived totals.
/// Pure in-memory — no persistence. Every LAN path (sale batch, Sync Back) uses
/// the same lines-win rule the web applies.
/// </summary>
public static class PaymentJournalUpsert
{
    /// <summary>
    /// Reconciles <see cref="SaleDto.Payments"/> into <paramref name="existing"/>
    /// (matched by PaymentLocalId; new lines added, existing updated), then
    /// re-derives the sale's paid total and status onto <paramref name="record"/>.
    /// Never deletes a journal line. Caller saves.
    /// </summary>
    public static void Apply<TEntity>(
        IReadOnlyList<TEntity> existing,
        SaleDto dto,
        Func<TEntity> create,
        Action<TEntity> add,
        SaleRecord record)
        where TEntity : class, ISalePaymentEntity
    {
        // ToDictionary throws on a repeated PaymentLocalId, so the stored list must hold one line
        // per id. Matching is case-sensitive.
        var byLocalId = existing.ToDictionary(e => e.PaymentLocalId, StringComparer.Ordinal);

        foreach (var p in dto.Payments)
        {
            if (byLocalId.TryGetValue(p.LocalId, out var line))
            {
                // Incoming values replace the stored ones outright, so the sender's copy of a line
                // wins.
                line.Amount = p.Amount;
                line.Note = p.Note;
                line.CreatedAt = p.CreatedAt;
                line.SyncedAt = DateTime.UtcNow;
            }
            else
            {
                // A new line takes its device and sale ids from the DTO, not from record.
                var fresh = create();
                fresh.DeviceMediaDrmId = dto.DeviceMediaDrmId;
                fresh.SaleLocalId = dto.LocalId;
                fresh.PaymentLocalId = p.LocalId;
                fresh.Amount = p.Amount;
                fresh.Note = p.Note;
                fresh.CreatedAt = p.CreatedAt;
                fresh.SyncedAt = DateTime.UtcNow;
                add(fresh);
            }
        }

        // Totals come from the incoming lines only. Stored lines absent from dto.Payments do not
        // count toward TotalPaid or the status.
        var paid = PaymentStatusCalculator.SumPaid(dto.Payments);
        var due = PaymentStatusCalculator.TotalDue(dto.Amount, dto.Fees, dto.OperationType);
        record.TotalPaid = paid;
        record.PaymentStatus = PaymentStatusCalculator.DeriveStatus(dto.OperationType, paid, due);
    }
}
