using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ValneTia.Services;
using ValneTia.Services.RemoteDesktop.Common;
using ValneTia.Domain.Net;

namespace ValneTia.Services.RemoteDesktop.WinTarget;

/// <summary>
/// Client for the experimental pseudo-VNC transport.
///
/// Wire format (from AgentApiService.RemotePseudoVnc):
///
///     per frame: <u16 rect_count>,
///                repeat rect_count times: <u16 x><u16 y><u16 w><u16 h><u32 jpeg_len><jpeg bytes>
///
/// Every rect is decoded and written into one persistent framebuffer; once all
/// rects of a frame are applied, the framebuffer is raised through FrameReady.
///
/// This client intentionally does NOT wire in any audio/clipboard/file plumbing.
/// </summary>
public class WinPseudoVncStreamClient : IVideoStreamClient
{
    private readonly string _serverUrl;
    private readonly string _accessKey;
    private HttpClient? _http;
    private CancellationTokenSource? _cts;
    private WriteableBitmap? _fb;
    private bool _disposed;

    /// <summary>Optional per-session stream diagnostics.</summary>
    private readonly StreamSessionLog? _session;

    public event Action<BitmapSource>? FrameReady;
    public event Action<string>? StreamEnded;

    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }
    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }

    /// <summary>
    /// This transport stamps no host timestamp on frames (there is no SEI in the
    /// pseudo-VNC wire format) — always –1, so the player falls back to arrival
    /// time.
    /// </summary>
    public long LastSeiUtcMs => -1L;

    /// <summary>
    /// Always 1.0 — the server wire format has no per-frame scale header and the
    /// client locks the mouse in pVNC mode so the input mapper never needs the
    /// VideoCanvas ratio path (see the plugin's HandlePseudoVncClick).
    /// </summary>
    public float VideoScale { get; private set; } = 1.0f;

    public WinPseudoVncStreamClient(string serverUrl, string accessKey, StreamSessionLog? session = null)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _accessKey = accessKey;
        _session = session;
    }

    /// <summary>
    /// Experimental forced route ("relay"/"direct") appended as &amp;tunnel= for
    /// isolation A/B testing. Set by the plugin-side Experiment dropdown; null in
    /// normal operation (wire URL unchanged).
    /// </summary>
    public string? ForceTunnel { get; set; }

    public async Task<bool> ConnectAsync(string deviceId, double scale = 0.75, int quality = 40, int fps = 10, string? directBaseUrl = null, CancellationToken externalCt = default)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);

        _http = AiHttpClientFactory.Create();
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessKey);
        _http.DefaultRequestHeaders.Add("X-ValneTia-Device-Id", deviceId);

        // Invariant culture keeps the decimal point, so 0.75 goes out as "0.75" and never "0,75".
        var scaleStr = scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        var qs = $"quality={quality}&scale={scaleStr}&fps={fps}";
        // A forced tunnel also turns off the direct preflight below, so only the server route is
        // tried.
        var tunnelParam = string.IsNullOrEmpty(ForceTunnel) ? "" : $"&tunnel={ForceTunnel}";
        var serverUrl = $"{_serverUrl}/remote/{deviceId}/pvnc?{qs}{tunnelParam}";
        HttpResponseMessage? response = null;
        var usedUrl = serverUrl;

        // ── DIRECT MESH preflight ────────────────────────────────────────
        // Same peer:28185 endpoint as WinNativeStreamClient. On failure we
        // transparently retry through the C# server route.
        if (!string.IsNullOrEmpty(directBaseUrl) && string.IsNullOrEmpty(ForceTunnel))
        {
            var directUrl = directBaseUrl.TrimEnd('/') + "/screen/pvnc?" + qs;

            // See TcpProbeAsync — the 1500ms HTTP timeout below is the CONNECT
            // timeout for a black-holed (firewalled/unreachable) peer, so every
            // Connect would otherwise burn 1.5s here for nothing.
            var (tcpOk, tcpReason) = await TcpProbeAsync(directBaseUrl, TimeSpan.FromMilliseconds(500), _cts.Token);
            LogService.Info($"[pvnc-client] Trying DIRECT: {directUrl} (tcp-probe: {tcpReason})");
            if (!tcpOk)
            {
                LogService.Warn($"[pvnc-client] DIRECT skipped — TCP unreachable ({tcpReason}). Falling back to server.");
            }
            else
            {
                try
                {
                    using var directCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    // Bounds the direct attempt at 1.5s while still following a close of the whole
                    // client.
                    directCts.CancelAfter(TimeSpan.FromMilliseconds(1500));
                    var sw = DateTime.Now;
                    // ResponseHeadersRead returns once headers arrive, so the open-ended stream
                    // body is never buffered.
                    response = await _http.GetAsync(directUrl, HttpCompletionOption.ResponseHeadersRead, directCts.Token);
                    var ms = (DateTime.Now - sw).TotalMilliseconds;
                    if (response.IsSuccessStatusCode)
                    {
                        usedUrl = directUrl;
                        LogService.Info($"[pvnc-client] DIRECT path OK ({ms:F0} ms)");
                    }
                    else
                    {
                        var body = string.Empty;
                        try { body = await response.Content.ReadAsStringAsync(); } catch { }
                        LogService.Warn($"[pvnc-client] DIRECT {(int)response.StatusCode} in {ms:F0} ms: {Truncate(body, 200)}");
                        response.Dispose();
                        response = null;
                    }
                }
                catch (Exception ex)
                {
                    // The response stays null here, so the server GET below runs as the fallback.
                    LogService.Warn($"[pvnc-client] DIRECT failed ({ex.GetType().Name}: {ex.Message}) — falling back to server");
                }
            }
        }
        else
        {
            LogService.Info("[pvnc-client] No mesh IP for peer — going straight to server");
        }

        LogService.Info($"[pvnc-client] Connecting: {usedUrl}");
        _session?.Open(usedUrl);

        try
        {
            // Sends the server request only when the direct path gave no successful response.
            response ??= await _http.GetAsync(serverUrl, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                var body = string.Empty;
                try { body = await response.Content.ReadAsStringAsync(); } catch { }
                var code = (int)response.StatusCode;
                LogService.Error($"[pvnc-client] HTTP {code} — body: {Truncate(body, 300)}");
                // The hint is logged only when the failing request was the server route, not the
                // direct one.
                if (code == 404 && usedUrl == serverUrl)
                    LogService.Error("[pvnc-client] HINT: server /remote/:id/pvnc route not deployed — pseudo-VNC needs direct-mesh or a server update");
                _session?.Error($"HTTP {code}: {Truncate(body, 120)}");
                StreamEnded?.Invoke(StreamHttpError.Describe(code, body));
                response.Dispose();
                return false;
            }

            ScreenWidth  = ParseHeader(response, "X-Screen-Width",  1920);
            ScreenHeight = ParseHeader(response, "X-Screen-Height", 1080);
            // When the server does not advertise a decoded video size we assume
            // the source isn't scaled and let WritePixels clamp to fb.
            VideoWidth   = ParseHeader(response, "X-Video-Width",  ScreenWidth);
            VideoHeight  = ParseHeader(response, "X-Video-Height", ScreenHeight);
            // Always 1.0 — no server-side scale in the pVNC wire format.
            VideoScale = 1f;
            _session?.Connected(VideoWidth, VideoHeight, 1.0);

            LogService.Info($"[pvnc-client] Connected: {VideoWidth}x{VideoHeight}");

            // Allocate the single persistent WriteableBitmap on the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _fb = new WriteableBitmap(VideoWidth, VideoHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Bgra32, null);
            });

            // Fire-and-forget: read errors come back only through StreamEnded, never through this
            // method's result.
            _ = Task.Run(() => ReadLoop(response, _cts.Token));
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error($"[pvnc-client] Connect error: {ex.Message}");
            _session?.Error(ex.Message);
            StreamEnded?.Invoke(ex.Message);
            return false;
        }
    }

    private async Task ReadLoop(HttpResponseMessage response, CancellationToken ct)
    {
        long totalBytes = 0;
        int frameCount = 0;

        int secFrames = 0, secRects = 0;
        long secBytes = 0;
        var secStart = DateTime.Now;

        // PER-READ STALL WATCHDOG: pseudo-VNC is DELTA-ONLY — a frame is sent
        // only when something changes. A connection that literally DROPS leaves
        // the OLD socket open: ReadAsync blocks forever, ESTABLISHED, no error.
        // Cancelling here tears the response down and the reconnect loop
        // rebuilds it.
        const int pvncStallSeconds = 12;

        try
        {
            var net = await response.Content.ReadAsStreamAsync(ct);
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var stallTimer = new System.Threading.Timer(_ =>
            {
                // Cancelling can race the disposal of stallCts when the loop exits, so the
                // exception is swallowed.
                try { stallCts.Cancel(); } catch { }
            }, null, TimeSpan.FromSeconds(pvncStallSeconds), System.Threading.Timeout.InfiniteTimeSpan);
            var rct = stallCts.Token;
            // Checks only the external token; a stall cancels rct instead, and that surfaces as
            // OperationCanceledException from the pending read.
            while (!ct.IsCancellationRequested)
            {
                var rectCount = await ReadU16BeAsync(net, rct);
                // Only EOF on the rect_count word counts as a clean end; EOF inside the rect
                // header yields -1 fields that still reach the length check.
                if (rectCount < 0) break;           // clean EOF
                // Re-arms the stall timer on each frame header, so the 12s only counts silence
                // between reads.
                stallTimer.Change(TimeSpan.FromSeconds(pvncStallSeconds), System.Threading.Timeout.InfiniteTimeSpan);

                // 0-rect frame signals "no change" — server skips these, but
                // tolerate them defensively.
                if (rectCount == 0)
                {
                    frameCount++; secFrames++;
                    continue;
                }

                for (int i = 0; i < rectCount; i++)
                {
                    var x       = await ReadU16BeAsync(net, rct);
                    var y       = await ReadU16BeAsync(net, rct);
                    var w       = await ReadU16BeAsync(net, rct);
                    var h       = await ReadU16BeAsync(net, rct);
                    // A u32 length above int.MaxValue becomes negative after this cast, and the
                    // range check below rejects it.
                    var jpegLen = (int)await ReadU32BeAsync(net, rct);
                    // Framing never legitimately approaches 32 MiB for one rect
                    // (a 4K full-screen JPEG is < 2 MiB). An absurd length means
                    // we have LOST FRAME ALIGNMENT with the server; continuing
                    // would decode garbage, so we tear the stream down.
                    if (jpegLen <= 0 || jpegLen > 32 * 1024 * 1024)
                    {
                        LogService.Warn($"[pvnc-client] implausible jpeg_len={jpegLen} — tearing down");
                        StreamEnded?.Invoke("bad framing");
                        return;
                    }

                    var jpeg = new byte[jpegLen];
                    int read = 0;
                    while (read < jpegLen)
                    {
                        var n = await net.ReadAsync(jpeg.AsMemory(read, jpegLen - read), rct);
                        if (n == 0)
                        {
                            // EOF mid-jpeg: framing is broken — abort rather
                            // than publishing a half frame and desyncing.
                            StreamEnded?.Invoke("EOF mid-jpeg");
                            return;
                        }
                        read += n;
                        // Body bytes are progress too — re-arm.
                        stallTimer.Change(TimeSpan.FromSeconds(pvncStallSeconds), System.Threading.Timeout.InfiniteTimeSpan);
                    }

                    totalBytes += jpegLen;
                    secBytes += jpegLen;
                    secRects++;

                    // Rects are applied one after another, each waiting for its UI-thread write,
                    // so the rects of a frame land in wire order.
                    await ApplyRectAsync(jpeg, x, y, w, h);
                }

                // The same bitmap instance is raised on every frame, so handlers see the buffer
                // that later rects keep writing into.
                if (_fb != null)
                {
                    var fb = _fb;
                    // BeginInvoke does not wait for the UI thread, so the next frame's rects can
                    // be written before this handler runs.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() => FrameReady?.Invoke(fb)));
                }

                _session?.Frame(0);
                frameCount++;
                secFrames++;

                // 1s diag — frames, rects and bytes received in the last second.
                if ((DateTime.Now - secStart).TotalSeconds >= 1.0)
                {
                    LogService.Info($"[pvnc-client] 1s: frames={secFrames} rects={secRects} bytes={secBytes/1024}KB (total={totalBytes/1024}KB)");
                    secFrames = 0; secRects = 0; secBytes = 0;
                    secStart = DateTime.Now;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Tells a requested close apart from a watchdog stall, since both raise the same
            // exception type.
            if (ct.IsCancellationRequested) LogService.Info("[pvnc-client] cancelled (closing)");
            else LogService.Warn($"[pvnc-client] read STALLED >{pvncStallSeconds}s (half-open connection) — reconnecting");
        }
        catch (IOException ex) { LogService.Warn($"[pvnc-client] IO: {ex.Message}"); }
        catch (Exception ex) { LogService.Error($"[pvnc-client] read error: {ex.GetType().Name}: {ex.Message}"); }
        // Disposing the response also disposes its network stream and releases the connection.
        finally { response.Dispose(); }

        // Host loop ended without us cancelling (host restart / session drop / the
        // server tore the stream down): fire StreamEnded so StreamSession drops to
        // disconnected and its reconnect loop re-dials with a fresh token.
        LogService.Info($"[pvnc-client] Stream ended: {frameCount} frames, {totalBytes / 1024}KB");
        // This runs after every exit from the try except the framing aborts, which return early
        // with their own reason.
        StreamEnded?.Invoke("Stream ended");
    }

    /// <summary>
    /// Decodes a JPEG off the UI thread and copies the decoded BGRA pixels into
    /// the framebuffer at (x, y) on the UI thread.
    /// </summary>
    private async Task ApplyRectAsync(byte[] jpeg, int x, int y, int w, int h)
    {
        // 1) Decode OFF the UI thread (decode-only, not touching _fb).
        var (pixels, pw, ph) = await Task.Run(() =>
        {
            using var ms = new MemoryStream(jpeg);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = ms;
            // OnLoad decodes everything inside EndInit, so the MemoryStream can be disposed as
            // soon as the lambda returns.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // This assumes 4 bytes per pixel in the decoded image, matching the Bgra32
            // framebuffer.
            var stride = bmp.PixelWidth * 4;
            var buffer = new byte[stride * bmp.PixelHeight];
            bmp.CopyPixels(buffer, stride, 0);
            return (buffer, bmp.PixelWidth, bmp.PixelHeight);
        });

        // 2) WritePixels on the UI thread, clamped to the framebuffer.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (_fb == null) return;
            try
            {
                // The decoded size can differ from the header w/h, so the copy takes the smallest
                // of header size, decoded size and the space left in the framebuffer. Example:
                // x=1800 on a 1920-wide fb with w=200 gives clampW=120.
                var clampW = Math.Min(Math.Min(w, pw), _fb.PixelWidth - x);
                var clampH = Math.Min(Math.Min(h, ph), _fb.PixelHeight - y);
                // A rect that starts at or past the framebuffer edge has a non-positive clamp and
                // is dropped.
                if (clampW <= 0 || clampH <= 0) return;
                // The source stride is the full decoded row (pw*4), so a clamped copy still reads
                // each row from the right offset.
                _fb.WritePixels(
                    new Int32Rect(0, 0, clampW, clampH),
                    pixels,
                    pw * 4,
                    x, y);
            }
            catch (Exception wpEx)
            {
                LogService.Warn($"[pvnc-client] WritePixels({x},{y},{w},{h} / decoded {pw}x{ph} / fb {_fb?.PixelWidth}x{_fb?.PixelHeight}): {wpEx.Message}");
            }
        });
    }

    private static async Task<int> ReadU16BeAsync(Stream s, CancellationToken ct)
    {
        var buf = new byte[2];
        int n = 0;
        while (n < 2)
        {
            var r = await s.ReadAsync(buf.AsMemory(n, 2 - n), ct);
            if (r == 0) return -1;
            n += r;
        }
        // Big-endian: bytes 0x01 0x2C give (1 << 8) | 44 = 300. The result is at most 65535, so -1
        // can only mean EOF.
        return (buf[0] << 8) | buf[1];
    }

    private static async Task<uint> ReadU32BeAsync(Stream s, CancellationToken ct)
    {
        var buf = new byte[4];
        int n = 0;
        while (n < 4)
        {
            var r = await s.ReadAsync(buf.AsMemory(n, 4 - n), ct);
            // Returns 0 on EOF, which the caller's jpegLen <= 0 check turns into a teardown
            // instead of a decode.
            if (r == 0) return 0;
            n += r;
        }
        return ((uint)buf[0] << 24) | ((uint)buf[1] << 16) | ((uint)buf[2] << 8) | buf[3];
    }

    /// <summary>
    /// Bare TCP connect probe to the peer's :28185 (the agent's screen/control
    /// listener). This exists because the HTTP preflight immediately after it
    /// uses a 1500ms timeout, and that 1500ms is the CONNECT timeout whenever the
    /// peer's TCP:28185 is not reachable — e.g. a perimeter firewall DROPs TCP.
    /// Without this probe, EVERY pVNC Connect then burns a full 1.5s preflight
    /// before falling back to the server route. A failed probe skips the
    /// preflight entirely. 500ms is generous for same-subnet (~1ms) yet much
    /// smaller than the failure cost it replaces.
    /// </summary>
    private static async Task<(bool Ok, string Reason)> TcpProbeAsync(string baseUrl, TimeSpan timeout, CancellationToken ct)
    {
        string host;
        int port;
        try
        {
            var u = new Uri(baseUrl);
            host = u.Host;
            // Uri gives -1 only when the scheme has no default port; then 28185 is used.
            port = u.Port > 0 ? u.Port : 28185;
        }
        catch (Exception ex)
        {
            return (false, "badurl: " + ex.Message);
        }

        try
        {
            using var tcp = new System.Net.Sockets.TcpClient { NoDelay = true };
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(timeout);
            // The connection is closed as soon as it opens; only reachability is checked.
            await tcp.ConnectAsync(host, port, probeCts.Token);
            return (true, $"ok ({host}:{port})");
        }
        catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
        {
            return (false, $"refused ({host}:{port}) — :{port} isn't listening on target (old binary?)");
        }
        catch (OperationCanceledException)
        {
            return (false, $"timeout ({host}:{port} after {timeout.TotalMilliseconds:F0} ms) — WG tunnel down or firewall DROP");
        }
        catch (Exception ex)
        {
            return (false, "error: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static string Truncate(string s, int max)
        => string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s.Substring(0, max) + "...";

    private static int ParseHeader(HttpResponseMessage resp, string name, int fallback)
    {
        if (resp.Headers.TryGetValues(name, out var vals))
            if (int.TryParse(vals.FirstOrDefault(), out var v)) return v;
        return fallback;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first stops ReadLoop and any pending request before the HttpClient is
        // disposed.
        _cts?.Cancel();
        _http?.Dispose();
        _cts?.Dispose();
        LogService.Info("[pvnc-client] Disposed");
    }
}
