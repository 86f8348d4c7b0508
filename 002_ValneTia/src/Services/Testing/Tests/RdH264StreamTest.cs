using ValneTia.Services.RemoteDesktop.Testing;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Streams a Windows device's screen over H.264 through <see cref="RdTestSession"/> (the server
/// relay) for a few seconds and asserts frames were decoded. The device comes from the
/// <c>device_id</c> parameter; without one the test is skipped.
/// </summary>
public sealed class RdH264StreamTest : ITest
{
    public string Name => "rd-h264-stream";
    public string DisplayName => "Remote desktop — Windows H.264 stream";
    public string Description => "Connects to device_id's H.264 stream for 5 s; asserts it connects and decodes frames.";
    public string[] Tags => new[] { "rd", "stream" };

    public Task RunAsync(TestContext ctx) => RunStreamAsync(ctx, RdTestSession.TargetKind.WinH264);

    /// <summary>Shared with <see cref="RdMjpegStreamTest"/>: connect, watch 5 s, report, dispose.</summary>
    internal static async Task RunStreamAsync(TestContext ctx, RdTestSession.TargetKind kind)
    {
        if (!ctx.Params.TryGetValue("device_id", out var deviceId) || string.IsNullOrEmpty(deviceId))
        {
            ctx.Progress.Report(new TestEvent("step", "no device_id parameter — skip", Step: "connect", StepStatus: "skip"));
            return;
        }
        var config = App.Services?.GetService(typeof(ConfigService)) as ConfigService
            ?? throw new InvalidOperationException("ConfigService not registered");

        ctx.Progress.Report(new TestEvent("step", $"connect {kind} to {deviceId}", Step: "connect", StepStatus: "running"));
        using var session = await RdTestSession.StartAsync(deviceId, kind, config.StreamServerUrl, config.AccessKey, null, ctx.Ct);
        if (!session.Connected)
            throw new InvalidOperationException($"{kind} stream did not connect: {session.LastError ?? "no reason given"}");

        ctx.Progress.Report(new TestEvent("step", "receiving frames (5 s)", Step: "stream", StepStatus: "running"));
        await Task.Delay(5000, ctx.Ct);
        var snap = session.Snapshot();
        ctx.Progress.Report(new TestEvent("metric",
            $"frames: {session.FrameCount} · first frame: {session.FirstFrameMs:F0} ms · fps: {snap["fps"]} · stalls: {session.StallCount} · errors: {session.ErrorCount}",
            Data: snap));

        if (session.FrameCount == 0)
            throw new InvalidOperationException($"{kind} connected but no frame arrived in 5 s{(session.LastError != null ? ": " + session.LastError : "")}");
        ctx.Progress.Report(new TestEvent("step", $"{session.FrameCount} frames decoded", Step: "stream", StepStatus: "pass"));
    }
}
