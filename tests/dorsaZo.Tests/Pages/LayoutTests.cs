/*
 * Drives the whole app through PageContext to check MainLayout's routing guard, its notification
 * bell and its sidebar against the running desktop. The routing theory sets a session state in
 * TokenCache and the licence flag in LicenseCache, opens a path, then waits for where the
 * navigation manager ends up. The bell test seeds two notifications straight into the database and
 * compares the badge with the unread count the API reports, before and after opening one and
 * marking all read. The sidebar test checks the active item, the account phone and sign-out, which
 * also empties the access token.
 */
using System.Net.Http.Json;
using System.Text;
using Bunit;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using dorsaZo.Web.UI.Services;
using Microsoft.Extensions.DependencyInjection;

namespace dorsaZo.Tests.Pages;

/// <summary>MainLayout: where a visit lands, the header's notification bell, the sidebar.</summary>
public class LayoutTests(DesktopHost host) : PageContext(host)
{
    /// <summary>A session token whose lifetime is over (the layout reads only its "exp").</summary>
    private static readonly string ExpiredToken = "e30." +
        Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"exp\":1000000000}")).TrimEnd('=') + ".x";

    /// <summary>
    /// Each row gives the path opened, a session state (none, signed in, or an expired access token
    /// with no, a valid or a refused refresh token), whether the licence is granted, and the path
    /// expected. For example the expired+refresh row opens /sales and stays there, because the
    /// expired token is renewed rather than the user being sent to sign in.
    /// </summary>
    [Theory]
    [InlineData("/dashboard", "signed-in", false, "/activate")] // the licence is refused: private pages wait on /activate
    [InlineData("/login", "none", false, "/login")]             // sign-in stays reachable meanwhile
    [InlineData("/sales", "none", true, "/login")]
    [InlineData("/sales", "expired", true, "/login")]           // expired, and nothing to renew it with
    [InlineData("/sales", "expired+refresh", true, "/sales")]   // renewed on the next call instead
    [InlineData("/sales", "expired+revoked", true, "/login?expired=1")] // the renewal refused: signed out, told why
    [InlineData("/", "signed-in", true, "/dashboard")]
    [InlineData("/", "none", true, "/login")]
    public async Task Visit_LandsWhereTheLicenceAndTheSessionAllow(string path, string session, bool entitled, string expected)
    {
        // Taken from the same service container the app renders with, so the tokens loaded below
        // are the ones the layout reads.
        var tokens = Services.GetRequiredService<TokenCache>();
        (await Host.SignedInAsync()).Dispose(); // the station has its account
        // Every state but none starts from a real sign-in; the expired states then replace only
        // the access token, each with its own refresh token.
        if (session != "none") await SignInAsync();
        if (session == "expired") tokens.Load(ExpiredToken, null);
        // tokens.Refresh is read before Load runs, so it passes the refresh token from the sign-in
        // just above, which is still valid.
        if (session == "expired+refresh") tokens.Load(ExpiredToken, tokens.Refresh);
        // A refresh token the desktop never issued, so the renewal is refused.
        if (session == "expired+revoked") tokens.Load(ExpiredToken, "revoked-refresh-token");
        // The flag is static and shared by all tests; PageContext puts its earlier value back on
        // dispose.
        LicenseCache.IsDesktopEntitled = entitled;

        var app = Open(path);

        // The guard can redirect after the first render, so the path is waited for rather than
        // read once.
        WaitForPath(app, expected);
        if (session == "expired+revoked") WaitForText(app, "Votre session a expiré. Reconnectez-vous.");
        if (session == "expired+refresh")
        {
            // Text of the sales page itself, which shows the page rendered and not only that the
            // URL stayed.
            WaitForText(app, "Plus de filtres");
            // The renewal must have replaced the expired access token in TokenCache; retried
            // because it happens on the page's first call.
            app.WaitForAssertion(() => Assert.NotEqual(ExpiredToken, tokens.Access));
        }
    }

    [Fact]
    public async Task Bell_CountsUnread_OpensOne_ToItsPage_AndMarksAllRead()
    {
        // A random suffix keeps these titles apart from other tests' notifications; the second
        // title starts with "Autre ", so only one row starts with the bare title.
        var title = "Avis " + Guid.NewGuid().ToString("N")[..6];
        await DesktopHost.DbAsync(db =>
        {
            // Two notifications for the station's account, each with its own route: one is opened
            // to check navigation, the other is left for "Tout marquer lu".
            foreach (var (t, route) in new[] { (title, "/devices"), ("Autre " + title, "/export") })
                db.Notifications.Add(new WebNotification { Id = Guid.NewGuid(), AccountPhone = DesktopHost.Phone,
                    Type = "device_paired", Title = t, Message = "Un téléphone a été lié", ActionRoute = route });
            return Task.CompletedTask;
        });
        await SignInAsync();
        Entitle();
        using var api = await Host.SignedInAsync();
        // Reads the unread count from the API, apart from the UI, so the badge and the server's
        // state can be checked against each other.
        async Task<int> UnreadAsync() => (await api.GetFromJsonAsync<List<NotificationDto>>("api/notifications"))!.Count(n => !n.IsRead);
        // Taken after seeding because earlier tests may have left notifications too; the badge
        // must show this number, not 2.
        var unread = await UnreadAsync();
        var app = Open("/dashboard");

        // The badge is the span right after the bell button inside the header.
        app.WaitForAssertion(() => Assert.Equal(unread.ToString(), app.Find("header [title='Notifications'] + span").TextContent));
        Act(app, () => app.Find("header [title='Notifications']"), bell => bell.Click());
        // bUnit marks elements with an onclick handler by a blazor:onclick attribute; the
        // backslash escapes its colon in the CSS selector.
        Act(app, () => app.FindAll("[blazor\\:onclick]").Single(e => e.TextContent.StartsWith(title)), row => row.Click());

        WaitForPath(app, "/devices");
        // Opening one notification marks only that one read, so the server's count drops by
        // exactly one.
        await app.WaitForAssertionAsync(async () => Assert.Equal(unread - 1, await UnreadAsync()));

        Act(app, () => app.Find("header [title='Notifications']"), bell => bell.Click());
        Click(app, "Tout marquer lu");
        await app.WaitForAssertionAsync(async () => Assert.Equal(0, await UnreadAsync()));
        // With nothing unread the badge span is not rendered at all, rather than showing 0.
        app.WaitForAssertion(() => Assert.Empty(app.FindAll("header [title='Notifications'] + span")));
    }

    [Fact]
    public async Task Sidebar_MarksTheCurrentPage_ShowsTheAccount_AndItsMenuSignsOut()
    {
        await SignInAsync();
        Entitle();
        var app = Open("/export");

        // Only the entry of the page opened, /export, carries the active class.
        app.WaitForAssertion(() => Assert.Equal("Export", app.Find(".sidebar-nav-item.active").TextContent.Trim()));
        Assert.Contains(DesktopHost.Phone, app.Find(".sidebar-profile").TextContent);

        // The layout closes the menu once more when its first load ends: open it until its item is there.
        app.WaitForAssertion(() => app.InvokeAsync(() =>
        {
            var signOut = app.FindAll(".profile-menu button").SingleOrDefault(b => b.TextContent.Contains("Se déconnecter"));
            // When the item is missing, one chevron click opens the menu and the assertion below
            // throws, so WaitForAssertion retries after the next render.
            if (signOut is null) app.Find(".profile-chevron").Click();
            Assert.NotNull(signOut);
            signOut.Click();
        }).GetAwaiter().GetResult());

        WaitForPath(app, "/login");
        // Signing out must also empty the access token in TokenCache, not only navigate.
        Assert.Null(Services.GetRequiredService<TokenCache>().Access);
    }
}
