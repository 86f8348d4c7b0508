using ValneTia.Views;

namespace ValneTia.Services;

/// <summary>The HKCU Run value ValneTia that starts the program at login (Settings' autostart switch).</summary>
public static class AutoStartManager
{
    /// <summary>Writes the value on the first start; on later starts rewrites it with this exe's path
    /// only while it is there, so autostart turned off in Settings stays off.</summary>
    public static void RegisterAutoStart(bool firstStart)
    {
        try
        {
            if (firstStart || SettingsPopup.IsAutostartEnabled()) SettingsPopup.SetAutostart(true);
        }
        catch (Exception ex)
        {
            LogService.Warn($"[startup] autostart not registered: {ex.Message}");
        }
    }
}
