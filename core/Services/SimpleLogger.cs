using System;
using System.IO;

namespace vEdition.Core.Services;

/// <summary>
/// Appends lines to one log file a day under the local application data folder
/// (vEdition/logs); a lock keeps lines from different threads whole.
/// </summary>
public static class SimpleLogger
{
    private static readonly object _lock = new();
    private static string _logDir = "";

    public static void Init()
    {
        lock (_lock)
        {
            _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "vEdition", "logs");
            Directory.CreateDirectory(_logDir);
        }
    }

    public static void Info(string message, params object?[] args) =>
        Write("INFO", args.Length > 0 ? string.Format(message, args) : message);

    public static void Error(Exception ex, string message) => Write("ERROR", $"{message}: {ex}");

    private static void Write(string level, string text)
    {
        lock (_lock)
        {
            var path = Path.Combine(_logDir, $"vEdition_{DateTime.Now:yyyyMMdd}.log");
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}{Environment.NewLine}");
        }
    }
}
