/*
 * Runs the WPF application's startup and shutdown around the local web host. On startup it checks
 * for the WebView2 runtime, offers to open its download page, and exits if the runtime is missing.
 * Otherwise it starts the host, stores the returned port in ApiPort and shows the main window. Any
 * startup exception is logged, shown to the user together with the log path, and ends the
 * application. On exit the host is stopped before the log is flushed.
 */
using System.Windows;
using dorsaZo.Desktop.Services;
using dorsaZo.Desktop.Logging;

namespace dorsaZo.Desktop;

public partial class App : Application
{
    public static int ApiPort { get; private set; }

    /// <summary>
    /// Nothing awaits this async void override, so the try/catch below is what reports startup
    /// failures.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        FileLog.Info("Application starting");

        try
        {
            // Set first so that having no open window does not end the application; each failure
            // path below calls Shutdown explicitly.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (!WebView2Helper.IsWebView2Installed())
            {
                FileLog.Warn("WebView2 runtime not found");

                var result = MessageBox.Show(
                    "Le runtime WebView2 est requis pour afficher l'interface d'dorsaZo.\n\n" +
                    "Voulez-vous le télécharger et l'installer maintenant ?\n\n" +
                    "(Une connexion Internet est requise pour l'installation.)",
                    "WebView2 Runtime manquant",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute is needed so the link opens in the default browser
                        // instead of being started as an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        MessageBox.Show(
                            "Impossible d'ouvrir le navigateur. Veuillez télécharger manuellement\n" +
                            "le runtime WebView2 depuis :\n" +
                            "https://developer.microsoft.com/microsoft-edge/webview2/",
                            "Erreur",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }

                MessageBox.Show(
                    "L'application va quitter. Relancez après l'installation du runtime WebView2.",
                    "Installation requise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Shutdown does not stop this method, so the return is what keeps the host from
                // being started.
                Current.Shutdown();
                return;
            }

            FileLog.Info("Starting Kestrel host");
            // The window is created only after the host reports its port, so ApiPort is set before
            // the main window exists.
            ApiPort = await ApiHost.StartAsync();
            FileLog.Info($"Kestrel started on port {ApiPort}");

            FileLog.Info("Creating main window");
            var mainWindow = new MainWindow();
            mainWindow.Show();
            FileLog.Info("Main window displayed");
        }
        catch (Exception ex)
        {
            FileLog.Error("Fatal startup error", ex);
            MessageBox.Show(
                $"Erreur au démarrage : {ex.Message}\n\nConsultez le journal : {FileLog.GetLogPath()}",
                "Erreur fatale",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Current.Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        FileLog.Info("Application shutting down");
        // Waited for here, off the UI thread: the process ends when OnExit returns.
        Task.Run(() => ApiHost.StopAsync()).GetAwaiter().GetResult();
        // Flushed after the host stops so messages logged during shutdown are written too.
        FileLog.Flush();
        base.OnExit(e);
    }
}
