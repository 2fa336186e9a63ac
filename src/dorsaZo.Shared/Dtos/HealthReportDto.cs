namespace dorsaZo.Shared.Dtos;

/// <summary>
/// Santé locale du desktop (port, IP LAN, accès au cloud).
/// </summary>
public class HealthReportDto
{
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Local listening port; zero means it was not filled.
    /// </summary>
    public int Port { get; set; }
    public string LanIp { get; set; } = "";
    public bool CloudConfigured { get; set; }
    public bool CloudReachable { get; set; }
    /// <summary>
    /// Null when the cloud was not reached, so no latency was measured.
    /// </summary>
    public long? CloudLatencyMs { get; set; }
    public string CloudUrl { get; set; } = "";

    /// <summary>
    /// Statut de l'abonnement local du desktop ("active" | "grace" | "locked"). Affichage seulement :
    /// permet au mobile de prévenir la personne AVANT qu'elle se connecte à un desktop en retard.
    /// </summary>
    public string? SubscriptionStatus { get; set; }

    /// <summary>
    /// Dernière synchronisation réussie du desktop avec le cloud.
    /// </summary>
    public DateTime? LastSyncAt { get; set; }
}
