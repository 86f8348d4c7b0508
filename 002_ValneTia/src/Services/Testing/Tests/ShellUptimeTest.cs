namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Asks the system uptime through the shell (PowerShell's <c>[Environment]::TickCount64</c> via
/// <c>run_command</c>) and compares it with this process's own reading: a shell that runs in
/// another machine, a VM snapshot or a broken PATH shows up as a mismatch or a failure.
/// </summary>
public sealed class ShellUptimeTest : ITest
{
    public string Name => "shell-uptime";
    public string DisplayName => "Shell — system uptime through run_command";
    public string Description => "Reads the uptime through cmd → PowerShell and asserts it matches this process's uptime reading within 10 s.";
    public string[] Tags => new[] { "mcp", "shell", "state" };

    public async Task RunAsync(TestContext ctx)
    {
        var shell = App.Services?.GetService(typeof(ShellService)) as ShellService
            ?? throw new InvalidOperationException("ShellService not registered");

        ctx.Progress.Report(new TestEvent("step", "read uptime through the shell", Step: "run", StepStatus: "running"));
        var before = Environment.TickCount64;
        var text = await shell.RunCommandAsync("powershell -NoProfile -Command [Environment]::TickCount64", 60, ctx.Ct);
        var after = Environment.TickCount64;

        var output = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && l.All(char.IsDigit));
        if (!text.StartsWith("Exit code: 0") || !long.TryParse(output, out var shellMs))
            throw new InvalidOperationException("no uptime in the shell's output: " + text);
        var uptime = TimeSpan.FromMilliseconds(shellMs);
        ctx.Progress.Report(new TestEvent("metric", $"uptime: {(int)uptime.TotalDays}d {uptime:hh\\:mm\\:ss}",
            Data: new { shell_ms = shellMs, own_ms = after }));

        if (shellMs < before - 10_000 || shellMs > after + 10_000)
            throw new InvalidOperationException($"shell uptime {shellMs} ms is not within 10 s of {before}..{after} ms");

        ctx.Progress.Report(new TestEvent("step", "uptime matches", Step: "verify", StepStatus: "pass"));
    }
}
