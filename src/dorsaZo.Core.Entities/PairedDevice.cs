namespace dorsaZo.Core.Entities;

/// <summary>
/// A phone paired with this AgentPOS. Uses the stable <see cref="MediaDrmId"/>
/// instead of Android_ID so factory resets don't break pairing.
/// </summary>
public class PairedDevice
{
    /// <summary>
    /// Primary identity. DeviceSim, SaleRecord and SmsTransactionRecord refer to it through
    /// DeviceMediaDrmId, so changing it orphans their rows.
    /// </summary>
    public string MediaDrmId { get; set; } = "";
    public string AccountPhone { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string DeviceType { get; set; } = "mobile";
    public string AgentName { get; set; } = "";
    public string KioskName { get; set; } = "";
    /// <summary>
    /// New pairings start Active with no further step.
    /// </summary>
    public string Status { get; set; } = "Active";
    public DateTime PairedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSyncAt { get; set; }
    /// <summary>Last reachable moment of the LAN endpoint — every sync request
    /// counts (sale batches, pattern pulls, syncback). Drives the heartbeat
    /// alert without waiting for a reboot's announce.</summary>
    public DateTime? LastSeenAt { get; set; }
    public List<DeviceSim> Sims { get; set; } = new();
}
