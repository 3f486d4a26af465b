using System.Globalization;
using System.Diagnostics;

namespace OBSALIX.Launcher.Services;

/// <summary>
/// Replaces the launcher's own binaries - and is the ONLY part of the launcher allowed to
/// touch its own exe. The game updater never goes near it.
///
/// <h3>Why not just overwrite it</h3>
/// A running exe cannot be overwritten (<c>ERROR_ACCESS_DENIED</c>), but Windows does let
/// it be <b>renamed</b>. So: running exe &rarr; <c>.old</c>, new exe &rarr; its place,
/// restart. A stray <c>.exe.old</c> left behind is swept away on a later run.
///
/// <h3>Restart loop</h3>
/// A launcher build whose self-update can never take effect would relaunch, re-detect the
/// update and relaunch again, forever. A <b>timestamp marker</b> remembers the swap for ten
/// minutes, so a repeated swap to the same version within that time is detected.
/// </summary>
public static class LauncherUpdater
{
    /// <summary>How long a completed swap suppresses another one. Longer than any real
    /// download of a new launcher, short enough that a genuinely new version gets tried soon.</summary>
    private static readonly TimeSpan SwapMarkerLifetime = TimeSpan.FromMinutes(10);

    /// <summary>Kept next to the exe between launches: <c>&lt;exe&gt;.old</c>.</summary>
    private const string OldSuffix = ".old";

    private static string OldPath => SelfInstall.InstalledPath + OldSuffix;

    private static string SwapMarkerPath => Path.Combine(LauncherPaths.LauncherStagingDir, "last-swap.txt");

    /// <summary>
    /// Whether a swap to <paramref name="targetVersion"/> already happened within
    /// <see cref="SwapMarkerLifetime"/>.
    /// </summary>
    public static bool SwapLooped(string targetVersion)
    {
        try
        {
            if (!File.Exists(SwapMarkerPath)) return false;
            // "version|timestamp", not two lines: a single-value file is one fewer format
            // to get wrong.
            var parts = File.ReadAllText(SwapMarkerPath).Split('|');
            // A different version, or a malformed file, never blocks a swap.
            if (parts.Length != 2 ||
                !string.Equals(parts[0], targetVersion, StringComparison.OrdinalIgnoreCase)) return false;
            // The timestamp is written with the "o" format in UTC, and both styles keep the parsed
            // value in UTC so the subtraction below is correct. For example, a swap 4 minutes ago
            // gives 4 < 10, so a loop is reported.
            if (!DateTime.TryParse(parts[1], CultureInfo.InvariantCulture,
                                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at))
                return false;

            var looping = DateTime.UtcNow - at < SwapMarkerLifetime;
            if (looping) LauncherLog.Error("self-update loop detected: already swapped to " + targetVersion + " at " + parts[1]);
            return looping;
        }
        catch (Exception ex) { LauncherLog.Warn("could not read the swap marker: " + ex.Message); return false; }
    }

    /// <summary>A marker that fails to delete is reported by <see cref="GameInstaller.TryDelete"/>.</summary>
    public static void ClearSwapMarker() => GameInstaller.TryDelete(SwapMarkerPath);

    /// <summary>
    /// Removes whatever a previous self-update left beside the exe: the single <c>.old</c>
    /// of the latest swap AND any timestamped renames (see <see cref="Swap"/>). A file that
    /// is still in use simply stays.
    /// </summary>
    public static void CleanupPrevious()
    {
        try
        {
            var dir = LauncherPaths.LauncherDir;
            if (!Directory.Exists(dir)) return;

            // The names Swap writes: the trailing wildcard also catches the timestamped
            // ".old-yyyyMMddHHmmss" names it uses when ".old" is stuck.
            foreach (var leftover in Directory.GetFiles(dir, SelfInstall.ExeName + OldSuffix + "*"))
                GameInstaller.TryDelete(leftover);
        }
        catch (Exception ex) { LauncherLog.Warn("sweeping previous launcher versions failed: " + ex.Message); }
    }

