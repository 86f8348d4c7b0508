using System.Collections.Concurrent;
using ValneTia.Services;

namespace ValneTia.Services.RemoteDesktop.Testing;

/// <summary>
/// Host→client end-to-end frame-age sample accumulator. Callers record measured
/// latencies; this class keeps a bounded window of them and reports
/// percentiles and min/max.
/// </summary>
public static class LatencyProbeReader
{
    /// <summary>
    /// Off by default. Callers check this before recording samples, so only an
    /// explicit measurement harness opts in.
    /// </summary>
    public static volatile bool Enabled;

    private const int MaxSamples = 512;
    private static readonly ConcurrentQueue<int> _samples = new();
    /// <summary>
    /// A plain public field with no volatile or lock; readers on other threads can see a stale
    /// value.
    /// </summary>
    public static int LastLatencyMs = -1;
    /// <summary>Decode counters for the current measurement window, cleared by
    /// <see cref="Reset"/>.</summary>
    public static long DecodeOkFrames;
    public static long DecodeFailFrames;

    /// <summary>Clears accumulated samples — call before a fresh measurement window.</summary>
    public static void Reset()
    {
        LastLatencyMs = -1;
        DecodeOkFrames = 0;
        DecodeFailFrames = 0;
        // Drains the queue in place instead of swapping in a new instance, so the readonly field
        // stays shared.
        while (_samples.TryDequeue(out _)) { }
    }

    /// <summary>Snapshot of recorded samples (sorted ascending) for p50/p95 computation.</summary>
    public static int[] Snapshot()
    {
        var arr = _samples.ToArray();
        Array.Sort(arr);
        return arr;
    }

    public static (int P50, int P95) Percentiles()
    {
        var arr = Snapshot();
        if (arr.Length == 0) return (-1, -1);
        // Index n/2 picks the upper median for even n: 4 samples give index 2.
        var p50 = arr[arr.Length / 2];
        // With 512 samples, (int)(512*0.95) = 486; the index stays below n for any n >= 1.
        var p95 = arr[(int)(arr.Length * 0.95)];
        return (p50, p95);
    }

    public static (int Min, int Max) MinMax()
    {
        var arr = Snapshot();
        if (arr.Length == 0) return (-1, -1);
        return (arr[0], arr[^1]);
    }

    /// <summary>
    /// Records one measured end-to-end sample (host capture timestamp → local
    /// frame-arrival). The caller is responsible for clock-offset correction
    /// before calling this.
    /// </summary>
    public static void RecordSample(int latencyMs)
    {
        LastLatencyMs = latencyMs;
        // This increment is not atomic, so concurrent recorders can lose counts.
        DecodeOkFrames++; // a delta frame that reached the sample site was applied
        _samples.Enqueue(latencyMs);
        // Keeps about the newest 512 samples; under concurrent callers the count can briefly go
        // past the cap.
        while (_samples.Count > MaxSamples && _samples.TryDequeue(out _)) { }
    }
}
