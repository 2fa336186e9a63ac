/*
 * Exercises the local account's sign-in cycle over HTTP. A second registration of the already
 * signed-in account is refused, login accepts the phone typed with spaces, refresh rotates the
 * refresh token and logout ends it. Further tests check that bad credentials all get the same 401
 * text, that spent, signed-out or unknown refresh tokens are refused, and that repeated logins
 * share one live refresh token until sign-out.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;

namespace dorsaZo.Tests.Jobs;

/// <summary>Job 1: the local account is registered once, then signs in, refreshes and signs out.</summary>
[Collection("desktop")]
public class OnboardingJobTests(DesktopHost host)
{
    private Task<HttpResponseMessage> LoginAsync(string phone, string pin = DesktopHost.PinHash)
        => host.Http.PostAsJsonAsync("api/auth/login", new LoginRequest { Phone = phone, PinHash = pin });

    private Task<HttpResponseMessage> RefreshAsync(string token)
        => host.Http.PostAsJsonAsync("api/auth/refresh", new RefreshTokenRequest { RefreshToken = token });

    private static async Task<LoginResponse> TokensAsync(HttpResponseMessage r)
        => (await r.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>())!;

    [Fact]
    public async Task Onboarding_RegistersOnce_SignsInRefreshesAndSignsOut()
    {
        // SignedInAsync leaves the account registered, so registering it again must meet 409 with
        // the account_exists code.
        await host.SignedInAsync();
        var again = await host.Http.PostAsJsonAsync("api/accounts/register",
            new RegisterRequest { Phone = DesktopHost.Phone, PinHash = DesktopHost.PinHash });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal("account_exists", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());

        // The phone typed as the sign-in field shows it, with spaces.
        var login = await TokensAsync(await LoginAsync("034 00 000 01"));
        Assert.Equal(DesktopHost.Phone, login.AccountPhone);

        var refreshed = await TokensAsync(await RefreshAsync(login.RefreshToken));
        // Each refresh returns a new refresh token, and the old one then fails, as the rotated
        // case below shows.
        Assert.NotEqual(login.RefreshToken, refreshed.RefreshToken);
        var ui = Station.Client(host, refreshed.AccessToken);
        Assert.Equal(HttpStatusCode.OK, (await ui.GetAsync("api/notifications")).StatusCode);

        (await ui.PostAsJsonAsync("api/auth/logout", new RefreshTokenRequest { RefreshToken = refreshed.RefreshToken }))
            .EnsureSuccessStatusCode();
        // Logout with this token ends it, so refreshing with it afterwards gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(refreshed.RefreshToken)).StatusCode);
    }

    [Theory]
    [InlineData("0349999998", DesktopHost.PinHash)] // unknown phone
    [InlineData(DesktopHost.Phone, "wrong-pin-hash")]
    [InlineData("nobody.here", DesktopHost.PinHash)] // unknown alias
    public async Task Login_RefusesWrongCredentials_WithOneMessage(string identifier, string pin)
    {
        await host.SignedInAsync();
        var r = await LoginAsync(identifier, pin);
        Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
        // An unknown phone, a wrong PIN and an unknown alias all get the same body, so the answer
        // does not show which part was wrong.
        Assert.Equal("Identifiant ou PIN incorrect.", await r.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("rotated")]
    [InlineData("signed-out")]
    [InlineData("unknown")]
    public async Task Refresh_RefusesTokenNoLongerIssued(string how)
    {
        await host.SignedInAsync();
        var token = (await TokensAsync(await LoginAsync(DesktopHost.Phone))).RefreshToken;
        // rotated spends the token by refreshing once, signed-out ends it through logout, and
        // unknown replaces it with a string never issued. Each must then be refused with 401.
        if (how == "rotated") await TokensAsync(await RefreshAsync(token));
        if (how == "signed-out")
            (await host.Http.PostAsJsonAsync("api/auth/logout", new RefreshTokenRequest { RefreshToken = token })).EnsureSuccessStatusCode();
        if (how == "unknown") token = "not-a-refresh-token";
        Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(token)).StatusCode);
    }

    [Fact]
    public async Task Login_KeepsLiveRefreshToken_AndIssuesNewOneAfterSignOut()
    {
        await host.SignedInAsync();
        var first = await TokensAsync(await LoginAsync(DesktopHost.Phone));
        var second = await TokensAsync(await LoginAsync(DesktopHost.Phone));
        // A second login while the first refresh token is live returns that same token.
        Assert.Equal(first.RefreshToken, second.RefreshToken); // other sessions stay signed in

        await host.Http.PostAsJsonAsync("api/auth/logout", new RefreshTokenRequest { RefreshToken = first.RefreshToken });
        var after = await TokensAsync(await LoginAsync(DesktopHost.Phone));
        // Once logout has ended it, login issues a fresh token, and the final refresh shows that
        // the new token works.
        Assert.NotEqual(first.RefreshToken, after.RefreshToken);
        Assert.NotEmpty(after.RefreshToken);
        await TokensAsync(await RefreshAsync(after.RefreshToken));
    }
}
