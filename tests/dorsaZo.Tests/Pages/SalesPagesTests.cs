using System.Net.Http.Json;
using Bunit;
using dorsaZo.Core.Entities;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;

namespace dorsaZo.Tests.Pages;

/// <summary>Dashboard, sales list with its filters drawer and detail drawer, over sales a paired phone synced.</summary>
public class SalesPagesTests(DesktopHost host) : PageContext(host)
{
    private readonly string _tag = Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public async Task Dashboard_ShowsTodaysTakingsAndTheNewestSales()
    {
        await SeedPhoneAsync("Tel " + _tag, new SaleRecord
        {
            CustomerName = "Dash " + _tag, Amount = 7301, Status = "Success", CreatedAt = DateTime.UtcNow.AddSeconds(-5)
        });
        await SignInAsync();
        Entitle();
        using var api = await Host.SignedInAsync();
        var stats = (await api.GetFromJsonAsync<DashboardStatsDto>("api/dashboard/stats"))!;

        var app = Open("/dashboard");

        WaitForText(app, "Dash " + _tag);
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
        var app = Open("/sales");

        app.WaitForElement("[placeholder='Client ou numéro']").Change(_tag);
        app.WaitForAssertion(() =>
        {
            Assert.Contains("Rabe " + _tag, Text(app));
            Assert.Contains("Rasoa " + _tag, Text(app));
            Assert.Contains("1–2 sur 2", Text(app));
        });

        Clickable(app, "Plus de filtres").Click();
        Pick(Field(app, "Statut"), "Échec");

        app.WaitForAssertion(() =>
        {
            Assert.DoesNotContain("Rabe " + _tag, Text(app));
            Assert.Contains("Rasoa " + _tag, Text(app));
            Assert.Contains("Plus de filtres · 1", Text(app));
        });
    }

    [Fact]
    public async Task Sales_RowOpensTheDetailDrawer_WithWhatIsPaidAndWhatRemains()
    {
        var sale = new SaleRecord
        {
            CustomerName = "Detail " + _tag, PhoneNumber = "0341234567", Amount = 10000, Fees = 200,
            TotalPaid = 4000, PaymentStatus = "PARTIAL", Status = "Success", ProductType = "MVOLA"
        };
        var phone = await SeedPhoneAsync("Tel " + _tag, sale);
        await DbAsync(db =>
        {
            db.SalePayments.Add(new DesktopSalePayment
            {
                Id = Guid.NewGuid(), DeviceMediaDrmId = phone.MediaDrmId, SaleLocalId = sale.LocalId,
                PaymentLocalId = "p1", Amount = 4000, Note = "Acompte " + _tag, CreatedAt = DateTime.UtcNow
            });
            return Task.CompletedTask;
        });
        await SignInAsync();
        Entitle();
        var app = Open("/sales");
        app.WaitForElement("[placeholder='Client ou numéro']").Change(_tag);

        app.WaitForAssertion(() => app.FindAll("tr").Single(r => r.TextContent.Contains("Detail " + _tag)).Click());

        WaitForText(app, "Vente 034 12 345 67");
        var drawer = Text(app);
        Assert.Contains("Partiellement payé", drawer);
        Assert.Contains("Acompte " + _tag, drawer);
        Assert.Contains($"- {4000:N0} Ar", drawer);
        Assert.Contains($"{6200:N0} Ar", drawer); // amount and fees, less what is paid
    }
}
