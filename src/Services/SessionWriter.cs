using System.IO;
using System.Linq;
using System.Text.Json;
using vEdition.Core.Services;
using Screen = System.Windows.Forms.Screen;

namespace vEdition.Recorder.Services;

/// <summary>
/// Writes session.json, which the editor plug-in opens together with capture.mp4.
/// </summary>
public class SessionWriter
{
    private static readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public void SaveToDir(string dir, MouseHookService hook, Screen screen)
    {
        var bounds = screen.Bounds;
        var session = new
        {
            Monitor = new { screen.DeviceName, bounds.X, bounds.Y, bounds.Width, bounds.Height },
            DurationMs = hook.ElapsedMs,
            Video = "capture.mp4",
            Events = hook.Events.Select(e => new { e.TimeMs, e.X, e.Y, Kind = e.Kind.ToString() })
        };
        File.WriteAllText(Path.Combine(dir, "session.json"), JsonSerializer.Serialize(session, _options));
        SimpleLogger.Info("Session saved to {0} with {1} events", dir, hook.Events.Count);
    }
}
