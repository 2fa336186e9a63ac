/*
 * Builds the licence card model from an aggregated status by trying sources in priority order: a
 * DesktopLocal or DesktopCloud desktop licence, then a MobileCloud account licence, then any
 * account in trial, active or grace status; if none of these applies, the default unverified model
 * is returned. Each branch copies the default with with-expressions and overrides only the fields
 * it needs. DaysUntil turns dates into whole days, and the remaining days become a fraction of a
 * fixed window, which Pct maps to the bar width and Low to the warning flag.
 */
using dorsaZo.Shared.Dtos;

namespace dorsaZo.Web.UI.Services;

/// Construit le modèle d'affichage de la carte licence à partir de l'état de licence.
public static class LicenseCardModelBuilder
{
    /// <param name="status">État agrégé de la licence (null = non vérifié).</param>
    /// <param name="pricing">Tarifs courants ; prix de départ si omis.</param>
    public static LicenseCardModel Build(SubscriptionStatusDto? status, LicenseCardPricing? pricing = null)
    {
        // Prix de départ : l'appelant passe le tarif courant.
        pricing ??= new LicenseCardPricing(150000m, 5000m, 50000m, 1000m, 10000m);

        // The default record values give the unverified card, which is returned unchanged when no
        // branch matches, including when status is null.
        var model = new LicenseCardModel();
        var desktop = status?.DesktopLicenseStatus;
        var account = status?.AccountLicense;

        // Desktop (licence de bureau)
        string desktopBase = desktop?.LicenseKind is { } lk ? LicenseProducts.BaseKind(lk) : "";
        // A recognised desktop kind wins even when an account licence also exists; any other
        // desktop kind falls through to the account checks.
        if (desktop is not null && (desktopBase is "DesktopLocal" or "DesktopCloud"))
        {
            return BuildDesktop(model, desktop, desktopBase, pricing);
        }

        // Cloud mobile
        if (account is not null &&
            LicenseProducts.BaseKind(account.LicenseKind ?? "") == "MobileCloud")
        {
            return BuildMobileCloud(model, account, pricing);
        }

        // Abonnement cloud via compte (hors mobile, déjà géré ci-dessus)
        if (account is not null && account.Status is "trial" or "active" or "grace")
        {
            bool yearly = LicenseProducts.IsYearly(account.LicenseKind ?? "");
            // The period end is preferred over the trial end; with neither date, left is 0 and the
            // bar shows its 2% minimum. Example: 5 days left gives 5/30 ≈ 0.167, so BarPct is 17
            // and LowRemaining is true.
            int left = DaysUntil(account.CurrentPeriodEndsAt ?? account.TrialEndsAt);
            return model with
            {
                OfferClass = "cloud",
                PlanName = LicenseProducts.DisplayName(account.LicenseKind ?? ""),
                PlanSubtitle = account.Status == "trial" ? "Essai gratuit" : Formula(account.LicenseKind ?? "", pricing, yearly),
                BadgeText = account.Status switch { "trial" => "Essai", "grace" => "Grâce", _ => "Actif" },
                BadgeClass = account.Status == "active" ? "" : "warn",
                MainText = $"{left} jour{(left > 1 ? "s" : "")} restant{(left > 1 ? "s" : "")}",
                RightText = yearly ? "ANNUEL" : "MENSUEL",
                ShowBar = true,
                BarPct = Pct(left / 30.0),
                LowRemaining = Low(left / 30.0)
            };
        }

        return model; // Pas de licence → "Non vérifié"
    }

