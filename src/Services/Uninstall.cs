using System.Diagnostics;
using Microsoft.Win32;

namespace OBSALIX.Launcher.Services;

/// <summary>
/// Removes what the launcher put on the PC, and registers it in Windows' "Add or remove
/// programs" so that it can be removed at all.
///
/// A running exe cannot delete its own folder, so the launcher folder goes last, from a
/// hidden relay (<c>--finish-uninstall</c>) that waits for this process to exit.
/// </summary>
public static class Uninstall
{
    /// <summary>The relay's own argument, checked by Program.Main before anything else.</summary>
    internal const string RelayArg = "--finish-uninstall";

    /// <summary>How long the relay waits for the launcher that started it to exit.</summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(30);

    /// <summary>Files still being released right after the exit get a few short retries.</summary>
    private const int DeleteAttempts = 10;

    private static string UninstallKeyPath =>
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + DistProfile.UninstallKeyName;

    /// <summary>
    /// Writes the uninstall entry. A size of 0 means unknown: the size written at install
    /// stays. Windows only; a failure is logged, never thrown, because the callers have
    /// already done their real work.
    /// </summary>
    public static void Register(long installedSize)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
            string exe = SelfInstall.InstalledPath;
            key.SetValue("DisplayName", DistProfile.DisplayName);
            key.SetValue("DisplayVersion", GameInstaller.LauncherVersion);
            key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
            key.SetValue("DisplayIcon", exe);
            key.SetValue("InstallLocation", LauncherPaths.LauncherDir);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Windows expects the estimated size in KB.
            if (installedSize > 0)
                key.SetValue("EstimatedSize", (int)Math.Min(installedSize / 1024, int.MaxValue), RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not register the uninstall entry: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes the game, its state, the download folder, the shortcuts, the uninstall entry,
    /// the settings and the log - everything but the launcher folder, which the relay takes.
    /// Each removal is best effort; the paths that were to go and are still there come back.
    /// </summary>
    public static async Task<List<string>> RunAsync(GameInstaller installer,
        IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // A running game holds its files, so it is closed the way an install closes it.
        string exe = installer.ReadState()?.Exe ?? new BuildManifest().Exe;
        var scan = await GameProcess.CloseAllAsync(installer.GameDir, exe, progress, ct);
        if (!scan.Clear)
            throw new InstallException(GameInstaller.BlockedKey(scan));

        progress.Report(new InstallProgress(Strings.T("prog.uninstalling"), 0));
        var targets = new List<string>();

        // Another launcher must not install into the folder while it is being removed.
        using (installer.AcquireInstallLock())
        {
            targets.Add(installer.GameDir);
            GameInstaller.TryDeleteDir(installer.GameDir);
            GameInstaller.SweepStaleGameDirs(installer.InstallRoot);
            targets.AddRange(GameInstaller.StaleGameDirs(installer.InstallRoot));
            string state = LauncherPaths.StateFile(installer.InstallRoot);
            targets.Add(state);
            GameInstaller.TryDelete(state);
        }
        progress.Report(new InstallProgress(Strings.T("prog.uninstalling"), 0.5));

        targets.Add(GameInstaller.DownloadDir);
        GameInstaller.TryDeleteDir(GameInstaller.DownloadDir);

        if (OperatingSystem.IsWindows())
        {
            foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
            {
                string dir = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(dir)) continue;
                string shortcut = Path.Combine(dir, DistProfile.ShortcutName);
                targets.Add(shortcut);
                GameInstaller.TryDelete(shortcut);
            }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
            }
            catch (Exception ex)
            {
                LauncherLog.Warn("could not remove the uninstall entry: " + ex.Message);
            }
        }

        targets.Add(LauncherPaths.SettingsFile);
        GameInstaller.TryDelete(LauncherPaths.SettingsFile);

        // The log lives in the brand folder being removed: detached first, or the next line
        // logged would bring it back.
        LauncherLog.Info("uninstall: removing the log");
        LauncherLog.Detach();
        foreach (string log in new[] { LauncherPaths.LogFile, LauncherPaths.LogFile + ".1" })
        {
            targets.Add(log);
            GameInstaller.TryDelete(log);
        }

        // A user-chosen install root may hold other things: it goes only when left empty.
        DeleteIfEmpty(installer.InstallRoot);

        progress.Report(new InstallProgress(Strings.T("prog.uninstalling"), 1));
        return targets.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
    }

    /// <summary>
    /// Starts the hidden relay that removes the launcher folder once this process has exited.
    /// False when it could not start; the launcher folder then stays behind.
    /// </summary>
    public static bool StartRelay()
    {
        try
        {
            string exe = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
            // The installed exe is inside the folder the relay deletes, and a running exe
            // cannot be deleted on Windows: the relay runs from a copy in the temp folder.
            if (SelfInstall.IsRunningFromInstall())
            {
                string copy = Path.Combine(Path.GetTempPath(), "uninstall-" + Guid.NewGuid().ToString("N"), SelfInstall.ExeName);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(exe, copy);
                exe = copy;
            }

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add(RelayArg);
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
            psi.ArgumentList.Add(LauncherPaths.LauncherDir);
            psi.ArgumentList.Add(Strings.Current);
            // The copy has no channel marker beside it; its dialogs still name this channel.
            psi.Environment[DistProfile.EnvVar] = DistProfile.Name;
            Process.Start(psi)?.Dispose();
            LauncherLog.Info("uninstall relay started: " + exe);
            return true;
        }
        catch (Exception ex)
        {
            LauncherLog.Error("could not start the uninstall relay", ex);
            return false;
        }
    }

    /// <summary>
    /// The relay: <c>--finish-uninstall &lt;pid&gt; &lt;launcher folder&gt; &lt;language&gt;</c>.
    /// Touches neither the log nor the instance lock; it waits for the launcher to exit,
    /// removes its folder and the brand folder left empty, and tells the user.
    /// </summary>
    public static void RunRelay(string[] args)
    {
        if (args.Length < 4 || !int.TryParse(args[1], out int pid) || string.IsNullOrWhiteSpace(args[2]))
            return;
        string dir = Path.GetFullPath(args[2]);

        try
        {
            using var launcher = Process.GetProcessById(pid);
            launcher.WaitForExit(ExitWait);
        }
        catch
        {
            // already gone
        }

        for (int attempt = 1; attempt <= DeleteAttempts && Directory.Exists(dir); attempt++)
        {
            GameInstaller.TryDeleteDir(dir);
            if (Directory.Exists(dir)) Thread.Sleep(500);
        }

        if (Path.GetDirectoryName(dir) is { } brand)
            DeleteIfEmpty(brand);

        Strings.Current = args[3];
        if (!Directory.Exists(dir))
        {
            NativeDialog.Info(DistProfile.DisplayName, Strings.T("uninst.done"));
            return;
        }
        if (NativeDialog.AskYesNo(DistProfile.DisplayName, Strings.T("uninst.doneLeftover", dir)))
        {
            try { Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true })?.Dispose(); }
            catch { /* the folder stays listed in the question the user just answered */ }
        }
    }

    /// <summary>
    /// Removes a folder only when nothing is left in it: one that holds anything else is
    /// not ours to remove.
    /// </summary>
    private static void DeleteIfEmpty(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch
        {
            // a folder that stays is not a leftover of ours
        }
    }
}
