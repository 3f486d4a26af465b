using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using OBSALIX.Launcher;
using OBSALIX.Launcher.Services;

[assembly: AvaloniaTestApplication(typeof(OBSALIX.Launcher.Tests.TestApp))]
// One process-wide profile, channel and distribution source: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBSALIX.Launcher.Tests;

public static class TestApp
{
    /// <summary>The test channel is the one that reads DALVENEX_DIST_URL; set before anything reads it.</summary>
    [ModuleInitializer]
    internal static void UseTestChannel() => Environment.SetEnvironmentVariable(DistProfile.EnvVar, DistProfile.Test);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// A temporary profile (LocalApplicationData on Linux is $XDG_DATA_HOME) and the stand-in
/// distribution server over a bucket laid out from small game folders.
/// </summary>
public abstract class LauncherTest : IDisposable
{
    protected readonly string Temp = Directory.CreateTempSubdirectory("gallatec-").FullName;
    private Microsoft.AspNetCore.Builder.WebApplication? _server;

    protected LauncherTest()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Temp, "profile")).FullName);
        Strings.Current = Strings.Fallback;
    }

    protected string BucketDir => Path.Combine(Temp, "bucket");

    /// <summary>A game folder: the exe writes its launcher token into token.txt.</summary>
    protected string GameFolder(string version)
    {
        string dir = Directory.CreateDirectory(Path.Combine(Temp, "game-" + version, "data")).Parent!.FullName;
        File.WriteAllText(Path.Combine(dir, "SkyFireArena"), "#!/bin/sh\nprintf %s \"$DALVENEX_LAUNCHER_TOKEN\" > token.txt\n");
        File.WriteAllText(Path.Combine(dir, "data", "arena.dat"), "arena " + version + new string('x', 200_000));
        return dir;
    }

    protected void Lay(string client, string? launcher = null) =>
        DistServer.Bucket.Lay(BucketDir, client, GameFolder(client), "SkyFireArena",
            launcher, launcher == null ? null : GameFolder("launcher") + "/SkyFireArena");

    /// <summary>Lays out <paramref name="client"/> and serves it; DALVENEX_DIST_URL points at <paramref name="path"/> on it.</summary>
    protected async Task Serve(string client = "1.0.0", string? launcher = null, string path = "")
    {
        _server = DistServer.Program.Build(["--urls", "http://127.0.0.1:0", "--root", BucketDir,
            "--client", client, "--game", GameFolder(client), "--Logging:LogLevel:Default", "Warning"]);
        if (launcher != null) Lay(client, launcher);
        await _server.StartAsync();
        Environment.SetEnvironmentVariable(GameInstaller.DistUrlVar, _server.Urls.First() + path);
    }

    /// <summary>Installs <paramref name="version"/> the way the main window does.</summary>
    protected static async Task<GameInstaller> Install(string version)
    {
        var installer = new GameInstaller(LauncherPaths.LoadInstallRoot());
        var build = await installer.FetchBuildAsync(version, default);
        var progress = new Progress<InstallProgress>();
        await installer.DownloadAsync(build, progress, default);
        await installer.InstallAsync(build, progress, default);
        return installer;
    }

    protected static async Task Until(Func<bool> done)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !done(); await Task.Delay(20))
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
    }

    public void Dispose()
    {
        LauncherLog.Detach();
        // Off the UI thread: the server's stop must not wait for a dispatcher this call blocks.
        if (_server != null) Task.Run(() => _server.StopAsync()).Wait();
        Directory.Delete(Temp, true);
        GC.SuppressFinalize(this);
    }
}
