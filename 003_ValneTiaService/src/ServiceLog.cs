namespace ValneTia.Service;

/// <summary>The service's log: each line goes to the console and to service.log beside the config.</summary>
internal static class ServiceLog
{
    private static readonly object _lock = new();

    public static readonly string LogPath = Path.Combine(ServiceConfig.Dir, "service.log");

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg, Exception? ex = null) => Write("ERROR", ex == null ? msg : $"{msg}: {ex}");

    private static void Write(string level, string msg)
    {
        // Timestamps are local time, to the millisecond.
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}";
        // IPC connections are served at the same time, so the lock keeps lines whole and in order.
        lock (_lock)
        {
            Console.WriteLine(line);
            try
            {
                // Created on every write so logging works even before the config directory exists.
                Directory.CreateDirectory(ServiceConfig.Dir);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch { /* a log that cannot be written must not stop the service */ }
        }
    }
}
