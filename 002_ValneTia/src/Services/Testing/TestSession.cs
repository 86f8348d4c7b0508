using System.Threading.Channels;

namespace ValneTia.Services.Testing;

/// <summary>
/// One in-flight test run. Events flow through an unbounded channel
/// (UI loop drains, MCP poller drains) AND into a 256-entry ring buffer
/// (drained by <c>testing_status(..., full=true)</c> for fresh callers).
/// </summary>
public sealed class TestSession
{
    private const int MaxBuffered = 256;

    public string RunId { get; }
    public ITest Test { get; }
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; private set; }
    public bool? Pass { get; private set; }
    public string? Error { get; private set; }
    public bool IsDone => CompletedAt != null;

    private readonly Channel<TestEvent> _events;
    private readonly List<TestEvent> _buffered = new();
    private readonly object _bufferedLock = new();
    private readonly CancellationTokenSource _cts = new();

    public TestSession(string runId, ITest test)
    {
        RunId = runId;
        Test = test;
        // Unbounded so the test coroutine never blocks on slow consumers —
        // the UI loop + MCP poller + ring buffer all get every event without
        // backpressure. Tests emit ~tens per run; memory cost is rounding error.
        _events = Channel.CreateUnbounded<TestEvent>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false,
        });
    }

    public ChannelReader<TestEvent> Events => _events.Reader;

    public IReadOnlyList<TestEvent> GetBuffered()
    {
        lock (_bufferedLock) return _buffered.ToArray();
    }

    public void Cancel()
    {
        // Swallows ObjectDisposedException and similar so a Cancel racing teardown never throws to
        // the caller.
        try { _cts.Cancel(); } catch { }
    }

    public async Task RunAsync(IReadOnlyDictionary<string, string> testParams)
    {
        // SyncProgress runs Emit on the test's own thread, so events are buffered in the order the
        // test reports them.
        var progress = new SyncProgress<TestEvent>(Emit);
        var ctx = new TestContext(testParams, progress, _cts.Token);

        try
        {
            await Test.RunAsync(ctx);
            // Pass is set before the "done" event, so anyone reading that event already sees the
            // final result.
            Pass = true;
            Emit(new TestEvent("done", "test passed", StepStatus: "pass"));
        }
        catch (OperationCanceledException)
        {
            Pass = false;
            Error = "cancelled";
            Emit(new TestEvent("done", "test cancelled", StepStatus: "cancelled"));
        }
        catch (Exception ex)
        {
            Pass = false;
            Error = ex.Message;
            Emit(new TestEvent("done", "test failed: " + ex.Message, StepStatus: "fail"));
        }
        finally
        {
            // CompletedAt is set before the channel completes, so a reader that sees the channel
            // end also sees IsDone true.
            CompletedAt = DateTime.UtcNow;
            _events.Writer.TryComplete();
        }
    }

    private void Emit(TestEvent evt)
    {
        lock (_bufferedLock)
        {
            _buffered.Add(evt);
            // Drops the oldest event once the buffer exceeds 256, keeping the most recent 256.
            if (_buffered.Count > MaxBuffered)
                _buffered.RemoveAt(0);
        }
        // TryWrite on an unbounded channel fails only after completion; late events still reach
        // the ring buffer.
        _events.Writer.TryWrite(evt);
    }
}

/// <summary>Inline <see cref="IProgress{T}"/> that fires the handler synchronously. The base class would post to SynchronizationContext.</summary>
internal sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;
    public SyncProgress(Action<T> handler) => _handler = handler;
    public void Report(T value) => _handler(value);
}
