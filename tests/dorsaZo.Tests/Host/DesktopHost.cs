using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using dorsaZo.Desktop;
using dorsaZo.Desktop.Data;
using dorsaZo.Shared.Dtos;
using Microsoft.Extensions.DependencyInjection;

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
/// with the settings in the tests' appsettings.json (presence broadcast at 127.0.0.1, the cloud at the
/// stand-in that this fixture starts first on 127.0.0.1:5101 with a data folder of its own).</summary>
public sealed class DesktopHost : IAsyncLifetime
{
    public const string CloudUrl = "http://127.0.0.1:5101/";
    public const string Phone = "0340000001";
    // What the UI sends for the PIN "1234" (Base64 of its SHA-256), so pages can sign in by typing it.
    public const string Pin = "1234";
    public const string PinHash = "A6xnQhbz4Vx2HuGl4lXwZ5U2I8iziLRFnhP5eNfIRvQ=";

    private Process? _cloud;

    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:5000/") };
    public HttpClient Cloud { get; } = new() { BaseAddress = new Uri(CloudUrl) };

    public async Task InitializeAsync()
    {
        // bin/<configuration>/net10.0 of the tests -> the same of stubs/CloudServer (built by the solution).
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var repo = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var dll = Path.Combine(repo, "stubs", "CloudServer", "bin", output.Parent!.Name, output.Name, "CloudServer.dll");
        var cloudData = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "cloud");
        _cloud = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", CloudUrl, "--DataDir", cloudData])
            { RedirectStandardOutput = true, UseShellExecute = false })!;
        _cloud.OutputDataReceived += (_, _) => { };
        _cloud.BeginOutputReadLine();
        for (var i = 0; ; i++)
        {
            try { await Cloud.GetAsync("api/subscription/public-pricing"); break; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }

        App.ApiPort = await ApiHost.StartAsync();
        Http.BaseAddress = new Uri($"http://127.0.0.1:{App.ApiPort}/");
    }

    /// <summary>A client signed in to the local account (registered on first use), as the UI is after onboarding.</summary>
    public async Task<HttpClient> SignedInAsync()
    {
        await Http.PostAsJsonAsync("api/accounts/register", new RegisterRequest { Phone = Phone, PinHash = PinHash });
        var login = await Http.PostAsJsonAsync("api/auth/login", new LoginRequest { Phone = Phone, PinHash = PinHash });
        var tokens = (await login.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<LoginResponse>())!;
        var client = new HttpClient { BaseAddress = Http.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        return client;
    }

    /// <summary>Reads or seeds the running desktop's database in a scope of its own, saved afterwards.</summary>
    public static async Task<T> DbAsync<T>(Func<DesktopDbContext, Task<T>> work)
    {
        using var scope = ApiHost.Instance!.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DesktopDbContext>();
        var result = await work(db);
        await db.SaveChangesAsync();
        return result;
    }

    public static Task DbAsync(Func<DesktopDbContext, Task> work) => DbAsync(async db => { await work(db); return 0; });

    public async Task DisposeAsync()
    {
        await ApiHost.StopAsync();
        _cloud?.Kill(entireProcessTree: true);
        await _cloud!.WaitForExitAsync();
        // The tests' own data folder goes with them.
        Directory.Delete(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, recursive: true);
    }
}

[CollectionDefinition("desktop")]
public class DesktopCollection : ICollectionFixture<DesktopHost>;
