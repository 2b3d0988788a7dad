/*
 * Draws a full-screen, topmost, click-through overlay that follows the cursor with a glowing halo
 * and, optionally, a trail of fading, rotated stars. A render-priority timer, started by Show and
 * stopped by Hide or Shutdown, polls the cursor every 16 ms. Each tick may spawn a particle, then
 * ages and culls the list, then redraws the whole frame into one DrawingVisual through
 * DrawingCanvas. ShowHalo and ShowTrail are read on every tick, so they can change while the
 * overlay runs. The style flags that let clicks pass through are applied once the window has
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace vEdition.Recorder.Views;

public class MouseHighlight : Window
{
    // ── P/INVOKE ──────────────────────────────────────────────────────
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);
    /// <summary>
    /// Two ints laid out in order, so GetCursorPos can fill it as its out parameter.
    /// </summary>
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newLong);
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_LAYERED = 0x00080000;

    // ── PARTICLES ─────────────────────────────────────────────────────
    private struct Particle
    {
        /// <summary>
        /// X and Y are screen coordinates of the star's centre, Size is the half-length of its long
        /// arms, and Angle is its rotation in degrees for RotateTransform.
        /// </summary>
        public double X, Y, Size, Angle;
        public int Age;
        /// <summary>
        /// Lifetime in ticks; OnTick removes a particle when its Age reaches this.
        /// </summary>
        public const int MaxAge = 16;
    }

    // ── CONFIG ────────────────────────────────────────────────────────
    public bool ShowHalo { get; set; } = true;
    /// <summary>
    /// Off by default, so only the halo is drawn unless a caller sets this.
    /// </summary>
    public bool ShowTrail { get; set; }
    private const double HALO_RADIUS = 35;
    private const int MAX_PARTICLES = 40;
    /// <summary>
    /// Compared squared in OnTick, so a spawn needs more than 8 units of cursor travel.
    /// </summary>
    private const double SPAWN_DIST = 8;

    // ── STATE ─────────────────────────────────────────────────────────
    private readonly List<Particle> _particles = new(64);
    private readonly DrawingCanvas _canvas;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Cursor position at the last spawn; it moves only when the trail threshold is crossed.
    /// </summary>
    private POINT _lastPos;
    private static readonly Random _rng = new();
    private static readonly Brush HaloCenter = new SolidColorBrush(Color.FromArgb(160, 255, 210, 0));
    private static readonly Pen HaloGlowPen = new(new SolidColorBrush(Color.FromArgb(60, 255, 200, 0)), HALO_RADIUS);
    private static readonly Brush StarBrush = new SolidColorBrush(Color.FromArgb(220, 255, 230, 50));
    private static readonly Pen StarPen = new(new SolidColorBrush(Color.FromArgb(160, 255, 180, 0)), 0.5);
    /// <summary>
    /// Fades from mostly opaque at the centre to fully transparent at the edge, so the halo has no
    /// hard rim.
    /// </summary>
    private static readonly RadialGradientBrush HaloBrush = new(
        new GradientStopCollection {
            new(Color.FromArgb(180, 255, 220, 0), 0.0),
            new(Color.FromArgb(120, 255, 200, 0), 0.30),
            new(Color.FromArgb(50, 255, 180, 0), 0.60),
            new(Color.FromArgb(0, 255, 160, 0), 1.0) });

    /// <summary>
    /// Frozen once here because these static brushes and pens are shared by every instance and must
    /// not change after creation.
    /// </summary>
    static MouseHighlight()
    {
        HaloCenter.Freeze();
        HaloGlowPen.Freeze();
        StarBrush.Freeze();
        StarPen.Freeze();
        HaloBrush.Freeze();
    }

    public MouseHighlight()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        Left = 0;
        Top = 0;

        // The window covers only the primary screen's bounds, starting at (0,0), and cursor screen
        // coordinates are used as drawing coordinates unchanged.
        var monitorBounds = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
        Width = monitorBounds.Width;
        Height = monitorBounds.Height;

        Loaded += (s, e) =>
        {
            // The window handle needed for the extended style exists only once the window is
            // loaded.
            MakeClickThrough();
        };

        _canvas = new DrawingCanvas();
        Content = _canvas;

        // Render priority with a 16 ms interval gives about 60 ticks per second.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
        _timer.Tick += OnTick;

        // Seeds the trail origin, so the first tick measures travel from where the cursor was at
        // construction.
        GetCursorPos(out _lastPos);
    }

    /// <summary>
    /// Declared with new, so only calls made through a MouseHighlight reference start the timer;
    /// calls through a Window reference bypass it.
    /// </summary>
    public new void Show()
    {
        base.Show();
        _timer.Start();
    }

    public new void Hide()
    {
        _timer.Stop();
        base.Hide();
    }

    /// <summary>
    /// Stops the timer before closing, so no tick draws into a closed window.
    /// </summary>
    public void Shutdown()
    {
        _timer.Stop();
        Close();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        GetCursorPos(out POINT pos);

        if (ShowTrail)
        {
            double dx = pos.X - _lastPos.X, dy = pos.Y - _lastPos.Y;
            // For example, a move of 6 right and 6 down gives 36 + 36 = 72, which exceeds 64 and
            // spawns a particle; slower moves build up until the total distance from _lastPos
            // passes 8.
            if (dx * dx + dy * dy > SPAWN_DIST * SPAWN_DIST)
            {
                // When the list already holds 40 particles no star is added, but _lastPos still
                // advances, so no spawns are owed later.
                if (_particles.Count < MAX_PARTICLES)
                {
                    _particles.Add(new Particle
                    {
                        X = pos.X + (_rng.NextDouble() - 0.5) * 8,
                        Y = pos.Y + (_rng.NextDouble() - 0.5) * 8,
                        Size = 3 + _rng.NextDouble() * 5,
                        Angle = _rng.NextDouble() * 360,
                        Age = 0
                    });
                }
                _lastPos = pos;
            }
        }

        // Particle is a struct, so each one is copied out, aged, then written back. Looping
        // backwards keeps RemoveAt from skipping the next item.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            p.Age++;
            if (p.Age >= Particle.MaxAge) _particles.RemoveAt(i);
            else _particles[i] = p;
        }

        // Ageing runs before drawing, so a new particle is first drawn at Age 1. It is drawn for
        // 15 ticks, about 240 ms, and removed when Age reaches 16.
        _canvas.Render(dc =>
        {
            if (ShowHalo)
            {
                dc.DrawEllipse(HaloBrush, null, new Point(pos.X, pos.Y), HALO_RADIUS, HALO_RADIUS);
                dc.DrawEllipse(HaloCenter, null, new Point(pos.X, pos.Y), 4, 4);
            }

            for (int i = 0; i < _particles.Count; i++)
            {
                var p = _particles[i];
                // For example, Age 8 gives fade 1 − 8/16 = 0.5, so a Size 6 star is drawn at sz 3
                // and half opacity.
                double fade = 1.0 - (p.Age / (double)Particle.MaxAge);
                double sz = p.Size * fade;
                // Even the smallest Size of 3 shrinks to 3 × 1/16 ≈ 0.19 at Age 15, so the last
                // frames of small stars are skipped.
                if (sz < 0.5) continue;

                var pt = new Point(p.X, p.Y);
                dc.PushOpacity(fade);
                // Rotates about the star's own centre, so each star keeps its place and only its
                // arms turn.
                dc.PushTransform(new RotateTransform(p.Angle, p.X, p.Y));

                // Diagonal arms are 0.35 of the long arms; with sz 3 they reach ±1.05 on each
                // axis.
                double dlen = sz * 0.35;

                dc.DrawLine(StarPen, new Point(p.X - sz, p.Y), new Point(p.X + sz, p.Y));
                dc.DrawLine(StarPen, new Point(p.X, p.Y - sz), new Point(p.X, p.Y + sz));
                dc.DrawLine(StarPen, new Point(p.X - dlen, p.Y - dlen), new Point(p.X + dlen, p.Y + dlen));
                dc.DrawLine(StarPen, new Point(p.X + dlen, p.Y - dlen), new Point(p.X - dlen, p.Y + dlen));
                dc.DrawEllipse(StarBrush, null, pt, 1.5 * fade, 1.5 * fade);

                // The pops undo the pushes in reverse order, so no opacity or rotation carries
                // over to the next star.
                dc.Pop(); // rotate
                dc.Pop(); // opacity
            }
        });
    }

    /// <summary>
    /// ORs in the transparent and layered extended styles, which send mouse input to the windows
    /// beneath while keeping the existing style bits.
    /// </summary>
    private void MakeClickThrough()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int exStyle = GetWindowLong(handle, GWL_EXSTYLE);
        SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_TRANSPARENT | WS_EX_LAYERED);
    }

    /// <summary>
    /// A FrameworkElement that hosts a single DrawingVisual. The two overrides report that one
    /// child to WPF so it is rendered.
    /// </summary>
    private class DrawingCanvas : FrameworkElement
    {
        private readonly DrawingVisual _visual = new DrawingVisual();
        public DrawingCanvas()
        {
            AddVisualChild(_visual);
            AddLogicalChild(_visual);
        }
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _visual;
        /// <summary>
        /// RenderOpen replaces everything the visual held before, so each call redraws the frame
        /// from scratch. Disposing the context commits the drawing.
        /// </summary>
        public void Render(Action<DrawingContext> draw)
        {
            using var dc = _visual.RenderOpen();
            draw(dc);
        }
    }
}
