namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Asserts the FRP command tunnel that ValneTia.Service runs is up, as the service reports it
/// over IPC.
/// </summary>
public sealed class FrpTunnelTest : ITest
{
    public string Name => "frp-tunnel";
    public string DisplayName => "Service — FRP tunnel up";
    public string Description => "Queries ValneTia.Service's status and asserts its FRP tunnel is up.";
    public string[] Tags => new[] { "service", "network" };

    public async Task RunAsync(TestContext ctx)
    {
        ctx.Progress.Report(new TestEvent("step", "query service status", Step: "status", StepStatus: "running"));
        var s = await ServiceIpcClient.GetStatusAsync();
        ctx.Progress.Report(new TestEvent("metric", $"running: {s.ServiceRunning} · frp up: {s.FrpUp} · tunnel: {s.TunnelName ?? "-"}",
            Data: new { running = s.ServiceRunning, frp_up = s.FrpUp, tunnel = s.TunnelName }));

        if (!s.ServiceRunning)
            throw new InvalidOperationException("ValneTia.Service is not running, so no tunnel runs");
        if (!s.FrpUp)
            throw new InvalidOperationException(s.HasCredentials
                ? "the service runs but its FRP tunnel is down"
                : "the FRP tunnel is down: the service is waiting for credentials");

        ctx.Progress.Report(new TestEvent("step", $"tunnel {s.TunnelName} up", Step: "verify", StepStatus: "pass"));
    }
}
