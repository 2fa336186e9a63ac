namespace dorsaZo.Core.Entities;

/// <summary>
/// Device-wide settings (e.g. the POS currency symbol). Single-row entity —
/// there is exactly one configuration per AgentPOS install, so <see cref="Id"/>
/// is always 1.
/// </summary>
public class DesktopConfig
{
    /// <summary>
    /// Defaults to 1 so a freshly created config lands on the single row.
    /// </summary>
    public int Id { get; set; } = 1;

    public string Currency { get; set; } = "Ar";

    public DateTime UpdatedAt { get; set; }
}
