namespace ValneTia.Services;

public enum LogLevel { Debug, Info, Warn, Error }

public sealed record LogEntry(DateTime Time, LogLevel Level, string Message)
{
    public string Formatted => $"{Time:yyyy-MM-dd HH:mm:ss.fff} [{Level.ToString().ToUpperInvariant()}] {Message}";
}

/// <summary>
/// The program's log: a ring of recent entries for the log viewer, and one file per day under
/// <see cref="LogDir"/>. Safe to call from any thread.
/// </summary>
public static class LogService
{
    private const int Capacity = 2000;
    private static readonly object _lock = new();
    private static readonly Queue<LogEntry> _recent = new();

    public static string LogDir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValneTia", "logs");

    /// <summary>Raised after each entry is recorded, on the thread that logged it.</summary>
    public static event Action<LogEntry>? LogAdded;

    public static void Info(string msg) => Write(LogLevel.Info, msg);
    public static void Warn(string msg) => Write(LogLevel.Warn, msg);
    public static void Error(string msg, Exception? ex = null) =>
        Write(LogLevel.Error, ex == null ? msg : $"{msg}: {ex}");

    public static IEnumerable<LogEntry> GetRecentLogs()
    {
        lock (_lock) return _recent.ToArray();
    }

    public static void ClearBuffer()
    {
        lock (_lock) _recent.Clear();
    }

    private static void Write(LogLevel level, string msg)
    {
        var entry = new LogEntry(DateTime.Now, level, msg);
        lock (_lock)
        {
            _recent.Enqueue(entry);
            while (_recent.Count > Capacity) _recent.Dequeue();
            try
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, $"valnetia-{entry.Time:yyyyMMdd}.log"),
                    entry.Formatted + Environment.NewLine);
            }
            catch { /* a log that cannot be written must not break the caller */ }
        }
        LogAdded?.Invoke(entry);
    }
}
