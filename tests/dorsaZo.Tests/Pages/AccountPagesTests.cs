/*
 * Renders the account pages with bUnit through the PageContext helpers. Each test signs in, calls
 * Entitle, opens a route and then waits for French text or a path. Side effects are checked
 * outside the page, through a separate signed-in API client, the database or the TokenCache
 * service. Any data a test writes to the shared database or preferences is put back in a finally
 * block.
 */
using System.Net;
using System.Net.Http.Json;
using Bunit;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using dorsaZo.Web.UI.Services;
using Microsoft.Extensions.DependencyInjection;

namespace dorsaZo.Tests.Pages;

/// <summary>Licence, billing, no-licence, settings and profile pages (behind the licence: the flag is set here).</summary>
public class AccountPagesTests(DesktopHost host) : PageContext(host)
{
    [Fact]
    public async Task License_ShowsNoDesktopOffer_WithPrices_VerifiesWithTheCloud_AndLeadsToActivation()
    {
        await SignInAsync();
        Entitle();
        var app = Open("/license");
        WaitForText(app, "Aucune offre Desktop active sur ce poste.");
        // The prices are formatted with N0 in the test's current culture, so the check assumes the
        // page formats them the same way.
        Assert.Contains($"{150000:N0} Ar, paiement unique", Text(app));
        Assert.Contains($"À partir de {5000:N0} Ar / mois", Text(app));

        Click(app, "Vérifier maintenant");
        // The test waits until the button label is back after the check with the cloud, then makes
        // sure no load error was shown.
        app.WaitForAssertion(() => Assert.Contains("Vérifier maintenant", Text(app)));
        Assert.DoesNotContain("Impossible de charger", Text(app));

        Click(app, "Passer à DesktopCloud");
        WaitForPath(app, "/activate?from=license");
        WaitForText(app, "← Retour à la licence");
    }

    [Fact]
    public async Task Billing_ListsThePaymentsTheCloudConfirmed()
    {
        // A confirmed payment is seeded straight into the database, so the billing page has a row
        // to list.
        var payment = new DesktopPaymentTransaction
        {
            Id = Guid.NewGuid(), Amount = 25000, MobileMoneyOperator = "MVola", ConfirmedAt = DateTime.UtcNow,
            PeriodStart = DateTime.UtcNow, PeriodEnd = DateTime.UtcNow.AddMonths(1)
        };
        await DesktopHost.DbAsync(db => { db.PaymentTransactions.Add(payment); return Task.CompletedTask; });
        try
        {
            await SignInAsync();
            Entitle();
            var app = Open("/billing");

            WaitForText(app, "Historique des paiements");
            var row = Text(app);
            Assert.Contains($"{25000:N0} Ar", row);
            Assert.Contains("MVola", row);
        }
        finally
        {
            // The payment is removed even if an assertion fails, so later tests that share the
            // database do not see it.
            await DesktopHost.DbAsync(db => { db.PaymentTransactions.Remove(payment); return Task.CompletedTask; });
        }
    }

    [Fact]
    public async Task NoLicense_SendsTheUserToActivate()
    {
        await SignInAsync();
        Entitle();
        var app = Open("/no-license");
        WaitForText(app, "Aucune licence active");

        Click(app, "Activer une licence");

        WaitForPath(app, "/activate");
    }

    [Fact]
    public async Task Settings_ShowsTheAccount_SavesTheTrayChoice_AndChecksForUpdates()
    {
        await SignInAsync();
        Entitle();
        // A second client reads the stored preference from the server, apart from what the page
        // shows.
        using var api = await Host.SignedInAsync();
        var app = Open("/settings");
        WaitForText(app, DesktopHost.Phone);
        try
        {
            // The test finds the settings row with the tray label, then toggles its fluent-switch
            // off.
            Act(app, () => app.FindAll(".set-row").Single(r => r.TextContent.Contains("Garder dans la zone de notification"))
                .QuerySelector("fluent-switch")!, toggle => toggle.Change(false));
            // The async assertion polls until the server reports MinimizeToTray as false.
            await app.WaitForAssertionAsync(async () =>
                Assert.False((await api.GetFromJsonAsync<ShopPrefsDto>("api/subscription/shop-prefs"))!.MinimizeToTray));
        }
        finally
        {
            // MinimizeToTray is set back to true for the tests that follow.
            await api.PutAsJsonAsync("api/subscription/shop-prefs", new ShopPrefsUpdateDto { MinimizeToTray = true });
        }

        Click(app, "Vérifier les mises à jour");
        var installed = (await api.GetFromJsonAsync<UpdateInfoDto>("api/info/update"))!.Version;
        // The page must show the installed version read from the API as well as the up-to-date
        // message.
        WaitForText(app, "Vous êtes à jour"); // the cloud stand-in offers the same version
        WaitForText(app, installed);
    }

    [Fact]
    public async Task Profile_ShowsTheAccount_AndSigningOutRevokesTheSession()
    {
        await SignInAsync();
        Entitle();
        // The refresh token is captured before signing out, so it can be replayed afterwards.
        var refresh = Services.GetRequiredService<TokenCache>().Refresh;
        var app = Open("/profile");
        WaitForText(app, "Non connecté");
        Assert.Contains(DesktopHost.Phone, Text(app));

        Click(app, "Se déconnecter");

        WaitForPath(app, "/login");
        // Signing out clears the access token locally. The old refresh token is then refused with
        // 401, which shows the session was also ended on the server.
        Assert.Null(Services.GetRequiredService<TokenCache>().Access);
        var again = await Host.Http.PostAsJsonAsync("api/auth/refresh", new RefreshTokenRequest { RefreshToken = refresh! });
        Assert.Equal(HttpStatusCode.Unauthorized, again.StatusCode);
    }
}
