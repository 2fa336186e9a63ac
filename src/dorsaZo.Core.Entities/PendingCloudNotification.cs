namespace dorsaZo.Core.Entities;

/// <summary>
/// One notification awaiting forward to cymeVoCloud (web), with its own retry
/// schedule — failures never touch the notification's sync stamps.
/// </summary>
public class PendingCloudNotification
{
    public Guid Id { get; set; }
    /// <summary>
    /// Points to WebNotification.Id. This row carries the retry state so the notification itself
    /// stays untouched.
    /// </summary>
    public Guid NotificationId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int RetryCount { get; set; }
    public DateTime? NextRetryAt { get; set; }
}
