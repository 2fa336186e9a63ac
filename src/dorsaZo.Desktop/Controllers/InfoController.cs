/*
 * Serves the desktop's local information API: device and network details, update info, a proxy for
 * cloud pricing, a short-lived cached health report, cloud login and a QR code of the local URL.
 * Network details come from GetNetworkInfo, which ranks the active non-virtual interfaces and, on
 * Wi-Fi, asks netsh for the SSID. Most endpoints read the single DesktopCloudConfig row stored
 * under key 1; CloudLogin creates or updates that row and the local CloudAccount, then issues
 * local tokens. Cloud calls use a fresh HttpClient per request, used directly or wrapped in a
 * CloudApiClient.
 */
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Json;
using QRCoder;

namespace dorsaZo.Desktop.Controllers;

[ApiController]
[Route("api/info")]
public class InfoController : ControllerBase
{
    [HttpGet]
    public async Task<ActionResult<object>> GetInfo([FromServices] DesktopDbContext db)
    {
        var netInfo = GetNetworkInfo();
        // The cloud configuration is a single row stored under key 1; it may be absent before the
        // first cloud login.
        var cfg = await db.CloudConfigs.FindAsync(1);
        var account = await db.CloudAccounts.FirstOrDefaultAsync();

        // isOnboarded is true if any local account exists or the config has a phone; cloudLinked
        // needs both a server URL and an access token. The version keeps three components and
        // falls back to "1.0.0" when the assembly has none.
        return Ok(new
        {
            ip = netInfo?.LocalIp,
            port = App.ApiPort,
            name = Environment.MachineName,
            version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0",
            accountPhone = cfg?.AccountPhone ?? account?.Phone,
            deviceId = cfg?.DeviceId,
            networkName = netInfo?.WifiSsid,
            interfaceName = netInfo?.InterfaceName,
            isOnboarded = account != null || !string.IsNullOrEmpty(cfg?.AccountPhone),
            cloudLinked = !string.IsNullOrEmpty(cfg?.ServerUrl) && !string.IsNullOrEmpty(cfg?.AccessToken),
            cloudUrl = cfg?.ServerUrl,
        });
    }

    /// <summary>
    /// Auto-Update côté Desktop.
    /// Retourne la version locale (lue depuis l'assembly) + l'URL du cloud pour que le
    /// navigateur du caissier puisse appeler le cloud directement. L'URL est résolue
    /// depuis le DesktopCloudConfig, sinon via CloudServer.Resolve.
    /// </summary>
    [HttpGet("update")]
    public async Task<ActionResult<object>> GetUpdateInfo(
        [FromServices] DesktopDbContext db,
        [FromServices] IConfiguration config)
    {
        var cfg = await db.CloudConfigs.FindAsync(1);
        // A stored server URL takes priority over the configured one, and the trailing slash is
        // removed so the browser can append paths directly.
        var cloudUrl = !string.IsNullOrWhiteSpace(cfg?.ServerUrl)
            ? cfg.ServerUrl.TrimEnd('/')
            : dorsaZo.Web.UI.Services.CloudServer.Resolve(config).TrimEnd('/');

        var localVersion = dorsaZo.Web.UI.Services.AppVersion.DisplayVersion(System.Reflection.Assembly.GetExecutingAssembly());

        return Ok(new
        {
            version = localVersion,
            cloudUrl
        });
    }

