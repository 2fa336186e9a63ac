/*
 * Drives the phone side of the desktop host end to end: a signed-in UI client asks for a pairing
 * code, a phone posts that code to the join endpoint and receives tokens, and a client carrying
 * those tokens pushes sales, config, SIMs and SMS. The UI's own bearer token also opens the sync
 * hub, so the test can check that a push is announced to the UI. No licence can be bought in these
 * tests, so each phone that must join first gets a PairedDevices row written straight into the
 * database before the code is requested. Device ids carry a random suffix from Station.NewId, so
 * tests sharing the "desktop" collection database do not see each other's phones.
 */
using System.Net;
using System.Net.Http.Json;
using dorsaZo.Core.Entities;
using dorsaZo.Shared.Dtos;
using dorsaZo.Shared.Hubs;
using dorsaZo.Tests.Host;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Tests.Jobs;

/// <summary>Job 4: phones pair with a code, push their sales and data, and the UI hears of it over the hub.
/// No licence can be had here, so the phones are ones paired earlier; a new phone is refused.</summary>
[Collection("desktop")]
public class PhonesJobTests(DesktopHost host)
{
    [Fact]
    public async Task Phone_JoinsWithCode_PushesSale_AndUiHearsIt()
    {
        // The UI client is used for the UI endpoints, and its bearer token is reused below to
        // authenticate the hub connection.
        var ui = await host.SignedInAsync();
        var device = Station.NewId("ph");
        await DesktopHost.DbAsync(db => Task.FromResult(db.PairedDevices.Add(new PairedDevice
            { MediaDrmId = device, AccountPhone = DesktopHost.Phone, Status = "Revoked", PairedAt = DateTime.UtcNow.AddDays(-9) })));

        var code = (await (await ui.PostAsync("api/devices/pairing-code", null)).Content.ReadFromJsonAsync<PairingCodeResponse>())!;
        // The join is sent through host.Http, not the signed-in UI client. The SIM's LocalId
        // "sim-1" is what the sale refers to later through SimCardId.
        var join = await host.Http.PostAsJsonAsync("api/devices/join", new JoinAccountRequest
        {
            PairingCode = code.Code, DeviceMediaDrmId = device, DeviceName = "Caisse 2",
            Sims = [new SimInfoDto { LocalId = "sim-1", SlotIndex = 1, OperatorName = "Telma", PhoneNumber = "0340001122" }],
        });
        // The join answers with a LoginResponse bound to the account's phone and to the desktop's
        // own device id, and it marks the code as used.
        var tokens = (await join.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>())!;
        Assert.Equal(DesktopHost.Phone, tokens.AccountPhone);
        Assert.Equal(dorsaZo.Desktop.Services.LicenseCache.DeviceId, tokens.DesktopDeviceId);
        Assert.True((await ui.GetFromJsonAsync<PairingCodeStatusResponse>($"api/devices/pairing-code/{code.Code}/status"))!.IsUsed);

        // TrySetResult keeps only the first notification and does not throw if more arrive later.
        var heard = new TaskCompletionSource<string[]>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Http.BaseAddress!, "hubs/sync"), o => o.AccessTokenProvider = () => Task.FromResult<string?>(
                ui.DefaultRequestHeaders.Authorization!.Parameter))
            .Build();
        // The handler is registered and the connection started before the sale is pushed, so the
        // notification that push raises can be caught.
        hub.On<string[]>(nameof(ISyncHubClient.AccountDataChanged), scopes => heard.TrySetResult(scopes));
        await hub.StartAsync();

        var phone = Station.Client(host, tokens.AccessToken);
        var sale = Station.Sale(device, "s1");
        sale.SimCardId = "sim-1";
        var pushed = await phone.PostAsJsonAsync("api/sync/sale", sale);
        var result = (await pushed.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SyncPushResult>())!;
        Assert.Equal(SyncItemOutcome.Inserted, Assert.Single(result.Items).Outcome);
        // WaitAsync caps the wait at 10 seconds and throws TimeoutException if the hub stays
        // silent.
        Assert.Contains("sales", await heard.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // The seeded row had no name, so "Caisse 2" here comes from the join request.
        var listed = Assert.Single((await ui.GetFromJsonAsync<List<DeviceInfoDto>>("api/devices"))!, d => d.MediaDrmId == device);
        Assert.Equal("Active", listed.Status);
        Assert.Equal("Caisse 2", listed.DeviceName);
        var detail = (await ui.GetFromJsonAsync<DeviceDetailDto>($"api/devices/{device}"))!;
        // Station.Sale sets Reference to "REF-" plus the LocalId, so sale "s1" gives "REF-s1".
        Assert.Equal("REF-s1", Assert.Single(detail.RecentSales).Reference);
        Assert.NotNull(detail.LastSyncAt);
        var consolidated = (await phone.GetFromJsonAsync<List<ConsolidatedSaleDto>>("api/sync/consolidated-sales"))!;
        Assert.Equal(1, Assert.Single(consolidated, s => s.DeviceMediaDrmId == device).SimSlotIndex);
    }

    [Fact]
    public async Task NewPhone_CannotJoin_WithoutLicence()
    {
        // This device is never seeded into PairedDevices, so it reaches the licence check and is
        // refused with 402 rather than 400.
        var ui = await host.SignedInAsync();
        var code = (await (await ui.PostAsync("api/devices/pairing-code", null)).Content.ReadFromJsonAsync<PairingCodeResponse>())!;
        var join = await host.Http.PostAsJsonAsync("api/devices/join",
            new JoinAccountRequest { PairingCode = code.Code, DeviceMediaDrmId = Station.NewId("new"), DeviceName = "New" });
        Assert.Equal(HttpStatusCode.PaymentRequired, join.StatusCode);
        Assert.Contains("aucune licence active", await join.Content.ReadAsStringAsync());
        // The refusal does not spend the code.
        Assert.False((await ui.GetFromJsonAsync<PairingCodeStatusResponse>($"api/devices/pairing-code/{code.Code}/status"))!.IsUsed);
    }

    [Theory]
    [InlineData("reused")]
    [InlineData("expired")]
    [InlineData("unknown")]
    public async Task Join_RefusesCodeUsedExpiredOrUnknown(string how)
    {
        // The phone is paired first, so the licence check cannot be the reason for the refusal:
        // only the state of the code is.
        var ui = await host.SignedInAsync();
        var device = Station.NewId("pc");
        await Station.PairedPhoneAsync(host, ui, device);
        var code = (await (await ui.PostAsync("api/devices/pairing-code", null)).Content.ReadFromJsonAsync<PairingCodeResponse>())!.Code;
        // In the "reused" case, a first join succeeds and spends the code, and the second join
        // below is refused.
        if (how == "reused")
            (await host.Http.PostAsJsonAsync("api/devices/join", new JoinAccountRequest { PairingCode = code, DeviceMediaDrmId = device }))
                .EnsureSuccessStatusCode();
        // ExecuteUpdateAsync writes ExpiresAt one second in the past straight into the database,
        // without loading the entity.
        if (how == "expired")
            await DesktopHost.DbAsync(db => db.PairingCodes.Where(p => p.Code == code)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.ExpiresAt, DateTime.UtcNow.AddSeconds(-1))));
        if (how == "unknown") code = "not-a-code";

        // All three cases fail with 400, which keeps them apart from the 402 a licence refusal
        // gives.
        var join = await host.Http.PostAsJsonAsync("api/devices/join", new JoinAccountRequest { PairingCode = code, DeviceMediaDrmId = device });
        Assert.Equal(HttpStatusCode.BadRequest, join.StatusCode);
        var status = await ui.GetAsync($"api/devices/pairing-code/{code}/status");
        // An unknown code has no status, so the lookup gives 404.
        if (how == "unknown") Assert.Equal(HttpStatusCode.NotFound, status.StatusCode);
        else
        {
            var s = (await status.Content.ReadFromJsonAsync<PairingCodeStatusResponse>())!;
            // The expected tuple works out to (true, false) for "reused" and (false, true) for
            // "expired".
            Assert.Equal((how == "reused", how == "expired"), (s.IsUsed, s.IsExpired));
        }
    }

    [Fact]
    public async Task PairingCodeStatus_IsHiddenFromAnotherAccount()
    {
        var ui = await host.SignedInAsync();
        // The code is written directly under another account's phone number.
        await DesktopHost.DbAsync(db => Task.FromResult(db.PairingCodes.Add(new PairingCode
            { Id = Guid.NewGuid(), Code = "777001", AccountPhone = "0329999999", ExpiresAt = DateTime.UtcNow.AddMinutes(5) })));
        // The signed-in account gets 404 for it, the same answer as for a code that does not
        // exist.
        Assert.Equal(HttpStatusCode.NotFound, (await ui.GetAsync("api/devices/pairing-code/777001/status")).StatusCode);
    }

    /// <summary>A sale pushed again by its phone updates it; the same sale from another phone within a
    /// minute is a duplicate; outside that minute it is a new sale.</summary>
    [Theory]
    [InlineData("same phone", 0, SyncItemOutcome.Updated)]
    [InlineData("other phone", 30, SyncItemOutcome.Duplicate)]
    [InlineData("other phone", 120, SyncItemOutcome.Inserted)]
    public async Task Sync_SaleOutcome(string from, int secondsLater, SyncItemOutcome expected)
    {
        var ui = await host.SignedInAsync();
        // Two phones paired to the same account, so a sale can come back from either one.
        var (a, b) = (Station.NewId("oa"), Station.NewId("ob"));
        var phoneA = await Station.PairedPhoneAsync(host, ui, a);
        var phoneB = await Station.PairedPhoneAsync(host, ui, b);
        var first = Station.Sale(a, "x1");
        Assert.Equal(SyncItemOutcome.Inserted, (await Station.PushAsync(phoneA, first)).Single().Outcome);

        // The sale keeps the same LocalId "x1" and Amount and shifts CreatedAt by secondsLater.
        // Sending it from phone B makes it a different phone's sale.
        var again = Station.Sale(from == "same phone" ? a : b, "x1", first.Amount, first.CreatedAt.AddSeconds(secondsLater));
        again.PhoneNumber = first.PhoneNumber;
        again.Status = "Failed";
        var outcome = (await Station.PushAsync(from == "same phone" ? phoneA : phoneB, again)).Single().Outcome;
        Assert.Equal(expected, outcome);

        var rows = (await ui.GetFromJsonAsync<PaginatedResult<SaleInfoDto>>($"api/sales?searchTerm={first.PhoneNumber}"))!.Items;
        // Example: same phone at 0 s gives Updated, with 1 row now "Failed". Other phone at 30 s
        // gives Duplicate, with 1 row still "Success". Other phone at 120 s gives Inserted, with 2
        // rows, the newest first and "Failed".
        Assert.Equal(expected == SyncItemOutcome.Inserted ? 2 : 1, rows.Count);
        Assert.Equal(expected == SyncItemOutcome.Duplicate ? "Success" : "Failed", rows[0].Status);
    }

    /// <summary>A revoked phone, or one never paired, may not push; revoking reaches the UI's list.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Sync_RefusesPhoneRevokedOrNeverPaired(bool pairedThenRevoked)
    {
        var ui = await host.SignedInAsync();
        var device = Station.NewId("rv");
        // In the never-paired case the UI's own token makes the pushes, for a device id that has
        // no PairedDevices row.
        var phone = ui;
        if (pairedThenRevoked)
        {
            phone = await Station.PairedPhoneAsync(host, ui, device);
            (await ui.PostAsync($"api/devices/{device}/revoke", null)).EnsureSuccessStatusCode();
            var listed = (await ui.GetFromJsonAsync<List<DeviceInfoDto>>("api/devices"))!.Single(d => d.MediaDrmId == device);
            Assert.Equal("Revoked", listed.Status);
        }
        // The single-sale endpoint and the batch endpoint are both checked, and both must answer
        // 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.PostAsJsonAsync("api/sync/sale", Station.Sale(device, "r1"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.PostAsJsonAsync("api/sync/batch", new[] { Station.Sale(device, "r2") })).StatusCode);
    }

    [Fact]
    public async Task Revoke_UnknownPhone_IsNotFound()
    {
        var ui = await host.SignedInAsync();
        // A freshly generated id was never paired, so revoking it finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await ui.PostAsync($"api/devices/{Station.NewId("none")}/revoke", null)).StatusCode);
    }

    [Fact]
    public async Task Phone_PushesConfigSimsAndSms_SeenInMirrorSnapshot()
    {
        // A phone pushes its config, SIMs and SMS, then reads the mirror snapshot back with its
        // own token.
        var ui = await host.SignedInAsync();
        var device = Station.NewId("cf");
        var phone = await Station.PairedPhoneAsync(host, ui, device);

        var config = new DeviceConfigDto
        {
            Currency = "Ar",
            Operators = [new OperatorConfigDto { Name = "Telma", IsActive = true }, new OperatorConfigDto { Name = "Airtel", IsActive = true }],
            // Two operators may name a service alike: the key is (operator, name).
            Services = [new ServiceConfigDto { OperatorName = "Telma", Name = "MVola", Type = "MOBILEMONEY", IsActive = true },
                        new ServiceConfigDto { OperatorName = "Telma", Name = "Crédit", Type = "ETOPUP", IsActive = true },
                        new ServiceConfigDto { OperatorName = "Airtel", Name = "Crédit", Type = "ETOPUP", IsActive = true }],
            ServiceOperations = [new ServiceOperationConfigDto { ServiceName = "MVola", OperationType = "CASH_IN", FeeFixed = 50 }],
        };
        (await phone.PostAsJsonAsync("api/sync/config", config)).EnsureSuccessStatusCode();
        var back = (await phone.GetFromJsonAsync<DeviceConfigDto>("api/sync/config"))!;
        // FeeFixed is compared as a decimal, hence the 50m literal. Reading it back shows the
        // config round-trips.
        Assert.Equal(50m, back.ServiceOperations.Single(o => o.ServiceName == "MVola" && o.OperationType == "CASH_IN").FeeFixed);

        (await phone.PostAsJsonAsync($"api/sync/sims/{device}",
            new[] { new SimInfoDto { LocalId = "s", SlotIndex = 0, OperatorName = "Orange", PhoneNumber = "0320000000" } })).EnsureSuccessStatusCode();
        // The join in PairedPhoneAsync sent no SIMs, so the one posted here is the only SIM on the
        // phone.
        Assert.Equal("Orange", Assert.Single((await ui.GetFromJsonAsync<DeviceDetailDto>($"api/devices/{device}"))!.Sims).OperatorName);

        var sms = new SmsTransactionDto { LocalId = "m1", DeviceMediaDrmId = device, Sender = "MVola", Body = "Recu 5000 Ar",
            SmsHash = Station.NewId("hash"), ReceivedAt = DateTime.UtcNow, Amount = 5000 };
        for (var i = 0; i < 2; i++)
            (await phone.PostAsJsonAsync("api/sync/sms-transactions", new[] { sms })).EnsureSuccessStatusCode();

        var snapshot = (await phone.GetFromJsonAsync<MirrorSnapshotDto>("api/sync/mirror-snapshot"))!;
        Assert.Single(snapshot.SmsTransactions, t => t.SmsHash == sms.SmsHash);
        Assert.Contains(snapshot.Devices, d => d.MediaDrmId == device);
        Assert.Equal(dorsaZo.Desktop.Services.LicenseCache.DeviceId, snapshot.DesktopDeviceId);
    }
}
