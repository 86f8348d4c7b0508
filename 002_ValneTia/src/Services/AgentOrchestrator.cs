using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValneTia.Services.Testing;

namespace ValneTia.Services;

/// <summary>The outcome of one tool call; a screenshot tool gives its image beside the text.</summary>
public sealed record ToolResult(string? Text, bool IsError = false, ToolImage? Image = null);

/// <summary>An image a tool gives: its bytes and MIME type.</summary>
public sealed record ToolImage(byte[] Data, string MimeType);

/// <summary>A tool the agent can call: its name, description, JSON input schema and handler.</summary>
public sealed record AgentTool(
    string Name,
    string Description,
    JsonElement InputSchema,
    Func<Dictionary<string, JsonElement>, CancellationToken, Task<ToolResult>> Handler);

/// <summary>
/// Holds the agent's tools and runs them by name. The MCP server lists and calls them; voice tool
/// calls come through <see cref="ExecuteToolAsync"/> too.
/// </summary>
public sealed class AgentOrchestrator
{
    /// <summary>
    /// Tool names match case-sensitively. Adding a tool with an existing name replaces the earlier
    /// one (the indexer at the end of Add).
    /// </summary>
    private readonly Dictionary<string, AgentTool> _tools = new(StringComparer.Ordinal);

