using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace OBSALIX.Launcher.Services;

/// <summary>
/// One process holding a file.
/// </summary>
/// <param name="Name">The application's display name, or else the process name.</param>
/// <param name="Pid">The process id.</param>
public sealed record LockHolder(string Name, int Pid)
{
    public override string ToString() => $"{Name} (PID {Pid})";
}

/// <summary>
/// Names the processes holding files under a directory, via the Restart Manager.
///
/// <para>
/// No third-party Windows API here. This answers WHO holds a file, so the user can be
/// told which program to close.
/// </para>
///
/// <h3>Why Restart Manager and not a <c>tasklist</c>/<c>wmic</c> shell-out</h3>
/// Restart Manager is a supported inbox Windows API, and it answers the exact question -
/// "which processes have handles on these files" - without string-scraping localized
/// command output.
///
/// <h3>Scope, on purpose</h3>
/// A bounded sample of files under the directory is offered to Restart Manager, not the
/// whole tree.
///
/// <h3>Failure is "nobody", never a user-visible error</h3>
/// This is read-only diagnostics: every failure path here logs a warning and returns an
/// empty list.
/// </summary>
public static class LockFinder
{
    /// <summary>How many files under the directory are offered to Restart Manager.</summary>
    private const int SampleFiles = 64;

    /// <summary>
    /// Upper bound for a query, on top of the caller's token - a stuck call degrades to
    /// "nobody", never to a false positive.
    /// </summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The SDK's <c>CCH_RM_MAX_APP_NAME</c> (<c>RestartManager.h</c>) - maximum length of
    /// an application's display name, without the terminating NUL.
    /// </summary>
    private const int CchRmMaxAppName = 255;

    /// <summary>The SDK's <c>CCH_RM_MAX_SVC_NAME</c> - maximum length of a service name, without the terminating NUL.</summary>
    private const int CchRmMaxSvcName = 63;

    /// <summary>
    /// Length of a session key without its terminating NUL (the SDK's
    /// <c>CCH_RM_SESSION_KEY</c> is this plus one).
    /// </summary>
    private const int CchRmSessionKey = 32;

    /// <summary>ERROR_SUCCESS (winerror.h).</summary>
    private const int ErrorSuccess = 0;

