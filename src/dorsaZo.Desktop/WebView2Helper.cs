using Microsoft.Web.WebView2.Core;

namespace dorsaZo.Desktop;

/// <summary>
/// Detects the Microsoft Edge WebView2 runtime needed by BlazorWebView.
/// </summary>
public static class WebView2Helper
{
    /// <summary>
    /// Any empty version string or exception from the runtime probe is treated as not installed.
    /// </summary>
    public static bool IsWebView2Installed()
    {
        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The installed WebView2 runtime version, or null when absent.</summary>
    public static string? GetInstalledVersion()
    {
        // An exception while probing gives null; an empty string is passed through unchanged.
        try
        {
            return CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch
        {
            return null;
        }
    }
}
