using System.Text.Json;

namespace OBSALIX.Launcher.Services;

/// <summary>What the launcher remembers between runs. One small JSON file.</summary>
public sealed class LauncherSettings
{
    /// <summary>Where the game lives. Empty = the default.</summary>
    public string? InstallRoot { get; set; }

    /// <summary>The UI language picked in the footer. Empty = not chosen yet.</summary>
    public string? Language { get; set; }
}

/// <summary>
/// Where things live.
///
/// The game is large and gets updated, so a blank PC defaults to its own folder in
/// <c>%LocalAppData%</c> - never the Desktop. A player can still point it somewhere else.
/// </summary>
public static class LauncherPaths
{
    private static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// The brand's folder under %LocalAppData% - the default game folder.
    /// Internal: nothing outside the launcher should reach for the folder structure.
    /// </summary>
    internal static string BrandRoot => Path.Combine(LocalAppData, DistProfile.BrandFolder);

    /// <summary>
    /// Settings always live under the brand folder, even when the game is installed somewhere else,
    /// so the chosen install root survives a moved game folder.
    /// </summary>
    public static string SettingsFile => Path.Combine(BrandRoot, "launcher-settings.json");

    /// <summary>The launcher's own binaries - what self-update swaps. Not the build.</summary>
    public static string LauncherDir => Path.Combine(BrandRoot, "launcher");

    /// <summary>Where a self-update is staged before the swap - never under the build.</summary>
    public static string LauncherStagingDir => Path.Combine(LauncherDir, "staging");

    /// <summary>The default install folder: the brand's folder.</summary>
    public static string DefaultInstallRoot => BrandRoot;

    /// <summary>The game build lives in <c>game\</c> under the install root.</summary>
    public static string GameDir(string root) => Path.Combine(root, "game");

    /// <summary>The installed state lives next to the game, not in AppData - so that moving
    /// or deleting the folder is visible.</summary>
    public static string StateFile(string root) => Path.Combine(root, "state.json");

    public static string DownloadDir => Path.Combine(BrandRoot, "download");
    public static string LogFile => Path.Combine(BrandRoot, "launcher.log");

    // ---- settings ----------------------------------------------------------------

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
            {
                // The same shared options apply here: property names match in any case, and a file
                // missing a key leaves that property null.
                var loaded = JsonSerializer.Deserialize<LauncherSettings>(
                    File.ReadAllText(SettingsFile), ManifestJson.Options);
                // A JSON "null" literal deserializes to null and falls through to default
                // settings.
                if (loaded is not null) return loaded;
            }
        }
        catch (Exception ex) { LauncherLog.Warn("could not read settings: " + ex.Message); }

        // A missing, unreadable or corrupt file all give empty settings, so every value falls back
        // to its default.
        return new LauncherSettings();
    }

    public static string LoadInstallRoot()
    {
        var saved = Load().InstallRoot;
        // A saved value that is blank or only whitespace counts as unset. It is not treated as a
        // path.
        return !string.IsNullOrWhiteSpace(saved) ? saved : DefaultInstallRoot;
    }

    public static void SaveInstallRoot(string root) => Save(s => s.InstallRoot = root);

    public static void SaveLanguage(string language) => Save(s => s.Language = language);

    /// <summary>
    /// Read-modify-write. Load THEN mutate, so saving the language cannot wipe out the
    /// install folder a player carefully chose.
    /// </summary>
    private static void Save(Action<LauncherSettings> mutate)
    {
        try
        {
            // If the existing file is corrupt, Load returns defaults, so this save writes fresh
            // settings and drops the unreadable ones.
            var settings = Load();
            mutate(settings);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            // A failed write is only logged, so a caller cannot tell that the setting was not
            // kept.
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings, ManifestJson.Options));
        }
        catch (Exception ex) { LauncherLog.Warn("could not save settings: " + ex.Message); }
    }
}