    /// <summary>
    /// Checks run in a fixed order: expired first, then trial, lifetime (Lite), grace and finally
    /// the active subscription, so an expired state masks every other flag.
    /// </summary>
    private static LicenseCardModel BuildDesktop(LicenseCardModel model, LicenseStatusDto desktop, string? baseKind, LicenseCardPricing pricing)
    {
        bool gold = baseKind == "DesktopCloud";
        bool yearly = LicenseProducts.IsYearly(desktop.LicenseKind ?? "");
        model = model with
        {
            PlanName = LicenseProducts.DisplayName(desktop.LicenseKind ?? ""),
            OfferClass = gold ? "cloud" : "local",
            GoldName = gold,
            CloudIcon = gold
        };

        // LicenseStatus is preferred over State and lowercased; the raw State is also tested on
        // the next line, so either field can mark the licence as expired.
        string state = (desktop.LicenseStatus ?? desktop.State ?? "").ToLowerInvariant();

        if (state is "expired" or "blocked" or "invalid" || desktop.State is "blocked" or "expired" or "invalid")
        {
            return model with
            {
                OfferClass = "expired", GoldName = false,
                BadgeText = "Expiré", BadgeClass = "danger",
                PlanSubtitle = gold ? Formula(desktop.LicenseKind ?? "", pricing, yearly) : $"Licence à vie · {pricing.LitePrice:N0} Ar",
                MainText = "Renouveler pour continuer", RightText = "ÉCHU", ShowBar = true, BarPct = 2
            };
        }

        // Essai ventes
        if (desktop.IsTrial || state == "trial")
        {
            // Sales counting takes precedence over the trial end date when both counters are set,
            // and lim > 0 keeps the division defined. Example: lim 50 and used 42 give left 8 and
            // fraction 0.16, so BarPct is 16 and LowRemaining is true; used above lim clamps left
            // to 0.
            if (desktop.TrialSalesUsed is { } used && desktop.TrialSalesLimit is { } lim && lim > 0)
            {
                int left = Math.Max(0, lim - used);
                double fraction = (double)left / lim;
                return model with
                {
                    BadgeText = "Essai", BadgeClass = "warn",
                    PlanSubtitle = $"Essai gratuit · {lim} ventes",
                    MainText = $"{left} vente{(left > 1 ? "s" : "")} restante{(left > 1 ? "s" : "")}",
                    RightText = $"{used} / {lim}", ShowBar = true, BarPct = Pct(fraction), LowRemaining = Low(fraction)
                };
            }
            // Without sales counters, the trial is measured against a 90-day window: 18 days left
            // gives 0.2, so BarPct is 20 and LowRemaining is true.
            int ld = DaysUntil(desktop.TrialEndsAt);
            double frac = ld / 90.0;
            return model with
            {
                BadgeText = "Essai", BadgeClass = "warn", PlanSubtitle = "Essai gratuit",
                MainText = $"{ld} jour{(ld > 1 ? "s" : "")} restant{(ld > 1 ? "s" : "")}", ShowBar = true, BarPct = Pct(frac), LowRemaining = Low(frac)
            };
        }

        // A non-cloud licence that is neither expired nor in trial is a lifetime licence; ShowBar
        // stays false, so no bar is drawn.
        if (!gold) // Lite
        {
            return model with
            {
                BadgeText = "Actif", PlanSubtitle = $"Licence à vie · {pricing.LitePrice:N0} Ar",
                MainText = "Licence à vie", RightText = "À VIE"
            };
        }

        if (state == "grace" || desktop.State == "warning")
        {
            // Grace is shown against a 7-day window: 3 days gives 3/7 ≈ 0.43, so BarPct is 43.
            int grace = desktop.GraceDaysRemaining;
            return model with
            {
                BadgeText = "Grâce", BadgeClass = "warn",
                PlanSubtitle = Formula(desktop.LicenseKind ?? "", pricing, yearly),
                MainText = $"{grace} jour{(grace > 1 ? "s" : "")} restant{(grace > 1 ? "s" : "")}",
                RightText = "GRÂCE", ShowBar = true, BarPct = Pct(grace / 7.0), LowRemaining = Low(grace / 7.0)
            };
        }

        // DaysRemaining is used when positive; otherwise the days come from ExpiresAt, and the
        // cycle length sets the window. Example: a yearly plan with 73 days gives 73/365 = 0.2, so
        // BarPct is 20 and LowRemaining is true.
        int days = desktop.DaysRemaining > 0 ? desktop.DaysRemaining : DaysUntil(desktop.ExpiresAt);
        double cycleDays = yearly ? 365.0 : 30.0;
        return model with
        {
            BadgeText = "Actif",
            PlanSubtitle = Formula(desktop.LicenseKind ?? "", pricing, yearly),
            MainText = $"{days} jour{(days > 1 ? "s" : "")} restant{(days > 1 ? "s" : "")}",
            RightText = yearly ? "ANNUEL" : "MENSUEL", ShowBar = true, BarPct = Pct(days / cycleDays),
            LowRemaining = Low(days / cycleDays)
        };
    }

