namespace dorsaZo.Shared.Dtos;

/// <summary>
/// Snapshot complet de la base d'un desktop, poussé en bloc vers le cloud.
/// </summary>
public class MirrorSnapshotDto
{
    public string DesktopDeviceId { get; set; } = "";
    /// <summary>Alias de connexion du compte.</summary>
    public string LoginAlias { get; set; } = "";
    public string Currency { get; set; } = "Ar";
    /// <summary>
    /// Defaults to the UTC time of object creation; deserialization overwrites it when the field is
    /// present.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public List<OperatorConfigDto> Operators { get; set; } = new();
    public List<ServiceConfigDto> Services { get; set; } = new();
    public List<SmsPatternConfigDto> Patterns { get; set; } = new();
    public List<ServiceOperationConfigDto> ServiceOperations { get; set; } = new();
    public List<TariffBracketDto> Tariffs { get; set; } = new();
    /// <summary>Appareils mobiles rattachés au desktop, avec leurs SIM.</summary>
    public List<MirrorDeviceDto> Devices { get; set; } = new();
    /// <summary>
    /// The whole sale history is sent, not a delta; the list grows with the local database.
    /// </summary>
    public List<SaleDto> Sales { get; set; } = new();
    /// <summary>
    /// Empty lists are sent as [] rather than null, because every collection here is initialized.
    /// </summary>
    public List<SmsTransactionDto> SmsTransactions { get; set; } = new();
}

/// <summary>Appareil mobile inclus dans le snapshot.</summary>
public class MirrorDeviceDto
{
    public string MediaDrmId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string KioskName { get; set; } = "";
    /// <summary>
    /// Devices default to "Active" when the status is omitted.
    /// </summary>
    public string Status { get; set; } = "Active";
    public DateTime PairedAt { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public List<SimInfoDto> Sims { get; set; } = new();
}
