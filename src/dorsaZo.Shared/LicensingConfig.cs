/*
 * Holds fixed licensing limits for the trial, grace and active states, and reads overridable
 * values from the "Licenses" configuration section. GetInt and GetDouble first try a key scoped by
 * kind, then the unscoped key, then the caller's fallback. GetPrice reads only the scoped key and
 * returns null when it is absent.
 */
using Microsoft.Extensions.Configuration;

namespace dorsaZo.Shared;

// Partagé serveur (LicenseService / trial) et desktop (PaywallPage).
public static class LicensingConfig
{
    // ── TRIAL ──
    public const int TrialSalesLimit = 300;
    public const int DeviceTrialMaxDays = 90;
    public const int AccountTrialMaxDays = 90;
    public const int TrialMaxDevices = 2;

    // ── GRACE ──
    public const int GraceDays = 7;

    // ── ACTIVE (nouveau — rétrocompat lecture via GetInt(..., kind: "Active")) ──
    public const int DesktopMaxDevices = 30;
    public const int MobileCloudMaxDevices = 1;
    public const int QuotaBase = 500;
    /// <summary>
    /// This is a fraction. Applied to QuotaBase 500, it would give an alert level of 400.
    /// </summary>
    public const double QuotaAlertThreshold = 0.8;

    public static int GetInt(IConfiguration config, string key, int fallback, string? kind = null)
    {
        if (kind is not null)
        {
            // Reading as int? makes a missing key come back as null, so the lookup falls through
            // to the unscoped key. A scoped value of 0 still wins. For kind "Active" and key
            // "QuotaBase", the lookup order is Licenses:Active:QuotaBase, then Licenses:QuotaBase,
            // then the fallback.
            var scoped = config.GetValue<int?>($"Licenses:{kind}:{key}");
            if (scoped is not null) return scoped.Value;
        }
        return config.GetValue($"Licenses:{key}", fallback);
    }

    public static double GetDouble(IConfiguration config, string key, double fallback, string? kind = null)
    {
        if (kind is not null)
        {
            var scoped = config.GetValue<double?>($"Licenses:{kind}:{key}");
            if (scoped is not null) return scoped.Value;
        }
        return config.GetValue($"Licenses:{key}", fallback);
    }

    // Prix éditable : null = non défini (l'UI peut masquer plutôt qu'afficher 0 Ar).
    public static decimal? GetPrice(IConfiguration config, string kind, string key)
        => config.GetValue<decimal?>($"Licenses:{kind}:{key}");
}
