/*
 * Seeds paired phones and their sales straight into the desktop database, then drives the
 * dashboard and sales pages to check what they show and how the search, the filter bar and the
 * drawers narrow or detail the list. Every seeded name carries a random letter tag, and the tests
 * search by that tag first so that only this test's sales remain whatever other tests left.
 * OpenSales waits until the phone select lists this test's phone, since the page ignores filter
 * changes before then.
 */
using System.Net.Http.Json;
using Bunit;
using dorsaZo.Core.Entities;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using App = dorsaZo.Web.UI.App;

namespace dorsaZo.Tests.Pages;

/// <summary>Dashboard, sales list with its filters drawer and detail drawer, over sales a paired phone synced.</summary>
public class SalesPagesTests(DesktopHost host) : PageContext(host)
{
    // Letters only: the sales search also matches the digits of a term against phone numbers.
    private readonly string _tag = string.Concat(Enumerable.Range(0, 6).Select(_ => (char)('a' + Random.Shared.Next(26))));

    /// <summary>The sales page, once loaded: its filters are listened to only after its phone list is in.</summary>
    private IRenderedComponent<App> OpenSales()
    {
        var app = Open("/sales");
        // Single with a predicate fails on zero or several matches; the tag makes this test's
        // phone the only option with that name.
        app.WaitForAssertion(() => Assert.Single(app.FindAll("fluent-option"), o => o.TextContent == "Tel " + _tag));
        return app;
    }

    [Fact]
    public async Task Dashboard_ShowsTodaysTakingsAndTheNewestSales()
    {
        // CreatedAt a few seconds back makes this the newest sale, so it shows in the dashboard's
        // recent list.
        await SeedPhoneAsync("Tel " + _tag, new SaleRecord
        {
            CustomerName = "Dash " + _tag, Amount = 7301, Status = "Success", CreatedAt = DateTime.UtcNow.AddSeconds(-5)
        });
        await SignInAsync();
        Entitle();
        using var api = await Host.SignedInAsync();
        // Today's takings are read from the API rather than summed here, since other tests' sales
        // today add to them.
        var stats = (await api.GetFromJsonAsync<DashboardStatsDto>("api/dashboard/stats"))!;

        var app = Open("/dashboard");

        WaitForText(app, "Dash " + _tag);
        // The sale's own amount, as shown in the newest-sales list.
        Assert.Contains($"{7301:N0} Ar", Text(app));
        Assert.Contains(stats.SalesTodayAmount.ToString("N0") + " Ar", Text(app));
    }

    [Fact]
    public async Task Sales_SearchAndTheFiltersDrawerNarrowTheList()
    {
        await SeedPhoneAsync("Tel " + _tag,
            new SaleRecord { CustomerName = "Rabe " + _tag, Amount = 12000, Status = "Success", ProductType = "MVOLA" },
            new SaleRecord { CustomerName = "Rasoa " + _tag, Amount = 3000, Status = "Failed", ProductType = "MVOLA" });
        await SignInAsync();
        Entitle();
        var app = OpenSales();
        // The tag is in both customer names, so the search keeps both sales.
        Act(app, () => app.Find("[placeholder='Client ou numéro']"), e => e.Change(_tag));
        app.WaitForAssertion(() =>
        {
            Assert.Contains("Rabe " + _tag, Text(app));
            Assert.Contains("Rasoa " + _tag, Text(app));
            // Pager text for rows one to two of two, so no other test's sale matched.
            Assert.Contains("1–2 sur 2", Text(app));
        });

        Click(app, "Plus de filtres");
        // "Échec" is the status option that keeps the Failed sale.
        Pick(app, "Statut", "Échec");

        app.WaitForAssertion(() =>
        {
            Assert.DoesNotContain("Rabe " + _tag, Text(app));
            Assert.Contains("Rasoa " + _tag, Text(app));
            // The drawer button counts the filters set, here one.
            Assert.Contains("Plus de filtres · 1", Text(app));
        });
    }

