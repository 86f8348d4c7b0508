namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>list_windows</c> tool path: an interactive desktop has at least one
/// visible titled window.
/// </summary>
public sealed class WindowListTest : ITest
{
    public string Name => "window-list";
    public string DisplayName => "Windows — list_windows";
    public string Description => "Enumerates the visible top-level windows and asserts at least one is listed.";
    public string[] Tags => new[] { "mcp", "windows", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var windows = App.Services?.GetService(typeof(WindowManagementService)) as WindowManagementService
            ?? throw new InvalidOperationException("WindowManagementService not registered");

        ctx.Progress.Report(new TestEvent("step", "enumerate windows", Step: "list", StepStatus: "running"));
        var text = await windows.ListWindowsAsync();
        var lines = text.Split('\n');
        ctx.Progress.Report(new TestEvent("metric", lines[0], Data: new { count = lines.Length - 1 }));

        // A session without a desktop (a service, a locked-down runner) lists nothing.
        if (lines.Length < 2)
            throw new InvalidOperationException("no visible window listed — is this running on an interactive desktop?");

        ctx.Progress.Report(new TestEvent("step", "windows listed", Step: "verify", StepStatus: "pass"));
    }
}
