using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ValneTia.Service;

/// <summary>
/// ValneTia.Service: a Windows service (a console program when not started by the service
/// control manager) that keeps the device credentials in <see cref="ServiceConfig"/> and answers
/// the desktop program's IPC (<see cref="IpcServer"/>).
/// </summary>
internal static class Program
{
    /// <summary>The name ValneTia.exe --install-service registers (ServiceInstaller.ServiceName).</summary>
    public const string ServiceName = "ValneTiaService";

    private static void Main(string[] args)
    {
        ServiceLog.Info($"ValneTia.Service starting (config {ServiceConfig.Path_})");
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(o => o.ServiceName = ServiceName)
            .ConfigureServices(s => s.AddHostedService(_ => new IpcServer(IpcServer.DefaultPort)))
            .Build()
            .Run();
        ServiceLog.Info("ValneTia.Service stopped");
    }
}
