using System;
using System.Collections.Generic;
using System.IO;

namespace vEdition.Core.Services;

/// <summary>
/// Settings as KEY=VALUE lines in vEdition/config.txt under the user's application data folder;
/// a value is everything after the first '='.
/// </summary>
public static class ConfigManager
{
    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "vEdition", "config.txt");

    public static string Get(string key, string defaultValue)
    {
        var path = ConfigPath;
        if (!File.Exists(path)) return defaultValue;
        foreach (var line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq > 0 && line[..eq] == key) return line[(eq + 1)..];
        }
        return defaultValue;
    }

    public static void Set(string key, string value)
    {
        var path = ConfigPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>());
        int index = lines.FindIndex(l => l.StartsWith(key + "=", StringComparison.Ordinal));
        if (index >= 0) lines[index] = $"{key}={value}";
        else lines.Add($"{key}={value}");
        File.WriteAllLines(path, lines);
    }
}
