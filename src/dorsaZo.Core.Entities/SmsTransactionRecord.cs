namespace dorsaZo.Core.Entities;

/// <summary>
/// A single operator SMS the device detected and parsed — the local mirror of the
/// web <c>Transaction</c> entity. These are the agent's movements: the balance is
/// the running sum of their amounts, and accounting the cash math corrects against.
/// </summary>
public class SmsTransactionRecord
{
    public Guid Id { get; set; }
    public string LocalId { get; set; } = "";

    /// <summary>Which device produced this record — the per-device isolation key.</summary>
    public string DeviceMediaDrmId { get; set; } = "";

    /// <summary>
    /// Scopes the movement to one phone account, so each account's balance sums only its own rows.
    /// </summary>
    public string AccountPhone { get; set; } = "";

    public string Sender { get; set; } = "";
    public string Body { get; set; } = "";
    public decimal Amount { get; set; }     // signed: + into the agent, − out
    public DateTime ReceivedAt { get; set; }
    public string SmsHash { get; set; } = ""; // the device's dedup key

    /// <summary>
    /// Construction time in UTC, not the SMS time, which ReceivedAt carries.
    /// </summary>
    public DateTime SyncedAt { get; set; } = DateTime.UtcNow;

    public PairedDevice Device { get; set; } = default!;
}
