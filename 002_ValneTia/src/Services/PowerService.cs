using System.Windows.Forms;

namespace ValneTia.Services;

/// <summary>Power source and battery.</summary>
public class PowerService
{
    /// <summary>"Power: AC Online, Battery: 85% (Charging), remaining 2:10" (no battery: "Battery: none").</summary>
    public Task<string> GetPowerStatusAsync()
    {
        var s = SystemInformation.PowerStatus;
        var battery = s.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery)
            ? "none"
            : $"{s.BatteryLifePercent * 100:F0}% ({s.BatteryChargeStatus})"
              + (s.BatteryLifeRemaining > 0 ? $", remaining {TimeSpan.FromSeconds(s.BatteryLifeRemaining):h\\:mm}" : "");
        return Task.FromResult($"Power: AC {s.PowerLineStatus}, Battery: {battery}");
    }
}
