namespace dorsaZo.Core.Entities;

/// <summary>
/// One-time code shown on the AgentPOS to authorize a new device pairing request.
/// Valid until <see cref="ExpiresAt"/> or until consumed.
/// </summary>
public class PairingCode
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public string AccountPhone { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Has no default, so the creator must set it. Left at DateTime's default, the code is already
    /// expired.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    public bool IsUsed { get; set; }
}
