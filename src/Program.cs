using System;
using Avalonia;
using OBSALIX.Launcher.Services;

namespace OBSALIX.Launcher;

/// <summary>
/// Entry point; the order of steps matters: relay check, log, relocation, single-instance lock,
/// cleanup, then the UI.
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Hidden relay mode: finishes an uninstall after the launcher that started it has exited.
        if (args.Length > 0 && args[0] == Uninstall.RelayArg)
        {
            // Returns before LauncherLog.Init and the instance lock, so the relay never touches
            // the log or the mutex.
            Uninstall.RunRelay(args);
            return;
        }

        LauncherLog.Init();

        // Read before relocation so the stale-dir sweep uses the saved install root.
        string preferredRoot = LauncherPaths.LoadInstallRoot();
        bool uninstallArg = args.Length > 0 && args[0] == "--uninstall";

        // A copy launched outside the install dir relocates itself and restarts from there.
        // Skipped for --uninstall: the user wants to remove THIS copy.
        if (!uninstallArg && SelfInstall.TryRelocateAndRestart())
            return;

        // Per-dist (live/test) single instance: a second launch focuses the running window.
        if (!SingleInstance.TryAcquire())
        {
            // Exits without cleanup or UI; only the copy holding the lock does housekeeping.
            SingleInstance.FocusExisting();
            return;
        }

        // Housekeeping after a self-update: the previous exe and stale game dirs.
        if (!uninstallArg)
        {
            // Runs only after the lock is held, so two copies never clean up at once.
            LauncherUpdater.CleanupPrevious();
            GameInstaller.SweepStaleGameDirs(preferredRoot);
        }

        // Set before the Avalonia lifetime starts, because App reads it when it builds its window.
        App.StartInUninstallMode = uninstallArg;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
