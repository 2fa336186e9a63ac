using dorsaZo.Shared.Dtos;

namespace dorsaZo.Desktop.Services;

/// <summary>
/// Last device snapshot fetched from the cloud. Kept outside the Blazor
/// circuit so a component that re-bootstraps (or reconnects after a sleep)
/// shows the cached device lists instantly while it
/// revalidates in the background.
/// </summary>
public static class CloudDeviceCache
{
    public static IReadOnlyList<DeviceInfoDto> Devices { get; private set; } = Array.Empty<DeviceInfoDto>();
    public static DateTime? UpdatedAtUtc { get; private set; }

    /// <summary>
    /// The list is kept by reference, not copied, so the caller should not mutate it afterwards.
    /// </summary>
    public static void Set(IReadOnlyList<DeviceInfoDto> devices)
    {
        Devices = devices;
        UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns the later of the two timestamps (ignoring nulls), so a
    /// high-water mark never moves BACKWARD when a stale response arrives last.
    /// </summary>
    public static DateTime? Newer(DateTime? current, DateTime? candidate)
    {
        // Example: Newer(10:05, 10:02) returns 10:05, and Newer(null, 10:02) returns 10:02; two
        // nulls return null.
        if (candidate is null) return current;
        if (current is null) return candidate;
        return candidate > current ? candidate : current;
    }
}
