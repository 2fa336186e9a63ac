/*
 * Checks SaleReference.Create. It joins a prefix taken from the service name, the instant written
 * as yyMMdd.HHmm, and a two-character suffix taken from the Guid. Known service names map to fixed
 * prefixes, whatever their case or spacing. Unknown names give the initials of their first two
 * words, and a blank name gives EF.
 */
using System.Globalization;
using dorsaZo.Shared;

namespace dorsaZo.Tests.Shared;

public class SaleReferenceTests
{
    private static readonly DateTime At = new(2024, 1, 15, 8, 0, 0);
    private static readonly Guid Id = Guid.Parse("00000000-0000-0000-0000-00000000003f");

    [Theory]
    [InlineData(" orange MONEY ", "OM")]   // authority values, case and spaces ignored
    [InlineData("2Toiamoi", "T2")]
    [InlineData("Cash  Point Plus", "CP")] // unknown: initials of the first two words
    [InlineData("cash", "C")]
    [InlineData("   ", "EF")]
    public void Create_PrefixFromServiceName(string serviceName, string prefix)
    {
        // The Guid ends in 3f and the expected suffix is 3F, so the suffix is upper-case.
        Assert.Equal(prefix + "240115.0800-3F", SaleReference.Create(serviceName, At, Id));
    }

    [Fact]
    public void Create_EmptyGuidGives00()
    {
        Assert.Equal("MV240115.0800-00", SaleReference.Create("MVola", At, Guid.Empty));
    }

    [Fact]
    public void Create_DoesNotDependOnCurrentCulture()
    {
        var saved = CultureInfo.CurrentCulture;
        try
        {
            // The expected string holds only if Create writes the year without the current
            // culture's calendar. The finally block puts the saved culture back so other tests are
            // unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH"); // Buddhist calendar: year 2567
            Assert.Equal("MV240115.0800-3F", SaleReference.Create("MVola", At, Id));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
