namespace dorsaZo.Desktop.Services;

/// <summary>
/// In-memory state of this station shared by the API, the background services and the UI
/// (DesktopPlatformInfo): its device id, whether it is onboarded, replaced by another desktop
/// (lock conflict) or entitled, and a pending request for the cloud sync loop to run now.
/// </summary>
public static class LicenseCache
{
    private static int _syncRequested;

    public static string? DeviceId { get; set; }
    public static bool IsOnboarded { get; set; }
    public static bool IsReplaced { get; set; }
    public static bool IsDesktopEntitled { get; set; }

    /// <summary>Asks the sync loop to run a cycle now; several requests before it wakes count as one.</summary>
    public static void RequestSync() => Interlocked.Exchange(ref _syncRequested, 1);

    /// <summary>True once per pending request, which it clears.</summary>
    public static bool TryConsumeSyncRequest() => Interlocked.Exchange(ref _syncRequested, 0) == 1;
}
