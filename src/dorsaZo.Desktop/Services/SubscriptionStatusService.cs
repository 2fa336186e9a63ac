using System.Net.NetworkInformation;
using System.Text.Json;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Reads the cached subscription state offline-first, assembles the payment history, the
/// last backup time and the device count used by the device-pairing limit.
/// </summary>
public class SubscriptionStatusService
{
    private readonly DesktopDbContext _db;
    private readonly LicenseVerifier _verifier;
    private readonly AccountLicenseState _licenseState;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public SubscriptionStatusService(
        DesktopDbContext db,
        LicenseVerifier verifier,
        AccountLicenseState licenseState,
        Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _db = db;
        _verifier = verifier;
        _licenseState = licenseState;
        _config = config;
    }

    /// <summary>
    /// Assembles the whole status view from the single cached cloud config row (key 1); every part
    /// tolerates that row being absent, in which case status is "none" and the limits and dates
    /// come out as zero or null.
    /// </summary>
    public async Task<SubscriptionStatusDto> BuildAsync()
    {
        DesktopCloudConfig? cfg = await _db.CloudConfigs.FindAsync(1);

        // Any value outside the four known states, including null when no config row exists, maps
        // to "none", so the UI only ever sees one of five strings.
        string status = cfg?.SubscriptionStatus switch
        {
            "active" => "active",
            "grace" => "grace",
            "suspended" => "suspended",
            "trial" => "trial",
            _ => "none"
        };
        // Repli compte↔plugin : si le statut d'abonnement est « none » mais le
        // compte porte un état de couverture DesktopCloud, c'est cet état qui
        // fait foi (sinon un essai actif s'afficherait « aucun abonnement »).
        if (status == "none" && dorsaZo.Shared.Dtos.LicenseProducts.BaseKind(cfg?.LicenseKind ?? "") == "DesktopCloud"
            && cfg?.LicenseStatus is "trial" or "active" or "grace")
            status = cfg.LicenseStatus;

        // Keep the pairing cache fresh in the background while the view is open.
        if (cfg is not null) LicenseCache.RequestSync();

        // Last backup is the latest of the three sync timestamps; a null one is skipped, so if all
        // three are null the result is null.
        DateTime? lastBackup = cfg is null ? null
            : MaxDateTime(MaxDateTime(cfg.LastBackupAt, cfg.LastMirroredAtUtc), cfg.LastConsolidatedPullAt);

        List<PaymentTransactionDto> payments = await _db.PaymentTransactions
            .OrderByDescending(p => p.ConfirmedAt)
            .Select(p => new PaymentTransactionDto
            {
                Id = p.Id,
                Amount = p.Amount,
                Currency = p.Currency,
                MobileMoneyOperator = p.MobileMoneyOperator,
                ConfirmedAt = p.ConfirmedAt,
                PeriodStart = p.PeriodStart,
                PeriodEnd = p.PeriodEnd
            })
            .ToListAsync();

        // Limite d'appareils + EXPIRATION : MaxDevices=0 quand l'abonnement est
        // éteint (verdict unique LicenseGating.IsDesktopEntitled).
        bool licensed = LicenseGating.IsDesktopEntitled(cfg, _verifier);
        string baseKind = cfg is not null ? dorsaZo.Shared.Dtos.LicenseProducts.BaseKind(cfg.LicenseKind ?? "") : "";
        // An entitlement that is not active forces the limit to 0 whatever the tier; otherwise the
        // tier's configured value applies, falling back to 30.
        int tierDefault = !licensed ? 0
            : baseKind == "DesktopLocal"
                ? LicensingConfig.GetInt(_config, "MaxDevices", 30, "DesktopLocal")
                : LicensingConfig.GetInt(_config, "MaxDevices", 30, "DesktopCloud");
        // Trial-specific device cap: only the limit shown in the app is lowered,
        // like the trial sales cap.
        int maxDevices = cfg is not null && cfg.IsTrial
            ? Math.Min(tierDefault, _config.GetValue<int>("Licenses:TrialMaxDevices", 2))
            : tierDefault;

        // Stays null when there is no config or no positive quota, so the division below never
        // divides by zero.
        QuotaUsageDto? quotaUsage = null;
        if (cfg is not null && cfg.QuotaTotal > 0)
        {
            // Used is capped at the total so the ratio stays in 0..1; e.g. 120 used of 100 gives a
            // ratio of 1.0, not 1.2.
            int used = System.Math.Min(cfg.QuotaUsed, cfg.QuotaTotal);
            quotaUsage = new QuotaUsageDto
            {
                Quota = cfg.QuotaTotal,
                Used = used,
                Ratio = System.Convert.ToDouble(used) / cfg.QuotaTotal,
                AlertThreshold = _config.GetValue<double>("Licenses:DesktopCloud:Quota:AlertThreshold", 0.80),
            };
        }

        // Only desktop license kinds are verified here; any other kind leaves the status null so
        // the account fallback below can fill it in.
        LicenseStatusDto? desktopLicenseStatus = cfg is not null
            && dorsaZo.Shared.Dtos.LicenseProducts.BaseKind(cfg.LicenseKind ?? "") is "DesktopLocal" or "DesktopCloud"
            ? BuildLicenseStatus(cfg.LicenseBlob, cfg.LicenseKind, cfg.DeviceId, cfg.LastServerTimeUtc)
            : null;
        // Plugin snapshot first; the account's own license_state is the fallback
        // so an activated paid license (or an account-wide trial) drives the
        // banner / limit gating even when the per-store DesktopCloudConfig
        // payload carried no desktop license (absent or not yet applied).
        desktopLicenseStatus ??= FromAccountLicense(_licenseState.Current);

        // Trial local sales counter: the start pivot in priority order — the
        // local TrialSubscribedAt -> the account's SubscribedAt -> the counter's
        // effective start.
        DateTime? trialStart = cfg?.TrialSubscribedAt
            ?? _licenseState.Current?.SubscribedAt
            ?? DesktopTrialSalesCounter.EffectiveStart(cfg, 90);
        // Trial sales figures are filled in only for a trial status with a known start; both
        // fallbacks in the start chain may return null, and the block is then skipped.
        if (desktopLicenseStatus is not null && desktopLicenseStatus.IsTrial && trialStart is { } start)
        {
            var utcStart = start;
            try
            {
                desktopLicenseStatus.TrialSalesUsed = await DesktopTrialSalesCounter.CountAsync(_db, utcStart, DateTime.UtcNow);
            }
            catch
            {
                // Counter failures never break the trial-status view.
            }
            // The limit and start are still set even when counting fails, leaving TrialSalesUsed
            // at its default.
            desktopLicenseStatus.TrialSalesLimit = DesktopTrialSalesCounter.Limit(_config);
            desktopLicenseStatus.TrialSubscribedAt = utcStart;
        }
        // The reminder counts as shown if either the local config or the account says so, which
        // keeps it from showing again after one side has already shown it.
        if (desktopLicenseStatus is not null)
            desktopLicenseStatus.TrialReminderShown = cfg?.TrialReminderShown == true
                || _licenseState.Current?.TrialReminderShown == true;

        // Identifiant de connexion du compte, pour l'affichage dans l'entête
        // (repli vide si inconnu / non connecté).
        string accountAlias = "";
        // Alias lookup is keyed by the account phone; any failure leaves the alias empty rather
        // than failing the whole view.
        try
        {
            if (!string.IsNullOrEmpty(cfg?.AccountPhone))
            {
                var account = await _db.CloudAccounts.FindAsync(cfg.AccountPhone);
                accountAlias = account?.LoginAlias ?? "";
            }
        }
        catch
        {
            // Best-effort: l'entête reste sans identifiant.
        }

        List<string> pairedDeviceIds = await _db.PairedDevices
            .Where(d => d.Status == "Active")
            .Select(d => d.MediaDrmId)
            .ToListAsync();
        // Union removes duplicates, so a device present both locally and in the cloud cache is
        // counted once; the match is by exact, case-sensitive id.
        int deviceCount = pairedDeviceIds.Union(
            CloudDeviceCache.Devices.Where(d => d.Status == "Active").Select(d => d.MediaDrmId)).Count();

        return new SubscriptionStatusDto
        {
            Status = status,
            Plan = cfg?.Plan,
            IsTestMode = cfg?.IsTestMode ?? false,
            MaxDevices = maxDevices,
            DesktopLicenseStatus = desktopLicenseStatus,
            AccountLicense = _licenseState.Current,
            ActiveDeviceCount = deviceCount,
            CurrentPeriodEndsAt = cfg?.CurrentPeriodEndsAt,
            GraceStartedAt = cfg?.GraceStartedAt,
            LastBackupAt = lastBackup,
            NextPaymentAmount = cfg?.NextPaymentAmount ?? 0m,
            PaymentPendingAt = cfg?.PaymentPendingAt,
            Payments = payments,
            QuotaUsage = quotaUsage,
            AccountAlias = accountAlias
        };
    }

