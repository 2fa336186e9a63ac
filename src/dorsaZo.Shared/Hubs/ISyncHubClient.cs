using System.Threading.Tasks;
using dorsaZo.Shared.Dtos;
namespace dorsaZo.Shared.Hubs;

/// <summary>
/// Calls the server pushes to connected devices; the method names form the wire contract.
/// </summary>
public interface ISyncHubClient
{
    Task ForceSyncRequested(string deviceMediaDrmId);
    Task ExportProcessing(string jobId);
    Task ExportReady(string jobId);
    /// <summary>
    /// Takes the same device identifier as ForceSyncRequested, so clients can match on it.
    /// </summary>
    Task DeviceRevoked(string deviceMediaDrmId);
    /// <summary>Des données du compte ont changé : re-synchroniser.</summary>
    Task AccountDataChanged(string[] scopes);
    /// <summary>Une notification du cloud à afficher.</summary>
    Task NotificationReceived(NotificationDto notification);
    /// <summary>Le paiement en attente du POS vient d'être confirmé.</summary>
    Task PaymentConfirmed();
}
