using System.IO.Compression;
using System.Text.Json;

namespace OBSALIX.Launcher.Services;

/// <summary>
/// Installs and updates the game: choose release channel -> check folder ->
/// [resume download -> SHA256 -> close the game if it runs -> move the previous folder aside
/// -> extract -> verify -> state -> clean up]. It always installs exactly the version the
/// channel points at - there is no per-file patching.
///
/// Downloads are resumable by HTTP Range.
/// </summary>
public sealed class GameInstaller
{
    /// Default distribution source.
    public const string DefaultBaseUrl = "https://cdn.game-distribution.example";

    // Env var carrying the per-launch token handed to the game.
    public const string LauncherTokenVar = "DALVENEX_LAUNCHER_TOKEN";

    private const int MaxAttempts = 4;
    private const int MoveAttempts = 6;

    /// Override for the distribution source. Everything under it must match the bucket layout:
    ///   {base}/builds/{ver}.json, {base}/launcher/{ver}.json, {base}/files/...
    /// The override is applied ONLY on the test channel (see <see cref="ResolveBaseUrl"/>).
    public const string DistUrlVar = "DALVENEX_DIST_URL";

    private readonly HttpClient _http;

    /// The channel pointer's key - see <see cref="FetchChannelAsync"/>.
    private static string ChannelKey => DistProfile.ChannelKey;

    /// The distribution source, fixed at construction. Production ignores
    /// <see cref="DistUrlVar"/> outright and logs that it did; only the test channel reads it.
    public string BaseUrl { get; }

    /// Where the game is installed, remembered in <see cref="LauncherPaths.SettingsFile"/>.
    public string InstallRoot { get; private set; }

    private static string ResolveBaseUrl()
    {
        string? dev = Environment.GetEnvironmentVariable(DistUrlVar);
        // An unset, empty or whitespace-only variable means the default source, on every channel.
        if (string.IsNullOrWhiteSpace(dev)) return DefaultBaseUrl;

        // Only the Test channel may override the source.
        if (!DistProfile.IsTest)
        {
            LauncherLog.Warn($"{DistUrlVar} ignored on channel {DistProfile.Name} - distribution " +
                $"source stays {DefaultBaseUrl} (the variable only applies to the test channel).");
            return DefaultBaseUrl;
        }

        return dev;
    }

    public GameInstaller(string installRoot)
    {
        BaseUrl = ResolveBaseUrl().TrimEnd('/');
        InstallRoot = installRoot;
        // The timeout is disabled because a multi-gigabyte download can legitimately run for a
        // long time. Stopping a request therefore depends only on the CancellationToken passed in.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GallaTec/" + LauncherVersion);
    }

    // ---- Paths ----

    /// The folder holding the installed game.
    public string GameDir => LauncherPaths.GameDir(InstallRoot);

    /// The folder holding the game package while it downloads.
    public static string DownloadDir => LauncherPaths.DownloadDir;

    /// Absolute path of the launch executable.
    public string GameExePath(BuildManifest m) => Path.Combine(GameDir, m.Exe);

    /// The game package's path inside <see cref="DownloadDir"/>.
    public static string PackagePath(BuildManifest m) =>
        Path.Combine(DownloadDir, Path.GetFileName(m.Zip.Path));

