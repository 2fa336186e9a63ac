/*
 * Writes info and warning lines to standard output with a level prefix, and errors to standard
 * error with any exception appended on a new line.
 */
using System;

namespace dorsaZo.Web.UI.Services;

public class ConsoleAppLogger : IAppLogger
{
    public void Info(string message) => Console.WriteLine("[INFO] " + message);
    public void Warn(string message) => Console.WriteLine("[WARN] " + message);
    public void Error(string message, Exception? ex = null)
        => Console.Error.WriteLine(ex is null ? "[ERROR] " + message : $"[ERROR] {message}{Environment.NewLine}{ex}");
}
