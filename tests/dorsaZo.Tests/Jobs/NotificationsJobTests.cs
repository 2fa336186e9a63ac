/*
 * Checks the notifications the station raises on its own: pairing a phone and a phone's end of
 * sync each produce one, which the UI lists and marks read. Other tests check that repeated sync
 * completions keep a single notification. They also check that read and read-all reach only the
 * signed-in account's notifications, using rows inserted straight into the database.
 */
using System.Net;
using System.Net.Http.Json;
using dorsaZo.Core.Entities;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;

namespace dorsaZo.Tests.Jobs;

/// <summary>Job 7: notifications made by the station's events, listed and marked read by the UI.</summary>
[Collection("desktop")]
public class NotificationsJobTests(DesktopHost host)
{
    private static async Task<List<NotificationDto>> ListAsync(HttpClient ui)
        => (await ui.GetFromJsonAsync<List<NotificationDto>>("api/notifications"))!;

    [Fact]
    public async Task Notifications_FromPairingAndSync_ListedAndRead()
    {
        var ui = await host.SignedInAsync();
        var device = Station.NewId("nt");
        var phone = await Station.PairedPhoneAsync(host, ui, device);
        (await phone.PostAsJsonAsync("api/sync/complete", new SyncCompleteRequest { TotalCount = 3 })).EnsureSuccessStatusCode();

        var listed = await ListAsync(ui);
        // The pairing notification names the device id in its message and points to the devices
        // route.
        var paired = Assert.Single(listed, n => n.Type == "device_paired" && n.Message.Contains(device));
        Assert.Equal("/devices", paired.ActionRoute);
        var synced = Assert.Single(listed, n => n.Type == "sync_complete");
        // The count of 3 sent by the phone appears in the message, and a new notification starts
        // unread.
        Assert.Equal(("3 ventes synchronisées", false), (synced.Message, synced.IsRead));

        (await ui.PostAsync($"api/notifications/{synced.Id}/read", null)).EnsureSuccessStatusCode();
        Assert.True((await ListAsync(ui)).Single(n => n.Id == synced.Id).IsRead);
    }

    /// <summary>A phone's end of sync keeps one notification of its kind; an empty sync makes none.</summary>
    [Theory]
    [InlineData(1, "1 vente synchronisée")]
    [InlineData(0, "2 ventes synchronisées")]
    public async Task SyncComplete_KeepsOneNotification(int count, string expected)
    {
        var ui = await host.SignedInAsync();
        await ui.PostAsJsonAsync("api/sync/complete", new SyncCompleteRequest { TotalCount = 2 });
        // Traced: 2 then 1 leaves one notification reading "1 vente synchronisée", in the
        // singular. 2 then 0 leaves the one made for the 2.
        await ui.PostAsJsonAsync("api/sync/complete", new SyncCompleteRequest { TotalCount = count });
        Assert.Equal(expected, Assert.Single(await ListAsync(ui), n => n.Type == "sync_complete").Message);
    }

    /// <summary>Read marks one notification of the account; read-all marks all of them and no other
    /// account's, whose ids are not found.</summary>
    [Fact]
    public async Task ReadState_StaysWithinTheAccount()
    {
        var ui = await host.SignedInAsync();
        WebNotification Note(string phone) => new()
            { Id = Guid.NewGuid(), AccountPhone = phone, Type = "test", Title = "t", Message = "m" };
        var (mine1, mine2, theirs) = (Note(DesktopHost.Phone), Note(DesktopHost.Phone), Note("0329999999"));
        // Two rows belong to the signed-in account and one to another phone; they are added
        // directly so that their ids are known.
        await DesktopHost.DbAsync(db => { db.Notifications.AddRange(mine1, mine2, theirs); return Task.FromResult(0); });

        // Another account's id answers 404, as if it did not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await ui.PostAsync($"api/notifications/{theirs.Id}/read", null)).StatusCode);
        (await ui.PostAsync($"api/notifications/{mine1.Id}/read", null)).EnsureSuccessStatusCode();
        var listed = await ListAsync(ui);
        Assert.Equal((true, false), (listed.Single(n => n.Id == mine1.Id).IsRead, listed.Single(n => n.Id == mine2.Id).IsRead));
        Assert.DoesNotContain(listed, n => n.Id == theirs.Id);

        (await ui.PostAsync("api/notifications/read-all", null)).EnsureSuccessStatusCode();
        Assert.True((await ListAsync(ui)).Single(n => n.Id == mine2.Id).IsRead);
        // The other account's row is read from the database because the list never shows it.
        Assert.False(await DesktopHost.DbAsync(async db => (await db.Notifications.FindAsync(theirs.Id))!.IsRead));
    }
}
