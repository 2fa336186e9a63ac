namespace dorsaZo.Core.Entities;

/// <summary>
/// Mirrors the web <c>SaleRecord</c> entity. PDV name, agent name and kiosk
/// name are denormalized strings rather than FKs — this keeps the local DB
/// schema independent of the device/agent registry and avoids cascading
/// renames breaking history.
/// </summary>
public class SaleRecord
{
    public Guid Id { get; set; }
    /// <summary>
    /// Device-side sale id. Payment lines point back to it through SaleLocalId, so it must stay
    /// stable across edits.
    /// </summary>
    public string LocalId { get; set; } = "";

    /// <summary>Which device produced this record — the per-device isolation key.</summary>
    public string DeviceMediaDrmId { get; set; } = "";

    public string AccountPhone { get; set; } = "";

    public string ServiceName { get; set; } = "";
    public string OperatorName { get; set; } = "";
    public string ProductType { get; set; } = "";
    public string OperationType { get; set; } = "";

    public string PhoneNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";

    public decimal Amount { get; set; }
    public decimal Fees { get; set; }
    public decimal EstimatedBonus { get; set; }
    /// <summary>
    /// Null until a real bonus is recorded. EstimatedBonus is kept as a separate value.
    /// </summary>
    public decimal? ActualBonus { get; set; }

    public string Status { get; set; } = "";
    public string Reference { get; set; } = "";
    public string SimLocalId { get; set; } = "";

    public string? CustomerContactState { get; set; }
    public DateTime? CustomerContactResolvedAt { get; set; }

    /// <summary>
    /// PaymentJournalUpsert overwrites both this and TotalPaid from the incoming payment lines, so
    /// direct edits are replaced on the next sync.
    /// </summary>
    public string PaymentStatus { get; set; } = "";
    public decimal TotalPaid { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>Latest push to this desktop (insert or edit).</summary>
    public DateTime SyncedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Original creation on the device. Unchanged by edits.</summary>
    public DateTime? FirstSyncedAt { get; set; }

    /// <summary>Last successful forward to the web, distinct from local edits.</summary>
    public DateTime? CloudSyncedAt { get; set; }

    public PairedDevice Device { get; set; } = default!;
}
