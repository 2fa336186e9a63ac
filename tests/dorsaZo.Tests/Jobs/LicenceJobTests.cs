using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;

namespace dorsaZo.Tests.Jobs;

/// <summary>Job 3: licence and subscription through the cloud, which refuses every licence and leaves
/// payments pending; the station stays unlicensed.</summary>
[Collection("desktop")]
public class LicenceJobTests(DesktopHost host)
{
    [Fact]
    public async Task Licence_RefusedByCloud_SubscriptionUnpaid_PaymentPending()
    {
        var ui = await host.SignedInAsync();
        await Station.LinkCloudAsync(host);

        // The cloud's own refusal reaches the UI as a 400 with its message.
        var trial = await ui.PostAsJsonAsync("api/license/start-trial", new { licenseKind = LicenseProducts.DesktopCloud });
        Assert.Equal(HttpStatusCode.BadRequest, trial.StatusCode);
        Assert.Contains("aucune licence", (await trial.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await ui.GetAsync("api/license/status")).StatusCode);

        var verified = await ui.PostAsync("api/subscription/verify", null);
        var status = (await verified.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SubscriptionStatusDto>())!;
        Assert.Equal("none", status.Status);
        Assert.Equal(0, status.MaxDevices);

        var pay = await ui.PostAsJsonAsync("api/mvola/pay",
            new MvolaInitiateRequest { LicenseKind = LicenseProducts.DesktopCloud, PayerMsisdn = "0341234567" });
        var started = (await pay.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<MvolaInitiateResponse>())!;
        Assert.Equal(MvolaPaymentStatus.Pending, started.Status);
        var polled = (await ui.GetFromJsonAsync<MvolaStatusDto>($"api/mvola/status/{started.PaymentTransactionId}"))!;
        Assert.Equal(MvolaPaymentStatus.Pending, polled.Status);

        await ui.PutAsJsonAsync("api/subscription/shop-prefs", new ShopPrefsUpdateDto { MinimizeToTray = false });
        Assert.False((await ui.GetFromJsonAsync<ShopPrefsDto>("api/subscription/shop-prefs"))!.MinimizeToTray);
        await ui.PutAsJsonAsync("api/subscription/shop-prefs", new ShopPrefsUpdateDto { MinimizeToTray = true });
    }
}
