using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using vEdition.Core.Services;
using Screen = System.Windows.Forms.Screen;

namespace vEdition.Recorder.Services;

/// <summary>
/// Records the screen to capture.mp4 with ffmpeg's gdigrab; ffmpeg's own output goes to
/// ffmpeg.log beside it.
/// </summary>
public class ScreenCaptureService : IDisposable
{
    private const int STOP_TIMEOUT_MS = 10000;
    private Process? _ffmpeg;
    private StreamWriter? _log;

    public void Start(string sessionDir, Screen screen, int fps) => StartRegion(sessionDir, screen.Bounds, fps);

    public void StartRegion(string sessionDir, Rectangle region, int fps)
    {
        // libx264 with yuv420p refuses odd sizes, so both are rounded down to even.
        int width = region.Width & ~1, height = region.Height & ~1;
        string args = $"-y -f gdigrab -framerate {fps} -offset_x {region.X} -offset_y {region.Y} " +
            $"-video_size {width}x{height} -i desktop -c:v libx264 -pix_fmt yuv420p " +
            $"\"{Path.Combine(sessionDir, "capture.mp4")}\"";
        SimpleLogger.Info("Starting ffmpeg {0}", args);

        _log = new StreamWriter(Path.Combine(sessionDir, "ffmpeg.log"));
        _ffmpeg = new Process
        {
            StartInfo = new ProcessStartInfo(FfmpegLocator.FindPath() ?? "ffmpeg", args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        var log = _log;
        _ffmpeg.ErrorDataReceived += (s, e) => { if (e.Data != null) log.WriteLine(e.Data); };
        _ffmpeg.Start();
        _ffmpeg.BeginErrorReadLine();
    }

    /// <summary>
    /// "q" on stdin makes ffmpeg finish the file; it is killed only when it has not ended in time.
    /// </summary>
    public void Stop()
    {
        if (_ffmpeg == null) return;
        if (!_ffmpeg.HasExited)
        {
            _ffmpeg.StandardInput.Write('q');
            _ffmpeg.StandardInput.Flush();
        }
        if (!_ffmpeg.WaitForExit(STOP_TIMEOUT_MS)) _ffmpeg.Kill();
        _ffmpeg.WaitForExit();
        SimpleLogger.Info("ffmpeg exited with code {0}", _ffmpeg.ExitCode);
        _ffmpeg.Dispose();
        _ffmpeg = null;
        _log?.Dispose();
        _log = null;
    }

    public void Dispose() => Stop();
}
