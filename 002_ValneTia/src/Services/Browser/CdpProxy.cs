/*
 * Bridges one client WebSocket to the Chrome DevTools browser endpoint of a known session.
 * HandleAsync finds the session by id and reads /json/version on its CDP port to get the upstream
 * WebSocket URL. It then upgrades the incoming request, connects upstream, and runs two PipeAsync
 * pumps, one for each direction. When either pump ends, it closes the sockets still open and
 * disposes both. Errors before the upgrade get a JSON error body through DenyAsync; errors after
 * it are only logged or sent as a WebSocket close.
 */
using System.Buffers;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;

namespace ValneTia.Services.Browser;

/// <summary>
/// WebSocket reverse proxy: resolves a sessionId to Chrome's CDP port, probes
/// chrome's advertised browser ws endpoint, and bridges frames bidirectionally
/// between the client and chrome.
/// </summary>
public static class CdpProxy
{
    /// <summary>
    /// Shared by all calls; the 5 second timeout bounds the /json/version probe, so a hung port
    /// ends in the 502 path instead of waiting.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static async Task HandleAsync(HttpListenerContext ctx, string sessionId, ChromeProcessManager chromeMgr, CancellationToken ct)
    {
        var session = chromeMgr.Sessions.FirstOrDefault(s => s.Id == sessionId);
        // An unknown id is answered with HTTP 404 before any upgrade, so no WebSocket is opened.
        if (session == null) { await DenyAsync(ctx, 404, $"unknown session_id {sessionId}"); return; }

        System.Uri? upstreamUrl;
        try
        {
            // Any throw here ends in 502: refused port, timeout, invalid JSON, or a URL string
            // that Uri cannot parse.
            upstreamUrl = await ResolveBrowserWsEndpointAsync(session.CdpPort, ct);
        }
        catch (Exception ex)
        {
            await DenyAsync(ctx, 502, $"chrome /json/version probe failed: {ex.Message}");
            return;
        }
        if (upstreamUrl == null) { await DenyAsync(ctx, 502, "chrome did not advertise a webSocketDebuggerUrl"); return; }

        HttpListenerWebSocketContext clientWs;
        try { clientWs = await ctx.AcceptWebSocketAsync(subProtocol: null); }
        catch (Exception ex) { LogService.Warn($"[cdp-proxy] WS upgrade failed: {ex.Message}"); return; }
        var client = clientWs.WebSocket;

        ClientWebSocket? upstream = new();
        upstream.Options.SetRequestHeader("Origin", "http://127.0.0.1");
        try
        {
            await upstream.ConnectAsync(upstreamUrl, ct);
        }
        catch (Exception ex)
        {
            LogService.Warn($"[cdp-proxy] upstream connect failed: {ex.Message}");
            // The upgrade has already happened, so no HTTP status can be sent; the client gets a
            // close frame with InternalServerError.
            try { await client.CloseAsync(WebSocketCloseStatus.InternalServerError, "chrome unreachable", ct); } catch { }
            upstream.Dispose();
            client.Dispose();
            return;
        }

        LogService.Info($"[cdp-proxy] bridging client ↔ chrome (session={sessionId} port={session.CdpPort})");

        try
        {
            var t1 = PipeAsync(client, upstream, "→", ct);
            var t2 = PipeAsync(upstream, client, "←", ct);
            // The bridge ends as soon as either direction stops; the other pump stops on its own
            // once its sockets are closed or disposed in the finally block.
            await Task.WhenAny(t1, t2);
        }
        finally
        {
            // Closing uses CancellationToken.None so shutdown still runs after ct has been
            // cancelled; only sockets still Open are closed, since a peer may have closed already,
            // except that a client whose own close is not yet answered gets its reply here, before
            // the dispose below, so a close the other pump is still forwarding is not cut off.
            try { if (upstream.State == WebSocketState.Open) await upstream.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
            try { if (client.State is WebSocketState.Open or WebSocketState.CloseReceived) await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
            upstream.Dispose();
            client.Dispose();
            LogService.Info($"[cdp-proxy] bridge closed (session={sessionId})");
        }
    }

    private static async Task PipeAsync(WebSocket from, WebSocket to, string label, CancellationToken ct)
    {
        // The buffer is reused for each read. Messages larger than 64 KiB are collected in ms
        // across several reads.
        var buf = new byte[65536];
        try
        {
            // Checking both sockets stops the pump once either side leaves Open, including after
            // the opposite pump has closed one of them.
            while (from.State == WebSocketState.Open && to.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult? result;
                do
                {
                    // A 150000-byte message takes at least three reads (65536, 65536, 18928)
                    // before EndOfMessage, and the parts are joined in ms.
                    result = await from.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The peer's own close status is replaced by NormalClosure. Returning ends
                        // this pump, which completes WhenAny in HandleAsync.
                        try { await to.CloseAsync(WebSocketCloseStatus.NormalClosure, "peer closed", CancellationToken.None); } catch { }
                        return;
                    }
                    if (result.Count > 0) ms.Write(buf, 0, result.Count);
                } while (!result.EndOfMessage);
                var data = ms.ToArray();
                // The joined message is sent as one final frame, using the text or binary type of
                // its last fragment.
                await to.SendAsync(new ArraySegment<byte>(data), result.MessageType, true, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException wsEx) { LogService.Info($"[cdp-proxy] {label} closed: {wsEx.Message}"); }
        catch (Exception ex) { LogService.Warn($"[cdp-proxy] {label} error: {ex.Message}"); }
    }

    private static async Task<System.Uri?> ResolveBrowserWsEndpointAsync(int cdpPort, CancellationToken ct)
    {
        // The probe always targets loopback, using only the port stored on the session.
        var url = $"http://127.0.0.1:{cdpPort}/json/version";
        using var doc = JsonDocument.Parse(await _http.GetStringAsync(url, ct));
        // Returns null when the field is missing or is not a string; HandleAsync turns that into
        // 502.
        if (doc.RootElement.TryGetProperty("webSocketDebuggerUrl", out var wsEl) && wsEl.ValueKind == JsonValueKind.String)
            return new Uri(wsEl.GetString()!);
        return null;
    }

    private static async Task DenyAsync(HttpListenerContext ctx, int status, string message)
    {
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            var body = JsonSerializer.SerializeToUtf8Bytes(new { ok = false, error = message });
            await ctx.Response.OutputStream.WriteAsync(body);
            // Exceptions are ignored, because the caller may already have disconnected.
            ctx.Response.Close();
        }
        catch { }
    }
}
