namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Asks ValneTia.Service for its status over the loopback IPC. The service must be running; when
/// this program is logged in the service must also hold the device credentials it was handed.
/// </summary>
public sealed class ServiceIpcTest : ITest
{
    public string Name => "service-ipc";
    public string DisplayName => "Service — status over IPC";
    public string Description => "Queries ValneTia.Service's status; asserts it runs and, when logged in, that it has the credentials.";
    public string[] Tags => new[] { "service", "ipc", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        ctx.Progress.Report(new TestEvent("step", "query service status", Step: "status", StepStatus: "running"));
        var s = await ServiceIpcClient.GetStatusAsync();
        ctx.Progress.Report(new TestEvent("metric",
            $"installed: {s.ServiceInstalled} · running: {s.ServiceRunning} · credentials: {s.HasCredentials}",
            Data: new { installed = s.ServiceInstalled, running = s.ServiceRunning, credentials = s.HasCredentials }));

        if (!s.ServiceRunning)
            throw new InvalidOperationException(s.ServiceInstalled
                ? "ValneTia.Service is installed but neither running nor answering"
                : "ValneTia.Service is not installed");

        var config = App.Services?.GetService(typeof(ConfigService)) as ConfigService;
        if (config?.IsLoggedIn == true && !s.HasCredentials)
            throw new InvalidOperationException("this program is logged in but the service has no device credentials");

        ctx.Progress.Report(new TestEvent("step", "service answers", Step: "verify", StepStatus: "pass"));
    }
}
