using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ValneTia.Services;

/// <summary>
/// The desktop program's side of ValneTia.Service's IPC: one JSON request line over a loopback
/// TCP connection, one JSON reply line. Never throws: a service that does not answer reads as
/// not running.
/// </summary>
public static class ServiceIpcClient
{
    /// <summary>The port ValneTia.Service listens on (its IpcServer.DefaultPort).</summary>
    internal static int Port { get; set; } = 28186;

    /// <summary>What SettingsPopup shows about ValneTia.Service.</summary>
    public sealed record Status(bool ServiceInstalled, bool ServiceRunning, bool FrpUp, string? TunnelName, bool HasCredentials);

    public static async Task<Status> GetStatusAsync()
    {
        var (installed, running) = await Task.Run(ServiceInstaller.Query);
        var reply = await RequestAsync(new { cmd = "status" });
        string? tunnel = reply is { } r && r.TryGetProperty("tunnel_name", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() : null;
        return new Status(
            ServiceInstalled: installed,
            // An answer means it runs, also when it was started as a console program.
            ServiceRunning: running || IsTrue(reply, "ok"),
            FrpUp: IsTrue(reply, "frp_up"),
            TunnelName: tunnel,
            HasCredentials: IsTrue(reply, "has_credentials"));
    }

    /// <summary>Hands the logged-in device's credentials to the service, which saves them.
    /// Returns false (and logs) when the service did not take them.</summary>
    public static async Task<bool> PushCredentialsAsync(string deviceId, string accessKey, string serverUrl, string model)
    {
        var reply = await RequestAsync(new
        {
            cmd = "push_credentials",
            device_id = deviceId,
            access_key = accessKey,
            server_url = serverUrl,
            model,
        });
        if (IsTrue(reply, "ok")) return true;
        LogService.Warn($"[service-ipc] credentials not taken: {(reply is { } r ? r.ToString() : "no answer")}");
        return false;
    }

    private static bool IsTrue(JsonElement? reply, string name) =>
        reply is { } r && r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static async Task<JsonElement?> RequestAsync(object request)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, Port, cts.Token);
            var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            using var writer = new StreamWriter(stream) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request));
            string? line = await reader.ReadLineAsync(cts.Token);
            return line == null ? null : JsonDocument.Parse(line).RootElement.Clone();
        }
        catch
        {
            return null;
        }
    }
}
