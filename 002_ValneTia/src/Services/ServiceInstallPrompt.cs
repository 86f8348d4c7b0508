using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ValneTia.Views;

namespace ValneTia.Services;

/// <summary>
/// The startup offer to install ValneTia.Service (ServiceInstallDialog). A Skip is remembered in
/// HKCU\Software\ValneTia (ServiceInstallDeclined = 1) and the offer is not made again; installing
/// from Settings clears it.
/// </summary>
public static class ServiceInstallPrompt
{
    private const string RegistryKey = @"Software\ValneTia";
    private const string RegistryValue = "ServiceInstallDeclined";

    /// <summary>Shows the dialog unless the service is installed or the offer was declined; on
    /// Install runs an elevated <c>ValneTia.exe --install-service --start</c> and, once it has
    /// succeeded, hands the new service the credentials.</summary>
    public static async Task ShowIfNeededAsync(Window? owner = null)
    {
        if (IsDeclined()) return;
        var status = await ServiceIpcClient.GetStatusAsync();
        if (status.ServiceInstalled) return;

        var dlg = new ServiceInstallDialog();
        if (owner != null) dlg.Owner = owner;
        dlg.ShowDialog();
        if (!dlg.InstallAccepted)
        {
            SetDeclined();
            return;
        }
        try
        {
            _ = PushCredentialsAfterInstallAsync(Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(AppContext.BaseDirectory, "ValneTia.exe"),
                Arguments = "--install-service --start",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }));
        }
        // A declined UAC prompt is not a declined offer: it is made again at the next start.
        catch (Win32Exception) { }
    }

    /// <summary>Once the elevated install has ended with success, a logged-in program hands its
    /// credentials to the new service, as applying a key does. The service may still be starting,
    /// so the hand-over is tried for up to ten seconds.</summary>
    internal static async Task PushCredentialsAfterInstallAsync(Process? install)
    {
        if (install == null) return;
        using (install)
        {
            await install.WaitForExitAsync();
            if (install.ExitCode != 0) return;
        }
        var config = App.Services.GetRequiredService<ConfigService>();
        for (int i = 0; i < 10 && config.IsLoggedIn; i++)
        {
            if (await ServiceIpcClient.PushCredentialsAsync(config.DeviceId, config.AccessKey, config.ServerUrl, config.Model)) return;
            await Task.Delay(1000);
        }
    }

    public static void ClearDeclinedFlag()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey, writable: true);
            key?.DeleteValue(RegistryValue, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            LogService.Warn($"[service] clear declined flag: {ex.Message}");
        }
    }

    private static bool IsDeclined()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            return key?.GetValue(RegistryValue) is int v && v == 1;
        }
        catch
        {
            return false;
        }
    }

    private static void SetDeclined()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key.SetValue(RegistryValue, 1, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            LogService.Warn($"[service] remember declined install: {ex.Message}");
        }
    }
}
