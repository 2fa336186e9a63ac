using Microsoft.Win32;

namespace dorsaZo.Desktop;

/// <summary>
/// Per-user Windows autostart via the standard Run registry key.
/// </summary>
public static class WindowsAutostart
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "dorsaZo";

    /// <summary>
    /// An absent key, a non-string value, an empty value or an access error all read as disabled.
    /// </summary>
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            return !string.IsNullOrEmpty(key?.GetValue(ValueName) as string);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// <paramref name="enabled"/> writes a Run entry pointing at the current
    /// running executable; false removes it.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        try
        {
            // Opens the key for writing, creating it if it does not exist; a null result then
            // skips the change silently.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (key is null) return;

            if (enabled)
            {
                // The path is quoted so Windows launches the program correctly when it contains
                // spaces; if the path is unknown, nothing is written.
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                    key.SetValue(ValueName, $"\"{exe}\"");
            }
            else
            {
                // Removing an entry that is already absent is not an error, so disabling can be
                // repeated safely.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch
        {
            // Best-effort: autostart failures must not break the app.
        }
    }
}
