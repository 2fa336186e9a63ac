/*
 * Broadcasts this server machine's presence on the LAN over UDP every 5 seconds. Each datagram is
 * the UTF-8 text EFA|deviceId|ip|apiPort, sent to port 5022 at the broadcast address or at the
 * configured PresenceBroadcastAddress. The IP is taken from the highest-ranked physical,
 * non-virtual interface, and a cycle sends nothing if either the IP or the device ID is missing.
 * Send errors are logged and the loop keeps going until the service stops.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using dorsaZo.Desktop.Logging;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Diffuse en boucle la présence du poste serveur sur le LAN via UDP
/// broadcast (identifiant du poste, adresse IP et port de l'API). Le réglage
/// PresenceBroadcastAddress remplace l'adresse de diffusion.
/// </summary>
public class DesktopPresenceService(IConfiguration config) : BackgroundService
{
    /// <summary>
    /// Destination port for every datagram, whether it goes to the broadcast address or to the
    /// configured one.
    /// </summary>
    public const int UdpPort = 5022;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var udp = new UdpClient { EnableBroadcast = true };
        var endpoint = new IPEndPoint(
            IPAddress.TryParse(config["PresenceBroadcastAddress"], out var target) ? target : IPAddress.Broadcast, UdpPort);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var ip = GetPrimaryLanIp();
                var deviceId = LicenseCache.DeviceId; // cache mémoire → pas de I/O à chaque cycle
                // If no LAN address is found or the device ID is not known yet, that cycle sends
                // nothing and the loop simply waits for the next one.
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(deviceId))
                {
                    var message = $"EFA|{deviceId}|{ip}|{App.ApiPort}";
                    var data = Encoding.UTF8.GetBytes(message);
                    await udp.SendAsync(data, data.Length, endpoint);
                }
            }
            catch (Exception ex)
            {
                // A failed send is only logged, and the next attempt happens after the usual
                // interval.
                FileLog.Warn($"Presence broadcast failed: {ex.Message}");
            }
            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Arrêt propre du service
                break;
            }
        }
    }

    // Filtre les interfaces virtuelles connues (hyperviseurs, VPN,
    // conteneurs) qui peuvent porter une adresse 192.168.x.x mais
    // n'atteignent pas le téléphone.
    private static string? GetPrimaryLanIp()
    {
        string[] knownVirtual = ["virtual", "vmware", "virtualbox", "hyper-v",
                                 "docker", "tailscale", "openvpn",
                                 "wireguard", "pve", "vEthernet", "npcap", "nordlynx"];

        // Only interfaces that are up, are not loopback and score above zero are considered, with
        // the highest score winning. Wi-Fi (200) beats Ethernet (100), which beats any other type
        // (10), and ties keep enumeration order.
        var ranked = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => new { Interface = n, Score = GetInterfaceScore(n, knownVirtual) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();

        if (ranked is null) return null;

        // Only the winning interface is checked. If it has no non-loopback IPv4 address the result
        // is null, even if another interface has one.
        var ipv4 = ranked.Interface.GetIPProperties().UnicastAddresses
            .FirstOrDefault(a =>
                a.Address.AddressFamily == AddressFamily.InterNetwork &&
                !IPAddress.IsLoopback(a.Address));

        return ipv4?.Address.ToString();
    }

    private static int GetInterfaceScore(NetworkInterface n, string[] knownVirtual)
    {
        // Both the name and the description are lowercased before the substring check, and a null
        // description is treated as empty.
        var name = n.Name.ToLowerInvariant();
        var desc = (n.Description ?? "").ToLowerInvariant();

        // A score of 0 matches the Score > 0 filter in the caller, so any match here removes the
        // interface entirely.
        if (knownVirtual.Any(k => name.Contains(k) || desc.Contains(k)))
            return 0;

        return n.NetworkInterfaceType switch
        {
            NetworkInterfaceType.Ethernet => 100,
            NetworkInterfaceType.Wireless80211 => 200,
            _ => 10
        };
    }
}
