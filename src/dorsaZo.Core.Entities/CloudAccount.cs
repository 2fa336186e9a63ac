namespace dorsaZo.Core.Entities;

/// <summary>
/// Local cache of a master phone account on this AgentPOS.
/// Replicates the web <c>Account</c> entity (master log-in + tokens) without
/// its device lifecycle (status / trial dates), which belongs to the web.
/// One row per phone that has signed in on this machine.
/// </summary>
public class CloudAccount
{
    /// <summary>User-chosen log-in alias.</summary>
    public string? LoginAlias { get; set; }

    /// <summary>E.164 phone number — the master credential and LAN identity.</summary>
    public string Phone { get; set; } = "";

    /// <summary>
    /// The PIN is kept only as a hash with its salt. Both default to empty, so a new row holds no
    /// usable PIN until both are filled.
    /// </summary>
    public string PinHash { get; set; } = "";
    public string PinSalt { get; set; } = "";

    /// <summary>
    /// <c>true</c> when the current trial credit has already been remitted on a
    /// paid sale, i.e. exactly one trial payout per credit (single-sale rule).
    /// Reset when a new credit is awarded.
    /// </summary>
    public bool TrialConsumed { get; set; }

    /// <summary>
    /// <c>true</c> only in the device that holds this account's collected
    /// balance. Balance money lives solely on that local ledger; the web
    /// ledger stays empty when this is set.
    /// </summary>
    public bool OwnsDesktopLocal { get; set; }

    /// <summary>
    /// Tokens and their expiry are unset on a new row. Other timestamps in this model default to
    /// DateTime.UtcNow, so writing this one in UTC keeps comparisons consistent.
    /// </summary>
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
}