    /// <summary>
    /// Downloads the launcher the manifest advertises, verifies it, swaps it in and starts it.
    /// </summary>
    public static async Task<bool> TryUpdateAsync(GameInstaller installer, string targetVersion,
        IProgress<InstallProgress> progress, CancellationToken ct)
    {
        var manifest = await installer.FetchLauncherAsync(targetVersion, ct);
        // A size of zero or less counts as no file, because the download below needs a positive
        // expected size.
        if (string.IsNullOrWhiteSpace(manifest.Exe.Path) || manifest.Exe.Size <= 0)
        {
            // A manifest without the file must NOT be reported as "up to date".
            LauncherLog.Error("launcher manifest carries no file - self-update impossible");
            throw new InstallException("err.launcherUpdate");
        }

        // A portable launcher cannot swap itself - there is no installed copy under
        // %LocalAppData% to replace. Say so - a player stranded on an old launcher with no
        // explanation is a support call.
        if (!SelfInstall.IsRunningFromInstall())
        {
            LauncherLog.Error("not running from the install folder - skipping self-update");
            throw new InstallException("err.launcherUpdate");
        }

        // Stage INSIDE the owned folder, never in TEMP - and never under the build.
        Directory.CreateDirectory(LauncherPaths.LauncherStagingDir);
        // The version in the name keeps staged files of different versions apart.
        var staged = Path.Combine(LauncherPaths.LauncherStagingDir,
            $"SkyFireArenaLauncher_{manifest.Version}.exe");

        await installer.DownloadWithRetryAsync(
            installer.BaseUrl + "/" + manifest.Exe.Path, staged, manifest.Exe.Size,
            "prog.launcherDownloading", progress, ct);

        progress.Report(new InstallProgress(Strings.T("prog.checkingLauncher"), 1.0, ""));
        var actual = await GameInstaller.Sha256FileAsync(staged, ct);
        // The hash is compared case-insensitively, so uppercase and lowercase hex digests both
        // match.
        if (!actual.Equals(manifest.Exe.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            LauncherLog.Error($"launcher SHA256 mismatch: expected {manifest.Exe.Sha256}, got {actual}");
            GameInstaller.TryDelete(staged);
            throw new InstallException("err.corruptLauncher");
        }
        LauncherLog.Info("launcher checksum matches");

        // The marker is written only after a successful swap, so a failed swap does not block a
        // retry.
        Swap(staged);
        WriteSwapMarker(manifest.Version);

        // The update must leave the whole FOLDER consistent, not just the exe: the marker,
        // the shortcut and the uninstall registration are refreshed as well.
        DistProfile.WriteMarker(LauncherPaths.LauncherDir);
        SelfInstall.EnsureShortcut();
        Uninstall.Register(0);

        LauncherLog.Info("self-update to " + manifest.Version + " - starting the new version");
        // The lock is released before the new process starts, so the new instance can claim it
        // instead of exiting as a second copy.
        SingleInstance.Release();

        Process.Start(new ProcessStartInfo
        {
            FileName = SelfInstall.InstalledPath,
            WorkingDirectory = LauncherPaths.LauncherDir,
            UseShellExecute = true,
        });
        return true;
    }

    private static void WriteSwapMarker(string targetVersion)
    {
        try
        {
            Directory.CreateDirectory(LauncherPaths.LauncherStagingDir);
            File.WriteAllText(SwapMarkerPath,
                targetVersion + "|" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) { LauncherLog.Warn("could not write the swap marker: " + ex.Message); }
    }

    /// <summary>
    /// Two renames: the running exe &rarr; <c>.old</c>, then the staged file &rarr; the exe.
    ///
    /// A stale <c>.old</c> that cannot be deleted is not overwritten: the running exe is
    /// moved to a timestamped name instead. If the second rename fails, the first one is
    /// rolled back.
    /// </summary>
    private static void Swap(string staged)
    {
        var installed = SelfInstall.InstalledPath;

        GameInstaller.TryDelete(OldPath);
        // A ".old" that survives TryDelete is still held by something. The running exe then goes
        // to a timestamped name so the held file is left alone.
        var old = File.Exists(OldPath) ? OldPath + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") : OldPath;

        try
        {
            // Windows allows a running exe to be renamed but not overwritten, so this move works
            // while the launcher is running.
            File.Move(installed, old);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("could not move the old launcher aside", ex);
            throw InstallException.Wrap(ex, "err.launcherUpdate");
        }

        try
        {
            File.Move(staged, installed);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("could not put the new launcher in place - rolling back", ex);
            // Rollback puts the previous exe back under the installed name, so the next start
            // still finds a launcher.
            try { File.Move(old, installed); }
            catch (Exception rollback)
            {
                LauncherLog.Error("rollback failed - the launcher must be downloaded from the website", rollback);
            }
            throw InstallException.Wrap(ex, "err.launcherUpdate");
        }

        LauncherLog.Info("launcher replaced: " + installed);
    }
}
