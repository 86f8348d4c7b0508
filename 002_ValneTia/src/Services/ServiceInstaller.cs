using System.Diagnostics;

namespace ValneTia.Services;

/// <summary>
/// <c>ValneTia.exe --install-service [--start]</c> and <c>--uninstall-service</c> (run elevated):
/// registers ValneTia.Service.exe, which sits beside ValneTia.exe, with the service control
/// manager through sc.exe. Install and Uninstall return the process exit code (0 = done).
/// </summary>
public static class ServiceInstaller
{
    public const string ServiceName = "ValneTiaService";

    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceDoesNotExist = 1060;
    private const int ErrorServiceExists = 1073;

    public static int Install(bool start)
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "ValneTia.Service.exe");
        if (!File.Exists(exe))
        {
            LogService.Error($"[service] {exe} not found");
            return 2;
        }
        var (code, output) = Sc($"create {ServiceName} binPath= \"\\\"{exe}\\\"\" start= auto DisplayName= \"ValneTia Service\"");
        if (code != 0 && code != ErrorServiceExists)
        {
            LogService.Error($"[service] sc create failed ({code}): {output}");
            return code;
        }
        LogService.Info($"[service] installed {exe}");
        if (!start) return 0;
        (code, output) = Sc($"start {ServiceName}");
        if (code != 0 && code != ErrorServiceAlreadyRunning)
        {
            LogService.Error($"[service] sc start failed ({code}): {output}");
            return code;
        }
        LogService.Info("[service] started");
        return 0;
    }

    public static int Uninstall()
    {
        // A service that is not running answers the stop with an error; the delete works either way.
        Sc($"stop {ServiceName}");
        var (code, output) = Sc($"delete {ServiceName}");
        if (code != 0 && code != ErrorServiceDoesNotExist)
        {
            LogService.Error($"[service] sc delete failed ({code}): {output}");
            return code;
        }
        LogService.Info("[service] uninstalled");
        return 0;
    }

    /// <summary>Installed and running as the service control manager reports them; both false
    /// when sc.exe cannot be run.</summary>
    internal static (bool Installed, bool Running) Query()
    {
        try
        {
            var (code, output) = Sc($"query {ServiceName}");
            return (code == 0, code == 0 && output.Contains("RUNNING"));
        }
        catch
        {
            return (false, false);
        }
    }

    private static (int Code, string Output) Sc(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output.Trim());
    }
}
