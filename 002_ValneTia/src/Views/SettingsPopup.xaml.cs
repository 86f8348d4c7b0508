/*
 * A settings window bound to itself, showing account and model values passed in by the caller. It
 * offers three actions: applying an access key through MainViewModel, toggling per-user autostart
 * via an HKCU Run registry value, and installing or removing the background service by relaunching
 * the app's exe elevated with command-line switches. Service status is fetched through
 * ServiceIpcClient after construction and after each install or uninstall, then applied on the UI
 * thread to pick the status text and which service button shows. _autostartInitialising keeps the
 * checkbox handler quiet while code, not the user, changes the checkbox.
 */
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using ValneTia.Services;
using ValneTia.ViewModels;

namespace ValneTia.Views;

public partial class SettingsPopup : Window
{
    /// <summary>
    /// Entries under HKCU Run start at the user's logon, and the mere presence of the value marks
    /// autostart as enabled.
    /// </summary>
    private const string AutostartRegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AutostartValueName = "ValneTia";

    public string AccountStatus { get; }
    public string ClaudeCodeStatus { get; }
    public List<ModelOption> ModelOptions { get; }
    public string SelectedModel { get; set; }

    private readonly MainViewModel _viewModel;
    private readonly bool _isLoggedIn;

    public SettingsPopup(string accountStatus, string claudeCodeStatus, List<ModelOption> modelOptions, string selectedModel, bool isLoggedIn, MainViewModel viewModel)
    {
        AccountStatus = accountStatus;
        ClaudeCodeStatus = claudeCodeStatus;
        ModelOptions = modelOptions;
        SelectedModel = selectedModel;
        _isLoggedIn = isLoggedIn;
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = this;
        // The access key section is only shown to users who are not logged in.
        if (!_isLoggedIn)
        {
            AccessKeySection.Visibility = Visibility.Visible;
        }
        // A failed registry read is logged and leaves the checkbox at its XAML default.
        try
        {
            AutostartCheckbox.IsChecked = IsAutostartEnabled();
        }
        catch (Exception ex)
        {
            LogService.Warn($"[settings] read autostart failed: {ex.Message}");
        }
        // The flag is cleared only after the initial IsChecked assignment, so that assignment does
        // not call SetAutostart.
        _autostartInitialising = false;
        // Not awaited, so the constructor returns at once and the status text fills in when the
        // IPC call completes.
        _ = RefreshServiceStatusAsync();
    }

    private async Task RefreshServiceStatusAsync()
    {
        var s = await ServiceIpcClient.GetStatusAsync();
        // The await may resume off the UI thread, as it does when called from Task.Run, so control
        // updates go through the Dispatcher.
        await Dispatcher.InvokeAsync(() =>
        {
            string line;
            // Cases are checked in order: not installed, installed but stopped, running with the
            // tunnel up (the tunnel name shows, or "(?)" when it is null), and running without the
            // tunnel. The last case shows "starting" or "waiting for credentials" depending on
            // HasCredentials. Only the first case offers the install button.
            if (!s.ServiceInstalled)
            {
                line = LocalizationService.I["settings.service.status_not_installed"];
                ServiceInstallButton.Visibility = Visibility.Visible;
                ServiceUninstallButton.Visibility = Visibility.Collapsed;
            }
            else if (!s.ServiceRunning)
            {
                line = LocalizationService.I["settings.service.status_stopped"];
                ServiceInstallButton.Visibility = Visibility.Collapsed;
                ServiceUninstallButton.Visibility = Visibility.Visible;
            }
            else if (s.FrpUp)
            {
                line = LocalizationService.I.Tr("settings.service.status_running", ("tunnel", s.TunnelName ?? "(?)"));
                ServiceInstallButton.Visibility = Visibility.Collapsed;
                ServiceUninstallButton.Visibility = Visibility.Visible;
            }
            else
            {
                line = s.HasCredentials
                    ? LocalizationService.I["settings.service.status_tunnel_starting"]
                    : LocalizationService.I["settings.service.status_waiting_creds"];
                ServiceInstallButton.Visibility = Visibility.Collapsed;
                ServiceUninstallButton.Visibility = Visibility.Visible;
            }
            ServiceStatusText.Text = line;
        });
    }

