namespace dorsaZo.Core.Entities;

/// <summary>
/// Common shape of a stored payment-journal line, so the same upsert logic
/// can fill any entity that keeps such lines.
/// </summary>
public interface ISalePaymentEntity
{
    string DeviceMediaDrmId { get; set; }
    string SaleLocalId { get; set; }
    /// <summary>
    /// Match key in PaymentJournalUpsert. A repeated value in the stored list makes ToDictionary
    /// throw.
    /// </summary>
    string PaymentLocalId { get; set; }
    decimal Amount { get; set; }
    string? Note { get; set; }
    DateTime CreatedAt { get; set; }
    DateTime SyncedAt { get; set; }
}
