using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using OBSALIX.Launcher.Services;

namespace OBSALIX.Launcher.Views;

/// <summary>
/// The launcher's regular screen: where the player stands, one main action for it, and the
/// tools around it (verify, folder, language, community). The status is kept as text makers
/// rather than text, so a language change redraws the screen as it stands without a new check.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The community invite behind btn.discord.</summary>
    private const string DiscordInvite = "https://discord.gg/skyfirearena";

    /// <summary>How many problems a failed verification names before "and N more".</summary>
    private const int ShownProblems = 3;

    private readonly GameInstaller _installer;

    /// <summary>Cancelled when the window closes, so nothing runs on for a window that is gone.</summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>True while an operation runs; the buttons that would start another are disabled.</summary>
    private bool _busy;

    /// <summary>
    /// Progress posts asynchronously and can arrive after the next status is drawn; it is
    /// shown only while set, so the final text stays.
    /// </summary>
    private bool _reporting;

    private Func<string> _title = () => "";
    private Func<string> _detail = () => "";
    private string? _buttonKey;
    private Func<CancellationToken, Task>? _action;

    /// <summary>The channel's build from the last check: what a repair downloads again.</summary>
    private BuildManifest? _build;

    /// <summary>The installed build; null when none.</summary>
    private BuildManifest? _state;

    public MainWindow()
    {
        InitializeComponent();
        _installer = new GameInstaller(LauncherPaths.LoadInstallRoot());
        Title = DistProfile.DisplayName;
        BrandText.Text = DistProfile.DisplayName;

        LanguageBox.ItemsSource = Strings.Locales.Select(l => Strings.LocaleLabels[l]).ToList();
        LanguageBox.SelectedIndex = Array.IndexOf(Strings.Locales, Strings.Current);
        // Subscribed after the first selection, so opening the window saves no language.
        LanguageBox.SelectionChanged += OnLanguageChanged;

        Opened += async (_, _) => await Operate(CheckAsync);
        Closed += (_, _) => _closing.Cancel();
        Redraw();
    }

    // ---- Screen ----

    private static Func<string> Text(string key, params object[] args) => () => Strings.T(key, args);

    /// <summary>Puts a status on screen: its title, detail and the main button with its action.</summary>
    private void Show(Func<string> title, Func<string> detail, string? buttonKey = null,
        Func<CancellationToken, Task>? action = null)
    {
        _reporting = false;
        ProgressBarCtl.IsVisible = false;
        (_title, _detail, _buttonKey, _action) = (title, detail, buttonKey, action);
        Redraw();
    }

    /// <summary>Draws every text on screen in the current language.</summary>
    private void Redraw()
    {
        StatusText.Text = _title();
        DetailText.Text = _detail();
        MainButton.Content = _buttonKey is null ? null : Strings.T(_buttonKey);
        MainButton.IsVisible = _buttonKey is not null;
        VerifyButton.Content = Strings.T("btn.verify");
        VerifyButton.IsVisible = _state is not null && _build is not null;
        FolderButton.Content = Strings.T("btn.folder");
        DiscordButton.Content = Strings.T("btn.discord");
        LanguageLabel.Text = Strings.T("lang.label");
        FootText.Text = Strings.T("foot", GameInstaller.LauncherVersion, _state?.Version ?? "—", DistProfile.Name);
    }

    /// <summary>Feeds the title, detail and progress bar until the next status is shown.</summary>
    private IProgress<InstallProgress> Progress()
    {
        _reporting = true;
        ProgressBarCtl.Value = 0;
        ProgressBarCtl.IsVisible = true;
        return new Progress<InstallProgress>(p =>
        {
            if (!_reporting) return;
            StatusText.Text = p.Status;
            DetailText.Text = p.Detail;
            ProgressBarCtl.Value = double.IsFinite(p.Fraction) ? Math.Clamp(p.Fraction, 0, 1) : 0;
        });
    }

    // ---- Operations ----

    /// <summary>Runs one operation at a time; closing the window cancels it.</summary>
    private async Task Operate(Func<CancellationToken, Task> operation)
    {
        if (_busy) return;
        _busy = true;
        MainButton.IsEnabled = VerifyButton.IsEnabled = FolderButton.IsEnabled = false;
        try
        {
            await operation(_closing.Token);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        finally
        {
            _busy = false;
            MainButton.IsEnabled = VerifyButton.IsEnabled = FolderButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// One step of an operation. A failure is logged and shown under the title that names what
    /// failed, with Retry, which checks again; false then ends the operation.
    /// </summary>
    private async Task<bool> Attempt(string errorKey, Func<Task> step)
    {
        try
        {
            await step();
            return true;
        }
        catch (Exception ex) when (!_closing.IsCancellationRequested)
        {
            LauncherLog.Error(errorKey, ex);
            // An InstallException speaks for itself; anything else points at the log.
            Show(Text(errorKey),
                () => ex is InstallException ? ex.Message : Strings.T("err.installDetails", ex.Message),
                "btn.retry", CheckAsync);
            return false;
        }
    }

    /// <summary>Reads the channel and shows where the player stands.</summary>
    private Task CheckAsync(CancellationToken ct) => Attempt("err.checkVersion", async () =>
    {
        _build = null;
        _state = _installer.ReadState();
        Show(Text("status.checking"), () => "");
        var channel = await _installer.FetchChannelAsync(ct);

        if (_installer.IsLauncherMismatched(channel))
        {
            string version = channel.Launcher;
            // A swap to this version already happened and did not take: another would loop.
            if (LauncherUpdater.SwapLooped(version))
                Show(Text("status.launcherMismatch"), Text("err.launcherUpdate"), "btn.retry", CheckAsync);
            else
                Show(Text("status.launcherMismatch"), Text("detail.launcherMismatch", version),
                    "btn.fixLauncher", t => FixLauncherAsync(version, t));
            return;
        }
        LauncherUpdater.ClearSwapMarker();

        var build = await _installer.FetchBuildAsync(channel.Client, ct);
        _build = build;
        long have = GameInstaller.DownloadedBytes(build);
        string size = GameInstaller.Human(build.Zip.Size);
        Func<CancellationToken, Task> install = t => InstallAsync(build, t);

        if (_installer.IsInstalled(channel))
        {
            var state = _state!;
            Show(Text("status.ready"), Text("detail.installed", state.Version), "btn.play", _ => PlayAsync(state));
        }
        else if (have == build.Zip.Size)
            Show(Text("status.downloaded"), Text("detail.downloaded", GameInstaller.Human(build.InstalledSize)),
                "btn.install", install);
        else if (have > 0 && have < build.Zip.Size)
            Show(Text("status.downloadPaused"), Text("detail.downloadPaused", GameInstaller.Human(have), size),
                "btn.resume", install);
        else if (_state is not null && _state.Version != build.Version)
            Show(Text("status.updateAvailable", build.Version), Text("detail.updateAvailable", size),
                "btn.download", install);
        else
            Show(Text("status.notInstalled"), Text("detail.notInstalled", size, GameInstaller.Human(build.InstalledSize)),
                "btn.install", install);
    });

    /// <summary>Install, update, resume and repair alike: download, install, check again.</summary>
    private async Task InstallAsync(BuildManifest build, CancellationToken ct)
    {
        Show(Text("status.preparing"), () => "");
        var progress = Progress();
        if (await Attempt("err.download", () => _installer.DownloadAsync(build, progress, ct))
            && await Attempt("err.install", () => _installer.InstallAsync(build, progress, ct)))
            await CheckAsync(ct);
    }

    private Task PlayAsync(BuildManifest state) => Attempt("err.launch", () =>
    {
        _installer.LaunchGame(state);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Checks the installed files. A damaged install turns the main button into a download of
    /// the channel's build; a sound one keeps the action it had.
    /// </summary>
    private Task VerifyAsync(CancellationToken ct) => Attempt("err.verify", async () =>
    {
        var (state, build, buttonKey, action) = (_state!, _build!, _buttonKey, _action);
        Show(Text("status.verifying"), () => "", buttonKey, action);
        var problems = await _installer.VerifyAsync(state, Progress(), ct);
        if (problems.Count == 0)
        {
            Show(Text("status.filesOk"), Text("detail.filesOk", state.Files.Count, state.Version), buttonKey, action);
            return;
        }
        Show(Text("status.corrupt", problems.Count),
            () => Strings.T("detail.corrupt", string.Join(", ", problems.Take(ShownProblems)),
                problems.Count > ShownProblems ? Strings.T("detail.corruptMore", problems.Count - ShownProblems) : "",
                Strings.T("btn.download")),
            "btn.download", t => InstallAsync(build, t));
    });

    /// <summary>
    /// Moves the install to <paramref name="folder"/>. Program Files would need administrator
    /// rights for every update, and a folder that takes no file takes no game.
    /// </summary>
    internal async Task ChangeFolderAsync(string folder, CancellationToken ct)
    {
        bool changed = await Attempt("err.folder", () =>
        {
            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string programFiles = Environment.GetFolderPath(special);
                if (programFiles.Length > 0 && full.StartsWith(
                        programFiles.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InstallException("err.folderProgramFiles");
            }
            try
            {
                using (new FileStream(Path.Combine(full, Path.GetRandomFileName()), FileMode.CreateNew,
                           FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw InstallException.Wrap(ex, "err.folderNotWritable");
            }
            _installer.ChangeInstallRoot(Path.GetFullPath(folder));
            return Task.CompletedTask;
        });
        if (changed)
            await CheckAsync(ct);
    }

    private async Task FixLauncherAsync(string version, CancellationToken ct)
    {
        Show(Text("status.launcherUpdating"), () => "");
        var progress = Progress();
        bool started = false;
        // The new launcher has started and takes over: this one leaves.
        if (await Attempt("err.download", async () =>
                started = await LauncherUpdater.TryUpdateAsync(_installer, version, progress, ct)) && started)
            Close();
    }

    // ---- Events ----

    private async void OnMainClick(object? sender, RoutedEventArgs e)
    {
        if (_action is { } action)
            await Operate(action);
    }

    private async void OnVerifyClick(object? sender, RoutedEventArgs e) => await Operate(VerifyAsync);

    private async void OnFolderClick(object? sender, RoutedEventArgs e) => await Operate(async ct =>
    {
        IReadOnlyList<IStorageFolder> picked = [];
        if (!await Attempt("err.folder", async () => picked = await StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = Strings.T("picker.title") })))
            return;
        // Cancelling the picker changes nothing.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } folder)
            await ChangeFolderAsync(folder, ct);
    });

    private void OnLanguageChanged(object? sender, SelectionChangedEventArgs e)
    {
        int i = LanguageBox.SelectedIndex;
        if (i < 0 || Strings.Locales[i] == Strings.Current) return;
        Strings.Current = Strings.Locales[i];
        LauncherPaths.SaveLanguage(Strings.Current);
        Redraw();
    }

    private async void OnDiscordClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (!await Launcher.LaunchUriAsync(new Uri(DiscordInvite)))
                LauncherLog.Warn("the browser did not open the community invite");
        }
        catch (Exception ex)
        {
            LauncherLog.Warn("could not open the community invite: " + ex.Message);
        }
    }
}
