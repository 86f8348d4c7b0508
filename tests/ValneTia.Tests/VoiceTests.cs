using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ValneTia.Services;
using ValneTia.Services.Voice;
using Xunit;

namespace ValneTia.Tests;

// VoiceClient against a loopback /voice peer; StartAudio (WASAPI, WinMM, SAPI) is never called.
public class VoiceTests
{
    private static readonly TimeSpan T = TimeSpan.FromSeconds(10);

    /// <summary>A loopback voice server: records each request line, refuses token "refused", else runs the script.</summary>
    private static (HttpListener Listener, string Url) Peer(Func<WebSocket, Task> script, List<string>? urls = null) =>
        TestEnv.Serve(async ctx =>
        {
            urls?.Add(ctx.Request.RawUrl!);
            // Refused before the upgrade, so the client's ConnectAsync throws a
            // WebSocketException.
            if (ctx.Request.QueryString["token"] == "refused") { ctx.Response.StatusCode = 403; return; }
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            await script(ws);
            // Without this wait the handler returns, Serve closes the response and the socket
            // drops early.
            try { await ws.ReceiveAsync(new byte[1], default); } catch { } // hold until the client goes
        });

    private static async Task<(WebSocketMessageType Type, byte[] Data)> Receive(WebSocket ws)
    {
        var ms = new MemoryStream();
        var buf = new byte[8192];
        ValueWebSocketReceiveResult r;
        // Joins fragments until EndOfMessage, so one message is returned whole.
        do { r = await ws.ReceiveAsync(buf.AsMemory(), default); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
        return (r.MessageType, ms.ToArray());
    }

    [Fact]
    public async Task Connect_BuildsVoiceUrl_AndFailsCleanly()
    {
        var urls = new List<string>();
        var (l, url) = Peer(_ => Task.CompletedTask, urls);
        using var _ = l;
        // The key, model and device id hold &, =, spaces and a slash, to check that each is
        // escaped in the query.
        using (var c = new VoiceClient(url, "k&=y", "claude opus/5", "de-DE", "dev 1") { TtsMode = "device" })
        {
            var connected = false;
            c.Connected += () => connected = true;
            await c.ConnectAsync();
            Assert.True(connected && c.IsConnected && c.ReadyTask.IsCompletedSuccessfully);
        }
        // A URL without the trailing slash still reaches /voice. Blank language, empty device id
        // and no TtsMode are left out of the query.
        using (var c = new VoiceClient(url.TrimEnd('/'), "refused", "m", " ", ""))
        {
            string? why = null;
            c.Disconnected += r => why = r;
            await Assert.ThrowsAnyAsync<WebSocketException>(() => c.ConnectAsync());
            Assert.StartsWith("connect-failed: ", why);
            Assert.True(c.ReadyTask.IsFaulted);
            await c.SendControlAsync(new { type = "dropped" }); // returns quietly
        }
        // channel is always sent, escaped, just before the token.
        var ch = Uri.EscapeDataString(UpdateService.Channel);
        Assert.Equal(new[]
        {
            $"/voice?model=claude%20opus%2F5&language=de-DE&device_id=dev%201&tts_mode=device&channel={ch}&token=k%26%3Dy",
            $"/voice?model=m&channel={ch}&token=refused",
        }, urls);
    }

    [Fact]
    public async Task Frames_FlowBothWays_UntilServerClose()
    {
        var pcmIn = Enumerable.Range(0, 1600).Select(i => (byte)i).ToArray();
        // Values run 1..251 and are never zero, so the zero padding at the end stands out.
        var mic = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251 + 1)).ToArray();
        var got = new List<(WebSocketMessageType Type, byte[] Data)>();
        var (l, url) = Peer(async ws =>
        {
            // Two binary frames of 1000 and 600 bytes, joined into one capture.
            await ws.SendAsync(pcmIn.AsMemory(0, 1000), WebSocketMessageType.Binary, true, default);
            await ws.SendAsync(pcmIn.AsMemory(1000), WebSocketMessageType.Binary, true, default);
            await ws.SendAsync("""{"type":"turn_done"}"""u8.ToArray(), WebSocketMessageType.Text, true, default);
            // The server expects one text frame and three binary frames before it closes.
            for (int i = 0; i < 4; i++) got.Add(await Receive(ws));
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        });
        using var _ = l;
        using var c = new VoiceClient(url, "k", "m", "", "");
        Assert.Null(c.TakeInboundWav()); // capture off
        c.CaptureInboundPcm = true;
        var ctrl = new TaskCompletionSource<JsonElement>();
        var gone = new TaskCompletionSource<string>();
        c.ControlMessageReceived += e => ctrl.TrySetResult(e);
        c.Disconnected += r => gone.TrySetResult(r);
        await c.ConnectAsync();
        Assert.Equal("turn_done", (await ctrl.Task.WaitAsync(T)).GetProperty("type").GetString());

        // The two binary frames come back as one 24 kHz 16-bit mono WAV; taking it clears the capture.
        var wav = c.TakeInboundWav()!;
        int I32(int o) => BitConverter.ToInt32(wav, o);
        int I16(int o) => BitConverter.ToInt16(wav, o);
        Assert.Equal(("RIFF", 36 + 1600, "WAVEfmt ", "data", 1600), (Encoding.ASCII.GetString(wav, 0, 4), I32(4),
                     Encoding.ASCII.GetString(wav, 8, 8), Encoding.ASCII.GetString(wav, 36, 4), I32(40)));
        // fmt size 16, format 1 (PCM), 1 channel, 24000 Hz, byte rate 24000 × 2 = 48000, block
        // align 2, 16 bits.
        Assert.Equal((16, 1, 1, 24000, 48000, 2, 16), (I32(16), I16(20), I16(22), I32(24), I32(28), I16(32), I16(34)));
        Assert.Equal(pcmIn, wav[44..]);
        // After a take, the next one is a bare 44-byte header with no data.
        Assert.Equal(44, c.TakeInboundWav()!.Length);

        await c.SendControlAsync(new { type = "tool_result", id = "t1", output = "ok" });
        await c.InjectMicPcm(mic);
        // The close description "bye" appears after "server close: ".
        Assert.Equal("server close: bye", await gone.Task.WaitAsync(T));
        Assert.False(c.IsConnected);

        Assert.Equal((WebSocketMessageType.Text, """{"type":"tool_result","id":"t1","output":"ok"}"""),
                     (got[0].Type, Encoding.UTF8.GetString(got[0].Data)));
        // 10000 bytes of mic PCM go out as three 4800-byte binary frames, the last zero-padded.
        Assert.All(got.Skip(1), f => Assert.Equal((WebSocketMessageType.Binary, 4800), (f.Type, f.Data.Length)));
        // 3 × 4800 = 14400 bytes, so 14400 − 10000 = 4400 zero bytes end the last frame.
        Assert.Equal(mic.Concat(new byte[4400]), got.Skip(1).SelectMany(f => f.Data));
    }

    [Fact]
    public void Rms_IsTruncatedInt16Rms()
    {
        // Fewer than two bytes hold no full sample, so the result is 0.
        Assert.Equal(0, VoiceClient.ComputeRmsPcm16([]));
        Assert.Equal(0, VoiceClient.ComputeRmsPcm16([7]));
        // Samples 3 and -4 (little-endian) give sqrt(12.5) = 3.54 -> 3; the odd trailing byte is ignored.
        Assert.Equal(3, VoiceClient.ComputeRmsPcm16([3, 0, 0xFC, 0xFF, 9]));
    }
}
