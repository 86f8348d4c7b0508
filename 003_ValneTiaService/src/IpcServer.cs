using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace ValneTia.Service;

/// <summary>
/// The desktop program's channel to the service: a TCP listener on 127.0.0.1. Each connection
/// carries one JSON request line and gets one JSON reply line.
/// <list type="bullet">
/// <item><c>{"cmd":"status"}</c> → <c>{"ok":true,"has_credentials":b,"frp_up":b,"tunnel_name":s}</c></item>
/// <item><c>{"cmd":"push_credentials","device_id","access_key","server_url","model"}</c> → saved to
/// <see cref="ServiceConfig"/> with <c>last_pushed_at</c>; <c>{"ok":true}</c></item>
/// </list>
/// Any failure answers <c>{"ok":false,"error":"..."}</c>.
/// </summary>
internal sealed class IpcServer : BackgroundService
{
    /// <summary>The port ValneTia.exe connects to (ServiceIpcClient.Port).</summary>
    public const int DefaultPort = 28186;

    private readonly TcpListener _listener;
    private readonly object _lock = new();
    private ServiceConfig.Data _config;

    public IpcServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _config = ServiceConfig.Load();
        ServiceLog.Info($"config loaded, credentials: {(HasCredentials(_config) ? "yes" : "no")}");
    }

    /// <summary>The bound port, once started (the port given, or the one picked for 0).</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public override Task StartAsync(CancellationToken ct)
    {
        // Started here, not in ExecuteAsync (which runs on its own thread), so the port is open
        // when StartAsync returns.
        _listener.Start();
        ServiceLog.Info($"IPC listening on {_listener.LocalEndpoint}");
        return base.StartAsync(ct);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                _ = ServeAsync(client, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { _listener.Stop(); }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                using var writer = new StreamWriter(stream) { AutoFlush = true };
                string? line = await reader.ReadLineAsync(ct);
                if (line != null) await writer.WriteLineAsync(Handle(line));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ServiceLog.Warn($"IPC connection: {ex.Message}");
        }
        catch (OperationCanceledException) { }
    }

    internal string Handle(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            string? cmd = root.GetProperty("cmd").GetString();
            switch (cmd)
            {
                case "status":
                    lock (_lock)
                    {
                        // This service starts no tunnel program, so the tunnel is never up.
                        return JsonSerializer.Serialize(new
                        {
                            ok = true,
                            has_credentials = HasCredentials(_config),
                            frp_up = false,
                            tunnel_name = (string?)null,
                        });
                    }
                case "push_credentials":
                {
                    var data = new ServiceConfig.Data
                    {
                        DeviceId = Str(root, "device_id"),
                        AccessKey = Str(root, "access_key"),
                        ServerUrl = Str(root, "server_url"),
                        Model = Str(root, "model"),
                        LastPushedAt = DateTime.UtcNow,
                    };
                    if (!HasCredentials(data)) return Err("device_id and access_key are required");
                    lock (_lock)
                    {
                        data.ServiceFrpPortHint = _config.ServiceFrpPortHint;
                        ServiceConfig.Save(data);
                        _config = data;
                    }
                    ServiceLog.Info($"credentials pushed for device {data.DeviceId}");
                    return JsonSerializer.Serialize(new { ok = true });
                }
                default:
                    return Err($"unknown cmd '{cmd}'");
            }
        }
        catch (Exception ex)
        {
            return Err($"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static bool HasCredentials(ServiceConfig.Data d) =>
        !string.IsNullOrEmpty(d.DeviceId) && !string.IsNullOrEmpty(d.AccessKey);

    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Err(string msg) => JsonSerializer.Serialize(new { ok = false, error = msg });
}
