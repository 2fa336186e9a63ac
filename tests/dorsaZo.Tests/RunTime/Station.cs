using Bunit;
using dorsaZo.Desktop;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Tests.Host;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.Extensions.DependencyInjection;

namespace dorsaZo.Tests.RunTime;

/// <summary>What the run-time tests share: the running desktop's database, and the UI registered as MainWindow
/// registers it, talking to that desktop.</summary>
internal static class Station
{
    public static Task SeedAsync(Action<DesktopDbContext> seed) => DesktopHost.DbAsync(db => { seed(db); return Task.FromResult(0); });

    /// <summary>Runs work that links the station to another account or drops its cloud session, then puts back
    /// the link it had (read by other tests: the account phone, the cloud session, the stored PIN).</summary>
    public static async Task KeepingTheLinkAsync(Func<Task> work)
    {
        var was = await DesktopHost.DbAsync(async db =>
        {
            var c = (await db.CloudConfigs.FindAsync(1))!;
            return (c.ServerUrl, c.AccountPhone, c.AccessToken, c.RefreshToken, c.TokenExpiresAt, c.ServerPinHashEncrypted);
        });
        try { await work(); }
        finally
        {
            await DesktopHost.DbAsync(async db =>
            {
                var c = (await db.CloudConfigs.FindAsync(1))!;
                (c.ServerUrl, c.AccountPhone, c.AccessToken, c.RefreshToken, c.TokenExpiresAt, c.ServerPinHashEncrypted) = was;
                return 0;
            });
        }
    }

    /// <summary>The UI with no session, or signed in with the bearer of a client from DesktopHost.SignedInAsync.</summary>
    public static BunitContext Ui(HttpClient? signedIn = null)
    {
        var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddSharedUiServices(() => App.ApiPort);
        ui.Services.AddSingleton<IPlatformInfo, DesktopPlatformInfo>();
        if (signedIn is not null)
            ui.Services.GetRequiredService<TokenCache>().Load(signedIn.DefaultRequestHeaders.Authorization!.Parameter, null);
        return ui;
    }
}
