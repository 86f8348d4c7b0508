namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>get_power_status</c> tool path: Windows must know the power source.
/// </summary>
public sealed class PowerStatusTest : ITest
{
    public string Name => "power-status";
    public string DisplayName => "Power — get_power_status";
    public string Description => "Reads the power source and battery and asserts the AC line status is known.";
    public string[] Tags => new[] { "mcp", "power", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var power = App.Services?.GetService(typeof(PowerService)) as PowerService
            ?? throw new InvalidOperationException("PowerService not registered");

        ctx.Progress.Report(new TestEvent("step", "read power status", Step: "read", StepStatus: "running"));
        var text = await power.GetPowerStatusAsync();
        ctx.Progress.Report(new TestEvent("metric", text));

        // "Power: AC Online, Battery: none"
        if (!text.StartsWith("Power: AC ") || text.StartsWith("Power: AC Unknown"))
            throw new InvalidOperationException("the power source is unknown: " + text);

        ctx.Progress.Report(new TestEvent("step", "power status known", Step: "verify", StepStatus: "pass"));
    }
}
