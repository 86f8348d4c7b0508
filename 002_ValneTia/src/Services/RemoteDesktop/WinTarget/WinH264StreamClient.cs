using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ValneTia.Domain.Net;
using ValneTia.Services;
using ValneTia.Services.RemoteDesktop.Common;

namespace ValneTia.Services.RemoteDesktop.WinTarget;

/// <summary>
/// H264 stream client — connects to forward H264 NALU bytes to ffmpeg
/// and receives decoded BGRA frames via WinH264Decoder events.
/// </summary>
public class WinH264StreamClient : IVideoStreamClient
{
    private readonly string _serverUrl;
    private readonly string _accessKey;
    private HttpClient? _httpClient;
    private WinH264Decoder? _decoder;
    private CancellationTokenSource? _cts;
    private bool _disposed;
    private readonly StreamSessionLog? _session;

    /// <summary>Decoded video frames — subscribe to render on screen.</summary>
    public event Action<BitmapSource>? FrameReady;
    public event Action<string>? StreamEnded;

    /// <summary>Video dimensions (resolution of the decoded frames).</summary>
    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }

    /// <summary>Actual screen dimensions (for coordinate mapping).</summary>
    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }

    /// <summary>Video scale factor reported by the server.</summary>
    public float VideoScale { get; private set; }

    /// <summary>
    /// The UTC wall time (ms) the source captured the last keyframe decoded,
    /// embedded in its bitstream as an SEI. Used to measure *decoded* lag,
    /// tagged to the frame the way it was actually captured. -1 until the
    /// first keyframe decodes.
    /// </summary>
    public long LastSeiUtcMs => _decoder?.LastSeiUtcMs ?? -1;

    public WinH264StreamClient(string serverUrl, string accessKey,
                                StreamSessionLog? session = null)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _accessKey = accessKey;
        _session = session;
    }

    /// <summary>
    /// Diagnostic override: force this connection through the server path
    /// and pass the value on as the `tunnel` query parameter. When set, the
    /// mesh-direct attempt is skipped. Null = normal flow. Must be set
    /// BEFORE ConnectAsync.
    /// </summary>
    public string? ForceTunnel { get; set; }

    /// <summary>
    /// Set true after ConnectAsync returns false and the failure was a
    /// server 503 "busy: admission refused" — a capacity rejection from a
    /// loaded server, NOT a target/agent outage. Callers use this to stop
    /// retrying *through the server* and go mesh/service (LAN) only;
    /// connecting to another device is free and should proceed.
    /// </summary>
    public bool LastFailWasBusy { get; private set; }

    public async Task<bool> ConnectAsync(string deviceId, int boxSize = 1000, int bitrate = 4000000, double keyframeIntervalSec = 2.0, string? directBaseUrl = null, CancellationToken externalCt = default)
    {
        // Cleared on every attempt so a busy result from an earlier call never leaks into this
        // one.
        LastFailWasBusy = false;
        // Linked so either the caller's token or Dispose stops the connect and the read loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        _httpClient = AiHttpClientFactory.Create();
        _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessKey);
        _httpClient.DefaultRequestHeaders.Add("X-ValneTia-Device-Id", deviceId);

        // Invariant culture keeps the decimal point a dot, so 2.5 is sent as "2.5" on any locale;
        // "0.##" drops trailing zeros, giving "2" for 2.0.
        var kfStr = keyframeIntervalSec.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var queryParams = $"box_size={boxSize}&bitrate={bitrate}&keyframe_interval={kfStr}";
        var tunnelParam = string.IsNullOrEmpty(ForceTunnel) ? "" : $"&tunnel={ForceTunnel}";
        var serverUrl = $"{_serverUrl}/remote/{deviceId}/h264?{queryParams}{tunnelParam}";
        System.Net.Http.HttpResponseMessage? response = null;
        // Stays the server URL unless the direct request succeeds; it is only used for logging and
        // the session log.
        var usedUrl = serverUrl;

        // Mesh-direct first; only the bytes use this path. Fall back to the
        // server stream on ANY direct failure.
        if (!string.IsNullOrEmpty(directBaseUrl) && string.IsNullOrEmpty(ForceTunnel))
        {
            // The direct URL carries no tunnel parameter, since any forced tunnel skips this
            // branch.
            var directUrl = directBaseUrl.TrimEnd('/') + "/screen/h264?" + queryParams;
            // Cheap TCP probe first — a refused/timed-out connect fails within
            // the 500ms budget instead of waiting out the HttpClient timeout.
            var (tcpOk, tcpDetail) = await TcpProbeAsync(directBaseUrl, TimeSpan.FromMilliseconds(500), _cts.Token);
            // The probe result is logged before the branch so both outcomes show which check
            // decided the path.
            LogService.Info($"[win-h264-client] Trying DIRECT: {directUrl} (tcp-probe: {tcpDetail})");
            if (!tcpOk)
            {
                LogService.Warn($"[win-h264-client] DIRECT skipped — TCP unreachable ({tcpDetail}). Falling back to server.");
            }
            else try
            {
                // 1.5s cap for the direct request; the server path keeps the
                // client's default timeout.
                using var directCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // The direct request gets 1.5 s on top of the 500 ms probe, so a dead direct path
                // costs about 2 s before the server is tried.
                directCts.CancelAfter(TimeSpan.FromMilliseconds(1500));
                // Elapsed time here is for logging only; the timeout itself comes from directCts.
                var t0 = DateTime.Now;
                response = await _httpClient.GetAsync(directUrl, HttpCompletionOption.ResponseHeadersRead, directCts.Token);
                var elapsed = (DateTime.Now - t0).TotalMilliseconds;
                if (response.IsSuccessStatusCode)
                {
                    usedUrl = directUrl;
                    LogService.Info($"[win-h264-client] DIRECT path OK ({elapsed:F0} ms) — bypassing server/FRP");
                }
                else
                {
                    string body = string.Empty;
                    // A failure reading the error body must not cancel the fallback, so it is
                    // swallowed and the body stays empty.
                    try { body = await response.Content.ReadAsStringAsync(); } catch { }
                    LogService.Warn($"[win-h264-client] DIRECT {(int)response.StatusCode} in {elapsed:F0} ms: {Truncate(body, 200)}");
                    // Disposed and nulled so the ??= below sends the server request instead of
                    // reusing a failed response.
                    response.Dispose();
                    response = null;
                }
            }
            catch (Exception ex)
            {
                LogService.Warn($"[win-h264-client] DIRECT failed ({ex.GetType().Name}: {ex.Message}) — falling back to server");
            }
        }
        else
        {
            LogService.Info("[win-h264-client] No mesh IP for peer — going straight to server");
        }

        // Server fallback — any direct failure re-runs on the server.
        LogService.Info("[win-h264-client] Connecting: " + usedUrl);
        _session?.Open(usedUrl);

        try
        {
            // A non-null response here always means the direct request succeeded; otherwise this
            // sends the server request with the client's default timeout.
            response ??= await _httpClient.GetAsync(serverUrl, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                LogService.Error($"[win-h264-client] HTTP {(int)response.StatusCode}: {body}");
                _session?.Error($"HTTP {(int)response.StatusCode}: {body}");
                // Busy only when the status is 503 and the body contains "busy"; any other failure
                // leaves the flag false so callers keep retrying through the server.
                LastFailWasBusy = response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                    && body.Contains("busy");
                StreamEnded?.Invoke(ValneTia.Services.RemoteDesktop.Common.StreamHttpError.Describe((int)response.StatusCode, body));
                response.Dispose();
                return false;
            }

            // Parse dimensions from response headers
            VideoWidth = ParseHeader(response, "X-Video-Width", 1920);
            VideoHeight = ParseHeader(response, "X-Video-Height", 1080);
            ScreenWidth = ParseHeader(response, "X-Screen-Width", 1920);
            ScreenHeight = ParseHeader(response, "X-Screen-Height", 1080);
            VideoScale = ParseHeaderFloat(response, "X-Video-Scale", 0.5f);

            LogService.Info($"[win-h264-client] Connected: video={VideoWidth}x{VideoHeight}, " +
                $"screen={ScreenWidth}x{ScreenHeight}, scale={VideoScale}");
            _session?.Connected(VideoWidth, VideoHeight, VideoScale);

            // Start ffmpeg decoder
            _decoder = new WinH264Decoder(VideoWidth, VideoHeight);
            // The frame handler is attached before Start so no decoded frame is missed.
            _decoder.FrameDecoded += (frame) => { _session?.Frame(0); FrameReady?.Invoke(frame); };
            // A decoder error raises StreamEnded here, and the read loop raises it again when it
            // ends, so owners may see two notices for one failure.
            _decoder.Error += (err) => { LogService.Error("[win-h264-client] Decoder error: " + err); _session?.Error("decoder: " + err); StreamEnded?.Invoke(err); };

            if (!_decoder.Start())
            {
                StreamEnded?.Invoke("Failed to start ffmpeg decoder");
                response.Dispose();
                return false;
            }

            // Read stream in background — feed H264 data to ffmpeg
            _ = Task.Run(() => ReadStreamLoop(response, _cts.Token));

            return true;
        }
        catch (Exception ex)
        {
            LogService.Error("[win-h264-client] Connect error: " + ex.Message);
            StreamEnded?.Invoke(ex.Message);
            return false;
        }
    }

    private async Task ReadStreamLoop(HttpResponseMessage response, CancellationToken ct)
    {
        // Stall watchdog window: silence since the last successful read.
        const int StallSeconds = 12;
        long totalBytes = 0;
        DateTime startTime = DateTime.Now;
        DateTime lastFrameTime = DateTime.Now;
        bool staleChecked = false;
        // Per-second counters, reset after each throughput log line.
        int secChunks = 0;
        long secBytes = 0;
        int secFrames = 0;
        long maxReadGapMs = 0; // longest gap between successful stream.Read()s this second
        var secStart = DateTime.Now;
        var lastReadAt = DateTime.Now;

        // If the decoder reports any frame, this client is progressing — push
        // the stale deadline out by counting that as progress.
        Action<BitmapSource>? frameProgress = null;
        if (_decoder != null)
        {
            // Runs on the decoder's thread, so secFrames is incremented with Interlocked while the
            // loop resets it with plain writes.
            frameProgress = _ =>
            {
                lastFrameTime = DateTime.Now;
                // A new frame re-arms the no-frame check so a later stall is caught again.
                staleChecked = false;
                Interlocked.Increment(ref secFrames);
            };
            _decoder.FrameDecoded += frameProgress;
        }

        try
        {
            var stream = await response.Content.ReadAsStreamAsync(ct);
            // A 32 KB buffer; the no-frame check below also waits until more than this many bytes
            // have arrived.
            var buf = new byte[32768];

            // Stall watchdog — a connected-but-silent connection (target
            // wedged, half-open network) would otherwise block ReadAsync
            // forever. The deadline is re-armed after every successful read,
            // so it measures silence since the last progress.
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One-shot timer that cancels the read; each successful read pushes it back by
            // StallSeconds.
            using var stallTimer = new Timer(_ =>
            {
                try { stallCts.Cancel(); } catch { }
            }, null, TimeSpan.FromSeconds(StallSeconds), Timeout.InfiniteTimeSpan);
            // outer loop lets exceptions and breaks fall through to cleanup

            while (!ct.IsCancellationRequested)
            {
                var readStart = DateTime.Now;
                var bytesRead = await stream.ReadAsync(buf, 0, buf.Length, stallCts.Token);
                var gap = (long)(DateTime.Now - readStart).TotalMilliseconds;
                if (gap > maxReadGapMs) maxReadGapMs = gap;
                // Zero bytes means the server closed the stream cleanly.
                if (bytesRead <= 0)
                {
                    LogService.Warn($"[win-h264-client] Read returned {bytesRead} — stream EOF after {totalBytes/1024}KB");
                    break; // fall through to cleanup + StreamEnded
                }
                totalBytes += bytesRead;
                secBytes += bytesRead;
                secChunks++;
                lastReadAt = DateTime.Now;
                // Progress: push the stall deadline out another window.
                stallTimer.Change(TimeSpan.FromSeconds(StallSeconds), Timeout.InfiniteTimeSpan);

                // Feed H264 data to ffmpeg
                _decoder?.FeedData(buf, 0, bytesRead);
                _session?.BytesIn(bytesRead);

                // Log throughput every second
                if ((DateTime.Now - secStart).TotalSeconds >= 1.0)
                {
                    LogService.Info($"[win-h264-client] 1s: chunks={secChunks} bytes={secBytes/1024}KB " +
                        $"frames={secFrames} maxReadGap={maxReadGapMs}ms (total={totalBytes/1024}KB)");
                    secChunks = 0; secBytes = 0; secFrames = 0; maxReadGapMs = 0;
                    secStart = DateTime.Now;
                }

                // Set stale flag if no frame for 6+ seconds after receiving stream data
                if (!staleChecked && totalBytes > 32768 && (DateTime.Now - lastFrameTime).TotalSeconds > 6)
                {
                    staleChecked = true;
                    LogService.Warn($"[win-h264-client] No frame decoded in {(DateTime.Now - lastFrameTime).TotalSeconds:F1}s — reconnecting");
                    break; // fall through to cleanup + StreamEnded → reconnect
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The caller's token or Dispose means a normal close; otherwise only the stall timer
            // can have cancelled the read.
            if (ct.IsCancellationRequested)
            {
                LogService.Info("[win-h264-client] Stream read cancelled (closing)");
            }
            else
            {
                LogService.Warn($"[win-h264-client] read STALLED >{StallSeconds}s (half-open connection) — reconnecting");
            }
        }
        catch (IOException ex)
        {
            // Mid-stream socket close = target dropped. Not an error; reconnect handles it.
            LogService.Warn("[win-h264-client] IO error (target dropped): " + ex.Message);
        }
        catch (Exception ex)
        {
            LogService.Error("[win-h264-client] Stream read error: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Detached so the decoder stops updating this finished loop's locals.
            if (_decoder != null && frameProgress != null) _decoder.FrameDecoded -= frameProgress;
            // Disposing the response also disposes its stream and releases the connection.
            response.Dispose();
        }

        // Fall through: always log the end + notify owner
        var totalElapsed = (DateTime.Now - startTime).TotalSeconds;
        var lastRead = (DateTime.Now - lastReadAt).TotalSeconds;
        LogService.Info($"[win-h264-client] Stream ended: {totalBytes/1024}KB in {totalElapsed:F1}s (last read {lastRead:F1}s ago)");
        // Every exit path, including errors and stalls, reaches this single StreamEnded.
        StreamEnded?.Invoke("Stream ended");
    }

    /// <summary>
    /// Pre-flight TCP reachability probe. Fails fast instead of letting
    /// HttpClient wait out its timeout on a refused/silent connect. Caller
    /// decides whether to proceed based on the result: connect OK = listener
    /// exists AND is accepting; refused = nothing listening on that port;
    /// timeout = packets going nowhere (firewall DROP, tunnel down, etc.).
    /// </summary>
    private static async Task<(bool ok, string detail)> TcpProbeAsync(string baseUrl, TimeSpan timeout, CancellationToken ct)
    {
        string host;
        int port;
        try
        {
            var u = new Uri(baseUrl);
            host = u.Host;
            // A URL with no usable port falls back to 28185.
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
            // The timeout only cancels the probe; the caller's token still ends it earlier.
            probeCts.CancelAfter(timeout);
            // A completed connect is closed right away by the using; only reachability is tested.
            await tcp.ConnectAsync(host, port, probeCts.Token);
            return (true, $"ok ({host}:{port})");
        }
        catch (System.Net.Sockets.SocketException se) when (se.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
        {
            // Refused means the host answered but nothing listens on the port, as opposed to the
            // timeout case below.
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

    /// <summary>Trim long bodies for a single-line log.</summary>
    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // 200 characters of a longer body become the first 200 followed by "...".
        return s.Length <= max ? s : s.Substring(0, max) + "...";
    }

    private static int ParseHeader(HttpResponseMessage resp, string name, int fallback)
    {
        if (resp.Headers.TryGetValues(name, out var vals) &&
            int.TryParse(vals.FirstOrDefault(), out var v)) return v;
        return fallback;
    }

    private static float ParseHeaderFloat(HttpResponseMessage resp, string name, float fallback)
    {
        if (resp.Headers.TryGetValues(name, out var vals) &&
            float.TryParse(vals.FirstOrDefault(), System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
        return fallback;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first ends the background read loop before the decoder and client it uses are
        // disposed.
        _cts?.Cancel();
        _decoder?.Dispose();
        _httpClient?.Dispose();
        // Disposed after Cancel; _disposed makes a second Dispose do nothing.
        _cts?.Dispose();
        LogService.Info("[win-h264-client] Disposed");
    }
}
