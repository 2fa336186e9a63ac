using System.Runtime.CompilerServices;
using dorsaZo.Desktop;

namespace dorsaZo.Tests.Host;

internal static class TestDataFolder
{
    /// <summary>The desktop keeps its database, logs and keys under the user's local data folder
    /// (XDG_DATA_HOME here): the tests get a new one of their own before any of that code runs.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var folder = Path.Combine(Path.GetTempPath(), "dorsaZo.Tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        // The program's own name, which ASP.NET Core takes from the entry assembly (here the test host) to
        // find the controllers.
        Environment.SetEnvironmentVariable("ASPNETCORE_APPLICATIONNAME", "dorsaZo.Desktop");
    }
}

/// <summary>The desktop started as its start does it (App.xaml / examples/BrowserHost): ApiHost.StartAsync(),
/// with the settings in the tests' appsettings.json (presence broadcast at 127.0.0.1).</summary>
public sealed class DesktopHost : IAsyncLifetime
{
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:5000/") };

    public async Task InitializeAsync()
    {
        App.ApiPort = await ApiHost.StartAsync();
        Http.BaseAddress = new Uri($"http://127.0.0.1:{App.ApiPort}/");
    }

    public Task DisposeAsync() => ApiHost.StopAsync();
}

[CollectionDefinition("desktop")]
public class DesktopCollection : ICollectionFixture<DesktopHost>;
