/*
 * Tests the phones list, its pairing dialog and one phone's detail page with bUnit, seeding
 * phones, SIMs and sales through SeedPhoneAsync and the database. xUnit creates a new instance for
 * each test, so _tag differs per test, and the names built from it cannot be confused with rows
 * left by other tests.
 */
using System.Net.Http.Json;
using Bunit;
using dorsaZo.Core.Entities;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Tests.Pages;

/// <summary>The phones list with its pair dialog, and one phone's page.</summary>
public class DevicesPagesTests(DesktopHost host) : PageContext(host)
{
    /// <summary>
    /// The tag is the first six hex characters of a new Guid.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..6];

    [Fact]
    public async Task Devices_ListsPairedPhones_AndThePairDialogShowsTheCodeAPhoneJoinsWith()
    {
        // Paired earlier: the licence, refused here, is not asked again when it joins anew.
        var phone = await SeedPhoneAsync("Tel " + _tag);
        await SignInAsync();
        Entitle();
        var app = Open("/devices");
        WaitForText(app, "Tel " + _tag);

        Click(app, "Lier un téléphone");
        // The code is read from the dialog with its spaces removed and must be exactly six digits.
        var code = app.WaitForElement(".qr-code fluent-text[font]").TextContent.Replace(" ", "");
        Assert.Matches("^[0-9]{6}$", code);

        // The seeded phone joins with that code, and the open dialog must then switch to its
        // success message with no further action in the page.
        var join = await Host.Http.PostAsJsonAsync("api/devices/join", new JoinAccountRequest
            { PairingCode = code, DeviceMediaDrmId = phone.MediaDrmId, DeviceName = "Tel " + _tag + " bis" });
        join.EnsureSuccessStatusCode();

        WaitForText(app, "Téléphone lié !");
        Click(app, "Voir les appareils");
        WaitForText(app, "Tel " + _tag + " bis");
    }

    [Fact]
    public async Task DeviceDetail_ShowsThePhoneItsSimsAndSales_AndRevokesIt()
    {
        var phone = await SeedPhoneAsync("Tel " + _tag, new SaleRecord
            { CustomerName = "Client " + _tag, Amount = 4500, Status = "Success", ServiceName = "MVola" });
        await DesktopHost.DbAsync(db =>
        {
            db.DeviceSims.Add(new DeviceSim
            {
                Id = Guid.NewGuid(), DeviceMediaDrmId = phone.MediaDrmId, SlotIndex = 1,
                OperatorName = "Yas", PhoneNumber = "0381112233", LocalId = "sim-" + _tag
            });
            return Task.CompletedTask;
        });
        await SignInAsync();
        Entitle();
        var app = Open("/devices/" + phone.MediaDrmId);

        WaitForText(app, "Client " + _tag);
        Assert.Contains("SIM 2 : Yas — 0381112233", Text(app));
        Assert.Contains("En ligne", Text(app));

        Click(app, "Dissocier cet appareil");

        WaitForText(app, "Appareil révoqué avec succès.");
        Assert.Contains("Révoqué", Text(app));
        // After the page reports success, the database row itself must read "Revoked".
        await DesktopHost.DbAsync(async db => Assert.Equal("Revoked",
            (await db.PairedDevices.SingleAsync(d => d.MediaDrmId == phone.MediaDrmId)).Status));
    }

    [Fact]
    public async Task Devices_ChipsSortPhonesBySeenLately_OutOfReach_OrRevoked()
    {
        var seen = await SeedPhoneAsync("Vu " + _tag);
        var away = await SeedPhoneAsync("Loin " + _tag);
        var gone = await SeedPhoneAsync("Parti " + _tag);
        // "away" was last seen two hours ago and "gone" is revoked, while "seen" keeps the state
        // it was seeded with.
        await DesktopHost.DbAsync(async db =>
        {
            (await db.PairedDevices.FindAsync(away.MediaDrmId))!.LastSeenAt = DateTime.UtcNow.AddHours(-2);
            (await db.PairedDevices.FindAsync(gone.MediaDrmId))!.Status = "Revoked";
        });
        await SignInAsync();
        Entitle();
        var app = Open("/devices");
        WaitForText(app, "Parti " + _tag);

        foreach (var (chip, shown) in new[] { ("À jour", "Vu "), ("Hors de portée", "Loin "), ("Révoqués", "Parti ") })
        {
            // Chip labels are followed by " · ", so the click matches the chip and not some other
            // text.
            Click(app, chip + " · ");
            app.WaitForAssertion(() =>
            {
                foreach (var name in new[] { "Vu ", "Loin ", "Parti " })
                    Assert.Equal(name == shown, Text(app).Contains(name + _tag));
            });
        }
    }
}
