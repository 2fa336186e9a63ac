namespace dorsaZo.Core.Entities;

/// <summary>SIM card on a paired phone — a (device, agent line) pair. One device, many SIMs.</summary>
public class DeviceSim
{
    public Guid Id { get; set; }
    /// <summary>
    /// Foreign key to PairedDevice.MediaDrmId, the reset-stable id, so a SIM stays attached across
    /// factory resets.
    /// </summary>
    public string DeviceMediaDrmId { get; set; } = "";

    public int SlotIndex { get; set; }
    public string OperatorName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public string LocalId { get; set; } = "";

    public PairedDevice Device { get; set; } = null!;
}
