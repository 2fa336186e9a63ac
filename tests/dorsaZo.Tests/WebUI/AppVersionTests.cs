/*
 * Checks AppVersion.DisplayVersion on assemblies built in memory with chosen attributes. An
 * informational version yields its numeric part without prerelease or build suffix. A missing or
 * unparsable one falls back to the first three parts of the assembly version. Passing no assembly
 * gives 1.0.0.
 */
using System.Reflection;
using System.Reflection.Emit;
using dorsaZo.Web.UI.Services;

namespace dorsaZo.Tests.WebUI;

public class AppVersionTests
{
    [Theory]
    [InlineData("1.2.3-beta+abc", "1.2.3")] // suffixes dropped
    [InlineData("nightly", "4.5.6")]        // not a version: three-part assembly version
    [InlineData(null, "4.5.6")]
    public void DisplayVersion_InformationalThenAssemblyVersion(string? informational, string expected)
    {
        var attrs = informational is null ? Array.Empty<CustomAttributeBuilder>() :
            [new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, [informational])];
        var asm = AssemblyBuilder.DefineDynamicAssembly(
            new AssemblyName("v") { Version = new Version(4, 5, 6, 7) }, AssemblyBuilderAccess.Run, attrs);
        Assert.Equal(expected, AppVersion.DisplayVersion(asm));
    }

    [Fact]
    public void DisplayVersion_NoAssembly() => Assert.Equal("1.0.0", AppVersion.DisplayVersion(null));
}
