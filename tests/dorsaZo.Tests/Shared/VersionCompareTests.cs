/*
 * Checks VersionCompare. Versions are trimmed and compared segment by segment as numbers. Missing
 * segments, and segments with no leading digits, count as 0, and null compares below 0.0.1.
 * IsNewerThan is true only when the latest version is strictly higher than the installed one.
 */
using dorsaZo.Shared;

namespace dorsaZo.Tests.Shared;

public class VersionCompareTests
{
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]        // missing segments count as 0
    [InlineData("1.10", "1.9", 1)]         // numeric, not text, order
    [InlineData("1.2.3", "1.3", -1)]
    [InlineData("1.3-beta", " 1.3 ", 0)]   // leading digits of a segment only; trimmed
    [InlineData("v2", "0", 0)]
    [InlineData(null, "0.0.1", -1)]
    public void Compare_SegmentBySegment(string? a, string? b, int expected)
    {
        Assert.Equal(expected, VersionCompare.Compare(a, b));
    }

    [Theory]
    [InlineData("1.0.0", "1.0.1", true)]
    [InlineData("1.0.1", "1.0.1", false)]
    [InlineData("1.0.2", "1.0.1", false)]
    public void IsNewerThan_OnlyWhenLatestIsHigher(string installed, string latest, bool expected)
    {
        Assert.Equal(expected, VersionCompare.IsNewerThan(installed, latest));
    }
}
