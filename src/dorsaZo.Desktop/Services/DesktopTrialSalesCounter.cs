using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Suivi des ventes sur la durée d'essai (X ventes ou Y jours). Le compteur
/// est issu des ventes locales DÉJÀ PERSISTÉES : il survit aux redémarrages
/// du poste.
/// </summary>
public static class DesktopTrialSalesCounter
{
    /// <summary>
    /// Point d'ancrage de l'essai pour la fenêtre de COMPTAGE.
    /// Priorité : (1) TrialSubscribedAt — horodatage fixé à l'entrée
    /// en essai. (2) Repli compat : TrialEndsAt - 90 j, pour
    /// un essai démarré avant l'introduction de TrialSubscribedAt. Null
    /// uniquement si le poste n'est pas en essai.
    /// </summary>
    public static DateTime? EffectiveStart(DesktopCloudConfig? cfg, int trialDays = 90)
    {
        // TrialSubscribedAt is used even when IsTrial is false.
        if (cfg?.TrialSubscribedAt is { } s) return s;
        return cfg?.IsTrial == true && cfg.TrialEndsAt is { } e
            ? e.AddDays(-trialDays)
            : null;
    }

    /// <summary>
    /// A missing key gives 300.
    /// </summary>
    public static int Limit(Microsoft.Extensions.Configuration.IConfiguration? config)
        => config?.GetValue<int?>("Licenses:TrialSalesLimit") ?? 300;

    /// <summary>
    /// Both ends are inclusive; a null PaymentStatus counts, and only "CANCELLED" is excluded.
    /// </summary>
    public static Task<int> CountAsync(DesktopDbContext db, DateTime start, DateTime now)
        => db.SaleRecords.CountAsync(s =>
            s.CreatedAt >= start && s.CreatedAt <= now &&
            (s.PaymentStatus == null || s.PaymentStatus != "CANCELLED"));

    /// <summary>
    /// With a limit of 300, the 300th sale already exhausts the trial.
    /// </summary>
    public static bool IsExhausted(int used, int limit) => used >= limit;

    /// <summary>
    /// Recalcule le flag d'entitlement : jeton valide, OU essai encore en
    /// fenêtre (temps non écoulé ET ventes non épuisées).
    /// </summary>
    public static async Task<bool> RefreshEntitlementAsync(
        DesktopDbContext db, DesktopCloudConfig? cfg, LicenseVerifier verifier,
        Microsoft.Extensions.Configuration.IConfiguration? config = null)
    {
        var entitled = LicenseGating.IsDesktopEntitled(cfg, verifier);
        // The sales cap can only withdraw entitlement, and only for a trial.
        if (entitled && cfg?.IsTrial == true)
        {
            var start = EffectiveStart(cfg, 90);
            // Without a start date the count is skipped and entitlement stays as verified.
            if (start is { } s)
            {
                try
                {
                    if (IsExhausted(await CountAsync(db, s, DateTime.UtcNow), Limit(config)))
                    {
                        entitled = false;
                    }
                }
                catch { /* lecture ponctuelle : en cas d'erreur, garder le flag actuel */ }
            }
        }
        // Written on every call; DesktopPlatformInfo reads this flag.
        LicenseCache.IsDesktopEntitled = entitled;
        return entitled;
    }
}
