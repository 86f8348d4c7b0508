using System.Net;
using System.Text.Json;

namespace ValneTia.Services.Browser;

/// <summary>
/// The loopback HTTP bridge that <see cref="BrowserBridgeClient"/> talks to, on ManagerConfig's port.
/// <c>browsers/health</c> is open, as the client's probe sends no token; every other route needs
/// <c>Authorization: Bearer {ServerToken}</c>.
/// Routes: POST <c>browsers/sessions</c> starts a browser, POST <c>browsers/sessions/{id}/stop</c> ends it,
/// GET <c>browsers/sessions/{id}/cdp</c> is the session's DevTools websocket.
/// </summary>
public sealed class BrowserBridgeServer
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly ChromeProcessManager _chrome;
    private readonly string _token;

    public BrowserBridgeServer(ChromeProcessManager chrome, int port, string token)
    {
        _chrome = chrome;
        _token = token;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// Starts the bridge with ManagerConfig's port and token; without a config (or with an empty
    /// token) it first saves one with a new token.
    /// </summary>
    public static BrowserBridgeServer StartFromConfig(ChromeProcessManager chrome)
    {
        var cfg = ManagerConfig.TryRead();
        if (cfg is null || cfg.ServerToken == "")
        {
            cfg ??= new ManagerConfig.Schema { InstalledAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            cfg.ServerToken = ManagerConfig.NewServerToken();
            ManagerConfig.Save(cfg);
        }
        var server = new BrowserBridgeServer(chrome, cfg.Port, cfg.ServerToken);
        server.Start();
        return server;
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => HandleAsync(ctx));
            }
        });
        LogService.Info($"[bridge] listening on {_listener.Prefixes.First()}");
    }

    /// <summary>Stops listening, ends the open CDP bridges and the browsers of every session.</summary>
    public void Stop()
    {
        _cts.Cancel();
        _listener.Close();
        foreach (var s in _chrome.Sessions.ToList()) _chrome.EndSession(s.Id);
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.Trim('/');
        try
        {
            if (path == "browsers/health") { await ReplyAsync(ctx, 200, new { ok = true }); return; }
            if (ctx.Request.Headers["Authorization"] != "Bearer " + _token)
            {
                await ReplyAsync(ctx, 401, new { ok = false, error = "missing or wrong server token" });
                return;
            }
            switch (ctx.Request.HttpMethod, path.Split('/'))
            {
                case ("POST", ["browsers", "sessions"]):
                    var session = await _chrome.StartSessionAsync(_cts.Token);
                    await ReplyAsync(ctx, 200, new { ok = true, session_id = session.Id, cdp_port = session.CdpPort });
                    return;
                case ("POST", ["browsers", "sessions", var id, "stop"]):
                    var ended = _chrome.EndSession(id);
                    await ReplyAsync(ctx, ended ? 200 : 404, new { ok = ended });
                    return;
                case ("GET", ["browsers", "sessions", var id, "cdp"]):
                    await CdpProxy.HandleAsync(ctx, id, _chrome, _cts.Token);
                    return;
            }
            await ReplyAsync(ctx, 404, new { ok = false, error = $"no route {ctx.Request.HttpMethod} /{path}" });
        }
        catch (LauncherBlockedException ex)
        {
            await ReplyAsync(ctx, 503, new { ok = false, error = ex.Message, error_code = ex.Err.ErrorCode });
        }
        catch (Exception ex)
        {
            LogService.Warn($"[bridge] {ctx.Request.HttpMethod} /{path} failed: {ex.Message}");
            try { await ReplyAsync(ctx, 500, new { ok = false, error = ex.Message }); } catch { }
        }
    }

    private static async Task ReplyAsync(HttpListenerContext ctx, int status, object body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body));
        ctx.Response.Close();
    }
}
