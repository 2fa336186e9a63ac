/*
 * Calls the running desktop's HTTP API and its SignalR hub the way the UI and paired phones call
 * them, to check that registration, pairing, exports, cloud restore and device revocation fit
 * together at run time. Clients come from DesktopHost: Http without a session, SignedInAsync with
 * the station's bearer, Cloud for the cloud server. Data is seeded straight into the desktop
 * database through Station.SeedAsync, and steps that relink the station run inside
 * KeepingTheLinkAsync so the shared link is put back.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using static dorsaZo.Tests.RunTime.Station;

namespace dorsaZo.Tests.RunTime;

/// <summary>Parts of the desktop that must meet at run time, used over HTTP as the UI and the phones use them.</summary>
[Collection("desktop")]
public class DesktopApiTests(DesktopHost host)
{
    [Fact]
    public async Task Info_AnswersUnderTheNamesThePairingQrReads()
    {
        await host.SignedInAsync();

        // Called without a session, as a phone that scanned the pairing QR would call it.
        var info = await host.Http.GetFromJsonAsync<DesktopInfoDto>("api/info");

        Assert.Equal(Environment.MachineName, info!.Name);
        Assert.True(info.IsOnboarded);
    }

    [Fact]
    public async Task Register_PhoneTypedWithSpaces_SignsInByPhone()
    {
        // The same spaced string is used both to register and to sign in.
        var typed = "034 55 123 03";
        // Registering links the station to the new account, so it runs inside KeepingTheLinkAsync,
        // which puts the shared link back.
        await KeepingTheLinkAsync(async () => (await host.Http.PostAsJsonAsync("api/accounts/register",
            new RegisterRequest { Phone = typed, PinHash = "h" })).EnsureSuccessStatusCode());

        // The PIN hash "h" is sent unchanged at both steps, so only the phone's form is under
        // test.
        var login = await host.Http.PostAsJsonAsync("api/auth/login", new LoginRequest { Phone = typed, PinHash = "h" });

        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
    }

    [Fact]
    public async Task Join_GivesThePhoneARefreshTokenThatRefreshes()
    {
        var station = await host.SignedInAsync();
        // A phone paired earlier (a new one is refused while the desktop has no licence).
        await SeedAsync(db => db.PairedDevices.Add(new PairedDevice { MediaDrmId = "rt-join", AccountPhone = DesktopHost.Phone }));
        // The code is issued to the signed-in station and handed to the phone's join call.
        var code = await (await station.PostAsync("api/devices/pairing-code", null)).Content.ReadFromJsonAsync<PairingCodeResponse>();

        // Joined with the client that has no session, as a phone would, using the seeded device
        // id.
        var join = await host.Http.PostAsJsonAsync("api/devices/join",
            new JoinAccountRequest { PairingCode = code!.Code, DeviceMediaDrmId = "rt-join", DeviceName = "Phone" });
        var tokens = await join.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>();
        // The refresh token from the join must be accepted by the refresh endpoint.
        var refresh = await host.Http.PostAsJsonAsync("api/auth/refresh", new RefreshTokenRequest { RefreshToken = tokens!.RefreshToken });

        Assert.Equal(HttpStatusCode.OK, refresh.StatusCode);
    }

    [Fact]
    public async Task ExportBoth_Csv_DownloadsTheSalesAndTheTransactions()
    {
        var station = await host.SignedInAsync();
        var day = new DateTime(1999, 1, 1, 0, 0, 0, DateTimeKind.Utc); // a day of this test's own
        // A device with one sale and one SMS transaction on that day, whose LocalIds are then
        // searched for in the CSV.
        await SeedAsync(db =>
        {
            db.PairedDevices.Add(new PairedDevice { MediaDrmId = "rt-export", AccountPhone = DesktopHost.Phone });
            db.SaleRecords.Add(new SaleRecord { Id = Guid.NewGuid(), LocalId = "rt-sale", DeviceMediaDrmId = "rt-export", CreatedAt = day });
            db.SmsTransactionRecords.Add(new SmsTransactionRecord { Id = Guid.NewGuid(), LocalId = "rt-sms", DeviceMediaDrmId = "rt-export", ReceivedAt = day });
        });
        // "Les deux" asks for both sales and transactions in one export, over a range of the
        // seeded day alone.
        var job = await (await station.PostAsJsonAsync("api/exports",
            new ExportRequestDto { Format = "CSV", DataType = "Les deux", DateFrom = day, DateTo = day })).Content.ReadFromJsonAsync<ExportJobDto>();

        // The background service takes the pending jobs every 30 seconds.
        for (var i = 0; i < 60 && (await station.GetFromJsonAsync<List<ExportJobDto>>("api/exports"))!
                 .Single(j => j.JobId == job!.JobId).Status is "Pending" or "Processing"; i++)
            await Task.Delay(1000);
        // Reached once the job leaves Pending and Processing, or after the 60 one-second polls,
        // which span two passes of the 30-second service.
        var csv = await station.GetStringAsync($"api/exports/{job!.JobId}/download");

        Assert.Contains("rt-sale", csv);
        Assert.Contains("rt-sms", csv);
    }

    /// <summary>
    /// One phone with a backup and one without; distinct phones keep the two rows' accounts and
    /// devices apart.
    /// </summary>
    [Theory]
    [InlineData("0345590901", true)]
    [InlineData("0345590902", false)]
    public async Task CloudLogin_Restore_ImportsTheBackup_OrStillLinksTheStation(string phone, bool backedUp)
    {
        // The cloud account, linked to this station, with or without a backup holding a sale.
        var made = await host.Cloud.PostAsJsonAsync("api/accounts/from-desktop",
            new FromDesktopRequest { Phone = phone, PinHash = "h", DesktopDeviceId = LicenseCache.DeviceId! });
        // The account is made for this station's device id; its tokens authorize the backup calls
        // below.
        var cloudTokens = await made.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>();
        using var cloud = new HttpClient { BaseAddress = new Uri(DesktopHost.CloudUrl) };
        cloud.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cloudTokens!.AccessToken);
        // The phone is in the device id, so each row restores into a device of its own.
        var device = "rt-restore-" + phone;
        // Stage then commit builds a backup of one device and one sale of 4200, the amount
        // searched for at the end.
        if (backedUp)
        {
            (await cloud.PostAsJsonAsync("api/mirror/stage", new MirrorSnapshotDto
            {
                Devices = [new() { MediaDrmId = device, DeviceName = "Restored" }],
                Sales = [new() { LocalId = "s1", DeviceMediaDrmId = device, Amount = 4200, Status = "Success", CreatedAt = new DateTime(2020, 1, 1) }],
            })).EnsureSuccessStatusCode();
            (await cloud.PostAsync("api/mirror/commit", null)).EnsureSuccessStatusCode();
        }
        var station = await host.SignedInAsync();
        // Cleared so the assertion after the cloud login shows that the login set it again.
        LicenseCache.IsOnboarded = false;

        // Assigned inside the callback and checked only after KeepingTheLinkAsync has put the link
        // back.
        HttpResponseMessage login = null!;
        await KeepingTheLinkAsync(async () =>
        {
            // Another connection attempt just before (the License page's check).
            await station.PostAsync("api/subscription/verify", null);
            // Restore asks the desktop to import the cloud backup; without one, the login must
            // still succeed and leave the station onboarded.
            login = await host.Http.PostAsJsonAsync("api/info/cloud-login",
                new CloudLoginRequest { Phone = phone, PinHash = "h", Restore = true });
        });

        login.EnsureSuccessStatusCode();
        Assert.True(LicenseCache.IsOnboarded);
        // The 4200 sale under the restored device exists only when a backup was made.
        Assert.Equal(backedUp, await DesktopHost.DbAsync(db => db.SaleRecords.AnyAsync(s => s.DeviceMediaDrmId == device && s.Amount == 4200)));
    }

    [Fact]
    public async Task Revoke_SendsDeviceRevokedToThePhone()
    {
        var station = await host.SignedInAsync();
        await SeedAsync(db => db.PairedDevices.Add(new PairedDevice { MediaDrmId = "rt-revoke", AccountPhone = DesktopHost.Phone }));
        // The phone joins the hub with the station's bearer token, its device id in the query
        // string.
        var token = station.DefaultRequestHeaders.Authorization!.Parameter;
        await using var phone = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Http.BaseAddress!, "hubs/sync?deviceId=rt-revoke"), o => o.AccessTokenProvider = () => Task.FromResult(token))
            .Build();
        // TrySetResult ignores any later message, so the task completes with the first
        // DeviceRevoked id.
        var revoked = new TaskCompletionSource<string>();
        phone.On<string>("DeviceRevoked", id => revoked.TrySetResult(id));
        // Connected before the revoke call, so the handler is listening before the message can be
        // sent.
        await phone.StartAsync();

        (await station.PostAsync("api/devices/rt-revoke/revoke", null)).EnsureSuccessStatusCode();

        // A bounded wait, so a missing message fails the test after ten seconds instead of hanging
        // it.
        Assert.Equal("rt-revoke", await revoked.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
