namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>get_system_info</c> tool path: the report must name this computer and
/// give the OS, processor count and memory.
/// </summary>
public sealed class SystemInfoTest : ITest
{
    public string Name => "system-info";
    public string DisplayName => "System info — get_system_info";
    public string Description => "Reads the system report and asserts it names this computer, its OS, processors and memory.";
    public string[] Tags => new[] { "mcp", "system", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var info = App.Services?.GetService(typeof(SystemInfoService)) as SystemInfoService
            ?? throw new InvalidOperationException("SystemInfoService not registered");

        ctx.Progress.Report(new TestEvent("step", "read system info", Step: "read", StepStatus: "running"));
        var text = await info.GetSystemInfoAsync();
        ctx.Progress.Report(new TestEvent("metric", text));

        if (!text.Contains("Computer: " + Environment.MachineName))
            throw new InvalidOperationException($"the report does not name this computer ({Environment.MachineName})");
        foreach (var field in new[] { "OS: ", "Processors: ", "Memory: " })
            if (!text.Contains(field))
                throw new InvalidOperationException($"the report lacks '{field.Trim()}'");

        ctx.Progress.Report(new TestEvent("step", "system info complete", Step: "verify", StepStatus: "pass"));
    }
}
