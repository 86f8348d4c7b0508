using System.Diagnostics;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>
/// Screenshots of a window or a region, taken by ValneTia.InputHelper.exe beside the program (it
/// runs in the user's session): one JSON request line on its stdin, one reply line on its stdout.
/// </summary>
public class ScreenCaptureService
{
    /// <summary>Runs one <c>screen_capture_*</c> action with its arguments; returns the helper's
    /// description as the text and its image, or throws its error.</summary>
    public async Task<ToolResult> CaptureAsync(string action, IReadOnlyDictionary<string, JsonElement> args, CancellationToken ct = default)
    {
        var request = new Dictionary<string, object> { ["action"] = action };
        foreach (var (k, v) in args) request[k] = v;
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ValneTia.InputHelper.exe"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var helper = Process.Start(psi) ?? throw new InvalidOperationException("could not start ValneTia.InputHelper.exe");
        try
        {
            await helper.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request));
            helper.StandardInput.Close();
            var line = await helper.StandardOutput.ReadLineAsync(ct)
                       ?? throw new InvalidOperationException("the input helper gave no reply");
            var reply = JsonDocument.Parse(line).RootElement;
            if (!reply.GetProperty("ok").GetBoolean())
                throw new InvalidOperationException(reply.GetProperty("error").GetString());
            var image = reply.GetProperty("image");
            return new ToolResult(reply.GetProperty("text").GetString(), Image: new ToolImage(
                Convert.FromBase64String(image.GetProperty("data").GetString() ?? ""), image.GetProperty("mime").GetString()!));
        }
        finally
        {
            if (!helper.HasExited) try { helper.Kill(); } catch { }
        }
    }
}
