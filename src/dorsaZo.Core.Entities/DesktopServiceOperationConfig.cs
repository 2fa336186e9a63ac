namespace dorsaZo.Core.Entities;

/// <summary>
/// Per-operation USSD template + fee/bonus defaults for a service. Mirrors the
/// web <c>ServiceOperationConfig</c> entity.
/// </summary>
public class DesktopServiceOperationConfig
{
    public Guid Id { get; set; }
    /// <summary>
    /// Links to a DesktopService by Id with no navigation property, so lookups go through this key.
    /// </summary>
    public Guid ServiceId { get; set; }
    public string OperationType { get; set; } = ""; // "WITHDRAWAL" | "DEPOSIT" | "TRANSFER"
    public string UssdCode { get; set; } = "";
    public string InstructionText { get; set; } = "";
    public decimal FeeFixed { get; set; }
    public decimal FeePercent { get; set; }
    public decimal BonusPercent { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime UpdatedAt { get; set; }
}