    /// <summary>
    /// Verifies the locally cached signed license and renders its dates/state
    /// for the UI. Null when no license is cached (or it is not parseable).
    /// </summary>
    private LicenseStatusDto? BuildLicenseStatus(
        string? blobJson, string? product, string? deviceId, DateTime? lastServerTimeUtc)
    {
        // A missing blob, invalid JSON, or a license the verifier yields no payload for all give
        // null, which lets the caller fall back to the account license.
        LicenseEvaluation? evaluation = _verifier.EvaluateBlob(
            blobJson, product, deviceId ?? "", lastServerTimeUtc);

        LicensePayload? payload = evaluation?.Payload;
        if (evaluation is null || payload is null) return null;

        // Métadonnées de l'essai (null si absentes du blob).
        CloudLicensePayload? cpl = payload as CloudLicensePayload;
        return new LicenseStatusDto
        {
            State = evaluation.State.ToString().ToLowerInvariant(),
            IssuedAt = payload.IssuedAt,
            ExpiresAt = payload.ExpiresAt,
            DaysRemaining = evaluation.DaysRemaining,
            GraceDaysRemaining = evaluation.GraceDaysRemaining,
            CheckInIntervalDays = payload.CheckInIntervalDays,
            GracePeriodDays = payload.GracePeriodDays,
            LicenseKind = cpl?.LicenseKind,
            LicenseStatus = cpl?.LicenseStatus,
            IsTrial = cpl?.IsTrial ?? false,
            TrialEndsAt = cpl?.TrialEndsAt,
        };
    }

    /// <summary>Projette le snapshot de licence compte sur la bannière Desktop,
    /// quand aucun plugin n'a fourni d'état caché. Null si aucune couverture
    /// Desktop n'est portée.</summary>
    private static LicenseStatusDto? FromAccountLicense(AccountLicenseDto? acc)
    {
        // Accepts only desktop kinds in a covering state; anything else returns null and no banner
        // is shown.
        if (acc is null
            || dorsaZo.Shared.Dtos.LicenseProducts.BaseKind(acc.LicenseKind) is not ("DesktopLocal" or "DesktopCloud")
            || acc.Status is not ("trial" or "active" or "grace"))
            return null;

        return new LicenseStatusDto
        {
            State = acc.Status,
            LicenseKind = acc.LicenseKind,
            LicenseStatus = acc.Status,
            IsTrial = acc.IsTrial,
            TrialEndsAt = acc.TrialEndsAt ?? acc.CurrentPeriodEndsAt,
            ExpiresAt = acc.CurrentPeriodEndsAt,
        };
    }

    /// <summary>
    /// A null value loses to any date; if both are null the result is null.
    /// </summary>
    private static DateTime? MaxDateTime(DateTime? a, DateTime? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        return a > b ? a : b;
    }
}
