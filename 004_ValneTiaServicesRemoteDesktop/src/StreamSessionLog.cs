using System;
using System.Threading;

namespace ValneTia.Services.RemoteDesktop;

// Per-session diagnostics — one instance per stream attempt:
// Open(url) → Connected → Frame/BytesIn/Stall/Error → End.
// Every line carries a short session id, and a once-per-second digest
// (fps, bytes, errors, stalls) is written whenever that second saw
// activity. First-frame and session-end lines close the arc.
public sealed class StreamSessionLog
{
    /// <summary>
    /// Shared by all sessions so each new instance takes the next id in sequence.
    /// </summary>
    private static int _idCounter;

    // Letter + 0-9A-Z, 36 per letter, runs A0..ZZ and then wraps —
    // short enough to be glanceable in every line.
    public string Id { get; }
    public string Protocol { get; }
    public string DeviceName { get; }

    private readonly DateTime _start = DateTime.Now;
    private DateTime? _firstFrameAt;
    private int _frames;
    private long _bytes;
    private DateTime _lastFrameAt = DateTime.MinValue;
    private DateTime _secStart = DateTime.Now;
    private int _secFrames;
    private long _secBytes;
    private int _secStallWarns;
    private int _secErrors;
    private bool _ended;

    public StreamSessionLog(string protocol, string deviceName)
    {
        Id = NextId();
        Protocol = protocol;
        DeviceName = deviceName;
    }

    // Increment is atomic so concurrently created sessions never share
    // an id. Letter = 36-session block (A=0..Z=25), digit = offset
    // (0-9, A-Z).
    private static string NextId()
    {
        // Subtracting one makes the first id A0; after 936 sessions (26 × 36) the ids wrap back to
        // A0, so ids repeat in long runs.
        int n = Interlocked.Increment(ref _idCounter) - 1;
        int blockLetter = (n / 36) % 26; // 26 letters A=0..Z=25
        int offset = n % 36;             // 0-9, A-Z
        char letter = (char)('A' + blockLetter);
        // Offsets 10-35 map to A-Z, so offset 11 gives B and n = 47 yields B B.
        char digit = (char)(offset < 10 ? '0' + offset : 'A' + (offset - 10));
        return $"{letter}{digit}";
    }

    public string? OpenUrl { get; private set; }

    public void Open(string url)
    {
        OpenUrl = url;
        RdLog.Info($"[rd-session {Id}] {Protocol} {DeviceName} open: {url}");
    }

    public void Connected(int w, int h, double scale = 0)
    {
        double connectSec = (DateTime.Now - _start).TotalSeconds;
        string scaleNote = scale > 0 ? $" scale={scale:F2}" : "";
        RdLog.Info($"[rd-session {Id}] connected in {connectSec:F1}s · video={w}x{h}{scaleNote}");
    }

    public void Frame(int bytes)
    {
        _frames++;
        _bytes += bytes;
        _secFrames++;
        _secBytes += bytes;
        // Only the first frame logs its latency; later frames just update counters.
        if (_firstFrameAt == null)
        {
            _firstFrameAt = DateTime.Now;
            double firstFrameSec = (DateTime.Now - _start).TotalSeconds;
            RdLog.Info($"[rd-session {Id}] first frame after {firstFrameSec:F1}s");
        }
        _lastFrameAt = DateTime.Now;
        Tick();
    }

    public void BytesIn(long n)
    {
        _bytes += n;
        _secBytes += n;
        Tick();
    }

    public void Stall(double seconds)
    {
        RdLog.Warn($"[rd-session {Id}] stall: no frame for {seconds:F1}s");
        _secStallWarns++;
        Tick();
    }

    public void Error(string msg)
    {
        RdLog.Warn($"[rd-session {Id}] error: {msg}");
        _secErrors++;
        Tick();
    }

    public void End(string reason)
    {
        // A second End call writes nothing, so the summary appears at most once.
        if (_ended) return;
        _ended = true;
        double total = (DateTime.Now - _start).TotalSeconds;
        // Guards the division when End runs in the same clock instant as construction.
        double avg = total > 0 ? _frames / total : 0;
        string firstFrame = _firstFrameAt is { } t ? $"{(t - _start).TotalSeconds:F1}s" : "never";
        RdLog.Info(
            $"[rd-session {Id}] ended ({reason}): {_frames} frames · {_bytes / 1024}KB · avg {avg:F1}fps · first-frame={firstFrame} · uptime={total:F1}s");
    }

    private void Tick()
    {
        double elapsed = (DateTime.Now - _secStart).TotalSeconds;
        // Digests are emitted only from Frame, BytesIn, Stall or Error, so a silent second logs
        // nothing until the next event arrives.
        if (elapsed < 1) return;
        if (_secFrames > 0 || _secErrors > 0 || _secStallWarns > 0 || _secBytes > 0)
        {
            // Divides by real elapsed time, so 30 frames over 1.5s reports fps=20.0.
            RdLog.Info($"[rd-session {Id}] 1s: fps={_secFrames / elapsed:F1} · {_secBytes / 1024}KB · err={_secErrors} · stall={_secStallWarns}");
        }
        // Counters reset even when nothing was logged, starting a fresh window.
        _secFrames = 0;
        _secBytes = 0;
        _secErrors = 0;
        _secStallWarns = 0;
        _secStart = DateTime.Now;
    }
}
