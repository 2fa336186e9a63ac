/*
 * Seeds four sales through a freshly paired phone, then reads them back through the UI's sales,
 * stats, detail, dashboard and lookup endpoints. Every query filters by that phone's deviceId,
 * which keeps the sales of other tests in the shared database out of the counts. SeedAsync runs
 * once per test and returns the newest sale's time, which the date-range test needs.
 */
using System.Net.Http.Json;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;

namespace dorsaZo.Tests.Jobs;

/// <summary>Job 5: the sales a phone pushed, listed with filters and paging, totalled, detailed, and
/// shown on the dashboard.</summary>
[Collection("desktop")]
public class SalesJobTests(DesktopHost host)
{
    /// <summary>Four sales of a new phone, newest first: a, b, c, d (one hour apart).</summary>
    private async Task<(HttpClient Ui, string Device, DateTime Newest)> SeedAsync()
    {
        // Sale a is the newest (2000, ETOPUP Purchase, Airtel), with a random phone number full of
        // spaces. Sale b is a Pending CASH_OUT for "RABE". Sales c and d keep Station.Sale's
        // defaults: MVola CASH_IN, Success, fees 100.
        var ui = await host.SignedInAsync();
        var device = Station.NewId("sl");
        var phone = await Station.PairedPhoneAsync(host, ui, device);
        var now = DateTime.UtcNow;
        var a = Station.Sale(device, "a", 2000, now);
        (a.ProductType, a.OperationType, a.OperatorName, a.CustomerName, a.PhoneNumber) = ("ETOPUP", "Purchase", "Airtel", "Rakoto Jean", "+261 33 11 222 " + Random.Shared.Next(10000, 99999));
        // The 2100 payment equals a's amount plus its 100 fee, so a is fully paid and b, c and d
        // stay unpaid.
        a.Payments = [new PaymentDto { LocalId = "p1", SaleLocalId = "a", Amount = 2100, CreatedAt = now }];
        var b = Station.Sale(device, "b", 5000, now.AddHours(-1));
        (b.OperationType, b.CustomerName, b.Status) = ("CASH_OUT", "RABE", "Pending");
        var c = Station.Sale(device, "c", 7000, now.AddHours(-2));
        var d = Station.Sale(device, "d", 9000, now.AddHours(-3));
        Assert.All(await Station.PushAsync(phone, a, b, c, d), r => Assert.Equal(SyncItemOutcome.Inserted, r.Outcome));
        return (ui, device, now);
    }

    [Fact]
    public async Task Sales_ListedTotalledDetailed_AndOnDashboard()
    {
        var (ui, device, _) = await SeedAsync();

        var page = (await ui.GetFromJsonAsync<PaginatedResult<SaleInfoDto>>($"api/sales?offset=0&limit=25&deviceId={device}"))!;
        // Sales are listed newest first, so the one-hour steps give the order a, b, c, d.
        Assert.Equal(["a", "b", "c", "d"], page.Items.Select(s => s.LocalId));
        // DeviceName is the "Phone " + id name that PairedPhoneAsync seeded.
        Assert.Equal("Phone " + device, page.Items[0].DeviceName);

        var stats = (await ui.GetFromJsonAsync<SalesStatsDto>($"api/sales/stats?deviceId={device}"))!;
        Assert.Equal(4, stats.TotalCount);
        Assert.Equal(2100, stats.TotalAmount); // paid so far: sale a only
        Assert.Equal(3, stats.UnpaidCount);
        // Each unpaid sale still owes amount plus its 100 fee: 5000+100, 7000+100 and 9000+100.
        Assert.Equal(5100 + 7100 + 9100, stats.UnpaidRemaining);

        var detail = (await ui.GetFromJsonAsync<SaleDetailDto>($"api/sales/{device}/a"))!;
        Assert.Equal("p1", Assert.Single(detail.Payments).LocalId);
        Assert.Equal("PAID", detail.PaymentStatus);

        var recent = (await ui.GetFromJsonAsync<List<SaleInfoDto>>("api/dashboard/recent-sales"))!;
        Assert.Contains(recent, s => s.DeviceMediaDrmId == device && s.Amount == 2000);
        // At least 1, because sales from other tests also count toward today's total.
        Assert.True((await ui.GetFromJsonAsync<DashboardStatsDto>("api/dashboard/stats"))!.SalesToday >= 1);
        Assert.Contains("Airtel", (await ui.GetFromJsonAsync<List<string>>("api/lookup/operators"))!);
    }

    /// <summary>Each filter narrows the list and its total; paging keeps the full total.</summary>
    [Theory]
    [InlineData("activity=etopup", "a", 1)]
    [InlineData("activity=mm&operationType=CASH_OUT", "b", 1)]
    [InlineData("operationType=Purchase", "", 0)] // eTopup is never a Mobile Money operation
    [InlineData("searchTerm=%20rabe", "b", 1)] // name, any case
    [InlineData("searchTerm=33-11%20222", "a", 1)] // phone digits, whatever the separators
    [InlineData("status=Pending", "b", 1)]
    [InlineData("operatorName=Airtel", "a", 1)]
    [InlineData("offset=1&limit=2", "b,c", 4)]
    public async Task Sales_FiltersAndPaging(string query, string expected, int total)
    {
        var (ui, device, _) = await SeedAsync();
        // Each query is appended after the deviceId filter. A query that matches nothing joins to
        // an empty string.
        var page = (await ui.GetFromJsonAsync<PaginatedResult<SaleInfoDto>>($"api/sales?deviceId={device}&{query}"))!;
        Assert.Equal(expected, string.Join(",", page.Items.Select(s => s.LocalId)));
        // In the paging case, offset 1 and limit 2 return b and c, while TotalCount stays 4.
        Assert.Equal(total, page.TotalCount);
        // Stats are compared only for the filter queries. The paging case is skipped here.
        if (!query.StartsWith("offset"))
            Assert.Equal(total, (await ui.GetFromJsonAsync<SalesStatsDto>($"api/sales/stats?deviceId={device}&{query}"))!.TotalCount);
    }

    /// <summary>Both date bounds are inclusive, compared with the full time of the sale.</summary>
    [Fact]
    public async Task Sales_DateRange_IsInclusive()
    {
        var (ui, device, newest) = await SeedAsync();
        // Bounds are written in the round-trip "O" format and escaped for the query string.
        string At(int hours) => Uri.EscapeDataString(newest.AddHours(hours).ToString("O"));
        // from is c's exact time (-2 h) and to is b's exact time (-1 h). Getting "b,c" back
        // therefore shows both ends are inclusive, while a (0 h) and d (-3 h) fall outside.
        var page = (await ui.GetFromJsonAsync<PaginatedResult<SaleInfoDto>>($"api/sales?deviceId={device}&from={At(-2)}&to={At(-1)}"))!;
        Assert.Equal("b,c", string.Join(",", page.Items.Select(s => s.LocalId)));
    }
}