    /// <summary>
    /// Names become snake case, so RunId is written as run_id, the key testing_status takes. Null
    /// members are left out.
    /// </summary>
    private static readonly JsonSerializerOptions StatusJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Declares the tools over the services. With <paramref name="services"/> (the program's
    /// provider, given by DI) it also becomes <c>App.Services</c> when no program set one, since
    /// the self-tests that <c>testing_start</c> runs resolve their services there.
    /// </summary>
    public AgentOrchestrator(ClipboardService clipboard, AudioService audio, ShellService shell,
        FileSystemService files, ProcessService processes, NetworkService network, SystemInfoService systemInfo,
        WindowManagementService windows, ScreenCaptureService screen, PowerService power, IServiceProvider? services = null)
    {
        // Without a provider, for example when constructed directly, App is neither set nor
        // loaded.
        if (services != null) ShareServices(services);

        // "action" is required, so the indexer always finds it. An unknown action, or
        // "set"/"set_image" without its string, throws ArgumentException, which ExecuteToolAsync
        // turns into an error result.
        Add("clipboard", "The Windows clipboard: get or set text, describe its content, list copied files, clear it, get the image (PNG base64) or set an image from a file.",
            (a, _) => a["action"].GetString() switch
            {
                "get" => clipboard.GetTextAsync(),
                "set" => clipboard.SetTextAsync(Str(a, "text")),
                "info" => clipboard.GetClipboardInfoAsync(),
                "files" => clipboard.GetFilesAsync(),
                "clear" => clipboard.ClearAsync(),
                "get_image" => clipboard.GetClipboardImageAsync(),
                "set_image" => clipboard.SetClipboardImageAsync(Str(a, "path")),
                var other => throw new ArgumentException($"unknown clipboard action '{other}'"),
            },
            P("action", "string", "get, set, info, files, clear, get_image or set_image"),
            P("text", "string", "the text to copy (set)", false),
            P("path", "string", "absolute path of an image file (set_image)", false));

        Add("get_volume", "The master volume, output device and mute state.", (_, _) => audio.GetVolumeAsync());
        // The schema only checks for an integer. SetVolumeAsync rejects values outside 0..100.
        Add("set_volume", "Sets the master volume.", (a, _) => audio.SetVolumeAsync(a["level"].GetInt32()),
            P("level", "integer", "0..100"));
        Add("set_mute", "Mutes or unmutes the default output device.", (a, _) => audio.SetMuteAsync(a["muted"].GetBoolean()),
            P("muted", "boolean", "true to mute"));

        Add("testing_list", "The self-tests: name, display name, description, tags.", (_, _) => Task.FromResult(
            JsonSerializer.Serialize(TestRegistry.All().Select(t => new { t.Name, t.DisplayName, t.Description, t.Tags }), StatusJson)));
        Add("testing_start", "Starts a self-test in the background; returns its run_id for testing_status.", (a, _) =>
            {
                // A params value that is not a JSON object is ignored. Each member becomes its
                // ToString(), so {"n":3} gives "3".
                var testParams = a.TryGetValue("params", out var p) && p.ValueKind == JsonValueKind.Object
                    ? p.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.ToString()) : null;
                // "name" was checked as a required string, so GetString is not null here.
                var session = TestRunner.Instance.Start(a["name"].GetString()!, testParams);
                return Task.FromResult(JsonSerializer.Serialize(new { RunId = session.RunId, Test = session.Test.Name }, StatusJson));
            },
            P("name", "string", "the test's name (testing_list)"),
            P("params", "object", "string parameters for the test", false));
        Add("testing_status", "A run's state and the events since the last call; full=true gives its last 256 events instead.", (a, _) =>
            {
                var session = TestRunner.Instance.Get(a["run_id"].GetString()!)
                              ?? throw new ArgumentException($"unknown run_id '{a["run_id"].GetString()}'");
                IReadOnlyList<TestEvent> events;
                // Only a literal true returns the buffer. false or a missing value drains the new
                // events.
                if (a.TryGetValue("full", out var full) && full.ValueKind == JsonValueKind.True)
                    events = session.GetBuffered();
                else
                {
                    var fresh = new List<TestEvent>();
                    while (session.Events.TryRead(out var e)) fresh.Add(e);
                    events = fresh;
                }
                return Task.FromResult(JsonSerializer.Serialize(new
                {
                    RunId = session.RunId, Test = session.Test.Name, Done = session.IsDone, session.Pass, session.Error, Events = events,
                }, StatusJson));
            },
            P("run_id", "string", "from testing_start"),
            P("full", "boolean", "return the buffered events rather than the new ones", false));

        // The format and quality parameters are shared by all three capture tools. The 10..100
        // range is not checked by the schema.
        var format = P("format", "string", "png, or jpeg (the default)", false);
        var quality = P("quality", "integer", "JPEG quality 10..100 (90)", false);
        Add("screen_capture_window", "Screenshot of a window (the foreground window when hwnd is 0 or missing).",
            (a, ct) => screen.CaptureAsync("screen_capture_window", a, ct), P("hwnd", "integer", "window handle", false), format, quality);
        Add("screen_capture_window_by_title", "Screenshot of the window with exactly this title.",
            (a, ct) => screen.CaptureAsync("screen_capture_window_by_title", a, ct), P("window_title", "string", "the exact title"), format, quality);
        Add("screen_capture_region", "Screenshot of a screen rectangle.",
            (a, ct) => screen.CaptureAsync("screen_capture_region", a, ct),
            P("x", "integer", "left"), P("y", "integer", "top"), P("width", "integer", "width"), P("height", "integer", "height"), format, quality);

        Add("run_command", "Runs a command line through cmd.exe; returns its exit code and output.",
            (a, ct) => shell.RunCommandAsync(a["command"].GetString()!, Int(a, "timeout_seconds", 60), ct),
            P("command", "string", "the command line"), P("timeout_seconds", "integer", "60 by default", false));
        Add("read_file", "Reads a text file.", (a, ct) => files.ReadFileAsync(a["path"].GetString()!, ct), P("path", "string", "file path"));
        Add("write_file", "Creates or replaces a text file.", (a, ct) => files.WriteFileAsync(a["path"].GetString()!, a["content"].GetString()!, ct),
            P("path", "string", "file path"), P("content", "string", "the text to write"));
        Add("delete_file", "Deletes a file.", (a, _) => files.DeleteFileAsync(a["path"].GetString()!), P("path", "string", "file path"));
        // A JSON-null filter gives GetString() null, the same as no filter.
        Add("list_processes", "The running processes: PID, name, memory.", (a, _) => processes.ListProcessesAsync(a.TryGetValue("filter", out var f) ? f.GetString() : null),
            P("filter", "string", "only names containing this", false));
        Add("ping", "Pings a host.", (a, ct) => network.PingAsync(a["host"].GetString()!, Int(a, "count", 4), ct),
            P("host", "string", "host name or address"), P("count", "integer", "echoes to send (4)", false));
        Add("get_system_info", "This computer: name, user, OS, processors, memory, uptime.", (_, _) => systemInfo.GetSystemInfoAsync());
        Add("list_windows", "The visible top-level windows: handle, title, process.", (_, _) => windows.ListWindowsAsync());
        Add("get_power_status", "Power source and battery state.", (_, _) => power.GetPowerStatusAsync());
    }

