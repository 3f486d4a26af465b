namespace OBSALIX.Launcher.Services;

/// <summary>
/// Archive metadata - path/size/sha256 are used by the self-update (LauncherUpdater) as well.
/// </summary>
public sealed class ArchiveInfo
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>One shipped game file - the unit of content updates.</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// File version.json shipped in the FILE channel - names the newest client and launcher.
/// </summary>
public sealed class ChannelManifest
{
    /// <summary>2 = client + launcher sections.</summary>
    public const int CurrentSchema = 2;

    /// <summary>
    /// Files without a schema key deserialize to the current schema, not to zero.
    /// </summary>
    public int Schema { get; set; } = CurrentSchema;

    /// <summary>The newest GAME build.</summary>
    public string Client { get; set; } = "";

    /// <summary>The newest LAUNCHER.</summary>
    public string Launcher { get; set; } = "";
}

/// <summary>Build manifest (built by the ManifestBuilder tool).</summary>
public sealed class BuildManifest
{
    public const int CurrentSchema = 1;

    public int Schema { get; set; } = CurrentSchema;
    public string Version { get; set; } = "";
    /// <summary>
    /// This default applies whenever the manifest omits exe, because deserialization keeps the
    /// initializer value.
    /// </summary>
    public string Exe { get; set; } = "SkyFireArena.exe";
    public DateTimeOffset BuiltUtc { get; set; }
    public ArchiveInfo Zip { get; set; } = new();
    public List<ManifestFile> Files { get; set; } = [];
    public long InstalledSize { get; set; }
}

/// <summary>
/// manifest-launcher.json - the launcher manifest: its version and the launcher exe.
/// </summary>
public sealed class LauncherManifest
{
    public const int CurrentSchema = 1;
    public int Schema { get; set; } = CurrentSchema;
    public string Version { get; set; } = "";
    /// <summary>
    /// Exe is never null after construction, so a manifest without an exe section still yields an
    /// empty path and size zero, which the self-update rejects.
    /// </summary>
    public ArchiveInfo Exe { get; set; } = new();
}
