namespace dorsaZo.Core.Entities;

/// <summary>
/// Mirrors the web <c>TariffBracket</c> entity (one amount range of the tariff
/// grid, plus its fees and bonus amounts — the web defines a tariff with its own
/// fixed amounts). <see cref="Id"/> is the Android <c>Key</c> (set by whichever
/// device created the bracket), so rows reconcile without an extra mapping column.
/// </summary>
public class DesktopTariffBracket
{
    public Guid Id { get; set; }
    /// <summary>
    /// Links to the service's Id with no navigation property, so lookups go through this key.
    /// </summary>
    public Guid ServiceId { get; set; }
    public decimal Min { get; set; }
    public decimal Max { get; set; }

    // Nullable — the web lets each operation be left unsent (omitted from the JSON,
    // which LocalSyncStore maps to null) meaning "don't filter that operation". The
    // desktop's own grid locks the fields instead, so a new bracket still gets a real
    // number (possibly 0), never blank. Nullability only matters for brackets that
    // arrived over the LAN or were migrated from a different origin.
    public decimal? WithdrawalFee { get; set; }
    /// <summary>
    /// The deposit fee is split into proximity and distance, and each can be null on its own.
    /// </summary>
    public decimal? DepositProximityFee { get; set; }
    public decimal? DepositDistanceFee { get; set; }
    public decimal? TransferSubscriberFee { get; set; }
    public decimal? TransferOtherOperatorFee { get; set; }
    /// <summary>
    /// The bonus fields follow the same rule as the fees above: null means no value was sent for
    /// that operation.
    /// </summary>
    public decimal? WithdrawalBonus { get; set; }
    public decimal? DepositBonus { get; set; }
    public decimal? TransferBonus { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime UpdatedAt { get; set; }

}
