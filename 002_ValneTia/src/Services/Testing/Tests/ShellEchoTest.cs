namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>run_command</c> tool path: <c>echo</c> of a random probe must come back
/// in the output with exit code 0.
/// </summary>
public sealed class ShellEchoTest : ITest
{
    public string Name => "shell-echo";
    public string DisplayName => "Shell — run_command echo";
    public string Description => "Runs 'echo <probe>' through cmd.exe and asserts exit code 0 and the probe in the output.";
    public string[] Tags => new[] { "mcp", "shell", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var shell = App.Services?.GetService(typeof(ShellService)) as ShellService
            ?? throw new InvalidOperationException("ShellService not registered");

        var probe = $"VALNETIA_TEST_{Guid.NewGuid():N}";
        ctx.Progress.Report(new TestEvent("step", "echo probe", Step: "run", StepStatus: "running"));
        var text = await shell.RunCommandAsync("echo " + probe, 30, ctx.Ct);
        ctx.Progress.Report(new TestEvent("metric", text));

        if (!text.StartsWith("Exit code: 0"))
            throw new InvalidOperationException("echo did not exit with 0: " + text);
        if (!text.Contains(probe))
            throw new InvalidOperationException("the probe is missing from the output");

        ctx.Progress.Report(new TestEvent("step", "echo round-trip ok", Step: "verify", StepStatus: "pass"));
    }
}
