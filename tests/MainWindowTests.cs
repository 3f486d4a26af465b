/*
 * Drives the real MainWindow headlessly through whole user flows: first install, resuming a
 * half-written package, a channel update, verify and repair, play, a folder change, a language
 * switch, a launcher mismatch and a failing server. Each test prepares files and the server, opens
 * a window and clicks buttons by raising their Click events. It then waits with Shows until the
 * status text matches and the folder button is enabled again. Expected texts are built with
 * Strings.T from the same keys, so the assertions hold in whichever language is active.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using OBSALIX.Launcher.Services;
using OBSALIX.Launcher.Views;

namespace OBSALIX.Launcher.Tests;

/// <summary>The main window, through App, against the stand-in distribution server.</summary>
public class MainWindowTests : LauncherTest
{
    /// <summary>
    /// Showing the window starts its first check, so tests wait for the result with Shows instead
    /// of asserting right away.
    /// </summary>
    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Raises the routed Click event directly instead of simulating pointer input. Any async work
    /// the handler starts keeps running, so callers follow up with Shows.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Waits until the status is shown and no operation runs any more.</summary>
    private static Task Shows(MainWindow w, string key, params object[] args) =>
        Until(() => w.StatusText.Text == Strings.T(key, args) && w.FolderButton.IsEnabled);

    [AvaloniaFact]
    public async Task Fresh_check_offers_install_and_one_click_ends_ready_with_the_game_in_place()
    {
        await Serve();
        var w = Open();
        await Shows(w, "status.notInstalled");
        Assert.Equal(Strings.T("btn.install"), w.MainButton.Content);
        // Before an install, the second footer value is a dash. After the install below, it
        // becomes the installed version 1.0.0.
        Assert.Equal(Strings.T("foot", "1.6.0", "—", "test"), w.FootText.Text);

        Click(w.MainButton);
        await Shows(w, "status.ready");
        // A new GameInstaller on the saved install root reads what the window installed. This
        // checks the files and the recorded state from outside the UI.
        var installer = new GameInstaller(LauncherPaths.LoadInstallRoot());
        Assert.True(File.Exists(Path.Combine(installer.GameDir, "data", "arena.dat")));
        Assert.Equal("1.0.0", installer.ReadState()!.Version);
        Assert.Equal(Strings.T("foot", "1.6.0", "1.0.0", "test"), w.FootText.Text);
    }

    [AvaloniaFact]
    public async Task An_interrupted_download_offers_resume_and_completes_by_range()
    {
        await Serve();
        LauncherLog.Init();
        // Fetches the 1.0.0 build description to learn where the package lies in the bucket and
        // where its local download path is.
        var build = await new GameInstaller(LauncherPaths.LoadInstallRoot()).FetchBuildAsync("1.0.0", default);
        byte[] package = File.ReadAllBytes(Path.Combine(BucketDir, build.Zip.Path));
        Directory.CreateDirectory(GameInstaller.DownloadDir);
        // Writing only the first half, e.g. 500 of 1000 bytes, leaves a partial package that the
        // window must detect at start and continue from byte 500.
        File.WriteAllBytes(GameInstaller.PackagePath(build), package[..(package.Length / 2)]);

        var w = Open();
        await Shows(w, "status.downloadPaused");
        Assert.Equal(Strings.T("btn.resume"), w.MainButton.Content);
        Click(w.MainButton);
        await Shows(w, "status.ready");
        // The log line shows that the download resumed by range rather than starting fresh. It
        // relies on the LauncherLog.Init call above.
        Assert.Contains("resuming download at", File.ReadAllText(LauncherPaths.LogFile));
    }

    [AvaloniaFact]
    public async Task A_newer_channel_build_offers_the_update_and_installs_it()
    {
        await Serve();
        await Install("1.0.0");
        Lay("1.1.0");
        var w = Open();
        // With 1.0.0 installed and 1.1.0 laid out, the check reports 1.1.0 and offers a download
        // instead of play.
        await Shows(w, "status.updateAvailable", "1.1.0");
        Assert.Equal(Strings.T("btn.download"), w.MainButton.Content);
        Click(w.MainButton);
        await Shows(w, "status.ready");
        Assert.Equal("1.1.0", new GameInstaller(LauncherPaths.LoadInstallRoot()).ReadState()!.Version);
    }

    [AvaloniaFact]
    public async Task Verify_reports_a_damaged_file_and_the_repair_restores_it()
    {
        await Serve();
        var installer = await Install("1.0.0");
        // The new content has a different size, so verify reports a size problem for this one
        // file.
        File.WriteAllText(Path.Combine(installer.GameDir, "data", "arena.dat"), "damaged");
        var w = Open();
        await Shows(w, "status.ready");

        Click(w.VerifyButton);
        await Shows(w, "status.corrupt", 1);
        // Only the start of the detail text is fixed here: the size problem for data/arena.dat,
        // with the path written using forward slashes.
        Assert.StartsWith(Strings.T("prob.size", "data/arena.dat"), w.DetailText.Text);
        Assert.Equal(Strings.T("btn.download"), w.MainButton.Content);
        Click(w.MainButton);
        await Shows(w, "status.ready");

        // A second verify after the repair must find no problem and turn the main button back to
        // play.
        Click(w.VerifyButton);
        await Shows(w, "status.filesOk");
        Assert.Equal(Strings.T("btn.play"), w.MainButton.Content);
    }

    [AvaloniaFact]
    public async Task Play_starts_the_game_with_a_fresh_token_and_a_failed_start_shows_the_error()
    {
        await Serve();
        var installer = await Install("1.0.0");
        var w = Open();
        await Shows(w, "status.ready");
        // Extraction sets no run bit here, so the first start fails.
        Click(w.MainButton);
        await Shows(w, "err.launch");
        Assert.Equal(Strings.T("btn.retry"), w.MainButton.Content);

        // 0b111_101_101 is rwxr-xr-x, which gives the game binary its run bit so that the retry
        // and the next start can succeed.
        File.SetUnixFileMode(Path.Combine(installer.GameDir, "SkyFireArena"), (UnixFileMode)0b111_101_101);
        Click(w.MainButton);
        await Shows(w, "status.ready");
        Click(w.MainButton);
        string token = Path.Combine(installer.GameDir, "token.txt");
        // Play is checked through its side effect: the wait ends once token.txt in the game folder
        // holds 32 characters.
        await Until(() => File.Exists(token) && File.ReadAllText(token).Length == 32);
    }

    [AvaloniaFact]
    public async Task Change_folder_refuses_one_that_takes_no_file_and_remembers_the_new_one()
    {
        await Serve();
        var w = Open();
        await Shows(w, "status.notInstalled");
        // A path that does not exist cannot take a file, so the change is refused and the saved
        // root stays the default, as the asserts below check.
        await w.ChangeFolderAsync(Path.Combine(Temp, "no", "such"), default);
        Assert.Equal(Strings.T("err.folder"), w.StatusText.Text);
        Assert.Equal(Strings.T("err.folderNotWritable"), w.DetailText.Text);
        Assert.Equal(LauncherPaths.DefaultInstallRoot, LauncherPaths.LoadInstallRoot());

        string chosen = Directory.CreateDirectory(Path.Combine(Temp, "Games")).FullName;
        await w.ChangeFolderAsync(chosen, default);
        await Shows(w, "status.notInstalled");
        // The accepted folder is saved, and the install that follows places the game under its
        // game subfolder.
        Assert.Equal(chosen, LauncherPaths.LoadInstallRoot());
        Click(w.MainButton);
        await Shows(w, "status.ready");
        Assert.True(File.Exists(Path.Combine(chosen, "game", "SkyFireArena")));
    }

    [AvaloniaFact]
    public async Task A_language_change_redraws_the_status_and_is_remembered()
    {
        await Serve();
        var w = Open();
        await Shows(w, "status.notInstalled");
        // Setting SelectedIndex switches the language at once, so the asserts follow without
        // waiting.
        w.LanguageBox.SelectedIndex = Array.IndexOf(Strings.Locales, "de");
        Assert.Equal("Installieren", w.MainButton.Content);
        // Strings.T now answers in German, so this checks that the status was redrawn in the new
        // language. The assert below checks that the choice was saved.
        Assert.Equal(Strings.T("status.notInstalled"), w.StatusText.Text);
        Assert.Equal("Sprache", w.LanguageLabel.Text);
        Assert.Equal("de", LauncherPaths.Load().Language);
    }

    [AvaloniaFact]
    public async Task A_channel_naming_another_launcher_shows_the_mismatch_and_the_loop_guard()
    {
        // The channel names launcher 9.9.9, which differs from the running launcher, so the check
        // stops at a mismatch instead of a game status.
        await Serve(launcher: "9.9.9");
        var w = Open();
        await Shows(w, "status.launcherMismatch");
        Assert.Equal(Strings.T("detail.launcherMismatch", "9.9.9"), w.DetailText.Text);
        Assert.Equal(Strings.T("btn.fixLauncher"), w.MainButton.Content);
        // A launcher that is not the installed copy cannot swap itself, and says so.
        Click(w.MainButton);
        await Shows(w, "err.download");
        Assert.Equal(Strings.T("err.launcherUpdate"), w.DetailText.Text);

        // A swap to 9.9.9 minutes ago that did not take: no second one is offered.
        Directory.CreateDirectory(LauncherPaths.LauncherStagingDir);
        // The marker holds the version and a UTC time in round-trip format, joined by a bar. A
        // recent attempt for the same version makes the window refuse another swap and offer
        // retry.
        File.WriteAllText(Path.Combine(LauncherPaths.LauncherStagingDir, "last-swap.txt"), "9.9.9|" + DateTime.UtcNow.ToString("o"));
        Click(w.MainButton);
        await Shows(w, "status.launcherMismatch");
        Assert.Equal(Strings.T("err.launcherUpdate"), w.DetailText.Text);
        Assert.Equal(Strings.T("btn.retry"), w.MainButton.Content);
    }

    [AvaloniaFact]
    public async Task A_server_answering_404_shows_the_check_error_with_retry()
    {
        // Pointing the server at a path with nothing behind it makes the version check get HTTP
        // 404, which is shown in the detail text.
        await Serve(path: "/nothing-here");
        var w = Open();
        await Shows(w, "err.checkVersion");
        Assert.Equal(Strings.T("err.serverStatus", 404), w.DetailText.Text);
        Assert.Equal(Strings.T("btn.retry"), w.MainButton.Content);
    }
}