    /// <summary>
    /// The outcome depends only on the account Status: trial, grace and active each have their own
    /// card, and any other value falls through to the expired card.
    /// </summary>
    private static LicenseCardModel BuildMobileCloud(LicenseCardModel model, AccountLicenseDto acc, LicenseCardPricing pricing)
    {
        bool yearly = LicenseProducts.IsYearly(acc.LicenseKind ?? "");
        model = model with
        {
            PlanName = LicenseProducts.DisplayName(acc.LicenseKind ?? ""),
            OfferClass = "cloud", GoldName = true, CloudIcon = true
        };

        if (acc.Status == "trial")
        {
            int left = DaysUntil(acc.TrialEndsAt);
            double fraction = left / 90.0;
            return model with
            {
                BadgeText = "Essai", BadgeClass = "warn", PlanSubtitle = "Essai gratuit",
                MainText = $"{left} jour{(left > 1 ? "s" : "")} restant{(left > 1 ? "s" : "")}",
                ShowBar = true, BarPct = Pct(fraction), LowRemaining = Low(fraction)
            };
        }
        if (acc.Status == "grace")
        {
            return model with
            {
                BadgeText = "Grâce", BadgeClass = "warn", PlanSubtitle = Formula(acc.LicenseKind ?? "", pricing, yearly),
                MainText = "Paiement en attente", RightText = "GRÂCE", ShowBar = true, BarPct = Pct(0.15)
            };
        }
        if (acc.Status == "active")
        {
            int days = DaysUntil(acc.CurrentPeriodEndsAt);
            double cycle = yearly ? 365.0 : 30.0;
            return model with
            {
                BadgeText = "Actif",
                PlanSubtitle = Formula(acc.LicenseKind ?? "", pricing, yearly),
                MainText = $"{days} jour{(days > 1 ? "s" : "")} restant{(days > 1 ? "s" : "")}",
                RightText = yearly ? "ANNUEL" : "MENSUEL", ShowBar = true, BarPct = Pct(days / cycle),
                LowRemaining = Low(days / cycle)
            };
        }

        // expired / inconnu
        return model with
        {
            OfferClass = "expired", GoldName = false,
            BadgeText = "Expiré", BadgeClass = "danger", PlanSubtitle = Formula(acc.LicenseKind ?? "", pricing, yearly),
            MainText = "Renouveler pour continuer", RightText = "ÉCHU", ShowBar = true, BarPct = 2
        };
    }

    /// Formule d'abonnement en Ariary, à partir du tarif courant.
    private static string Formula(string kind, LicenseCardPricing pricing, bool yearly) =>
        LicenseProducts.BaseKind(kind) == "MobileCloud"
            ? (yearly ? $"Abonnement annuel · {pricing.MobileYearly:N0} Ar" : $"Abonnement mensuel · {pricing.MobileMonthly:N0} Ar")
            : (yearly ? $"Abonnement annuel · {pricing.CloudYearly:N0} Ar" : $"Abonnement mensuel · {pricing.CloudMonthly:N0} Ar");

    /// <summary>
    /// A missing date counts as 0 days; partial days round up and past dates clamp to 0. Example: a
    /// date 1.2 days ahead gives 2.
    /// </summary>
    private static int DaysUntil(DateTime? end) =>
        end is not { } e ? 0 : Math.Max(0, (int)Math.Ceiling((e - DateTime.UtcNow).TotalDays));

    /// <summary>
    /// Clamps to [0, 1], rounds to a whole percent and floors at 2 so an empty bar stays visible;
    /// Math.Round rounds halves to even, so 0.125 gives 12.
    /// </summary>
    private static int Pct(double fraction) => Math.Max(2, (int)Math.Round(Math.Clamp(fraction, 0, 1) * 100));
    /// <summary>
    /// Low covers fractions in (0, 0.2]: exactly 20% counts as low, while zero remaining does not.
    /// </summary>
    private static bool Low(double fraction) => Math.Clamp(fraction, 0d, 1d) is <= 0.2 and > 0;
}
