/*
 * Connects to a server's remote MJPEG route, reads a multipart body of JPEG parts, and raises one
 * frozen bitmap per complete frame. ConnectAsync builds the URL, waits only for response headers,
 * reads the size headers, then hands the open response to ReadLoop on a background task and
 * returns. ReadLoop scans text lines for a Content-Length, skips to the blank line, reads that
 * many bytes and passes them to EmitFrame, which decodes them and updates VideoWidth and
 * VideoHeight. A one-shot timer cancels the reads when no complete frame arrives within
 * StallSeconds, and Dispose cancels the shared token source.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Media.Imaging;
using ValneTia.Domain.Net;
using ValneTia.Services;
using ValneTia.Services.RemoteDesktop.Common;

namespace ValneTia.Services.RemoteDesktop.WinTarget;

/// <summary>
/// MJPEG client — Windows WPF version.
/// Uses HttpClient + BitmapImage (WIC) to read and decode the stream.
/// </summary>
public class WinMjpegStreamClient : IVideoStreamClient
{
    private readonly string _serverUrl;
    private readonly string _accessKey;
    private HttpClient? _http;
    private CancellationTokenSource? _cts;
    private bool _disposed;

    public event Action<BitmapSource>? FrameReady;
    public event Action<string>? StreamEnded;

    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }
    public int ScreenWidth { get; private set; }
    public int ScreenHeight { get; private set; }
    /// <summary>MJPEG carries no source→decode SEI; -1 = unavailable.</summary>
    public long LastSeiUtcMs => -1;
    /// <summary>
    /// Starts at 1, is set to the requested scale in ConnectAsync, and is then replaced only by a
    /// positive X-Video-Scale header.
    /// </summary>
    public float VideoScale { get; private set; } = 1f;

    /// <summary>Passed on as the `tunnel` query parameter when set.</summary>
    public string? ForceTunnel { get; set; }

    /// <summary>The route segment of the stream URL; the Android client names its own.</summary>
    protected virtual string StreamRoute => "stream";

    private readonly StreamSessionLog? _session;
    /// <summary>Stall watchdog: the stream ends when no complete frame
    /// arrives within this many seconds.</summary>
    private const int StallSeconds = 5;

    public WinMjpegStreamClient(string serverUrl, string accessKey,
                                 StreamSessionLog? session = null)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _accessKey = accessKey;
        _session = session;
    }

    public async Task<bool> ConnectAsync(string deviceId,
                                          double scale, int quality, int fps,
                                          CancellationToken externalCt = default)
    {
        // Linked so that either the caller's token or Dispose stops both the connect request and
        // the read loop, which receives this token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        _http = AiHttpClientFactory.Create();
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessKey);

        var tunnelParam = string.IsNullOrEmpty(ForceTunnel) ? "" : $"&tunnel={ForceTunnel}";
        // The scale is formatted with the invariant culture so 0.5 is sent as "0.5" rather than
        // "0,5" under cultures that use a comma.
        var streamUrl = $"{_serverUrl}/remote/{deviceId}/{StreamRoute}?quality={quality}&fps={fps}&scale={scale.ToString(CultureInfo.InvariantCulture)}{tunnelParam}";
        VideoScale = (float)scale;

        LogService.Info($"[win-mjpeg-client] Connecting: {streamUrl}");
        _session?.Open(streamUrl);
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the endless body is not
            // buffered; on success the response is owned and disposed by ReadLoop.
            var response = await _http.GetAsync(streamUrl, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                var body = string.Empty;
                // Reading the error body is best effort; on failure body stays empty so Describe
                // and the log still get a string.
                try { body = await response.Content.ReadAsStringAsync(_cts.Token); } catch { }
                var withHint = ValneTia.Services.RemoteDesktop.Common.StreamHttpError.Describe((int)response.StatusCode, body);
                LogService.Error($"[win-mjpeg-client] {withHint} — body: {(body.Length > 300 ? body.Substring(0, 300) + "..." : body)}");
                _session?.Error(withHint);
                StreamEnded?.Invoke(withHint);
                response.Dispose();
                return false;
            }

            // Missing or non-numeric headers give 0; the video size is later overwritten by each
            // decoded frame's pixel size.
            ScreenWidth = ParseHeader(response, "X-Screen-Width", 0);
            ScreenHeight = ParseHeader(response, "X-Screen-Height", 0);
            VideoWidth = ParseHeader(response, "X-Video-Width", 0);
            VideoHeight = ParseHeader(response, "X-Video-Height", 0);
            // -1 marks "absent": a header of "0.75" gives 0.75, while no header keeps the
            // requested scale.
            var scaleH = ParseHeaderFloat(response, "X-Video-Scale", -1f);
            if (scaleH > 0) VideoScale = scaleH;

            LogService.Info($"[win-mjpeg-client] Connected: video={VideoWidth}x{VideoHeight}, " +
                            $"screen={ScreenWidth}x{ScreenHeight}, scale={VideoScale}");
            _session?.Connected(VideoWidth, VideoHeight, VideoScale);

            // Not awaited, so true is returned before any frame arrives; later failures surface
            // only through StreamEnded from ReadLoop.
            _ = Task.Run(() => ReadLoop(response, _cts.Token));
            return true;
        }
        catch (Exception ex)
        {
            LogService.Error($"[win-mjpeg-client] Connect error: {ex.Message}");
            _session?.Error(ex.Message);
            StreamEnded?.Invoke(ex.Message);
            return false;
        }
    }

    private static int ParseHeader(HttpResponseMessage resp, string name, int defaultValue)
    {
        // Only the first value of a repeated header is parsed.
        if (resp.Headers.TryGetValues(name, out var vals) &&
            int.TryParse(vals.FirstOrDefault(), out var v)) return v;
        return defaultValue;
    }

    private static float ParseHeaderFloat(HttpResponseMessage resp, string name, float defaultValue)
    {
        if (resp.Headers.TryGetValues(name, out var vals) &&
            float.TryParse(vals.FirstOrDefault(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return v;
        return defaultValue;
    }

    private async Task ReadLoop(HttpResponseMessage response, CancellationToken ct)
    {
        int totalFrames = 0;
        try
        {
            var stream = await response.Content.ReadAsStreamAsync(ct);
            // ReadLineAsync reads one byte per call, so the buffer turns those into 64 KB reads
            // from the network stream.
            var buf = new BufferedStream(stream, 65536);

            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Fires once after StallSeconds unless re-armed; cancelling stallCts also aborts
            // whichever read is pending.
            using var stallTimer = new Timer(_ => stallCts.Cancel(), null,
                TimeSpan.FromSeconds(StallSeconds), Timeout.InfiniteTimeSpan);

            while (!ct.IsCancellationRequested)
            {
                // Read headers line by line for next part
                var line = await ReadLineAsync(buf, stallCts.Token);
                // Null means end of stream with no partial line, which leads to the normal "Stream
                // ended" path.
                if (line == null) break;

                // Boundary and other header lines are consumed and ignored; a part without
                // Content-Length is never emitted.
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    // 15 is the length of "Content-Length:"; a non-numeric value throws
                    // FormatException, which ends the stream through the general catch.
                    int length = int.Parse(line.AsSpan(15).Trim(), NumberStyles.Integer);
                    if (length < 0)
                        throw new InvalidDataException($"invalid Content-Length: {length}");

                    // Skip blank line after headers
                    string? blank;
                    // Consumes every line up to the empty one, so headers placed after
                    // Content-Length are skipped too.
                    do { blank = await ReadLineAsync(buf, stallCts.Token); }
                    while (blank != null && blank.Length > 0);

                    // Read JPEG bytes; memory grows only as data actually arrives
                    var chunk = new byte[Math.Min(length, 65536)];
                    // Capacity is capped at 64 KB so a large declared length does not allocate up
                    // front; for example, 100000 bytes are read as 65536 then 34464.
                    using var frameData = new MemoryStream(chunk.Length);
                    int totalRead = 0;
                    while (totalRead < length)
                    {
                        var read = await buf.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, length - totalRead)), stallCts.Token);
                        if (read == 0) break;
                        frameData.Write(chunk, 0, read);
                        totalRead += read;
                    }

                    // A frame cut short by end of stream is dropped. A length of 0 passes this
                    // check and emits an empty array, which fails to decode and is only logged.
                    if (totalRead == length)
                    {
                        var frameBytes = frameData.ToArray();
                        // The stall deadline is pushed out only after a whole frame, so bytes that
                        // never complete a frame still time out.
                        totalFrames++;
                        _session?.Frame(length);
                        // Progress: reset the stall deadline.
                        stallTimer.Change(TimeSpan.FromSeconds(StallSeconds), Timeout.InfiniteTimeSpan);
                        EmitFrame(frameBytes);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The watchdog's stallCts fired, not the external ct.
            LogService.Warn($"[win-mjpeg-client] stalled (>{StallSeconds}s) after {totalFrames} frames");
            // Reached only when the watchdog cancelled stallCts while the outer token is still
            // live.
            StreamEnded?.Invoke("stalled");
            return;
        }
        catch (Exception ex)
        {
            // Cancellation of the outer token also lands here because the filter above excludes
            // it, so disposing still raises StreamEnded with the cancellation message.
            LogService.Warn($"[win-mjpeg-client] read error: {ex.GetType().Name}: {ex.Message}");
            StreamEnded?.Invoke(ex.Message);
            return;
        }
        finally
        {
            // Disposing the response also disposes its content stream and releases the connection.
            response.Dispose();
        }

        // Reached on clean end of stream, or when the outer token is seen cancelled at the top of
        // the loop.
        LogService.Info($"[win-mjpeg-client] stream ended: {totalFrames} frames");
        StreamEnded?.Invoke("Stream ended");
    }

    private void EmitFrame(byte[] jpegBytes)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(jpegBytes);
            // OnLoad decodes during EndInit so the MemoryStream is not needed afterwards; Freeze
            // lets the UI thread use a bitmap created on the reader thread.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();

            // Updated per frame so the size follows the JPEGs actually received.
            VideoWidth = image.PixelWidth;
            VideoHeight = image.PixelHeight;

            FrameReady?.Invoke(image);
        }
        catch (Exception ex)
        {
            // A bad frame is skipped and the stream keeps going.
            LogService.Error($"[win-mjpeg-client] decode error: {ex.Message} (bytes={jpegBytes.Length})");
        }
    }

    /// <summary>
    /// Reads single bytes so nothing past the newline is consumed, leaving the JPEG bytes for the
    /// caller; each byte is cast to char, so only single-byte text reads correctly.
    /// </summary>
    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var buf = new byte[1];
        var sb = new System.Text.StringBuilder(128);
        while (true)
        {
            var read = await stream.ReadAsync(buf.AsMemory(0, 1), ct);
            if (read == 0) return sb.Length > 0 ? sb.ToString() : null;
            // Trimming the carriage return makes CRLF and bare LF line endings both work.
            if (buf[0] == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append((char)buf[0]);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Guarded by _disposed so repeat calls do nothing; cancelling first lets the read loop
        // stop before the HttpClient is disposed.
        _cts?.Cancel();
        _http?.Dispose();
        _cts?.Dispose();
        LogService.Info("[win-mjpeg-client] Disposed");
    }
}
