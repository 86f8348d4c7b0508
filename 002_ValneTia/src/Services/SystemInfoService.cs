using System.Runtime.InteropServices;

namespace ValneTia.Services;

/// <summary>This computer: name, user, OS, processors, memory, uptime.</summary>
public class SystemInfoService
{
    public Task<string> GetSystemInfoAsync()
    {
        var memGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        return Task.FromResult(
            $"Computer: {Environment.MachineName}\n" +
            $"User: {Environment.UserDomainName}\\{Environment.UserName}\n" +
            $"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})\n" +
            $"Processors: {Environment.ProcessorCount}\n" +
            $"Memory: {memGb:F1} GB\n" +
            $"Uptime: {(int)uptime.TotalDays}d {uptime:hh\\:mm\\:ss}\n" +
            $".NET: {RuntimeInformation.FrameworkDescription}");
    }
}
