using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using OBSALIX.Launcher.Services;
using OBSALIX.Launcher.Views;

namespace OBSALIX.Launcher;

/// <summary>
/// Application root for the launcher; the main window is picked once at startup from
/// StartInUninstallMode.
/// </summary>
public class App : Application
{
    /// <summary>When set, App hosts UninstallWindow as the main window instead of the
    /// regular launcher.</summary>
    public static bool StartInUninstallMode { get; set; }
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window; any other lifetime starts with
        // none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Set before either window is built, so both speak the player's choice, else the
            // system's language.
            string? saved = LauncherPaths.Load().Language;
            Strings.Current = !string.IsNullOrWhiteSpace(saved) ? saved : Strings.DetectSystemLocale();

            // The flag must be set before startup, since it is read only here and changing it
            // later has no effect.
            desktop.MainWindow = StartInUninstallMode
                ? new UninstallWindow()
                : new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
