using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ValneTia.Services.RemoteDesktop.AndroidTarget;

/// <summary>
/// Input for an Android device (driven by AndroidRdTarget): a websocket to
/// <c>{serverUrl as ws(s)}/remote/{id}/input</c> (Bearer key, like the stream routes) that carries
/// one JSON text message per action:
/// <c>{"type":"motion","action":"down|up|move","x","y"}</c>, <c>{"type":"press","keycode"}</c>,
/// <c>{"type":"scroll","x","y","sign"}</c>, <c>{"type":"type","text"}</c>, <c>{"type":"paste","text"}</c>.
/// Coordinates are in device screen pixels.
/// </summary>
public sealed class InputBridgeWsClient : IDisposable
{
    private readonly string _serverUrl;
    private readonly string _accessKey;
    private readonly ClientWebSocket _ws = new();
    // ClientWebSocket allows one send at a time.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public InputBridgeWsClient(string serverUrl, string accessKey)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _accessKey = accessKey;
    }

    public Task ConnectAsync(string deviceId, CancellationToken ct = default)
    {
        var uri = new UriBuilder($"{_serverUrl}/remote/{deviceId}/input");
        uri.Scheme = uri.Scheme == "https" ? "wss" : "ws";
        _ws.Options.SetRequestHeader("Authorization", "Bearer " + _accessKey);
        LogService.Info($"[input-bridge] Connecting: {uri.Uri}");
        return _ws.ConnectAsync(uri.Uri, ct);
    }

    public Task MotionAsync(string action, float x, float y) => SendAsync(new { type = "motion", action, x, y });
    public Task PressAsync(int keycode) => SendAsync(new { type = "press", keycode });
    public Task MouseScrollAsync(float x, float y, int sign) => SendAsync(new { type = "scroll", x, y, sign });
    public Task TypeTextAsync(string text) => SendAsync(new { type = "type", text });
    public Task PasteTextAsync(string text) => SendAsync(new { type = "paste", text });

    private async Task SendAsync(object message)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        await _sendLock.WaitAsync();
        try { await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    public void Dispose()
    {
        _ws.Dispose();
        _sendLock.Dispose();
    }
}
