/*
 * Main recorder window: the user picks a monitor, a drawn region or a window, an output folder and
 * a stop key, then starts recording. Record creates a timestamped session folder, starts screen
 * capture, the mouse hook, the elapsed-time timer and an optional cursor highlight, and hides
 * itself behind a StopOverlay. Stopping goes through DoStop, reached by closing the overlay,
 * pressing the stop key or the Stop button. DoStop tears these down in order, writes the session
 * with SessionWriter and reports the saved video size. _selectedScreen, _selectedRegion and
 * _sessionDir carry state from selection to Record and then to DoStop.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using vEdition.Core.Services;
using vEdition.Core.Models;
using vEdition.Recorder.Services;
using Color = System.Windows.Media.Color;
using Screen = System.Windows.Forms.Screen;

namespace vEdition.Recorder.Views;

public partial class RecorderWindow : Window
{
    private readonly MouseHookService _mouseHook = new();
    private readonly ScreenCaptureService _capture = new();
    private readonly SessionWriter _sessionWriter = new();
    private readonly DispatcherTimer _timer;
    private Screen? _selectedScreen;
    /// <summary>
    /// Holds either a region drawn by the user or a picked window's bounds; a non-null
    /// _selectedWindowTitle marks the second case.
    /// </summary>
    private Rectangle? _selectedRegion;
    private string? _selectedWindowTitle;
    private string? _sessionDir;
    private string _outputDir = "";
    /// <summary>
    /// Starts as the code KeyNameToVk gives for the "F9" label below, and is overwritten from
    /// config in the constructor.
    /// </summary>
    private int _stopHotkeyVk = 0x78;
    private string _stopHotkeyLabel = "F9";
    private StopOverlay? _stopOverlay;
    private MouseHighlight? _mouseHighlight;

    public RecorderWindow()
    {
        InitializeComponent();
        SimpleLogger.Init();

        // Load output directory from config
        _outputDir = ConfigManager.Get("SESSIONS_DIR",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "vEdition Sessions"));
        // Does nothing if the folder exists, so the default folder is created only on first use.
        Directory.CreateDirectory(_outputDir);
        OutputPathText.Text = _outputDir;

        // Load stop hotkey
        _stopHotkeyLabel = ConfigManager.Get("STOP_HOTKEY", "F9");
        // A label KeyNameToVk does not recognise falls back to the F9 code.
        _stopHotkeyVk = KeyNameToVk(_stopHotkeyLabel);
        if (StopHotkeyButton != null)
            StopHotkeyButton.Content = $"Stop: {_stopHotkeyLabel}";

        // Dispatcher.Invoke runs the handler on the UI thread. The overlay's Closed handler is
        // removed before closing it, so StopOverlay_Closed does not call DoStop a second time.
        // Nothing happens unless the overlay is visible.
        _mouseHook.StopHotkeyPressed += () => {
            Dispatcher.Invoke(() => {
                if (_stopOverlay?.IsVisible == true)
                {
                    _stopOverlay.Closed -= StopOverlay_Closed;
                    _stopOverlay.Close();
                    _stopOverlay = null;
                    DoStop();
                }
            });
        };

        PopulateMonitors();
        CheckFfmpeg();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += Timer_Tick;

        _mouseHook.EventCaptured += (e) =>
        {
            Dispatcher.Invoke(() =>
            {
                int clicks = 0;
                // Recounts clicks over the whole event list on every captured event, so the label
                // always matches the list.
                foreach (var ev in _mouseHook.Events) { if (ev.IsClick) clicks++; }
                ClickCount.Text = $"  {clicks} clicks";
            });
        };

        Closed += (s, e) =>
        {
            // Releases the capture and hook services when the window closes.
            _capture.Dispose();
            _mouseHook.Dispose();
            _timer.Stop();
        };
    }

    private void PopulateMonitors()
    {
        foreach (var screen in Screen.AllScreens)
        {
            var label = $"{screen.DeviceName} ({screen.Bounds.Width}x{screen.Bounds.Height})";
            if (screen.Primary) label += " [Primary]";
            // Entries follow the order of Screen.AllScreens; BtnRecord_Click relies on this to
            // turn the combo index back into a Screen.
            MonitorCombo.Items.Add(label);
        }
        if (MonitorCombo.Items.Count > 0) MonitorCombo.SelectedIndex = 0;
        // Set to the primary screen whatever index 0 is; BtnRecord_Click replaces it with the
        // combo's choice.
        _selectedScreen = Screen.PrimaryScreen;
    }

    private void CheckFfmpeg()
    {
        // Without FFmpeg, recording stays disabled for this run and the version is never logged.
        if (!FfmpegLocator.IsAvailable())
        {
            BtnRecord.IsEnabled = false;
            BtnRecord.Content = "● FFmpeg not found";
            MessageBox.Show(
                "FFmpeg is required for screen recording.\n\n" +
                "Install via one of:\n" +
                "  winget install Gyan.FFmpeg\n" +
                "  choco install ffmpeg\n" +
                "  https://ffmpeg.org/download.html\n\n" +
                "Then restart vEdition Recorder.",
                "vEdition — FFmpeg Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SimpleLogger.Info("FFmpeg found: {0}", FfmpegLocator.GetVersion());
    }

    private void BtnRegion_Click(object? sender, RoutedEventArgs e)
    {
        var selector = new RegionSelector();
        // The same button acts as a reset: cancelling the selector while a region is set clears
        // that region.
        if (selector.ShowDialog() == true && selector.SelectedRegion.HasValue)
        {
            _selectedRegion = selector.SelectedRegion.Value;
            // A drawn region replaces any picked window, so the window title and button label are
            // reset.
            _selectedWindowTitle = null;
            var r = _selectedRegion.Value;
            RegionInfo.Text = $"Region: {r.Width}×{r.Height} at ({r.X},{r.Y})";
            BtnRegion.Content = "⬒ Reset";
            BtnWindow.Content = "☐ Window";
            SimpleLogger.Info("Region selected: {0}x{1} at ({2},{3})", r.Width, r.Height, r.X, r.Y);
        }
        else if (_selectedRegion != null)
        {
            _selectedRegion = null;
            RegionInfo.Text = "";
            BtnRegion.Content = "⬒ Region";
        }
    }

    private void BtnWindow_Click(object? sender, RoutedEventArgs e)
    {
        // A second click after a window was picked clears both the title and the bounds.
        if (_selectedWindowTitle != null)
        {
            _selectedWindowTitle = null;
            _selectedRegion = null;
            RegionInfo.Text = "";
            BtnWindow.Content = "☐ Window";
            return;
        }

        // This window is hidden and the UI thread is blocked 300 ms before the picker opens. The
        // window is shown again whatever the picker returns.
        Hide();
        System.Threading.Thread.Sleep(300);
        var picker = new WindowPicker();
        bool? result = picker.ShowDialog();
        Show();
        if (result == true && picker.SelectedBounds.HasValue)
        {
            _selectedWindowTitle = picker.SelectedWindowTitle;
            _selectedRegion = picker.SelectedBounds;
            var r = picker.SelectedBounds.Value;
            RegionInfo.Text = $"Window: {_selectedWindowTitle} ({r.Width}×{r.Height})";
            BtnWindow.Content = "☐ Reset";
            BtnRegion.Content = "⬒ Region";
            SimpleLogger.Info("Window picked: \"{0}\" at ({1},{2}) {3}x{4}",
                _selectedWindowTitle, r.X, r.Y, r.Width, r.Height);
        }
    }

    private void BtnBrowse_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select folder to save recordings",
            SelectedPath = _outputDir,
            ShowNewFolderButton = true
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _outputDir = dlg.SelectedPath;
            OutputPathText.Text = _outputDir;
            // Saved under SESSIONS_DIR, the key the constructor reads on the next start.
            ConfigManager.Set("SESSIONS_DIR", _outputDir);
            SimpleLogger.Info("Output directory changed: {0}", _outputDir);
        }
    }

    private void BtnRecord_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            int sel = MonitorCombo.SelectedIndex;
            // An index outside the current screen list leaves the earlier _selectedScreen in
            // place.
            if (sel >= 0 && sel < Screen.AllScreens.Length)
                _selectedScreen = Screen.AllScreens[sel];

            // The folder name has one-second resolution; CreateDirectory does not fail if the
            // folder already exists.
            _sessionDir = Path.Combine(_outputDir, $"session_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(_sessionDir);

            // A region or picked window takes precedence over the whole monitor.
            if (_selectedRegion != null)
                _capture.StartRegion(_sessionDir, _selectedRegion.Value, 30);
            else
                _capture.Start(_sessionDir, _selectedScreen!, 30);

            // The hook always gets the selected monitor, even when only a region is being
            // captured.
            _mouseHook.Start(_selectedScreen);
            _mouseHook.SetStopHotkey(_stopHotkeyVk);
            _timer.Start();
            SimpleLogger.Info("Recording started on {0}", _selectedScreen!.DeviceName);

            // The highlight window is always created so DoStop can shut it down, but it is shown
            // only if the halo or trail is enabled.
            _mouseHighlight = new MouseHighlight
            {
                ShowHalo = ChkHalo.IsChecked == true,
                ShowTrail = ChkTrail.IsChecked == true
            };
            if (_mouseHighlight.ShowHalo || _mouseHighlight.ShowTrail)
                _mouseHighlight.Show();

            Hide();
            _stopOverlay = new StopOverlay();
            // The overlay's pause toggle reaches only the mouse hook; _capture receives no call
            // here.
            _stopOverlay.PauseToggled += () => {
                if (_stopOverlay.IsPaused)
                    _mouseHook.Pause();
                else
                    _mouseHook.Resume();
            };
            _stopOverlay.Closed += StopOverlay_Closed;
            _stopOverlay.Show();
        }
        catch (Exception ex)
        {
            SimpleLogger.Error(ex, "Failed to start recording");
            // Brings the window back if starting failed, including after Hide has already run.
            Show();
            MessageBox.Show($"Failed to start recording:\n{ex.Message}", "vEdition Recorder",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void StopOverlay_Closed(object? sender, EventArgs e)
    {
        // The handler removes itself first, so a later close cannot trigger it again.
        _stopOverlay!.Closed -= StopOverlay_Closed;
        if (_stopOverlay.StopRequested)
            DoStop();
        else
            DoStop(); // X button clicked — stop anyway
    }

    private void BtnPause_Click(object sender, RoutedEventArgs e)
    {
        if (_mouseHook.IsPaused)
        {
            _mouseHook.Resume();
            BtnPause.Content = "⏸ Pause";
            // Red while recording and amber while paused; DoStop resets the indicator to grey.
            RecIndicator.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
        }
        else
        {
            _mouseHook.Pause();
            BtnPause.Content = "▶ Resume";
            RecIndicator.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        }
    }

    private void BtnStop_Click(object? sender, RoutedEventArgs e)
    {
        DoStop();
    }

    private void DoStop()
    {
        try
        {
            // Teardown order: highlight, hook, timer, then capture. The video file is checked and
            // the session saved only after all of these have stopped.
            _mouseHighlight?.Shutdown();
            _mouseHighlight = null;
            _mouseHook.Stop();
            _timer.Stop();
            _capture.Stop();

            _sessionWriter.SaveToDir(_sessionDir!, _mouseHook, _selectedScreen!);

            // Check capture file
            var videoPath = Path.Combine(_sessionDir!, "capture.mp4");
            // A missing file counts as size 0 and is reported as a failure.
            long videoSize = File.Exists(videoPath) ? new FileInfo(videoPath).Length : 0;

            // Integer division, so 1,536,000 bytes shows as 1500KB.
            string videoStatus = videoSize > 0
                ? $"Video: {videoSize / 1024}KB"
                : "Video: FAILED — check FFmpeg log";

            // Show window and bring to front
            Show();
            Activate();

            TimerText.Text = "00:00:00";
            ClickCount.Text = "  0 clicks";
            RecIndicator.Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105));

            MessageBox.Show(
                $"Session saved!\n\nPath: {_sessionDir}\n" +
                $"Events: {_mouseHook.Events.Count}\n" +
                $"{videoStatus}\n\n" +
                $"Open this folder in vEdition plugin\n(VEGAS → Tools → Scripting → vEdition).",
                "vEdition Recorder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // On any failure the window is shown again so the user is not left with no visible
            // window.
            Show();
            SimpleLogger.Error(ex, "Failed to stop recording");
            MessageBox.Show($"Error stopping: {ex.Message}", "vEdition Recorder",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // ElapsedMs comes from the mouse hook; for example 3,723,000 ms displays as 01:02:03.
        var ts = TimeSpan.FromMilliseconds(_mouseHook.ElapsedMs);
        TimerText.Text = ts.ToString(@"hh\:mm\:ss");
    }

    private void StopHotkeyButton_Click(object? sender, RoutedEventArgs e)
    {
        StopHotkeyButton.Content = "Press a key...";
        // The next key press on the focused button is taken as the new stop key; CaptureStopHotkey
        // unsubscribes itself.
        StopHotkeyButton.PreviewKeyDown += CaptureStopHotkey;
        StopHotkeyButton.Focus();
    }

    private void CaptureStopHotkey(object? sender, KeyEventArgs e)
    {
        StopHotkeyButton.PreviewKeyDown -= CaptureStopHotkey;
        // Falls back to SystemKey when Key gives no code, as happens with system-key presses.
        int vk = KeyInterop.VirtualKeyFromKey(e.Key);
        if (vk == 0) vk = KeyInterop.VirtualKeyFromKey(e.SystemKey);
        // 0x10, 0x11 and 0x12 are Shift, Ctrl and Alt, and 0xA0–0xA5 their left and right keys;
        // those and unmapped keys keep the previous hotkey.
        if (vk != 0 && vk != 0x10 && vk != 0x11 && vk != 0x12 && (vk < 0xA0 || vk > 0xA5)) // skip modifiers
        {
            _stopHotkeyVk = vk;
            _stopHotkeyLabel = VkToKeyName(vk);
            // The label, not the code, is saved to config, and KeyNameToVk turns it back into the
            // code on the next start.
            ConfigManager.Set("STOP_HOTKEY", _stopHotkeyLabel);
            StopHotkeyButton.Content = $"Stop: {_stopHotkeyLabel}";
        }
        else
        {
            StopHotkeyButton.Content = $"Stop: {_stopHotkeyLabel}";
        }
        // Marks the key handled so it does not also act on the focused button.
        e.Handled = true;
    }

    /// <summary>
    /// Matching ignores case. For example, "f9" gives 0x78, "0x2D" parses as hex to 45, and "a"
    /// gives the code of 'A', 65. A bad hex string or any other name gives 0x78.
    /// </summary>
    private static int KeyNameToVk(string name) => name.ToUpper() switch
    {
        "F1" => 0x70, "F2" => 0x71, "F3" => 0x72, "F4" => 0x73,
        "F5" => 0x74, "F6" => 0x75, "F7" => 0x76, "F8" => 0x77,
        "F9" => 0x78, "F10" => 0x79, "F11" => 0x7A, "F12" => 0x7B,
        "ESCAPE" => 0x1B, "PAUSE" => 0x13,
        var hex when hex.StartsWith("0X") && int.TryParse(hex[2..], System.Globalization.NumberStyles.HexNumber, null, out int vk) => vk,
        _ => name.Length == 1 && char.IsLetterOrDigit(name[0]) ? char.ToUpper(name[0]) : 0x78
    };

    private static string VkToKeyName(int vk)
    {
        // For example, 0x78 gives 0x78 − 0x70 + 1 = 9, so "F9".
        if (vk >= 0x70 && vk <= 0x7B) return $"F{vk - 0x70 + 1}";
        // Codes in this range are shown as the character they cast to, '0' through 'Z'.
        if (vk >= 0x30 && vk <= 0x5A) return ((char)vk).ToString();
        if (vk == 0x13) return "Pause";
        if (vk == 0x1B) return "Escape";
        // Other keys are saved as hex such as "0x2D", which KeyNameToVk reads back as that code.
        return $"0x{vk:X2}";
    }
}
