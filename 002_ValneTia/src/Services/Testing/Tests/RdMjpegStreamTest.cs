using ValneTia.Services.RemoteDesktop.Testing;

namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Like <see cref="RdH264StreamTest"/>, over the Windows MJPEG stream (always through the relay).
/// </summary>
public sealed class RdMjpegStreamTest : ITest
{
    public string Name => "rd-mjpeg-stream";
    public string DisplayName => "Remote desktop — Windows MJPEG stream";
    public string Description => "Connects to device_id's MJPEG stream for 5 s; asserts it connects and decodes frames.";
    public string[] Tags => new[] { "rd", "stream" };

    public Task RunAsync(TestContext ctx) => RdH264StreamTest.RunStreamAsync(ctx, RdTestSession.TargetKind.WinMjpeg);
}
