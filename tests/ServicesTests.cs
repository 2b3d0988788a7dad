using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using vEdition.Core.Models;
using vEdition.Core.Services;
using Xunit;

namespace vEdition.Core.Tests;

/// <summary>
/// One class, so the tests that change XDG_* or PATH never run in parallel with each other.
/// </summary>
public class ServicesTests
{
    [Fact]
    public void ConfigManager_KeepsEveryKeyAndFallsBackToDefault()
    {
        using var env = new EnvironmentScope("XDG_CONFIG_HOME");
        Assert.Equal("F9", ConfigManager.Get("STOP_HOTKEY", "F9"));

        ConfigManager.Set("SESSIONS_DIR", "/old");
        ConfigManager.Set("STOP_HOTKEY", "0x2D");
        ConfigManager.Set("SESSIONS_DIR", "/rec=1");

        Assert.Equal("/rec=1", ConfigManager.Get("SESSIONS_DIR", ""));
        Assert.Equal("0x2D", ConfigManager.Get("STOP_HOTKEY", "F9"));
        Assert.Equal("dflt", ConfigManager.Get("MISSING", "dflt"));
    }

    [Fact]
    public void SimpleLogger_WritesInfoAndErrorAndSecondInitKeepsLines()
    {
        using var env = new EnvironmentScope("XDG_DATA_HOME");
        SimpleLogger.Init();
        SimpleLogger.Info("Region selected: {0}x{1}", 640, 480);
        SimpleLogger.Init();
        SimpleLogger.Info("no args {0}");
        SimpleLogger.Error(new InvalidOperationException("boom"), "Failed to stop recording");

        var log = File.ReadAllLines(Directory.GetFiles(Path.Combine(env.Folder, "vEdition", "logs")).Single());
        Assert.Contains("[INFO] Region selected: 640x480", log[0]);
        Assert.EndsWith("[INFO] no args {0}", log[1]);
        Assert.Contains("[ERROR] Failed to stop recording: System.InvalidOperationException: boom", log[2]);
    }

    [Fact]
    public void FfmpegLocator_FindsFfmpegOnPathAndReadsItsVersion()
    {
        string version = FfmpegLocator.GetVersion();
        var process = Process.Start(new ProcessStartInfo("ffmpeg", "-version") { RedirectStandardOutput = true })!;
        string firstLine = process.StandardOutput.ReadLine()!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.True(FfmpegLocator.IsAvailable());
        Assert.StartsWith($"ffmpeg version {version} ", firstLine);

        using var env = new EnvironmentScope("PATH");
        Assert.False(FfmpegLocator.IsAvailable());
    }

    [Theory]
    [InlineData(MouseEventKind.LeftDown, true)]
    [InlineData(MouseEventKind.RightDown, true)]
    [InlineData(MouseEventKind.Move, false)]
    [InlineData(MouseEventKind.LeftUp, false)]
    public void MouseEvent_IsClickOnlyForButtonDown(MouseEventKind kind, bool isClick)
    {
        Assert.Equal(isClick, new MouseEvent(100, 10, 20, kind).IsClick);
    }
}
