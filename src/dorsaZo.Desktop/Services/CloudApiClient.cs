/*
 * Wraps the desktop's calls to a cloud HTTP API for subscription, licence, mirror snapshot,
 * payment and device endpoints, and copies returned subscription and licence data into the local
 * cloud-config row. Every public method except GetPublicPricingAsync and ConnectAsync first calls
 * EnsureTokenAsync, which goes through the shared connection service and gives up with a neutral
 * value (null, false, an empty list or a (null, null) tuple) unless the result is Ok. Failures
 * become return values rather than exceptions, and the licence and payment calls also return a
 * readable message built by ReadServerErrorAsync. Licence responses go through
 * ApplyLicenseResultAsync, which updates the config row and the shared AccountLicenseState, saves,
 * and then refreshes the entitlement cache. A snapshot is staged with StageSnapshotAsync, and
 * CommitMirrorAsync then replaces the account with the staged copy.
 */
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Logging;
using dorsaZo.Shared.Dtos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace dorsaZo.Desktop.Services;

public class CloudApiClient
{
    /// <summary>
    /// Shared context for config and payment rows; CheckSubscriptionAsync and
    /// ApplyLicenseResultAsync commit everything they staged with a single SaveChangesAsync.
    /// </summary>
    private readonly DesktopDbContext _db;
    private readonly HttpClient _http;
    /// <summary>
    /// Optional; passed unchanged to the connection service and to the entitlement refresh.
    /// </summary>
    private readonly IConfiguration? _config;
    /// <summary>
    /// When null, RefreshEntitlementCache returns without doing anything, so licence updates skip
    /// the entitlement refresh.
    /// </summary>
    private readonly LicenseVerifier? _verifier;
    /// <summary>
    /// Holds the last licence DTO received; when none is injected, a private instance is created,
    /// and only this client then sees updates to it.
    /// </summary>
    private readonly AccountLicenseState _licenseState;

    public CloudApiClient(DesktopDbContext db, HttpClient http, IConfiguration? config = null, LicenseVerifier? verifier = null, AccountLicenseState? licenseState = null)
    {
        _db = db;
        _http = http;
        _config = config;
        _verifier = verifier;
        _licenseState = licenseState ?? new AccountLicenseState();
    }

    /// <summary>
    /// Reads the subscription status and mirrors it into the config row, replaces the cached
    /// payment list, and saves once. Any exception, including one from the database save, is caught
    /// and turned into null.
    /// </summary>
    public async Task<SubscriptionStatusDto?> CheckSubscriptionAsync()
    {
        if (!await EnsureTokenAsync()) return null;

        try
        {
            var response = await _http.GetAsync("/api/subscription/status");
            if (!response.IsSuccessStatusCode)
                return null;

            var result = await response.Content.ReadFromJsonAsync<SubscriptionStatusDto>();
            if (result is null) return null;

            // Set before the database writes, so it keeps the new licence even if a later step
            // throws and null is returned.
            _licenseState.Current = result.AccountLicense;

            var config = await GetConfigAsync();
            config.SubscriptionStatus = result.Status;
            config.IsTestMode = result.IsTestMode;
            config.LastServerTimeUtc = result.ServerTimeUtc;
            config.Plan = result.Plan;
            config.CurrentPeriodEndsAt = result.CurrentPeriodEndsAt;
            config.GraceStartedAt = result.GraceStartedAt;
            config.NextPaymentAmount = result.NextPaymentAmount;
            config.LastBackupAt = result.LastBackupAt;
            // Local clock, stored next to the server's own time from LastServerTimeUtc.
            config.LastCheckedAt = DateTime.UtcNow;
            // Quota fields are overwritten only when the response carries usage; otherwise the
            // previously stored totals stay.
            if (result.QuotaUsage is { } quota)
            {
                config.QuotaTotal = quota.Quota;
                config.QuotaUsed = quota.Used;
            }
            // Only stages the deletions and inserts; the save on the next line commits them
            // together with the config changes.
            await CachePaymentsAsync(result.Payments);
            await _db.SaveChangesAsync();

            return result;
        }
        catch
        {
        }
        return null;
    }

    // ---------------- Mirror ----------------

