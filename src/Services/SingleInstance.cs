using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace OBSALIX.Launcher.Services
{
    /// <summary>
    /// One launcher at a time.
    ///
    /// Two launchers would both drive the same host through the same manifest, so they
    /// would fight over the download folders and double-report installs. This is a
    /// service for one player on one PC — enforce it at the only place that can: the exe.
    ///
    /// The check belongs in Main(), not in a later screen: it must run before the UI
    /// framework or the settle-and-restart happen, so a second copy never even flashes a
    /// window. A named Mutex instead of a .pid file, which rots the moment the process
    /// dies without cleaning up.
    /// </summary>
    public static class SingleInstance
    {
        /// <summary>
        /// Matches the exe name without its extension, since that is how GetProcessesByName finds
        /// the other launcher.
        /// </summary>
        private const string ProcessName = "GallaTec";

        // Name comes from the distribution profile, so each launcher variant guards
        // only against copies of itself.
        private static string MutexName => DistProfile.MutexName;

        /// <summary>
        /// Kept in a static field so the mutex stays open and owned for the whole process lifetime.
        /// </summary>
        private static Mutex? _held;

        /// <summary>
        /// Try to become the one launcher. True = this is the first instance and keeps
        /// running; false = another launcher is already up and this one must exit.
        ///
        /// A short hand-over wait rides the settle-and-restart: the parent exits right
        /// after launching its installed copy, and in the moment in between the
        /// mutex may still be held (or the old process not yet gone).
        /// Timing out after the wait still returns false — genuinely double-started.
        /// </summary>
        public static bool TryAcquire()
        {
            // A second launcher would fight the first over the host, the manifest
            // and the download folders.
            Mutex? mutex = null;
            try
            {
                // The mutex is not owned on creation; ownership comes only through WaitOne, so
                // acquisition and the abandoned case are handled in one place.
                mutex = new Mutex(initiallyOwned: false, MutexName, out _);
                bool acquired;
                try
                {
                    // Blocks for up to three seconds. A first start with no rival returns at once.
                    acquired = mutex.WaitOne(HandoverWait);
                }
                catch (AbandonedMutexException)
                {
                    // Acquired anyway — the old owner died without releasing, which is
                    // exactly the crash scenario this guard exists to survive.
                    LauncherLog.Warn("the previous launcher instance did not release the guard");
                    // On an abandoned mutex, the exception itself grants ownership, so the mutex
                    // must be kept and later released like a normal acquire.
                    acquired = true;
                }

                if (acquired)
                {
                    _held = mutex;
                    return true;
                }

                // Disposing without releasing is correct here, because this instance never owned
                // the mutex.
                mutex.Dispose();
                return false;
            }
            catch (Exception ex)
            {
                // A broken guard must not lock anyone out of their own service — fail open.
                LauncherLog.Warn($"single-instance guard unavailable: {ex.Message}");
                mutex?.Dispose();
                // Returning true lets the launcher start even when two might now run at once.
                return true;
            }
        }

        private static readonly TimeSpan HandoverWait = TimeSpan.FromSeconds(3);

        /// <summary>Give the lock up — call on exit so a fresh launcher can come up.</summary>
        public static void Release()
        {
            // The swap to null means a second Release call, or a concurrent one, finds nothing and
            // does not release twice.
            var mutex = Interlocked.Exchange(ref _held, null);
            if (mutex is null) return;
            // ReleaseMutex throws when called from a thread other than the one that acquired the
            // mutex. The dispose still follows either way.
            try { mutex.ReleaseMutex(); }
            catch (Exception ex) { LauncherLog.Warn($"could not release the guard: {ex.Message}"); }
            mutex.Dispose();
        }

        /// <summary>
        /// Bring the already-running launcher's window to the front, for the duplicate
        /// start — otherwise a second double-click just looks like nothing happened.
        /// </summary>
        public static void FocusExisting()
        {
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                var self = Environment.ProcessId;
                // Any process named GallaTec matches, including another distribution variant. The
                // first one that has a window is the one raised.
                foreach (var p in Process.GetProcessesByName(ProcessName))
                {
                    try
                    {
                        if (p.Id == self) continue;
                        var hwnd = p.MainWindowHandle;
                        // Zero means no main window yet, or that window is hidden.
                        if (hwnd == IntPtr.Zero) continue; // still starting — nothing to raise yet
                        // Restoring first matters, because SetForegroundWindow alone leaves a
                        // minimized window minimized.
                        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
                        SetForegroundWindow(hwnd);
                        LauncherLog.Info($"launcher already running (PID {p.Id}) - raising its window");
                        return;
                    }
                    finally
                    {
                        // Each Process object holds a handle, and it is disposed even on the early
                        // return and on every skipped entry.
                        p.Dispose();
                    }
                }
                LauncherLog.Warn("guard refused the start but no window of a running instance was found");
            }
            catch (Exception ex)
            {
                LauncherLog.Warn($"could not raise the window: {ex.Message}");
            }
        }

        /// <summary>
        /// This is the Win32 SW_RESTORE value for ShowWindow.
        /// </summary>
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    }
}
