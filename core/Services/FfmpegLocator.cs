using System;
using System.Diagnostics;
using System.IO;

namespace vEdition.Core.Services;

public static class FfmpegLocator
{
    /// <summary>
    /// Full path of ffmpeg in the first folder of PATH that holds it, or null.
    /// </summary>
    public static string? FindPath()
    {
        string exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in dirs)
        {
            var candidate = Path.Combine(dir.Trim('"'), exe);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static bool IsAvailable() => FindPath() != null;

    /// <summary>
    /// The word after "ffmpeg version" on the first line of `ffmpeg -version`.
    /// </summary>
    public static string GetVersion()
    {
        var psi = new ProcessStartInfo(FindPath() ?? "ffmpeg", "-version")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi)!;
        string firstLine = process.StandardOutput.ReadLine() ?? "";
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        var words = firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length > 2 ? words[2] : firstLine;
    }
}
