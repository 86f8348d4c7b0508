namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>list_processes</c> tool path: the list must hold this process, by PID.
/// </summary>
public sealed class ProcessListTest : ITest
{
    public string Name => "process-list";
    public string DisplayName => "Processes — list_processes finds this process";
    public string Description => "Lists the running processes and asserts this process's PID is among them.";
    public string[] Tags => new[] { "mcp", "process", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var processes = App.Services?.GetService(typeof(ProcessService)) as ProcessService
            ?? throw new InvalidOperationException("ProcessService not registered");

        ctx.Progress.Report(new TestEvent("step", "list processes", Step: "list", StepStatus: "running"));
        var text = await processes.ListProcessesAsync();
        var lines = text.Split('\n');
        ctx.Progress.Report(new TestEvent("metric", lines[0], Data: new { count = lines.Length - 1 }));

        // Each process line starts with its PID, padded to the right.
        var pid = Environment.ProcessId.ToString();
        if (!lines.Skip(1).Any(l => l.TrimStart().StartsWith(pid + " ", StringComparison.Ordinal)))
            throw new InvalidOperationException($"this process (PID {pid}) is missing from the list of {lines.Length - 1}");

        ctx.Progress.Report(new TestEvent("step", $"PID {pid} listed", Step: "verify", StepStatus: "pass"));
    }
}
