namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>ping</c> tool path against this machine (localhost), which answers
/// wherever the network stack works.
/// </summary>
public sealed class NetworkPingTest : ITest
{
    public string Name => "network-ping";
    public string DisplayName => "Network — ping localhost";
    public string Description => "Sends 4 ICMP echoes to localhost through NetworkService and asserts at least one reply.";
    public string[] Tags => new[] { "mcp", "network", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var network = App.Services?.GetService(typeof(NetworkService)) as NetworkService
            ?? throw new InvalidOperationException("NetworkService not registered");

        ctx.Progress.Report(new TestEvent("step", "ping localhost", Step: "ping", StepStatus: "running"));
        var text = await network.PingAsync("localhost", 4, ctx.Ct);
        var summary = text.Split('\n')[^1];
        ctx.Progress.Report(new TestEvent("metric", summary));

        // Summary: "Ping localhost: 4/4 replies, avg 0 ms".
        if (summary.Contains(": 0/"))
            throw new InvalidOperationException("no echo reply: " + text);

        ctx.Progress.Report(new TestEvent("step", "ping ok", Step: "verify", StepStatus: "pass"));
    }
}