    /// <summary>
    /// Stages a full snapshot on the cloud. Returns false on network failure
    /// or any non-success response (a 409 lock conflict marks the licence as replaced).
    /// </summary>
    public async Task<bool> StageSnapshotAsync(MirrorSnapshotDto snapshot)
    {
        if (!await EnsureTokenAsync()) return false;

        try
        {
            var response = await _http.PostAsJsonAsync("/api/mirror/stage", snapshot);
            if (!response.IsSuccessStatusCode)
            {
                // Called for its side effect: a 409 whose body has lockConflict true flags the
                // licence as replaced; the bool it returns is not used here.
                await IsLockConflictAsync(response);
                return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces the account with the staged snapshot.
    /// </summary>
    public async Task<MirrorCommitResult> CommitMirrorAsync()
    {
        // Succeeded is false for every failure, and only a 429 also sets QuotaExceeded, the quota
        // figures and the trial flag.
        if (!await EnsureTokenAsync()) return new MirrorCommitResult { Succeeded = false };

        try
        {
            var response = await _http.PostAsync("/api/mirror/commit", null);

            // A 429 means the snapshot would exceed the quota, so the body is read for usage
            // figures and a trial flag before returning.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                await IsLockConflictAsync(response);
                // The quota and trial readers each parse the body separately; this works because
                // HttpClient buffers the response content by default, so it can be read more than
                // once.
                var quota = await TryReadQuotaAsync(response);
                var trial = await TryReadTrialFlagAsync(response);
                return new MirrorCommitResult { Succeeded = false, QuotaExceeded = true, Quota = quota, TrialCapExceeded = trial };
            }

            if (!response.IsSuccessStatusCode)
            {
                await IsLockConflictAsync(response);
                return new MirrorCommitResult { Succeeded = false };
            }

            // A success body can also carry usage; when it has no quota/used pair, Quota stays
            // null.
            var commitQuota = await TryReadQuotaAsync(response);
            return new MirrorCommitResult { Succeeded = true, Quota = commitQuota };
        }
        catch
        {
            return new MirrorCommitResult { Succeeded = false };
        }
    }

    /// <summary>
    /// Needs both top-level "quota" and "used" integers; "ratio" and "alertThreshold" are optional.
    /// For example {"quota":100,"used":95,"ratio":0.95} gives Quota 100, Used 95, Ratio 0.95 and
    /// leaves AlertThreshold unset. A missing required property or any parse or type error gives
    /// null.
    /// </summary>
    private static async Task<QuotaUsageDto?> TryReadQuotaAsync(HttpResponseMessage response)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (root.TryGetProperty("quota", out var q) && root.TryGetProperty("used", out var u))
            {
                var quota = new QuotaUsageDto { Quota = q.GetInt32(), Used = u.GetInt32() };
                if (root.TryGetProperty("ratio", out var ratio)) quota.Ratio = ratio.GetDouble();
                if (root.TryGetProperty("alertThreshold", out var th)) quota.AlertThreshold = th.GetDouble();
                return quota;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// True only when "trial" exists and is JSON true; a non-boolean value makes GetBoolean throw,
    /// and the catch turns that into false.
    /// </summary>
    private static async Task<bool> TryReadTrialFlagAsync(HttpResponseMessage response)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return doc.RootElement.TryGetProperty("trial", out var t) && t.GetBoolean();
        }
        catch { return false; }
    }

    /// <summary>
    /// Downloads the data snapshot for a restore.
    /// Returns null on network failure or non-success response.
    /// </summary>
    public async Task<MirrorSnapshotDto?> GetRestoreSnapshotAsync()
    {
        // Any failure, including a body that fails to deserialize, yields null, so callers cannot
        // tell a network error from a server refusal.
        if (!await EnsureTokenAsync()) return null;

        try
        {
            var response = await _http.GetAsync("/api/mirror/restore");
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<MirrorSnapshotDto>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns (null, null) when no connection could be made and (null, message) when the server
    /// refused, so callers can tell the two cases apart. Force is passed through to the connection
    /// attempt.
    /// </summary>
    public async Task<(AccountLicenseDto? License, string? ServerError)> GetLicenseStatusAsync(bool force = false)
    {
        if (!await EnsureTokenAsync(force)) return (null, null);
        try
        {
            var cfg = await GetConfigAsync();
            // A null DeviceId is sent as an empty value, giving "deviceId=".
            string url = "/api/license/status?deviceId=" + Uri.EscapeDataString(cfg.DeviceId ?? "");
            var response = await _http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return (null, await ReadServerErrorAsync(response));
            var result = await response.Content.ReadFromJsonAsync<AccountLicenseDto>();
            if (result is not null) await ApplyLicenseResultAsync(cfg, result);
            return (result, null);
        }
        catch (Exception ex)
        {
            FileLog.Error("GetLicenseStatusAsync failed", ex);
            // The message is in French for display and appends the exception text; the full
            // exception goes to the file log.
            return (null, "Erreur de communication avec le serveur cloud : " + ex.Message);
        }
    }

    /// <summary>
    /// Same shape as GetLicenseStatusAsync but posts the requested kind with the device id. The
    /// config is read outside the try, so a database error there reaches the caller.
    /// </summary>
    public async Task<(AccountLicenseDto? License, string? Error)> StartTrialAsync(string licenseKind)
    {
        if (!await EnsureTokenAsync()) return (null, null);
        var cfg = await GetConfigAsync();
        try
        {
            var response = await _http.PostAsJsonAsync("/api/license/start-trial", new { licenseKind, deviceId = cfg.DeviceId });
            if (!response.IsSuccessStatusCode)
                return (null, await ReadServerErrorAsync(response));
            var result = await response.Content.ReadFromJsonAsync<AccountLicenseDto>();
            if (result is not null) await ApplyLicenseResultAsync(cfg, result);
            return (result, null);
        }
        catch (Exception ex)
        {
            FileLog.Error("StartTrialAsync failed", ex);
            return (null, "Erreur de communication avec le serveur cloud : " + ex.Message);
        }
    }

    /// <summary>
    /// Identical flow to StartTrialAsync against the switch-trial endpoint; a returned licence is
    /// applied the same way.
    /// </summary>
    public async Task<(AccountLicenseDto? License, string? Error)> SwitchTrialAsync(string licenseKind)
    {
        if (!await EnsureTokenAsync()) return (null, null);
        var cfg = await GetConfigAsync();
        try
        {
            var response = await _http.PostAsJsonAsync("/api/license/switch-trial", new { licenseKind, deviceId = cfg.DeviceId });
            if (!response.IsSuccessStatusCode)
                return (null, await ReadServerErrorAsync(response));
            var result = await response.Content.ReadFromJsonAsync<AccountLicenseDto>();
            if (result is not null) await ApplyLicenseResultAsync(cfg, result);
            return (result, null);
        }
        catch (Exception ex)
        {
            FileLog.Error("SwitchTrialAsync failed", ex);
            return (null, "Erreur de communication avec le serveur cloud : " + ex.Message);
        }
    }

    /// <summary>Redeem a voucher code. Returns the updated license, or an error.
    /// For device-bound licenses (surface="desktop"), the DeviceId is sent along.</summary>
    public async Task<(AccountLicenseDto? License, string? Error)> RedeemLicenseAsync(string code, string surface = "desktop")
    {
        if (!await EnsureTokenAsync()) return (null, null);
        var cfg = await GetConfigAsync();
        // A null or empty surface falls back to "desktop". The device id is sent only for the
        // desktop surface: "" becomes "desktop" with the id, and "web" sends deviceId null.
        string safeSurface = string.IsNullOrEmpty(surface) ? "desktop" : surface;
        try
        {
            var response = await _http.PostAsJsonAsync("/api/license/redeem", new { code, surface = safeSurface, deviceId = safeSurface == "desktop" ? cfg.DeviceId : null });

            // Checked before the general failure branch so a rate limit gets a fixed retry message
            // instead of the server's error text.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return (null, "Trop de tentatives. Réessayez dans une heure.");

            if (!response.IsSuccessStatusCode)
                return (null, await ReadServerErrorAsync(response));
            var result = await response.Content.ReadFromJsonAsync<AccountLicenseDto>();
            if (result is not null) await ApplyLicenseResultAsync(cfg, result);
            return (result, null);
        }
        catch (Exception ex)
        {
            FileLog.Error("RedeemLicenseAsync failed", ex);
            return (null, "Erreur de communication avec le serveur cloud : " + ex.Message);
        }
    }

    // ---------------- MVola ----------------

    public async Task<(MvolaInitiateResponse? Response, string? Error)> InitiateMvolaPayAsync(MvolaInitiateRequest request, bool force = false)
    {
        if (!await EnsureTokenAsync(force)) return (null, null);
        var cfg = await GetConfigAsync();
        // Fills DeviceId only when the caller left it empty, and writes it into the caller's
        // request object itself.
        if (string.IsNullOrEmpty(request.DeviceId))
            request.DeviceId = cfg.DeviceId ?? "";
        try
        {
            var response = await _http.PostAsJsonAsync("/api/mvola/pay", request);
            if (!response.IsSuccessStatusCode)
            {
                var e = await ReadServerErrorAsync(response);
                return (null, e);
            }
            var result = await response.Content.ReadFromJsonAsync<MvolaInitiateResponse>();
            // A successful response is not applied to the config; the payment's progress is read
            // separately through GetMvolaStatusAsync.
            return (result, null);
        }
        catch (Exception ex)
        {
            FileLog.Error("InitiateMvolaPayAsync failed", ex);
            return (null, "Erreur de communication avec le serveur cloud : " + ex.Message);
        }
    }

    /// <summary>
    /// Null covers no connection, a non-success status and an exception alike; only the exception
    /// is logged.
    /// </summary>
    public async Task<MvolaStatusDto?> GetMvolaStatusAsync(Guid transactionId, bool force = false)
    {
        if (!await EnsureTokenAsync(force)) return null;
        try
        {
            var response = await _http.GetAsync($"/api/mvola/status/{transactionId}");
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<MvolaStatusDto>();
        }
        catch (Exception ex)
        {
            FileLog.Error("GetMvolaStatusAsync failed", ex);
            return null;
        }
    }

    /// <summary>
    /// The optional device name is sent in the request body; any failure yields null.
    /// </summary>
    public async Task<DeviceLinkQrResponse?> GetDeviceLinkQrAsync(bool force = false, string? deviceName = null)
    {
        if (!await EnsureTokenAsync(force)) return null;
        try
        {
            var response = await _http.PostAsJsonAsync("/api/accounts/device-link-qr", new DeviceLinkQrRequest { DeviceName = deviceName });
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<DeviceLinkQrResponse>();
        }
        catch (Exception ex)
        {
            FileLog.Error("GetDeviceLinkQrAsync failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Every failure path returns a new empty list, so callers never receive null.
    /// </summary>
    public async Task<List<PaymentMethodDto>> GetPaymentMethodsAsync(bool force = false)
    {
        if (!await EnsureTokenAsync(force)) return new List<PaymentMethodDto>();
        try
        {
            var response = await _http.GetAsync("/api/subscription/payment-methods");
            if (!response.IsSuccessStatusCode) return new List<PaymentMethodDto>();
            return await response.Content.ReadFromJsonAsync<List<PaymentMethodDto>>() ?? new List<PaymentMethodDto>();
        }
        catch { return new List<PaymentMethodDto>(); }
    }

    /// <summary>
    /// The only data call that does not ensure a connection first, so it can run before the desktop
    /// is connected.
    /// </summary>
    public async Task<PublicPricingDto?> GetPublicPricingAsync()
    {
        try
        {
            var response = await _http.GetAsync("/api/subscription/public-pricing");
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<PublicPricingDto>();
        }
        catch { return null; }
    }

    /// <summary>
    /// Same empty-list rule as GetPaymentMethodsAsync.
    /// </summary>
    public async Task<List<SubscriptionPlanDto>> GetPlansAsync()
    {
        if (!await EnsureTokenAsync()) return new List<SubscriptionPlanDto>();
        try
        {
            var response = await _http.GetAsync("/api/subscription/plans");
            if (!response.IsSuccessStatusCode) return new List<SubscriptionPlanDto>();
            return await response.Content.ReadFromJsonAsync<List<SubscriptionPlanDto>>() ?? new List<SubscriptionPlanDto>();
        }
        catch { return new List<SubscriptionPlanDto>(); }
    }

    /// <summary>
    /// The result is only whether the server accepted the notification; failures are not logged.
    /// </summary>
    public async Task<bool> PushNotificationAsync(NotificationDto notification)
    {
        if (!await EnsureTokenAsync()) return false;
        try
        {
            var response = await _http.PostAsJsonAsync("/api/notifications/push", notification);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Posts with no body; exceptions are logged and reported as false.
    /// </summary>
    public async Task<bool> DismissTrialReminderAsync()
    {
        if (!await EnsureTokenAsync()) return false;
        try
        {
            var response = await _http.PostAsync("/api/subscription/trial-reminder", null);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            FileLog.Error("DismissTrialReminderAsync failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Unlike the list methods above, this returns null on failure, so an empty list means the
    /// server reported no devices.
    /// </summary>
    public async Task<List<DeviceInfoDto>?> GetDevicesAsync()
    {
        if (!await EnsureTokenAsync()) return null;
        try
        {
            var response = await _http.GetAsync("/api/devices");
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<List<DeviceInfoDto>>();
        }
        catch (Exception ex)
        {
            FileLog.Error("GetDevicesAsync failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Récupère les ventes consolidées depuis le cloud.
    /// </summary>
    public async Task<List<ConsolidatedSaleDto>> GetConsolidatedSalesAsync(DateTime? since, CancellationToken ct = default)
    {
        if (!await EnsureTokenAsync()) return new List<ConsolidatedSaleDto>();
        try
        {
            var url = "/api/sync/consolidated-sales";
            if (since.HasValue)
            {
                // An Unspecified kind is taken as already UTC instead of converted, while Local
                // values are converted. The "O" round-trip format then writes an ISO 8601
                // timestamp ending in Z.
                var utc = since.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(since.Value, DateTimeKind.Utc) : since.Value.ToUniversalTime();
                url += "?since=" + Uri.EscapeDataString(utc.ToString("O"));
            }

            var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode) return new List<ConsolidatedSaleDto>();
            // The cancellation token also covers reading the body; a cancellation is caught below
            // like any other exception and yields an empty list.
            return await response.Content.ReadFromJsonAsync<List<ConsolidatedSaleDto>>(cancellationToken: ct)
                ?? new List<ConsolidatedSaleDto>();
        }
        catch (Exception ex)
        {
            FileLog.Error("GetConsolidatedSalesAsync failed", ex);
            return new List<ConsolidatedSaleDto>();
        }
    }

    /// <summary>
    /// The id is escaped because it becomes a path segment.
    /// </summary>
    public async Task<DeviceDetailDto?> GetDeviceDetailAsync(string mediaDrmId)
    {
        if (!await EnsureTokenAsync()) return null;
        try
        {
            var response = await _http.GetAsync($"/api/devices/{Uri.EscapeDataString(mediaDrmId)}");
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<DeviceDetailDto>();
        }
        catch (Exception ex)
        {
            FileLog.Error("GetDeviceDetailAsync failed", ex);
            return null;
        }
    }

    /// <summary>
    /// True only for a success status; no local state is changed.
    /// </summary>
    public async Task<bool> RevokeDeviceAsync(string mediaDrmId)
    {
        if (!await EnsureTokenAsync()) return false;
        try
        {
            var response = await _http.PostAsync($"/api/devices/{Uri.EscapeDataString(mediaDrmId)}/revoke", null);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            FileLog.Error("RevokeDeviceAsync failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Établit la connexion serveur du desktop.
    /// Délègue au service partagé <see cref="CloudConnectionService"/>.
    /// </summary>
    public async Task<CloudConnectionResult> ConnectAsync(bool force = false, bool takeover = false)
        => await CloudConnectionService.EnsureServerConnectionAsync(_db, _http, _config, force, takeover);

    /// <summary>
    /// Garantit que la connexion est établie avant chaque opération.
    /// En cas d'échec, renvoie false.
    /// </summary>
    private async Task<bool> EnsureTokenAsync(bool force = false)
        => await ConnectAsync(force) == CloudConnectionResult.Ok;

    /// <summary>
    /// Looks up the row with key 1. When it is absent, a default row is added and saved at once, so
    /// callers always get a tracked entity whose edits a later SaveChangesAsync persists.
    /// </summary>
    private async Task<DesktopCloudConfig> GetConfigAsync()
    {
        var config = await _db.CloudConfigs.FindAsync(1);
        if (config is null)
        {
            config = new DesktopCloudConfig();
            _db.CloudConfigs.Add(config);
            await _db.SaveChangesAsync();
        }
        return config;
    }

    /// <summary>
    /// Deletes every cached payment row and then adds the new ones, with nothing saved here. A null
    /// list leaves the cache empty once the caller saves.
    /// </summary>
    private async Task CachePaymentsAsync(List<PaymentTransactionDto>? payments)
    {
        var existing = await _db.PaymentTransactions.ToListAsync();
        _db.PaymentTransactions.RemoveRange(existing);

        if (payments is null) return;
        _db.PaymentTransactions.AddRange(payments.Select(p => new DesktopPaymentTransaction
        {
            Id = p.Id,
            Amount = p.Amount,
            Currency = p.Currency,
            MobileMoneyOperator = p.MobileMoneyOperator,
            ConfirmedAt = p.ConfirmedAt,
            PeriodStart = p.PeriodStart,
            PeriodEnd = p.PeriodEnd
        }));
    }

    /// <summary>
    /// Uses the server's "error" string when the body is JSON with that property. Otherwise it logs
    /// the status and at most 400 characters of the body and returns a generic French message with
    /// the status code; the outer catch covers a body that cannot be read.
    /// </summary>
    private static async Task<string> ReadServerErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var raw = await response.Content.ReadAsStringAsync();
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("error", out var err))
                    return err.GetString()!;
            }
            catch { }
            FileLog.Warn($"Cloud HTTP {(int)response.StatusCode}: {Truncate(raw)}");
            return $"Erreur serveur cloud (HTTP {(int)response.StatusCode}).";
        }
        catch { return $"Erreur serveur cloud (HTTP {(int)response.StatusCode}).";
        }
    }

    /// <summary>
    /// For example, a 500-character body becomes its first 400 characters plus "..."; a body of 400
    /// or fewer characters is kept whole.
    /// </summary>
    private static string Truncate(string s, int max = 400)
        => s.Length <= max ? s : s[..max] + "...";

    /// <summary>
    /// True only for a 409 whose body deserializes with LockConflict true, which also sets the
    /// static LicenseCache.IsReplaced flag. Other statuses return false without reading the body.
    /// </summary>
    private async Task<bool> IsLockConflictAsync(HttpResponseMessage response)
    {
        if (response.StatusCode != HttpStatusCode.Conflict) return false;
        try
        {
            var body = await response.Content.ReadFromJsonAsync<LockConflictInfo>();
            if (body?.LockConflict == true)
            {
                LicenseCache.IsReplaced = true;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Delegates to the trial sales counter with the same context, the config row, the verifier and
    /// the configuration.
    /// </summary>
    private async Task RefreshEntitlementCache(DesktopCloudConfig cfg)
    {
        if (_verifier is null) return;
        await DesktopTrialSalesCounter.RefreshEntitlementAsync(_db, cfg, _verifier, _config);
    }

    /// <summary>
    /// Copies the licence into the config row, updates the shared state, saves, and only then
    /// refreshes the entitlement cache. For the trial start date, the server's SubscribedAt wins,
    /// then any stored value, and only then the value derived from TrialEndsAt.
    /// </summary>
    private async Task ApplyLicenseResultAsync(DesktopCloudConfig cfg, AccountLicenseDto result)
    {
        cfg.LicenseBlob = result.LicenseBlob;
        cfg.LicenseKind = result.LicenseKind;
        cfg.LicenseStatus = result.Status;
        cfg.IsTrial = result.IsTrial;
        cfg.TrialEndsAt = result.TrialEndsAt;
        // When SubscribedAt is null, derive the trial start date from TrialEndsAt (T-90d).
        cfg.TrialSubscribedAt = result.SubscribedAt ?? cfg.TrialSubscribedAt
            ?? (result.IsTrial && result.TrialEndsAt.HasValue ? result.TrialEndsAt.Value.AddDays(-90) : null);
        // These period and payment fields are overwritten even when the server sends null, unlike
        // TrialSubscribedAt above.
        cfg.GraceStartedAt = result.GraceStartedAt;
        cfg.CurrentPeriodEndsAt = result.CurrentPeriodEndsAt;
        cfg.NextPaymentAmount = result.NextPaymentAmount;
        cfg.LastServerTimeUtc = result.ServerTimeUtc;
        cfg.LastCheckedAt = DateTime.UtcNow;
        // An active, trial or grace status resolves any pending payment.
        if (result.Status is "active" or "trial" or "grace")
            cfg.PaymentPendingAt = null;
        // Shared with CheckSubscriptionAsync, which sets the same state from its own response.
        _licenseState.Current = result;
        await _db.SaveChangesAsync();
        await RefreshEntitlementCache(cfg);
    }
}
