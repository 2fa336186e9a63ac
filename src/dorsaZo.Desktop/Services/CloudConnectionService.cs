using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Reconnects the desktop to its cloud account. The credential is the
/// SAME PIN the user typed at onboarding, kept encrypted in the local DB with
/// DPAPI (bound to the current Windows user) so it persists across restarts.
/// No PIN entry is needed after the first login.
///
/// Resolution order:
/// 1. Reuse the cached access token if it is still valid.
/// 2. Refresh with the cached refresh token.
/// 3. Call accounts/from-desktop with the stored phone + PIN hash.
/// 4. Log in with the stored phone + PIN hash (optionally taking over).
/// 5. Otherwise returns LockConflict, NeedsUser or Offline for the caller
/// to surface the cloud login dialog.
/// </summary>
public static class CloudConnectionService
{
    private static readonly object _backoffLock = new();
    private static DateTime _lastAutoAttemptUtc = DateTime.MinValue;
    private static CloudConnectionResult _lastResult = CloudConnectionResult.Offline;

    /// <summary>Last auto-reconnect result; used by the UI to indicate state without blocking.</summary>
    public static CloudConnectionResult LastResult
    {
        get { lock (_backoffLock) { return _lastResult; } }
    }

    public static string EncryptPinHash(string pinHash)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pinHash), null, DataProtectionScope.CurrentUser));

    public static string? DecryptPinHash(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            // Different user/machine or corrupted; force a new login on next prompt.
            return null;
        }
    }

    /// <summary>
    /// Back-off: don't hammer the server with a reconnect attempt on every call.
    /// Tracks the last attempt time + result in-memory. Unless forced (or no server
    /// address is set yet), the last result is returned for 2 minutes; after that,
    /// a fresh attempt is made.
    /// </summary>
    public static async Task<CloudConnectionResult> EnsureServerConnectionAsync(
        DesktopDbContext db, HttpClient http, IConfiguration config,
        bool force = false, bool takeover = false, CancellationToken ct = default)
    {
        // A null BaseAddress means no attempt has configured the client yet, so the cached result
        // is skipped and a real attempt is made even inside the back-off window.
        if (!force && http.BaseAddress is not null)
        {
            // Honour the back-off: return the last-known result if fresh enough.
            lock (_backoffLock)
            {
                // Example: an attempt at 10:00:00 makes every unforced call until 10:02:00 return
                // its cached result without touching the network.
                if (DateTime.UtcNow - _lastAutoAttemptUtc < TimeSpan.FromMinutes(2))
                    return _lastResult;
            }
        }

        try
        {
            var result = await ConnectCoreAsync(db, http, config, takeover, ct);
            lock (_backoffLock)
            {
                // The timestamp is set after the attempt finishes, so the two-minute window counts
                // from completion, not start.
                _lastAutoAttemptUtc = DateTime.UtcNow;
                _lastResult = result;
            }
            return result;
        }
        catch
        {
            // Any unexpected exception counts as offline; still cache so the UI isn't
            // re-firing a doomed attempt on every navigation.
            lock (_backoffLock)
            {
                _lastAutoAttemptUtc = DateTime.UtcNow;
                _lastResult = CloudConnectionResult.Offline;
            }
            return CloudConnectionResult.Offline;
        }
    }

    private static async Task<CloudConnectionResult> ConnectCoreAsync(
        DesktopDbContext db, HttpClient http, IConfiguration config,
        bool takeover, CancellationToken ct)
    {
        // Load-or-create the singleton row.
        var cfg = await db.CloudConfigs.FindAsync(new object?[] { 1 }, ct);
        // The first run has no row, so one with Id 1 is created and saved so later lookups and
        // PersistAsync update the same row.
        if (cfg is null)
        {
            cfg = new DesktopCloudConfig { Id = 1 };
            db.CloudConfigs.Add(cfg);
            await db.SaveChangesAsync(ct);
        }
        // Trailing slashes are trimmed so the stored URL and the relative "/api/..." paths don't
        // join into a double slash.
        var serverUrl = string.IsNullOrWhiteSpace(cfg.ServerUrl)
            ? dorsaZo.Web.UI.Services.CloudServer.Resolve(config).TrimEnd('/')
            : cfg.ServerUrl.TrimEnd('/');
        // A client that has already sent requests refuses a new BaseAddress, so it is set only when it changes.
        if (http.BaseAddress != new Uri(serverUrl)) http.BaseAddress = new Uri(serverUrl);
        // This is only saved by a later SaveChangesAsync, which here happens in PersistAsync, so a
        // failed login leaves it unsaved in the context.
        cfg.ServerUrl = serverUrl;

        // 1) token still good -> just attach
        if (!string.IsNullOrEmpty(cfg.AccessToken) &&
            cfg.TokenExpiresAt.HasValue &&
            cfg.TokenExpiresAt.Value > DateTime.UtcNow.AddMinutes(1))
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cfg.AccessToken);
            return CloudConnectionResult.Ok;
        }

        // 2) refresh
        if (!string.IsNullOrEmpty(cfg.RefreshToken))
        {
            var refresh = await http.PostAsJsonAsync("/api/auth/refresh",
                new RefreshTokenRequest { RefreshToken = cfg.RefreshToken }, ct);
            // A failed or empty refresh is not final; it falls through to the stored-PIN login.
            if (refresh.IsSuccessStatusCode)
            {
                var result = await refresh.Content.ReadFromJsonAsync<LoginResponse>(ct);
                if (result is not null)
                {
                    await PersistAsync(db, http, cfg, result, serverUrl, ct);
                    return CloudConnectionResult.Ok;
                }
            }
        }

        // 3) stored-PIN login
        var pinHash = DecryptPinHash(cfg.ServerPinHashEncrypted);
        // A missing or undecryptable PIN (other Windows user, corrupted value) cannot sign in
        // silently, so the user must log in.
        if (string.IsNullOrEmpty(pinHash)) return CloudConnectionResult.NeedsUser;

        // The phone saved by the last login wins; otherwise the first local account's phone is
        // used.
        var phone = cfg.AccountPhone ?? (await db.CloudAccounts.FirstOrDefaultAsync(ct))?.Phone;
        if (string.IsNullOrEmpty(phone)) return CloudConnectionResult.NeedsUser;

        // A device without an ID sends an empty string rather than null.
        var deviceId = cfg.DeviceId ?? "";

        // 3a) from-desktop first; then /login.
        var fdRes = await http.PostAsJsonAsync("/api/accounts/from-desktop",
            new FromDesktopRequest { Phone = phone, PinHash = pinHash, DesktopDeviceId = deviceId }, ct);
        if (fdRes.IsSuccessStatusCode)
        {
            var fdResult = await fdRes.Content.ReadFromJsonAsync<LoginResponse>(ct);
            if (fdResult is not null) { await PersistAsync(db, http, cfg, fdResult, serverUrl, ct); return CloudConnectionResult.Ok; }
        }

        var loginRes = await http.PostAsJsonAsync("/api/auth/login",
            new LoginRequest { Phone = phone, PinHash = pinHash, DesktopDeviceId = deviceId, Takeover = takeover }, ct);
        // From-desktop failing for any reason, including a non-success status, still moves on to
        // the plain login.
        if (loginRes.IsSuccessStatusCode)
        {
            var loginResult = await loginRes.Content.ReadFromJsonAsync<LoginResponse>(ct);
            if (loginResult is not null) { await PersistAsync(db, http, cfg, loginResult, serverUrl, ct); return CloudConnectionResult.Ok; }
        }

        // Only the login response's status decides the outcome; the from-desktop status is not
        // inspected.
        if (loginRes.StatusCode == System.Net.HttpStatusCode.Conflict) return CloudConnectionResult.LockConflict;
        if (loginRes.StatusCode == System.Net.HttpStatusCode.Unauthorized) return CloudConnectionResult.NeedsUser;
        // Any other failure, such as a server error, is reported as Offline.
        return CloudConnectionResult.Offline;
    }

    private static async Task PersistAsync(DesktopDbContext db, HttpClient http,
        DesktopCloudConfig cfg, LoginResponse result, string serverUrl, CancellationToken ct)
    {
        cfg.ServerUrl = serverUrl;
        cfg.AccountPhone = result.AccountPhone;
        cfg.AccessToken = result.AccessToken;
        cfg.RefreshToken = result.RefreshToken;
        cfg.TokenExpiresAt = result.ExpiresAt;
        // Tokens are saved before the header is set, so a failed save leaves the client without
        // the new token.
        await db.SaveChangesAsync(ct);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
        // Any successful token exchange marks the app as onboarded.
        LicenseCache.IsOnboarded = true;
    }
}
