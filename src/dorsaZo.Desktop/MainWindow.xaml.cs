/*
 * Sets up the desktop window that hosts the Blazor UI inside WebView2. The constructor reads
 * appsettings.json, registers shared UI, Fluent UI and desktop services in one container, and
 * gives that container to the BlazorWebView before adding the root component. Once WebView2 is
 * ready, a page script forwards browser console errors and warnings to the file log. A tray icon
 * lets the user reopen the window or quit. Closing the window only hides it when the
 * minimize-to-tray preference is on.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using dorsaZo.Desktop.Logging;
using dorsaZo.Desktop.Services;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI;
using dorsaZo.Web.UI.Abstractions;
using dorsaZo.Web.UI.Services;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.FluentUI.AspNetCore.Components;

namespace dorsaZo.Desktop;

/// <summary>
/// Application window. Hosts the Blazor web UI via WebView2 and wires up DI.
/// </summary>
public partial class MainWindow : Window
{
    private NotifyIcon? _trayIcon;

    public MainWindow()
    {
        FileLog.Info("MainWindow constructing");
        InitializeComponent();

        try
        {
            // BaseDirectory is the executable's folder, so appsettings.json is found there even
            // when the process starts from another working directory.
            var appDir = AppDomain.CurrentDomain.BaseDirectory;

            // The file is optional, so a missing appsettings.json gives an empty configuration
            // instead of an exception.
            var config = new ConfigurationBuilder()
                .SetBasePath(appDir)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .Build();

            var services = new ServiceCollection();
            services.AddWpfBlazorWebView();
            services.AddSingleton<IConfiguration>(config);
            // The port is passed as a delegate, so the shared services read App.ApiPort each time
            // they call it, not once at registration.
            services.AddSharedUiServices(() => App.ApiPort);
            services.AddFluentUIComponents();

            // Desktop services
            services.AddSingleton<IPlatformInfo, DesktopPlatformInfo>();
            services.AddSingleton<IAppLogger, DesktopLogger>();
            // This factory runs once, on first resolution, and reads App.ApiPort at that moment.
            // Update calls go to the local loopback API and fail after 8 seconds.
            services.AddSingleton<IAppUpdateService>(sp =>
            {
                var http = new System.Net.Http.HttpClient
                {
                    BaseAddress = new Uri($"http://127.0.0.1:{App.ApiPort}/"),
                    Timeout = TimeSpan.FromSeconds(8)
                };
                return new DesktopUpdateService(http);
            });

            // Minimal logging for the WebView host
            services.AddLogging(builder =>
            {
                builder.AddDebug();
                // Debug and Information entries from the WebView host are dropped; only Warning
                // and above reach the debug output.
                builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
            });

            var provider = services.BuildServiceProvider();
            blazorWebView.Services = provider;
            // Also exposes the same provider as the window resource keyed "services".
            Resources.Add("services", provider);

            // The "#app" selector must match an element in the host page, or the root component
            // has nowhere to render.
            blazorWebView.RootComponents.Add(new RootComponent
            {
                Selector = "#app",
                ComponentType = typeof(dorsaZo.Web.UI.App)
            });

            // Forward WebView2 JS console messages to our log file for diagnostics
            blazorWebView.BlazorWebViewInitialized += (s, e) =>
            {
                try
                {
                    var wv = e.WebView.CoreWebView2;
                    // This script runs in every new document. It wraps console.error and
                    // console.warn so each call posts a JSON string {type, level, message} to the
                    // host and still calls the original function. For example, console.warn("a",
                    // 1) posts message "a 1".
                    wv.AddScriptToExecuteOnDocumentCreatedAsync(@"
                        console.error = (function(orig) {
                            return function() {
                                var args = Array.prototype.slice.call(arguments).join(' ');
                                try { window.chrome.webview.postMessage(JSON.stringify({type:'console',level:'error',message:args})); } catch(e) {}
                                return orig.apply(console, arguments);
                            };
                        })(console.error);
                        console.warn = (function(orig) {
                            return function() {
                                var args = Array.prototype.slice.call(arguments).join(' ');
                                try { window.chrome.webview.postMessage(JSON.stringify({type:'console',level:'warn',message:args})); } catch(e) {}
                                return orig.apply(console, arguments);
                            };
                        })(console.warn);
                    ");
                    wv.WebMessageReceived += (s2, m2) =>
                    {
                        try
                        {
                            // Forwarded console messages arrive as a JSON string literal, so they
                            // are logged quoted and escaped.
                            var json = m2.WebMessageAsJson;
                            // Blazor's own '__bwv' framework messages (JSON strings, so quoted) are not logged.
                            if (string.IsNullOrEmpty(json) || json.StartsWith("\"__bwv", StringComparison.Ordinal))
                            {
                                return;
                            }
                            FileLog.Info("[WebView] " + json);
                        }
                        catch { /* non-string messages are fine to ignore */ }
                    };
                    FileLog.Info("WebView2 initialized");
                }
                catch (Exception ex)
                {
                    // Init errors are only logged here, so a failure in this setup does not close
                    // the window.
                    FileLog.Error("WebView2 init error", ex);
                }
            };

            FileLog.Info("MainWindow initialized successfully");

            // ── System tray & close → minimize ─────────────────────────
            InitializeTrayIcon();
            // Closing goes through OnWindowClosing, which can cancel it and hide the window
            // instead.
            Closing += OnWindowClosing;
        }
        catch (Exception ex)
        {
            FileLog.Error("MainWindow constructor failed", ex);
            // The exception is logged first and then rethrown, so whatever creates the window
            // still sees the failure.
            throw;
        }
    }

    private void InitializeTrayIcon()
    {
        _trayIcon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,
            Visible = true,
            Text = "dorsaZo — serveur actif",
        };
        _trayIcon.DoubleClick += (_, _) => RestoreWindow();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir", null, (_, _) => RestoreWindow());
        menu.Items.Add("Quitter", null, (_, _) => System.Windows.Application.Current.Shutdown());
        _trayIcon.ContextMenuStrip = menu;
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // When the preference is off, the window closes normally.
        if (!LocalPrefs.MinimizeToTray())
            return;
        // Cancelling the close and hiding the window keeps it alive, so the tray menu can show it
        // again.
        e.Cancel = true;
        Hide();
    }

    private void RestoreWindow()
    {
        Show();
        // Show alone does not undo a minimize. Setting Normal restores the size, and Activate
        // brings the window to the front.
        WindowState = WindowState.Normal;
        Activate();
    }
}
