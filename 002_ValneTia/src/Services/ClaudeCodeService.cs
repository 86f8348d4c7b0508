using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>One event of a CLI turn, in the form ChatTabViewModel switches on.</summary>
public sealed class ClaudeCodeEvent
{
    /// <summary>system, text_delta, assistant, tool_use, tool_result, result, error, user_replay or command_lifecycle.</summary>
    public string Type { get; init; } = "";
    public string Text { get; init; } = "";
    public string? SessionId { get; init; }
    public string? ToolName { get; init; }
    public double Cost { get; init; }
    public string? CommandUuid { get; init; }
    /// <summary>started, completed or cancelled (command_lifecycle only).</summary>
    public string? CommandState { get; init; }
}

/// <summary>
/// Runs the Claude Code CLI for one turn: stream-json on stdin and stdout, <c>--resume</c> with the
/// session id, the chosen model, and ValneTia.Mcp as its tool server, in the working folder
/// <see cref="SessionSyncService.WorkingFolderAsync"/> gives. The command that starts the CLI comes
/// from <see cref="ConfigService.ClaudeCodeCommand"/>.
/// </summary>
public sealed class ClaudeCodeService
{
    private readonly ConfigService _config;
    private readonly SessionSyncService _sessions;

    /// <summary>
    /// Each service builds its own SessionSyncService from the same config.
    /// </summary>
    public ClaudeCodeService(ConfigService config) => (_config, _sessions) = (config, new SessionSyncService(config));