    public IReadOnlyCollection<AgentTool> Tools => _tools.Values;

    /// <summary>
    /// Runs one tool. An unknown tool, a missing or malformed argument, or a failing handler gives
    /// an error result rather than an exception; cancellation still throws.
    /// </summary>
    public async Task<ToolResult?> ExecuteToolAsync(string toolName, Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        if (!_tools.TryGetValue(toolName, out var tool))
            return new ToolResult($"Unknown tool: {toolName}", IsError: true);
        try
        {
            return await tool.Handler(args, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            LogService.Warn($"[tools] {toolName} failed: {ex.Message}");
            return new ToolResult($"Error: {ex.Message}", IsError: true);
        }
    }

    /// <summary>A tool parameter: JSON schema type string, integer, boolean or object.</summary>
    private sealed record Param(string Name, string Type, string Description, bool Required);

    private static Param P(string name, string type, string description, bool required = true) => new(name, type, description, required);

    /// <summary>Declares a tool that answers with text.</summary>
    private void Add(string name, string description, Func<Dictionary<string, JsonElement>, CancellationToken, Task<string>> handler, params Param[] parameters) =>
        Add(name, description, async (a, ct) => new ToolResult(await handler(a, ct)), parameters);

    /// <summary>Declares a tool; its handler runs only once the arguments fit the parameters.</summary>
    private void Add(string name, string description, Func<Dictionary<string, JsonElement>, CancellationToken, Task<ToolResult>> handler, params Param[] parameters)
    {
        // For example, P("level", "integer", "0..100") gives
        // {"type":"object","properties":{"level":{"type":"integer","description":"0..100"}},"required":["level"]}.
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(parameters.Select(p => KeyValuePair.Create(p.Name,
                (JsonNode?)new JsonObject { ["type"] = p.Type, ["description"] = p.Description }))),
            ["required"] = new JsonArray(parameters.Where(p => p.Required).Select(p => (JsonNode?)p.Name).ToArray()),
        };
        _tools[name] = new AgentTool(name, description, JsonSerializer.SerializeToElement(schema), (args, ct) =>
        {
            foreach (var p in parameters)
            {
                // A JSON null counts as absent: it fails a required parameter and skips an
                // optional one.
                if (!args.TryGetValue(p.Name, out var v) || v.ValueKind == JsonValueKind.Null)
                {
                    if (p.Required) throw new ArgumentException($"missing argument '{p.Name}'");
                    continue;
                }
                bool fits = p.Type switch
                {
                    "string" => v.ValueKind == JsonValueKind.String,
                    "integer" => v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out _),
                    "boolean" => v.ValueKind is JsonValueKind.True or JsonValueKind.False,
                    _ => v.ValueKind == JsonValueKind.Object,
                };
                // For example, the message reads "argument 'level' must be an integer".
                if (!fits) throw new ArgumentException($"argument '{p.Name}' must be {(p.Type == "integer" ? "an" : "a")} {p.Type}");
            }
            return handler(args, ct);
        });
    }

    /// <summary>A string argument that only some clipboard actions need.</summary>
    private static string Str(Dictionary<string, JsonElement> args, string name) =>
        args.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!
        : throw new ArgumentException($"missing argument '{name}'");

    /// <summary>An optional integer argument (already checked against its parameter).</summary>
    private static int Int(Dictionary<string, JsonElement> args, string name, int fallback) =>
        args.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;

    /// <summary>Kept apart (and never inlined) so that code which never hosts self-tests, such as
    /// the unit tests, does not load the WPF App type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShareServices(IServiceProvider services) => App.Services ??= services;
}
