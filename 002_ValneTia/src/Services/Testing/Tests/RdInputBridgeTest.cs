using ValneTia.Services.RemoteDesktop.AndroidTarget;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Opens the Android input bridge websocket (<see cref="InputBridgeWsClient"/>) to the device in
/// the <c>device_id</c> parameter and sends one harmless action: a press of KEYCODE_UNKNOWN (0),
/// which Android ignores. Without a device_id the test is skipped.
/// </summary>
public sealed class RdInputBridgeTest : ITest
{
    public string Name => "rd-input-bridge";
    public string DisplayName => "Remote desktop — Android input bridge";
    public string Description => "Connects the input bridge websocket to device_id and sends a no-op key press.";
    public string[] Tags => new[] { "rd", "input" };

    public async Task RunAsync(TestContext ctx)
    {
        if (!ctx.Params.TryGetValue("device_id", out var deviceId) || string.IsNullOrEmpty(deviceId))
        {
            ctx.Progress.Report(new TestEvent("step", "no device_id parameter — skip", Step: "connect", StepStatus: "skip"));
            return;
        }
        var config = App.Services?.GetService(typeof(ConfigService)) as ConfigService
            ?? throw new InvalidOperationException("ConfigService not registered");

        ctx.Progress.Report(new TestEvent("step", $"connect input bridge to {deviceId}", Step: "connect", StepStatus: "running"));
        using var bridge = new InputBridgeWsClient(config.StreamServerUrl, config.AccessKey);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ctx.Ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try { await bridge.ConnectAsync(deviceId, timeout.Token); }
        catch (OperationCanceledException) when (!ctx.Ct.IsCancellationRequested)
        {
            throw new TimeoutException("the input bridge did not connect within 10 s");
        }
        ctx.Progress.Report(new TestEvent("step", "input bridge connected", Step: "connect", StepStatus: "pass"));

        await bridge.PressAsync(0);
        ctx.Progress.Report(new TestEvent("step", "no-op key press sent", Step: "send", StepStatus: "pass"));
    }
}
