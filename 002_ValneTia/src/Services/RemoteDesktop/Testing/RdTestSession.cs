/*
 * Runs one measured streaming session for testing. StartAsync builds the client that matches the
 * chosen kind, wires its frame and end events, connects, and then starts a once-a-second stall
 * timer. Each decoded frame updates the counters, a one-second FPS window and a latency sample
 * taken from the client's last SEI timestamp, and is then passed on to FrameReady subscribers.
 * Snapshot combines these counters with the process-wide LatencyProbeReader figures. Dispose flags
 * shutdown before tearing down, so the stream end it causes is not counted as an error.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ValneTia.Services.RemoteDesktop.Common;
using ValneTia.Services.RemoteDesktop.AndroidTarget;
using ValneTia.Services.RemoteDesktop.WinTarget;

namespace ValneTia.Services.RemoteDesktop.Testing;

/// <summary>One isolated streaming session for test measurement. It owns no UI: it connects a client
/// and hands every decoded frame back through an event. With no direct base URL the stream goes through
/// the relay; with one set, it connects directly.</summary>
public sealed class RdTestSession : IDisposable
{
    public enum TargetKind { WinH264, WinMjpeg, WinPvnc, AndroidH264, AndroidMjpeg, AndroidScrcpy, AndroidNodes }
    // ↑ AndroidNodes: MJPEG 协议但走 nodes 路由。

    public string DeviceId { get; }
    public TargetKind Kind { get; }
    public DateTime StartedAt { get; }
    public DateTime? FirstFrameAt { get; private set; }
    public bool DirectMeshUsed { get; private set; }
    public int FrameCount { get; private set; }
    public long BytesTotal { get; private set; }
    public int StallCount { get; private set; }
    public int ErrorCount { get; private set; }
    public string? LastError { get; private set; }
    public bool Connected { get; private set; }
    public int FpsNow { get; private set; }
    /// <summary>
    /// Stays null until the first frame arrives; it is measured from construction, so it includes
    /// connect time.
    /// </summary>
    public double? FirstFrameMs => FirstFrameAt.HasValue ? (FirstFrameAt.Value - StartedAt).TotalMilliseconds : (double?)null;
    /// <summary>
    /// Holds the arrival times of frames from the last 1000 ms only; its count is FpsNow.
    /// </summary>
    private readonly Queue<DateTime> _recentFrames = new();
    /// <summary>
    /// MinValue means no frame has arrived yet, and the stall timer skips that case.
    /// </summary>
    private DateTime _lastFrameAt = DateTime.MinValue;
    private StreamSessionLog? _sessionLog;
    // 必须存下实际连接的 client：Dispose 要靠它关掉连接。
    private ValneTia.Services.RemoteDesktop.Common.IVideoStreamClient? _client;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by Dispose before teardown so that OnEnded can tell a shutdown from a real drop.
    /// </summary>
    private volatile bool _shuttingDown;
    private System.Threading.Timer? _stallWatch;

    public event Action<System.Windows.Media.Imaging.BitmapSource>? FrameReady;
    public string? OpenUrl => _sessionLog?.OpenUrl;
    public string? SessionLogId => _sessionLog?.Id;

    /// <summary>
    /// Private, so sessions only come from StartAsync, which is what connects them and starts the
    /// stall timer.
    /// </summary>
    RdTestSession(string deviceId, TargetKind kind)
    {
        DeviceId = deviceId;
        Kind = kind;
        StartedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns even when the connect fails, with Connected false. directBaseUrl is passed only to
    /// the WinH264 and WinPvnc clients, so only those kinds can set DirectMeshUsed.
    /// </summary>
    public static async System.Threading.Tasks.Task<RdTestSession> StartAsync(
        string deviceId, TargetKind kind, string serverUrl, string accessKey,
        string? directBaseUrl, CancellationToken externalCt)
    {
        var s = new RdTestSession(deviceId, kind);
        // Linked to the caller's token, so either external cancellation or Dispose stops the
        // connect and stream work.
        s._cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        // Arm LatencyProbeReader so latency samples are recorded. Reset each start so
        // this session isn't biased by any prior one on the same process.
        LatencyProbeReader.Enabled = true;
        // The probe state is static and shared by the whole process, so latency figures cover only
        // samples since the latest start.
        LatencyProbeReader.Reset();
        switch (kind)
        {
            case TargetKind.WinH264:
                // The log label uses the first 8 characters of the device id, or all of a shorter
                // id; "abcdef123456" gives "test-win:abcdef12".
                s._sessionLog = new StreamSessionLog("h264", "test-win:" + (deviceId.Length >= 8 ? deviceId[..8] : deviceId));
                var wh = new WinH264StreamClient(serverUrl, accessKey, s._sessionLog);
                // Stored before ConnectAsync so that Dispose can close the client even while a
                // connect is pending.
                s._client = wh;
                wh.FrameReady += s.OnFrame;
                wh.StreamEnded += s.OnEnded;
                var ok = await wh.ConnectAsync(deviceId, 1000, 2000000, 2.0, directBaseUrl, s._cts.Token);
                s.Connected = ok;
                // True only when the connect succeeded and a direct URL was given; otherwise the
                // relay path was used.
                s.DirectMeshUsed = ok && directBaseUrl != null;
                break;
            case TargetKind.WinMjpeg:
                s._sessionLog = new StreamSessionLog("mjpeg", "test-win:" + (deviceId.Length >= 8 ? deviceId[..8] : deviceId));
                var wm = new WinMjpegStreamClient(serverUrl, accessKey, s._sessionLog);
                s._client = wm;
                wm.FrameReady += s.OnFrame;
                wm.StreamEnded += s.OnEnded;
                var om = await wm.ConnectAsync(deviceId, 0.5, 60, 5, s._cts.Token);
                s.Connected = om;
                break;
            case TargetKind.WinPvnc:
                s._sessionLog = new StreamSessionLog("pvnc", "test-win:" + (deviceId.Length >= 8 ? deviceId[..8] : deviceId));
                var wp = new WinPseudoVncStreamClient(serverUrl, accessKey, s._sessionLog);
                s._client = wp;
                wp.FrameReady += s.OnFrame;
                wp.StreamEnded += s.OnEnded;
                var op = await wp.ConnectAsync(deviceId, 0.6, 50, 5, directBaseUrl, s._cts.Token);
                s.Connected = op;
                s.DirectMeshUsed = op && directBaseUrl != null;
                break;
            case TargetKind.AndroidH264:
                s._sessionLog = new StreamSessionLog("h264", "test-and:" + (deviceId.Length >= 8 ? deviceId[..8] : deviceId));
                var ah = new AndroidH264StreamClient(serverUrl, accessKey, s._sessionLog);
                s._client = ah;
                ah.FrameReady += s.OnFrame;
                ah.StreamEnded += s.OnEnded;
                var oa = await ah.ConnectAsync(deviceId, 1000, 2000000, 2.0, s._cts.Token);
                s.Connected = oa;
                break;
            case TargetKind.AndroidMjpeg:
                s._sessionLog = new StreamSessionLog("mjpeg", "test-and:" + (deviceId.Length >= 8 ? deviceId[..8] : deviceId));
                var am = new AndroidMjpegStreamClient(serverUrl, accessKey, s._sessionLog);
                s._client = am;
                am.FrameReady += s.OnFrame;
                am.StreamEnded += s.OnEnded;
                var oamj = await am.ConnectAsync(deviceId, 0.5, 60, 5, s._cts.Token);
                s.Connected = oamj;
                break;
            case TargetKind.AndroidNodes:
                s._sessionLog = new StreamSessionLog("nodes", "test-and:" + (deviceId.Length >= 8 ? deviceId[..8] : deviceId));
                // Uses the same MJPEG client as AndroidMjpeg; only the Route property differs.
                var an = new AndroidMjpegStreamClient(serverUrl, accessKey, s._sessionLog) { Route = "nodes" };
                s._client = an;
                an.FrameReady += s.OnFrame;
                an.StreamEnded += s.OnEnded;
                var oan = await an.ConnectAsync(deviceId, 0.5, 60, 5, s._cts.Token);
                s.Connected = oan;
                break;
            case TargetKind.AndroidScrcpy:
                s._sessionLog = new StreamSessionLog("scrcpy", "test-and:" + (deviceId.Length >= 8 ? deviceId[..8] : deviceId));
                var as_ = new AndroidScrcpyStreamClient(serverUrl, accessKey, s._sessionLog);
                s._client = as_;
                as_.FrameReady += s.OnFrame;
                as_.StreamEnded += s.OnEnded;
                var oas = await as_.ConnectAsync(deviceId, 1000, 2000000, 2.0, s._cts.Token);
                s.Connected = oas;
                break;
        }
        // Runs every second after a one-second delay. A gap of more than 5 s since the last frame
        // counts one stall. It then resets _lastFrameAt, so a continuous silence counts again
        // about every 6 s instead of once on every tick.
        s._stallWatch = new System.Threading.Timer(_ =>
        {
            // No stalls are counted while disconnected, for example after the stream has ended.
            if (!s.Connected) return;
            if (s._lastFrameAt != DateTime.MinValue && (DateTime.UtcNow - s._lastFrameAt).TotalSeconds > 5)
            {
                s.StallCount++;
                s._lastFrameAt = DateTime.UtcNow;
            }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        return s;
    }

    /// <summary>
    /// Runs once per decoded frame, on whatever thread the client raises FrameReady.
    /// </summary>
    void OnFrame(System.Windows.Media.Imaging.BitmapSource frame)
    {
        // Counts FPS/bytes per frame — work here must stay tiny.
        FrameCount++;
        var now = DateTime.UtcNow;
        _lastFrameAt = now;
        if (FirstFrameAt == null) FirstFrameAt = now;
        // Counts decoded pixel bytes at 4 per pixel, not bytes received; a 1920×1080 frame adds
        // 8,294,400.
        BytesTotal += (long)frame.PixelWidth * frame.PixelHeight * 4;
        _recentFrames.Enqueue(now);
        // Drops timestamps older than one second, so 30 frames in the last 1000 ms give FpsNow =
        // 30.
        while (_recentFrames.Count > 0 && (now - _recentFrames.Peek()).TotalMilliseconds > 1000)
            _recentFrames.Dequeue();
        FpsNow = _recentFrames.Count;
        // Use the client's last SEI send timestamp as a latency sample (read-only, no extra decode).
        var seiMs = _client?.LastSeiUtcMs ?? -1;
        // A value of zero or less means the client has no SEI timestamp, so no sample is taken.
        if (seiMs > 0)
        {
            var lat = (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - seiMs);
            // A negative gap or one of 30 s or more is discarded instead of being recorded.
            if (lat >= 0 && lat < 30000) LatencyProbeReader.RecordSample(lat);
        }
        // A subscriber's exception is swallowed so it cannot stop the counting for the next
        // frames.
        try { FrameReady?.Invoke(frame); } catch { }
    }

    void OnEnded(string reason)
    {
        // Also called when our own Dispose ends the stream; the shutdown flag keeps that case out
        // of ErrorCount and clears LastError.
        Connected = false;
        // StreamEnded caused by our own shutdown is not an abnormal disconnect: don't count it as an error.
        if (_shuttingDown) { LastError = null; return; }
        ErrorCount++;
        LastError = reason;
    }

    /// <summary>JSON-friendly snapshot of the session's metrics.</summary>
    public Dictionary<string, object?> Snapshot()
    {
        // Rates use the whole time since StartedAt, including the connect; for example, 60 frames
        // over 2.0 s gives fps 30.0.
        var elapsed = (DateTime.UtcNow - StartedAt).TotalSeconds;
        // These come from the static probe, so they reflect samples since the latest StartAsync in
        // this process.
        var (p50, p95) = LatencyProbeReader.Percentiles();
        var (tmin, tmax) = LatencyProbeReader.MinMax();
        return new Dictionary<string, object?>
        {
            ["device_id"] = DeviceId,
            ["kind"] = Kind.ToString(),
            ["connected"] = Connected,
            ["direct_mesh_used"] = DirectMeshUsed,
            ["elapsed_s"] = Math.Round(elapsed, 1),
            ["first_frame_ms"] = FirstFrameMs.HasValue ? (double?)Math.Round(FirstFrameMs.Value, 0) : null,
            ["frames"] = FrameCount,
            ["bytes"] = BytesTotal,
            ["fps"] = elapsed > 0 ? Math.Round(FrameCount / elapsed, 1) : 0.0,
            ["fps_now"] = FpsNow,
            ["kbps"] = elapsed > 0 ? Math.Round((BytesTotal * 8.0) / (elapsed * 1000.0), 1) : 0.0,
            ["stalls"] = StallCount,
            ["errors"] = ErrorCount,
            ["last_error"] = LastError,
            // -1 from probe means no sample yet — map to null for JSON.
            ["latency_last_ms"] = LatencyProbeReader.LastLatencyMs < 0 ? (int?)null : LatencyProbeReader.LastLatencyMs,
            ["latency_min_ms"] = tmin < 0 ? (int?)null : tmin,
            ["latency_max_ms"] = tmax < 0 ? (int?)null : tmax,
            ["latency_p50_ms"] = p50 < 0 ? (int?)null : p50,
            ["latency_p95_ms"] = p95 < 0 ? (int?)null : p95,
            ["latency_ok_frames"] = LatencyProbeReader.DecodeOkFrames,
            ["latency_fail_frames"] = LatencyProbeReader.DecodeFailFrames,
            ["open_url"] = OpenUrl,
            ["session_log_id"] = SessionLogId,
        };
    }

    public void Dispose()
    {
        _shuttingDown = true;
        // _shuttingDown is already set at this point, so a StreamEnded raised during cancel or
        // client disposal is not counted.
        try { _cts?.Cancel(); } catch { }  // ← cancel first so pending connect/IO work winds down
        try { _stallWatch?.Dispose(); } catch { }
        // Disposing the client closes the connection; its end event is ignored by OnEnded because
        // shutdown is in progress.
        try { _client?.Dispose(); } catch { }
        try { _sessionLog?.End("test combo done"); } catch { }
        _cts?.Dispose();
        // Turns latency sampling off for the whole process, not just for this session.
        LatencyProbeReader.Enabled = false;
        Connected = false;
    }
}
