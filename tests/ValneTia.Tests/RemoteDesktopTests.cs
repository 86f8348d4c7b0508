using System.Text;
using System.Text.Json;
using ValneTia.Services;
using ValneTia.Services.RemoteDesktop.AndroidTarget;
using ValneTia.Services.RemoteDesktop.Testing;
using ValneTia.Services.RemoteDesktop.WinTarget;
using Xunit;

namespace ValneTia.Tests;

// rd-list, rd-connect, rd-test(-all) and rd-show/rd-hide read App.Services or open windows: on Linux
// the WPF assemblies are absent, so they are not driven here. The pVNC frame parser is not either:
// its ConnectAsync allocates the framebuffer through Application.Current.Dispatcher before reading.
public class RemoteDesktopTests
{
    [Fact]
    public async Task Automation_AnswersRdStats_AndRejectsUnknownVerbsAndBadLines()
    {
        // rd-stats answers with a data line and then {"done":true}. The blank input line adds no
        // non-empty line, so six lines come back.
        var input = new StringReader("{\"type\":\"rd-stats\"}\n\n{\"type\":\"hello\"}\n{\"type\":\"rd-nope\"}\nnot json\n{\"x\":1}\n");
        var ms = new MemoryStream();
        // With no view model, stats is null.
        await CliAutomationController.RunAsync(input, new StreamWriter(ms), vm: null);

        var lines = Encoding.UTF8.GetString(ms.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("{\"type\":\"rd-stats\",\"stats\":null}", lines[0]);
        Assert.Equal("{\"done\":true}", lines[1]);
        Assert.Equal("{\"done\":true,\"error\":\"unknown command: hello\"}", lines[2]);
        Assert.Equal("{\"done\":true,\"error\":\"Unknown rd-testing verb: rd-nope\"}", lines[3]);
        Assert.StartsWith("bad command line", JsonDocument.Parse(lines[4]).RootElement.GetProperty("error").GetString());
        Assert.Equal("{\"done\":true,\"error\":\"command has no \\u0022type\\u0022\"}", lines[5]);
        Assert.Equal(6, lines.Length);
    }

    [Fact]
    public void Grading_PassNeedsAllThresholds_DegradedNeedsAFrame()
    {
        // RemoteTestWindow grades by the same rules, but its nested types need WPF to load.
        Dictionary<string, object?> Grade(Dictionary<string, object?>? snap) =>
            RdTestCliHandlers.Grade("pc1", "windows", "h264", 20, snap);

        var good = new Dictionary<string, object?>
        {
            ["first_frame_ms"] = 900.0, ["fps"] = 12.0, ["frames"] = 240, ["stalls"] = 2, ["errors"] = 0,
            ["latency_p95_ms"] = null,
        };
        // A null p95 latency is not counted against the run.
        Assert.Equal("PASS", Grade(good)["verdict"]);

        var degraded = Grade(new Dictionary<string, object?>(good) { ["latency_p95_ms"] = 700, ["stalls"] = 3 });
        Assert.Equal("DEGRADED", degraded["verdict"]);
        // Missing the stall and latency limits only degrades a run in which frames arrived.
        Assert.Equal(new[] { "stalls 3 > 2", "latency_p95 700 > 500" }, (List<string>)degraded["reasons"]!);

        var none = Grade(null);
        Assert.Equal("FAIL", none["verdict"]);
        // A null snapshot counts as no frame and fps 0.
        Assert.Equal(new[] { "no frame arrived", "fps 0.0 < 5" }, (List<string>)none["reasons"]!);
    }

    [Fact]
    public async Task Mjpeg_ReportsStall_AndCleanEnd_OnTheirRoutes()
    {
        var release = new TaskCompletionSource();
        var paths = new List<string>();
        var (listener, url) = TestEnv.Serve(async ctx =>
        {
            lock (paths) paths.Add(ctx.Request.Url!.AbsolutePath);
            // Chunked so the short part reaches the client while the response is still open.
            ctx.Response.SendChunked = true;
            ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=b";
            // A part header that promises 10 bytes and delivers 3.
            var part = Encoding.ASCII.GetBytes("--b\r\nContent-Type: image/jpeg\r\nContent-Length: 10\r\n\r\nabc");
            await ctx.Response.OutputStream.WriteAsync(part);
            await ctx.Response.OutputStream.FlushAsync();
            // The nodes stream then goes silent; the Windows one closes.
            if (ctx.Request.Url.AbsolutePath.EndsWith("/nodes")) await release.Task;
        });
        try
        {
            var nodes = new AndroidMjpegStreamClient(url, "key") { Route = "nodes" };
            var win = new WinMjpegStreamClient(url, "key");
            var nodesEnd = new TaskCompletionSource<string>();
            var winEnd = new TaskCompletionSource<string>();
            nodes.StreamEnded += r => nodesEnd.TrySetResult(r);
            win.StreamEnded += r => winEnd.TrySetResult(r);

            // Both connect even though their first part is short.
            Assert.True(await nodes.ConnectAsync("and1", 0.5, 60, 5));
            Assert.True(await win.ConnectAsync("pc1", 0.5, 60, 5));
            Assert.Equal("Stream ended", await winEnd.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("stalled", await nodesEnd.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            // Handlers run concurrently, so paths are sorted. Route "nodes" replaces "stream" in
            // the path.
            Assert.Equal(new[] { "/remote/and1/nodes", "/remote/pc1/stream" }, paths.Order());
            nodes.Dispose();
            win.Dispose();
        }
        finally
        {
            // Released in finally so the nodes handler returns even when an assertion fails.
            release.TrySetResult();
            listener.Close();
        }
    }
}
