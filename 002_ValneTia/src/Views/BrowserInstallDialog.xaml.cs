using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ValneTia.Services;

namespace ValneTia.Views;

public partial class BrowserInstallDialog : Window
{
    private readonly BrowserInstaller _installer;
    private readonly BrowserInstallDialogMode _mode;
    private readonly RemoteRelease? _release;
    private CancellationTokenSource? _cts;
    private bool _running;

    /// <summary>
    /// Dialog-internal flag: when true, Window.Loaded auto-fires
    /// <see cref="Primary_Click"/> so a freshly-opened server-pushed
    /// install dialog actually starts the install instead of waiting
    /// for the user to click the button.
    /// </summary>
    internal bool _autoStart;

    /// <summary>
    /// Entry point for server-pushed install / update / repair dialogs.
    /// Marshals the modal onto the WPF dispatcher before constructing
    /// or showing it, and sets <see cref="_autoStart"/> = true so the
    /// Loaded handler kicks off the install immediately.
    /// </summary>
    public static void ShowServerPushed(BrowserInstaller installer,
                                        BrowserInstallDialogMode mode,
                                        RemoteRelease? release)
    {
        // Server pushes may arrive off the UI thread; with no Application the call does nothing
        // and no dialog shows.
        Application.Current?.Dispatcher.BeginInvoke((Action)(() =>
        {
            try
            {
                var dlg = new BrowserInstallDialog(installer, mode, release)
                {
                    _autoStart = true,
                    // Always on top of every other window, so the dialog
                    // can't end up hidden behind the main window.
                    Topmost = true
                };
                var owner = Application.Current?.MainWindow;
                // An owner is set only if it has loaded; a main window that isn't loaded yet would
                // make ShowDialog throw.
                if (owner is { IsLoaded: true }) dlg.Owner = owner;
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, since nothing would observe them
                // inside the dispatched delegate.
                Services.LogService.Warn($"[browser-install-dialog] " +
                    $"ShowServerPushed failed: {ex.Message}");
            }
        }));
    }

    public BrowserInstallDialog(BrowserInstaller installer,
                                BrowserInstallDialogMode mode,
                                RemoteRelease? release)
    {
        _installer = installer;
        _mode = mode;
        _release = release;
        InitializeComponent();
        ApplyMode();

        // Auto-fire Primary_Click once the modal is fully laid out.
        Loaded += (_, _) =>
        {
            // The _running check keeps Loaded from starting a second run if one is already under
            // way.
            if (_autoStart && !_running) Primary_Click(this, new RoutedEventArgs());
        };
    }

    private void ApplyMode()
    {
        switch (_mode)
        {
            case BrowserInstallDialogMode.Install:
                HeaderText.Text = "Install ValneTia Browser";
                // Bytes divided by 1048576 gives whole MiB, rounded down: 225443840 bytes shows
                // 215. With no release the fixed text "215" is used.
                BodyText.Text = "This will download a " +
                    (_release is { } r
                        ? (r.Bytes / 1048576).ToString()
                        : "215") +
                    " MB package and extract it to %LOCALAPPDATA%\\ValneTia\\Browser. About 600 MB on disk after install.";
                PrimaryButton.Content = "Install";
                break;
            case BrowserInstallDialogMode.Update:
                HeaderText.Text = "Update ValneTia Browser";
                BodyText.Text = "Replaces the installed binaries with the latest dev-channel build. Profile data in %LOCALAPPDATA%\\ValneTia\\Profiles\\ is preserved.";
                PrimaryButton.Content = "Update";
                break;
            case BrowserInstallDialogMode.Repair:
                HeaderText.Text = "Repair ValneTia Browser";
                BodyText.Text = "Re-extracts the latest dev-channel build over the existing install and rotates the manager bearer token. Profile data is preserved.";
                PrimaryButton.Content = "Repair";
                break;
        }
        if (_release is not null)
            VersionText.Text = $"v{_release.Version}";
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Drag handle for the chromeless window.
        if (e.ChangedButton == MouseButton.Left)
        {
            try { DragMove(); } catch { /* modal may already be closing */ }
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Cancel_Click(this, new RoutedEventArgs()); e.Handled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            // While running, Cancel only signals the token; the window stays open until the
            // installer returns.
            try { _cts?.Cancel(); } catch { /* shutting down */ }
            return;
        }
        Close();
    }

    /// <summary>
    /// async void is required for an event handler; every exception is caught below so none escapes
    /// to the dispatcher.
    /// </summary>
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        // Guards against reentry from the button, Escape or the Loaded auto-start.
        if (_running) return;
        _running = true;
        EnterWorkingState();

        _cts = new CancellationTokenSource();
        // Progress<T> created on the UI thread posts callbacks back to it, so controls can be
        // touched here.
        var progress = new Progress<InstallProgress>(p =>
        {
            StageText.Text = p.Stage;
            DetailText.Text = p.Detail ?? "";
            // Percent is a 0–1 fraction scaled to the 0–100 bar; 0.42 becomes 42, and out-of-range
            // values are clamped.
            ProgressBar.Value = Math.Clamp(p.Percent * 100, 0, 100);
            if (string.Equals(p.Stage, "Error", StringComparison.OrdinalIgnoreCase))
                ShowError(p.Detail ?? "Install failed");
        });

        bool ok = false;
        try
        {
            // An unknown mode yields false and leaves the dialog in its retry state.
            ok = _mode switch
            {
                BrowserInstallDialogMode.Install => await _installer.InstallAsync(progress, _cts.Token),
                BrowserInstallDialogMode.Update => await _installer.UpdateAsync(progress, _cts.Token),
                BrowserInstallDialogMode.Repair => await _installer.RepairAsync(progress, _cts.Token),
                _ => false
            };
        }
        catch (OperationCanceledException)
        {
            ShowError("Cancelled.");
        }
        catch (Exception ex)
        {
            Services.LogService.Error("Browser install threw", ex);
            ShowError(ex.Message);
        }

        // Cleared before the delay below, so Cancel during the 1.5 s "Done" pause closes the
        // window directly.
        _running = false;
        if (ok)
        {
            StageText.Text = "Done";
            DetailText.Text = _release is { } rr ? $"v{rr.Version} installed." : "";
            ProgressBar.Value = 100;
            // Holds the "Done" state briefly so it can be seen before the window closes.
            await Task.Delay(1500);
            // Cancel or Escape may have closed the window during the pause; a closed window
            // takes no DialogResult.
            if (!IsVisible) return;
            // Setting DialogResult on a window shown with ShowDialog also ends the modal loop.
            DialogResult = true;
            Close();
        }
        else
        {
            // Keep dialog open so user can read the error.
            PrimaryButton.Content = (_mode == BrowserInstallDialogMode.Install ? "Retry" : "Retry");
            // With _running false, this button now closes the dialog instead of cancelling.
            CancelButton.Content = "Close";
        }
    }

    private void EnterWorkingState()
    {
        BodyBox.Visibility = Visibility.Collapsed;
        ProgressSection.Visibility = Visibility.Visible;
        ErrorBanner.Visibility = Visibility.Collapsed;
        PrimaryButton.IsEnabled = false;
        CancelButton.Content = "Cancel";
    }

    private void ShowError(string message)
    {
        ErrorBanner.Visibility = Visibility.Visible;
        ErrorText.Text = message;
        PrimaryButton.IsEnabled = true;
    }
}
