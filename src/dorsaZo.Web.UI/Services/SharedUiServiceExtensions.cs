/*
 * Registers the shared UI services: Fluent UI, process-wide singletons for the session, refresh
 * broadcast and token cache, and per-scope HTTP client and API services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace dorsaZo.Web.UI.Services;

public static class SharedUiServiceExtensions
{
    public static IServiceCollection AddSharedUiServices(this IServiceCollection services, Func<int> apiPortFactory)
    {
        services.AddFluentUIComponents();
        services.AddSingleton<SessionState>();
        services.AddSingleton<DataRefreshService>();
        services.AddSingleton<TokenCache>();
        // TryAdd keeps any IAppLogger registered earlier, so a host that registers its own first
        // replaces the console logger.
        services.TryAddSingleton<IAppLogger, ConsoleAppLogger>();
        // Each scope gets an HttpClient whose RefreshHandler shares the singleton token cache and
        // session. apiPortFactory is called each time a client is created, to point it at the
        // local API.
        services.AddScoped(sp => new HttpClient(new RefreshHandler(sp.GetRequiredService<TokenCache>(), sp.GetRequiredService<SessionState>()))
        {
            BaseAddress = new Uri($"http://127.0.0.1:{apiPortFactory()}/")
        });
        services.AddScoped<TokenService>();
        services.AddScoped<WebApiClient>();
        services.AddScoped<SignalRService>();
        return services;
    }
}
