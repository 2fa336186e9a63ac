/*
 * Checks the rules behind the desktop offers. DesktopOfferPricing formats a licence price by its
 * period and derives the yearly discount badge and savings line from the monthly and yearly
 * prices. DesktopTrialUi decides whether the trial button shows and what it says.
 * HeaderLicenseBadge prints the trial days left. The price tests switch to the invariant culture
 * so the thousands separator is a comma.
 */
using System.Globalization;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;

namespace dorsaZo.Tests.WebUI;

public class OfferRulesTests
{
    /// <summary>
    /// The period parameter applies only to the DesktopCloud price; the DesktopCloudYearly entry
    /// here is always yearly.
    /// </summary>
    private static PublicPricingDto Pricing(decimal monthly, decimal yearly, string period = "monthly") => new()
    {
        Licenses =
        {
            new PublicLicensePriceDto { Kind = "DesktopCloud", Period = period, Amount = monthly },
            new PublicLicensePriceDto { Kind = "DesktopCloudYearly", Period = "yearly", Amount = yearly },
        }
    };

    [Theory]
    [InlineData("DesktopCloud", "monthly", "5,000 Ar / mois")]
    [InlineData("DesktopCloudYearly", "monthly", "50,000 Ar / an")]
    [InlineData("DesktopCloud", "lifetime", "5,000 Ar / une fois")]
    [InlineData("DesktopLocal", "monthly", "…")]
    public void PriceLine_ByPeriod(string kind, string period, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // DesktopLocal has no price in the list, so its line is an ellipsis.
        Assert.Equal(expected, DesktopOfferPricing.PriceLine(Pricing(5000, 50000, period), kind));
    }

    [Theory]
    [InlineData(5000, 50000, "−17 %", "10,000 Ar économisés · soit environ 4,167 Ar par mois")]
    [InlineData(5000, 60000, null, null)] // no saving: no badge, no line
    [InlineData(0, 50000, null, null)]
    public void YearlyOffer_BadgeAndSavings(int monthly, int yearly, string? badge, string? line)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var p = Pricing(monthly, yearly);
        // At 5000 a month and 50000 a year, twelve months would cost 60000, so 10000 is saved.
        // That is about 17 %, and 50000 over twelve months is about 4,167 a month. A yearly price
        // of 60000 saves nothing, and a monthly price of 0 gives no badge either.
        Assert.Equal(badge, DesktopOfferPricing.YearlyDiscountBadge(p));
        Assert.Equal(line, DesktopOfferPricing.YearlySavingsLine(p));
    }

    // status (null = no licence), licence kind, offer kind -> button shown, label
    [Theory]
    [InlineData(null, null, "DesktopCloud", true, "Essayer gratuitement")]
    [InlineData("none", "DesktopLocal", "DesktopLocal", true, "Essayer gratuitement")]
    [InlineData("trial", "DesktopLocal", "DesktopLocal", true, "Essai en cours")]
    [InlineData("trial", "DesktopLocal", "DesktopCloud", true, "Basculer l'essai")]
    [InlineData("active", "DesktopLocal", "DesktopCloudYearly", true, "Essayer gratuitement")] // Lite owner may try Cloud
    [InlineData("active", "DesktopCloud", "DesktopLocal", false, "Essayer gratuitement")]
    public void TrialButton_ByLicence(string? status, string? licenceKind, string kind, bool shown, string label)
    {
        // A null status passes no licence at all. An active DesktopCloud licence hides the button
        // on the DesktopLocal offer, while an active DesktopLocal licence still shows it on the
        // DesktopCloudYearly offer.
        var lic = status is null ? null : new AccountLicenseDto { Status = status, LicenseKind = licenceKind! };
        Assert.Equal((shown, label), (DesktopTrialUi.ShowTrialButton(lic, kind), DesktopTrialUi.TrialButtonLabel(lic, kind)));
    }

    [Theory]
    [InlineData(30.0, "Essai · 2 j restant(s)")]  // partial days round up
    [InlineData(-5.0, "Essai · 0 j restant(s)")]  // past end never goes negative
    [InlineData(null, "Essai · 0 j restant(s)")]
    public void TrialLabel_DaysLeft(double? hoursLeft, string expected)
    {
        // 30 hours left shows 2 days. An end in the past and no end at all both show 0.
        var end = hoursLeft is { } h ? DateTime.UtcNow.AddHours(h) : (DateTime?)null;
        Assert.Equal(expected, HeaderLicenseBadge.TrialLabel(new AccountLicenseDto { TrialEndsAt = end }));
        // The desktop licence reads its trial end, then its expiry.
        Assert.Equal(expected, HeaderLicenseBadge.TrialLabel(new LicenseStatusDto { ExpiresAt = end }));
    }
}
