using System;
using System.Windows;
using System.Windows.Controls;

namespace vEdition.Recorder.Views;

/// <summary>
/// Small topmost window shown while recording, with Pause and Stop; closing it by its X stops too.
/// </summary>
public class StopOverlay : Window
{
    private readonly Button _pauseButton;

    public bool IsPaused { get; private set; }
    public bool StopRequested { get; private set; }
    public event Action? PauseToggled;

    public StopOverlay()
    {
        Title = "vEdition — Recording";
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = SystemParameters.WorkArea.Right - 260;
        Top = SystemParameters.WorkArea.Top + 20;

        _pauseButton = new Button { Content = "⏸ Pause", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        _pauseButton.Click += (s, e) =>
        {
            IsPaused = !IsPaused;
            _pauseButton.Content = IsPaused ? "▶ Resume" : "⏸ Pause";
            PauseToggled?.Invoke();
        };

        var stopButton = new Button { Content = "■ Stop", Padding = new Thickness(12, 4, 12, 4) };
        stopButton.Click += (s, e) =>
        {
            StopRequested = true;
            Close();
        };

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
        panel.Children.Add(_pauseButton);
        panel.Children.Add(stopButton);
        Content = panel;
    }
}
