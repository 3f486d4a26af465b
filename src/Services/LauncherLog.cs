namespace OBSALIX.Launcher.Services;

/// <summary>
/// Plain text log. Mojibake in a log is the first thing that kills trust in a bug report.
/// </summary>
public static class LauncherLog
{
    private static readonly Lock Gate = new();
    private static string? _path;
    /// <summary>
    /// Only Init checks the size, so one run can write past 1 MB. At most one old file (".1") is
    /// kept.
    /// </summary>
    private const long MaxBytes = 1_048_576; // rotate the log past 1 MB

    public static void Init()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(LauncherPaths.BrandRoot);
                _path = LauncherPaths.LogFile;
                // Rotation runs under the same lock as writes, so no append can land between the
                // move and the next write.
                Rotate();
            }
            catch
            {
                // A null path makes every later Write a silent no-op.
                _path = null; // logging must never crash the launcher
            }
        }
    }

    /// <summary>
    /// Stops writing the log into a folder.
    ///
    /// A test run installs and uninstalls for real, and the log lives inside the folder
    /// being deleted. <c>LauncherLog.Info("uninstall done")</c> would then write into a folder
    /// that no longer exists and leave a lone <c>launcher.log</c> behind.
    /// </summary>
    public static void Detach()
    {
        // After this call, nothing is logged until Init runs again.
        lock (Gate) _path = null;
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERR ", message);
    public static void Error(string message, Exception ex) =>
        Write("ERR ", $"{message} :: {ex.GetType().Name}: {InstallException.Describe(ex)}");

    private static void Write(string level, string message)
    {
        lock (Gate)
        {
            if (_path is null) return;
            try
            {
                // The timestamp is in UTC with an explicit Z, so log lines can be compared across
                // time zones.
                var ts = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'");
                File.AppendAllText(_path, $"{ts} [{level}] {message}{Environment.NewLine}");
            }
            catch
            {
                // logging must never crash the launcher
            }
        }
    }

    private static void Rotate()
    {
        if (_path is null || !File.Exists(_path)) return;
        if (new FileInfo(_path).Length < MaxBytes) return;
        var old = _path + ".1";
        // File.Delete does not throw when ".1" is missing. The Move would fail if the old file
        // were still there.
        File.Delete(old);
        File.Move(_path, old);
    }
}
