/*
 * Runs a Figma install or update through FigmaInstaller in a modal WPF window and shows its
 * progress. The constructor fixes the mode and fills the texts. Primary_Click starts the run with
 * a fresh CancellationTokenSource and a Progress reporter. While _running is set, Escape and
 * Cancel signal that token; otherwise they close the window. On success the dialog shows Done,
 * waits 1.5 s, then sets DialogResult to true; on failure it offers Retry.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using ValneTia.Services;

namespace ValneTia.Views;

/// <summary>
/// Modal dialog hosting the FigmaInstaller. Two modes share the chrome:
///   - Install: downloads the package and extracts it to
///     %LOCALAPPDATA%\ValneTiaFigma.
///   - Update: replaces the installed binaries with the latest build.
/// The caller picks the mode at construction time so the dialog stays dumb:
/// it just runs the installer and reports its progress.
/// </summary>
public partial class FigmaInstallDialog : Window
{
    private readonly FigmaInstaller _installer;
    private readonly FigmaInstallDialogMode _mode;
    private readonly FigmaInstaller.RemoteRelease? _release;
    /// <summary>
    /// Replaced on every Primary_Click. Escape and Cancel only use it while _running is true.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True from the primary click until the installer call returns. It blocks a second run and
    /// decides whether Escape and Cancel cancel the run or close the window.
    /// </summary>
    private bool _running;

    public FigmaInstallDialog(FigmaInstaller installer, FigmaInstallDialogMode mode,
        FigmaInstaller.RemoteRelease? release)
    {
        _installer = installer;
        _mode = mode;
        _release = release;
        InitializeComponent();
        // Runs after InitializeComponent because it writes to named XAML controls, and after the
        // fields are set because it reads _mode and _release.
        ApplyMode();
    }

    private void ApplyMode()
    {
        switch (_mode)
        {
            case FigmaInstallDialogMode.Install:
                // The size is floored to whole megabytes: 52,428,800 bytes shows 50, 1.5 MB shows
                // 1, and a null release shows 80.
                HeaderText.Text = "Install ValneTia Figma";
                // Use the release size when available; otherwise fall back
                // to an 80 MB estimate.
                BodyText.Text = $"This will download a ~{(_release?.Bytes ?? 80L * 1024 * 1024) / (1024 * 1024)} MB package and extract it to %LOCALAPPDATA%\\ValneTiaFigma.";
                PrimaryButton.Content = "Install";
                break;
            case FigmaInstallDialogMode.Update:
                HeaderText.Text = "Update ValneTia Figma";
                BodyText.Text = "Replaces the installed binaries with the latest dev-channel build. Per-user settings + history are preserved.";
                PrimaryButton.Content = "Update";
                break;
        }
        // Without a release, VersionText keeps whatever the XAML gave it.
        if (_release is not null) VersionText.Text = "v" + _release.Version;
    }

    // --- Chrome handlers ---

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // DragMove throws when the left button is no longer down, so the exception is swallowed.
        try { DragMove(); } catch { }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (_running)
            {
                // This only signals the token. The run stops when the installer observes it; if
                // the installer then throws OperationCanceledException, "Cancelled." is shown.
                try { _cts?.Cancel(); } catch { }
            }
            else
            {
                Close();
            }
            // Marks the key handled so Escape goes no further.
            e.Handled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            try { _cts?.Cancel(); } catch { }
        }
        else
        {
            Close();
        }
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;
        _running = true;
        EnterWorkingState();
        _cts = new CancellationTokenSource();

        // Created on the UI thread, so Progress posts each report back to it and the controls can
        // be set directly. Pct is a fraction: 0.42 becomes 42, and values outside 0–1 are clamped.
        var progress = new Progress<FigmaInstaller.InstallProgress>(p =>
        {
            StageText.Text = p.Stage;
            DetailText.Text = p.Detail ?? "";
            ProgressBar.Value = Math.Clamp(p.Pct * 100, 0, 100);
            // An Error stage shows the banner at once, but the run still ends through the
            // installer's return value.
            if (string.Equals(p.Stage, "Error", StringComparison.OrdinalIgnoreCase))
            {
                ShowError(p.Detail ?? "Install failed");
            }
        });

        bool ok = false;
        try
        {
            // An unknown mode yields false and so takes the Retry path.
            ok = _mode switch
            {
                FigmaInstallDialogMode.Install => await _installer.InstallAsync(progress, _cts.Token),
                FigmaInstallDialogMode.Update => await _installer.UpdateAsync(progress, _cts.Token),
                _ => false,
            };
        }
        catch (OperationCanceledException)
        {
            ShowError("Cancelled.");
        }
        catch (Exception ex)
        {
            LogService.Error("Figma install threw", ex);
            ShowError(ex.Message);
        }

        // Cleared before the success delay so that Escape or Cancel during it closes the window
        // instead of cancelling.
        _running = false;

        if (ok)
        {
            StageText.Text = "Done";
            DetailText.Text = _release is not null ? "v" + _release.Version + " installed." : "";
            ProgressBar.Value = 100;
            await System.Threading.Tasks.Task.Delay(1500);
            // Escape or Cancel may have closed the window during the delay; a closed window
            // takes no DialogResult.
            if (!IsVisible) return;
            DialogResult = true;
            Close();
        }
        else
        {
            PrimaryButton.Content = "Retry";
            CancelButton.Content = "Close";
        }
    }

    private void EnterWorkingState()
    {
        BodyBox.Visibility = Visibility.Collapsed;
        ProgressSection.Visibility = Visibility.Visible;
        // Hides any banner from an earlier failed attempt so a retry starts clean.
        ErrorBanner.Visibility = Visibility.Collapsed;
        PrimaryButton.IsEnabled = false;
        CancelButton.Content = "Cancel";
    }

    private void ShowError(string message)
    {
        ErrorBanner.Visibility = Visibility.Visible;
        ErrorText.Text = message;
        // Re-enables the primary button so it can act as Retry.
        PrimaryButton.IsEnabled = true;
    }
}
