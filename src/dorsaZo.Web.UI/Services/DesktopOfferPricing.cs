/*
 * Looks up desktop license prices by exact Kind in the public pricing list and formats them into
 * price lines, a yearly discount badge and a yearly savings line.
 */
using dorsaZo.Shared.Dtos;
using System.Linq;

namespace dorsaZo.Web.UI.Services;

public static class DesktopOfferPricing
{
    public static PublicLicensePriceDto? PriceFor(PublicPricingDto? pricing, string kind)
        => pricing?.Licenses.FirstOrDefault(l => l.Kind == kind);

    public static string PriceLine(PublicPricingDto? pricing, string kind)
    {
        var p = PriceFor(pricing, kind);
        // An ellipsis is shown when pricing is missing or has no entry for the kind.
        if (p is null) return "…";
        var period = p.Period switch { "monthly" => "mois", "yearly" => "an", _ => "une fois" };
        return $"{p.Amount:N0} Ar / {period}";
    }

    public static string? YearlyDiscountBadge(PublicPricingDto? pricing)
    {
        var monthly = PriceFor(pricing, "DesktopCloud");
        var yearly = PriceFor(pricing, "DesktopCloudYearly");
        if (monthly is null || yearly is null || monthly.Amount <= 0 || yearly.Amount <= 0)
            return null;

        // The discount is measured against twelve monthly payments. Monthly 5000 and yearly 50000
        // give (1 − 50000/60000) × 100 ≈ 16.7, which rounds to "−17 %". There is no badge when the
        // yearly price is not cheaper.
        var discount = (1 - (double)yearly.Amount / ((double)monthly.Amount * 12)) * 100;
        var rounded = (int)Math.Round(discount);
        return rounded <= 0 ? null : $"−{rounded} %";
    }

    public static string? YearlySavingsLine(PublicPricingDto? pricing)
    {
        var monthly = PriceFor(pricing, "DesktopCloud");
        var yearly = PriceFor(pricing, "DesktopCloudYearly");
        if (monthly is null || yearly is null || monthly.Amount <= 0 || yearly.Amount <= 0)
            return null;

        // With the same numbers, 60000 − 50000 = 10000 is saved, and 50000/12 ≈ 4167 per month.
        // Both are formatted with group separators and no decimals.
        var saved = monthly.Amount * 12 - yearly.Amount;
        if (saved <= 0) return null;
        var perMonth = yearly.Amount / 12m;
        return $"{saved:N0} Ar économisés · soit environ {perMonth:N0} Ar par mois";
    }
}