    /// <summary>
    /// Proxy /api/subscription/public-pricing vers le cloud.
    /// </summary>
    [HttpGet("~/api/subscription/public-pricing")]
    public async Task<ActionResult<object>> GetPublicPricing(
        [FromServices] DesktopDbContext db,
        [FromServices] IConfiguration config)
    {
        // Unlike GetUpdateInfo, this proxy ignores the stored server URL and uses only the
        // configuration-resolved one.
        var cloudUrl = dorsaZo.Web.UI.Services.CloudServer.Resolve(config);
        if (string.IsNullOrWhiteSpace(cloudUrl))
            return StatusCode(503, new { message = "Serveur cloud non configuré." });
        // The client is disposed in the finally block, so it is released on both the success and
        // 503 paths.
        var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            http.BaseAddress = new Uri(cloudUrl.TrimEnd('/'));
            var cloudApi = new dorsaZo.Desktop.Services.CloudApiClient(db, http, null, null, null);
            var pricing = await cloudApi.GetPublicPricingAsync();
            if (pricing == null) return StatusCode(503, new { message = "Impossible de récupérer les tarifs depuis le serveur cloud." });
            return Ok(pricing);
        }
        finally { http.Dispose(); }
    }

    /// <summary>
    /// These fields are static because controllers are created per request; the cache is shared by
    /// all requests and guarded by the lock object.
    /// </summary>
    private static readonly object _healthCacheLock = new();
    private static HealthReportDto? _healthCache;
    private static DateTime _healthCacheAt = DateTime.MinValue;

    [HttpGet("health")]
    public async Task<ActionResult<HealthReportDto>> GetHealth([FromServices] DesktopDbContext db)
    {
        // A report younger than 10 seconds is returned as is. The lock covers only the read and
        // the later write, so simultaneous misses can each build a report, and the last one stored
        // wins.
        lock (_healthCacheLock)
        {
            if (_healthCache != null && DateTime.UtcNow - _healthCacheAt < TimeSpan.FromSeconds(10))
                return Ok(_healthCache);
        }

        var netInfo = GetNetworkInfo();
        var cfg = await db.CloudConfigs.FindAsync(1);

        var report = new HealthReportDto
        {
            LanIp = netInfo?.LocalIp ?? "",
            Port = App.ApiPort,
            DeviceId = cfg?.DeviceId ?? "",
            CloudConfigured = cfg != null && !string.IsNullOrEmpty(cfg.ServerUrl),
            CloudUrl = cfg?.ServerUrl ?? "",
            LastSyncAt = DesktopCloudSyncService.LastSuccessfulSyncAtUtc
        };

        // Reachability and latency are measured only when a server URL is stored; CloudReachable
        // means the subscription check returned a non-null status, and the latency covers that
        // whole call.
        if (report.CloudConfigured)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var cloudApi = new CloudApiClient(db, http, null, null, null);
            var status = await cloudApi.CheckSubscriptionAsync();
            sw.Stop();
            report.CloudReachable = status != null;
            report.CloudLatencyMs = sw.ElapsedMilliseconds;
            report.SubscriptionStatus = status?.Status;
        }

        lock (_healthCacheLock)
        {
            _healthCache = report;
            _healthCacheAt = DateTime.UtcNow;
        }
        return Ok(report);
    }

    [HttpPost("cloud-login")]
    public async Task<ActionResult<LoginResponse>> CloudLogin(
        [FromBody] CloudLoginRequest request,
        [FromServices] DesktopDbContext db,
        [FromServices] JwtTokenService jwt,
        [FromServices] IConfiguration config)
    {
        // Login first tries the cloud's from-desktop endpoint and, if that fails, the regular
        // login with the takeover flag. A 409 whose body has LockConflict set is passed back as
        // 409; every other failure ends in 401.
        var serverUrl = dorsaZo.Web.UI.Services.CloudServer.Resolve(config);
        if (string.IsNullOrWhiteSpace(serverUrl) ||
            string.IsNullOrWhiteSpace(request.Phone) || string.IsNullOrWhiteSpace(request.PinHash))
            return BadRequest(new { message = "Champs obligatoires manquants." });

        serverUrl = serverUrl.TrimEnd('/');

        var deviceCfgForId = await db.CloudConfigs.FindAsync(1);
        // With no stored config, the device id sent to the cloud is an empty string.
        var deviceIdForLogin = deviceCfgForId?.DeviceId ?? "";

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        http.BaseAddress = new Uri(serverUrl);

        LoginResponse? cloudResult = null;

        var fromDesktopResp = await http.PostAsJsonAsync("/api/accounts/from-desktop", new FromDesktopRequest
        {
            Phone = request.Phone, PinHash = request.PinHash, LoginAlias = request.LoginAlias,
            DesktopDeviceId = deviceIdForLogin
        });

        if (fromDesktopResp.IsSuccessStatusCode)
        {
            cloudResult = await fromDesktopResp.Content.ReadFromJsonAsync<LoginResponse>();
        }
        else
        {
            var loginResp = await http.PostAsJsonAsync("/api/auth/login", new LoginRequest
            {
                Phone = request.Phone, PinHash = request.PinHash, DesktopDeviceId = deviceIdForLogin,
                Takeover = request.Takeover
            });

            if (loginResp.IsSuccessStatusCode)
                cloudResult = await loginResp.Content.ReadFromJsonAsync<LoginResponse>();
            else if (loginResp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                var conflict = await loginResp.Content.ReadFromJsonAsync<LockConflictInfo>();
                if (conflict?.LockConflict == true)
                    return Conflict(conflict);
            }
        }

        if (cloudResult == null)
            return Unauthorized(new { message = "Échec de la connexion au serveur cloud." });

        // The config row is created under key 1 if missing, then receives the server URL, the
        // cloud tokens and an encrypted copy of the PIN hash.
        var cfg = await db.CloudConfigs.FindAsync(1);
        if (cfg == null) { cfg = new DesktopCloudConfig { Id = 1 }; db.CloudConfigs.Add(cfg); }
        cfg.ServerUrl = serverUrl;
        cfg.AccountPhone = cloudResult.AccountPhone;
        cfg.AccessToken = cloudResult.AccessToken;
        cfg.RefreshToken = cloudResult.RefreshToken;
        cfg.TokenExpiresAt = cloudResult.ExpiresAt;
        cfg.ServerPinHashEncrypted = dorsaZo.Desktop.Services.CloudConnectionService.EncryptPinHash(request.PinHash);

        // The local account is keyed by phone. A new one gets a fresh salt and a hash of the
        // received PIN hash; an existing account keeps its stored PIN and only has its alias and
        // tokens updated.
        var existingAccount = await db.CloudAccounts.FindAsync(cloudResult.AccountPhone);
        if (existingAccount == null)
        {
            var salt = PasswordHasher.GenerateSalt();
            var hash = PasswordHasher.HashPin(request.PinHash, salt);
            existingAccount = new CloudAccount
            {
                Phone = cloudResult.AccountPhone, PinHash = hash, PinSalt = salt
            };
            db.CloudAccounts.Add(existingAccount);
        }
        if (!string.IsNullOrEmpty(cloudResult.AccountAlias))
            existingAccount.LoginAlias = cloudResult.AccountAlias;

        // The local access token is issued by the desktop's own JWT service, separate from the
        // cloud tokens; the local refresh token is given a 7-day expiry.
        var (localToken, expiresAt) = jwt.GenerateAccessToken(cloudResult.AccountPhone);
        var refreshToken = jwt.GenerateRefreshToken();
        existingAccount.RefreshToken = refreshToken;
        existingAccount.TokenExpiresAt = DateTime.UtcNow.AddDays(7);

        // Config and account are saved before the optional restore, so an exception during import
        // leaves the login data already persisted.
        await db.SaveChangesAsync();

        if (request.Restore)
        {
            // A client of its own with no base address: the connection skips the back-off of an
            // earlier attempt and attaches the cloud token saved above.
            var cloudApi = new CloudApiClient(db, new HttpClient { Timeout = TimeSpan.FromSeconds(10) }, null, null, null);
            var snapshot = await cloudApi.GetRestoreSnapshotAsync();
            if (snapshot != null)
            {
                // A null snapshot skips the import without failing the login.
                var importer = new MirrorImportService(db);
                await importer.ImportAsync(snapshot);
            }
        }

        dorsaZo.Desktop.Services.LicenseCache.IsOnboarded = true;
        dorsaZo.Desktop.Services.LicenseCache.RequestSync();

        // The caller receives only the local tokens; the cloud tokens stay in the config row.
        return Ok(new LoginResponse
        {
            AccessToken = localToken,
            RefreshToken = refreshToken,
            ExpiresAt = expiresAt,
            AccountPhone = cloudResult.AccountPhone
        });
    }

    [HttpGet("qr-code")]
    public async Task<ActionResult<object>> GetQrCode([FromServices] DesktopDbContext db)
    {
        var netInfo = GetNetworkInfo();
        // Without a usable interface the URL falls back to 0.0.0.0. The QR code uses
        // error-correction level Q and 20 pixels per module, and the PNG is returned as base64.
        var ip = netInfo?.LocalIp ?? "0.0.0.0";
        var url = $"http://{ip}:{App.ApiPort}";

        using var qrGenerator = new QRCodeGenerator();
        using var qrData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        using var pngCode = new PngByteQRCode(qrData);
        var bytes = pngCode.GetGraphic(20);
        var base64 = Convert.ToBase64String(bytes);

        return Ok(new { url, base64 });
    }

    private static (string LocalIp, string InterfaceName, string? WifiSsid)? GetNetworkInfo()
    {
        // Each entry is matched as a substring of the lower-cased interface name or description.
        string[] knownVirtual = { "virtual", "vmware", "virtualbox", "hyper-v", "docker",
                                  "tailscale", "openvpn", "wireguard", "pve", "vEthernet",
                                  "npcap", "nordlynx" };

        // Active non-loopback interfaces are scored, zero scores are dropped and the highest score
        // wins, so Wi-Fi (200) beats Ethernet (100), which beats any other type (10).
        // OrderByDescending is stable, so ties keep the order in which the system lists the
        // interfaces.
        var best = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .Select(n => new { Interface = n, Score = GetInterfaceScore(n, knownVirtual) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ToList()
            .FirstOrDefault();

        if (best == null) return null;

        // Only the first IPv4 non-loopback address of the winning interface is used; if it has
        // none, the method returns null without trying the next interface.
        var addr = best.Interface.GetIPProperties().UnicastAddresses
            .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                 !System.Net.IPAddress.IsLoopback(a.Address));
        if (addr == null) return null;

        string ip = addr.Address.ToString();
        string interfaceName = best.Interface.Name;

        // Enrichment: detect WiFi SSID (generic — works with any network)
        string? ssid = null;
        if (best.Interface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
        {
            ssid = GetWifiSsid();
        }

        // When no SSID is found, the interface name stands in, so WifiSsid is never null whenever
        // a result is returned.
        return (ip, interfaceName, ssid ?? interfaceName);
    }

    private static int GetInterfaceScore(System.Net.NetworkInformation.NetworkInterface n, string[] knownVirtual)
    {
        // A match in either the name or the description scores 0, which excludes the interface.
        string name = n.Name.ToLowerInvariant();
        string desc = (n.Description ?? "").ToLowerInvariant();
        if (knownVirtual.Any(k => name.Contains(k) || desc.Contains(k)))
            return 0;

        return n.NetworkInterfaceType switch
        {
            System.Net.NetworkInformation.NetworkInterfaceType.Ethernet => 100,
            System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => 200,
            _ => 10
        };
    }

    private static string? GetWifiSsid()
    {
        try
        {
            using var process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = "wlan show interfaces",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            // All output is read before waiting, and the wait is capped at 3 seconds.
            process.WaitForExit(3000);

            // Match "SSID" line but NOT "BSSID"
            foreach (var line in output.Split('\n'))
            {
                // For a line such as "SSID   : MyNet", the text after the first colon is trimmed,
                // giving "MyNet"; "BSSID" lines are skipped, and a line ending at its colon is
                // ignored. The first matching line wins.
                var trimmed = line.Trim();
                if (trimmed.StartsWith("SSID", StringComparison.OrdinalIgnoreCase)
                    && !trimmed.StartsWith("BSSID", StringComparison.OrdinalIgnoreCase))
                {
                    int colonIdx = trimmed.IndexOf(':');
                    if (colonIdx > 0 && colonIdx < trimmed.Length - 1)
                    {
                        return trimmed.Substring(colonIdx + 1).Trim();
                    }
                }
            }
        }
        catch
        {
            // Ignore errors, fall back to interface name
        }
        // Null is returned when no SSID line is found or when running netsh throws.
        return null;
    }
}
