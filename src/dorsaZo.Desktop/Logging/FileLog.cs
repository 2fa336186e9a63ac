using System.Text.RegularExpressions;

namespace dorsaZo.Desktop.Logging;

/// <summary>
/// Append-only file logger for the desktop process. Static methods only —
/// no Console.WriteLine in this path.
///
/// Daily log rotation: a new file is opened whenever the date changes.
/// All entries are redacted of JWT tokens and Bearer credentials before writing.
/// </summary>
internal static class FileLog
{
    private static readonly string LogDir;
    private static readonly object Lock = new();
    private static StreamWriter? _writer;
    private static string _currentDate = "";

    // Patterns to redact from log entries (JWT tokens, bearer headers, token query params)
    private static readonly Regex JwtRegex    = new(@"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}",
                                                    RegexOptions.Compiled);
    private static readonly Regex BearerRegex = new(@"(?i)Bearer\s+[A-Za-z0-9._~+/=]{8,}",
                                                    RegexOptions.Compiled);
    private static readonly Regex TokenQueryRegex = new(@"(?i)([?&](?:access_)?token=)[^&\s""']+",
                                                    RegexOptions.Compiled);

    /// <summary>Directory where log files are stored.</summary>
    public static string LogDirPath => LogDir;

    static FileLog()
    {
        LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dorsaZo", "logs");

        // Runs once per process; if directory creation or opening the file throws here, every
        // later use of FileLog fails with a type initialization error.
        Directory.CreateDirectory(LogDir);
        OpenWriter();
    }

    /// <summary>Returns the path to today's log file (may not exist yet).</summary>
    public static string GetLogPath() =>
        Path.Combine(LogDir, $"app-{DateTime.Now:yyyyMMdd}.log");

    private static void OpenWriter()
    {
        _currentDate = DateTime.Now.ToString("yyyyMMdd");
        // AutoFlush writes each line through to the file immediately, so a crash loses at most the
        // line being written.
        _writer = new StreamWriter(
            new FileStream(
                Path.Combine(LogDir, $"app-{_currentDate}.log"),
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite))   // ReadWrite: allows external tools / OS to read the live file
        { AutoFlush = true };
    }

    private static void EnsureWriter()
    {
        // Rotate to a new file at midnight
        var today = DateTime.Now.ToString("yyyyMMdd");
        // Compares local-time date strings, so a clock change across midnight also switches files,
        // and Append reopens an earlier day's file.
        if (_currentDate != today)
        {
            _writer?.Dispose();
            OpenWriter();
        }
    }

    public static void Info(string message,
                            [System.Runtime.CompilerServices.CallerFilePath] string? file = null,
                            [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) =>
        Write("INFO", message, file, line);

    public static void Warn(string message,
                            [System.Runtime.CompilerServices.CallerFilePath] string? file = null,
                            [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) =>
        Write("WARN", message, file, line);

    public static void Error(string message, Exception? ex = null,
                             [System.Runtime.CompilerServices.CallerFilePath] string? file = null,
                             [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) =>
        Write("ERROR", ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}", file, line);

    /// <summary>
    /// Replaces JWT tokens, Authorization bearer values, and token query params with [REDACTED].
    /// </summary>
    private static string Redact(string message)
    {
        // JWTs are replaced first, so a bearer header carrying a JWT is already "[JWT]" and the
        // bearer pattern no longer matches it.
        message = JwtRegex.Replace(message, "[JWT]");
        message = BearerRegex.Replace(message, "Bearer [REDACTED]");
        // $1 keeps the "?token=" or "&access_token=" prefix, so "?token=abc&x=1" becomes
        // "?token=[REDACTED]&x=1".
        message = TokenQueryRegex.Replace(message, "$1[REDACTED]");
        return message;
    }

    private static void Write(string level, string message, string? file, int line)
    {
        // Redaction runs before the exception text is formatted into the entry, so tokens in
        // ex.Message and the stack trace are masked too.
        message = Redact(message);

        var src = file is not null ? Path.GetFileNameWithoutExtension(file) : "?";
        // The timestamp is taken outside the lock, so under contention entries may land slightly
        // out of time order.
        var entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] ({src}:{line}) {message}";
        lock (Lock)
        {
            // Logging failures are swallowed so a full disk or locked file never crashes the
            // caller; those entries are simply lost.
            try
            {
                // Rotation is checked only when something is written, so a quiet day produces no
                // file.
                EnsureWriter();   // handles midnight rotation
                _writer?.WriteLine(entry);
            }
            catch { }
        }
    }

    /// <summary>Flush the current log file to disk. Call before halting the process.</summary>
    public static void Flush()
    {
        lock (Lock)
        {
            // With AutoFlush set this mostly matters for the underlying stream's buffer; errors
            // are ignored so shutdown never fails on logging.
            try { _writer?.Flush(); } catch { }
        }
    }
}
