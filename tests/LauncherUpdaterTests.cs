/*
 * Checks that LauncherUpdater.CleanupPrevious deletes the .old and timestamped .old- copies left
 * beside the installed launcher executable, so that only the executable itself remains in the
 * launcher folder.
 */
using OBSALIX.Launcher.Services;

namespace OBSALIX.Launcher.Tests;

public class LauncherUpdaterTests : LauncherTest
{
    [Fact]
    public void CleanupPrevious_removes_the_exes_a_swap_left_and_keeps_the_launcher()
    {
        Directory.CreateDirectory(LauncherPaths.LauncherDir);
        string exe = SelfInstall.InstalledPath;
        foreach (string file in new[] { exe, exe + ".old", exe + ".old-20261201120000" })
            File.WriteAllText(file, "launcher");

        LauncherUpdater.CleanupPrevious();

        Assert.Equal([exe], Directory.GetFiles(LauncherPaths.LauncherDir));
    }
}
