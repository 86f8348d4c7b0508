using System.Text.Json;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Exercises the MCP <c>screen_capture_window</c> tool path: the input helper captures the
/// foreground window as PNG and the image must carry a PNG signature.
/// </summary>
public sealed class ScreenCaptureTest : ITest
{
    public string Name => "screen-capture";
    public string DisplayName => "Screen capture — foreground window via the input helper";
    public string Description => "Captures the foreground window as PNG through ValneTia.InputHelper and asserts a decodable PNG came back.";
    public string[] Tags => new[] { "mcp", "capture", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var screen = App.Services?.GetService(typeof(ScreenCaptureService)) as ScreenCaptureService
            ?? throw new InvalidOperationException("ScreenCaptureService not registered");

        ctx.Progress.Report(new TestEvent("step", "capture foreground window", Step: "capture", StepStatus: "running"));
        var args = new Dictionary<string, JsonElement> { ["format"] = JsonSerializer.SerializeToElement("png") };
        var result = await screen.CaptureAsync("screen_capture_window", args, ctx.Ct);

        var png = result.Image!.Data;
        ctx.Progress.Report(new TestEvent("metric", result.Text ?? "", Data: new { bytes = png.Length }));
        if (png.Length < 8 || png[0] != 0x89 || png[1] != (byte)'P' || png[2] != (byte)'N' || png[3] != (byte)'G')
            throw new InvalidOperationException($"the capture is not a PNG ({png.Length} bytes)");

        ctx.Progress.Report(new TestEvent("step", $"PNG of {png.Length / 1024} KB captured", Step: "verify", StepStatus: "pass"));
    }
}
