using dorsaZo.Web.UI.Services;

namespace dorsaZo.Desktop.Logging;

/// <summary>
/// Desktop implementation of IAppLogger. Entries land in the same file as the rest of the desktop logs.
/// </summary>
internal class DesktopLogger : IAppLogger
{
    /// <summary>
    /// These wrappers add a call frame, so the caller file and line logged by FileLog are always
    /// this file's, not the screen that called IAppLogger.
    /// </summary>
    public void Info(string message)  => FileLog.Info(message);
    public void Warn(string message)  => FileLog.Warn(message);
    public void Error(string message, Exception? ex = null) => FileLog.Error(message, ex);
}
