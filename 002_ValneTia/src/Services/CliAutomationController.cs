using System.Text;
using System.Text.Json;
using ValneTia.Services.RemoteDesktop.Testing;
using ValneTia.ViewModels;

namespace ValneTia.Services;

/// <summary>
/// <c>ValneTia.exe --automation</c>: one JSON command per line on stdin (<c>{"type":"rd-stats"}</c>),
/// replies as JSON lines on stdout, each command ending with a <c>{"done":true}</c> line (with
/// <c>"error"</c> on failure). Commands run one after another; the loop ends when stdin closes.
/// </summary>
public static class CliAutomationController
{
    /// <summary>
    /// ValneTia.exe is a WinExe: it has no console of its own, but it inherits the standard handles
    /// of whoever starts it with redirected stdin/stdout (a driver program's pipes, or a shell's
    /// <c>&lt; in.jsonl &gt; out.jsonl</c>), and these streams read and write those handles.
    /// </summary>
    public static Task RunStdioAsync(MainViewModel? vm) => RunAsync(
        new StreamReader(Console.OpenStandardInput(), Encoding.UTF8),
        new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)),
        vm);

    /// <summary>The writer is a StreamWriter because RdTestCliHandlers writes to one.</summary>
    public static async Task RunAsync(TextReader input, StreamWriter output, MainViewModel? vm)
    {
        LogService.Info("[automation] reading commands from stdin");
        while (await input.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var (type, cmd, error) = Parse(line);
            if (error is null && !type.StartsWith("rd-", StringComparison.Ordinal)) error = $"unknown command: {type}";
            if (error is null) await RdTestCliHandlers.DispatchAsync(type, cmd, output, vm);
            else await output.WriteLineAsync(JsonSerializer.Serialize(new { done = true, error }));
            await output.FlushAsync();
        }
        LogService.Info("[automation] stdin closed");
    }

    private static (string Type, JsonElement Cmd, string? Error) Parse(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var cmd = doc.RootElement.Clone();
            return cmd.ValueKind == JsonValueKind.Object && cmd.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                ? (t.GetString()!, cmd, null)
                : ("", cmd, "command has no \"type\"");
        }
        catch (JsonException ex)
        {
            return ("", default, $"bad command line: {ex.Message}");
        }
    }
}
