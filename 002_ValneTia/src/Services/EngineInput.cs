using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>
/// The stdin channel of one running CLI turn (stream-json). Messages sent while the turn runs are
/// queued by the CLI; each is settled when the CLI replays it, reports its command lifecycle, or
/// removes it on request. Safe to call from any thread.
/// </summary>
public sealed class EngineInput
{
    private static readonly TimeSpan CancelAnswerTimeout = TimeSpan.FromSeconds(5);

    private readonly object _lock = new();
    private readonly HashSet<string> _outstanding = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool?>> _cancels = new();
    private Process? _process;
    private StreamWriter? _stdin;
    private bool _closed;
    // Messages sent before the CLI is attached; they follow its first message.
    private readonly List<object> _early = new();

    /// <summary>True while a message sent into this turn has not been taken or removed by the CLI.</summary>
    internal bool HasOutstanding { get { lock (_lock) return _outstanding.Count > 0; } }

    internal void Attach(Process process)
    {
        lock (_lock)
        {
            _process = process;
            _stdin = process.StandardInput;
        }
    }

    internal void SendFirst(string prompt)
    {
        lock (_lock)
        {
            Write(UserMessage(prompt, Guid.NewGuid().ToString(), "now"));
            foreach (var message in _early) Write(message);
            _early.Clear();
        }
    }

    /// <summary>
    /// Queues a message into the turn (held until the CLI starts); false once the turn's input
    /// has ended or the CLI can no longer take it.
    /// </summary>
    public bool TrySend(string text, string uuid, string priority = "next")
    {
        lock (_lock)
        {
            var message = UserMessage(text, uuid, priority);
            if (_stdin == null && !_closed) _early.Add(message);
            else if (!Write(message)) return false;
            _outstanding.Add(uuid);
            return true;
        }
    }

    /// <summary>
    /// Asks the CLI to drop a queued message: true = removed, false = already read or unknown,
    /// null = no answer.
    /// </summary>
    public async Task<bool?> CancelQueuedAsync(string uuid)
    {
        var requestId = Guid.NewGuid().ToString();
        var answer = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _cancels[requestId] = answer;
        try
        {
            if (!Write(new { type = "control_request", request_id = requestId, request = new { subtype = "cancel_queued_command", uuid } }))
                return null;
            var done = await Task.WhenAny(answer.Task, Task.Delay(CancelAnswerTimeout));
            var removed = done == answer.Task ? answer.Task.Result : null;
            if (removed == true) Settled(uuid);
            return removed;
        }
        finally { _cancels.TryRemove(requestId, out _); }
    }

    internal void OnControlResponse(JsonElement root)
    {
        if (!root.TryGetProperty("response", out var resp) || resp.ValueKind != JsonValueKind.Object
            || !resp.TryGetProperty("request_id", out var id) || id.GetString() is not { } requestId
            || !_cancels.TryGetValue(requestId, out var answer)) return;
        bool removed = resp.TryGetProperty("response", out var body) && body.ValueKind == JsonValueKind.Object
                       && body.TryGetProperty("removed", out var r) && r.ValueKind == JsonValueKind.True;
        answer.TrySetResult(removed);
    }

    internal void Settled(string? uuid)
    {
        if (uuid == null) return;
        lock (_lock) _outstanding.Remove(uuid);
    }

    /// <summary>Ends the input: the CLI finishes what it has and exits.</summary>
    public void Close()
    {
        lock (_lock)
        {
            if (_closed) return;
            _closed = true;
            try { _stdin?.Close(); } catch { }
        }
        foreach (var answer in _cancels.Values) answer.TrySetResult(null);
    }

    public void KillProcess()
    {
        try { _process?.Kill(entireProcessTree: true); } catch { }
    }

    private static object UserMessage(string text, string uuid, string priority) =>
        new { type = "user", uuid, priority, message = new { role = "user", content = text } };

    private bool Write(object message)
    {
        lock (_lock)
        {
            if (_closed || _stdin == null) return false;
            try
            {
                _stdin.WriteLine(JsonSerializer.Serialize(message));
                _stdin.Flush();
                return true;
            }
            catch (IOException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }
    }
}
