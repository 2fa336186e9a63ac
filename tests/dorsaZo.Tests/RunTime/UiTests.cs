/*
 * Renders single UI components through Station.Ui, not the whole app, against the running desktop,
 * to check points where the UI's code and the desktop's API must agree. Each test decides whether
 * the UI is signed in by the client it passes, and puts back what it changes: the station's cloud
 * link through KeepingTheLinkAsync, the licence flag in a finally block.
 */
using System.Reflection;
using Bunit;
using dorsaZo.Desktop;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using dorsaZo.Web.UI.Components;
using dorsaZo.Web.UI.Pages;
using dorsaZo.Web.UI.Services;
using dorsaZo.Web.UI.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using static dorsaZo.Tests.RunTime.Station;

namespace dorsaZo.Tests.RunTime;

/// <summary>The UI's own code against the running desktop, where the two must meet at run time.</summary>
[Collection("desktop")]
public class UiTests(DesktopHost host)
{
    /// <summary>
    /// Timeout for waits whose results depend on calls to the desktop.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task VerifyNow_StationNotLinked_SendsTheLicensePageToLinkIt()
    {
        await using var ui = Ui(await host.SignedInAsync());
        var needsLink = false;

        await KeepingTheLinkAsync(async () =>
        {
            // No cloud session and no stored PIN: the cloud needs the user.
            await SeedAsync(db =>
            {
                // Find rather than FindAsync, because SeedAsync takes a synchronous action.
                var cfg = db.CloudConfigs.Find(1)!;
                cfg.AccessToken = cfg.RefreshToken = cfg.ServerPinHashEncrypted = null;
            });
            (_, _, _, needsLink) = await ui.Services.GetRequiredService<WebApiClient>().VerifyNowAsync();
        });

        // Read after the link is back; the fourth value of VerifyNowAsync tells the page to link
        // the station.
        Assert.True(needsLink);
    }

    [Fact]
    public async Task Layout_SignedInOnAPublicPage_StartsSignalRAndTheBellOnThePrivatePage()
    {
        await host.SignedInAsync();
        async Task NotifyAsync()
        {
            // The notification is made through the desktop's own service, from a fresh scope of
            // its container, as the desktop raises one.
            using var scope = ApiHost.Instance!.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<dorsaZo.Desktop.Services.NotificationService>().CreateAsync(DesktopHost.Phone, "rt", "RT", "RT", "/");
        }
        await NotifyAsync();
        LicenseCache.IsDesktopEntitled = true; // the private pages are behind the licence check
        try
        {
            // No session yet: the layout first renders on a public page.
            await using var ui = Ui();
            var nav = ui.Services.GetRequiredService<NavigationManager>();
            nav.NavigateTo("/login");
            // MainLayout rendered directly, with plain text as the page body.
            var layout = ui.Render<MainLayout>(p => p.Add(l => l.Body, b => b.AddContent(0, "login")));

            // Signed in as the login page does it, then the router shows a private page in the same layout.
            await ui.Services.GetRequiredService<WebApiClient>().LoginAsync(new LoginRequest { Phone = DesktopHost.Phone, PinHash = DesktopHost.PinHash });
            nav.NavigateTo("/dashboard");
            // Rendering again with a new body mimics the router moving to a private page inside
            // the same layout instance.
            layout.Render(p => p.Add(l => l.Body, b => b.AddContent(0, "dashboard")));
            // The badge is found by its inline pointer-events:none style.
            int Badge() => int.Parse(layout.Find("span[style*='pointer-events:none']").TextContent);
            // At least the notification made above is unread.
            layout.WaitForAssertion(() => Assert.True(Badge() > 0), Wait);
            var unread = Badge();
            await NotifyAsync();

            // The second notification reaches the badge while the page stays open, which needs the
            // SignalR connection the layout started after sign-in.
            layout.WaitForAssertion(() => Assert.Equal(unread + 1, Badge()), Wait);
        }
        finally { LicenseCache.IsDesktopEntitled = false; }
    }

    [Fact]
    public void PairDialog_NoCodeComesBack_ShowsTheErrorInsteadOfTheProgressBar()
    {
        using var ui = Ui(); // no session: the desktop refuses the code

        // The dialog asks for its code on first render, without a session.
        var dialog = ui.Render<PairDeviceDialog>();

        dialog.WaitForAssertion(() => Assert.Contains("Erreur lors de la génération du code.", dialog.Markup), Wait);
        // The progress bar must be gone once the error is shown.
        Assert.Empty(dialog.FindComponents<FluentProgressBar>());
    }

    [Fact]
    public async Task Activation_MvolaNumberTypedWith261_CanPay()
    {
        await using var ui = Ui(await host.SignedInAsync());
        var page = ui.Render<DesktopActivation>();
        page.WaitForAssertion(() => Assert.Contains("Choisissez une offre", page.Markup), Wait);
        // The MVola card, which no button of the page opens yet.
        var startPayment = typeof(DesktopActivation).GetMethod("StartPaymentAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Invoked on the renderer's thread with the offer kind, which opens the payment card.
        await page.InvokeAsync(() => (Task)startPayment.Invoke(page.Instance, ["DesktopCloud"])!);
        page.Render();
        // When the page offers known numbers in a select, choosing the empty value switches to
        // typing one.
        if (page.FindAll("select").Count > 0) page.Find("select").Change(""); // "Saisir un autre numéro…"

        var input = page.FindComponent<FluentTextInput>();
        // The number goes through ValueChanged as the input would raise it, with the +261 prefix
        // and spaces.
        await page.InvokeAsync(() => input.Instance.ValueChanged.InvokeAsync("+261 34 12 345 67"));

        // The Payer button is enabled only if the number was accepted in that form.
        Assert.False(page.FindComponents<FluentButton>().Single(b => b.Markup.Contains("Payer")).Instance.Disabled);
    }
}
