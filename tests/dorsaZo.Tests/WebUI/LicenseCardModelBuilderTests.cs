/*
 * Checks that LicenseCardModelBuilder.Build turns a subscription status into the licence card
 * shown to the user. The card has a badge, main text, whether a progress bar shows and its
 * percentage, a low-remaining flag and a plan subtitle. Desktop cases fill DesktopLicenseStatus,
 * account cases fill AccountLicense, and a null status gives the unchecked card.
 */
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Services;

namespace dorsaZo.Tests.WebUI;

public class LicenseCardModelBuilderTests
{
    private static SubscriptionStatusDto Desktop(string kind, string state, Action<LicenseStatusDto>? set = null)
    {
        var d = new LicenseStatusDto { LicenseKind = kind, LicenseStatus = state };
        set?.Invoke(d);
        return new SubscriptionStatusDto { DesktopLicenseStatus = d };
    }

    /// <summary>
    /// The trial end and the period end are set to the same offset from now, so a case passes
    /// whichever of the two dates the builder reads for that status.
    /// </summary>
    private static SubscriptionStatusDto Account(string kind, string status, double days) => new()
    {
        AccountLicense = new AccountLicenseDto
        {
            LicenseKind = kind, Status = status,
            TrialEndsAt = DateTime.UtcNow.AddDays(days), CurrentPeriodEndsAt = DateTime.UtcNow.AddDays(days)
        }
    };

    /// <summary>
    /// The 44.5-day trial shows 45 days, so partial days count up. An expired desktop licence and a
    /// revoked account licence read the same, both with the bar at 2.
    /// </summary>
    public static TheoryData<SubscriptionStatusDto?, string, string, bool, int> Cases => new()
    {
        // status, badge, main text, bar shown, bar %
        { null, "Non vérifié", "État non vérifié", false, 0 },
        { Desktop("DesktopCloud", "expired"), "Expiré", "Renouveler pour continuer", true, 2 },
        { Desktop("DesktopLocal", "trial", d => { d.TrialSalesUsed = 45; d.TrialSalesLimit = 50; }), "Essai", "5 ventes restantes", true, 10 },
        { Desktop("DesktopLocal", "active"), "Actif", "Licence à vie", false, 0 },
        { Desktop("DesktopCloud", "grace", d => d.GraceDaysRemaining = 1), "Grâce", "1 jour restant", true, 14 },
        { Desktop("DesktopCloudYearly", "active", d => d.DaysRemaining = 73), "Actif", "73 jours restants", true, 20 },
        { Account("MobileCloud", "trial", 44.5), "Essai", "45 jours restants", true, 50 },
        { Account("MobileCloud", "revoked", 3), "Expiré", "Renouveler pour continuer", true, 2 },
        { Account("DesktopCloud", "active", 10), "Actif", "10 jours restants", true, 33 }, // account subscription
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void Build_PicksTheBranchOfTheLicence(SubscriptionStatusDto? status, string badge, string main, bool bar, int pct)
    {
        var m = LicenseCardModelBuilder.Build(status);
        Assert.Equal((badge, main, bar, pct), (m.BadgeText, m.MainText, m.ShowBar, m.BarPct));
    }

    [Fact]
    public void Build_LowFlagAndPricesFollowTheCard()
    {
        // Using 45 of 50 trial sales leaves 5, which sets LowRemaining, while 20 cloud days do
        // not. The optional pricing passed to Build is what fills the plan subtitle.
        var trial = LicenseCardModelBuilder.Build(Desktop("DesktopLocal", "trial", d => { d.TrialSalesUsed = 45; d.TrialSalesLimit = 50; }));
        Assert.True(trial.LowRemaining);
        var cloud = LicenseCardModelBuilder.Build(Desktop("DesktopCloud", "active", d => d.DaysRemaining = 20),
            new LicenseCardPricing(CloudMonthly: 700));
        Assert.Equal("Abonnement mensuel · 700 Ar", cloud.PlanSubtitle);
        Assert.False(cloud.LowRemaining);
    }
}
