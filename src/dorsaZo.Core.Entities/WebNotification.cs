namespace dorsaZo.Core.Entities;

/// <summary>
/// Local mirror of a web <c>UserNotification</c> (same Id = the web assigned it
/// at creation). The AgentPOS stores its own copy for display — kiosk/desktop
/// notices included — and forwards the web-origin ones to cymeVoCloud.
/// </summary>
public class WebNotification
{
    /// <summary>
    /// Taken from the web rather than generated here, so one notification keeps the same Id on both
    /// sides.
    /// </summary>
    public Guid Id { get; set; }
    public string AccountPhone { get; set; } = "";
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>SPA route the in-app bell navigates to on click (null = no link).</summary>
    public string? ActionRoute { get; set; }
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
