/*
 * Drives the station's cloud link through its HTTP API. A cloud login links the station and hands
 * the UI local tokens, and the health, update, QR and pricing endpoints are then read back. A
 * second test has another desktop claim the account, so that a login without takeover meets a lock
 * conflict. Both tests use the station shared by the "desktop" collection, so each signs in first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;

namespace dorsaZo.Tests.Jobs;

/// <summary>Job 2: the station links to its cloud account and reports it (health, update, QR, pricing).</summary>
[Collection("desktop")]
public class CloudLinkJobTests(DesktopHost host)
{
    /// <summary>
    /// Defaults to the correct PIN hash. The second test shows takeover: false answering 409 while
    /// another desktop holds the account, and takeover: true answering 200.
    /// </summary>
    private Task<HttpResponseMessage> CloudLoginAsync(bool takeover, string pin = DesktopHost.PinHash)
        => host.Http.PostAsJsonAsync("api/info/cloud-login",
            new CloudLoginRequest { Phone = DesktopHost.Phone, PinHash = pin, Takeover = takeover });

    [Fact]
    public async Task CloudLink_LinksStation_AndReportsTheCloud()
    {
        await host.SignedInAsync();
        var login = await CloudLoginAsync(takeover: true);
        var tokens = (await login.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>())!;
        Assert.Equal(DesktopHost.Phone, tokens.AccountPhone);
        // The UI gets a token of this station, not the cloud's.
        Assert.Equal(HttpStatusCode.OK, (await Station.Client(host, tokens.AccessToken).GetAsync("api/dashboard/stats")).StatusCode);

        HealthReportDto health = new();
        await Station.Eventually(async () => // the report is cached for 10 s
        {
            health = (await host.Http.GetFromJsonAsync<HealthReportDto>("api/info/health"))!;
            return health.CloudConfigured && health.CloudReachable;
        }, 15, "health reports the cloud reachable");
        // Health reports the configured cloud URL without its trailing slash, so the expected
        // value trims it too.
        Assert.Equal(DesktopHost.CloudUrl.TrimEnd('/'), health.CloudUrl);
        Assert.Equal(LicenseCache.DeviceId, health.DeviceId);

        var update = await host.Http.GetFromJsonAsync<JsonElement>("api/info/update");
        Assert.Equal(DesktopHost.CloudUrl.TrimEnd('/'), update.GetProperty("cloudUrl").GetString());

        var qr = await host.Http.GetFromJsonAsync<JsonElement>("api/info/qr-code");
        Assert.EndsWith($":{host.Http.BaseAddress!.Port}", qr.GetProperty("url").GetString());
        // A PNG file begins with one byte followed by the ASCII letters "PNG", so bytes 1 to 3 of
        // the decoded image must read PNG.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(qr.GetProperty("base64").GetString()!), 1, 3));

        var pricing = (await host.Http.GetFromJsonAsync<PublicPricingDto>("api/subscription/public-pricing"))!;
        Assert.Contains(pricing.Licenses, l => l.Kind == LicenseProducts.DesktopCloud && l.Amount > 0);
    }

    [Fact]
    public async Task CloudLogin_MeetsLockConflict_UntilTakeover_AndRefusesWrongPin()
    {
        await host.SignedInAsync();
        await Station.LinkCloudAsync(host);
        await Station.CloudAsync(desktopId: "another-desktop"); // another station takes the account

        var conflict = await CloudLoginAsync(takeover: false);
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        var info = (await conflict.Content.ReadFromJsonAsync<LockConflictInfo>())!;
        Assert.True(info.LockConflict);
        Assert.Equal("another-desktop", info.ExistingDesktopId);

        // A wrong PIN is refused with 401 even when takeover is asked, and the correct one is then
        // accepted.
        Assert.Equal(HttpStatusCode.Unauthorized, (await CloudLoginAsync(takeover: true, pin: "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await CloudLoginAsync(takeover: true)).StatusCode);
    }
}
