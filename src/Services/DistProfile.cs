/*
 * Works out once which release channel this launcher copy belongs to. A non-blank environment
 * variable wins, then a marker file beside the running exe, and otherwise live. Every derived name
 * (brand folder, display name, manifest key, mutex, shortcut and uninstall key) switches on that
 * one cached value, so test and live copies stay apart. WriteMarker records the test channel in an
 * exe directory and removes a stale marker for live.
 */
using System;
using System.IO;

namespace OBSALIX.Launcher.Services;

// Release channel (live/test) of this launcher copy, from the environment or a marker file beside the exe.
public static class DistProfile
{
    public const string Live = "live";
    public const string Test = "test";
    public const string EnvVar = "SKYFIRE_CHANNEL";
    public const string MarkerFile = "channel";

    private const string BrandLive = "SkyFire Arena";

    /// <summary>
    /// Computed by the static initializer, so changing the variable or the marker after first use
    /// has no effect.
    /// </summary>
    private static readonly string Resolved = Resolve();

    public static string Name => Resolved;

    public static bool IsTest => Resolved == Test;

    public static string BrandFolder => IsTest ? "SkyFire Arena (test)" : BrandLive;

    public static string DisplayName => IsTest ? "SkyFire Arena (test)" : BrandLive;

    /// <summary>
    /// For example, test gives "test/manifest.json".
    /// </summary>
    public static string ChannelKey => Resolved + "/manifest.json";

    public static string MutexName => IsTest
        ? "Local\\SkyFireArena.Launcher.test"
        : "Local\\SkyFireArena.Launcher";

    public static string ShortcutName => DisplayName + ".lnk";

    public static string UninstallKeyName => IsTest ? "SkyFireArenaTest" : "SkyFireArena";

    public static void WriteMarker(string exeDir)
    {
        string path = Path.Combine(exeDir, MarkerFile);
        try
        {
            // Live is the default when no marker exists, so deleting the file is enough to mean
            // live. Any I/O error is only logged.
            if (IsTest)
                File.WriteAllText(path, Resolved);
            else if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not write the channel marker: " + ex.Message);
        }
    }

    private static string Resolve()
    {
        string? env = Environment.GetEnvironmentVariable(EnvVar);
        // A variable that is set but blank is ignored, and the marker file is checked next.
        if (!string.IsNullOrWhiteSpace(env))
            return Normalize(env, EnvVar);

        // Any failure reading the exe path or the marker falls back to live.
        try
        {
            string? exePath = Environment.ProcessPath;
            string? exeDir = exePath == null ? null : Path.GetDirectoryName(exePath);
            if (exeDir != null)
            {
                string marker = Path.Combine(exeDir, MarkerFile);
                if (File.Exists(marker))
                    return Normalize(File.ReadAllText(marker), marker);
            }
        }
        catch
        {
        }

        return Live;
    }

    private static string Normalize(string raw, string source)
    {
        // For example, " Test\n" becomes "test". Any other value logs a warning and gives live.
        string value = raw.Trim().ToLowerInvariant();
        if (value is Live or Test)
            return value;

        LauncherLog.Warn($"unknown channel '{raw}' in {source} - falling back to {Live}");
        return Live;
    }
}