    private void ServiceInstall_Click(object sender, RoutedEventArgs e)
    {
        // User already consented via the settings row — drop any prior decline cache
        ServiceInstallPrompt.ClearDeclinedFlag();
        // The exe is expected next to the app. If it is missing, a message is shown and nothing is
        // launched.
        var exe = Path.Combine(AppContext.BaseDirectory, "ValneTia.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show(this, LocalizationService.I["settings.service.exe_not_found"],
                "ValneTia", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // UseShellExecute with the "runas" verb brings up the elevation prompt. Declining it
            // throws Win32Exception, which is caught so the window simply stays as it was.
            var install = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--install-service --start",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Re-poll status once the elevated subprocess has ended and the credentials are handed over
            _ = Task.Run(async () => { await ServiceInstallPrompt.PushCredentialsAfterInstallAsync(install); await RefreshServiceStatusAsync(); });
        }
        catch (Win32Exception) { }
    }

    private void ServiceUninstall_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation comes first, and cancelling returns before any process is launched. The
        // owner falls back to the main window when GetWindow returns null.
        if (!ConfirmDialog.Ask(Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow,
                LocalizationService.I["settings.service.uninstall_confirm_title"],
                LocalizationService.I["settings.service.uninstall_confirm_body"],
                LocalizationService.I["settings.service.uninstall_confirm_yes"],
                LocalizationService.I["common.cancel"], yesIsDanger: true))
            return;

        var exe = Path.Combine(AppContext.BaseDirectory, "ValneTia.exe");
        if (!File.Exists(exe)) return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--uninstall-service",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // The uninstall process is not awaited. Status is read again after a fixed 2000 ms
            // delay instead of on process exit.
            _ = Task.Run(async () => { await Task.Delay(2000); await RefreshServiceStatusAsync(); });
        }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// Blank input does nothing. The window closes only after ApplyAccessKeyAsync completes.
    /// </summary>
    private async void ApplyKey_Click(object sender, RoutedEventArgs e)
    {
        var key = AccessKeyInput.Text?.Trim();
        if (string.IsNullOrWhiteSpace(key)) return;
        await _viewModel.ApplyAccessKeyAsync(key);
        AccessKeyInput.Text = "";
        Close();
    }

    /// <summary>
    /// Starts true so that checkbox events raised during construction are ignored.
    /// </summary>
    private bool _autostartInitialising = true;

    private void Autostart_Toggled(object sender, RoutedEventArgs e)
    {
        if (_autostartInitialising) return;
        var wantEnabled = AutostartCheckbox.IsChecked == true;
        try
        {
            SetAutostart(wantEnabled);
            LogService.Info($"[settings] autostart {(wantEnabled ? "enabled" : "disabled")}");
        }
        catch (Exception ex)
        {
            LogService.Error($"[settings] autostart toggle failed: {ex.Message}");
            // Revert checkbox to match actual state
            _autostartInitialising = true;
            // The flag is raised around this assignment so the revert does not re-enter the
            // handler and call SetAutostart again.
            AutostartCheckbox.IsChecked = !wantEnabled;
            _autostartInitialising = false;
            MessageBox.Show(LocalizationService.I.Tr(wantEnabled ? "settings.general.autostart_enable_failed" : "settings.general.autostart_disable_failed", ("msg", ex.Message)),
                LocalizationService.I["settings.title"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    internal static bool IsAutostartEnabled()
    {
        // The key is opened read-only, and a missing Run key gives null, which counts as disabled.
        using var key = Registry.CurrentUser.OpenSubKey(AutostartRegPath, writable: false);
        return key?.GetValue(AutostartValueName) is not null;
    }

    internal static void SetAutostart(bool enable)
    {
        // The key is opened writable, or created if it is absent, and a null result from both is
        // turned into an exception.
        using var key = Registry.CurrentUser.OpenSubKey(AutostartRegPath, writable: true)
                      ?? Registry.CurrentUser.CreateSubKey(AutostartRegPath);
        if (key is null)
            throw new InvalidOperationException("HKCU\\...\\Run not writable");

        if (enable)
        {
            // The path is quoted so a path with spaces parses as one command. If MainModule gives
            // no file name, the code falls back to ValneTia.exe in the app directory.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName
                          ?? Path.Combine(AppContext.BaseDirectory, "ValneTia.exe");
            key.SetValue(AutostartValueName, $"\"{exePath}\"");
        }
        else
        {
            // throwOnMissingValue: false makes disabling succeed even when autostart is already
            // off.
            key.DeleteValue(AutostartValueName, throwOnMissingValue: false);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();

    private void Popup_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
            Close();
    }
}