    public async IAsyncEnumerable<ClaudeCodeEvent?> RunAsync(string prompt, string? resumeSessionId,
        string? appendSystemPrompt, string model, EngineInput input,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var psi = BuildStartInfo(resumeSessionId, appendSystemPrompt, model);
        // The working folder is resolved for this session before the process starts in it.
        psi.WorkingDirectory = await _sessions.WorkingFolderAsync(resumeSessionId, ct);
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"could not start the Claude Code CLI ({psi.FileName})");
        // Stderr is drained from the start so a full stderr pipe cannot stall the CLI while stdout
        // is read. It is not tied to ct because it is only awaited after exit, for the error text.
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        // Attach must come before SendFirst; until then TrySend holds messages in EngineInput.
        input.Attach(process);
        try
        {
            input.SendFirst(prompt);
            bool sawResult = false;
            string? line;
            // The loop ends when the CLI closes stdout. Cancellation throws out of here and the
            // finally still runs.
            while ((line = await process.StandardOutput.ReadLineAsync(ct)) != null)
            {
                foreach (var evt in Map(line, input))
                {
                    // The turn ends at a result once every message queued into it has been taken.
                    if (evt.Type == "result" && !input.HasOutstanding)
                    {
                        sawResult = true;
                        // Closing stdin lets the CLI finish and exit, which ends stdout and this
                        // loop.
                        input.Close();
                    }
                    yield return evt;
                }
            }
            // Waiting for exit makes ExitCode readable for the error below.
            await process.WaitForExitAsync(ct);
            if (!sawResult)
            {
                // Stderr text wins over the bare exit code when there is any.
                var err = (await stderr).Trim();
                yield return new ClaudeCodeEvent
                {
                    Type = "error",
                    Text = err.Length > 0 ? err : $"Claude Code exited with code {process.ExitCode}",
                };
            }
        }
        finally
        {
            // This also runs when the consumer stops enumerating early. Killing the whole tree
            // takes the CLI's child processes down with it.
            input.Close();
            if (!process.HasExited)
                try { process.Kill(entireProcessTree: true); } catch { }
        }
    }

    private ProcessStartInfo BuildStartInfo(string? resumeSessionId, string? appendSystemPrompt, string model)
    {
        // The first word is the program; the rest go before the fixed arguments.
        var words = SplitCommand(_config.ClaudeCodeCommand);
        var psi = new ProcessStartInfo(words[0])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        // ArgumentList quotes each item itself, so spaces in the model, prompt or session id
        // survive.
        foreach (var w in words.Skip(1)) psi.ArgumentList.Add(w);
        foreach (var a in new[] { "-p", "--input-format", "stream-json", "--output-format", "stream-json",
                     "--verbose", "--include-partial-messages", "--replay-user-messages", "--model", model })
            psi.ArgumentList.Add(a);
        // A new chat has no session id and starts without --resume.
        if (!string.IsNullOrEmpty(resumeSessionId)) { psi.ArgumentList.Add("--resume"); psi.ArgumentList.Add(resumeSessionId); }
        if (!string.IsNullOrEmpty(appendSystemPrompt)) { psi.ArgumentList.Add("--append-system-prompt"); psi.ArgumentList.Add(appendSystemPrompt); }
        // The MCP tool server ships beside the program.
        var mcp = new { mcpServers = new { valnetia = new { command = Path.Combine(AppContext.BaseDirectory, "ValneTia.Mcp.exe") } } };
        psi.ArgumentList.Add("--mcp-config");
        // The config goes inline as JSON, e.g.
        // {"mcpServers":{"valnetia":{"command":"…\\ValneTia.Mcp.exe"}}}.
        psi.ArgumentList.Add(JsonSerializer.Serialize(mcp));
        return psi;
    }

    /// <summary>Splits a command line on spaces, keeping double-quoted parts together.</summary>
    private static List<string> SplitCommand(string command)
    {
        var words = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (var ch in command)
        {
            // Quotes toggle grouping and are dropped. Runs of spaces give no empty words, but ""
            // gives one. Example: a  "b c" "" → [a, b c, ""]. There is no escape for a quote
            // inside a word.
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (ch == ' ' && !quoted) { if (any) words.Add(cur.ToString()); cur.Clear(); any = false; }
            else { cur.Append(ch); any = true; }
        }
        if (any) words.Add(cur.ToString());
        // An empty or all-space command fails here, before any process starts.
        if (words.Count == 0) throw new InvalidOperationException("no Claude Code command is configured");
        return words;
    }

    /// <summary>Maps one stream-json line of the CLI to the events of the view model.</summary>
    private static IEnumerable<ClaudeCodeEvent> Map(string line, EngineInput input)
    {
        JsonElement root;
        // Lines that are not JSON are skipped without an event.
        try { root = JsonDocument.Parse(line).RootElement; }
        catch (JsonException) { yield break; }
        if (root.ValueKind != JsonValueKind.Object) yield break;

        string? sessionId = Str(root, "session_id");
        switch (Str(root, "type"))
        {
            // This case must stay above the plain "system" case, since the first matching case
            // wins.
            case "system" when Str(root, "subtype") == "command_lifecycle":
                var state = Str(root, "state");
                // Settling happens while the line is mapped, before a later result checks
                // HasOutstanding.
                input.Settled(Str(root, "uuid"));
                yield return new ClaudeCodeEvent { Type = "command_lifecycle", CommandUuid = Str(root, "uuid"), CommandState = state, SessionId = sessionId };
                break;
            case "system":
                yield return new ClaudeCodeEvent { Type = "system", SessionId = sessionId };
                break;
            case "stream_event":
                // Only text deltas pass; every other stream event is dropped.
                if (root.TryGetProperty("event", out var ev) && ev.TryGetProperty("delta", out var delta)
                    && Str(delta, "type") == "text_delta")
                    yield return new ClaudeCodeEvent { Type = "text_delta", Text = Str(delta, "text") ?? "", SessionId = sessionId };
                break;
            case "assistant":
                foreach (var block in Content(root))
                {
                    if (Str(block, "type") == "text")
                        yield return new ClaudeCodeEvent { Type = "assistant", Text = Str(block, "text") ?? "", SessionId = sessionId };
                    else if (Str(block, "type") == "tool_use")
                        yield return new ClaudeCodeEvent
                        {
                            Type = "tool_use", ToolName = Str(block, "name"), SessionId = sessionId,
                            Text = block.TryGetProperty("input", out var inp) ? inp.GetRawText() : "",
                        };
                }
                break;
            case "user":
                // A replay of a message we queued settles it and is not scanned for tool results.
                if (root.TryGetProperty("isReplay", out var replay) && replay.ValueKind == JsonValueKind.True)
                {
                    input.Settled(Str(root, "uuid"));
                    yield return new ClaudeCodeEvent { Type = "user_replay", CommandUuid = Str(root, "uuid"), SessionId = sessionId };
                    break;
                }
                foreach (var block in Content(root).Where(b => Str(b, "type") == "tool_result"))
                    yield return new ClaudeCodeEvent { Type = "tool_result", Text = BlockText(block), SessionId = sessionId };
                break;
            case "result":
                // An error result yields both an error and a result, so the turn still ends on it.
                if (root.TryGetProperty("is_error", out var isErr) && isErr.ValueKind == JsonValueKind.True)
                    yield return new ClaudeCodeEvent { Type = "error", Text = Str(root, "result") ?? "error", SessionId = sessionId };
                yield return new ClaudeCodeEvent
                {
                    Type = "result", Text = Str(root, "result") ?? "", SessionId = sessionId,
                    Cost = root.TryGetProperty("total_cost_usd", out var cost) && cost.ValueKind == JsonValueKind.Number ? cost.GetDouble() : 0,
                };
                break;
            case "control_response":
                // This answers a pending CancelQueuedAsync; it yields no event.
                input.OnControlResponse(root);
                break;
        }
    }

    /// <summary>
    /// Null when the element is not an object, or the property is missing or not a string.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Empty when message or content is missing or has the wrong kind.
    /// </summary>
    private static IEnumerable<JsonElement> Content(JsonElement root) =>
        root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.Object
        && msg.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array
            ? content.EnumerateArray().ToArray() : Array.Empty<JsonElement>();

    /// <summary>
    /// A string is returned as is. An array keeps only its text entries, joined by newlines.
    /// Anything else comes back as raw JSON.
    /// </summary>
    private static string BlockText(JsonElement block)
    {
        if (!block.TryGetProperty("content", out var c)) return "";
        if (c.ValueKind == JsonValueKind.String) return c.GetString() ?? "";
        if (c.ValueKind == JsonValueKind.Array)
            return string.Join("\n", c.EnumerateArray().Select(b => Str(b, "text")).Where(t => t != null));
        return c.GetRawText();
    }
}