    /// <summary>
    /// Bytes of the package already downloaded; 0 when there is none or it cannot be measured.
    /// </summary>
    public static long DownloadedBytes(BuildManifest m)
    {
        try
        {
            string path = PackagePath(m);
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not measure the downloaded package: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Points the installer at another game folder. Paths are always resolved through
    /// <see cref="GameDir"/>, so the choice takes effect for every later install and
    /// launch; the override is remembered in <see cref="LauncherPaths.SettingsFile"/>.
    /// </summary>
    public void ChangeInstallRoot(string root)
    {
        InstallRoot = root;
        LauncherPaths.SaveInstallRoot(root);
        LauncherLog.Info("install root: " + root);
    }

    /// <summary>
    /// The launcher's own version - the assembly version.
    /// Returns e.g. "1.6.0" (build/revision hidden); never empty.
    /// </summary>
    public static string LauncherVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    // ---- Network ----

    /// <summary>
    /// Fetches the channel pointer, bypassing caches with a timestamp query and no-cache
    /// headers. A missing or corrupt channel is surfaced as an exception.
    /// </summary>
    public async Task<ChannelManifest> FetchChannelAsync(CancellationToken ct)
    {
        // The changing seconds timestamp in the query makes each request a distinct URL, so an
        // intermediate cache cannot serve a stale channel pointer.
        string url = $"{BaseUrl}/{ChannelKey}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        LauncherLog.Info("fetching channel pointer: " + url);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        req.Headers.Pragma.ParseAdd("no-cache");
        var m = await GetJsonAsync<ChannelManifest>(req, ct);
        // The channel pointer is accepted only at schema 2, while build and launcher manifests are
        // accepted only at schema 1.
        if (m.Schema != ChannelManifest.CurrentSchema)
            throw new InstallException("err.schema", m.Schema);
        if (string.IsNullOrWhiteSpace(m.Client))
            throw new InstallException("err.emptyManifest");
        LauncherLog.Info($"channel: client {m.Client}, launcher {m.Launcher}");
        return m;
    }

    /// <summary>Fetches the build manifest. The version comes from the channel.</summary>
    public async Task<BuildManifest> FetchBuildAsync(string version, CancellationToken ct)
    {
        string url = $"{BaseUrl}/builds/{version}.json";
        LauncherLog.Info("fetching build manifest: " + url);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        var m = await GetJsonAsync<BuildManifest>(req, ct);
        if (m.Schema != BuildManifest.CurrentSchema)
            throw new InstallException("err.schema", m.Schema);
        // A manifest whose version differs from the one requested, ignoring case, is rejected so
        // the wrong build is never installed.
        if (!string.Equals(m.Version, version, StringComparison.OrdinalIgnoreCase))
            throw new InstallException("err.versionMismatch", version, m.Version);
        LauncherLog.Info($"build {m.Version}: package {Human(m.Zip.Size)}, {m.Files.Count} files");
        return m;
    }

    /// <summary>Fetches the launcher manifest the channel points at.</summary>
    public async Task<LauncherManifest> FetchLauncherAsync(string version, CancellationToken ct)
    {
        string url = $"{BaseUrl}/launcher/{version}.json";
        LauncherLog.Info("fetching launcher manifest: " + url);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        var m = await GetJsonAsync<LauncherManifest>(req, ct);
        if (m.Schema != LauncherManifest.CurrentSchema)
            throw new InstallException("err.schema", m.Schema);
        if (!string.Equals(m.Version, version, StringComparison.OrdinalIgnoreCase))
            throw new InstallException("err.versionMismatch", version, m.Version);
        return m;
    }

    private async Task<T> GetJsonAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        using var resp = await _http.SendAsync(req, ct);
        // Any non-2xx status becomes an InstallException carrying the numeric status code. The
        // body is never parsed in that case.
        if (!resp.IsSuccessStatusCode)
            throw new InstallException("err.serverStatus", (int)resp.StatusCode);
        var json = await resp.Content.ReadAsStringAsync(ct);
        var m = JsonSerializer.Deserialize<T>(json, ManifestJson.Options);
        if (m == null)
            throw new InstallException("err.emptyManifest");
        return m;
    }

    // ---- Local state ----

    /// Reads <see cref="LauncherPaths.StateFile"/> - the manifest of the installed build.
    public BuildManifest? ReadState()
    {
        string path = LauncherPaths.StateFile(InstallRoot);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<BuildManifest>(File.ReadAllText(path), ManifestJson.Options)
                : null;
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable state file is treated as "not installed", which leads to a
            // reinstall instead of a crash.
            LauncherLog.Warn("unreadable state.json - treating as not installed: " + ex.Message);
            return null;
        }
    }

