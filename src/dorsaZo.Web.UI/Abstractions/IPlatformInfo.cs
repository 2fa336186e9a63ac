namespace dorsaZo.Web.UI.Abstractions;

/// <summary>
/// What the host tells the UI about the station it runs on.
/// </summary>
public interface IPlatformInfo
{
    bool IsDesktop { get; }
    bool IsOnboarded { get; }
    bool IsReplaced { get; }
    bool IsDesktopActivated { get; }
    string? DeviceId { get; }
}
