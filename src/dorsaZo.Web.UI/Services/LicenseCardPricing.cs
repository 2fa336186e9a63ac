/*
 * Supplies license card amounts from the public pricing list. Each kind uses a built-in default
 * when pricing is absent or its entry is missing or not positive.
 */
using dorsaZo.Shared.Dtos;
using System.Linq;

namespace dorsaZo.Web.UI.Services;

/// <summary>Montants affichés sur les cartes de licences (tarif public, repli dépôt si API indisponible).</summary>
public sealed record LicenseCardPricing(
    decimal LitePrice = 150000,
    decimal CloudMonthly = 5000,
    decimal CloudYearly = 50000,
    decimal MobileMonthly = 1000,
    decimal MobileYearly = 10000)
{
    public static LicenseCardPricing FromPublic(PublicPricingDto? pricing)
    {
        decimal Get(string kind, decimal fallback)
        {
            var amount = pricing?.Licenses.FirstOrDefault(l => l.Kind == kind)?.Amount;
            // A zero, negative or missing amount falls back, so a DesktopCloud entry listed at 0
            // still shows 5000.
            return amount is > 0 ? amount.Value : fallback;
        }

        if (pricing is null)
            return new LicenseCardPricing();

        return new LicenseCardPricing(
            Get("DesktopLocal", 150000),
            Get("DesktopCloud", 5000),
            Get("DesktopCloudYearly", 50000),
            Get("MobileCloud", 1000),
            Get("MobileCloudYearly", 10000));
    }
}
