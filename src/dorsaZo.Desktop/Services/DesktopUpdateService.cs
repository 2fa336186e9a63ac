using System.Diagnostics;
using System.Net.Http.Json;
using dorsaZo.Desktop.Logging;
using dorsaZo.Shared;
using dorsaZo.Shared.Dtos;
using dorsaZo.Web.UI.Abstractions;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// The desktop's update check. The station's API (<c>GET api/info/update</c>) gives the installed
/// version and the cloud's address; the cloud's version document gives the latest version and the
/// desktop installer, which download-and-install fetches and starts.
/// </summary>
public class DesktopUpdateService(HttpClient http) : IAppUpdateService
{
    /// <summary>Where the cloud serves its version document, and the key of the desktop download in it.</summary>
    public const string VersionDocumentPath = "downloads/version.json";
    public const string DesktopDownloadKey = "desktop";

    private Uri? _downloadUrl;

    public bool IsUpdateAvailable { get; private set; }
    public string LatestVersion { get; private set; } = "";
    public string InstalledVersion { get; private set; } = "";

    /// <summary>The pages call this unguarded: a failure is logged and leaves the last answer.</summary>
    public async Task CheckForUpdateAsync()
    {
        try
        {
            var info = await http.GetFromJsonAsync<UpdateInfoDto>("api/info/update");
            if (info is null) return;
            InstalledVersion = info.Version;
            var cloud = new Uri(info.CloudUrl.TrimEnd('/') + "/");
            var latest = await http.GetFromJsonAsync<AppVersionDto>(new Uri(cloud, VersionDocumentPath));
            if (latest is null) return;
            LatestVersion = latest.Version;
            _downloadUrl = latest.Downloads.TryGetValue(DesktopDownloadKey, out var entry) && entry.Url != ""
                ? new Uri(cloud, entry.Url) : null;
            IsUpdateAvailable = VersionCompare.IsNewerThan(InstalledVersion, LatestVersion);
        }
        catch (Exception ex)
        {
            FileLog.Warn($"Update check failed: {ex.Message}");
        }
    }

    public async Task DownloadAndInstallAsync()
    {
        if (_downloadUrl is null)
        {
            FileLog.Warn("Update install skipped: no desktop download known");
            return;
        }
        try
        {
            var name = Path.GetFileName(_downloadUrl.LocalPath);
            var file = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(name) ? "dorsaZo-Setup.exe" : name);
            // Headers only under the client's timeout; the body is copied as it arrives.
            using (var response = await http.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var output = File.Create(file);
                await response.Content.CopyToAsync(output);
            }
            FileLog.Info($"Starting update installer {file}");
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            FileLog.Error("Update download failed", ex);
        }
    }
}
