/*
 * Tests both uninstall stages. RunAsync removes the game, its state file, the download folder, the
 * settings and the log, but leaves other files in the install root. RunRelay waits for the
 * launcher process to exit, then deletes the launcher folder and the brand root.
 */
using System.Diagnostics;
using OBSALIX.Launcher.Services;

namespace OBSALIX.Launcher.Tests;

public class UninstallTests : LauncherTest
{
    [Fact]
    public async Task Uninstall_removes_game_state_download_settings_and_log_but_not_the_players_files()
    {
        await Serve();
        LauncherLog.Init();
        string root = Directory.CreateDirectory(Path.Combine(Temp, "Games")).FullName;
        // A file of the player's own in the root must survive, so that only content the launcher
        // made is deleted.
        File.WriteAllText(Path.Combine(root, "keep.txt"), "the player's own");
        LauncherPaths.SaveInstallRoot(root);
        var installer = await Install("1.0.0");
        Directory.CreateDirectory(GameInstaller.DownloadDir);
        Assert.True(File.Exists(LauncherPaths.LogFile));

        var left = await Uninstall.RunAsync(installer, new Progress<InstallProgress>(), default);

        Assert.Empty(left);
        Assert.False(Directory.Exists(installer.GameDir));
        Assert.False(File.Exists(LauncherPaths.StateFile(root)));
        Assert.False(Directory.Exists(GameInstaller.DownloadDir));
        Assert.False(File.Exists(LauncherPaths.SettingsFile));
        Assert.False(File.Exists(LauncherPaths.LogFile));
        Assert.True(File.Exists(Path.Combine(root, "keep.txt")));
    }

    [Fact]
    public void The_relay_removes_the_launcher_folder_once_the_launcher_has_exited()
    {
        Directory.CreateDirectory(LauncherPaths.LauncherDir);
        File.WriteAllText(SelfInstall.InstalledPath, "launcher");
        // A short sleep process plays the launcher. The relay gets its id and must wait for it to
        // exit before deleting anything.
        using var launcher = Process.Start("sleep", "1");

        Uninstall.RunRelay(["--finish-uninstall", launcher.Id.ToString(), LauncherPaths.LauncherDir, "en"]);

        Assert.True(launcher.HasExited);
        Assert.False(Directory.Exists(LauncherPaths.LauncherDir));
        Assert.False(Directory.Exists(LauncherPaths.BrandRoot));
    }
}
