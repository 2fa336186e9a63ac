using AngleSharp.Dom;
using Bunit;
using dorsaZo.Desktop;
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Tests.Host;
using App = dorsaZo.Web.UI.App;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Tests.Pages;

/// <summary>The UI as the browser host serves it: the root component dorsaZo.Web.UI.App (its router, MainLayout
/// and providers) rendered by bUnit with the services registered as examples/BrowserHost registers them, over
/// the desktop that the "desktop" fixture started. JS interop is loose (localStorage reads answer null).</summary>
[Collection("desktop")]
public abstract class PageContext : BunitContext, IAsyncLifetime
{
    private readonly bool _entitled = LicenseCache.IsDesktopEntitled;

    protected DesktopHost Host { get; }
    protected NavigationManager Nav => Services.GetRequiredService<NavigationManager>();

    protected PageContext(DesktopHost host)
    {
        Host = host;
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The host's own settings (ServerBaseUrl at the cloud stand-in), which DownloadSection reads.
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build());
        Services.AddSharedUiServices(() => dorsaZo.Desktop.App.ApiPort);
        Services.AddFluentUIComponents();
        Services.AddSingleton<IPlatformInfo, DesktopPlatformInfo>();
        Services.AddSingleton<IAppUpdateService>(_ => new DesktopUpdateService(new HttpClient
        {
            BaseAddress = new Uri($"http://127.0.0.1:{dorsaZo.Desktop.App.ApiPort}/"),
            Timeout = TimeSpan.FromSeconds(8)
        }));
    }

    public Task InitializeAsync() => Task.CompletedTask;

    // SignalRService is only IAsyncDisposable, so the context is disposed asynchronously.
    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        LicenseCache.IsDesktopEntitled = _entitled;
    }

    /// <summary>The licence stays refused: a test that needs a page behind it sets the flag itself (restored after).</summary>
    protected static void Entitle() => LicenseCache.IsDesktopEntitled = true;

    /// <summary>Signs the UI in to the local account as Login does (its tokens land in TokenCache).</summary>
    protected async Task SignInAsync()
    {
        (await Host.SignedInAsync()).Dispose();
        var (res, _) = await Services.GetRequiredService<WebApiClient>()
            .LoginAsync(new LoginRequest { Phone = DesktopHost.Phone, PinHash = DesktopHost.PinHash });
        Assert.NotNull(res);
    }

    /// <summary>Opens the app at a path, as the browser does.</summary>
    protected IRenderedComponent<App> Open(string path)
    {
        Nav.NavigateTo(path);
        return Render<App>();
    }

    /// <summary>A phone paired earlier, with the sales its sync left (Device, ids and the account filled in).</summary>
    protected static async Task<PairedDevice> SeedPhoneAsync(string name, params SaleRecord[] sales)
    {
        var phone = new PairedDevice
        {
            MediaDrmId = "ui-" + Guid.NewGuid().ToString("N")[..12], AccountPhone = DesktopHost.Phone,
            DeviceName = name, PairedAt = DateTime.UtcNow.AddDays(-1), LastSeenAt = DateTime.UtcNow
        };
        await DesktopHost.DbAsync(db =>
        {
            db.PairedDevices.Add(phone);
            foreach (var sale in sales)
            {
                sale.Id = Guid.NewGuid();
                sale.DeviceMediaDrmId = phone.MediaDrmId;
                sale.AccountPhone = DesktopHost.Phone;
                if (sale.LocalId == "") sale.LocalId = Guid.NewGuid().ToString("N");
                if (sale.CreatedAt == default) sale.CreatedAt = DateTime.UtcNow.AddMinutes(-1);
                db.SaleRecords.Add(sale);
            }
            return Task.CompletedTask;
        });
        return phone;
    }

    protected static string Text(IRenderedComponent<App> app) => string.Concat(app.Nodes.Select(n => n.TextContent));

    protected static void WaitForText(IRenderedComponent<App> app, string text) =>
        app.WaitForAssertion(() => Assert.Contains(text, Text(app)));

    /// <summary>Waits for the element, then acts on it on the renderer's thread, so that no render
    /// slips between finding it and raising its event.</summary>
    protected static void Act(IRenderedComponent<App> app, Func<IElement> find, Action<IElement> act)
    {
        app.WaitForAssertion(() => find());
        app.InvokeAsync(() => act(find())).GetAwaiter().GetResult();
    }

    /// <summary>Clicks the innermost element with an onclick (button, link, row) whose text holds the label.</summary>
    protected static void Click(IRenderedComponent<App> app, string label) => Act(app,
        () => app.FindAll("[blazor\\:onclick]").Where(e => e.TextContent.Contains(label))
            .OrderBy(e => e.TextContent.Length).First(),
        e => e.Click());

    /// <summary>The input or select labelled so.</summary>
    protected static IElement Field(IRenderedComponent<App> app, string label) =>
        app.Find($"[id='{app.FindAll("label").First(l => l.TextContent.Trim() == label).GetAttribute("for")}']");

    /// <summary>Types into a text input as the browser reports it (change event).</summary>
    protected static void Type(IRenderedComponent<App> app, string label, string value) =>
        Act(app, () => Field(app, label), e => e.Change(value));

    /// <summary>Picks an option of a FluentSelect (a fluent-dropdown reporting the chosen option ids); without a
    /// label, of the one that offers it.</summary>
    protected static void Pick(IRenderedComponent<App> app, string? label, string option) => Act(app,
        () => label is not null ? Field(app, label)
            : app.FindAll("fluent-dropdown").First(d => d.QuerySelectorAll("fluent-option").Any(o => o.TextContent.Trim() == option)),
        dropdown =>
    {
        var id = dropdown.QuerySelectorAll("fluent-option").First(o => o.TextContent.Trim() == option).Id;
        dropdown.TriggerEvent("ondropdownchange", new DropdownEventArgs { Id = dropdown.Id!, Type = "change", SelectedOptions = id! });
    });

    protected void WaitForPath(IRenderedComponent<App> app, string path) =>
        app.WaitForAssertion(() => Assert.Equal(path, "/" + Nav.ToBaseRelativePath(Nav.Uri)));
}
