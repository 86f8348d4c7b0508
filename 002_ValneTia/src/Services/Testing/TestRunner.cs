using System.Collections.Concurrent;

namespace ValneTia.Services.Testing;

/// <summary>
/// Singleton session store. Tests run in background; their progress
/// appears in <see cref="TestSession"/>'s unbounded channel + ring buffer.
/// Concurrent multiple tests are allowed — each has its own runId.
/// </summary>
public sealed class TestRunner
{
    public static TestRunner Instance => _instance.Value;
    private static readonly Lazy<TestRunner> _instance = new(() => new TestRunner());

    private readonly ConcurrentDictionary<string, TestSession> _sessions = new();
    private readonly TimeSpan _retentionAfterDone = TimeSpan.FromSeconds(60);

    public TestSession Start(string testName, IReadOnlyDictionary<string, string>? testParams = null)
    {
        var test = TestRegistry.Get(testName)
            ?? throw new ArgumentException($"unknown test: {testName}", nameof(testName));
        // Stale sessions are only reaped when a new run starts; with no new runs, finished
        // sessions stay reachable indefinitely.
        ReapStaleSessions();
        var runId = NewRunId();
        var session = new TestSession(runId, test);
        _sessions[runId] = session;
        // Fire-and-forget: RunAsync catches every exception itself, so the discarded task never
        // surfaces an unobserved fault.
        _ = Task.Run(() => session.RunAsync(testParams ?? new Dictionary<string, string>()));
        return session;
    }

    public TestSession? Get(string runId) => _sessions.TryGetValue(runId, out var s) ? s : null;

    public IReadOnlyCollection<TestSession> Active() => _sessions.Values
        .Where(s => !s.IsDone).ToArray();

    /// <summary>
    /// Drops finished sessions older than <see cref="_retentionAfterDone"/>.
    /// Keeps callers from pinning per-test logs and buffers forever.
    /// </summary>
    private void ReapStaleSessions()
    {
        // Example: with 60 s retention, a run completed at 12:00:00 is dropped by the first Start
        // after 12:01:00.
        var cutoff = DateTime.UtcNow - _retentionAfterDone;
        foreach (var kvp in _sessions)
        {
            // Sessions still running have no CompletedAt and are never reaped here.
            if (kvp.Value.CompletedAt is { } done && done < cutoff)
                _sessions.TryRemove(kvp.Key, out _);
        }
    }

    /// <summary>
    /// Six GUID bytes give a 12-character lowercase hex id; a collision would overwrite the earlier
    /// session in the dictionary.
    /// </summary>
    private static string NewRunId() =>
        Convert.ToHexString(Guid.NewGuid().ToByteArray().AsSpan(0, 6)).ToLowerInvariant();
}
