using dorsaZo.Desktop.Services;

namespace dorsaZo.Tests.Desktop;

public class CloudDeviceCacheTests
{
    // Minutes past a fixed hour; null = no stamp.
    [Theory]
    [InlineData(5, 2, 5)] // a stale candidate never moves the mark back
    [InlineData(2, 5, 5)]
    [InlineData(null, 2, 2)]
    [InlineData(5, null, 5)]
    [InlineData(null, null, null)]
    public void Newer_KeepsLaterStamp(int? current, int? candidate, int? expected)
    {
        var hour = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        DateTime? At(int? m) => m is null ? null : hour.AddMinutes(m.Value);

        Assert.Equal(At(expected), CloudDeviceCache.Newer(At(current), At(candidate)));
    }
}
