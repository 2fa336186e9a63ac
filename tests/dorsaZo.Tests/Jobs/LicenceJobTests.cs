/*
 * Runs the licence and subscription endpoints against a linked cloud that grants no licence: the
 * trial start and the licence status come back as 400, subscription verification reports no plan,
 * an MVola payment stays pending, and shop preferences round-trip. A second test pairs a phone,
 * gives it an MVola service with a USSD transfer template and one Telma SIM, then reads the
 * activation options and the USSD code built from them.
 */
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
        // Without a licence, the status endpoint also answers 400 rather than an empty status.
        Assert.Equal(HttpStatusCode.BadRequest, (await ui.GetAsync("api/license/status")).StatusCode);

        var verified = await ui.PostAsync("api/subscription/verify", null);
        var status = (await verified.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SubscriptionStatusDto>())!;
        Assert.Equal("none", status.Status);
        // An unpaid subscription is reported as "none" with zero allowed devices.
        Assert.Equal(0, status.MaxDevices);

        var pay = await ui.PostAsJsonAsync("api/mvola/pay",
            new MvolaInitiateRequest { LicenseKind = LicenseProducts.DesktopCloud, PayerMsisdn = "0341234567" });
        var started = (await pay.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<MvolaInitiateResponse>())!;
        Assert.Equal(MvolaPaymentStatus.Pending, started.Status);
        var polled = (await ui.GetFromJsonAsync<MvolaStatusDto>($"api/mvola/status/{started.PaymentTransactionId}"))!;
        // Polling by the returned transaction id reads the same pending state.
        Assert.Equal(MvolaPaymentStatus.Pending, polled.Status);

        await ui.PutAsJsonAsync("api/subscription/shop-prefs", new ShopPrefsUpdateDto { MinimizeToTray = false });
        Assert.False((await ui.GetFromJsonAsync<ShopPrefsDto>("api/subscription/shop-prefs"))!.MinimizeToTray);
        // Set back to true at the end because the station is shared by the whole collection; the
        // read just before shows the false value was stored.
        await ui.PutAsJsonAsync("api/subscription/shop-prefs", new ShopPrefsUpdateDto { MinimizeToTray = true });
    }

    [Fact]
    public async Task Activation_ListsThePlansAndARelaySim_ThenBuildsItsUssdCode()
    {
        var ui = await host.SignedInAsync();
        await Station.LinkCloudAsync(host);
        var device = Station.NewId("act");
        var phone = await Station.PairedPhoneAsync(host, ui, device);
        (await phone.PostAsJsonAsync("api/sync/config", new DeviceConfigDto
        {
            Operators = [new OperatorConfigDto { Name = "Telma", IsActive = true }],
            Services = [new ServiceConfigDto { OperatorName = "Telma", Name = "MVola", Type = "MOBILEMONEY", IsActive = true,
                UssdTransferTemplate = "#111*1*2*{numero}*{montant}#" }],
        })).EnsureSuccessStatusCode();
        (await phone.PostAsJsonAsync($"api/sync/sims/{device}",
            new[] { new SimInfoDto { LocalId = "s", SlotIndex = 1, OperatorName = "Telma", PhoneNumber = "0341112233" } })).EnsureSuccessStatusCode();

        var options = (await ui.GetFromJsonAsync<ActivationOptionsDto>("api/activation/options"))!;
        Assert.Equal(["monthly", "yearly"], options.Plans.Select(p => p.Plan));
        // The paired device lists exactly one SIM, the one pushed above, and it is marked
        // available.
        Assert.True(Assert.Single(options.Devices.Single(d => d.MediaDrmId == device).Sims).Available);

        var ussd = await ui.PostAsJsonAsync("api/activation/ussd", new ActivationUssdRequest { Plan = "yearly", DeviceId = device, SlotIndex = 1 });
        var code = (await ussd.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<ActivationUssdResponse>())!;
        // For the yearly plan on slot 1, the template's {numero} and {montant} are filled with
        // 0340000100 and 50000.
        Assert.Equal("#111*1*2*0340000100*50000#", code.UssdCode);
    }
}