    [Fact]
    public async Task Sales_RowOpensTheDetailDrawer_WithWhatIsPaidAndWhatRemains()
    {
        // Amount 10000 plus fees 200 is 10200 owed; 4000 paid leaves 6200, the remaining figure
        // checked at the end.
        var sale = new SaleRecord
        {
            CustomerName = "Detail " + _tag, PhoneNumber = "0341234567", Amount = 10000, Fees = 200,
            TotalPaid = 4000, PaymentStatus = "PARTIAL", Status = "Success", ProductType = "MVOLA"
        };
        var phone = await SeedPhoneAsync("Tel " + _tag, sale);
        await DesktopHost.DbAsync(db =>
        {
            // Tied to the sale by the phone's id and the sale's LocalId, read after
            // SeedPhoneAsync, which fills LocalId in when it is empty.
            db.SalePayments.Add(new DesktopSalePayment
            {
                Id = Guid.NewGuid(), DeviceMediaDrmId = phone.MediaDrmId, SaleLocalId = sale.LocalId,
                PaymentLocalId = "p1", Amount = 4000, Note = "Acompte " + _tag, CreatedAt = DateTime.UtcNow
            });
            return Task.CompletedTask;
        });
        await SignInAsync();
        Entitle();
        var app = OpenSales();
        Act(app, () => app.Find("[placeholder='Client ou numéro']"), e => e.Change(_tag));

        // The row holding this sale's customer name; Act finds and clicks it on the renderer's
        // thread so no render falls between.
        Act(app, () => app.FindAll("tr").Single(r => r.TextContent.Contains("Detail " + _tag)), row => row.Click());

        // The drawer heading shows the phone number in groups, 0341234567 as 034 12 345 67.
        WaitForText(app, "Vente 034 12 345 67");
        var drawer = Text(app);
        Assert.Contains("Partiellement payé", drawer);
        Assert.Contains("Acompte " + _tag, drawer);
        // The payment shows as a deduction with a leading minus.
        Assert.Contains($"- {4000:N0} Ar", drawer);
        Assert.Contains($"{6200:N0} Ar", drawer); // amount and fees, less what is paid
    }

    /// <summary>
    /// Each row names the drawer field (null for the bar's selects), the option picked and which of
    /// the two seeded sales must remain, while the other must vanish. For example the eTopUp row
    /// keeps the ETOPUP sale "Recharge" and drops the MVOLA withdrawal "Retrait".
    /// </summary>
    [Theory]
    [InlineData("Activité", "Mobile Money", "Retrait")] // the drawer's activity goes as "mm": all but eTopUp
    [InlineData("Activité", "eTopUp", "Recharge")]
    [InlineData(null, "Retrait", "Retrait")]           // the bar's operation select
    [InlineData(null, "Tel B", "Retrait")]             // the bar's phone select goes as that phone's id
    public async Task Sales_EachFilterKeepsOnlyTheSalesItNames(string? field, string option, string kept)
    {
        // Two phones with one sale each, differing in product, operation and phone, so every
        // filter in the rows tells them apart.
        await SeedPhoneAsync("Tel A " + _tag, new SaleRecord { CustomerName = "Recharge " + _tag, ProductType = "ETOPUP", Amount = 1000 });
        await SeedPhoneAsync("Tel B " + _tag, new SaleRecord
            { CustomerName = "Retrait " + _tag, ProductType = "MVOLA", OperationType = "Withdrawal", Amount = 2000 });
        await SignInAsync();
        Entitle();
        var app = Open("/sales");
        // Waits for the second phone, the one the phone-select row picks.
        app.WaitForAssertion(() => Assert.Single(app.FindAll("fluent-option"), o => o.TextContent == "Tel B " + _tag));
        Act(app, () => app.Find("[placeholder='Client ou numéro']"), e => e.Change(_tag));
        app.WaitForAssertion(() => Assert.Contains("1–2 sur 2", Text(app)));

        if (field is not null) Click(app, "Plus de filtres");
        // Phone options carry the tag after the short name, so the row's option gets it appended;
        // with a null field Pick takes the dropdown that offers the option.
        Pick(app, field, option.StartsWith("Tel") ? option + " " + _tag : option);

        // The dropped sale is whichever of the two was not kept.
        var dropped = kept == "Retrait" ? "Recharge" : "Retrait";
        app.WaitForAssertion(() =>
        {
            Assert.Contains(kept + " " + _tag, Text(app));
            Assert.DoesNotContain(dropped + " " + _tag, Text(app));
        });
    }
}
