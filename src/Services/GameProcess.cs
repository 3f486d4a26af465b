using System.ComponentModel;
using System.Diagnostics;

namespace OBSALIX.Launcher.Services;

/// <summary>
/// Finds and shuts down a running instance of the game.
///
/// The installer writes into <c>game\Data</c>, and a client holds its data files open -
/// Windows then refuses to delete or overwrite them (this was a real report: the new
/// version "downloaded fine, just didn't copy"). So the installer asks the game to close,
/// gently at first, and hard only as a last resort.
/// </summary>
public static class GameProcess
{
    /// <summary>How long a closed window gets before the process is killed.</summary>
    private static readonly TimeSpan GracePeriod = TimeSpan.FromSeconds(5);

    /// <summary>Extra wait after Kill, for the OS to release the file handles.</summary>
    private static readonly TimeSpan KillTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The running game instances rooted in <paramref name="gameDir"/>, plus how many sit
    /// there unreadable. One shared scan, so "closing the game" (install path) and "can the
    /// statistics screen show?" ask the exact same question.
    /// </summary>
    public static (List<Process> Found, int UnreadableNearby) FindRunning(string gameDir, string exeName)
    {
        // Each Process in this list stays open and is handed to the caller, who must dispose it;
        // every other process from the scan is disposed at the end of the loop.
        var found = new List<Process>();
        var unreadable = 0;

        var wanted = Path.GetFileNameWithoutExtension(exeName);
        // An exe name with no file part gives an empty result, with zero unreadable, and no
        // processes are enumerated.
        if (string.IsNullOrEmpty(wanted)) return (found, unreadable);

        // Match by path, not by name alone: another game may run from another folder.
        var gameRoot = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        Process[] processes;
        try
        {
            // This matches by name only. The folder check below drops same-named games that run
            // from elsewhere.
            processes = Process.GetProcessesByName(wanted);
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not enumerate game processes: " + ex.Message);
            // If the scan itself fails, the result counts one unreadable instance, so a caller
            // cannot read the failure as "no game running".
            return (found, 1);
        }

        foreach (var p in processes)
        {
            try
            {
                // MainModule can throw for a process owned by another user or one that has just
                // exited. Those two cases are handled by the catches below.
                var path = p.MainModule?.FileName;
                // The root ends in a separator, so a sibling folder such as "game2" does not pass
                // the prefix test for "game".
                if (path is not null && path.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(p);
                    // Skip the Dispose below, because this Process now belongs to the caller.
                    continue;
                }
            }
            catch (Win32Exception)
            {
                // The module cannot be read - typically no permission.
                unreadable++;
            }
            catch (InvalidOperationException)
            {
                // Exited between the two calls.
            }

            p.Dispose();
        }

        return (found, unreadable);
    }

    /// <summary>
    /// Closes every game instance living in <paramref name="gameDir"/>: ask politely, wait
    /// up to <see cref="GracePeriod"/>, then kill the rest.
    /// </summary>
    public static async Task<GameScan> CloseAllAsync(string gameDir, string exeName, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // Found processes must be disposed here. Both loops below take care of that, and the wait
        // loop's finally does it on every path.
        var (found, unreadable) = FindRunning(gameDir, exeName);
        if (found.Count == 0) return new GameScan(0, unreadable);

        LauncherLog.Info($"closing {found.Count} running game process(es)");
        progress.Report(new InstallProgress(Strings.T("prog.closingGame"), 0, ""));

        // 1. The polite way - CloseMainWindow posts WM_CLOSE, the same as the X button.
        foreach (var p in found)
        {
            // A process without a main window returns false here and still gets the grace period,
            // then the kill.
            try { p.CloseMainWindow(); }
            catch (Exception ex)
            {
                LauncherLog.Warn("CloseMainWindow failed (PID " + SafePid(p) + "): " + ex.Message);
            }
        }

        // 2. Wait for them to leave on their own.
        foreach (var p in found)
        {
            try
            {
                try
                {
                    // The token is linked so that a user cancel still stops the wait. The timeout
                    // alone means the grace period is over.
                    using var grace = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    grace.CancelAfter(GracePeriod);
                    await p.WaitForExitAsync(grace.Token);
                    continue;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The instances not yet waited for are disposed too; a second Dispose is harmless.
                    foreach (var rest in found) rest.Dispose();
                    throw;    // the user cancelled - that is not "the game ignored us"
                }
                catch (OperationCanceledException)
                {
                    // 3. The grace period ran out (a window can refuse to close, e.g. while
                    //    a modal dialog is up). Kill - rather fail later with a locked file.
                    try
                    {
                        LauncherLog.Warn($"game did not exit within {GracePeriod.TotalSeconds:0}s - killing PID {SafePid(p)}");
                        // entireProcessTree also ends child processes that might hold the same
                        // data files.
                        p.Kill(entireProcessTree: true);

                        using var confirm = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        confirm.CancelAfter(KillTimeout);
                        // A kill that is still pending after this timeout is only logged. The
                        // rescan below reports it.
                        await p.WaitForExitAsync(confirm.Token);
                    }
                    catch (Exception kex)
                    {
                        LauncherLog.Error("could not kill the game process: " + kex.Message);
                    }
                }
                catch (Exception ex)
                {
                    LauncherLog.Warn("waiting for the game to exit failed: " + ex.Message);
                }
            }
            finally
            {
                p.Dispose();
            }
        }

        // The handles survive a kill for a moment - the OS closes them asynchronously.
        await Task.Delay(300, ct);

        // The rescan is what the caller sees. Processes still alive or unreadable after closing
        // show up in the returned GameScan.
        var after = FindRunning(gameDir, exeName);
        var still = after.Found;
        // These are only counted, so they are disposed at once.
        foreach (var p in still) p.Dispose();
        if (still.Count > 0 || after.UnreadableNearby > 0)
            LauncherLog.Warn($"after closing: {still.Count} game process(es) left, {after.UnreadableNearby} unreadable");

        return new GameScan(still.Count, after.UnreadableNearby);
    }

    private static string SafePid(Process p)
    {
        // Id throws once the Process object is disposed or was never bound to a process, and this
        // string only feeds log lines.
        try { return p.Id.ToString(); } catch { return "?"; }
    }
}
