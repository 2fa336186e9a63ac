namespace dorsaZo.Core.Entities;

/// <summary>
/// One payment line replicated from the web <c>SalePayment</c> journal
/// (a sale's amount/fees can be covered by several smaller payments).
/// </summary>
public class DesktopSalePayment : ISalePaymentEntity
{
    /// <summary>
    /// Local key only. Identity across installs is the pair DeviceMediaDrmId plus PaymentLocalId.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Device that pushed this line — with <see cref="PaymentLocalId"/> the
    /// upsert key (Android's <c>Id</c> autoincrements per device and must
    /// never be used for cross-install identity).
    /// </summary>
    public string DeviceMediaDrmId { get; set; } = "";

    /// <summary>
    /// The sale's own LocalId — lets this line reference its sale before the
    /// sale is itself replicated (senders may run in parallel).
    /// </summary>
    public string SaleLocalId { get; set; } = "";

    /// <summary>
    /// PaymentJournalUpsert matches lines by this value with ordinal, case-sensitive comparison.
    /// </summary>
    public string PaymentLocalId { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Defaults to construction time, but the upsert overwrites it on every insert or update.
    /// </summary>
    public DateTime SyncedAt { get; set; } = DateTime.UtcNow;
}
