using System.Net.Http.Headers;
using System.Net.Http.Json;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using Microsoft.Extensions.DependencyInjection;

namespace dorsaZo.Tests.Jobs;

/// <summary>What the job tests share: the running desktop's database, phones paired as the join flow
/// pairs them, sales as phones push them, and the station linked to the cloud stand-in.</summary>
internal static class Station
{
    public static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..10];

    public static HttpClient Client(DesktopHost host, string token) => new()
    {
        BaseAddress = host.Http.BaseAddress,
        DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
    };

    /// <summary>A phone paired with this station earlier (a licence was in force then) joins again
    /// with a pairing code the UI shows, as a phone does; the client carries the token join gives it.</summary>
    public static async Task<HttpClient> PairedPhoneAsync(DesktopHost host, HttpClient ui, string mediaDrmId,
        DateTime? pairedAt = null)
    {
        await DesktopHost.DbAsync(db => Task.FromResult(db.PairedDevices.Add(new PairedDevice
        {
            MediaDrmId = mediaDrmId, AccountPhone = DesktopHost.Phone, DeviceName = "Phone " + mediaDrmId,
            PairedAt = pairedAt ?? DateTime.UtcNow.AddDays(-30),
        })));
        var code = await ui.PostAsync("api/devices/pairing-code", null);
        var pairing = (await code.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<PairingCodeResponse>())!;
        var join = await host.Http.PostAsJsonAsync("api/devices/join", new JoinAccountRequest
        {
            PairingCode = pairing.Code, DeviceMediaDrmId = mediaDrmId, DeviceName = "Phone " + mediaDrmId,
        });
        var tokens = (await join.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>())!;
        return Client(host, tokens.AccessToken);
    }

    public static SaleDto Sale(string device, string localId, decimal amount = 1000, DateTime? at = null) => new()
    {
        LocalId = localId, DeviceMediaDrmId = device, ServiceName = "MVola", OperatorName = "Telma",
        ProductType = "MOBILEMONEY", OperationType = "CASH_IN", PhoneNumber = "034" + Random.Shared.Next(1000000, 9999999),
        CustomerName = "Client", Amount = amount, Fees = 100, Status = "Success", Reference = "REF-" + localId,
        CreatedAt = at ?? DateTime.UtcNow,
    };

    public static async Task<List<SyncItemResult>> PushAsync(HttpClient phone, params SaleDto[] sales)
    {
        var r = await phone.PostAsJsonAsync("api/sync/batch", sales.ToList());
        return (await r.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SyncPushResult>())!.Items;
    }

    /// <summary>Links the station to the cloud stand-in with the local account, taking it over if
    /// another desktop holds it, as the License page's link does.</summary>
    public static async Task LinkCloudAsync(DesktopHost host)
    {
        var r = await host.Http.PostAsJsonAsync("api/info/cloud-login", new CloudLoginRequest
            { Phone = DesktopHost.Phone, PinHash = DesktopHost.PinHash, Takeover = true });
        r.EnsureSuccessStatusCode();
    }

    /// <summary>A client of the cloud stand-in signed in to the account, as this desktop or another.</summary>
    public static async Task<HttpClient> CloudAsync(string? desktopId = null)
    {
        var cloud = new HttpClient { BaseAddress = new Uri(DesktopHost.CloudUrl) };
        var r = await cloud.PostAsJsonAsync("api/auth/login", new LoginRequest
        {
            Phone = DesktopHost.Phone, PinHash = DesktopHost.PinHash,
            DesktopDeviceId = desktopId ?? LicenseCache.DeviceId!, Takeover = true,
        });
        var tokens = (await r.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>())!;
        cloud.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        return cloud;
    }

    /// <summary>Polls until the condition holds, or fails after the timeout.</summary>
    public static async Task Eventually(Func<Task<bool>> condition, int seconds, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > until) Assert.Fail("Timed out waiting for: " + what);
            await Task.Delay(250);
        }
    }
}
