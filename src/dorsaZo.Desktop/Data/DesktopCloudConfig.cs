/*
 * Holds one record of account, token, subscription, license, trial, quota and preference values as
 * plain settable properties with no logic, with defaults such as an empty server URL, "Unknown"
 * subscription status, "MobileLocal" license kind and "none" license status.
 */
namespace dorsaZo.Desktop.Data;

/// <summary>
/// Local cloud/account settings persisted in this desktop's embedded database.
/// </summary>
public class DesktopCloudConfig
{
    public int Id { get; set; }
    public string ServerUrl { get; set; } = "";
    public string? AccountPhone { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    public string? DeviceId { get; set; }
    /// <summary>
    /// Non-nullable with a default, unlike the nullable strings around it, so a new instance starts
    /// with a value here.
    /// </summary>
    public string SubscriptionStatus { get; set; } = "Unknown";
    public bool IsTestMode { get; set; }
    public DateTime? LastServerTimeUtc { get; set; }
    public DateTime? LastCheckedAt { get; set; }
    public string LicenseKind { get; set; } = "MobileLocal";
    public DateTime? LastMirroredAtUtc { get; set; }
    public string? Plan { get; set; }
    public DateTime? CurrentPeriodEndsAt { get; set; }
    public DateTime? GraceStartedAt { get; set; }
    /// <summary>
    /// Starts at 0 when never set, so an unset amount reads the same as a zero one.
    /// </summary>
    public decimal NextPaymentAmount { get; set; }
    public DateTime? LastBackupAt { get; set; }
    public DateTime? PaymentPendingAt { get; set; }
    public string? PaymentPendingPlan { get; set; }
    /// <summary>
    /// Defaults to true, unlike the other flags, which start false.
    /// </summary>
    public bool MinimizeToTray { get; set; } = true;
    public string? ServerPinHashEncrypted { get; set; }
    public string? LicenseBlob { get; set; }
    public string LicenseStatus { get; set; } = "none";

    // ── Trial ────────────────────────────────────────────────────────────────
    public DateTime? TrialEndsAt { get; set; }
    public bool IsTrial { get; set; }
    public DateTime? TrialSubscribedAt { get; set; }
    public bool TrialReminderShown { get; set; }

    // ── Auto-start toggle ───────────────────────────────────────────────────
    public bool LaunchOnStartup { get; set; }

    // ── Device quota ────────────────────────────────────────────────────────
    public int QuotaTotal { get; set; }
    /// <summary>
    /// Both quota counts start at 0 and have no bounds in this class.
    /// </summary>
    public int QuotaUsed { get; set; }

    // ── Consolidated pull incremental watermark ─────────────────────────────
    public DateTime? LastConsolidatedPullAt { get; set; }
}
