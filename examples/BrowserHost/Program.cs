// Does the WPF shell's part on a machine without WPF: App.xaml.cs starts the API and keeps its port,
// MainWindow registers the UI services and hosts dorsaZo.Web.UI.App. Here the UI is served to a browser.
using BrowserHost;
using dorsaZo.Desktop;
using dorsaZo.Desktop.Services;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.FluentUI.AspNetCore.Components;

App.ApiPort = await ApiHost.StartAsync();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.WebHost.UseStaticWebAssets(); // the Web UI and FluentUI files, also outside Development
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

// As MainWindow registers them.
builder.Services.AddSharedUiServices(() => App.ApiPort);
builder.Services.AddFluentUIComponents();
builder.Services.AddSingleton<IPlatformInfo, DesktopPlatformInfo>();
builder.Services.AddSingleton<IAppUpdateService>(_ => new DesktopUpdateService(new HttpClient
{
    BaseAddress = new Uri($"http://127.0.0.1:{App.ApiPort}/"),
    Timeout = TimeSpan.FromSeconds(8)
}));

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(dorsaZo.Web.UI.App).Assembly);
app.Lifetime.ApplicationStopping.Register(() => ApiHost.StopAsync().GetAwaiter().GetResult());
app.Run();
