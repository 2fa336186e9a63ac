/*
 * Checks SalesFilterState, the filter behind the sales list. A preset or custom period becomes a
 * UTC range for a given now. Setting custom bounds switches the period to Custom, and removing
 * them switches it back. AdvancedCount counts the active filters, and Reset clears everything with
 * one Changed notification.
 */
using dorsaZo.Web.UI.Components;

namespace dorsaZo.Tests.WebUI;

public class SalesFilterStateTests
{
    private static readonly DateTime Now = new(2026, 3, 10, 15, 30, 0);

    /// <summary>
    /// Builds an expected bound as local midnight of the given day converted to UTC, so the tests
    /// hold in any time zone.
    /// </summary>
    private static DateTime? Utc(int? day) =>
        day is { } d ? DateTime.SpecifyKind(new DateTime(2026, 3, d), DateTimeKind.Local).ToUniversalTime() : null;

    // Bounds are local days turned into UTC; the upper bound ends one tick before the next day.
    [Theory]
    [InlineData(SalesPeriod.Today, 10, 11)]
    [InlineData(SalesPeriod.Yesterday, 9, 10)]
    [InlineData(SalesPeriod.Last7Days, 4, 11)]
    [InlineData(SalesPeriod.ThisMonth, 1, 11)]
    [InlineData(SalesPeriod.All, null, null)]
    public void Range_Presets(SalesPeriod period, int? fromDay, int? toDayExclusive)
    {
        var s = new SalesFilterState();
        s.SetPeriod(period);
        // With Now at 15:30 on day 10, Last7Days runs from day 4 through the end of day 10, which
        // is seven local days counting today. ThisMonth starts on day 1.
        Assert.Equal((Utc(fromDay), Utc(toDayExclusive)?.AddTicks(-1)), s.Range(Now));
    }

    [Theory]
    [InlineData(12, 5, 5, 13)]        // reversed bounds are swapped
    [InlineData(null, 8, null, 9)]    // upper bound only
    public void Range_CustomBounds(int? from, int? to, int? expectedFrom, int? expectedToExclusive)
    {
        var s = new SalesFilterState();
        // The times of day are dropped. From day 12 at 18:00 and to day 5 at 7:00 become the whole
        // local days 5 to 12 once swapped.
        s.SetCustomFrom(from is { } f ? new DateTime(2026, 3, f, 18, 0, 0) : null);
        s.SetCustomTo(to is { } t ? new DateTime(2026, 3, t, 7, 0, 0) : null);
        Assert.Equal(SalesPeriod.Custom, s.Period);
        Assert.Equal((Utc(expectedFrom), Utc(expectedToExclusive)?.AddTicks(-1)), s.Range(Now));
    }

    [Fact]
    public void Range_CustomWithoutUpperBound_RunsUntilNow()
    {
        var s = new SalesFilterState();
        s.SetCustomFrom(new DateTime(2026, 3, 2));
        // Without an upper bound the range ends at Now itself, converted to UTC, not at the end of
        // that day.
        Assert.Equal(DateTime.SpecifyKind(Now, DateTimeKind.Local).ToUniversalTime(), s.Range(Now).To);
    }

    [Fact]
    public void CustomBounds_FollowPeriodAndCount()
    {
        var s = new SalesFilterState();
        s.SetCustomFrom(new DateTime(2026, 3, 2));
        s.OperatorName = "Telma";
        // Two filters count here, the custom period and the operator name. After a preset replaces
        // the custom bounds, only the operator remains.
        Assert.Equal(2, s.AdvancedCount);

        s.SetCustomFrom(null);                  // no bound left: back to Today
        Assert.Equal(SalesPeriod.Today, s.Period);

        s.SetCustomTo(new DateTime(2026, 3, 5));
        s.SetPeriod(SalesPeriod.Yesterday);     // a preset drops the custom bounds
        Assert.False(s.HasCustomPeriod);
        Assert.Equal(1, s.AdvancedCount);
    }

    [Fact]
    public void Reset_ClearsEverythingAndNotifiesOnce()
    {
        var s = new SalesFilterState { DeviceName = "A", OperationType = "Deposit", OperatorName = "Orange",
            Status = "Failed", Activity = "Mobile Money", Search = "034" };
        s.SetCustomTo(new DateTime(2026, 3, 5));
        var notified = 0;
        // Subscribing after the setup means only the notifications raised by Reset are counted.
        s.Changed += _ => notified++;

        s.Reset();

        Assert.Equal(1, notified);
        Assert.Equal(SalesPeriod.Today, s.Period);
        Assert.False(s.HasCustomPeriod);
        Assert.Equal(0, s.AdvancedCount);
        Assert.All(new[] { s.DeviceName, s.OperationType, s.Search }, Assert.Empty);
    }
}
