using ModelContextProtocol.Client;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Starts ValneTia.Mcp.exe beside the program as an MCP client would, lists its tools over stdio,
/// and asserts it serves every tool of this program's <see cref="AgentOrchestrator"/>.
/// </summary>
public sealed class McpToolCountTest : ITest
{
    public string Name => "mcp-tool-count";
    public string DisplayName => "MCP — ValneTia.Mcp lists every tool";
    public string Description => "Runs ValneTia.Mcp.exe, calls tools/list, and compares the tool names with the orchestrator's.";
    public string[] Tags => new[] { "mcp", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var orchestrator = App.Services?.GetService(typeof(AgentOrchestrator)) as AgentOrchestrator
            ?? throw new InvalidOperationException("AgentOrchestrator not registered");
        var exe = Path.Combine(AppContext.BaseDirectory, "ValneTia.Mcp.exe");
        if (!File.Exists(exe))
            throw new InvalidOperationException($"{exe} is missing");

        ctx.Progress.Report(new TestEvent("step", "start ValneTia.Mcp and list tools", Step: "list", StepStatus: "running"));
        await using var client = await McpClient.CreateAsync(
            new StdioClientTransport(new StdioClientTransportOptions { Command = exe, Name = "valnetia" }), cancellationToken: ctx.Ct);
        var served = (await client.ListToolsAsync(cancellationToken: ctx.Ct)).Select(t => t.Name).ToHashSet();
        var expected = orchestrator.Tools.Select(t => t.Name).ToHashSet();
        ctx.Progress.Report(new TestEvent("metric", $"served: {served.Count} · expected: {expected.Count}",
            Data: new { served = served.Count, expected = expected.Count }));

        var missing = expected.Except(served).ToList();
        if (served.Count == 0 || missing.Count > 0)
            throw new InvalidOperationException($"ValneTia.Mcp serves {served.Count} tools; missing: {string.Join(", ", missing)}");

        ctx.Progress.Report(new TestEvent("step", $"{served.Count} tools served", Step: "verify", StepStatus: "pass"));
    }
}
