/*
 * Builds the version string shown in the UI from an assembly, falling back to a fixed default.
 */
using System.Reflection;

namespace dorsaZo.Web.UI.Services;

public static class AppVersion
{
    public static string DisplayVersion(Assembly? asm)
    {
        var info = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Strips build suffixes: "2.4.1+abc" or "2.4.1-beta" gives "2.4.1", which is used only
            // if it parses as a Version.
            var core = info.Split('+', ' ', '-')[0].Trim();
            if (Version.TryParse(core, out _))
                return core;
        }
        return asm?.GetName().Version?.ToString(3) ?? "1.0.0";
    }
}
