/*
 * Builds, configures and starts the in-process web host that serves the REST controllers and the
 * sync SignalR hub, then returns the port it listens on. StartAsync registers services and builds
 * the app. Inside a scope it runs database migrations, seeds the single config row, fills the
 * static LicenseCache fields and applies the autostart flag. It then wires the middleware
 * pipeline, stores the app in Instance and starts it. StopAsync works through that stored
 * Instance, so it does nothing until StartAsync has assigned it. A database initialization error
 * is logged and rethrown, so the server is never started on an unprepared database.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Logging;
using dorsaZo.Desktop.Services;

namespace dorsaZo.Desktop;

public static class ApiHost
{
    /// <summary>
    /// Assigned just before the server starts, so it stays null if startup fails during building or
    /// database initialization.
    /// </summary>
    public static WebApplication? Instance { get; private set; }

    public static async Task<int> StartAsync()
    {
        FileLog.Info("Building Kestrel host");
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ContentRootPath = AppDomain.CurrentDomain.BaseDirectory,
        });

        // Binding to the wildcard host makes the API and hub reachable from other machines, not
        // only from this one.
        builder.WebHost.UseUrls("http://0.0.0.0:5000");

        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dorsaZo");
        // CreateDirectory does nothing when the folder already exists, so it can run on every
        // launch; the SQLite file cannot be created until its folder exists.
        Directory.CreateDirectory(appData);
        var dbPath = Path.Combine(appData, "dorsazo.db3");
        FileLog.Info($"Database path: {dbPath}");

        // Both the context and its options are scoped, so each request or explicitly created scope
        // gets its own context instance.
        builder.Services.AddDbContext<DesktopDbContext>(
            options => options.UseSqlite($"Data Source={dbPath}"),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        builder.Services.AddAuthentication("Bearer").AddJwtBearer(options =>
        {
            options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = JwtTokenService.Issuer,
                ValidAudience = JwtTokenService.Issuer,
                IssuerSigningKey = JwtTokenService.SigningKey,
            };

            // Allow SignalR to pass the token via query string
            options.Events = new Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    // Browser WebSocket connections cannot set an Authorization header, so hub
                    // clients send the token in the access_token query parameter. It is accepted
                    // only for paths under the sync hub; other endpoints still need the header.
                    var accessToken = context.Request.Query["access_token"];
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        if (context.HttpContext.Request.Path.StartsWithSegments("/hubs/sync"))
                        {
                            context.Token = accessToken;
                        }
                    }
                    return Task.CompletedTask;
                }
            };
        });

        builder.Services.AddAuthorization();
        builder.Services.AddSignalR();
        builder.Services.AddControllers();
        builder.Services.AddSwaggerGen();

        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader();
            });
        });

        builder.Services.AddScoped<JwtTokenService>();
        builder.Services.AddSingleton<LicenseVerifier>();
        builder.Services.AddScoped<LicenseService>();
        builder.Services.AddSingleton<AccountLicenseState>();
        builder.Services.AddScoped<SubscriptionStatusService>();
        // A new HttpClient with a 10-second timeout is built for each scope. Configuration is
        // resolved with GetService and may be null, while the other dependencies use
        // GetRequiredService and throw if they are not registered.
        builder.Services.AddScoped<CloudApiClient>(sp =>
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var config = sp.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
            return new CloudApiClient(
                sp.GetRequiredService<DesktopDbContext>(),
                http,
                config,
                sp.GetRequiredService<LicenseVerifier>(),
                sp.GetRequiredService<AccountLicenseState>());
        });
        builder.Services.AddScoped<NotificationService>();
        // Registered as a singleton so requests and hosted services share one presence registry.
        builder.Services.AddSingleton<DevicePresenceRegistry>();
        builder.Services.AddHostedService<DevicePresenceService>();
        builder.Services.AddHostedService<DesktopCloudSyncService>();
        builder.Services.AddHostedService<DesktopExportBackgroundService>();
        builder.Services.AddHostedService<DesktopPresenceService>();

        var app = builder.Build();

        try
        {
            // The context is scoped, so a scope is created to resolve it; disposing the scope at
            // the end of the try block disposes the context.
            using var scope = app.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<DesktopDbContext>();
            FileLog.Info("Running database migrations");
            await db.Database.MigrateAsync();
            FileLog.Info("Migrations complete");

            // The config is a single row with key 1. On first run it is only added in memory here
            // and is written by the SaveChangesAsync that follows device ID generation.
            var cfg = await db.CloudConfigs.FindAsync(1);
            if (cfg == null)
            {
                FileLog.Info("Creating default cloud config");
                cfg = new DesktopCloudConfig { Id = 1 };
                db.CloudConfigs.Add(cfg);
            }
            if (string.IsNullOrEmpty(cfg.DeviceId))
            {
                // Format N gives 32 hex digits with no dashes, for example
                // 0f8fad5bd9cb469fa16570867728950e, and the range keeps the first 16, giving
                // 0f8fad5bd9cb469f. The ID is generated once and persisted, so later launches
                // reuse it.
                cfg.DeviceId = Guid.NewGuid().ToString("N")[..16];
                await db.SaveChangesAsync();
                FileLog.Info($"Generated device ID: {cfg.DeviceId}");
            }
            // Static caches are filled before the server starts, so they are already set when the
            // first request arrives.
            LicenseCache.DeviceId = cfg.DeviceId;

            var license = scope.ServiceProvider.GetRequiredService<LicenseVerifier>();
            var cfgService = scope.ServiceProvider.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
            await DesktopTrialSalesCounter.RefreshEntitlementAsync(db, cfg, license, cfgService);

            // Re-assert the Windows Run-key entry on every startup so the
            // registry matches the config flag.
            WindowsAutostart.SetEnabled(cfg.LaunchOnStartup);

            // Onboarding = account connected OR an account already on this
            // device. Cache it.
            var onboarded = !string.IsNullOrEmpty(cfg.AccountPhone)
                || await db.CloudAccounts.AnyAsync();
            LicenseCache.IsOnboarded = onboarded;

            FileLog.Info(
                $"Config loaded: DeviceId={cfg.DeviceId}, " +
                $"LicenseKind={cfg.LicenseKind}/{cfg.LicenseStatus}, Onboarded={LicenseCache.IsOnboarded}");
        }
        catch (Exception ex)
        {
            FileLog.Error("Database initialization failed", ex);
            // Rethrown so the caller's startup handler reports the fatal error instead of starting
            // the host.
            throw;
        }

        // Order matters: CORS runs first so preflight requests get their headers, and
        // authentication must come before authorization so the user is known when endpoints are
        // checked.
        app.UseCors();
        app.UseSwagger();
        app.UseSwaggerUI();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.MapHub<SyncHub>("/hubs/sync");

        Instance = app;

        // StartAsync returns once the server is listening rather than blocking until shutdown, so
        // the caller can go on to open the window.
        await app.StartAsync();
        var port = GetActualPort(app);
        FileLog.Info($"Kestrel listening on port {port}");
        return port;
    }

    public static async Task StopAsync()
    {
        if (Instance is not null)
        {
            await Instance.StopAsync();
        }
    }

    private static int GetActualPort(WebApplication app)
    {
        var server = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>();
        var addresses = server.Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
        // With the configured binding this yields port 5000. The fallback is used only when the
        // addresses feature is missing or its list is empty.
        var address = addresses?.Addresses.FirstOrDefault() ?? "http://localhost:5000";
        var uri = new Uri(address);
        return uri.Port;
    }
}
