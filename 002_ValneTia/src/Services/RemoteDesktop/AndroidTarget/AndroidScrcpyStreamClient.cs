/*
 * Streams an Android device's screen over HTTP and turns the raw video body into decoded frames.
 * ConnectAsync sends an authenticated GET, reads the video and screen sizes from the response
 * headers, and starts an AndroidScrcpyDecoder at the video size. It then hands the still-open
 * response to ReadStreamLoop on a background task, which feeds each body chunk to the decoder;
 * decoded frames are relayed as FrameReady. The linked CancellationTokenSource created in
 * ConnectAsync is shared with that loop, and Dispose cancels it to stop reading. StreamEnded
 * reports connect failures, decoder errors and the end of the read loop.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ValneTia.Domain.Net;

namespace ValneTia.Services.RemoteDesktop.AndroidTarget
{
    /// <summary>
    /// Android 端 scrcpy-server 视频流客户端。
    /// 接收视频裸流，用 ffmpeg 解码后通过 FrameReady 事件推送帧。
    /// </summary>
    public class AndroidScrcpyStreamClient : Common.IVideoStreamClient, IDisposable
    {
        public event Action<BitmapSource>? FrameReady;
        public event Action<string>? StreamEnded;

        /// <summary>
        /// These sizes stay 0 until a successful response; missing or unparsable headers fall back
        /// to 1080x1920 with scale 0.5.
        /// </summary>
        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }
        public int ScreenWidth { get; private set; }
        public int ScreenHeight { get; private set; }
        public float VideoScale { get; private set; }

        /// <summary>
        /// 最近一次解码出的视频帧携带的 SEI 时间戳。
        /// 返回 -1 表示还没收到任何带戳帧。
        /// </summary>
        public long LastSeiUtcMs => _decoder?.LastSeiUtcMs ?? -1;

        private readonly string _serverUrl;
        private readonly string _accessKey;
        private HttpClient? _httpClient;
        private AndroidScrcpyDecoder? _decoder;
        private CancellationTokenSource? _cts;
        private bool _disposed;
        private readonly StreamSessionLog? _session;

        public AndroidScrcpyStreamClient(string serverUrl, string accessKey, StreamSessionLog? session = null)
        {
            _serverUrl = serverUrl.TrimEnd('/');
            _accessKey = accessKey;
            _session = session;
        }

        /// <summary>
        /// 连接到 scrcpy 视频流。
        /// HTTP GET /remote/{id}/scrcpy?box_size=&bitrate=&keyframe_interval= 拿裸流 body，
        /// 启动 ffmpeg 解码，返回响应头的 video/screen 尺寸便于调用方初始化触控坐标映射。
        /// </summary>
        /// <param name="bitrate">视频编码比特率（bps）。</param>
        /// <param name="keyframeIntervalSec">关键帧间隔（秒）。</param>
        public async Task<bool> ConnectAsync(string deviceId, int boxSize = 1000,
            int bitrate = 4000000, double keyframeIntervalSec = 2.0,
            CancellationToken externalCt = default)
        {
            // Linking means cancelling either externalCt or calling Dispose aborts the pending GET
            // and the read loop started later.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
            _httpClient = AiHttpClientFactory.Create(default(TimeSpan?));
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", _accessKey);

            // Invariant culture with "0.##" keeps a dot separator on any locale: 2.0 gives "2",
            // 1.5 gives "1.5", 0.333 gives "0.33".
            var kfStr = keyframeIntervalSec.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture);
            var url = $"{_serverUrl}/remote/{deviceId}/scrcpy"
                    + $"?box_size={boxSize}&bitrate={bitrate}&keyframe_interval={kfStr}";
            LogService.Info($"[scrcpy-client] Connecting: {url}");
            _session?.Open(url);

            try
            {
                // ResponseHeadersRead：拿到响应头就返回，Body 可以持续读取
                var response = await _httpClient.GetAsync(url,
                    HttpCompletionOption.ResponseHeadersRead, _cts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    // The body of a failed response is read as text for the log; the response is
                    // disposed before returning false.
                    var error = await response.Content.ReadAsStringAsync();
                    LogService.Error($"[scrcpy-client] HTTP {(int)response.StatusCode}: {error}");
                    _session?.Error($"HTTP {(int)response.StatusCode}: {error}");
                    // StreamEnded is raised alongside the false return, so event subscribers also
                    // learn the status code.
                    StreamEnded?.Invoke($"HTTP {(int)response.StatusCode}");
                    response.Dispose();
                    return false;
                }

                // 解析响应头；video_width/height 是裁剪+缩放后的最终视频尺寸
                VideoWidth = ParseHeader(response, "X-Video-Width", 1080);
                VideoHeight = ParseHeader(response, "X-Video-Height", 1920);
                ScreenWidth = ParseHeader(response, "X-Screen-Width", 1080);
                ScreenHeight = ParseHeader(response, "X-Screen-Height", 1920);
                // The scale is parsed with invariant culture, so "0.5" is read the same on every
                // locale.
                VideoScale = ParseHeaderFloat(response, "X-Video-Scale", 0.5f);

                LogService.Info($"[scrcpy-client] Connected: video={VideoWidth}x{VideoHeight}, " +
                    $"screen={ScreenWidth}x{ScreenHeight}, scale={VideoScale}");
                _session?.Connected(VideoWidth, VideoHeight, VideoScale);

                // 启动 ffmpeg 解码器，输出尺寸 = 裁剪+缩放后的视频分辨率（响应头给出）
                _decoder = new AndroidScrcpyDecoder(VideoWidth, VideoHeight);
                // Besides this relay, ReadStreamLoop adds its own handler to the same event to
                // time and count frames.
                _decoder.FrameDecoded += frame =>
                {
                    _session?.Frame(0);
                    FrameReady?.Invoke(frame);
                };
                // A decoder error only raises StreamEnded; it does not cancel the read loop, which
                // keeps feeding data until it exits on its own.
                _decoder.Error += err =>
                {
                    LogService.Error($"[scrcpy-client] Decoder error: {err}");
                    _session?.Error($"decoder: {err}");
                    StreamEnded?.Invoke(err);
                };
                // When the decoder fails to start, the HTTP response is disposed and no read loop
                // is started.
                if (!_decoder.Start())
                {
                    StreamEnded?.Invoke("Failed to start ffmpeg decoder");
                    response.Dispose();
                    return false;
                }

                // 后台持续读取 body
                _ = Task.Run(() => ReadStreamLoop(response, _cts.Token));

                // True only means headers arrived and ffmpeg started; frames arrive later through
                // FrameReady while the background loop runs.
                return true;
            }
            catch (Exception ex)
            {
                // Cancellation of the GET through externalCt also lands here and is reported as a
                // failed connect.
                LogService.Error($"[scrcpy-client] Connect error: {ex.Message}");
                StreamEnded?.Invoke(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Owns the response from here on: reads the body until cancellation, EOF, an exception or
        /// a decode stall, then disposes the response and raises StreamEnded once.
        /// </summary>
        private async Task ReadStreamLoop(HttpResponseMessage response, CancellationToken ct)
        {
            long totalBytes = 0;
            var startTime = DateTime.Now;

            // ── 流式卡顿监控 ──
            // 每秒统计读取块数、字节数、解码帧数和最大单次读取间隔；
            // 解码器连续 3s 没出帧则结束读取。
            var lastFrameTime = DateTime.Now;
            bool staleChecked = false;    // 一次性检测，不反复报错
            int secChunks = 0, secFrames = 0;
            long secBytes = 0;
            long maxReadGapMs = 0;
            var secStart = DateTime.Now;
            var lastReadAt = DateTime.Now;

            // 通过解码器帧事件捕获到达时间（FrameReady 由 ffmpeg 解出来后触发）
            Action<BitmapSource> onFrameDecoded = _ => { lastFrameTime = DateTime.Now; staleChecked = false; Interlocked.Increment(ref secFrames); };
            // The handler resets lastFrameTime on every decoded frame; secFrames uses Interlocked
            // because it is changed from the decoder event rather than from this loop.
            if (_decoder != null)
                _decoder.FrameDecoded += onFrameDecoded;

            try
            {
                var stream = await response.Content.ReadAsStreamAsync(ct);
                // One 32 KB buffer is reused; the decoder receives only the first n bytes of each
                // read.
                var buf = new byte[32 * 1024];  // 32KB 读缓冲
                while (!ct.IsCancellationRequested)
                {
                    var readStart = DateTime.Now;
                    var n = await stream.ReadAsync(buf, 0, buf.Length, ct);
                    // readGap is how long ReadAsync waited for data; the largest gap in each
                    // one-second window is logged to spot network stalls.
                    var readGap = (long)(DateTime.Now - readStart).TotalMilliseconds;
                    if (readGap > maxReadGapMs) maxReadGapMs = readGap;

                    // A zero-byte read means the server closed the body.
                    if (n <= 0)
                    {
                        LogService.Warn($"[scrcpy-client] Read returned {n} — stream EOF after {totalBytes / 1024}KB");
                        break;
                    }
                    totalBytes += n;
                    secBytes += n;
                    secChunks++;
                    lastReadAt = DateTime.Now;
                    // Chunks are passed to the decoder in arrival order; the decoder works on the
                    // byte stream, not on read boundaries.
                    _decoder?.FeedData(buf, 0, n);
                    _session?.BytesIn(n);

                    // 每秒输出一次吞吐量
                    if ((DateTime.Now - secStart).TotalSeconds >= 1.0)
                    {
                        // Logged once a window reaches a second, then all window counters reset;
                        // e.g. 40 chunks totalling 300 KB with 30 frames in 1.02 s logs those
                        // figures and starts a new window.
                        LogService.Info($"[scrcpy-client] 1s: chunks={secChunks} bytes={secBytes / 1024}KB " +
                            $"frames={secFrames} maxReadGap={maxReadGapMs}ms (total={totalBytes / 1024}KB)");
                        secChunks = 0; secBytes = 0; secFrames = 0; maxReadGapMs = 0;
                        secStart = DateTime.Now;
                    }

                    // 流停滞检测：解码器超过 3s 没出帧 → body 读取正常但解码卡死
                    if (!staleChecked && totalBytes > 32 * 1024 &&
                        (DateTime.Now - lastFrameTime).TotalSeconds > 3.0)
                    {
                        // Reached only after more than 32 KB has arrived and over 3 s has passed
                        // since the last decoded frame, or since the loop began if none came; e.g.
                        // 40 KB read 3.5 s in with no frame ends the loop.
                        staleChecked = true;
                        LogService.Warn($"[scrcpy-client] No frame decoded in {(DateTime.Now - lastFrameTime).TotalSeconds:F1}s — reconnecting");
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from Dispose or the caller's token.
                LogService.Info("[scrcpy-client] Stream read cancelled");
            }
            catch (IOException ioex)
            {
                // 对端中断，降级为 Warn 低噪音。
                LogService.Warn($"[scrcpy-client] IO error (target dropped): {ioex.Message}");
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and, like every other exit, still reach the
                // StreamEnded call below.
                LogService.Error($"[scrcpy-client] Stream read error: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Removing the handler stops the decoder from referencing this loop's locals after
                // it ends.
                if (_decoder != null)
                    _decoder.FrameDecoded -= onFrameDecoded;
                // Disposing the response also disposes its body stream and releases the connection.
                response.Dispose();
            }

            // Elapsed time and time since the last successful read are logged to tell an idle
            // stall from an abrupt drop.
            var elapsed = (DateTime.Now - startTime).TotalSeconds;
            var sinceLastRead = (DateTime.Now - lastReadAt).TotalSeconds;
            LogService.Info($"[scrcpy-client] Stream ended: {totalBytes / 1024}KB in {elapsed:F1}s (last read {sinceLastRead:F1}s ago)");
            StreamEnded?.Invoke("Stream ended");
        }

        /// <summary>
        /// Reads only the first value of a response header; a missing header or non-integer text
        /// returns the fallback, e.g. "720" gives 720 and "abc" gives the fallback.
        /// </summary>
        private static int ParseHeader(HttpResponseMessage resp, string name, int fallback)
        {
            if (resp.Headers.TryGetValues(name, out var vals) &&
                int.TryParse(System.Linq.Enumerable.FirstOrDefault(vals), out var v))
                return v;
            return fallback;
        }

        /// <summary>
        /// Same rule as ParseHeader, parsing with invariant culture so "0.5" is accepted regardless
        /// of the system locale.
        /// </summary>
        private static float ParseHeaderFloat(HttpResponseMessage resp, string name, float fallback)
        {
            if (resp.Headers.TryGetValues(name, out var vals) &&
                float.TryParse(System.Linq.Enumerable.FirstOrDefault(vals),
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                return v;
            return fallback;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (_disposed) return;
            _disposed = true;
            // Cancelling first lets the read loop see cancellation before the decoder and HTTP
            // client are disposed beneath it.
            _cts?.Cancel();
            _decoder?.Dispose();
            _httpClient?.Dispose();
            _cts?.Dispose();
            LogService.Info("[scrcpy-client] Disposed");
        }
    }
}
