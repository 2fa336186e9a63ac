/*
 * Reports to the shared UI that it runs on desktop, reading device and license state from
 * LicenseCache on every access.
 */
using dorsaZo.Web.UI.Abstractions;

namespace dorsaZo.Desktop.Services;

public class DesktopPlatformInfo : IPlatformInfo
{
    public bool IsDesktop => true;
    public string? DeviceId => LicenseCache.DeviceId;
    public bool IsOnboarded => LicenseCache.IsOnboarded;
    public bool IsReplaced => LicenseCache.IsReplaced; 
    public bool IsDesktopActivated => LicenseCache.IsDesktopEntitled;
}
