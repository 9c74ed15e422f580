namespace DRALATO.Passkey.Helpers;

/// <summary>
/// The app's log: each line goes to a dated file under AppPaths.Logs and to LineWritten, which the main
/// window shows.
/// </summary>
public static class Logger
{
    private static readonly object Gate = new();

    /// <summary>Raised for every line, on the thread that wrote it.</summary>
    public static event Action<string, LogLevel>? LineWritten;

    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warning(string message) => Write(LogLevel.Warning, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Exception(Exception ex, string context) => Write(LogLevel.Error, $"{context}: {ex}");

    /// <summary>Deletes the log files last written more than <paramref name="days"/> days ago.</summary>
    public static void CleanupOldLogs(int days)
    {
        if (!Directory.Exists(AppPaths.Logs)) return;
        foreach (var file in Directory.EnumerateFiles(AppPaths.Logs, "*.log"))
        {
            try { if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-days)) File.Delete(file); }
            catch (Exception ex) { Warning($"Couldn't delete the old log {Path.GetFileName(file)}: {ex.Message}"); }
        }
    }

    private static void Write(LogLevel level, string message)
    {
        var now = DateTime.Now;
        try
        {
            lock (Gate)
            {
                AppPaths.EnsureCreated();
                File.AppendAllText(Path.Combine(AppPaths.Logs, $"passkey-{now:yyyy-MM-dd}.log"),
                    $"{now:HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-7} {message}{Environment.NewLine}");
            }
        }
        catch { /* a log that can't be written never stops the app */ }
        LineWritten?.Invoke(message, level);
    }
}
