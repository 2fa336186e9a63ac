namespace dorsaZo.Web.UI.Abstractions;

/// <summary>
/// The host's application update check, shown by the Dashboard and Settings pages.
/// </summary>
public interface IAppUpdateService
{
    bool IsUpdateAvailable { get; }
    string LatestVersion { get; }
    string InstalledVersion { get; }
    Task CheckForUpdateAsync();
    Task DownloadAndInstallAsync();
}
