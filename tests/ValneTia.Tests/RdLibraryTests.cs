using ValneTia.Services.RemoteDesktop;
using ValneTia.Services.RemoteDesktop.Common;
using ValneTia.Services.RemoteDesktop.Testing;
using Xunit;

namespace ValneTia.Tests;

public class RdLibraryTests
{
    [Fact]
    public async Task BackchannelFrame_RoundTrips_AndRejectsBadFrames()
    {
        var ms = new MemoryStream();
        await BackchannelFrame.WriteAsync(ms, 7, new byte[] { 1, 2, 3, 4 });
        // A frame with an empty payload is still a full frame: its stream id reads back.
        BackchannelFrame.Write(ms, 8, ReadOnlySpan<byte>.Empty);
        ms.Position = 0;
        var a = await BackchannelFrame.ReadAsync(ms);
        var b = await BackchannelFrame.ReadAsync(ms);
        Assert.Equal(7u, a!.Value.StreamId);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, a.Value.Payload);
        Assert.Equal(8u, b!.Value.StreamId);
        // A clean end of stream between frames gives null, not an exception.
        Assert.Null(await BackchannelFrame.ReadAsync(ms));

        // Ten bytes end inside the first frame, so reading throws instead of returning null.
        var truncated = new MemoryStream(ms.ToArray()[..10]);
        await Assert.ThrowsAsync<EndOfStreamException>(async () => await BackchannelFrame.ReadAsync(truncated));
        var oversize = new MemoryStream(new byte[] { 1, 0, 0, 0, 0, 0, 0, 2 });
        // The length field here is too large, so the frame is refused as bad data even though the
        // stream simply ends.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await BackchannelFrame.ReadAsync(oversize));
    }

    [Fact]
    public void StreamSessionLog_LogsFirstFrameOnce_AndEndOnce()
    {
        var lines = new List<string>();
        // InfoBackend is static: it is captured here and reset in finally so other tests stop
        // writing into this list.
        RdLog.InfoBackend = s => { lock (lines) lines.Add(s); };
        try
        {
            var log = new StreamSessionLog("h264", "pc");
            log.Open("http://x/h264");
            log.Frame(100);
            log.Frame(100);
            log.End("done");
            log.End("again");
            // Other sessions may log through the same backend, so only this session's lines are
            // counted.
            var mine = lines.Where(l => l.Contains($"[rd-session {log.Id}]")).ToList();
            Assert.Single(mine, l => l.Contains("first frame"));
            Assert.Single(mine, l => l.Contains("ended"));
            // The one end line carries the frame count; the second End adds no line.
            Assert.Contains("2 frames", mine.Last());
            Assert.Equal("http://x/h264", log.OpenUrl);
        }
        finally { RdLog.InfoBackend = _ => { }; }
    }

    [Fact]
    public void SeiLatencyProbe_BuildThenExtract_AndRejectsOtherNals()
    {
        long ms = 0x0100_0203_0000; // has zero bytes that need emulation prevention
        var nal = SeiLatencyProbe.Build(ms);
        // Annex B start code, then NAL type 6 (SEI) and SEI payload type 5.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 6, 5 }, nal[..6]);
        Assert.Equal(ms, SeiLatencyProbe.ExtractMs(nal, 4, nal.Length - 4));
        // 0x65 is a non-SEI NAL header, so no timestamp is read.
        nal[4] = 0x65;
        Assert.Equal(-1, SeiLatencyProbe.ExtractMs(nal, 4, nal.Length - 4));
        // Too short to hold a timestamp.
        Assert.Equal(-1, SeiLatencyProbe.ExtractMs(new byte[] { 6, 5, 1 }, 0, 3));
    }

    [Fact]
    public void LatencyProbeReader_PercentilesAndMinMax()
    {
        // The reader is static, so it is reset before and after use.
        LatencyProbeReader.Reset();
        Assert.Equal((-1, -1), LatencyProbeReader.Percentiles());
        for (int i = 1; i <= 20; i++) LatencyProbeReader.RecordSample(i * 10);
        // With the 20 samples 10..200, p50 is 110 (the upper of the two middle values) and p95 is
        // 200.
        Assert.Equal((110, 200), LatencyProbeReader.Percentiles());
        Assert.Equal((10, 200), LatencyProbeReader.MinMax());
        for (int i = 0; i < 600; i++) LatencyProbeReader.RecordSample(1);
        // The buffer keeps at most 512 samples: 620 were recorded.
        Assert.Equal(512, LatencyProbeReader.Snapshot().Length);
        LatencyProbeReader.Reset();
    }

    [Fact]
    public void StreamHttpError_PrefersDetail_Then404Text_ThenError_AndCaps()
    {
        Assert.Equal("HTTP 500 — d", StreamHttpError.Describe(500, "{\"error\":\"e\",\"detail\":\"d\"}"));
        // For a 404 the fixed text wins over the body's "error".
        Assert.StartsWith("HTTP 404 — device not found", StreamHttpError.Describe(404, "{\"error\":\"e\"}"));
        Assert.Equal("HTTP 503 — busy", StreamHttpError.Describe(503, "{\"error\":\"busy\"}"));
        Assert.Equal("HTTP 502", StreamHttpError.Describe(502, "<html>"));
        var longCause = StreamHttpError.Describe(500, "{\"error\":\"" + new string('x', 400) + "\"}");
        // The cause is cut to 220 characters after the prefix.
        Assert.Equal("HTTP 500 — ".Length + 220, longCause.Length);
    }
}
