using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace dorsaZo.Tests.Jobs;

/// <summary>Job 8: the cloud sync loop, the LAN presence broadcast and the hub's presence registry.</summary>
[Collection("desktop")]
public class BackgroundJobTests(DesktopHost host)
{
    /// <summary>Woken by a sync request, the loop reconnects with its stored refresh token, revokes the phone
    /// revoked in the cloud and pulls the cloud's sales. The mirror upload needs a verified licence,
    /// which can't be had here, so the cloud keeps the backup it had.</summary>
    [Fact]
    public async Task SyncLoop_Reconnects_ReconcilesRevokedPhone_AndPullsSales()
    {
        await host.SignedInAsync();
        await Station.LinkCloudAsync(host);
        var cloud = await Station.CloudAsync();
        var (pulled, revoked) = (Station.NewId("pull"), Station.NewId("rvk"));
        var pairedAt = DateTime.UtcNow.Date.AddDays(-3);
        await DesktopHost.DbAsync(db => Task.FromResult(db.PairedDevices.Add(new PairedDevice
            { MediaDrmId = revoked, AccountPhone = DesktopHost.Phone, DeviceName = "Old", PairedAt = pairedAt })));

        var backup = new MirrorSnapshotDto
        {
            DesktopDeviceId = "backup-made-by-the-test",
            Devices = [new() { MediaDrmId = pulled, DeviceName = "Cloud phone", PairedAt = pairedAt },
                       new() { MediaDrmId = revoked, DeviceName = "Old", PairedAt = pairedAt }],
            Sales = [Station.Sale(pulled, "from-cloud", 4200)],
        };
        (await cloud.PostAsJsonAsync("api/mirror/stage", backup)).EnsureSuccessStatusCode();
        (await cloud.PostAsync("api/mirror/commit", null)).EnsureSuccessStatusCode();
        (await cloud.PostAsync($"api/devices/{revoked}/revoke", null)).EnsureSuccessStatusCode();
        // The cloud access token is gone: the loop must reconnect.
        await DesktopHost.DbAsync(db => db.CloudConfigs.ExecuteUpdateAsync(s => s
            .SetProperty(c => c.AccessToken, (string?)null).SetProperty(c => c.TokenExpiresAt, (DateTime?)null)));

        LicenseCache.RequestSync();
        await Station.Eventually(() => DesktopHost.DbAsync(async db =>
            (await db.PairedDevices.AsNoTracking().SingleAsync(d => d.MediaDrmId == revoked)).Status == "Revoked"
            && await db.SaleRecords.AnyAsync(s => s.DeviceMediaDrmId == pulled && s.LocalId == "from-cloud" && s.Amount == 4200)
            && (await db.CloudConfigs.AsNoTracking().SingleAsync()).AccessToken != null), 60, "the sync loop's cycle");

        var kept = (await cloud.GetFromJsonAsync<MirrorSnapshotDto>("api/mirror/restore"))!;
        Assert.Equal("backup-made-by-the-test", kept.DesktopDeviceId);
    }

    /// <summary>The station broadcasts only once it has a LAN address: on a machine (or network namespace)
    /// with loopback alone there is nothing to receive, and the test is skipped.</summary>
    [LanFact]
    public async Task PresenceBroadcast_TellsTheLanWhereTheStationIs()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, DesktopPresenceService.UdpPort));
        var received = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Matches($@"^EFA\|{LicenseCache.DeviceId}\|\d+\.\d+\.\d+\.\d+\|{App.ApiPort}$", Encoding.UTF8.GetString(received.Buffer));
    }

    [Fact]
    public async Task HubConnection_ListsThePhoneAsPresent_UntilItLeaves()
    {
        var ui = await host.SignedInAsync();
        var device = Station.NewId("hub");
        var presence = ApiHost.Instance!.Services.GetRequiredService<DevicePresenceRegistry>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Http.BaseAddress!, $"hubs/sync?deviceId={device}"),
                o => o.AccessTokenProvider = () => Task.FromResult(ui.DefaultRequestHeaders.Authorization!.Parameter))
            .Build();
        await hub.StartAsync();
        await Station.Eventually(() => Task.FromResult(presence.ConnectedDeviceIds().Contains(device)), 5, "the phone present");
        await hub.StopAsync();
        await Station.Eventually(() => Task.FromResult(!presence.ConnectedDeviceIds().Contains(device)), 5, "the phone gone");
    }
}

public sealed class LanFactAttribute : FactAttribute
{
    public LanFactAttribute()
    {
        if (!NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork)))
            Skip = "No LAN address here (loopback only): the station has nothing to broadcast.";
    }
}
