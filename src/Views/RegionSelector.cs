using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace vEdition.Recorder.Views;

/// <summary>
/// Dims every monitor and lets the user drag a rectangle; SelectedRegion is in screen pixels.
/// </summary>
public class RegionSelector : Window
{
    private readonly Canvas _canvas = new();
    private readonly Rectangle _box = new() { Stroke = Brushes.Red, StrokeThickness = 2, Visibility = Visibility.Collapsed };
    private Point _start;
    private bool _dragging;

    public System.Drawing.Rectangle? SelectedRegion { get; private set; }

    public RegionSelector()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // A nearly clear fill still takes the mouse, where a transparent one would let it through.
        Background = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        Cursor = Cursors.Cross;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        _canvas.Children.Add(_box);
        Content = _canvas;

        MouseLeftButtonDown += (s, e) =>
        {
            _start = e.GetPosition(this);
            _dragging = true;
            CaptureMouse();
            UpdateBox(_start);
            _box.Visibility = Visibility.Visible;
        };
        MouseMove += (s, e) => { if (_dragging) UpdateBox(e.GetPosition(this)); };
        MouseLeftButtonUp += (s, e) =>
        {
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
            // PointToScreen gives device pixels, the units ffmpeg's offsets use.
            var a = PointToScreen(_start);
            var b = PointToScreen(e.GetPosition(this));
            var region = new System.Drawing.Rectangle((int)Math.Min(a.X, b.X), (int)Math.Min(a.Y, b.Y),
                (int)Math.Abs(a.X - b.X), (int)Math.Abs(a.Y - b.Y));
            if (region.Width > 0 && region.Height > 0) SelectedRegion = region;
            DialogResult = SelectedRegion.HasValue;
        };
        KeyDown += (s, e) => { if (e.Key == Key.Escape) DialogResult = false; };
    }

    private void UpdateBox(Point end)
    {
        Canvas.SetLeft(_box, Math.Min(_start.X, end.X));
        Canvas.SetTop(_box, Math.Min(_start.Y, end.Y));
        _box.Width = Math.Abs(end.X - _start.X);
        _box.Height = Math.Abs(end.Y - _start.Y);
    }
}
