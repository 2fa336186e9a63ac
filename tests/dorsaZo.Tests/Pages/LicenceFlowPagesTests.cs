/*
 * Walks the pages a station goes through before it holds a licence, filling and clicking them
 * through PageContext's helpers while the licence server keeps refusing. Each test checks both
 * what the page shows and where navigation lands; /activate recurs as the page that any page
 * behind the licence sends the user to. Tests that change the station's cloud link read the
 * CloudConfigs row first and write it back afterwards, since later tests depend on it.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using Bunit;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace dorsaZo.Tests.Pages;

/// <summary>The pages before the licence: onboarding, sign-in, offers, trial, success, activation, cloud link.
/// The licence stays refused by the cloud stand-in throughout.</summary>
public class LicenceFlowPagesTests(DesktopHost host) : PageContext(host)
{
    /// <summary>
    /// Start of the refusal message, matched as a substring, so longer messages such as the
    /// activation error also contain it.
    /// </summary>
    private const string Refused = "Le serveur de licences n'émet aucune licence";
    /// <summary>
    /// Six-digit suffix so the phone and login name created here differ from accounts other runs
    /// left in the same database.
    /// </summary>
    private readonly string _tag = Random.Shared.Next(100000, 999999).ToString();

    [Fact]
    public async Task Onboarding_CreatesTheStationAccount_ThenGoesToTheOffers()
    {
        // The account of this station becomes the new one: put the shared one back after.
        PropertyValues? saved = null;
        // Clone copies the row's current values before onboarding overwrites them; SetValues in
        // the finally block writes them back.
        await DesktopHost.DbAsync(async db => saved = db.Entry((await db.CloudConfigs.FindAsync(1))!).CurrentValues.Clone());
        try
        {
            var app = Open("/onboarding");
            Type(app, "Numéro de téléphone", "0349" + _tag);
            Type(app, "Code PIN (4 à 10 chiffres)", "5678");
            Type(app, "Identifiant de connexion (optionnel)", "kiosque" + _tag);
            Click(app, "Créer mon compte");

            WaitForPath(app, "/onboarding/offers");
            WaitForText(app, "Choisissez votre offre");
            // The login sends the SHA-256 of the PIN in Base64; success shows the new account
            // answers to the optional login name and that PIN.
            var login = await Host.Http.PostAsJsonAsync("api/auth/login", new LoginRequest
                { Phone = "kiosque" + _tag, PinHash = Convert.ToBase64String(SHA256.HashData("5678"u8)) });
            login.EnsureSuccessStatusCode();
        }
        finally
        {
            // Runs even when the test fails, so a broken onboarding leaves no other test linked to
            // the new account.
            await DesktopHost.DbAsync(async db => db.Entry((await db.CloudConfigs.FindAsync(1))!).CurrentValues.SetValues(saved!));
        }
    }

    [Fact]
    public async Task Login_RefusesAWrongPin_ThenSignsIn_AndSendsTheUnlicensedStationToActivate()
    {
        (await Host.SignedInAsync()).Dispose();
        var app = Open("/login");
        Type(app, "Numéro ou identifiant", DesktopHost.Phone);
        Type(app, "Code PIN", "0000");
        Click(app, "Se connecter");
        // A wrong PIN keeps the form on /login with the error shown, then the right PIN is typed
        // into the same form.
        WaitForText(app, "Identifiant ou PIN incorrect.");

        Type(app, "Code PIN", DesktopHost.Pin);
        Click(app, "Se connecter");

        // A correct sign-in on an unlicensed station lands on /activate, where the refusal is
        // shown.
        WaitForPath(app, "/activate");
        WaitForText(app, Refused);
    }

    [Fact]
    public async Task OffersTrialSuccess_ShowPrices_TheTrialIsRefused_AndSuccessLeadsBackBehindTheLicence()
    {
        await SignInAsync();
        var app = Open("/onboarding/offers");
        // Formatted with N0 in the test's culture, so the expected text has the same group
        // separator the page is expected to use.
        WaitForText(app, $"{150000:N0} Ar / une fois");
        Assert.Contains($"{5000:N0} Ar / mois", Text(app));
        WaitForText(app, Refused);

        // The offers sell an activation code, which the licence server refuses.
        Click(app, "Acheter");
        // Any code will do: the licence server refuses every activation, and the page adds its own
        // suffix to that message.
        Type(app, "Code", "ABCD-EFGH-IJKL");
        Click(app, "Activer");
        WaitForText(app, Refused + " : activation impossible.");
        Click(app, "Annuler");

        Click(app, "Essayer gratuitement");
        // The trial button carries the offer kind in the query string.
        WaitForPath(app, "/onboarding/trial?kind=DesktopLocal");
        Click(app, "Démarrer l'essai");
        WaitForText(app, Refused);
        // A refused trial must not grant the licence locally either.
        Assert.False(LicenseCache.IsDesktopEntitled);

        // Opened directly, since a refused trial never navigates here; the success text still
        // shows from the query alone.
        app = Open("/onboarding/success?mode=trial&kind=DesktopLocal");
        WaitForText(app, "Essai activé !");
        Click(app, "Commencer");
        // "Commencer" heads to a page behind the licence, which still redirects to /activate.
        WaitForPath(app, "/activate");
    }

    [Fact]
    public async Task Activate_ShowsTheOffers_AndAnMvolaPaymentStaysPending()
    {
        await SignInAsync();
        var app = Open("/activate");
        WaitForText(app, "Activez votre Desktop");
        WaitForText(app, "Choisissez une offre");
        Assert.Contains(Refused, Text(app));

        Click(app, "Acheter");
        WaitForText(app, "Choisissez le numéro MVola");
        // Typed with spaces, as a user would enter it.
        Type(app, "Numéro MVola à débiter", "034 12 345 67");
        Click(app, $"Payer {150000:N0} Ar");

        WaitForText(app, "En attente de validation MVola");
        // Nothing validates the payment here, so rechecking leaves it pending and the licence flag
        // off.
        Click(app, "Re-vérifier");
        Assert.Contains("En attente de validation MVola", Text(app));
        Assert.False(LicenseCache.IsDesktopEntitled);
    }

    [Fact]
    public async Task LicenseLink_SignsTheStationInToTheCloud_ThenGoesToTheLicence()
    {
        (await Host.SignedInAsync()).Dispose();
        string? cloudToken = null;
        // Kept to show that the link step below replaced the station's cloud access token.
        await DesktopHost.DbAsync(async db => cloudToken = (await db.CloudConfigs.FindAsync(1))!.AccessToken);
        var app = Open("/license/link");
        // The form arrives filled with the station's account phone, so only the PIN is typed.
        app.WaitForAssertion(() => Assert.Equal(DesktopHost.Phone, Field(app, "Numéro de téléphone").GetAttribute("value")));
        Type(app, "Code PIN", DesktopHost.Pin);
        Click(app, "Se connecter");

        // /license sits behind the licence, which the stand-in still refuses.
        WaitForPath(app, "/activate");
        await DesktopHost.DbAsync(async db => Assert.NotEqual(cloudToken, (await db.CloudConfigs.FindAsync(1))!.AccessToken));
    }
}
