/*
 * Starts the shared logger when the application starts, then logs one line at startup and another
 * just before the base exit handling runs.
 */
using System.Windows;
using vEdition.Core.Services;

namespace vEdition.Recorder;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SimpleLogger.Init();
        SimpleLogger.Info("vEdition Recorder started");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SimpleLogger.Info("vEdition Recorder exiting");
        base.OnExit(e);
    }
}
