/*
 * Writes timestamped, level-tagged log lines to the console and, once Init has set a path, appends
 * them to a file. Each public level method funnels into Write, which holds a single lock while it
 * prints the coloured line and then appends it to the file. Any console or file failure is
 * swallowed, so logging never throws to callers. Init creates the log folder and rotates the file
 * once if it is over the size limit.
 */
namespace GarleRia;

// Plain logger with a rolling log file - intentionally no third-party logging library.
public static class Logger
{
    /// <summary>
    /// Serialises the colour swap and the file append, so concurrent callers neither interleave
    /// lines nor leave the wrong colour set.
    /// </summary>
    private static readonly object _lock = new();
    private static string? _logFilePath;
    private const long MaxLogBytes = 5 * 1024 * 1024; // 5 MB, then rotate

    public static void Init(string logFilePath)
    {
        _logFilePath = logFilePath;
        string? dir = Path.GetDirectoryName(logFilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Size is checked only here, so between Init calls the file can grow past the limit.
        RotateIfNeeded();
    }

    public static void Info(string message) => Write("INFO", message, ConsoleColor.Gray);
    public static void Success(string message) => Write("OK", message, ConsoleColor.Green);
    public static void Warn(string message) => Write("WARN", message, ConsoleColor.Yellow);
    public static void Error(string message) => Write("ERROR", message, ConsoleColor.Red);
    public static void Error(string message, Exception ex) => Write("ERROR", $"{message} ({ex.GetType().Name}: {ex.Message})", ConsoleColor.Red);

    private static void Write(string level, string message, ConsoleColor color)
    {
        // The level is left-aligned in five characters, so "OK" becomes "[OK   ]".
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level,-5}] {message}";
        lock (_lock)
        {
            // Console may not exist (e.g. running as a windowed app or as a service).
            try
            {
                ConsoleColor previous = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = color;
                    Console.WriteLine(line);
                }
                finally
                {
                    Console.ForegroundColor = previous;
                }
            }
            catch { }

            // Before Init the path is null, so lines go to the console only.
            if (_logFilePath is not null)
            {
                try { File.AppendAllText(_logFilePath, line + Environment.NewLine); }
                catch { }
            }
        }
    }

    private static void RotateIfNeeded()
    {
        if (_logFilePath is null || !File.Exists(_logFilePath))
        {
            return;
        }

        try
        {
            var info = new FileInfo(_logFilePath);
            if (info.Length <= MaxLogBytes)
            {
                return;
            }

            string backupPath = _logFilePath + ".1";
            // Overwriting keeps at most one backup, and emptying the file rather than deleting it
            // keeps the same path for later appends.
            File.Copy(_logFilePath, backupPath, overwrite: true);
            File.WriteAllText(_logFilePath, string.Empty); // keep the live log file, now empty
        }
        catch { }
    }
}
