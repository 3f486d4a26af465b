/*
 * Confirmation dialog that runs the uninstall and then hands off to a relay process for whatever
 * this running launcher cannot remove itself. Confirm disables both buttons and runs
 * Uninstall.RunAsync with a progress sink that updates the title and bar while busy. On success
 * the window either closes at once or lists the leftovers and turns Cancel into Close. Failures
 * re-enable the buttons so the user can retry. Completed tells the caller whether the uninstall
 * work finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using OBSALIX.Launcher.Services;

namespace OBSALIX.Launcher;

public partial class UninstallWindow : Window
{
    private readonly GameInstaller _installer;
    /// <summary>
    /// True while the uninstall runs. It blocks both button handlers and lets progress reports
    /// through.
    /// </summary>
    private bool _busy;

    // The uninstall work is done; closing now goes through FinishAndClose to start the relay.
    private bool _relayPending;

    private string _leftoverText = "";

    public bool Completed { get; private set; }

    public UninstallWindow()
        : this(new GameInstaller(LauncherPaths.LoadInstallRoot()))
    {
    }

    public UninstallWindow(GameInstaller installer)
    {
        InitializeComponent();
        _installer = installer;

        TitleText.Text = Strings.T("uninst.title");
        BodyText.Text = Strings.T("uninst.body", installer.InstallRoot);
        ConfirmButton.Content = Strings.T("btn.uninstall");
        CancelButton.Content = Strings.T("btn.cancel");

        // Focus starts on Cancel, so Enter activates Cancel rather than Uninstall.
        Opened += (_, _) => CancelButton.Focus();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // After a partial uninstall this button is Close, and it must still start the relay.
        if (_relayPending)
        {
            FinishAndClose();
            return;
        }

        Close();
    }

    private async void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        ConfirmButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ProgressBarCtl.IsVisible = true;
        TitleText.Text = Strings.T("status.uninstalling");
        BodyText.Text = "";

        try
        {
            // The uninstall cannot be cancelled from this window.
            List<string> leftovers = await Uninstall.RunAsync(_installer, Progress(), CancellationToken.None);
            Completed = true;
            _relayPending = true;
            _leftoverText = string.Join(", ", leftovers);

            // With no leftovers, start the relay and close straight away.
            if (leftovers.Count == 0)
            {
                FinishAndClose();
                return;
            }

            // Leftovers remain: keep the window and list them; Close then starts the relay.
            _busy = false;
            ProgressBarCtl.IsVisible = false;
            TitleText.Text = Strings.T("uninst.partial");
            BodyText.Text = Strings.T("uninst.leftover", _leftoverText);
            ConfirmButton.IsVisible = false;
            CancelButton.Content = Strings.T("btn.close");
            CancelButton.IsEnabled = true;
        }
        catch (InstallException ex)
        {
            LauncherLog.Error("uninstall failed: " + ex.Key);
            Retryable(ex.Message);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("uninstall failed", ex);
            Retryable(Strings.T("err.installDetails", ex.Message));
        }
    }

    /// <summary>
    /// Shows the error and re-enables Confirm so the uninstall can run again. Completed stays
    /// false.
    /// </summary>
    private void Retryable(string message)
    {
        _busy = false;
        ProgressBarCtl.IsVisible = false;
        TitleText.Text = Strings.T("err.uninstall");
        BodyText.Text = message;
        ConfirmButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
    }

    private void FinishAndClose()
    {
        // Cleared first so that a later close does not try to start a second relay.
        _relayPending = false;

        // When the relay starts, its cleanup takes over. Otherwise the launcher directory is
        // appended to the leftovers, so "a, b" becomes "a, b, " plus LauncherDir.
        if (Uninstall.StartRelay())
        {
            Close();
            return;
        }

        // Cleared so the Close button below works and late progress no longer overwrites the text.
        _busy = false;
        string rest = string.IsNullOrEmpty(_leftoverText)
            ? LauncherPaths.LauncherDir
            : _leftoverText + ", " + LauncherPaths.LauncherDir;
        ProgressBarCtl.IsVisible = false;
        TitleText.Text = Strings.T("uninst.partial");
        BodyText.Text = Strings.T("uninst.leftover", rest);
        ConfirmButton.IsVisible = false;
        CancelButton.Content = Strings.T("btn.close");
        CancelButton.IsEnabled = true;
    }

    private IProgress<InstallProgress> Progress()
        => new Progress<InstallProgress>(p =>
        {
            if (!_busy) return;
            TitleText.Text = p.Status;
            // NaN or infinite fractions show as 0, and other values are clamped, so 1.3 shows a
            // full bar.
            ProgressBarCtl.Value = double.IsFinite(p.Fraction) ? Math.Clamp(p.Fraction, 0, 1) : 0;
        });
}