    /// <summary>ERROR_MORE_DATA (winerror.h) - <see cref="RmGetList"/>'s "resize and retry" signal.</summary>
    private const int ErrorMoreData = 234;

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle,
        uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications,
        uint nServices, string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded,
        ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, out uint lpdwRebootReasons);

    /// <summary>
    /// The processes that have at least one sampled file under <paramref name="dir"/> open,
    /// deduplicated by pid. Empty when nobody does - or when the query cannot run.
    /// Bounded by <see cref="Budget"/> as well as <paramref name="ct"/>.
    /// </summary>
    public static async Task<IReadOnlyList<LockHolder>> WhoIsBlockingAsync(string dir, CancellationToken ct)
    {
        try
        {
            var resources = CollectResources(dir);
            // With no files there is nothing to register, and Restart Manager would report no
            // holders anyway.
            if (resources.Length == 0) return [];   // graceful-empty for a dir with nothing in it

            // WaitAsync stops the wait but not the native call, which may keep running on the pool
            // thread after the budget ends. Its result is then ignored.
            return await Task.Run(() => QueryRestartManager(resources), ct).WaitAsync(Budget, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;      // the user cancelled - that is not "Windows ignored us"
        }
        catch (Exception ex)
        {
            // Diagnostics only: any failure, including the budget running out, means "nobody".
            LauncherLog.Warn("could not determine who locks the files: " + ex.GetType().Name + ": " + ex.Message);
            return [];
        }
    }

    /// <summary>
    /// The files under <paramref name="dir"/> that cannot be opened for exclusive access
    /// right now. Bounded by <see cref="Budget"/> as well as <paramref name="ct"/>; any
    /// failure other than cancellation yields an empty list.
    /// </summary>
    /// <param name="max">A cap on returned paths.</param>
    public static async Task<IReadOnlyList<string>> BlockedPathsAsync(string dir, int max, CancellationToken ct)
    {
        try
        {
            // The token reaches Probe too, so a cancelled probe stops between files instead of
            // walking the whole tree.
            return await Task.Run(() => Probe(dir, max, ct), ct).WaitAsync(Budget, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("lock probe failed: " + ex.GetType().Name + ": " + ex.Message);
            return [];
        }
    }

    /// <summary>
    /// The Restart-Manager input: the first <see cref="SampleFiles"/> files under the
    /// directory.
    /// </summary>
    private static string[] CollectResources(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        try
        {
            // Taking only the first 64 files keeps the query cheap, so a holder of a later file is
            // not named.
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                            .Take(SampleFiles).ToArray();
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not list files for the lock query: " + ex.Message);
            return [];
        }
    }

    private static IReadOnlyList<LockHolder> QueryRestartManager(string[] resources)
    {
        // The buffer is the key length plus one for the terminating NUL.
        var key = new StringBuilder(CchRmSessionKey + 1);
        if (RmStartSession(out uint session, 0, key) != ErrorSuccess) return [];
        try
        {
            if (RmRegisterResources(session, (uint)resources.Length, resources, 0, null, 0, null) != ErrorSuccess) return [];

            // Restart Manager's contract: ask with a zero count, it reports how many it
            // needs, allocate that many, ask again.
            uint needed = 0, count = 0;
            var first = RmGetList(session, out needed, ref count, null, out _);
            // Success with a zero-sized array means the list is empty. ERROR_MORE_DATA is the only
            // answer that means holders exist.
            if (first == ErrorSuccess) return [];                  // nobody has the files open - the common case
            if (first != ErrorMoreData) return [];

            // Between the two calls the list can grow. The second call then fails with
            // ERROR_MORE_DATA and the result is "nobody".
            var apps = new RM_PROCESS_INFO[needed];
            count = needed;
            if (RmGetList(session, out _, ref count, apps, out _) != ErrorSuccess) return [];

            var self = Environment.ProcessId;
            var holders = new List<LockHolder>();
            var seen = new HashSet<int>();

            // After the second call, count holds how many entries were filled in.
            for (int i = 0; i < count; i++)
            {
                var pid = apps[i].Process.dwProcessId;
                // The launcher itself can show up if it has one of the sampled files open, and it
                // must not be named as the blocker.
                if (pid == self || !seen.Add(pid)) continue;   // skip ourselves, dedupe by pid

                holders.Add(new LockHolder(FriendlyName(apps[i], pid), pid));
            }
            return holders;
        }
        finally
        {
            RmEndSession(session);
        }
    }

    /// <summary>
    /// The RM's own app name when it has one, else the process name.
    /// </summary>
    private static string FriendlyName(RM_PROCESS_INFO info, int pid)
    {
        if (!string.IsNullOrWhiteSpace(info.strAppName)) return info.strAppName;

        // The process can exit between the query and here - then there is no name to
        // give, but the pid still identifies the blocker well enough to act on.
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return $"PID {pid}"; }
    }

    /// <summary>
    /// Opens, then closes immediately, every file in <paramref name="dir"/> with exclusive
    /// access. A file whose open fails is one SOMETHING holds. Up to <c>max</c> such files
    /// stop the walk early.
    /// </summary>
    private static IReadOnlyList<string> Probe(string dir, int max, CancellationToken ct)
    {
        var locked = new List<string>();
        foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            // A max of zero or less returns an empty list before any file is opened.
            if (locked.Count >= max) break;

            try
            {
                // FileShare.None fails while any other handle is open, including read-only handles
                // from virus scanners or indexers, so a listed path may be held only briefly.
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                { }
            }
            catch (IOException)
            {
                // UnauthorizedAccessException also covers read-only or access-denied files, so not
                // every listed path is held by a process.
                locked.Add(path);
            }
            catch (UnauthorizedAccessException)
            {
                locked.Add(path);
            }
        }
        return locked;
    }

    // ---- interop ---------------------------------------------------------
    // Restart Manager's structs, laid out as in RestartManager.h.

    /// <summary>SDK's <c>RM_PROCESS_INFO</c> - layout must match <c>RestartManager.h</c> exactly.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;

        /// <summary>
        /// SizeConst adds one for the NUL, so these inline buffers match the native struct's field
        /// sizes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
        public string strServiceShortName;

        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;

        /// <summary>
        /// Win32 BOOL is 4 bytes. Without this attribute the marshalled layout would not match.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    /// <summary>SDK's <c>RM_UNIQUE_PROCESS</c>: process id plus the process start time, which together identify one process instance.</summary>
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        /// <summary>
        /// The ComTypes FILETIME is two 32-bit fields, which matches the native struct, so the pid
        /// and start time line up with the native layout.
        /// </summary>
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }
}
