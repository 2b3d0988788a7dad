using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using vEdition.Core.Models;
using Screen = System.Windows.Forms.Screen;

namespace vEdition.Recorder.Services;

/// <summary>
/// Global low-level mouse and keyboard hooks, installed on a thread of their own that runs its
/// own message loop; events and the stop key are raised on that thread.
/// </summary>
public class MouseHookService : IDisposable
{
    // ── P/INVOKE ──────────────────────────────────────────────────────
    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr module, uint threadId);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax, uint remove);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string? moduleName);
    private struct MSG { public IntPtr Hwnd; public uint Message; public IntPtr WParam, LParam; public uint Time; public int X, Y; }

    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const uint WM_QUIT = 0x0012;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_RBUTTONUP = 0x0205;
    /// <summary>
    /// One frame at the 30 fps the screen is recorded at; closer moves are dropped.
    /// </summary>
    private const long MOVE_INTERVAL_MS = 33;

    // ── STATE ─────────────────────────────────────────────────────────
    // The delegates live in fields so the collector cannot free them while Windows calls them.
    private readonly HookProc _mouseProc;
    private readonly HookProc _keyboardProc;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// The hook thread's id while it runs, 0 otherwise.
    /// </summary>
    private uint _threadId;
    private volatile bool _recording;
    private int _originX, _originY;
    private long _lastMoveMs;
    private int _stopHotkeyVk;

    public List<MouseEvent> Events { get; } = new();
    public bool IsPaused { get; private set; }
    public long ElapsedMs => _clock.ElapsedMilliseconds;
    public event Action<MouseEvent>? EventCaptured;
    public event Action? StopHotkeyPressed;

    public MouseHookService()
    {
        _mouseProc = OnMouse;
        _keyboardProc = OnKeyboard;
    }

    public void Start(Screen? screen)
    {
        Events.Clear();
        IsPaused = false;
        _originX = screen?.Bounds.X ?? 0;
        _originY = screen?.Bounds.Y ?? 0;
        _lastMoveMs = -MOVE_INTERVAL_MS;
        _clock.Restart();
        _recording = true;

        using var ready = new ManualResetEventSlim();
        new Thread(() => HookLoop(ready)) { IsBackground = true, Name = "vEdition hooks" }.Start();
        ready.Wait();
    }

    public void SetStopHotkey(int vk) => _stopHotkeyVk = vk;

    public void Pause() => IsPaused = true;

    public void Resume() => IsPaused = false;

    /// <summary>
    /// Posts WM_QUIT instead of joining: the hook thread may be waiting in the UI thread's
    /// Dispatcher.Invoke, which is where Stop is called from.
    /// </summary>
    public void Stop()
    {
        _recording = false;
        _clock.Stop();
        if (_threadId == 0) return;
        PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        _threadId = 0;
    }

    public void Dispose() => Stop();

    private void HookLoop(ManualResetEventSlim ready)
    {
        // PeekMessage creates this thread's message queue, so Stop's WM_QUIT cannot be lost.
        PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
        _threadId = GetCurrentThreadId();
        var module = GetModuleHandle(null);
        var mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
        var keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, module, 0);
        ready.Set();

        while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }

        UnhookWindowsHookEx(mouseHook);
        UnhookWindowsHookEx(keyboardHook);
    }

    private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        MouseEventKind? kind = (int)wParam switch
        {
            WM_MOUSEMOVE => MouseEventKind.Move,
            WM_LBUTTONDOWN => MouseEventKind.LeftDown,
            WM_LBUTTONUP => MouseEventKind.LeftUp,
            WM_RBUTTONDOWN => MouseEventKind.RightDown,
            WM_RBUTTONUP => MouseEventKind.RightUp,
            _ => null
        };
        long now = _clock.ElapsedMilliseconds;
        if (code >= 0 && _recording && !IsPaused && kind != null
            && (kind != MouseEventKind.Move || now - _lastMoveMs >= MOVE_INTERVAL_MS))
        {
            if (kind == MouseEventKind.Move) _lastMoveMs = now;
            // MSLLHOOKSTRUCT starts with the cursor's screen position.
            var ev = new MouseEvent(now, Marshal.ReadInt32(lParam) - _originX, Marshal.ReadInt32(lParam, 4) - _originY, kind.Value);
            Events.Add(ev);
            EventCaptured?.Invoke(ev);
        }
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    private IntPtr OnKeyboard(int code, IntPtr wParam, IntPtr lParam)
    {
        // KBDLLHOOKSTRUCT starts with the virtual-key code.
        if (code >= 0 && ((int)wParam == WM_KEYDOWN || (int)wParam == WM_SYSKEYDOWN)
            && Marshal.ReadInt32(lParam) == _stopHotkeyVk)
            StopHotkeyPressed?.Invoke();
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }
}