    /// True when the installed version is the channel's active build and its executable is on disk.
    public bool IsInstalled(ChannelManifest channel)
    {
        var m = ReadState();
        // The version comparison is an exact, case-sensitive match, and it requires the executable
        // to exist as well. A state file alone is not enough to count as installed.
        return m != null && m.Version == channel.Client && File.Exists(GameExePath(m));
    }

    /// True when the channel targets a launcher version different from this one.
    public bool IsLauncherMismatched(ChannelManifest channel) =>
        Version.TryParse(channel.Launcher, out var want)
        && Version.TryParse(LauncherVersion, out var have)
        && have != want;

    // ---- Install / updates ----

    /// <summary>
    /// Downloads (with resume) the game package, without touching the installed client.
    /// <see cref="InstallAsync"/> then verifies it, closes the game, extracts, verifies and switches.
    /// </summary>
    public async Task DownloadAsync(BuildManifest m, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(DownloadDir);
        // Stale packages are swept before the space check, so the room they free counts toward the
        // new download.
        SweepStalePackages(m);
        EnsureDownloadSpace(m);
        await DownloadZipAsync(m, progress, ct);
        LauncherLog.Info("package downloaded: " + Human(m.Zip.Size));
    }

    /// <summary>
    /// Installs the downloaded package: checks its SHA256, closes the game if it is running,
    /// moves the previous folder aside, extracts the package, verifies every file, writes
    /// the state, and cleans up the package.
    /// </summary>
    public async Task InstallAsync(BuildManifest m, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // Two launcher processes updating the same folder would trample each other.
        using var installLock = AcquireInstallLock();

        string zipPath = PackagePath(m);
        if (!File.Exists(zipPath))
            throw new InstallException("err.packageMissing");

        EnsureInstallSpace(m);

        // Integrity before touching the installed client.
        progress.Report(new InstallProgress(Strings.T("prog.checkingPackage"), 1));
        string hash = await Sha256FileAsync(zipPath, ct);
        if (!hash.Equals(m.Zip.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            LauncherLog.Error("package SHA256 mismatch: expected " + m.Zip.Sha256 + ", got " + hash);
            // A package that fails the check is deleted. Otherwise the next download would see a
            // full-length file and skip straight to the same failing check.
            TryDelete(zipPath);
            throw new InstallException("err.corruptZip");
        }
        LauncherLog.Info("package checksum matches");

        // The game is closed only after the package has passed its check, so a bad package never
        // interrupts a running game.
        var scan = await GameProcess.CloseAllAsync(GameDir, m.Exe, progress, ct);
        if (!scan.Clear)
        {
            LauncherLog.Error($"game still running (ours: {scan.Ours}, unreadable: {scan.Unreadable})");
            throw new InstallException(BlockedKey(scan));
        }

        // Move the previous version aside before any destructive step, then clear the state.
        progress.Report(new InstallProgress(Strings.T("prog.removingOld"), 0));
        string? stale = await MoveGameDirAsideAsync(scan, progress, ct);
        // The state is removed right after the old folder leaves. If a later step fails,
        // IsInstalled reports false instead of trusting a folder that is not there.
        TryDelete(LauncherPaths.StateFile(InstallRoot));
        if (stale != null)
            TryDeleteDir(stale);

        await ExtractAsync(zipPath, m, progress, ct);
        var problems = await VerifyCoreAsync(m, progress, ct);
        if (problems.Count > 0)
        {
            LauncherLog.Error($"post-install verification failed: {problems.Count} problems");
            throw new InstallException("err.verifyAfterInstall", problems.Count);
        }

        // The state is written only after verification finds no problems, so it never describes a
        // partial install.
        File.WriteAllText(LauncherPaths.StateFile(InstallRoot), JsonSerializer.Serialize(m, ManifestJson.Options));

        // The package has served its purpose.
        TryDelete(zipPath);

        Uninstall.Register(m.InstalledSize);
        LauncherLog.Info("installed version " + m.Version);
        progress.Report(new InstallProgress(Strings.T("prog.done"), 1));
    }

    /// <summary>
    /// Fails before a download that cannot fit.
    /// </summary>
    private static void EnsureDownloadSpace(BuildManifest m) =>
        EnsureFreeSpace(DownloadDir, m.Zip.Size - DownloadedBytes(m));

    /// <summary>
    /// Fails before an install that cannot fit.
    /// </summary>
    private void EnsureInstallSpace(BuildManifest m) =>
        EnsureFreeSpace(InstallRoot, m.InstalledSize);

    /// <summary>
    /// Fails when the drive holding <paramref name="path"/> has less free room than
    /// <paramref name="needed"/> bytes. An unmeasurable drive is logged, never fatal.
    /// </summary>
    private static void EnsureFreeSpace(string path, long needed)
    {
        // Zero or negative needs, such as a fully downloaded package, skip the drive query
        // entirely.
        if (needed <= 0) return;
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path))!;
            if (string.IsNullOrEmpty(root)) return;
            long free = new DriveInfo(root).AvailableFreeSpace;
            if (free < needed)
                throw new InstallException("err.noSpace", root, Human(needed), Human(free));
        }
        catch (InstallException) { throw; }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not check free disk space: " + ex.Message);
        }
    }

    private static void SweepStalePackages(BuildManifest m)
    {
        try
        {
            string current = Path.GetFileName(PackagePath(m));
            foreach (string file in Directory.GetFiles(DownloadDir))
            {
                // Only the file matching the current package name is kept, which preserves its
                // partial download for resuming.
                if (Path.GetFileName(file).Equals(current, StringComparison.OrdinalIgnoreCase))
                    continue;
                LauncherLog.Info("removing a stale package: " + Path.GetFileName(file));
                TryDelete(file);
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("sweeping stale packages failed: " + ex.Message);
        }
    }

    private async Task DownloadZipAsync(BuildManifest m, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        await DownloadWithRetryAsync(BaseUrl + "/" + m.Zip.Path, PackagePath(m), m.Zip.Size,
            "prog.downloading", progress, ct);
    }

    /// <summary>Downloads one file, retrying with a growing pause and resuming each attempt.</summary>
    internal async Task DownloadWithRetryAsync(string url, string target, long expectedSize,
        string statusKey, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadAttemptAsync(url, target, expectedSize, statusKey, progress, ct);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (attempt < MaxAttempts)
            {
                // The pause grows linearly with the attempt number: 2 s, 4 s, then 6 s. With
                // MaxAttempts at 4 there are at most three pauses, and the fourth failure
                // propagates to the caller unchanged.
                TimeSpan wait = TimeSpan.FromSeconds(2 * attempt);
                LauncherLog.Warn($"attempt {attempt} failed ({InstallException.Describe(ex)}); retrying in {wait.TotalSeconds:0}s");
                progress.Report(new InstallProgress(Strings.T("prog.retrying", wait.TotalSeconds.ToString("0")), 0));
                await Task.Delay(wait, ct);
            }
        }
    }

    /// <summary>
    /// One download pass: ask for the missing tail (<c>Range: bytes=N-</c>) and append only
    /// on 206 <c>Partial Content</c>; any other success is written from 0.
    /// </summary>
    private async Task DownloadAttemptAsync(string url, string target, long expectedSize,
        string statusKey, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        long have = File.Exists(target) ? new FileInfo(target).Length : 0;
        // A file longer than the package cannot be a prefix of it, so resuming would only append
        // more wrong bytes. Starting again from zero is the only way to reach the expected length.
        if (have > expectedSize)                    // longer than the package - start over from scratch
        {
            File.Delete(target);
            have = 0;
        }
        // A complete file is left for the SHA256 check in InstallAsync. An expected size of 0
        // never takes this branch, so an empty package is always requested again.
        if (have == expectedSize && have > 0)
        {
            LauncherLog.Info("file already downloaded - moving on to verification");
            return;
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (have > 0)
        {
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            LauncherLog.Info("resuming download at " + Human(have) + " (Range header)");
        }

        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

        FileMode mode;
        // Appending is only correct when the server confirms it sent the tail. A 200 response on a
        // Range request carries the whole body and must overwrite the partial file instead.
        if (have > 0 && resp.StatusCode == System.Net.HttpStatusCode.PartialContent)
        {
            mode = FileMode.Append;                 // tail of the server range
        }
        else
        {
            if (!resp.IsSuccessStatusCode)
                throw new InstallException("err.downloadStatus", (int)resp.StatusCode);
            if (have > 0)
                LauncherLog.Warn("server ignored Range - downloading from the start");
            // The byte counter restarts with the file, so progress and the length check below
            // count from 0 again.
            have = 0;
            mode = FileMode.Create;
        }

        using var source = await resp.Content.ReadAsStreamAsync(ct);
        await using var dest = new FileStream(target, mode, FileAccess.Write, FileShare.None, 1024 * 1024);

        var buffer = new byte[1024 * 1024];
        long written = have;
        var lastReport = DateTime.UtcNow;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, read), ct);
            written += read;

            // Progress is throttled to one report per 100 ms, so a fast connection does not flood
            // the UI with a report for every 1 MB buffer.
            if ((DateTime.UtcNow - lastReport).TotalMilliseconds >= 100)
            {
                lastReport = DateTime.UtcNow;
                progress.Report(new InstallProgress(Strings.T(statusKey), expectedSize > 0 ? (double)written / expectedSize : 0,
                    Strings.T("prog.bytesOf", Human(written), Human(expectedSize))));
            }
        }

        // A short stream throws here, which lets DownloadWithRetryAsync retry. The next attempt
        // resumes from whatever length reached disk.
        if (written != expectedSize)
            throw new InstallException("err.truncated", Human(written), Human(expectedSize));
        progress.Report(new InstallProgress(Strings.T(statusKey), 1, Strings.T("prog.bytesOf", Human(written), Human(expectedSize))));
    }

    /// <summary>
    /// Moves the previous version out of the way, without touching its contents.
    /// Renaming is retried with a short, growing pause for a holder to let go; after the
    /// last attempt the classified error names whichever handles survived.
    /// </summary>
    private async Task<string?> MoveGameDirAsideAsync(GameScan scan, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        if (!Directory.Exists(GameDir)) return null;

        // The aside name is the game folder plus ".old-" plus a 14-digit UTC timestamp.
        // StaleGameDirs matches this same prefix.
        string stale = GameDir + StaleSuffix + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        var wait = TimeSpan.FromMilliseconds(250);

        for (int attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Move(GameDir, stale);
                if (attempt > 1)
                    LauncherLog.Info($"the game folder freed up on attempt {attempt}");
                LauncherLog.Info("moved the previous version aside: " + Path.GetFileName(stale));
                return stale;
            }
            catch (Exception ex) when (attempt < MoveAttempts)
            {
                // The low 16 bits of the HResult hold the Win32 error code, which is logged
                // instead of the full HRESULT.
                LauncherLog.Warn($"attempt {attempt}: could not move the game folder aside " +
                    $"(Win32 {ex.HResult & 0xFFFF}); retrying in {wait.TotalMilliseconds:0} ms");
                progress.Report(new InstallProgress(Strings.T("prog.filesBusyWaiting"), 0));
                await Task.Delay(wait, ct);
                // The pause doubles each time: 250, 500, 1000, 2000, then 4000 ms across the six
                // attempts, which is five pauses in total.
                wait += wait;
            }
            catch (Exception ex)
            {
                LauncherLog.Error("could not move the game folder aside: " + ex.Message);
                // Only the final attempt reaches this handler, because the filter above catches
                // every earlier one.
                throw await BlockedByAsync(ex, scan, ct);
            }
        }
    }

    /// <summary>
    /// The classified error for a folder that would not be freed - unreadable
    /// handles, then named holders (Restart Manager), then externally locked files,
    /// then the generic "the folder is in use" that names nobody.
    /// </summary>
    private async Task<InstallException> BlockedByAsync(Exception ex, GameScan scan, CancellationToken ct)
    {
        // Unreadable processes are checked first because they point at another account. In that
        // case, asking who holds the folder would not name them.
        if (scan.Unreadable > 0)
            return InstallException.Wrap(ex, "err.gameOtherAccount");

        var holders = await LockFinder.WhoIsBlockingAsync(GameDir, ct);
        if (holders.Count > 0)
        {
            LauncherLog.Error("the game folder is held by: " + string.Join(", ", holders));
            return InstallException.Wrap(ex, "err.filesBusyBy",
                string.Join(", ", holders.Select(h => h.Name)));
        }

        var paths = await LockFinder.BlockedPathsAsync(GameDir, max: 5, ct);
        LauncherLog.Error(paths.Count > 0
            ? "Restart Manager named nobody; locked files: " + string.Join(", ", paths)
            : "Restart Manager named nobody and no file is locked - a handle on the directory itself");
        return InstallException.Wrap(ex, "err.filesBusy");
    }

    /// <summary>
    /// The user-facing message key for a game that could not be closed: a process whose
    /// details could not be read points at another account.
    /// </summary>
    internal static string BlockedKey(GameScan scan) =>
        scan.Unreadable > 0 ? "err.gameOtherAccount" : "err.removeFailed";

    /// <summary>Best-effort recursive delete of a folder.</summary>
    internal static void TryDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not delete " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Best-effort second chance for folders <see cref="MoveGameDirAsideAsync"/> moved
    /// aside on a previous run that could not be deleted then.
    /// </summary>
    public static void SweepStaleGameDirs(string installRoot)
    {
        try
        {
            foreach (string dir in StaleGameDirs(installRoot))
                TryDeleteDir(dir);
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("sweeping aside-moved folders failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The folders <see cref="MoveGameDirAsideAsync"/> moved aside under
    /// <paramref name="installRoot"/>, whatever their timestamp: what the sweep and the
    /// uninstall both look for.
    /// </summary>
    internal static string[] StaleGameDirs(string installRoot)
    {
        string gameDir = LauncherPaths.GameDir(installRoot);
        string? parent = Path.GetDirectoryName(gameDir);
        if (parent is null || !Directory.Exists(parent)) return [];
        return Directory.GetDirectories(parent, Path.GetFileName(gameDir) + StaleSuffix + "*");
    }

    /// <summary>
    /// Two launcher processes updating the same install root would trample each other.
    /// The lock file auto-deletes on close; holding it keeps the folder exclusive.
    /// </summary>
    internal FileStream AcquireInstallLock()
    {
        Directory.CreateDirectory(InstallRoot);
        string lockPath = Path.Combine(InstallRoot, LockFileName);
        try
        {
            // FileShare.None makes a second launcher's open fail with an IOException, which is
            // reported as "install busy". The caller's using block releases the lock and deletes
            // the file.
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw InstallException.Wrap(ex, "err.folderNotWritable");
        }
        catch (IOException ex)
        {
            LauncherLog.Warn("install folder is busy: " + ex.Message);
            throw InstallException.Wrap(ex, "err.installBusy");
        }
    }

    // Fixed names used inside InstallRoot.
    private const string LockFileName = ".dalvenex-install.lock";
    private const string StaleSuffix = ".old-";

    private async Task ExtractAsync(string zipPath, BuildManifest m, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(GameDir);
        string rootFull = Path.GetFullPath(GameDir);
        // The trailing separator ensures a sibling such as "Game2" cannot pass the prefix check
        // for "Game".
        if (!rootFull.EndsWith(Path.DirectorySeparatorChar))
            rootFull += Path.DirectorySeparatorChar;

        using var zip = ZipFile.OpenRead(zipPath);
        // The total is the sum of uncompressed sizes, matching the per-entry increments of done
        // below.
        long total = zip.Entries.Sum(e => e.Length);
        long done = 0;
        var lastReport = DateTime.UtcNow;

        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();

            string dest = Path.GetFullPath(Path.Combine(rootFull, entry.FullName));
            // Zip-slip guard: the target must be strictly inside the target root.
            if (!dest.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InstallException("err.suspiciousPath", entry.FullName);

            // Zip directory entries have an empty Name, and their FullName ends in a separator.
            if (entry.Name.Length == 0) // directory entry
            {
                Directory.CreateDirectory(dest);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

            await using (var src = entry.Open())
            await using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                await src.CopyToAsync(dst, ct);

            done += entry.Length;
            if ((DateTime.UtcNow - lastReport).TotalMilliseconds >= 100)
            {
                lastReport = DateTime.UtcNow;
                progress.Report(new InstallProgress(Strings.T("prog.extracting"), total > 0 ? (double)done / total : 0,
                    Strings.T("prog.bytesOf", Human(done), Human(total))));
            }
        }

        // A package that extracted cleanly but lacks the launch executable counts as failed.
        if (!File.Exists(GameExePath(m)))
            throw new InstallException("err.missingExe", m.Exe);
    }

    /// <summary>Checks every file in the installed folder against the SHA256 in the manifest.</summary>
    public async Task<List<string>> VerifyAsync(BuildManifest m, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // A concurrent install would make the verification meaningless.
        using var installLock = AcquireInstallLock();
        return await VerifyCoreAsync(m, progress, ct);
    }

    private async Task<List<string>> VerifyCoreAsync(BuildManifest m, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        var problems = new List<string>();
        int count = m.Files.Count;
        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var f = m.Files[i];
            string path = Path.Combine(GameDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            // Progress is reported before each file is checked, so the fraction reaches 1 only
            // after the loop ends.
            progress.Report(new InstallProgress(Strings.T("status.verifying"), count > 0 ? (double)i / count : 0,
                Strings.T("prog.countOf", i + 1, count)));

            if (!File.Exists(path))
            {
                problems.Add(Strings.T("prob.missing", f.Path));
                continue;
            }
            // The cheap size check runs first, so a file of the wrong length is never hashed.
            if (new FileInfo(path).Length != f.Size)
            {
                problems.Add(Strings.T("prob.size", f.Path));
                continue;
            }
            string hash = await Sha256FileAsync(path, ct);
            if (!hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                problems.Add(Strings.T("prob.corrupt", f.Path));
        }
        progress.Report(new InstallProgress(Strings.T("status.verifying"), 1, Strings.T("prog.countOf", count, count)));
        LauncherLog.Info($"verification: {count} files, {problems.Count} problems");
        return problems;
    }

    public void LaunchGame(BuildManifest m)
    {
        string path = GameExePath(m);
        LauncherLog.Info("launching " + path);
        // A fresh token is handed to this one game process.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = path,
            WorkingDirectory = GameDir,
            UseShellExecute = false,
        };
        // A new random token in 32-hex "N" format is generated for every launch. It is set only in
        // the child process's environment.
        psi.Environment[LauncherTokenVar] = Guid.NewGuid().ToString("N");
        System.Diagnostics.Process.Start(psi);
    }

    // ---- Helpers ----

    internal static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 1024);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct);
        // The hash is returned as lowercase hex, though callers still compare it ignoring case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    internal static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not delete " + path + ": " + ex.Message);
        }
    }

    public static string Human(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double v = bytes;
        int u = 0;
        // Units stop at GB. For example, 1536 gives "1.5 KB", 1023 gives "1023 B", and 5 TB shows
        // as "5120 GB".
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return u == 0 ? $"{bytes} B" : $"{v:0.#} {units[u]}";
    }
}

/// <summary>Result of <see cref="GameProcess.CloseAllAsync"/>.</summary>
public sealed record GameScan(int Ours, int Unreadable)
{
    /// <summary>
    /// Clear is true only when no matching game process was left, including ones whose details
    /// could not be read.
    /// </summary>
    public bool Clear => Ours == 0 && Unreadable == 0;
}
