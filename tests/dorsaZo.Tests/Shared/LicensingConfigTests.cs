/*
 * Checks how LicensingConfig resolves a licensing setting from one shared in-memory configuration.
 * A key scoped by licence kind wins, then the general key, then the fallback the caller passes. A
 * price with no key at all comes back as null.
 */
using dorsaZo.Shared;
using Microsoft.Extensions.Configuration;

namespace dorsaZo.Tests.Shared;

public class LicensingConfigTests
{
    /// <summary>
    /// Holds a scoped and a general value for the same keys, so each case can tell which level
    /// answered. QuotaBase, and any key scoped to Trial or DesktopCloud, are absent so that the
    /// lower levels get reached.
    /// </summary>
    private static readonly IConfiguration Config = new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Licenses:DesktopLocal:MaxDevices"] = "5",
            ["Licenses:MaxDevices"] = "12",
            ["Licenses:Active:QuotaAlertThreshold"] = "0.9",
            ["Licenses:QuotaAlertThreshold"] = "0.5",
            ["Licenses:Active:MonthlyPrice"] = "15000",
        })
        .Build();

    [Theory]
    [InlineData("MaxDevices", "DesktopLocal", 5)]  // scoped key first
    [InlineData("MaxDevices", "DesktopCloud", 12)] // missing scoped key falls through, not 0
    [InlineData("MaxDevices", null, 12)]
    [InlineData("QuotaBase", "Active", 500)]       // neither key: fallback
    public void GetInt_ScopedThenGeneralThenFallback(string key, string? kind, int expected)
    {
        // 500 is the fallback, and only the QuotaBase case returns it, because that key has
        // neither a scoped nor a general entry.
        Assert.Equal(expected, LicensingConfig.GetInt(Config, key, 500, kind));
    }

    [Theory]
    [InlineData("Active", 0.9)]
    [InlineData("Trial", 0.5)]
    public void GetDouble_ScopedThenGeneral(string kind, double expected)
    {
        Assert.Equal(expected, LicensingConfig.GetDouble(Config, "QuotaAlertThreshold", 0.8, kind));
    }

    [Theory]
    [InlineData("Active", 15000.0)]
    [InlineData("Trial", null)] // undefined price stays null, not 0
    public void GetPrice_NullWhenUndefined(string kind, double? expected)
    {
        // The expectation arrives as a double and is cast, because attribute arguments cannot be
        // decimal constants. Trial has no MonthlyPrice key, so null is expected.
        Assert.Equal((decimal?)expected, LicensingConfig.GetPrice(Config, kind, "MonthlyPrice"));
    }
}
