/*
 * Tests how the desktop's trial sale counter picks the trial start, applies the configured limit,
 * and counts sales in a time window over an in-memory database.
 */
using dorsaZo.Core.Entities;
using dorsaZo.Desktop.Data;
using dorsaZo.Desktop.Services;
using Microsoft.Extensions.Configuration;

namespace dorsaZo.Tests.Desktop;

public class DesktopTrialSalesCounterTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    [Theory]
    [InlineData(true, false, false, true)]  // TrialSubscribedAt wins, even outside a trial
    [InlineData(false, true, true, true)]   // older trials: TrialEndsAt - 90 days
    [InlineData(false, false, true, false)] // not in trial: no start
    public void EffectiveStart_SubscribedAtThenEndsAtMinus90(bool subscribedAt, bool isTrial, bool endsAt, bool expectT0)
    {
        var cfg = new DesktopCloudConfig
        {
            TrialSubscribedAt = subscribedAt ? T0 : null,
            IsTrial = isTrial,
            TrialEndsAt = endsAt ? T0.AddDays(90) : null,
        };

        // With TrialEndsAt at T0 plus 90 days, the fallback start is T0; a start from
        // TrialSubscribedAt is T0 directly.
        Assert.Equal(expectT0 ? T0 : null, DesktopTrialSalesCounter.EffectiveStart(cfg));
    }

    [Theory]
    [InlineData(null, 299, false)] // no setting: 300
    [InlineData(null, 300, true)]  // the 300th sale exhausts the trial
    [InlineData("50", 50, true)]
    public void Limit_And_IsExhausted(string? setting, int used, bool exhausted)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Licenses:TrialSalesLimit"] = setting })
            .Build();

        // The trial is exhausted once used reaches the limit: 300 of a default 300, or 50 of a
        // configured 50, while 299 of 300 is not.
        Assert.Equal(exhausted, DesktopTrialSalesCounter.IsExhausted(used, DesktopTrialSalesCounter.Limit(config)));
    }

    [Fact]
    public async Task CountAsync_InclusiveWindow_CancelledExcluded()
    {
        using var db = TestDb.Create();
        var now = T0.AddDays(10);
        (DateTime at, string status)[] sales =
            [(T0.AddSeconds(-1), ""), (T0, ""), (now, "PAID"), (T0.AddDays(1), "CANCELLED"), (now.AddSeconds(1), "")];
        // Every sale below names this device through DeviceMediaDrmId.
        db.PairedDevices.Add(new PairedDevice { MediaDrmId = "phone-1" });
        foreach (var (at, status) in sales)
            db.SaleRecords.Add(new SaleRecord
            {
                Id = Guid.NewGuid(), LocalId = Guid.NewGuid().ToString(), DeviceMediaDrmId = "phone-1", CreatedAt = at, PaymentStatus = status,
            });
        await db.SaveChangesAsync();

        // Both window ends are inclusive: T0 and now count, the sales one second outside each end
        // do not, and the cancelled sale is left out, giving 2.
        Assert.Equal(2, await DesktopTrialSalesCounter.CountAsync(db, T0, now));
    }
}
