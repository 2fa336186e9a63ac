namespace dorsaZo.Web.UI.Services;

public interface IAppLogger
{
    void Info(string message);
    void Warn(string message);
    /// <summary>
    /// ex is optional, so an error can be logged with a message alone.
    /// </summary>
    void Error(string message, Exception? ex = null);
}
